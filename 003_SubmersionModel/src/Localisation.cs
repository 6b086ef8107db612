using System;
using System.Collections.Generic;
using System.Linq;

namespace Submersion.Model
{
    /// <summary>
    /// Langues du jeu. La langue source est le français ; une chaîne sans traduction
    /// reste affichée en français.
    /// </summary>
    public static class Localisation
    {
        /// <summary>Langue source.</summary>
        public const string Default = "fr";

        /// <summary>
        /// Langues proposées à l'écran d'options, dans l'ordre d'affichage, chacune sous
        /// son propre nom.
        /// </summary>
        public static readonly (string Code, string Name)[] Languages =
        {
            ("fr", "Français"),
            ("en", "English"),
        };

        /// <summary>
        /// Le code est-il une langue connue du jeu ?
        /// </summary>
        public static bool Known(string code) => Languages.Any(l => l.Code == code);

        /// <summary>
        /// La langue donnée, ramenée au français si elle n'est pas connue.
        /// </summary>
        public static string Normalise(string code) => Known(code) ? code : Default;

        /// <summary>
        /// Nom du fichier de sous-titres d'un extrait vocal dans une langue :
        /// <c>&lt;clip&gt;.&lt;langue&gt;.srt</c> (exemple : <c>nav_waypoint.fr.srt</c>).
        /// </summary>
        public static string SubtitleFile(string clip, string language) => $"{clip}.{Normalise(language)}.srt";

        /// <summary>
        /// Part des clés du français qu'une autre langue couvre, et clés manquantes par
        /// ordre alphabétique.
        /// </summary>
        public static (double Fraction, List<string> Missing) Coverage(
            IReadOnlyDictionary<string, string> french, IReadOnlyDictionary<string, string> other)
        {
            // Ordinal order keeps the list the same under every culture.
            var missing = french.Keys.Where(k => !other.ContainsKey(k)).OrderBy(k => k, StringComparer.Ordinal).ToList();
            // An empty French table counts as fully covered. For example, 40 French keys with 10
            // missing give 0.75. A key whose value is blank counts as covered here, unlike in
            // LocalizedTexts.Missing.
            var fraction = french.Count == 0 ? 1.0 : 1.0 - missing.Count / (double)french.Count;
            return (fraction, missing);
        }
    }

    /// <summary>
    /// Chaînes d'interface, recherchées de la langue active jusqu'au français (dictionnaires
    /// composés par <see cref="ContentLoader.LoadLanguage"/>). Une chaîne absente de la
    /// langue choisie retombe sur le français, puis sur la clé elle-même.
    /// </summary>
    public sealed class LocalizedTexts
    {
        private readonly IReadOnlyDictionary<string, string> _french;
        private readonly IReadOnlyDictionary<string, string> _other;

        /// <param name="other">Null en français, ou pour une langue dont aucun fichier n'existe.</param>
        public LocalizedTexts(IReadOnlyDictionary<string, string> french,
            IReadOnlyDictionary<string, string> other)
        {
            // The French table is required. The other table may be null.
            _french = french ?? throw new ArgumentNullException(nameof(french));
            _other = other;
        }

        /// <summary>Texte de la langue active ; à défaut, le français ; à défaut, la clé.</summary>
        public string Get(string key)
        {
            // A blank or whitespace-only translation counts as absent and falls back to French.
            if (_other != null && _other.TryGetValue(key, out var other) && !string.IsNullOrWhiteSpace(other))
                return other;
            // As a last resort the key itself is returned, so a missing string shows up on screen
            // instead of failing.
            return _french.TryGetValue(key, out var french) ? french : key;
        }

        /// <summary>
        /// Clés du français que la langue choisie ne couvre pas, par ordre alphabétique ;
        /// sans table d'une autre langue, toutes les clés du français.
        /// </summary>
        public IReadOnlyList<string> Missing()
        {
            if (_other == null)
                return _french.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
            // Uses the same blank rule as Get, so a key listed here is exactly one that Get would
            // show in French.
            return _french.Keys
                .Where(k => !(_other.TryGetValue(k, out var other) && !string.IsNullOrWhiteSpace(other)))
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Clés de la langue choisie absentes du français, par ordre alphabétique.
        /// </summary>
        public IReadOnlyList<string> Orphans()
        {
            // With no other table, nothing can be orphaned.
            if (_other == null)
                return Array.Empty<string>();
            return _other.Keys
                .Where(k => !_french.ContainsKey(k))
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList();
        }
    }
}
