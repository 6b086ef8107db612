using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>
    /// Les échecs par section d'oxygène ; à deux échecs sur la même
    /// section, un renfort de temps peut être proposé, une seule fois
    /// par section.
    /// </summary>
    public sealed class SectionRetries
    {
        /// <summary>
        /// The JSON names are fixed by JsonProperty, so renaming the fields keeps the saved format.
        /// </summary>
        [JsonProperty("failures")]
        public Dictionary<string, int> FailuresBySection = new Dictionary<string, int>();

        [JsonProperty("reinforced")]
        public List<string> Reinforced = new List<string>();

        /// <summary>+25 % de temps.</summary>
        public const double Bonus = 0.25;

        /// <summary>
        /// Compte un échec sur la section. Renvoie le nouveau total.
        /// </summary>
        public int RecordFailure(string section)
        {
            // Null or empty names are rejected here. Failures and ReinforcementOffered do not
            // check this.
            if (string.IsNullOrEmpty(section))
                throw new ArgumentException(
                    "Le nom de la section ne peut pas être vide.", nameof(section));
            if (!FailuresBySection.ContainsKey(section))
                FailuresBySection[section] = 0;
            FailuresBySection[section]++;
            return FailuresBySection[section];
        }

        /// <summary>Nombre d'échecs comptés sur la section (0 si aucun).</summary>
        public int Failures(string section)
        {
            return FailuresBySection.TryGetValue(section, out int n) ? n : 0;
        }

        /// <summary>
        /// Le renfort peut être proposé : au moins deux échecs, et le
        /// renfort n'a pas encore été pris sur la section.
        /// </summary>
        public bool ReinforcementOffered(string section)
        {
            // Stays true at three or more failures until the reinforcement is taken.
            return Failures(section) >= 2 && !Reinforced.Contains(section);
        }

        /// <summary>
        /// Accepte le renfort (consomme la proposition, définitif).
        /// Renvoie true seulement pour le premier accord valide.
        /// </summary>
        public bool TakeReinforcement(string section)
        {
            // Once a section is in Reinforced, this returns false for it whatever the later
            // failures.
            if (!ReinforcementOffered(section)) return false;
            Reinforced.Add(section);
            return true;
        }
    }
}
