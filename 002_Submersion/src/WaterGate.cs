using Unity.Netcode;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// A bulkhead between two pools: once the door is open the sea that was confined to one pool meets the
	/// other, drives across it and produces its own turbulence on the far side until the two levels meet.
	/// The door's opening is the chapter's, so every player is on the same side of it without anyone saying so.
	/// </summary>
	public sealed class WaterGate : MonoBehaviour
	{
		private static readonly int DropId = Shader.PropertyToID("_Drop");
		private static readonly int ReachId = Shader.PropertyToID("_Reach");
		private static readonly int WidthId = Shader.PropertyToID("_Width");
		private static readonly int FlowId = Shader.PropertyToID("_Flow");

		public WaterView A;
		public WaterView B;
		/// <summary>The door that opens the passage. Empty means the passage is always open (a breached hull).</summary>
		public string Door;
		/// <summary>
		/// The surface of the sea crossing the hole, shown from the side it is running down to. The chapter's levels
		/// are the truth; this is only what a person stood in the doorway sees of it.
		/// </summary>
		public Renderer Sheet;
		/// <summary>
		/// Where the two meet at the doorway: splash where the far pool's own sea comes down into the nearer one.
		/// </summary>
		public ParticleSystem Splash;
		public Vector3 Normal = Vector3.forward;
		public float Width = 2.4f;
		private MaterialPropertyBlock block;

		private float flow;

		private void Update()
		{
			var net = ChapterNet.Instance;
			if (net == null || !net.Ready)
			{
				return;
			}
			// The chapter value "<Door>.open" is read as open whenever it is nonzero.
			var passage = string.IsNullOrEmpty(Door) || net.Get(Door + ".open") != 0;
			Apply(passage, Time.deltaTime);
		}

		public void Apply(bool passage, float dt)
		{
			if (A == null || B == null)
			{
				return;
			}
			// A and B may be in either order; only the absolute difference and the higher level
			// matter.
			var levelA = A.Level;
			var levelB = B.Level;
			var head = Mathf.Abs(levelA - levelB);
			var full = Mathf.Max(levelA, levelB);
			// No water to move, a sealed door, or nothing standing against it.
			var wanted = passage && head > 0.03f && full > 0.05f ? Mathf.Clamp01(head / 0.35f) : 0f;
			// Eases at 1.5 per second, so a sealed door to full flow takes about 0.67 s, and the
			// same back.
			flow = Mathf.MoveTowards(flow, wanted, dt * 1.5f);

			// The deeper pool is the source. On equal levels A counts as the source.
			var source = levelA < levelB ? B : A;
			var sink = source == A ? B : A;
			// Head pushes it, so it drops where the sea comes from and lands on the far side and rises there.
			var pushed = (source == A ? Normal : -Normal).normalized;

			// StopEmitting lets particles already in the air finish, rather than vanishing.
			if (flow < 0.02f)
			{
				if (Sheet != null)
				{
					Sheet.enabled = false;
				}
				if (Splash != null && Splash.isEmitting)
				{
					Splash.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				}
				return;
			}
			// For example, a 0.25 m head gives 0.45 + 1.7 × 0.5 = 1.3 m of reach.
			var reach = 0.45f + 1.7f * Mathf.Sqrt(head);

			// The effects are placed relative to this object in its parent's frame, so the doorway is right wherever
			// the parent sits in the world.
			var local = transform.localPosition;
			var frame = transform.parent;
			Vector3 World(Vector3 offset) => frame != null ? frame.TransformPoint(offset) : offset;
			Vector3 WorldDir(Vector3 offset) => frame != null ? frame.TransformDirection(offset) : offset;

			// The sea pulls on the pool it leaves and pushes into the pool it lands in.
			source.AddSource(World(local - pushed * 0.6f), 1f + head * 1.5f, -flow * 0.7f, WorldDir(pushed), 0.15f);
			sink.AddSource(World(local + pushed * (reach * 0.85f)), 1.1f + head * 2.5f + Width * 0.2f, flow, WorldDir(pushed), 1f);

			if (Sheet != null)
			{
				Sheet.enabled = true;
				var root = Sheet.transform;
				// SurfaceLocalY and local.y are both in the parent frame, so their difference is a
				// height relative to this gate. This holds only while the pools share that frame.
				root.localPosition = new Vector3(0, source.SurfaceLocalY - local.y - 0.015f * flow, 0) - pushed * 0.1f;
				root.localRotation = Quaternion.LookRotation(pushed, Vector3.up);
				block ??= new MaterialPropertyBlock();
				// Surface heights also depend on each pool's Floor, so the difference can reach
				// zero or below. The shader is never given less than 0.02.
				block.SetFloat(DropId, Mathf.Max(0.02f, source.SurfaceLocalY - sink.SurfaceLocalY));
				block.SetFloat(ReachId, reach + 0.1f);
				block.SetFloat(WidthId, Width);
				block.SetFloat(FlowId, flow);
				Sheet.SetPropertyBlock(block);
			}
			if (Splash != null)
			{
				Splash.transform.localPosition = new Vector3(0, sink.SurfaceLocalY - local.y + 0.05f, 0) + pushed * reach;
				Splash.transform.localRotation = Quaternion.LookRotation(Vector3.up, pushed);
				var emission = Splash.emission;
				// From 25 up to 115 particles per second at full flow and a head of 0.4 m or more.
				emission.rateOverTime = 25f + 90f * flow * Mathf.Clamp01(head * 2.5f);
				var main = Splash.main;
				main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f + head * 1.5f, 1.2f + head * 3f);

				// The particles break on the far pool's surface rather than falling through it.
				SurfacePlane(Splash, sink.SurfaceLocalY - local.y);

				if (!Splash.isEmitting)
				{
					Splash.Play();
				}
			}
		}

		/// <summary>
		/// Moves the first collision plane of the particles to the given local height, so they are stopped by the
		/// surface they were meant to break on.
		/// </summary>
		internal static void SurfacePlane(ParticleSystem particles, float localY)
		{
			// Without a collision module or a first plane, the particles are left as they are.
			var plane = particles.collision.enabled ? particles.collision.GetPlane(0) : null;
			if (plane == null)
			{
				return;
			}
			plane.localPosition = new Vector3(0, localY, 0);
			plane.localRotation = Quaternion.identity;
		}
	}
}
