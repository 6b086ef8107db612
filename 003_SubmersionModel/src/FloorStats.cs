/*
 * Keeps one section's running counters, built up from named effects and from proposal state
 * changes, and stores them with Json.NET. Observe chooses a counter by the effect's name, and for
 * some effects by its arguments. Unknown names only move the clock. Seconds keeps the largest time
 * reported, and Flags keeps the order in which flags were first marked, with no duplicates.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// What a section cost, folded from the effects it saw. Pure data.
    /// </summary>
    public sealed class FloorStats
    {
        [JsonProperty] public int Seconds;
        [JsonProperty] public int RoomsCondemned;
        [JsonProperty] public int RoomsReclaimed;
        [JsonProperty] public int RoomsSpared;
        [JsonProperty] public int Hints;
        [JsonProperty] public int Archives;
        [JsonProperty] public int TrapsSprung;
        [JsonProperty] public int TrapsAvoided;
        [JsonProperty] public int Failures;
        [JsonProperty] public int EgideExecuted;
        [JsonProperty] public int EgideCancelled;
        [JsonProperty] public int EchoExecuted;
        [JsonProperty] public int EchoCancelled;
        [JsonProperty] public int Downs;
        [JsonProperty] public int Emergencies;
        [JsonProperty] public int BreachCancels;
        [JsonProperty] public bool DoseMaxed;
        /// <summary>
        /// Starts empty, so Mark and Has can be used on a fresh record.
        /// </summary>
        [JsonProperty] public List<string> Flags = new List<string>();

        /// <summary>Folds one effect into the section's record. Throws on a null effect.</summary>
        public void Observe(Effect effect, int seconds)
        {
            if (effect == null) throw new ArgumentNullException(nameof(effect));
            // Keeps the maximum rather than the latest time. For example, observing at 40 and then
            // at 35 leaves Seconds at 40.
            Seconds = Math.Max(Seconds, seconds);
            switch (effect.Name)
            {
                case "condemn":
                    // A condemn effect's outcome is its second argument. Any outcome other than
                    // the three listed changes no counter.
                    switch (effect.Str(1))
                    {
                        case "condemned": RoomsCondemned++; break;
                        case "reclaimed": RoomsReclaimed++; break;
                        case "spared": RoomsSpared++; break;
                    }
                    break;
                case "hint": Hints++; break;
                // Only video effects whose first argument is "unlock" count as archives found.
                case "video": if (effect.Str(0) == "unlock") Archives++; break;
                case "trap": TrapsSprung++; break;
                case "trap_avoided": TrapsAvoided++; break;
                case "fail": Failures++; break;
                // These effects go through the public methods, so callers that use the methods
                // directly count the same way Observe does.
                case "down": AddDown(); break;
                case "emergency": AddEmergency(); break;
                case "breach_cancel": AddBreachCancel(); break;
                case "dose_max": MarkDoseMaxed(); break;
                case "flag": Mark(effect.Str(0)); break;
            }
        }

        /// <summary>Folds one state change of a proposal into the record.</summary>
        public void ObserveProposal(string ai, ProposalState state)
        {
            // The AI name must be exactly "egide" or "echo". Other names, and any other proposal
            // state, leave the record unchanged.
            if (ai == "egide")
            {
                if (state == ProposalState.Executed) EgideExecuted++;
                else if (state == ProposalState.Cancelled) EgideCancelled++;
            }
            else if (ai == "echo")
            {
                if (state == ProposalState.Executed) EchoExecuted++;
                else if (state == ProposalState.Cancelled) EchoCancelled++;
            }
        }

        public void AddDown()
        {
            Downs++;
        }

        public void AddEmergency()
        {
            Emergencies++;
        }

        public void AddBreachCancel()
        {
            BreachCancels++;
        }

        public void MarkDoseMaxed()
        {
            DoseMaxed = true;
        }

        /// <summary>Marks a section flag once, in order.</summary>
        public void Mark(string flag)
        {
            // Null or empty flags are ignored, so they can never appear in Flags.
            if (string.IsNullOrEmpty(flag)) return;
            // A flag that is already present is not added again, so each flag keeps the position
            // where it was first marked.
            if (!Flags.Contains(flag)) Flags.Add(flag);
        }

        public bool Has(string flag)
        {
            return Flags.Contains(flag);
        }
    }
}
