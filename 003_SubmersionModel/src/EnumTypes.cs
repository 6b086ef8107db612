/*
 * Shared vocabulary of the model: bit-flag enums that combine with bitwise operators, state enums
 * whose first member is the default value, string keys for actions, room tags, events and video
 * types, and a value snapshot of audio playback.
 */
using System;

namespace Submersion.Model
{
    /// <summary>
    /// Both equals 3, so testing for a single access needs a mask such as (access &amp; Echo) != 0
    /// rather than equality.
    /// </summary>
    [Flags]
    public enum RootAccess
    {
        None = 0,
        Echo = 1 << 0,
        Egide = 1 << 1,
        Both = Echo | Egide
    }

    /// <summary>
    /// Each flag is its own bit, so an entry can be Seen | Downloaded (3) and later also gain
    /// Restored.
    /// </summary>
    [Flags]
    public enum EntryFlags
    {
        None = 0,
        Seen = 1 << 0,
        Downloaded = 1 << 1,
        Corrupted = 1 << 2,
        Restored = 1 << 3
    }

    public enum ShockResult
    {
        None,
        Shock,
        Down
    }

    public enum InvestigationStatus
    {
        Open,
        Illuminated,
        Resolved
    }

    public enum SpecialtyTool
    {
        None,
        Mask,
        Detector,
        Heater,
        Passkey,
        Beacons,
        Extinguisher
    }

    public enum StairMode
    {
        EchoLights,
        EgideCloses,
        Contested,
        Manual
    }

    public enum FailureRestart
    {
        Floor,
        Milestone,
        Campaign
    }

    /// <summary>
    /// Dormant is 0, so default(ProposalState) and an uninitialized field both read as Dormant.
    /// </summary>
    public enum ProposalState
    {
        Dormant,
        Delayed,
        Offered,
        Warning,
        Executed,
        Cancelled,
        Expired
    }

    public enum Condemnation
    {
        /// <summary>
        /// Open is 0, which is the default for any unset Condemnation.
        /// </summary>
        Open,
        Warned,
        Condemned,
        Reclaimed
    }

    public enum Ending
    {
        LaVerite,
        LaSortie,
        LeTemoin,
        LaReprise,
        LeDuelGagne,
        LeDuelSansVainqueur,
        LesNotres,
        Seuls
    }

    public static class ActionKinds
    {
        /// <summary>
        /// These are plain string constants, so comparisons against them are exact and
        /// case-sensitive.
        /// </summary>
        public const string Key = "key";
        public const string Contain = "contain";
        public const string Cache = "cache";
    }

    public static class RoomTags
    {
        public const string Refuge = "refuge";
        public const string Candidate = "candidate";
        public const string Water = "water";
        public const string Ascent = "ascent";
        public const string Source = "source";
        public const string Depression = "depression";
        public const string Tall = "tall";
        public const string Sealed = "sealed";
    }

    public static class EventKinds
    {
        public const string Fire = "fire";
        public const string Contamination = "contamination";
        public const string SealedDoor = "sealed_door";
    }

    public static class VideoTypes
    {
        public const string Clue = "clue";
        public const string Lore = "lore";
        public const string Filler = "filler";
        public const string Rare = "rare";
    }

    /// <summary>
    /// The enum is stored as a byte, so casting any value above 255 to it would not fit.
    /// </summary>
    public enum PlaybackState : byte
    {
        Stopped,
        Playing,
        Paused
    }

    /// <summary>État observable d'une lecture audio.</summary>
    public struct Playback
    {
        /// <summary>
        /// Playback is a struct, so assigning it copies all fields, and changing the copy's State
        /// leaves the original untouched.
        /// </summary>
        public string Clip;
        public PlaybackState State;
        public double Start;
        public double Offset;
        public double Duration;
        public ulong Controller;
    }
}
