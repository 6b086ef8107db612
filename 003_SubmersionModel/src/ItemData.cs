using Newtonsoft.Json;

namespace Submersion.Model.Puzzles
{
    /// <summary>Objet du catalogue (<c>items.json</c>, <c>items/*.json</c>)</summary>
    public sealed class ItemData
    {
        [JsonProperty("name")] public string Name;
        [JsonProperty("description")] public string Description;
        /// <summary>Clé du texte qu'on lit sur l'objet</summary>
        [JsonProperty("text")] public string Text;
        /// <summary>Largeur, hauteur, profondeur en mètres</summary>
        [JsonProperty("size")] public double[] Size;
        [JsonProperty("mass")] public double Mass;
        /// <summary>« utile », « leurre » ou « decor »</summary>
        [JsonProperty("role")] public string Role;
        [JsonProperty("model")] public string Model;
        /// <summary>Couleur « #RRGGBB »</summary>
        [JsonProperty("color")] public string Color;
        [JsonProperty("tint")] public bool Tint;
        [JsonProperty("shape")] public string Shape;
    }
}
