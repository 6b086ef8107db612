/*
 * Describes one floor as read from JSON: its rooms, the links and windows between them, its
 * actions, exits and clock events, plus optional breach and chase settings. FloorData adds lookups
 * by room id and an order-insensitive neighbour test. The condemnation director uses the arrival,
 * the exits, the refuge and ascent tags and the breach posts to decide which rooms it may warn or
 * condemn, and walks the links in both directions when it checks that refuges still reach every
 * exit.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Submersion.Model
{
    public sealed class FloorData
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("title")] public string Title;
        [JsonProperty("arrival")] public string Arrival;
        [JsonProperty("final")] public bool Final;
        [JsonProperty("condemnationCycle")] public int? CondemnationCycle;
        [JsonProperty("breach")] public BreachData Breach;
        [JsonProperty("chase")] public ChaseData Chase;
        [JsonProperty("initialFlags")] public List<string> InitialFlags = new List<string>();
        [JsonProperty("rooms")] public List<RoomData> Rooms = new List<RoomData>();
        [JsonProperty("links")] public List<LinkData> Links = new List<LinkData>();
        [JsonProperty("windows")] public List<WindowData> Windows = new List<WindowData>();
        [JsonProperty("actions")] public List<ActionData> Actions = new List<ActionData>();
        [JsonProperty("exits")] public List<ExitData> Exits = new List<ExitData>();
        [JsonProperty("laterExits")] public List<ExitData> LaterExits = new List<ExitData>();
        [JsonProperty("events")] public List<ClockEventData> Events = new List<ClockEventData>();

        /// <summary>
        /// Linear search by id: returns the first room with that id, or null when none matches,
        /// which HasRoom and HasTag rely on.
        /// </summary>
        public RoomData Room(string id) => Rooms.Find(r => r.Id == id);
        public bool HasRoom(string id) => Room(id) != null;
        /// <summary>
        /// An unknown room gives false rather than throwing.
        /// </summary>
        public bool HasTag(string room, string tag) => Room(room)?.HasTag(tag) ?? false;
        /// <summary>
        /// Links are undirected: a link stored as A to B also counts for b and a, the same test
        /// LinkData.Joins makes.
        /// </summary>
        public bool AreNeighbours(string a, string b) => Links.Exists(l => (l.A == a && l.B == b) || (l.A == b && l.B == a));
    }

    public sealed class RoomData
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("tags")] public List<string> Tags = new List<string>();
        [JsonProperty("width")] public double? Width;
        [JsonProperty("depth")] public double? Depth;
        /// <summary>
        /// When present it must hold four values, read as x1, z1, x2, z2; fewer would make SizeX or
        /// SizeZ throw.
        /// </summary>
        [JsonProperty("rect")] public double[] Rect; // x1 z1 x2 z2
        [JsonProperty("water")] public int Water;

        /// <summary>Floor extent: the rect, or width × depth.</summary>
        public double SizeX => Rect != null ? Rect[2] - Rect[0] : Width ?? 0;
        /// <summary>
        /// Rect takes precedence over Width and Depth; for example rect [1, 2, 5, 8] gives SizeX 4
        /// and SizeZ 6, while no rect and no depth gives SizeZ 0.
        /// </summary>
        public double SizeZ => Rect != null ? Rect[3] - Rect[1] : Depth ?? 0;

        public bool HasTag(string tag) => Tags.Contains(tag);
    }

    public sealed class LinkData
    {
        [JsonProperty("a")] public string A;
        [JsonProperty("b")] public string B;
        [JsonProperty("type")] public string Type;
        [JsonProperty("lock")] public string Lock;
        [JsonProperty("x")] public double? X;
        [JsonProperty("z")] public double? Z;
        [JsonProperty("axis")] public string Axis;
        [JsonProperty("requires")] public List<string> Requires = new List<string>();
        [JsonProperty("freeFrom")] public string FreeFrom;
        [JsonProperty("airlock")] public bool Airlock;
        public bool Joins(string a, string b) => (A == a && B == b) || (A == b && B == a);
    }

    /// <summary>A glazed wall: an opening between two rooms of the same floor.</summary>
    public sealed class WindowData
    {
        /// <summary>Opening width in floor units.</summary>
        public const double Width = 2.4;

        /// <summary>
        /// A const is static, so Newtonsoft neither reads nor writes Width; every window has the
        /// same opening width.
        /// </summary>
        [JsonProperty("a")] public string A;
        [JsonProperty("b")] public string B;
        [JsonProperty("x")] public double? X;
        [JsonProperty("z")] public double? Z;
        [JsonProperty("axis")] public string Axis;
    }

    public sealed class ActionData
    {
        [JsonProperty("room")] public string Room;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("requires")] public List<string> Requires = new List<string>();
        [JsonProperty("gives")] public List<string> Gives = new List<string>();
    }

    /// <summary>The danger that chases the player through a floor.</summary>
    public sealed class ChaseData
    {
        [JsonProperty("kind")] public string Kind;
        /// <summary>
        /// Defaults used when the floor's chase omits these keys.
        /// </summary>
        [JsonProperty("delay")] public double Delay = 10;
        [JsonProperty("speed")] public double Speed = 0.8;

        /// <summary>The known chase kinds.</summary>
        public static readonly string[] Kinds = { "water", "dark", "smoke", "frost", "contamination", "gas" };
        /// <summary>
        /// True for three of the six known kinds: water, smoke and gas.
        /// </summary>
        public bool Suffocates => Kind == "water" || Kind == "smoke" || Kind == "gas";
    }

    public sealed class ExitData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("room")] public string Room;
        [JsonProperty("passage")] public string Passage;
        [JsonProperty("requires")] public List<string> Requires = new List<string>();
    }

    /// <summary>A breach: its console and the posts whose rooms a siege may
    /// condemn.</summary>
    public sealed class BreachData
    {
        [JsonProperty("console")] public string Console;
        /// <summary>
        /// The posts' rooms feed the director's siege, which each time warns one of the distinct
        /// post rooms still open, chosen at random.
        /// </summary>
        [JsonProperty("siege")] public bool Siege;
        [JsonProperty("posts")] public List<BreachPostData> Posts = new List<BreachPostData>();
    }

    public sealed class BreachPostData
    {
        [JsonProperty("condition")] public string Condition;
        [JsonProperty("room")] public string Room;
        [JsonProperty("flag")] public string Flag;
    }

    public sealed class ClockEventData
    {
        [JsonProperty("label")] public string Label;
        [JsonProperty("kind")] public string Kind;
        /// <summary>
        /// Kept as raw JSON tokens, so each option keeps whatever shape the content gives it.
        /// </summary>
        [JsonProperty("options")] public List<JToken> Options = new List<JToken>();
    }
}
