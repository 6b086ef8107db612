/*
 * Checks each trapped advisor proposal against fixed per-floor trap rates and structural
 * constraints, and summarizes trap counts per floor for balancing. Both methods return French
 * messages, with an empty list meaning nothing to report.
 */
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
	public static class TrapRules
	{
		/// <summary>Every how-many-th ÉGIDE proposal at this floor lies.</summary>
		public static int TrapEvery(string floor) => floor == "N-5" ? 6 : floor == "N-4" ? 5 : floor == "N-3" ? 4 : floor == "N-2" ? 3 : 0;

		/// <summary>
		/// Condemn must be exactly 1, detour 1 to 90, clock 1 to 10, and none 0; any other cost
		/// kind fails.
		/// </summary>
		static bool IsBoundedCost(string cost, int costValue) =>
			cost == "condemn" ? costValue == 1 : cost == "detour" ? costValue >= 1 && costValue <= 90 :
			cost == "clock" ? costValue >= 1 && costValue <= 10 : cost == "none" && costValue == 0;

		/// <summary>Static invariants of the trap scheme: only ÉGIDE proposals at assigned floors, every
		/// witness resolving inside its station's own room, no irreversible effect, and a bounded cost.</summary>
		public static List<string> Check(PuzzleData data)
		{
			List<string> errors = new List<string>();
			// Keeps the first device for each id and skips null devices or ids.
			Dictionary<string, DeviceData> devices = new Dictionary<string, DeviceData>();
			foreach (DeviceData device in data.Devices)
				if (device != null && device.Id != null && !devices.ContainsKey(device.Id)) devices[device.Id] = device;
			foreach (AdvisorProposalData p in data.Advisors.Where(p => p.Trapped))
			{
				if (p.Ai != "egide") errors.Add(p.Id + " : seule ÉGIDE piège");
				if (TrapEvery(p.Floor) == 0) errors.Add(p.Id + " : pas de piège à " + p.Floor);
				// The witness must resolve; the same-room check runs only when the station also
				// resolves.
				if (!devices.TryGetValue(p.Witness ?? "", out DeviceData witness))
					errors.Add(p.Id + " : témoin inconnu " + p.Witness);
				else if (devices.GetValueOrDefault(p.Station ?? "") is DeviceData station && witness.Room != station.Room)
					errors.Add(p.Id + " : témoin hors de la salle du poste");
				if (!IsBoundedCost(p.Cost, p.CostValue)) errors.Add(p.Id + " : coût non borné");
				// A target that does not resolve passes; one that resolves must be a door, valve
				// or lever.
				if (devices.GetValueOrDefault(p.Target ?? "") is DeviceData victim &&
					!new[] { "door", "valve", "lever" }.Contains(victim.Type))
					errors.Add(p.Id + " : piège irréversible");
			}
			return errors;
		}

		/// <summary>Trap counts per floor, for balancing, against all of ÉGIDE's proposals.</summary>
		public static List<string> Frequency(PuzzleData data)
		{
			List<string> lines = new List<string>();
			if (!data.Advisors.Any(p => p.Trapped)) return lines;
			foreach (var group in data.Advisors.Where(p => p.Trapped).GroupBy(p => p.Floor))
			{
				int every = TrapEvery(group.Key);
				// The denominator counts ÉGIDE proposals on every floor, so 2 traps at N-3 out of
				// 20 total gives "N-3 : 2 piège(s) sur 20 proposition(s) d'ÉGIDE (cible : 1 sur
				// 4)".
				lines.Add(group.Key + " : " + group.Count() + " piège(s) sur " + data.Advisors.Count(p => p.Ai == "egide") +
					" proposition(s) d'ÉGIDE (cible : 1 sur " + every + ")");
			}
			return lines;
		}
	}
}
