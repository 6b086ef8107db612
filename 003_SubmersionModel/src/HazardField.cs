using System;
using System.Collections.Generic;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Les zones de danger d'une salle : un appareil <c>hazard_zone</c>
    /// d'un genre donné couvre toute la salle, ou un disque de
    /// <see cref="Radius"/> autour de sa position s'il est placé.
    /// </summary>
    public static class HazardField
    {
        /// <summary>
        /// Same units as At. The test compares squared distances, so a point exactly on the edge is
        /// covered.
        /// </summary>
        public const double Radius = 2.4;
        /// <summary>Niveau à partir duquel une zone placée expose le joueur.</summary>
        public const int PlacedExposure = 2;

        /// <summary>Niveau le plus élevé des zones du genre qui couvrent le point.</summary>
        public static int LevelAt(IEnumerable<DeviceData> devices, Func<string, int> level,
            string room, double x, double z, string kind)
        {
            // 0 when no zone of the kind covers the point.
            int highest = 0;
            foreach (var zone in Covering(devices, room, x, z, kind))
                highest = Math.Max(highest, level(zone.Id + ".level"));
            return highest;
        }

        /// <summary>
        /// Vrai si une zone de l'un des genres couvre le point : toute
        /// zone active pour une salle entière, à partir de
        /// <see cref="PlacedExposure"/> pour une zone placée.
        /// </summary>
        public static bool Exposed(IEnumerable<DeviceData> devices, Func<string, int> level,
            string room, double x, double z, params string[] kinds)
        {
            foreach (string kind in kinds)
            {
                foreach (var zone in Covering(devices, room, x, z, kind))
                {
                    int lvl = level(zone.Id + ".level");
                    // A whole-room zone exposes at any level above 0, a placed zone only from
                    // level 2.
                    if (zone.At == null ? lvl > 0 : lvl >= PlacedExposure)
                        return true;
                }
            }
            return false;
        }

        private static IEnumerable<DeviceData> Covering(IEnumerable<DeviceData> devices,
            string room, double x, double z, string kind)
        {
            // A null room is covered by nothing.
            if (room == null) yield break;
            foreach (var zone in devices)
            {
                if (zone.Type != "hazard_zone" || zone.Room != room || zone.Text("kind") != kind)
                    continue;
                // An At with fewer than two values skips the distance test.
                if (zone.At != null && zone.At.Length >= 2)
                {
                    double dx = x - zone.At[0];
                    double dz = z - zone.At[1];
                    if (dx * dx + dz * dz > Radius * Radius) continue;
                }
                yield return zone;
            }
        }
    }
}
