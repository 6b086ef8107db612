/*
 * Builds size metrics for a puzzle, ready for JSON serialization. It takes the counts of devices,
 * rules, variables and hints, and tallies devices per type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Submersion.Model.Puzzles
{
    /// <summary>Métriques de complexité d'une énigme.</summary>
    public sealed class PuzzleStatsData
    {
        [JsonProperty("devices")] public int Devices;
        [JsonProperty("rules")] public int Rules;
        [JsonProperty("vars")] public int Vars;
        [JsonProperty("hints")] public int Hints;
        /// <summary>
        /// The ordinal sorted dictionary keeps the type keys in a stable order, so the serialized
        /// output is the same on every run.
        /// </summary>
        [JsonProperty("byType")] public SortedDictionary<string, int> ByType =
            new SortedDictionary<string, int>(StringComparer.Ordinal);
    }

    public static class PuzzleStats
    {
        public static PuzzleStatsData Of(PuzzleData data)
        {
            if (data == null) throw new ArgumentNullException("data");
            var stats = new PuzzleStatsData
            {
                Devices = data.Devices.Count,
                Rules = data.Rules.Count,
                Vars = data.Vars.Count,
                Hints = data.Hints.Count
            };
            foreach (DeviceData device in data.Devices)
            {
                string type = device.Type;
                int count;
                // A type seen for the first time starts at 1, and each later device of that type
                // adds one. Two devices of type "pump" give the entry "pump": 2.
                if (stats.ByType.TryGetValue(type, out count)) stats.ByType[type] = count + 1;
                else stats.ByType[type] = 1;
            }
            return stats;
        }
    }
}
