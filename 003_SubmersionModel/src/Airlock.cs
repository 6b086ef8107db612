using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    // The airlock model, shared by the client and the room.
    //
    // Both read it from the same place: the floor's own vent and link data.
    // Nothing here invents geometry, so every reader agrees about where an
    // airlock is.

    /// <summary>
    /// One authored airlock: the shaft between two rooms and the vent device on
    /// its inner door. The shaft polygon is derived from the link's doorway, the
    /// room it is cut into, and the standard depth.
    /// </summary>
    public sealed class Airlock
    {
        /// <summary>Depth of the shaft from the room's wall.</summary>
        public const double Depth = 2.8;
        /// <summary>Full width of the shaft across the doorway.</summary>
        public const double Width = 3.6;

        public DeviceData Vent;
        public LinkData Link;
        /// <summary>The room the vent sits in, and the one it opens into.</summary>
        public string Room, Other;
        /// <summary>Plane rectangle, minX,minZ,maxX,maxZ.</summary>
        public double[] Rect;
        /// <summary>Floor point the inner door's block is cut at.</summary>
        public double InnerX, InnerZ;
        /// <summary>-1 or 1: which way is "inward", out of the linked room.</summary>
        public int Inward;

        public bool Contains(double x, double z)
        {
            // Edges are inclusive, so a point on the shaft's boundary is inside.
            return x >= Rect[0] && x <= Rect[2] && z >= Rect[1] && z <= Rect[3];
        }

        /// <summary>
        /// Every valid airlock on the floor. A vent whose outer door has no
        /// airlock link with a position, or whose room has no rectangle, is left out.
        /// </summary>
        public static List<Airlock> Of(FloorData floor, PuzzleData puzzles)
        {
            var r = new List<Airlock>();
            if (floor == null || puzzles == null) return r;
            foreach (var vent in puzzles.Devices.Where(d => d.Type == "airlock_vent"))
            {
                // The vent names its outer door by id in its "outer" text; that door's Between
                // pair gives the two rooms.
                var outer = puzzles.Devices.FirstOrDefault(d => d.Id == vent.Text("outer"));
                var pair = outer == null ? null : outer.Between();
                var link = pair == null ? null
                    : floor.Links.FirstOrDefault(l => l.Joins(pair[0], pair[1]) && l.Airlock);
                if (link == null || !link.X.HasValue || !link.Z.HasValue) continue;
                // The vent must sit in one of the two rooms; the other becomes Other.
                if (pair == null || !pair.Contains(vent.Room)) continue;
                RoomData room = floor.Room(vent.Room);
                if (room == null || room.Rect == null) continue;
                r.Add(Build(vent, link, room, pair[0] == vent.Room ? pair[1] : pair[0]));
            }
            return r;
        }

        private static Airlock Build(DeviceData vent, LinkData link, RoomData room, string other)
        {
            double x = link.X.Value, z = link.Z.Value;
            double cut = Width / 2.0;
            double[] r = room.Rect;
            var airlock = new Airlock { Vent = vent, Link = link, Room = room.Id, Other = other };
            // For axis "x" the shaft is Width wide across x and runs along z from the room's wall,
            // not from link.Z.
            if (link.Axis == "x")
            {
                airlock.Inward = (r[1] + r[3]) / 2.0 > z ? 1 : -1;           // centre lies above, so inward is +z
                double outerZ = airlock.Inward > 0 ? r[1] : r[3];
                // For example, room z 0..10 and a doorway at (5, 0) give inward +1, outerZ 0, Rect
                // 3.2,0,6.8,2.8 and an inner door at (5, 2.8).
                airlock.Rect = airlock.Inward > 0
                    ? new[] { x - cut, outerZ, x + cut, outerZ + Depth }
                    : new[] { x - cut, outerZ - Depth, x + cut, outerZ };
                airlock.InnerX = x;
                airlock.InnerZ = outerZ + airlock.Inward * Depth;
            }
            else
            {
                // As above with the axes swapped: the shaft runs along x, centred on the doorway's
                // z.
                airlock.Inward = (r[0] + r[2]) / 2.0 > x ? 1 : -1;
                double outerX = airlock.Inward > 0 ? r[0] : r[2];
                airlock.Rect = airlock.Inward > 0
                    ? new[] { outerX, z - cut, outerX + Depth, z + cut }
                    : new[] { outerX - Depth, z - cut, outerX, z + cut };
                airlock.InnerX = outerX + airlock.Inward * Depth;
                airlock.InnerZ = z;
            }
            return airlock;
        }
    }
}
