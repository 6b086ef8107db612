/*
 * Declares the enumerations the game shares: input actions, biomes, audio channels, the steps of a
 * complex, failure causes, and the kinds of items, links, locks and stations. Members take values
 * from zero in declaration order, so inserting or reordering one shifts the number of every later
 * member.
 */
namespace Submersion
{
    public enum Act
    {
        Forward, Back, Left, Right, Run, Jump, Dive, Interact, Drop,
        Slot1, Slot2, Slot3, Backpack, Headlamp, Help, Emergency, Hint,
        Objective, Map, Journal, View, VideoFullScreen, ConsoleSecurity,
        ConsoleDelegate, Tool
    }

    /// <summary>
    /// Byte storage keeps each Biome in one byte; a member past 255 would not compile, and the same
    /// holds for the other byte-backed enums here.
    /// </summary>
    public enum Biome : byte { Hydraulique, Roche, Technique, Puits, Quartiers, Archives, Controle, Machines, Serre, Cryo }

    public enum Channel { Effects, Voices, Videos, Ambience, Music }

    public enum ComplexStep : byte
    {
        Threshold, ReadExit, CabinCode, Vault, Authorize, FindCell,
        StartGenerator, Allocate, FindWheel, OpenValve, Purge, Done
    }

    /// <summary>
    /// Why a floor failed, as ChapterNet.Failure holds it; None is zero, the value when nothing failed.
    /// </summary>
    public enum FailureKind { None, ObservationTimeout, Dive, Locked }

    public enum ItemKind : byte { Fuse, Crate, Badge1, Badge2, Badge3, Cell, Wheel, Prop }

    public enum LinkKind : byte { Door, Open }

    /// <summary>
    /// None is zero, so a default LockKind means no lock.
    /// </summary>
    public enum LockKind : byte { None, Airlock, Badge1, Badge2, Badge3, Code, Power, Remote, Exit }

    public enum StationKind : byte { ExitConsole, Document, Keypad, Dials, Receptacle, Relay, Distribution, Pump, Leak, Supervision }
}
