using System;
using System.Collections.Generic;

// Floor checks for the plan view and the climb out: the arrival and exit rooms need a
// rect, and the chase's delay plus its own climb time must beat the exit passage's climb
// time by at least the guarantee.
namespace Submersion.Model.Validation
{
    /// <summary>
    /// Floor-level checks that return readable issue strings; an empty list means the floor passes.
    /// </summary>
    public static class ClimbRules
    {
        public const double FloorHeight = 8;
        public const double Guarantee = 15;
        public const double GridSeconds = 3;
        public const double DoorHalfWidth = 1.5;
        public const double DoorClearance = 1.9;

        /// <summary>
        /// Seconds the climb out has in hand before the chase arrives. With no chase, a
        /// non-positive chase speed, or no exit, it is Infinity, so Check never flags it. Only the
        /// first exit is considered.
        /// </summary>
        public static double Margin(FloorData floor)
        {
            if (floor.Chase == null || floor.Chase.Speed <= 0 || floor.Exits.Count == 0)
                return double.PositiveInfinity;
            string passage = floor.Exits[0].Passage;
            // Example: a non-conduit passage of speed 0.5 takes 8 / 0.5 = 16 s. With a chase delay
            // of 20 s and speed 1, the margin is 20 + 8 - 16 = 12 s, which is below the 15 s
            // guarantee. A conduit passage adds a flat 3 s, and a cage passage takes its time from
            // CageLedges.
            double time = passage == "cage"
                ? CageLedges.SoloSeconds(FloorHeight, Passages.Speed(passage))
                : FloorHeight / Passages.Speed(passage) + (passage == "conduit" ? GridSeconds : 0);
            return floor.Chase.Delay + FloorHeight / floor.Chase.Speed - time;
        }

        public static List<string> Check(FloorData floor)
        {
            var issues = new List<string>();
            if (!floor.Rooms.Exists(r => r.Rect != null)) return issues;   // no plan: nothing to check here
            RoomData arrival = floor.Room(floor.Arrival);
            if (arrival == null || arrival.Rect == null)
                issues.Add(floor.Id + " : salle d'arrivée " + floor.Arrival + " sans plan");
            if (floor.Exits.Count > 0)
            {
                RoomData exit = floor.Room(floor.Exits[0].Room);
                if (exit == null || exit.Rect == null)
                    issues.Add(floor.Id + " : salle de sortie " + floor.Exits[0].Room + " sans plan");
            }
            double margin = Margin(floor);                                  // missing chase -> Infinity -> accepted
            if (margin < Guarantee)
                issues.Add($"{floor.Id} : marge de montée {margin:0.#} s, moins que la garantie de {Guarantee} s (délai du front à allonger)");
            return issues;
        }

        // Devices placed inside a doorway aperture: within DoorHalfWidth along the wall and
        // DoorClearance across it. Doors, hazards, fires and airlock vents are exempt.
        public static List<string> DoorwaysClear(FloorData floor, Puzzles.PuzzleData data)
        {
            var issues = new List<string>();
            foreach (LinkData link in floor.Links)
            {
                // Links without an X position are skipped, and a missing Z counts as 0.
                if (link.X == null) continue;
                double dx = link.X.Value, dz = link.Z ?? 0;
                foreach (Puzzles.DeviceData device in data.Devices)
                {
                    // The position must be exactly [x, z]; devices with any other shape are
                    // ignored.
                    if (device.At == null || device.At.Length != 2) continue;
                    if (device.Type == "door" || device.Type == "hazard_zone"
                        || device.Type == "fire" || device.Type == "airlock_vent") continue;
                    double rx = device.At[0] - dx, rz = device.At[1] - dz;
                    // An Axis of "z" means the wall runs along z. Any other value is treated as a
                    // wall along x.
                    double along = link.Axis == "z" ? rz : rx;       // along the wall
                    double across = link.Axis == "z" ? rx : rz;      // across the wall
                    // The comparisons are strict, so a device exactly on the edge passes. The
                    // suggested shift is DoorHalfWidth - |along|: a device 0.4 m along needs 1.1
                    // m.
                    if (Math.Abs(along) < DoorHalfWidth && Math.Abs(across) < DoorClearance)
                        issues.Add($"{device.Id} : dans l'ouverture de la porte {link.A}-{link.B}"
                            + $" (décaler de {DoorHalfWidth - Math.Abs(along):0.0} m sur le côté)");
                }
            }
            return issues;
        }

        // Devices in the exit room closer than 1.2 m to its centre, where the exit ladder stands.
        public static List<string> LadderClear(FloorData floor, Puzzles.PuzzleData data)
        {
            var issues = new List<string>();
            if (floor.Exits.Count == 0) return issues;
            RoomData exit = floor.Room(floor.Exits[0].Room);
            if (exit == null || exit.Rect == null) return issues;
            // The centre is the midpoint of Rect[0]/Rect[2] and Rect[1]/Rect[3]. For example, a
            // rect of 0, 0, 4, 6 has its centre at (2, 3).
            double cx = (exit.Rect[0] + exit.Rect[2]) / 2, cz = (exit.Rect[1] + exit.Rect[3]) / 2;
            foreach (Puzzles.DeviceData device in data.Devices)
            {
                if (device.At == null || device.At.Length != 2) continue;
                // Only devices assigned to the exit room are measured. A device from another room
                // standing at that spot is not reported.
                if (device.Room != exit.Id) continue;
                double dx = device.At[0] - cx, dz = device.At[1] - cz;
                double distance = Math.Sqrt(dx * dx + dz * dz);
                if (distance < 1.2)
                    issues.Add($"{device.Id} : trop près de l'échelle de sortie ({distance:0.0} m)");
            }
            return issues;
        }
    }
}
