/*
 * Holds the catalogue of specialty tools, the JSON-loaded variants that can replace a tool's
 * numbers, and a per-player loadout that tracks picked tools, their variants and their charges.
 * Variants load from a file into the static Loadout.Catalog. SetVariant and Decode attach variants
 * only through that catalog, so it must be set before them. SpecialtyTools.Unlocked turns campaign
 * progress into available tools. Loadout.Choose filters the wanted tools against those and the
 * slot count, then refills charges. Spend draws charges down, where a maximum of zero means
 * unlimited, and Encode/Decode round-trip the loadout as text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Submersion.Model
{
	/// <summary>
	/// One variant record read from JSON; fields absent from the file keep their defaults. Each
	/// predicate checks the tool kind first, so it returns false when called on a variant of
	/// another tool.
	/// </summary>
	public sealed class SpecialtyToolVariant
	{
		[JsonProperty("id")] public string Id;
		[JsonProperty("tool"), JsonConverter(typeof(StringEnumConverter))] public SpecialtyTool Tool;
		[JsonProperty("name")] public string Name;
		[JsonProperty("description")] public string Description;
		[JsonProperty("unlockChallenge")] public string UnlockChallenge;
		[JsonProperty("charges")] public int Charges;
		/// <summary>
		/// Defaults to 1.0 when the JSON omits it; Validate rejects anything below 1.
		/// </summary>
		[JsonProperty("shareFactor")] public double ShareFactor = 1.0;
		[JsonProperty("range")] public double Range;
		[JsonProperty("seconds")] public double Seconds;
		[JsonProperty("map")] public bool Map;
		[JsonProperty("wearable")] public bool Wearable;
		[JsonProperty("audible")] public bool Audible;
		[JsonProperty("blocksSpread")] public bool BlocksSpread;

		/// <summary>
		/// Locked unless the base tool is among baseTools and UnlockChallenge is among challenges;
		/// a null collection counts as locked.
		/// </summary>
		public bool Unlocked(IEnumerable<SpecialtyTool> baseTools, IEnumerable<string> challenges) =>
			baseTools != null && baseTools.Contains(Tool) && challenges != null && challenges.Contains(UnlockChallenge);
		/// <summary>
		/// Clamps the standard time at 0 and the factor at 1 before dividing: 12 s with factor 3
		/// gives 4 s, and -5 s gives 0.
		/// </summary>
		public double ShareSeconds(double standardSeconds) => Math.Max(0, standardSeconds) / Math.Max(1.0, ShareFactor);
		/// <summary>
		/// Range is inclusive at both ends, so a distance equal to Range still detects.
		/// </summary>
		public bool Detects(double distance) => Tool == SpecialtyTool.Detector && distance >= 0 && distance <= Range;
		/// <summary>
		/// The time window is half-open: at elapsed equal to Seconds the heater no longer warms.
		/// </summary>
		public bool Warms(double distance, double elapsed) =>
			Tool == SpecialtyTool.Heater && distance >= 0 && distance <= Range && elapsed >= 0 && elapsed < Seconds;
		public bool CanOperateDoor(double distance) => Tool == SpecialtyTool.Passkey && distance >= 0 && distance <= Range;
		public bool StopsFireSpread(double elapsed) =>
			Tool == SpecialtyTool.Extinguisher && BlocksSpread && elapsed >= 0 && elapsed < Seconds;
		/// <summary>
		/// Both are constant false whatever the variant holds.
		/// </summary>
		public bool AutomaticMaskRefill => false;
		public bool DirectExtinguish => false;
	}

	public sealed class SpecialtyToolVariants
	{
		[JsonProperty("variants")] public List<SpecialtyToolVariant> Variants = new List<SpecialtyToolVariant>();

		/// <summary>
		/// Reads tool_variants.json under the given directory; a missing file or malformed JSON
		/// throws.
		/// </summary>
		public static SpecialtyToolVariants Load(string directory) =>
			JsonConvert.DeserializeObject<SpecialtyToolVariants>(File.ReadAllText(Path.Combine(directory, "tool_variants.json")));

		/// <summary>
		/// Returns the first variant with this exact id, or null; duplicate ids are left to
		/// Validate to report.
		/// </summary>
		public SpecialtyToolVariant Find(string id) => Variants.FirstOrDefault(v => v.Id == id);

		/// <summary>
		/// An empty result means valid; one variant can add up to four messages, one per check.
		/// </summary>
		public List<string> Validate(IReadOnlyDictionary<string, string> texts)
		{
			List<string> errors = new List<string>();
			HashSet<string> ids = new HashSet<string>();
			HashSet<SpecialtyTool> tools = new HashSet<SpecialtyTool>();
			foreach (SpecialtyToolVariant variant in Variants)
			{
				// Fails on an empty or repeated id, a tool missing from the catalogue, or a second
				// variant for the same tool, so each tool has at most one variant.
				if (string.IsNullOrEmpty(variant.Id) || !ids.Add(variant.Id) ||
					SpecialtyTools.Of(variant.Tool) == null || !tools.Add(variant.Tool))
					errors.Add("invalid variant identity");
				if (!Challenges.All.Contains(variant.UnlockChallenge))
					errors.Add("unknown unlock challenge");
				if (!texts.ContainsKey(variant.Name) || !texts.ContainsKey(variant.Description))
					errors.Add("missing variant text");
				// Keeps the numbers within what ShareSeconds and the range checks expect:
				// non-negative, with a factor of at least 1.
				if (variant.Charges < 0 || variant.Range < 0 || variant.Seconds < 0 || variant.ShareFactor < 1)
					errors.Add("invalid variant effect");
			}
			return errors;
		}
	}

	/// <summary>
	/// Tracks charges for one variant on its own, apart from Loadout; construction throws unless
	/// the variant is unlocked.
	/// </summary>
	public sealed class VariantToolUse
	{
		public SpecialtyToolVariant Variant { get; }
		public int Remaining { get; private set; }
		public VariantToolUse(SpecialtyToolVariant variant, IEnumerable<SpecialtyTool> unlocked,
			IEnumerable<string> challenges)
		{
			if (variant == null || !variant.Unlocked(unlocked, challenges)) throw new InvalidOperationException("Variant is locked.");
			Variant = variant; Refill();
		}
		/// <summary>
		/// A variant with 0 charges is stored as -1, which Spend never decrements, so it is
		/// unlimited; with 2 charges, Spend succeeds twice and then returns false.
		/// </summary>
		public void Refill() => Remaining = Variant.Charges == 0 ? -1 : Variant.Charges;
		public bool Spend()
		{
			if (Remaining == 0) return false;
			if (Remaining > 0) Remaining--;
			return true;
		}
	}

	/// <summary>A specialty tool, the floor that unlocks it, and what it does once equipped.</summary>
	public sealed class ToolInfo
	{
		/// <summary>
		/// UnlockAfter null means the tool unlocks only once an ending is reached, and Charges 0
		/// means no charge limit, as Loadout.ChargesOf reports -1.
		/// </summary>
		public SpecialtyTool Tool;
		public string Id, Name, Effect;
		public string UnlockAfter;
		public int Charges;
		public bool Active;
	}

	public static class SpecialtyTools
	{
		/// <summary>
		/// Air added per cartridge; MaskRefill fires only when air is at or below MaskThreshold.
		/// </summary>
		public const int MaskAir = 40;
		public const int MaskThreshold = 20;
		public const double DetectorRange = 15;
		public const double HeaterRadius = 2;
		public const double HeaterSeconds = 40;
		public const double HeaterThawSeconds = 20;
		public const int PasskeyFactor = 2;
		public const int ExtinguisherFactor = 2;

		/// <summary>The catalogue, in the order the wardrobe shows them.</summary>
		public static readonly ToolInfo[] All =
		{
			new ToolInfo { Tool = SpecialtyTool.Mask, Id = "masque", Name = "Masque à cartouche", UnlockAfter = "N-6", Charges = 1,  Effect = "+20 s d'air dans l'air vicié et sous l'eau (une cartouche par refuge, elle se déclenche seule)." },
			new ToolInfo { Tool = SpecialtyTool.Detector, Id = "detecteur", Name = "Détecteur de tension", UnlockAfter = "N-5", Charges = 0,  Effect = "Montre le métal et l'eau sous tension à 15 m, à travers les murs, et les inscrit au plan." },
			new ToolInfo { Tool = SpecialtyTool.Heater, Id = "chaufferette", Name = "Chaufferette", UnlockAfter = "N-4", Charges = 2, Active = true, Effect = "Posée, chauffe 2 m autour d'elle pendant 40 s ; contre une porte givrée, la dégèle en 20 s." },
			new ToolInfo { Tool = SpecialtyTool.Passkey, Id = "passe_partout", Name = "Passe-partout", UnlockAfter = "N-3", Charges = 3,  Effect = "Commande manuelle d'une porte en 3 s au lieu de 6 (trois par refuge)." },
			new ToolInfo { Tool = SpecialtyTool.Beacons, Id = "balises", Name = "Balises", UnlockAfter = "N-2", Charges = 4,  Active = true, Effect = "Pose une balise blanche, visible à travers les murs et au plan (quatre par refuge)." },
			new ToolInfo { Tool = SpecialtyTool.Extinguisher, Id = "extincteur_portatif", Name = "Extincteur portatif", UnlockAfter = null, Charges = 3, Effect = "Éteint un foyer deux fois plus vite (trois charges par refuge)." },
		};

		/// <summary>
		/// Returns null for a tool with no catalogue entry, such as None, which Validate reports as
		/// an invalid identity.
		/// </summary>
		public static ToolInfo Of(SpecialtyTool tool) => All.FirstOrDefault(t => t.Tool == tool);

		/// <summary>The mask, applied each step: in danger and at or below the threshold, a mask without a variant
		/// spends a cartridge and adds <see cref="MaskAir"/>, capped at the maximum.</summary>
		public static int MaskRefill(int air, int maxAir, bool danger, Loadout kit)
		{
			// Spend is evaluated last, so a cartridge is used only when every other condition
			// holds. A kit with a mask variant never refills here. Air 15 with max 50 gives 50,
			// and air 20 with max 100 gives 60.
			if (!danger || air > MaskThreshold || kit == null || kit.Variant(SpecialtyTool.Mask) != null ||
				!kit.Spend(SpecialtyTool.Mask)) return air;
			return Math.Min(maxAir, air + MaskAir);
		}

		/// <summary>
		/// Falls back to 15 m when there is no kit or no detector variant.
		/// </summary>
		public static double DetectorRangeOf(Loadout kit) => kit?.Variant(SpecialtyTool.Detector)?.Range ?? DetectorRange;
		public static bool DetectorMaps(Loadout kit) => kit?.Variant(SpecialtyTool.Detector)?.Map ?? true;
		/// <summary>
		/// Three units scaled by the mask variant's factor with banker's rounding: factor 1.5 gives
		/// 4.5, which rounds to 4, and factor 2 gives 6.
		/// </summary>
		public static int ShareUnits(Loadout donor) => (int)Math.Round(3 * Math.Max(1, donor?.Variant(SpecialtyTool.Mask)?.ShareFactor ?? 1));
		/// <summary>Fire stays manual; the portable extinguisher halves the time to put it out.</summary>
		public static double ExtinguishSeconds(bool portable) => portable ? 3.0 / ExtinguisherFactor : 3.0;

		/// <summary>
		/// Lookup by saved id, used by Loadout.Decode.
		/// </summary>
		public static ToolInfo Of(string id) => All.FirstOrDefault(t => t.Id == id);

		/// <summary>Tools used on demand; a passkey becomes one when it carries a variant.</summary>
		public static bool IsActive(Loadout kit, SpecialtyTool tool) =>
			Of(tool)?.Active == true || (tool == SpecialtyTool.Passkey && kit?.Variant(tool) != null);

		/// <summary>Tool slots: one each when playing together, two alone.</summary>
		public static int Slots(int players) => players > 1 ? 1 : 2;
		/// <summary>
		/// A gated tool unlocks once the current floor sits strictly after its gate in floorOrder.
		/// With order [N-6, N-5, N-4] and floor N-5, the mask (gate N-6) unlocks and the detector
		/// (gate N-5) does not. An unknown floor gives index -1 and unlocks nothing gated. After an
		/// ending, every tool is unlocked.
		/// </summary>
		public static List<ToolInfo> Unlocked(CampaignState state, IList<string> floorOrder)
		{
			List<ToolInfo> unlocked = new List<ToolInfo>();
			if (state == null || floorOrder == null) return unlocked;
			bool done = !string.IsNullOrEmpty(state.EndingReached);
			int at = floorOrder.IndexOf(state.Floor ?? "");
			foreach (ToolInfo t in All)
			{
				if (t.UnlockAfter == null) { if (done) unlocked.Add(t); continue; }
				int gate = floorOrder.IndexOf(t.UnlockAfter);
				if (done || (gate >= 0 && at > gate)) unlocked.Add(t);
			}
			return unlocked;
		}
	}

	/// <summary>
	/// Per-player kit; variants and charges are kept only for tools in the tools list.
	/// </summary>
	public sealed class Loadout
	{
		/// <summary>
		/// Kept in picked order, which Encode writes out as it stands.
		/// </summary>
		readonly List<SpecialtyTool> tools = new List<SpecialtyTool>();
		readonly Dictionary<SpecialtyTool, int> charges = new Dictionary<SpecialtyTool, int>();
		readonly Dictionary<SpecialtyTool, SpecialtyToolVariant> variants =
			new Dictionary<SpecialtyTool, SpecialtyToolVariant>();
		/// <summary>
		/// Shared by all loadouts; while null, SetVariant rejects every non-empty id and Decode
		/// drops saved variants.
		/// </summary>
		public static SpecialtyToolVariants Catalog;
		public IReadOnlyList<SpecialtyTool> Tools => tools;
		public SpecialtyToolVariant Variant(SpecialtyTool tool) => variants.TryGetValue(tool, out var v) ? v : null;
		public bool SetVariant(SpecialtyTool tool, string id, IEnumerable<string> challenges)
		{
			if (!Has(tool)) return false;
			// An empty id removes the variant and resets that tool to its base charges.
			if (string.IsNullOrEmpty(id)) { variants.Remove(tool); charges[tool] = MaxCharges(tool); return true; }
			SpecialtyToolVariant variant = Catalog?.Find(id);
			if (variant == null || variant.Tool != tool || !variant.Unlocked(tools, challenges)) return false;
			// Attaching a variant refills that tool to the variant's charge count, even
			// mid-refuge.
			variants[tool] = variant; charges[tool] = MaxCharges(tool); return true;
		}
		/// <summary>
		/// The variant's count wins over the catalogue's, and it is 0 when the tool has neither.
		/// </summary>
		public int MaxCharges(SpecialtyTool tool) => Variant(tool)?.Charges ?? SpecialtyTools.Of(tool)?.Charges ?? 0;

		/// <summary>Keeps the wanted tools that are both unlocked and within the slots, in the stated order.</summary>
		public void Choose(IEnumerable<SpecialtyTool> wanted, IEnumerable<SpecialtyTool> unlocked, int slots)
		{
			// Null inputs count as empty. None, locked tools, duplicates and wanted tools past the
			// slot count are skipped, and negative slots mean zero.
			HashSet<SpecialtyTool> owned = new HashSet<SpecialtyTool>(unlocked ?? Enumerable.Empty<SpecialtyTool>());
			tools.Clear();
			foreach (SpecialtyTool tool in wanted ?? Enumerable.Empty<SpecialtyTool>())
				if (tool != SpecialtyTool.None && owned.Contains(tool) && !tools.Contains(tool) && tools.Count < Math.Max(0, slots))
					tools.Add(tool);
			// Drops variants of tools no longer carried, and the Refill that follows resets every
			// charge, so Choose always restarts charges.
			foreach (SpecialtyTool dropped in variants.Keys.ToList()) if (!tools.Contains(dropped)) variants.Remove(dropped);
			Refill();
		}

		/// <summary>Restores every carried tool to its full charges.</summary>
		public void Refill()
		{
			charges.Clear();
			foreach (SpecialtyTool tool in tools) charges[tool] = MaxCharges(tool);
		}

		public bool Has(SpecialtyTool tool) => tools.Contains(tool);
		/// <summary>Charges left; -1 reads "infinite" - the detector, which needs none.</summary>
		public int ChargesOf(SpecialtyTool tool) => !Has(tool) ? 0 : MaxCharges(tool) == 0 ? -1 : charges.TryGetValue(tool, out int c) ? c : 0;
		public bool Ready(SpecialtyTool tool) => Has(tool) && ChargesOf(tool) != 0;
		public bool Spend(SpecialtyTool tool)
		{
			if (!Ready(tool)) return false;
			// For an unlimited tool the stored count keeps falling, but ChargesOf ignores it
			// because the maximum is 0.
			if (charges.TryGetValue(tool, out int c)) charges[tool] = c - 1;
			return true;
		}

		/// <summary>"outil~variante:charges" pairs in picked order; an empty ledger round-trips to the empty string.</summary>
		public string Encode() => string.Join(",", tools.Select(t => SpecialtyTools.Of(t).Id + (Variant(t) is SpecialtyToolVariant v ? "~" + v.Id : "") + ":" + Math.Max(0, ChargesOf(t))));

		static readonly char[] Pair = { ',' };

		/// <summary>The ledger saved by <see cref="Encode"/>; unknown and repeated tools are skipped.</summary>
		public static Loadout Decode(string text)
		{
			Loadout loadout = new Loadout();
			// Empty pieces, such as those from a trailing comma, are skipped.
			foreach (string piece in (text ?? "").Split(Pair, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] v = piece.Split(':');
				string[] saved = v[0].Split('~');
				ToolInfo info = SpecialtyTools.Of(saved[0]);
				if (info == null || loadout.tools.Contains(info.Tool)) continue;
				loadout.tools.Add(info.Tool);
				// The variant is kept only if the catalog knows the id and it belongs to the same
				// tool; its unlock is not checked again.
				if (saved.Length > 1 && Catalog?.Find(saved[1]) is SpecialtyToolVariant variant && variant.Tool == info.Tool)
					loadout.variants[info.Tool] = variant;
				int max = loadout.MaxCharges(info.Tool);
				// A missing or unparsable count means full, and the result is clamped to 0..max:
				// "balises:9" gives 4 and "balises" gives 4.
				loadout.charges[info.Tool] = Math.Max(0, Math.Min(max, v.Length > 1 && int.TryParse(v[1], out int c) ? c : max));
			}
			return loadout;
		}
	}
}
