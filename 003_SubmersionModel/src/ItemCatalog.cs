using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Puzzles;

    /// <summary>Règles du catalogue d'objets, partagées par le contrôle de
    /// contenu et les tests d'intégrité.</summary>
    public static class ItemCatalogRules
    {
        /// <summary>
        /// Roles are compared case-sensitively, so a null or differently cased role is reported as
        /// unknown.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> ValidRoles =
            new System.Collections.Generic.HashSet<string> { "utile", "leurre", "decor" };
        /// <summary>
        /// A model key is lowercase ASCII letters, digits and underscores, at least one character,
        /// so an empty key fails.
        /// </summary>
        private static readonly Regex ModelKey = new Regex("^[a-z0-9_]+$", RegexOptions.Compiled);

        /// <summary>Problème(s) du catalogue ; liste vide si valide.</summary>
        public static List<string> Check(Dictionary<string, ItemData> items)
        {
            var problems = new List<string>();
            // Every entry is checked in full, so one item can add several problems and none stops
            // the scan.
            foreach (KeyValuePair<string, ItemData> entry in items)
            {
                string id = entry.Key;
                ItemData it = entry.Value;
                if (string.IsNullOrEmpty(it.Name))
                {
                    problems.Add(id + " : nom vide");
                }
                double[] size = it.Size;
                if (size == null || size.Length != 3)
                {
                    problems.Add(id + " : taille invalide");
                }
                else
                {
                    for (int axis = 0; axis < 3; axis++)
                    {
                        if (size[axis] <= 0)
                        {
                            problems.Add(id + " : taille nulle ou négative");
                            // At most one size problem per item, even when several axes are zero
                            // or negative.
                            break;
                        }
                    }
                }
                if (it.Mass <= 0)
                {
                    problems.Add(id + " : masse nulle ou négative");
                }
                if (!ValidRoles.Contains(it.Role))
                {
                    problems.Add(id + " : rôle inconnu");
                }
                string model = it.Model;
                // A null model is allowed; only a model key that is present must match.
                if (model != null && !ModelKey.IsMatch(model))
                {
                    problems.Add(id + " : clé de modèle invalide");
                }
            }
            return problems;
        }
    }

    /// <summary>Options de la clôture : <see cref="Kinds"/> borne les genres d'action pris en
    /// compte, et <see cref="Actions"/>, s'il est renseigné, remplace les actions de l'étage.</summary>
    /// <remarks><see cref="Removed"/> retire des salles, <see cref="CutLinks"/> coupe des liens
    /// (clé de <see cref="Reachability.LinkKey"/>), <see cref="Fire"/> marque les salles en feu,
    /// franchissables seulement avec <see cref="FireRequiresFlag"/>, et <see cref="Dead"/> les
    /// salles dont les actions ne donnent rien.</remarks>
    public sealed class ReachOptions
    {
        /// <summary>
        /// The default Kinds takes every action kind; KeyOnly restricts the closure to key actions.
        /// </summary>
        public static readonly string[] AllKinds = { "key", "contain", "cache" };
        public static readonly string[] KeyOnly = { "key" };

        public IReadOnlyList<ActionData> Actions;
        public IReadOnlyCollection<string> Kinds = AllKinds;
        public ISet<string> Removed = new HashSet<string>();
        public ISet<string> CutLinks = new HashSet<string>();
        public ISet<string> Fire = new HashSet<string>();
        public ISet<string> Dead = new HashSet<string>();
        public string FireRequiresFlag = "extincteur";
    }

    /// <summary>Clôture de la progression entre salles.</summary>
    public static class Reachability
    {
        /// <summary>Clé canonique d'un lien, indépendante de son sens dans le fichier de l'étage.</summary>
        public static string LinkKey(string a, string b)
        {
            // Ordinal order gives both directions one key: LinkKey("b", "a") and LinkKey("a", "b")
            // both give "a|b".
            return string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
        }

        /// <summary>Salles atteignables et flags obtenus depuis <paramref name="start"/>, avec les
        /// portes franchissables d'un seul côté, les salles en feu et les salles mortes. Une action
        /// ne donne ses flags que quand ses conditions sont remplies.</summary>
        public static (HashSet<string> Rooms, HashSet<string> Flags) Closure(
            FloorData floor, string start, IEnumerable<string> flags, ReachOptions options = null)
        {
            if (options == null)
            {
                options = new ReachOptions();
            }

            var have = new HashSet<string>(flags);
            var reach = new HashSet<string>();
            // A removed start leaves the reach empty, so no link or action can fire and only the
            // given flags come back.
            if (!options.Removed.Contains(start))
            {
                reach.Add(start);
            }
            IReadOnlyList<ActionData> actions = options.Actions ?? floor.Actions;

            // Fixed point: passes repeat until one adds neither a room nor a flag.
            bool moved = true;
            while (moved)
            {
                moved = false;

                foreach (LinkData link in floor.Links)
                {
                    if (options.Removed.Contains(link.A) || options.Removed.Contains(link.B) ||
                        options.CutLinks.Contains(LinkKey(link.A, link.B)))
                    {
                        continue;
                    }

                    // Each link is tried in both directions; FreeFrom decides which side can skip
                    // the requirements.
                    foreach ((string here, string there) in new[]
                    {
                        (link.A, link.B),
                        (link.B, link.A)
                    })
                    {
                        if (!reach.Contains(here) || reach.Contains(there))
                        {
                            continue;
                        }

                        // FreeFrom lets the door be crossed without its flags only when leaving
                        // from that room.
                        bool passable = link.Requires.All(have.Contains) || link.FreeFrom == here;
                        // True when the target is not on fire or the fire flag is held.
                        bool fireClear = !options.Fire.Contains(there) ||
                                     have.Contains(options.FireRequiresFlag);
                        if (!passable || !fireClear)
                        {
                            continue;
                        }

                        reach.Add(there);
                        moved = true;
                    }
                }

                foreach (ActionData act in actions)
                {
                    // An action whose flags are all held is skipped; without that check it would
                    // set moved on every pass and the loop would never end. Dead rooms stay
                    // reachable but give no flags.
                    if (!options.Kinds.Contains(act.Kind) ||
                        options.Removed.Contains(act.Room) ||
                        options.Dead.Contains(act.Room) ||
                        !reach.Contains(act.Room) ||
                        !act.Requires.All(have.Contains) ||
                        act.Gives.All(have.Contains))
                    {
                        continue;
                    }

                    have.UnionWith(act.Gives);
                    moved = true;
                }
            }

            return (reach, have);
        }

        /// <summary>Toutes les sorties sont ouvertes par la fermeture.</summary>
        public static bool ExitOpen(FloorData floor, ISet<string> reach, ISet<string> flags)
        {
            // With no exits this is true.
            return floor.Exits.All(e => reach.Contains(e.Room) && e.Requires.All(flags.Contains));
        }
    }
}
