using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// A trap recorded on a floor: whether it was sprung and what was witnessed.
    /// </summary>
    public sealed class TrapRecord
    {
        /// <summary>
        /// JSON names are the stored keys; renaming one changes the saved document's shape.
        /// </summary>
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("id")] public string Id;
        [JsonProperty("sprung")] public bool Sprung;
        [JsonProperty("witness")] public string Witness;
    }
}
