using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// A service pipe with no nut on it: the wheels that should shut it off are gone, so the water the other
	/// gates let through comes out here instead, into the pool the nearest engine already drinks. It is that
	/// engine, starting to fill, that tells them to switch it off at the Crancours.
	/// </summary>
	public sealed class WaterSpout : MonoBehaviour
	{
		/// <summary>One condition per action, each with the metres per second it adds to the pool when it holds.</summary>
		public string[] Conditions = new string[0];
		/// <summary>
		/// Paired with Conditions by index. Extra entries on either side are ignored.
		/// </summary>
		public float[] Rates = new float[0];
		/// <summary>Where the jet meets the pool, in the issuing wall's own frame.</summary>
		public Vector3 Impact = new Vector3(0, 0, 0.9f);
		private JToken[] parsed;
		private float strength;

		public WaterView Pool;
		public ParticleSystem Jet;
		/// <summary>Preview only.</summary>
		public bool PreviewOff;

		private void Awake()
		{
			parsed = new JToken[Conditions.Length];
			for (var i = 0; i < Conditions.Length; i++)
			{
				// Parsed once. An empty condition becomes null, later edits to Conditions are not
				// re-read, and malformed JSON throws here.
				parsed[i] = string.IsNullOrEmpty(Conditions[i]) ? null : JToken.Parse(Conditions[i]);
			}
		}

		private void Update()
		{
			var net = ChapterNet.Instance;
			if (net == null || !net.Ready)
			{
				return;
			}
			var wanted = 0f;
			for (var i = 0; i < parsed.Length && i < Rates.Length; i++)
			{
				if (Expr.True(parsed[i], net.Get))
				{
					wanted += Rates[i];
				}
			}
			// Measured against half a unit of rate, so more than one open gate drives the jet harder.
			Apply(Mathf.Clamp(wanted / 0.5f, 0f, 1.6f), Time.deltaTime);
		}

		public void Apply(float wanted, float dt)
		{
			// Moves at 1.2 per second, so full strength is reached in about 0.8 s.
			strength = Mathf.MoveTowards(strength, wanted, dt * 1.2f);
			if (Jet != null)
			{
				var emission = Jet.emission;
				emission.rateOverTime = 140f * strength;
				var main = Jet.main;
				main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f + 2f * strength, 2.5f + 3f * strength);
				if (strength > 0.02f && !Jet.isEmitting)
				{
					Jet.Play(true);
				}
				else if (strength <= 0.02f && Jet.isEmitting)
				{
					Jet.Stop(true, ParticleSystemStopBehavior.StopEmitting);
				}
			}

			// The jet meets the surface that hangs below it when it is off, and the one rising into it when it is on.
			if (Jet != null && Pool != null)
			{
				WaterGate.SurfacePlane(Jet, Pool.SurfaceLocalY - transform.localPosition.y);
			}

			// A weak jet or a pool under 2 cm deep adds no disturbance.
			if (Pool == null || strength <= 0.02f || Pool.Level < 0.02f)
			{
				return;
			}
			var at = transform.parent != null ? transform.parent.TransformPoint(transform.localPosition + Impact) : transform.localPosition + Impact;
			var dir = transform.parent != null ? transform.parent.TransformDirection(Impact) : Impact;
			Pool.AddSource(at, 0.7f + strength * 0.9f, strength * 0.8f, dir, 0.9f);
		}
	}
}
