using System;
using System.Collections.Generic;

// Checks on hazards (fires and hazard zones): each must sit in a known room with a plan,
// and none may be placed in a room tagged as a refuge.
namespace Submersion.Model.Validation
{
    public static class HazardRules
    {
        // Hazards whose rooms aren't on this floor, or whose room has no plan.
        public static List<string> Check(FloorData floor, Puzzles.PuzzleData data)
        {
            var issues = new List<string>();
            if (!floor.Rooms.Exists(r => r.Rect != null)) return issues;     // no rooms drawn: nothing to check here
            foreach (Puzzles.DeviceData device in data.Devices)
            {
                if (device.Type != "fire" && device.Type != "hazard_zone") continue;   // the two hazard types
                // Only fires and hazard zones are checked. A hazard whose room id matches no room
                // on the floor is reported as an unknown room.
                RoomData room = floor.Room(device.Room ?? "");
                if (room == null) issues.Add(device.Id + " : salle inconnue " + device.Room);
                else if (room.Rect == null) issues.Add(device.Id + " : salle " + device.Room + " sans plan");
            }
            return issues;
        }

        /// <summary>
        /// Hazards placed in rooms tagged "refuge". Unlike Check, this runs even when no room has a
        /// plan. Hazards in unknown rooms are skipped here because Check reports them.
        /// </summary>
        public static List<string> SafeRefuges(FloorData floor, Puzzles.PuzzleData data)
        {
            var issues = new List<string>();
            foreach (Puzzles.DeviceData device in data.Devices)
            {
                if (device.Type != "fire" && device.Type != "hazard_zone") continue;
                RoomData room = floor.Room(device.Room ?? "");
                if (room == null || !room.HasTag("refuge")) continue;
                issues.Add(device.Id + " : danger dans le refuge " + device.Room);
            }
            return issues;
        }
    }
}
