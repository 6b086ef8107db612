/*
 * Runs a deterministic breadth-first search over puzzle engine snapshots to find a command
 * sequence that reaches a caller-defined goal. The nodes list is both the search queue and the
 * parent tree, and the seen set of state keys stops the search from revisiting a state. Each
 * candidate is replayed on a fresh engine restored from its parent's snapshot. Waits are run one
 * tick at a time so that the earliest goal tick is kept. The search ends Solved with the command
 * path, LimitReached when a budget stops it or cuts branches, or Exhausted.
 */
using System;
using System.Collections.Generic;

namespace Submersion.Model.Puzzles
{
    public static class PuzzleSolver
    {
        /// <summary>
        /// Parent is an index into the nodes list, or -1 for the root. Command holds the command
        /// actually executed, so a shortened wait keeps its real tick count.
        /// </summary>
        private sealed class Node
        {
            public int[] State;
            public int Parent;
            public int Depth;
            public SolverCommand Command;
        }

        /// <summary>
        /// BFS déterministe d'une énigme. Les candidats fournissent les
        /// commandes explorées (hors attentes) ; les attentes sont résolues
        /// en saturation vers le prochain changement observable. Un résultat
        /// Solved est reproductible par le seul moteur.
        /// </summary>
        public static SolverResult Solve(
            PuzzleData data,
            int seed,
            int players,
            Func<PuzzleEngine, IEnumerable<SolverCommand>> candidates,
            Func<PuzzleEngine, IReadOnlyList<Effect>, bool> goal,
            SolverBudget budget = null)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (candidates == null) throw new ArgumentNullException("candidates");
            if (goal == null) throw new ArgumentNullException("goal");
            if (players < 1 || players > 4) throw new ArgumentOutOfRangeException("players");
            if (budget == null) budget = new SolverBudget();
            if (budget.MaxStates < 1 || budget.MaxTransitions < 1
                || budget.MaxDepth < 0 || budget.MaxTicks < 0)
                throw new ArgumentOutOfRangeException("budget");

            var probe = new PuzzleEngine(data, seed, players);
            probe.Start();
            var nodes = new List<Node> { new Node { State = probe.Snapshot(), Parent = -1 } };
            // The root key is seeded here so that no command leading back to the starting state
            // creates a new node.
            var seen = new HashSet<string>(StringComparer.Ordinal) { Key(nodes[0].State) };
            var result = new SolverResult();

            // States counts every stored node, including the root.
            SolverResult Finish(SolverStatus status, string diagnostic)
            {
                result.Status = status;
                result.Diagnostic = diagnostic;
                result.States = nodes.Count;
                return result;
            }

            // Follows parent indices from the goal node back to the root, then reverses them. For
            // example, node 5 with parent 2 and grandparent 0 gives the commands of node 2 and
            // then node 5. The root has no command and is never added.
            SolverResult Solved(int index)
            {
                result.FinalState = (int[])nodes[index].State.Clone();
                var path = new List<SolverCommand>();
                for (int i = index; nodes[i].Parent >= 0; i = nodes[i].Parent) path.Add(nodes[i].Command);
                path.Reverse();
                result.Commands = path.AsReadOnly();
                return Finish(SolverStatus.Solved, "Solution rejouable du modèle d'énigmes.");
            }

            // A start that already meets the goal is returned as Solved with an empty command
            // path.
            if (goal(probe, probe.DrainEffects())) return Solved(0);

            bool truncated = false;
            // New nodes are appended while this loop runs, so shallower states are always expanded
            // before deeper ones.
            for (int n = 0; n < nodes.Count; n++)
            {
                Node node = nodes[n];
                PuzzleEngine work = new PuzzleEngine(data, seed, players);
                work.Restore(node.State);
                foreach (SolverCommand candidate in candidates(work))
                {
                    // The count goes up before the null check and the depth check, so candidates
                    // skipped at the depth limit still use up the transition budget.
                    if (++result.Transitions > budget.MaxTransitions)
                        return Finish(SolverStatus.LimitReached, "Budget de transitions atteint.");
                    if (candidate == null) throw new ArgumentException("Commande de solveur nulle.");
                    // Hitting the depth limit marks the search as truncated, so it can never be
                    // reported as Exhausted.
                    if (node.Depth >= budget.MaxDepth) { truncated = true; continue; }

                    // Each candidate starts from a fresh restore, so the effects of earlier
                    // candidates from the same node cannot leak into it.
                    work = new PuzzleEngine(data, seed, players);
                    work.Restore(node.State);
                    bool directGoal = false;
                    SolverCommand executed = candidate;

                    if (candidate.Ticks > 0)
                    {
                        // The wait is capped by the remaining tick budget. For example, Ticks 10
                        // with MaxTicks 100 at tick 95 gives a delay of 5 and marks the search
                        // truncated.
                        int delay = Math.Min(candidate.Ticks, budget.MaxTicks - work.Get("tick"));
                        if (delay < candidate.Ticks) truncated = true;
                        if (delay <= 0) continue;
                        for (int i = 1; i <= delay; i++)
                        {
                            work.Tick();
                            if (goal(work, work.DrainEffects()))
                            {
                                executed = SolverCommand.Wait(i);
                                directGoal = true;
                                break;
                            }
                        }
                        if (!directGoal) executed = SolverCommand.Wait(delay);
                    }
                    else
                    {
                        UseResult used = work.Use(candidate.Device, candidate.Action, candidate.Value);
                        if (used == UseResult.UnknownAction || used == UseResult.UnknownDevice)
                            throw new ContentException(string.Format("Commande de solveur inconnue : {0}", candidate));
                        directGoal = goal(work, work.DrainEffects());
                    }

                    int[] next = work.Snapshot();
                    string key = Key(next);
                    // A goal state skips the duplicate check, so a goal reached through an already
                    // seen state is still returned.
                    if (!directGoal && !seen.Add(key)) continue;
                    if (nodes.Count >= budget.MaxStates)
                        return Finish(SolverStatus.LimitReached, "Budget d'états atteint.");
                    nodes.Add(new Node { State = next, Parent = n, Depth = node.Depth + 1, Command = executed });
                    if (directGoal) return Solved(nodes.Count - 1);
                }
            }

            // A truncated search may have missed a solution, so it reports LimitReached instead of
            // Exhausted.
            return Finish(truncated ? SolverStatus.LimitReached : SolverStatus.Exhausted,
                          truncated ? "Recherche tronquée (profondeur ou temps) ; résultat inconnu."
                                    : "Aucune solution dans le domaine de commandes fourni.");
        }

        /// <summary>
        /// States holding the same values in the same order get the same key.
        /// </summary>
        private static string Key(int[] state) { return string.Join(",", state); }
    }
}
