/*
 * One notebook record of a clip, with where and by whom it was found, its flags and its order,
 * stored under short JSON names.
 */
using Newtonsoft.Json;

namespace Submersion.Model
{
    public sealed class NotebookEntry
    {
        [JsonProperty("clip")] public string Clip;
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("room")] public string Room;
        [JsonProperty("flags")] public EntryFlags Flags;
        [JsonProperty("order")] public int Order;
        [JsonProperty("by")] public string FoundBy;
    }
}
