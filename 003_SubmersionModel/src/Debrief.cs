/*
 * Turns campaign data into text lines for the end-of-run screen. Build collects counts from the
 * state, the timeline and the campaign into a DebriefData, and Lines prints that record in a fixed
 * order. Lines adds the trap line and the ending line only when they apply. ChronicleLines and
 * FloorLines look up one section's record by its floor identifier and return an empty list when
 * the section has none. CampaignChronicle walks the section order the caller gives and puts a
 * header above each section that has a chronicle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// The end-of-run account: only a digest of the campaign state. Pure and static.
    /// </summary>
    public static class Debrief
    {
        /// <summary>The summary, as the player reads it, in a fixed order.</summary>
        public static IReadOnlyList<string> Lines(DebriefData d)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));
            var lines = new List<string>
            {
                $"Archives vues : {d.VideosSeen} / {d.VideosTotal}",
                $"Pièces du dossier trouvées : {d.DossierFound} / {d.DossierTotal}",
                $"Bien classées sur la frise : {d.DossierWellPlaced}",
                $"Confiance envers ÉGIDE : {d.TrustEgide} / 10",
                $"Confiance envers ÉCHO : {d.TrustEcho} / 10"
            };
            // The trap line appears only when at least one trap was either sprung or avoided, so a
            // run with no traps never shows "0 subi(s), 0 évité(s)".
            if (d.TrapsSprung > 0 || d.TrapsAvoided > 0)
                lines.Add($"Pièges d'ÉGIDE : {d.TrapsSprung} subi(s), {d.TrapsAvoided} évité(s)");
            // Build leaves EndingKey null when no root was chosen (Root below zero), and then the
            // summary has no ending line.
            if (d.EndingKey != null) lines.Add($"Fin : {d.EndingKey}");
            return lines;
        }

        /// <summary>Builds the account of a finished run.</summary>
        public static DebriefData Build(CampaignState state, Timeline timeline, CampaignData campaign)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (timeline == null) throw new ArgumentNullException(nameof(timeline));
            if (campaign == null) throw new ArgumentNullException(nameof(campaign));
            // DossierFound counts every piece collected, while DossierWellPlaced counts only the
            // pieces the timeline judges correctly placed. DossierTotal is the number of campaign
            // videos flagged as dossier pieces. Traps are split by their Sprung flag, so sprung
            // plus avoided always equals the number of recorded traps.
            return new DebriefData
            {
                VideosSeen = state.VideosSeen.Count,
                VideosTotal = campaign.Videos.Count,
                DossierFound = state.Dossier.Count,
                DossierWellPlaced = timeline.DossierWellPlaced(state.Placements, state.Dossier),
                DossierTotal = campaign.Videos.Count(v => v.Dossier),
                TrustEgide = state.TrustEgide,
                TrustEcho = state.TrustEcho,
                TrapsSprung = state.Traps.Count(t => t.Sprung),
                TrapsAvoided = state.Traps.Count(t => !t.Sprung),
                EndingKey = state.Root >= 0 ? Endings.Key(state.Ending(timeline)) : null
            };
        }

        /// <summary>A section's own story, ready to read. Pure.</summary>
        public static List<string> ChronicleLines(
            CampaignState state, string floor, Func<string, string> text)
        {
            // Passes a name lookup that returns null for every key, so no speaker names are
            // supplied.
            return ChronicleLines(state, floor, text, key => null);
        }

        /// <summary>
        /// A section's own story, ready to read, its voices under their names. Pure, and
        /// the order is the events'.
        /// </summary>
        public static List<string> ChronicleLines(
            CampaignState state, string floor, Func<string, string> text, Func<string, string> name)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            // The floor identifier is the key into the state's per-section dictionaries, so an
            // empty one is rejected rather than looked up.
            if (string.IsNullOrEmpty(floor)) throw new ArgumentException("L'identifiant d'étage est vide.", nameof(floor));
            if (text == null) throw new ArgumentNullException(nameof(text));
            if (name == null) throw new ArgumentNullException(nameof(name));
            // A section with no entry and one whose list is null both give an empty list.
            // CampaignChronicle relies on that empty list to skip the section.
            if (!state.Chronicles.TryGetValue(floor, out var events) || events == null)
                return new List<string>();
            // Produces one line per event, in the order the list holds them.
            return events.Select(e => Chronicle.Line(e, text, name)).ToList();
        }

        /// <summary>What a section cost to reach. Pure.</summary>
        public static List<string> FloorLines(CampaignState state, string floor)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (string.IsNullOrEmpty(floor)) throw new ArgumentException("L'identifiant d'étage est vide.", nameof(floor));
            // A section with no stats record gives no lines at all, not a block of zeros.
            if (!state.FloorStats.TryGetValue(floor, out var stats) || stats == null)
                return new List<string>();
            var lines = new List<string>
            {
                "Temps de l'étage : " + Chronicle.Clock(stats.Seconds),
                $"Salles condamnées : {stats.RoomsCondemned} (reprises : {stats.RoomsReclaimed}, épargnées : {stats.RoomsSpared})",
                $"Indices d'ÉCHO : {stats.Hints}",
                $"Archives retrouvées : {stats.Archives}"
            };
            // Traps and failures get a line only when there is something to report. The four base
            // lines are always present.
            if (stats.TrapsSprung + stats.TrapsAvoided > 0)
                lines.Add($"Pièges d'ÉGIDE : {stats.TrapsSprung} subi(s), {stats.TrapsAvoided} évité(s)");
            if (stats.Failures > 0)
                lines.Add($"Échecs de section : {stats.Failures}");
            return lines;
        }

        /// <summary>The loop's whole chronicle, section by section. Pure.</summary>
        public static List<string> CampaignChronicle(
            CampaignState state, IReadOnlyList<string> floorOrder, Func<string, string> text)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (floorOrder == null) throw new ArgumentNullException(nameof(floorOrder));
            if (text == null) throw new ArgumentNullException(nameof(text));
            var lines = new List<string>();
            foreach (var floor in floorOrder)
            {
                // Uses the overload without names, so the campaign chronicle carries no speaker
                // names.
                var own = ChronicleLines(state, floor, text);
                // Skipping empty sections keeps the output free of headers with nothing under
                // them. For an order ["a", "b"] where only "a" has events, the result is "— a —"
                // followed by a's lines.
                if (own.Count == 0) continue;
                // The header shows the raw floor identifier as given in the order list.
                lines.Add("— " + floor + " —");
                lines.AddRange(own);
            }
            return lines;
        }
    }
}
