using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model.Puzzles
{
    /// <summary>Authored solution of a level floor: its steps in order, each with the
    /// variant selections under which it applies.</summary>
    public sealed class FloorSolution
    {
        [JsonProperty("steps")] public List<SolutionStep> Steps = new List<SolutionStep>();

        /// <summary>The steps in force once the given variant selections are applied.</summary>
        public FloorSolution For(IReadOnlyDictionary<string, string> applied)
        {
            // Builds a new list in authored order, filtered by variant; the step objects
            // themselves are shared with this solution.
            return new FloorSolution { Steps = Steps.Where(s => s.AppliesTo(applied)).ToList() };
        }
    }
}
