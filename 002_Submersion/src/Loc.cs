/*
 * Translates interface text using the French string as its lookup key: null, empty or
 * French-language requests return the input unchanged, while other languages read a table loaded
 * once from the resource "Langues/ui.<lang>" and reloaded only when the language setting changes.
 */
using System.Collections.Generic;
using UnityEngine;
using Submersion.Model;

namespace Submersion
{
    /// L'interface parle dans la langue du joueur. Le texte français sert de
    /// clé : il est rendu tel quel en français, ou quand la traduction manque.
    public static class Loc
    {
        static string language;
        static Dictionary<string, string> table;

        public static string L(string french)
        {
            if (string.IsNullOrEmpty(french))
            {
                return french;
            }
            string lang = GameSettings.Language;
            if (lang == "fr")
            {
                return french;
            }
            if (table == null || language != lang)
            {
                // The language is recorded before loading, so a missing or unreadable file still
                // counts as loaded and is not retried on every call.
                language = lang;
                var asset = Resources.Load<TextAsset>("Langues/ui." + lang);
                try
                {
                    table = asset != null ? ContentLoader.ParseTexts(asset.text)
                        : new Dictionary<string, string>();
                }
                catch (ContentException e)
                {
                    Debug.LogWarning("Traduction illisible ui." + lang + " : " + e.Message);
                    // An empty table makes every lookup fall back to the French text.
                    table = new Dictionary<string, string>();
                }
            }
            return table.TryGetValue(french, out string t) && !string.IsNullOrEmpty(t) ? t : french;
        }
    }
}
