namespace Submersion.Model.Video
{
    /// <summary>L'interruption d'Égide : une ligne de voix, rendue selon le
    /// genre choisi au montage — pause, son coupé ou saut.</summary>
    public static class EgideCut
    {
        /// <summary>Genres de coupure reconnus.</summary>
        public static readonly string[] Kinds = { "pause", "son", "saut" };
        public const string Pause = "pause";
        public const string Mute = "son";
        public const string Skip = "saut";
        public const double DefaultLength = 3.0;

        /// <summary>Ligne de voix de la coupure selon son genre ; la pause prend une ligne
        /// choisie par vidéo.</summary>
        public static string LineFor(string kind, string clip)
        {
            // Unknown kinds fall through to the pause line.
            switch (KindOf(kind))
            {
                case Mute: return "egide.son";
                case Skip: return "egide.saut";
                default: return Line(clip);
            }
        }

        /// <summary>Sans genre noté, c'est la pause.</summary>
        public static string KindOf(string kind)
        {
            // Other values come back unchanged, including ones not in Kinds.
            return string.IsNullOrEmpty(kind) ? Pause : kind;
        }

        /// <summary>Les lignes de voix de la pause.</summary>
        public static readonly string[] Lines =
        {
            "egide.coupe.1",
            "egide.coupe.2",
            "egide.coupe.3"
        };

        /// <summary>Choisie par un hachage FNV-1a du nom de la vidéo : la même vidéo donne
        /// toujours la même ligne.</summary>
        public static string Line(string clip)
        {
            // FNV-1a 32-bit offset basis and prime; unchecked lets the multiply wrap. A null name
            // hashes like an empty one.
            uint hash = unchecked(2166136261u);
            string key = clip ?? "";
            for (int i = 0; i < key.Length; i++)
            {
                hash = unchecked((hash ^ key[i]) * 16777619u);
            }
            // The remainder keeps the index in range; changing the order or count of Lines changes
            // each clip's line.
            return Lines[hash % Lines.Length];
        }

        /// <summary>Vrai quand la position atteint une coupure qui n'a pas encore eu lieu.</summary>
        public static bool Due(double? cut, double position, bool alreadyCut)
        {
            // alreadyCut keeps the cut to a single trigger.
            return cut.HasValue && !alreadyCut && position >= cut.Value;
        }

        /// <summary>Vrai dans l'intervalle [from, to[ où le son est coupé.</summary>
        public static bool Muted(double position, double from, double to)
        {
            // An empty or reversed range mutes nothing.
            return to > from && position >= from && position < to;
        }
    }
}
