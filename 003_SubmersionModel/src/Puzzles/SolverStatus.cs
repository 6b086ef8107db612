namespace Submersion.Model.Puzzles
{
    /// <summary>Issue d'une résolution.</summary>
    public enum SolverStatus { Solved, Exhausted, LimitReached }
}
