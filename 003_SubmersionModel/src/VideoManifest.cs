/*
 * Reads the manifest JSON into a map from video id to duration. Blank text or a JSON null gives an
 * empty map, and malformed JSON becomes a ContentException that keeps the parser's message behind
 * a manifest prefix.
 */
using Newtonsoft.Json;

namespace Submersion.Model
{
    using System.Collections.Generic;

    /// <summary>manifest.json : la durée de chaque vidéo.</summary>
    public static class VideoManifest
    {
        public static Dictionary<string, double> Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, double>();
            }
            try
            {
                return JsonConvert.DeserializeObject<Dictionary<string, double>>(json) ??
                       new Dictionary<string, double>();
            }
            catch (JsonException e)
            {
                throw new ContentException("manifest vidéo : " + e.Message);
            }
        }
    }
}
