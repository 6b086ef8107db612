using System.Collections.Generic;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
	/// <summary>Errors, notes and counts gathered by a campaign validation run.</summary>
	public sealed class ValidationReport
	{
		public readonly List<string> Errors = new List<string>();
		public readonly List<string> Info = new List<string>();
		public List<string> VideosInCandidates = new List<string>();
		public int WaterRooms, PlacedPuzzles, PlacedVideos, DossierSimpleAccess;
		/// <summary>
		/// Only Errors decide success. Info and the counts never do.
		/// </summary>
		public bool Ok => Errors.Count == 0;
	}
}
