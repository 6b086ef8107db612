/*
 * Enumerates the four outcomes a replay can end with.
 */
namespace Submersion.Model.Puzzles
{
    /// <summary>Issue d'un rejeu.</summary>
    public enum ReplayStatus
    {
        Won,
        Failed,
        Stuck,
        Stopped
    }
}
