using System.Collections.Generic;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// The cruiser's own recording, replayed through the room that witnessed it — the player's AI suit, or a panel
	/// on a wall, or whichever visible thing happens to be nearest. Nothing here is special about where the image
	/// lives in the world; the authored spots let a joke be *pointed at*, which is comedy and not a system.
	/// </summary>
	public sealed class VideoScreen : MonoBehaviour
	{
		/// <summary>
		/// Holds only enabled screens, because membership follows OnEnable and OnDisable.
		/// </summary>
		public static readonly List<VideoScreen> All = new List<VideoScreen>();
		private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
		private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
		private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
		private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

		private Renderer panel;
		private MaterialPropertyBlock block;

		private void OnEnable()
		{
			All.Add(this);
			// Fetched on every enable. Without a Renderer, Show and Hide do nothing.
			panel = GetComponent<Renderer>();
		}

		private void OnDisable()
		{
			All.Remove(this);
		}

		/// <summary>
		/// Swapped through the property block rather than the material, so the shared material is left untouched
		/// and <see cref="Hide"/> only has to clear the block.
		/// </summary>
		public void Show(Texture image)
		{
			if (panel == null)
			{
				return;
			}
			if (block == null)
			{
				block = new MaterialPropertyBlock();
			}
			// Reading the current block first keeps any other overrides already set on this
			// renderer.
			panel.GetPropertyBlock(block);
			block.SetTexture(BaseMap, image);
			// On the suit no lighting falls on the faceplate (it is parented to the camera), so a video that can
			// not light itself is just a grey rectangle inside the mask.
			block.SetTexture(EmissionMap, image);
			block.SetColor(BaseColor, Color.white);
			block.SetColor(EmissionColor, Color.white * 1.3f);
			panel.SetPropertyBlock(block);
		}

		public void Hide()
		{
			if (panel != null)
			{
				// A null block drops every override, returning the panel to its shared material.
				panel.SetPropertyBlock(null);
			}
		}

		/// <summary>
		/// The nearest visible screen to a point. Screens that have been switched off are not in the list at all
		/// (disabling them removes them), so there is nothing to filter for.
		/// </summary>
		public static VideoScreen Nearest(Vector3 point, float range)
		{
			VideoScreen found = null;
			// Starting at range means nothing at or beyond it is chosen, and null is returned when
			// no screen qualifies. Strict < gives a tie to the earlier screen in the list.
			var best = range;
			foreach (var candidate in All)
			{
				if (candidate == null)
				{
					continue;
				}
				// Across a deck is not where it was recorded — four metres of height counts as another room here.
				if (Mathf.Abs(candidate.transform.position.y - point.y) > 4)
				{
					continue;
				}
				var distance = Vector3.Distance(candidate.transform.position, point);
				if (distance < best)
				{
					best = distance;
					found = candidate;
				}
			}
			return found;
		}
	}
}
