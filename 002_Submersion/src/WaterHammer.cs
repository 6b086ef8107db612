using Unity.Netcode;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// The thing the whole control room has been designed around: a crowbar on a service pump, a long bang
	/// and the engines beginning to shake the hull. It is not a destructible model — the room is modelled,
	/// not built per-instance, but the two effects that are actually the mechanic are here.
	/// </summary>
	public sealed class WaterHammer : MonoBehaviour
	{
		public string Counter = "coups";
		public Transform[] Shaken = new Transform[0];

		private AudioSource source;
		/// <summary>
		/// -1 means no count has been read yet, so the first reading is recorded without a clang.
		/// </summary>
		private int seen = -1;
		private Vector3[] rest;
		private float shake;
		private static AudioClip clang;

		private void Awake()
		{
			source = gameObject.AddComponent<AudioSource>();
			source.playOnAwake = false;
			source.spatialBlend = 1f;
			source.minDistance = 2.5f;
			source.maxDistance = 30f;
			source.rolloffMode = AudioRolloffMode.Linear;
			source.volume = 0.9f;
			ChannelVolume.Attach(source, Channel.Effects);
			// Rest poses are taken once. Each shake offset is added to them, so moving a fitting
			// after Awake is undone while it shakes.
			rest = new Vector3[Shaken.Length];
			for (var i = 0; i < Shaken.Length; i++)
			{
				rest[i] = Shaken[i] != null ? Shaken[i].localPosition : Vector3.zero;
			}
		}

		private void Update()
		{
			var net = ChapterNet.Instance;
			if (net != null && net.Ready)
			{
				var now = net.Get(Counter);
				// Anyone's blow, not only this client's — a late joiner takes the count as it stands without replaying it.
				if (seen >= 0 && now > seen)
				{
					shake = 1f;
					source.PlayOneShot(Clang());
				}
				// Updated every frame, so a count that drops is absorbed silently and only the
				// next rise rings.
				seen = now;
			}
			if (shake <= 0)
			{
				return;
			}
			// Falls from 1 to 0 in 1.1 s. Squaring it makes 1.8 cm at the start but only 0.45 cm
			// halfway.
			shake = Mathf.Max(0f, shake - Time.deltaTime / 1.1f);
			var amount = 0.018f * shake * shake;
			// The frame shake reaches zero still runs this loop with amount 0, putting every
			// fitting back at rest.
			for (var i = 0; i < Shaken.Length; i++)
			{
				if (Shaken[i] != null)
				{
					// Different frequency per fitting so the machine does not shake as one lump.
					Shaken[i].localPosition = rest[i] + new Vector3(
						Mathf.Sin(Time.time * 61f + i), Mathf.Sin(Time.time * 47f + 2 * i), Mathf.Sin(Time.time * 53f + 3 * i)) * amount;
				}
			}
		}

		/// <summary>A valve slammed onto metal pipe: a sharp crack, then a long decay through inharmonic tubes.</summary>
		private static AudioClip Clang()
		{
			if (clang != null)
			{
				return clang;
			}
			const int rate = 44100;
			// 1.8 s at 44100 Hz is 79380 samples.
			var samples = new float[(int)(rate * 1.8f)];
			// A fixed seed makes the noise, and so the clang, identical every time it is built.
			var noise = new System.Random(61);
			// Inharmonic resonances of a thin-walled pipe: they do not decay together, which is what makes it a clang.
			var partials = new[] { 74f, 119, 187, 263, 341, 517, 803 };
			var decay = new[] { 3.2f, 4, 5, 6, 7.5f, 9, 12 };
			var level = new[] { 0.5f, 0.35f, 0.3f, 0.22f, 0.18f, 0.12f, 0.08f };
			var air = 0f;
			for (var i = 0; i < samples.Length; i++)
			{
				var t = i / (float)rate;
				var body = 0f;
				for (var p = 0; p < partials.Length; p++)
				{
					// Each partial is detuned a further 0.2% per index.
					body += Mathf.Sin(2 * Mathf.PI * partials[p] * t * (1f + 0.002f * p)) * level[p] * Mathf.Exp(-decay[p] * t);
				}
				// One metallic thud under the ring, then the strike itself.
				body += Mathf.Sin(2 * Mathf.PI * 38.0f * t) * Mathf.Exp(-9f * t) * 0.9f;
				// Smoothing white noise with the previous value darkens the strike's hiss.
				air = air * 0.7f + ((float)noise.NextDouble() * 2 - 1) * 0.3f;
				body += air * Mathf.Exp(-28f * t) * 1.2f;
				// The first 2.5 ms (about 110 samples) ramps in to avoid a click. The clamp keeps
				// summed peaks inside −1 to 1.
				samples[i] = Mathf.Clamp(body * 0.6f * Mathf.Min(1, t * 400f), -1, 1);
			}
			clang = AudioClip.Create("Coup de bélier", samples.Length, 1, rate, false);
			clang.SetData(samples, 0);
			return clang;
		}
	}
}
