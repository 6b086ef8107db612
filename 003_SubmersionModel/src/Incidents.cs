using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>Un blocage mécanique piégé dans une salle d'oxygène.</summary>
    public static class Incidents
    {
        /// <summary>
        /// Les cinq incidents ; l'ordre compte pour la reproductibilité de
        /// la sélection (<see cref="For"/> mélange une copie).
        /// </summary>
        public static readonly string[] Kinds =
        {
            "vanne_grippee", "porte_collee", "disjoncteur",
            "conduite_cede", "eclairage_batterie"
        };

        /// <summary>
        /// La composition d'une section : un hachage FNV-1a de la section,
        /// amorcé par la seed, fixe le générateur ; la liste est mélangée
        /// (Fisher-Yates) et 2 à 3 incidents sont pris dans cet ordre. La
        /// section abyssale en gagne un de plus, et <c>extra</c> s'ajoute
        /// encore, le tout plafonné aux cinq kinds.
        /// </summary>
        public static List<string> For(int seed, string section,
            bool abyssal, int extra = 0)
        {
            var rnd = new System.Random(Hash(seed, section));
            // The upper bound of Next is exclusive, so the base count is 2 or 3.
            int wanted = rnd.Next(2, 4);
            if (abyssal && wanted < Kinds.Length)
                wanted = wanted + 1;
            // A negative extra counts as zero, and the cap keeps Take within the five kinds. For
            // example, an abyssal 3 becomes 4, plus an extra of 2 is 6, capped to 5.
            wanted = Math.Min(Kinds.Length, wanted + Math.Max(0, extra));
            // The shuffle works on a clone so that Kinds keeps its order for every later call.
            var pool = (string[])Kinds.Clone();
            for (int i = pool.Length - 1; i > 0; i--)
            {
                int j = rnd.Next(0, i + 1);
                string t = pool[i]; pool[i] = pool[j]; pool[j] = t;
            }
            return new List<string>(pool.Take(wanted));
        }

        /// <summary>Titre court d'un incident, pour le journal.</summary>
        public static string Title(string kind)
        {
            switch (kind)
            {
                case "vanne_grippee": return "Vanne grippée";
                case "porte_collee": return "Porte collée";
                case "disjoncteur": return "Disjoncteur sauté";
                case "conduite_cede": return "Conduite qui cède";
                case "eclairage_batterie": return "Éclairage sur batterie";
                default: return kind;
            }
        }

        /// <summary>
        /// Each char is XORed in and then multiplied by the 32-bit FNV prime. Starting from the
        /// seed means the same section hashes differently under different seeds.
        /// </summary>
        private static int Hash(int seed, string section)
        {
            uint h = unchecked((uint)seed);
            foreach (char c in section)
                h = unchecked((h ^ c) * 16777619u);
            return unchecked((int)h);
        }
    }
}
