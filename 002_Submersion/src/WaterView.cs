using System.Collections.Generic;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// Instructions for the shared water shader: world-space sources the surface reacts to (a strength, a
	/// reach and a bearing, so a forward jet carves a trench while a return lifts a wall) and how agitated
	/// it is. Filled every frame from the chapter's actual level and from every spout and gate in the scene,
	/// and handed to this surface's own renderer through a property block.
	/// </summary>
	public sealed class WaterView : MonoBehaviour
	{
		public const int MaxSources = 8;
		private static readonly int SrcId = Shader.PropertyToID("_WaterSrc");
		private static readonly int DirId = Shader.PropertyToID("_WaterSrcDir");
		private static readonly int CountId = Shader.PropertyToID("_WaterSrcCount");
		private static readonly int AgitationId = Shader.PropertyToID("_WaterAgitation");
		/// <summary>
		/// Holds only enabled pools.
		/// </summary>
		private static readonly List<WaterView> All = new List<WaterView>();

		/// <summary>The room whose level this is.</summary>
		public string Room;
		/// <summary>The level of the floor the water stands on: the surface sits this much above it.</summary>
		public float Floor;
		public Material Droplet;

		/// <summary>
		/// -1 means the chapter has not been read yet. The first reading snaps to it instead of
		/// easing up from zero.
		/// </summary>
		private float level = -1f;
		private float target;
		private float agitation;
		/// <summary>
		/// Always handed to the shader at full MaxSources length; Flush zeroes the unused tail.
		/// </summary>
		private readonly Vector4[] sources = new Vector4[MaxSources];
		private readonly Vector4[] directions = new Vector4[MaxSources];
		private MaterialPropertyBlock block;
		private Renderer surface;
		private int count;

		private void Awake()
		{
			surface = GetComponent<Renderer>();
		}

		private void OnEnable()
		{
			All.Add(this);
		}

		private void OnDisable()
		{
			All.Remove(this);
		}

		/// <summary>How deep the water is, in metres. Before the chapter has spoken this reads zero.</summary>
		public float Level => Mathf.Max(0f, level);

		/// <summary>Where the surface is in the scene's own frame, once the chapter has spoken.</summary>
		public float SurfaceLocalY => Floor + Mathf.Max(0.02f, Level);

		/// <summary>The surface in world height, for a player working out whether he is standing in it.</summary>
		public float SurfaceWorldY => transform.position.y;

		/// <summary>
		/// The pool whose surface is just under this point — a player is in it, so the sound it makes and the
		/// turbulence it echoes should be its own. Flat above-and-below only: every pool here is flat, and
		/// walking the pools is far cheaper than a physics sweep.
		/// </summary>
		public static WaterView At(Vector3 point, float above = 0.25f)
		{
			for (var index = 0; index < All.Count; index++)
			{
				var pool = All[index];
				// Shown pools with some depth only.
				if (pool.surface == null || !pool.surface.enabled || pool.level < 0.05f)
				{
					continue;
				}
				var surface = pool.transform.position.y;
				var bounds = pool.surface.bounds;
				// The vertical window runs from 0.25 above the surface to 0.4 below the bottom.
				// Horizontally only the renderer's x–z bounds count.
				if (point.y < surface + above && point.y > surface - pool.level - 0.4f
					&& point.x > bounds.min.x && point.x < bounds.max.x && point.z > bounds.min.z && point.z < bounds.max.z)
				{
					return pool;
				}
			}
			return null;
		}

		/// <summary>Whether the point is under the surface of a shown pool at least 0.3 m deep.</summary>
		public static bool Submerged(Vector3 point)
		{
			for (var index = 0; index < All.Count; index++)
			{
				var pool = All[index];
				if (pool.surface == null || !pool.surface.enabled || pool.level < 0.3f)
				{
					continue;
				}
				var surface = pool.transform.position.y;
				var bounds = pool.surface.bounds;
				// Strictly under the surface, down to 0.3 below the bottom.
				if (point.y < surface && point.y > surface - pool.level - 0.3f
					&& point.x > bounds.min.x && point.x < bounds.max.x && point.z > bounds.min.z && point.z < bounds.max.z)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Disturbance centred at a point: a jet's impact carries its own direction and spread. Sources are capped;
		/// overflow replaces the weakest only when the new one is stronger.
		/// </summary>
		public void AddSource(Vector3 world, float radius, float strength, Vector3 direction, float foam)
		{
			// Slots fill in order. Once all eight are taken, the weakest by magnitude is the one
			// to replace.
			var index = count < MaxSources ? count++ : -1;
			if (index < 0)
			{
				index = 0;
				// Strict, so a tie holds the incumbent instead of handing the slot over by processing order.
				for (var candidate = 1; candidate < MaxSources; candidate++)
				{
					if (Mathf.Abs(sources[candidate].w) < Mathf.Abs(sources[index].w))
					{
						index = candidate;
					}
				}
				// Magnitudes are compared, so a strong pull beats a weak push.
				if (Mathf.Abs(sources[index].w) >= Mathf.Abs(strength))
				{
					return;
				}
			}
			var flat = new Vector2(direction.x, direction.z);
			// A vertical or zero direction leaves no bearing rather than normalising a zero
			// vector.
			if (flat.sqrMagnitude > 0.0001f)
			{
				flat.Normalize();
			}
			// Height is dropped. The packing is (x, z, radius, strength), with direction as (dx,
			// dz, foam, 0).
			sources[index] = new Vector4(world.x, world.z, radius, strength);
			directions[index] = new Vector4(flat.x, flat.y, foam, 0f);
		}

		private void Update()
		{
			var net = ChapterNet.Instance;
			if (net == null || !net.Ready)
			{
				return;
			}
			// The chapter keeps a fixed-point value; the renderer works in metres (400 ↦ 2.8 m). It chases the
			// value at its own rate, so a puddle that empties gradually empties gradually here, instead of
			// teleporting to a close-up of empty concrete.
			target = net.Get("eau_" + Room) / 400f * 2.8f;
			var previous = level;
			// At 0.6 m/s, going from empty to 2.8 m takes about 4.7 s.
			level = level < 0f ? target : Mathf.MoveTowards(level, target, 0.6f * Time.deltaTime);
			var moving = previous < 0f ? 0f : Mathf.Abs(level - previous) / Mathf.Max(Time.deltaTime, 0.001f);
			// Carried in time, not per frame, so it reads the same on a 144 Hz machine.
			agitation = Mathf.Max(Mathf.Clamp01(moving * 2.5f + Mathf.Abs(target - level) * 1.5f), agitation - Time.deltaTime * 0.35f);
			Place();
		}

		private void Place()
		{
			if (surface != null)
			{
				// No measurable volume, no surface: a pool whose value reads zero renders as bare floor rather than a
				// waterline pinned to the deck, so opening a door cannot flood a room the value has not reached.
				surface.enabled = level > 0.01f;
			}
			var local = transform.localPosition;
			transform.localPosition = new Vector3(local.x, SurfaceLocalY, local.z);
		}

		/// <summary>
		/// Hands the sources gathered this frame to the shader, once every spout and gate has added its own in its
		/// <c>Update</c>.
		/// </summary>
		private void LateUpdate()
		{
			// Relies on LateUpdate running after every Update. A source added later in the frame
			// is shown the next frame.
			Flush();
		}

		/// <summary>Offer the sources recorded this frame to the surface (exposed for the editor preview).</summary>
		public void Flush()
		{
			if (surface == null)
			{
				surface = GetComponent<Renderer>();
			}
			if (surface == null)
			{
				return;
			}
			block ??= new MaterialPropertyBlock();
			// Unused slots are zeroed so sources from earlier frames cannot linger past count.
			for (var index = count; index < MaxSources; index++)
			{
				sources[index] = Vector4.zero;
				directions[index] = Vector4.zero;
			}
			block.SetVectorArray(SrcId, sources);
			block.SetVectorArray(DirId, directions);
			block.SetFloat(CountId, count);
			block.SetFloat(AgitationId, agitation);
			surface.SetPropertyBlock(block);
			// Each frame starts with no sources. Anything not re-added next frame disappears.
			count = 0;
		}

		/// <summary>Levels shown while the chapter has not arrived yet.</summary>
		public void Preview(float metres, float agitated = 0f)
		{
			if (surface == null)
			{
				surface = GetComponent<Renderer>();
			}
			// Later chapter updates ease from this level rather than snapping, since level is no
			// longer negative.
			level = target = metres;
			agitation = agitated;
			Place();
		}
	}
}
