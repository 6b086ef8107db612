using System;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Resolves the root a player took and the run they finished into one of eight endings, and
    /// names the beats the epilogue plays for it. Pure and static.
    /// </summary>
    public static class Endings
    {
        /// <summary>From this many well-placed dossier pieces, the ending is proven.</summary>
        public const int DossierThreshold = 12;

        /// <summary>The trust from which an AI acts on the stairs.</summary>
        public const int StairTrust = 6;

        public const string EgideLastLineKey = "fin.egide.replique";
        public const string EchoLastLineKey = "fin.echo.derniere";

        /// <summary>
        /// The root a variable names. Throws outside 0 to 3.
        /// </summary>
        public static RootAccess FromVariable(int racine)
        {
            // The range 0 to 3 is cast straight to RootAccess, so the enum's values must match it.
            if (racine < 0 || racine > 3)
                throw new ArgumentOutOfRangeException(nameof(racine), racine, "racine : 0 à 3");
            return (RootAccess)racine;
        }

        /// <summary>The ending of a run. Pure.</summary>
        public static Ending Resolve(RootAccess root, int dossier)
        {
            // The threshold is inclusive: 12 well-placed pieces prove the ending, 11 do not.
            var proven = dossier >= DossierThreshold;
            switch (root)
            {
                case RootAccess.Echo: return proven ? Ending.LaVerite : Ending.LaSortie;
                case RootAccess.Egide: return proven ? Ending.LeTemoin : Ending.LaReprise;
                case RootAccess.Both: return proven ? Ending.LeDuelGagne : Ending.LeDuelSansVainqueur;
                // Default covers None and any root value not named above.
                default: return proven ? Ending.LesNotres : Ending.Seuls;
            }
        }

        /// <summary>Who sets the stairs back on the way up: a property of the chosen root alone.</summary>
        public static StairMode Stairs(RootAccess root)
        {
            switch (root)
            {
                case RootAccess.Echo: return StairMode.EchoLights;
                case RootAccess.Egide: return StairMode.EgideCloses;
                case RootAccess.Both: return StairMode.Contested;
                default: return StairMode.Manual;
            }
        }

        /// <summary>
        /// The extra grids ÉGIDE closes on the stairs: two from trust 6, none below.
        /// </summary>
        public static int ExtraClosedGrids(CampaignState state)
        {
            // Trust of exactly 6 gives 2 grids, while 5 gives none.
            return state.TrustEgide >= StairTrust ? 2 : 0;
        }

        /// <summary>Whether ÉCHO keeps the way up lit: from trust 6 it does.</summary>
        public static bool EchoKeepsStairsLit(CampaignState state)
        {
            return state.TrustEcho >= StairTrust;
        }

        /// <summary>Whether the epilogue carries ÉCHO's own last line for the root taken.</summary>
        public static bool EchoLastLine(RootAccess root)
        {
            // This is a bit test, not equality, so any root value sharing a bit with Echo counts.
            return (root & RootAccess.Echo) != 0;
        }

        /// <summary>The manifest key a resolved ending shows.</summary>
        public static string Key(Ending ending)
        {
            // Indexed by the enum's number, so Keys must follow the Ending declaration order. A
            // value past the array throws IndexOutOfRangeException.
            return Keys[(int)ending];
        }

        /// <summary>The four text beats an ending reads, in order: stairs, hall, plan, text.</summary>
        public static string[] TextKeys(Ending ending)
        {
            // For example, LaVerite gives "fin.la_verite.escalier", "fin.la_verite.surface",
            // "fin.la_verite.plan" and "fin.la_verite.texte".
            return new[] { "escalier", "surface", "plan", "texte" }
                .Select(part => "fin." + Key(ending) + "." + part).ToArray();
        }

        /// <summary>
        /// Whether ÉGIDE speaks a last line in an ending: "La Vérité" and "Les Nôtres".
        /// </summary>
        public static bool EgideLastLine(Ending ending)
        {
            // ÉGIDE's last line depends on the ending, unlike ÉCHO's, which depends on the root.
            return ending == Ending.LaVerite || ending == Ending.LesNotres;
        }

        // The endings' keys, in the order of the endings.
        private static readonly string[] Keys =
        {
            "la_verite", "la_sortie", "le_temoin", "la_reprise",
            "le_duel_gagne", "le_duel_sans_vainqueur", "les_notres", "seuls"
        };
    }

    /// <summary>One line of the ending to play: who speaks, which text, and for how long.</summary>
    public sealed class EpilogueLine
    {
        public const string Narrator = "narrateur";
        public const string Echo = "echo";
        public const string Egide = "egide";

        public string Speaker;
        public string Key;
        public float Seconds;

        public EpilogueLine(string speaker, string key, float seconds)
        {
            Speaker = speaker;
            Key = key;
            Seconds = seconds;
        }
    }
}
