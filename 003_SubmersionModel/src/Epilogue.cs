using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// The epilogue chapter's lines, resolved from the ending and the run: which beats play for
    /// which ending, and who speaks last. Pure and static.
    /// </summary>
    public static class Epilogue
    {
        /// <summary>The hall room of the epilogue.</summary>
        public const string HallRoom = "hall";

        /// <summary>The finale room of the epilogue.</summary>
        public const string FinaleRoom = "rue";

        /// <summary>The clip that triggers the twist line.</summary>
        public const string TwistClip = "V-N2-10";

        /// <summary>The manifest's name of that line.</summary>
        public const string TwistKey = "fin.twist";

        /// <summary>The manifest's name of the line a solo run reads at the end.</summary>
        public const string SoloKey = "fin.solo";

        /// <summary>The chapter's own clip, whose variants belong to the proven endings.</summary>
        public const string FinalClip = "V-S-01";

        /// <summary>
        /// The final clip an ending shows: the base clip for "La Vérité", a variant for the other
        /// proven endings, none for the rest.
        /// </summary>
        public static string FinalClipFor(Ending ending)
        {
            // Only the four proven endings have a clip. The others get null, which callers must
            // handle.
            switch (ending)
            {
                case Ending.LaVerite: return FinalClip;
                case Ending.LeTemoin: return FinalClip + "-carnet";
                case Ending.LeDuelGagne: return FinalClip + "-ecrans";
                case Ending.LesNotres: return FinalClip + "-enligne";
                default: return null;
            }
        }

        /// <summary>Every variant of the final clip, for the project's completeness check.</summary>
        public static IEnumerable<string> FinalClipVariants =>
            Enum.GetValues(typeof(Ending)).Cast<Ending>()
                .Select(FinalClipFor)
                .Where(c => c != null && c != FinalClip)
                .Distinct();

        /// <summary>The ending the run resolves to. Pure.</summary>
        public static Ending Of(CampaignState state, Timeline timeline)
        {
            // A negative Root means no root was taken. A Root above 3 throws in FromVariable.
            var root = state.Root < 0 ? RootAccess.None : Endings.FromVariable(state.Root);
            // Without a timeline, every piece found counts whether placed or not. So 12 pieces
            // found with 9 well placed resolve as proven here, but unproven with a timeline.
            var dossier = timeline != null
                ? timeline.DossierWellPlaced(state.Placements, state.Dossier)
                : state.Dossier.Count;
            return Endings.Resolve(root, dossier);
        }

        /// <summary>The root an ending is the resolution of.</summary>
        public static RootAccess RootOf(Ending ending)
        {
            // This must stay the inverse of Endings.Resolve. LesNotres and Seuls fall to None
            // through the default.
            switch (ending)
            {
                case Ending.LaVerite:
                case Ending.LaSortie: return RootAccess.Echo;
                case Ending.LeTemoin:
                case Ending.LaReprise: return RootAccess.Egide;
                case Ending.LeDuelGagne:
                case Ending.LeDuelSansVainqueur: return RootAccess.Both;
                default: return RootAccess.None;
            }
        }

        /// <summary>Whether the ending is one the dossier proves.</summary>
        public static bool WithProof(Ending ending)
        {
            // This must match the proven branch of Endings.Resolve: the four endings listed are
            // exactly those reached from DossierThreshold.
            switch (ending)
            {
                case Ending.LaVerite:
                case Ending.LeTemoin:
                case Ending.LeDuelGagne:
                case Ending.LesNotres:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>An ending's title.</summary>
        public static string Title(Ending ending)
        {
            // Titles is indexed by the enum's number, in the same order as the keys in Endings.
            return Titles[(int)ending];
        }

        /// <summary>The title of the ending a manifest key names, or null. Pure.</summary>
        public static string TitleOfKey(string key)
        {
            // A null or unknown key matches no ending and returns null. The comparison is exact
            // and case-sensitive.
            foreach (Ending ending in Enum.GetValues(typeof(Ending)))
            {
                if (Endings.Key(ending) == key)
                    return Title(ending);
            }
            return null;
        }

        /// <summary>The stairs beat, played by the chapter's reader.</summary>
        public static IReadOnlyList<EpilogueLine> Stairs(Ending ending)
        {
            return new[] { new EpilogueLine(EpilogueLine.Narrator, "fin." + Endings.Key(ending) + ".escalier", 8f) };
        }

        /// <summary>The hall beat, played by the chapter's reader.</summary>
        public static IReadOnlyList<EpilogueLine> Hall(Ending ending)
        {
            return new[] { new EpilogueLine(EpilogueLine.Narrator, "fin." + Endings.Key(ending) + ".surface", 10f) };
        }

        /// <summary>
        /// The finale's beats: the plan's own line, ÉGIDE's last word where the ending gives it,
        /// ÉCHO's last word where the root includes ÉCHO, the text, and the solo line on a solo run.
        /// </summary>
        public static IReadOnlyList<EpilogueLine> Finale(Ending ending, bool solo)
        {
            var id = Endings.Key(ending);
            var beats = new List<EpilogueLine>();
            // The order is fixed: plan, ÉGIDE, ÉCHO, text, solo. At most five beats play, lasting
            // 9 + 9 + 7 + 9 + 8 = 42 seconds.
            beats.Add(new EpilogueLine(EpilogueLine.Narrator, "fin." + id + ".plan", 9f));
            if (Endings.EgideLastLine(ending))
                beats.Add(new EpilogueLine(EpilogueLine.Egide, Endings.EgideLastLineKey, 9f));
            if (Endings.EchoLastLine(RootOf(ending)))
                beats.Add(new EpilogueLine(EpilogueLine.Echo, Endings.EchoLastLineKey, 7f));
            beats.Add(new EpilogueLine(EpilogueLine.Narrator, "fin." + id + ".texte", 9f));
            if (solo) beats.Add(new EpilogueLine(EpilogueLine.Narrator, SoloKey, 8f));
            return beats;
        }

        /// <summary>Whether the run showed the twist clip.</summary>
        public static bool Twist(CampaignState state)
        {
            // Only whether the clip id was seen matters, not when or how often.
            return state.VideosSeen.Contains(TwistClip);
        }

        /// <summary>Every key the epilogue can play, for the project's completeness check.</summary>
        public static IEnumerable<string> AllKeys()
        {
            foreach (Ending ending in Enum.GetValues(typeof(Ending)))
            {
                // Passing solo: true includes the solo key. The shared last-line and solo keys
                // repeat once per ending, because nothing removes duplicates.
                foreach (var beat in Stairs(ending).Concat(Hall(ending)).Concat(Finale(ending, solo: true)))
                    yield return beat.Key;
            }
            yield return TwistKey;
        }

        /// <summary>
        /// Titles must stay in the order of the Ending enum.
        /// </summary>
        private static readonly string[] Titles =
        {
            "La Vérité", "La Sortie", "Le Témoin", "La Reprise",
            "Le Duel, gagné", "Le Duel, sans vainqueur", "Les Nôtres", "Seuls"
        };
    }
}
