/*
 * Maps the campaign's JSON content onto plain data classes read with Newtonsoft.Json: a root
 * holding the floor order, the run rules, the puzzle entries and the videos, with nested records
 * for the floor budget, puzzle placements and video pieces. A field keeps its initializer when its
 * key is absent, so lists and dictionaries start empty, numbers at zero and nullable numbers at
 * null instead of the read failing.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Submersion.Model
{
    /// <summary>
    /// The campaign content: the floor order, the puzzle corpus, the videos
    /// and the run's picture rules.
    /// </summary>
    public sealed class CampaignData
    {
        /// <summary>
        /// Floor ids in run order; each is meant to match a FloorData.Id, and Campaign.Floor
        /// returns the first floor with an equal id, or null when none has it.
        /// </summary>
        [JsonProperty("floors")] public List<string> FloorOrder = new List<string>();
        [JsonProperty("rules")] public CampaignRules Rules = new CampaignRules();
        [JsonProperty("puzzles")] public List<PuzzleEntry> Puzzles = new List<PuzzleEntry>();
        [JsonProperty("videos")] public List<VideoData> Videos = new List<VideoData>();
    }

    /// <summary>The run-wide picture rules.</summary>
    public sealed class CampaignRules
    {
        /// <summary>
        /// Two values, 1 and 49, unless the JSON supplies its own array, which replaces this one
        /// whole rather than being merged into it.
        /// </summary>
        [JsonProperty("puzzleNumbers")] public int[] PuzzleNumbers = { 1, 49 };
        [JsonProperty("puzzleSections")] public List<string> PuzzleSections = new List<string>();
        [JsonProperty("openingFloor")] public string OpeningFloor;
        [JsonProperty("fireRequiresFlag")] public string FireRequiresFlag;
        [JsonProperty("activePuzzles")] public int ActivePuzzles;
        [JsonProperty("floorBudget")] public FloorBudget FloorBudget = new FloorBudget();
        /// <summary>
        /// Keyed twice by string and ending in an int array per inner key; an absent key leaves the
        /// outer dictionary empty.
        /// </summary>
        [JsonProperty("floorCounts")] public Dictionary<string, Dictionary<string, int[]>> FloorCounts
            = new Dictionary<string, Dictionary<string, int[]>>();
        /// <summary>
        /// Zero when absent, like the other int rules below.
        /// </summary>
        [JsonProperty("maxWaterRooms")] public int MaxWaterRooms;
        [JsonProperty("retiredPuzzles")] public List<string> RetiredPuzzles = new List<string>();
        [JsonProperty("maxDossierInCandidates")] public int MaxDossierInCandidates;
        [JsonProperty("minDossierSimpleAccess")] public int MinDossierSimpleAccess;
        [JsonProperty("simpleAccessRares")] public List<string> SimpleAccessRares = new List<string>();
        [JsonProperty("videoTargets")] public Dictionary<string, int> VideoTargets = new Dictionary<string, int>();
        [JsonProperty("videosPerFloor")] public Dictionary<string, int> VideosPerFloor = new Dictionary<string, int>();
    }

    public sealed class FloorBudget
    {
        [JsonProperty("minRooms")] public int MinRooms;
        [JsonProperty("maxRooms")] public int MaxRooms;
        [JsonProperty("refuges")] public int Refuges;
        [JsonProperty("maxLinks")] public int MaxLinks;
    }

    /// <summary>
    /// One puzzle's placement: the floor and room ids it belongs to, its section, and whether it is
    /// marked mandatory (false when the key is absent).
    /// </summary>
    public sealed class PuzzleEntry
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("room")] public string Room;
        [JsonProperty("section")] public string Section;
        [JsonProperty("mandatory")] public bool Mandatory;
    }

    public sealed class VideoData
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("room")] public string Room;
        /// <summary>The video's kind.</summary>
        [JsonProperty("type")] public string Type;
        /// <summary>Whether the video enters the final dossier.</summary>
        [JsonProperty("dossier")] public bool Dossier;
        /// <summary>The report of an unexpected find.</summary>
        [JsonProperty("discovery")] public string Discovery;
        /// <summary>A clue video: the floor's puzzle that reveals it.</summary>
        [JsonProperty("cluePuzzle")] public string CluePuzzle;
        /// <summary>An aegis video: the cut position, with EgideKind its kind
        /// and EgideLength its length in floor units.</summary>
        [JsonProperty("egideCut")] public double? EgideCut;
        /// <summary>
        /// Both stay null when the JSON omits them, so a reader can tell a missing value from zero.
        /// </summary>
        [JsonProperty("egideKind")] public string EgideKind;
        [JsonProperty("egideLength")] public double? EgideLength;
        /// <summary>The extra pieces the video shows.</summary>
        [JsonProperty("extraPieces")] public List<VideoPieceData> ExtraPieces = new List<VideoPieceData>();
    }

    public sealed class VideoPieceData
    {
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("room")] public string Room;
    }
}
