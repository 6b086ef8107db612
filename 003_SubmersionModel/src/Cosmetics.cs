/*
 * Defines the appearance catalog loaded from cosmetics.json and the per-player profile that
 * decides what is unlocked and worn. The catalog's Validate checks the total count, an even split
 * across the four slots, a start item per slot, and that each unlock reference points at a known
 * challenge, floor or ending. The profile only grows through Merge, and Unlocked reads that
 * progress to gate Equip. Worn falls back to the slot's start item whenever the equipped choice is
 * missing or no longer valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>Emplacements d'apparence; quatre entrées exactement.</summary>
    public static class CosmeticSlots
    {
        /// <summary>
        /// Validate derives the per-slot quota from All.Length. Adding a slot here changes the
        /// quota: with 4 slots, 60/4 = 15.
        /// </summary>
        public const string Suit = "combinaison", Stripe = "bande", Sticker = "autocollant", Lamp = "lampe";
        public static readonly string[] All = { Suit, Stripe, Sticker, Lamp };
    }

    /// <summary>Conditions de déblocage; toutes viennent de la progression réelle.</summary>
    public static class CosmeticUnlocks
    {
        public const string Start = "depart", Challenge = "defi", Floor = "etage", Ending = "fin", NgPlus = "ngplus";
        public static readonly string[] All = { Start, Challenge, Floor, Ending, NgPlus };
    }

    public sealed class Cosmetic
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("slot")] public string Slot;
        [JsonProperty("name")] public string Name;
        [JsonProperty("color")] public string Color;
        /// <summary>
        /// An item whose JSON omits "unlock" defaults to Start, so it counts as unlocked for every
        /// player.
        /// </summary>
        [JsonProperty("unlock")] public string Unlock = CosmeticUnlocks.Start;
        /// <summary>
        /// Its meaning depends on Unlock: a challenge id, floor id or ending key. It is never read
        /// for Start or NgPlus.
        /// </summary>
        [JsonProperty("ref")] public string Ref;
    }

    public sealed class CosmeticCatalog
    {
        public const int Expected = 60;
        [JsonProperty("cosmetics")] public List<Cosmetic> Items = new List<Cosmetic>();

        /// <summary>
        /// When deserialization yields null, the result is an empty catalog, which Validate then
        /// reports as 0 items.
        /// </summary>
        public static CosmeticCatalog Parse(string json) => JsonConvert.DeserializeObject<CosmeticCatalog>(json) ?? new CosmeticCatalog();
        public static CosmeticCatalog Load(string directory) => Parse(File.ReadAllText(Path.Combine(directory, "cosmetics.json")));
        public Cosmetic Find(string id) => Items.FirstOrDefault(c => c.Id == id);
        public IEnumerable<Cosmetic> Of(string slot) => Items.Where(c => c.Slot == slot);
        /// <summary>Le premier élément sans condition de chaque emplacement.</summary>
        public Cosmetic Default(string slot) => Of(slot).FirstOrDefault(c => c.Unlock == CosmeticUnlocks.Start);

        /// <summary>Vérifie le total, la répartition par emplacement et les références.</summary>
        public List<string> Validate(IReadOnlyDictionary<string, string> texts, IEnumerable<string> floors, IEnumerable<string> endingKeys)
        {
            var errors = new List<string>();
            if (Items.Count != Expected) errors.Add($"cosmétiques : {Items.Count} au lieu de {Expected}");
            var ids = new HashSet<string>();
            var floorIds = new HashSet<string>(floors ?? Enumerable.Empty<string>());
            var endings = new HashSet<string>(endingKeys ?? Enumerable.Empty<string>());
            foreach (var c in Items)
            {
                // One error line covers both an empty id and a repeated id. An item with an empty
                // id also gets prefixed by an empty id in its later error lines.
                if (string.IsNullOrEmpty(c.Id) || !ids.Add(c.Id)) errors.Add("cosmétique : identifiant vide ou en double " + c.Id);
                if (!CosmeticSlots.All.Contains(c.Slot)) errors.Add(c.Id + " : emplacement inconnu " + c.Slot);
                // A null Name is always an error. A non-null Name is only checked against texts
                // when texts is provided.
                if (c.Name == null || texts != null && !texts.ContainsKey(c.Name)) errors.Add(c.Id + " : nom absent des textes");
                if (!TryColor(c.Color, out _, out _, out _)) errors.Add(c.Id + " : couleur invalide " + c.Color);
                // The reference checks run only when the unlock kind is known, and only one of
                // them applies per item. Start and NgPlus take no reference check.
                if (!CosmeticUnlocks.All.Contains(c.Unlock)) errors.Add(c.Id + " : déblocage inconnu " + c.Unlock);
                else if (c.Unlock == CosmeticUnlocks.Challenge && !Challenges.All.Contains(c.Ref)) errors.Add(c.Id + " : défi inconnu " + c.Ref);
                else if (c.Unlock == CosmeticUnlocks.Floor && !floorIds.Contains(c.Ref)) errors.Add(c.Id + " : étage inconnu " + c.Ref);
                else if (c.Unlock == CosmeticUnlocks.Ending && !endings.Contains(c.Ref)) errors.Add(c.Id + " : fin inconnue " + c.Ref);
            }
            // Integer division: with Expected at 60 and four slots, each slot must hold exactly 15
            // items.
            int expected = Expected / CosmeticSlots.All.Length;
            foreach (var slot in CosmeticSlots.All)
            {
                if (Of(slot).Count() != expected) errors.Add($"emplacement {slot} : {Of(slot).Count()} cosmétiques");
                // Every slot needs a Start item, because Worn and Look fall back to Default when
                // nothing valid is equipped.
                if (Default(slot) == null) errors.Add("emplacement " + slot + " : aucun cosmétique d'office");
            }
            return errors;
        }

        /// <summary>
        /// Accepts only the "#RRGGBB" form and scales each channel to 0–1. For example, "#FF8000"
        /// gives r=1, g=128/255≈0.502, b=0.
        /// </summary>
        public static bool TryColor(string hex, out float r, out float g, out float b)
        {
            // The outputs are zeroed first, so a failed parse leaves black rather than partial
            // values.
            r = g = b = 0;
            if (hex == null || hex.Length != 7 || hex[0] != '#') return false;
            try
            {
                r = Convert.ToInt32(hex.Substring(1, 2), 16) / 255f;
                g = Convert.ToInt32(hex.Substring(3, 2), 16) / 255f;
                b = Convert.ToInt32(hex.Substring(5, 2), 16) / 255f;
                return true;
            }
            catch (FormatException) { return false; }
        }
    }

    /// <summary>Profil séparé des parties; additif, et vide si la lecture échoue.</summary>
    public sealed class PlayerProfile
    {
        /// <summary>
        /// Ordinal SortedSets keep both the serialized order and the comparisons independent of
        /// culture.
        /// </summary>
        [JsonProperty("defis")] public SortedSet<string> Challenges = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("etages")] public SortedSet<string> Floors = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("fins")] public SortedSet<string> Endings = new SortedSet<string>(StringComparer.Ordinal);
        [JsonProperty("ngplus")] public bool NgPlus;
        /// <summary>
        /// Maps a slot name to a cosmetic id. Equip keys it by the item's own slot, so equipping
        /// replaces the previous choice for that slot.
        /// </summary>
        [JsonProperty("portes")] public Dictionary<string, string> Equipped = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Fusionne une progression sans rien perdre; true si quelque chose a changé.</summary>
        public bool Merge(IEnumerable<string> challenges, IEnumerable<string> floors, string ending, bool ngPlus)
        {
            bool changed = false;
            // Null sequences and empty ids are skipped. Because the sets ignore duplicates,
            // calling Merge again with the same data reports no change.
            foreach (var c in challenges ?? Enumerable.Empty<string>()) if (!string.IsNullOrEmpty(c)) changed |= Challenges.Add(c);
            foreach (var f in floors ?? Enumerable.Empty<string>()) if (!string.IsNullOrEmpty(f)) changed |= Floors.Add(f);
            if (!string.IsNullOrEmpty(ending)) changed |= Endings.Add(ending);
            // NgPlus can only switch from false to true, never back.
            if (ngPlus && !NgPlus) { NgPlus = true; changed = true; }
            return changed;
        }

        /// <summary>
        /// A null cosmetic is never unlocked. A Challenge, Floor or Ending item unlocks only when
        /// its Ref is already present in the matching profile set.
        /// </summary>
        public bool Unlocked(Cosmetic c) => c != null
            ? c.Unlock == CosmeticUnlocks.Start || c.Unlock == CosmeticUnlocks.Challenge && Challenges.Contains(c.Ref) || c.Unlock == CosmeticUnlocks.Floor && Floors.Contains(c.Ref) || c.Unlock == CosmeticUnlocks.Ending && Endings.Contains(c.Ref) || c.Unlock == CosmeticUnlocks.NgPlus && NgPlus
            : false;

        public bool Equip(CosmeticCatalog catalog, string id)
        {
            var c = catalog?.Find(id);
            // Fails on an unknown id, a null catalog, or a locked item, leaving Equipped
            // untouched.
            if (c == null || !Unlocked(c)) return false;
            Equipped[c.Slot] = c.Id;
            return true;
        }

        /// <summary>Le choix débloqué, sinon l'équipement d'office de l'emplacement.</summary>
        public Cosmetic Worn(CosmeticCatalog catalog, string slot)
        {
            if (catalog == null) return null;
            if (Equipped.TryGetValue(slot, out var id))
            {
                var c = catalog.Find(id);
                // A stale id, an id from another slot, or an item locked again falls through to
                // the default. The stored entry itself is left as it is.
                if (c != null && c.Slot == slot && Unlocked(c)) return c;
            }
            // Can return null if the slot has no Start item, which Validate reports.
            return catalog.Default(slot);
        }

        /// <summary>Représentation stable de la tenue portée, un identifiant par emplacement.</summary>
        public string Look(CosmeticCatalog catalog) => string.Join(",", CosmeticSlots.All.Select(s => Worn(catalog, s)?.Id ?? ""));

        public string Save() => JsonConvert.SerializeObject(this, Formatting.Indented);
        public static PlayerProfile Parse(string json)
        {
            // Null input and unreadable JSON both yield an empty profile rather than an error, so
            // progress read this way starts from nothing.
            try { return JsonConvert.DeserializeObject<PlayerProfile>(json ?? "") ?? new PlayerProfile(); }
            catch (JsonException) { return new PlayerProfile(); }
        }
    }
}
