using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>Logique d'un étage (<c>floors/&lt;id&gt;.puzzles.json</c>) : variables, dispositifs, règles,
    /// eau, indices, objets posés et accessoires. <c>new PuzzleData()</c> est un étage sans logique.</summary>
    public sealed class PuzzleData
    {
        [JsonProperty("tickRate")] public int TickRate = 10;
        [JsonProperty("vars")] public List<VarData> Vars = new List<VarData>();
        /// <summary>Réserves nommées : chaque <c>draw</c> en tire la valeur suivante</summary>
        [JsonProperty("pools")] public Dictionary<string, List<int>> Pools = new Dictionary<string, List<int>>();
        [JsonProperty("devices")] public List<DeviceData> Devices = new List<DeviceData>();
        [JsonProperty("rules")] public List<RuleData> Rules = new List<RuleData>();
        [JsonProperty("water")] public List<WaterFlowData> Water = new List<WaterFlowData>();
        [JsonProperty("pipes")] public List<PipeData> Pipes = new List<PipeData>();
        /// <summary>Le remplissage de départ : salle → expression</summary>
        [JsonProperty("startWater")] public Dictionary<string, JToken> StartWater = new Dictionary<string, JToken>();
        [JsonProperty("hints")] public List<HintData> Hints = new List<HintData>();
        [JsonProperty("items")] public List<ItemPlacement> Items = new List<ItemPlacement>();
        [JsonProperty("props")] public List<PropData> Props = new List<PropData>();
        /// <summary>Propositions de l'IA (ai.json), rattachées au chargement</summary>
        [JsonProperty("advisors")] public List<AdvisorProposalData> Advisors = new List<AdvisorProposalData>();
        /// <summary>Formes possibles : variable → valeurs ; <see cref="PuzzleForms.Apply"/> en retient une</summary>
        [JsonProperty("forms")] public Dictionary<string, List<int>> Forms = new Dictionary<string, List<int>>();
        /// <summary>Formes retenues : variable → valeur (cf. <see cref="SolutionStep.Form"/>)</summary>
        [JsonProperty("appliedForms")] public Dictionary<string, string> AppliedForms = new Dictionary<string, string>();
        /// <summary>Clé de texte → clé lue à sa place sur cet étage</summary>
        [JsonProperty("textAliases")] public Dictionary<string, string> TextAliases = new Dictionary<string, string>();
    }

    /// <summary>Piste d'indices : ses pages (clés de texte), offertes tant que <c>requires</c> tient et
    /// jusqu'à ce que <c>until</c> soit vrai</summary>
    public sealed class HintData
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("requires")] public JToken Requires;
        [JsonProperty("until")] public JToken Until;
        [JsonProperty("levels")] public List<string> Levels = new List<string>();
        /// <summary>Secondes sans progrès avant le premier indice automatique, puis entre les suivants</summary>
        [JsonProperty("after")] public double After = 60;
        [JsonProperty("next")] public double Next = 60;
    }

    /// <summary>Objet du catalogue posé dans une salle au départ de l'étage</summary>
    public sealed class ItemPlacement
    {
        [JsonProperty("item")] public string Item;
        [JsonProperty("room")] public string Room;
        /// <summary>[x, z] dans la salle ; absent, la scène le place</summary>
        [JsonProperty("at")] public double[] At;
        [JsonProperty("y")] public double Y;
    }

    /// <summary>Accessoire de mise en scène piloté par une expression</summary>
    public sealed class PropData
    {
        public static readonly string[] Kinds = { "dark", "vines", "ice", "glow", "ribbon", "alarm", "jet" };

        [JsonProperty("id")] public string Id;
        [JsonProperty("kind")] public string Kind;
        [JsonProperty("room")] public string Room;
        [JsonProperty("at")] public double[] At;
        [JsonProperty("facing")] public string Facing;
        /// <summary>[largeur, hauteur]</summary>
        [JsonProperty("size")] public double[] Size;
        [JsonProperty("while")] public JToken While;
        [JsonProperty("value")] public JToken Value;
    }
}
