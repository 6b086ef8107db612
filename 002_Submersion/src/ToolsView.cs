using System.Collections.Generic;
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
	/// <summary>
	/// What one player's tools reveal to him alone, and what the ship keeps running for all of them.
	/// The heaters and beacons come from the chapter; everything else on this file is cosmetic and
	/// computed where it will be looked at.
	/// </summary>
	public sealed class ToolsView : MonoBehaviour
	{
		/// <summary>What this viewer can currently detect; read by HazardView to brighten its marker.</summary>
		public static readonly HashSet<HazardView> Detected = new HashSet<HazardView>();

		/// <summary>
		/// Indexed by beacon w % 4, so any w from 0 to 3 picks one of these four. A w of 4 or more
		/// marks a switched-off beacon, which gets no symbol.
		/// </summary>
		public static readonly string[] Symbols = { "▲", "■", "●", "◆" };

		private static AudioClip beep;

		private static NetworkPlayer Player => SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;

		private readonly List<GameObject> heaters = new List<GameObject>();
		private readonly List<GameObject> beacons = new List<GameObject>();
		private string floor;
		private GUIStyle mark;
		private GUIStyle line;

		private void Update()
		{
			var net = ChapterNet.Instance;
			if (net == null || !net.IsSpawned)
			{
				return;
			}
			// Nothing here removes single entries. Emptying the whole set on a floor change stops
			// markers from the last floor carrying over.
			if (floor != net.FloorId)
			{
				floor = net.FloorId;
				Detected.Clear();
			}

			var player = Player;
			// Detection needs the detector on the belt and a kit that maps. The range is re-read
			// from the kit every frame.
			if (player != null && player.TryGetComponent(out PlayerKit kit) && kit.Kit.Has(SpecialtyTool.Detector) && SpecialtyTools.DetectorMaps(kit.Kit))
			{
				foreach (var hazard in HazardView.All)
				{
					if (hazard != null && hazard.Kind == "electric" && hazard.Live
						&& Vector3.Distance(hazard.transform.position, player.transform.position) <= SpecialtyTools.DetectorRangeOf(kit.Kit))
					{
						Detected.Add(hazard);
					}
				}
			}

			Sync(heaters, net.Heaters, true);
			Sync(beacons, net.Beacons, false);
			// Bounded by both counts. Sync has just made them equal, but a beacon index must never
			// outrun either list.
			for (var index = 0; index < beacons.Count && index < net.Beacons.Count; index++)
			{
				// A switched-off beacon goes dark and rings instead.
				var off = net.Beacons[index].w >= 4;
				if (beacons[index].TryGetComponent(out Light light))
				{
					light.enabled = !off;
				}
				if (beacons[index].TryGetComponent(out Renderer shine))
				{
					shine.enabled = !off;
				}
				// A beacon's AudioSource exists only while it is off: it is added once on
				// switching off and destroyed on switching back on.
				var ring = beacons[index].GetComponent<AudioSource>();
				if (off && ring == null)
				{
					ring = beacons[index].AddComponent<AudioSource>();
					ring.clip = Beep();
					ring.loop = true;
					ring.spatialBlend = 1f;
					ring.rolloffMode = AudioRolloffMode.Linear;
					ring.maxDistance = 25f;
					ring.volume = 0.6f;
					ChannelVolume.Attach(ring, Channel.Effects);
					ring.Play();
				}
				else if (!off && ring != null)
				{
					Destroy(ring);
				}
			}

			var now = Time.time;
			// The glow is decoration, not state, so every player sees the same warmth without asking.
			foreach (var heater in heaters)
			{
				if (heater != null && heater.TryGetComponent(out Light l))
				{
					// Perlin noise gives roughly 0 to 1, so the flicker stays between 2 and 2.5.
					// The steady 2.2 sits inside that band. Seeding with x puts heaters out of
					// step, but heaters sharing an x flicker together.
					l.intensity = GameSettings.ReduceFlashes ? 2.2f : 2f + 0.5f * Mathf.PerlinNoise(now * 2f, heater.transform.position.x);
				}
			}
		}

		/// <summary>
		/// Props are matched to entries by index. Trimming the tail and repositioning everything
		/// means removing a middle entry shifts the later ones down a prop, with no new objects
		/// made.
		/// </summary>
		private void Sync(List<GameObject> shown, Unity.Netcode.NetworkList<Vector4> list, bool heat)
		{
			while (shown.Count > list.Count)
			{
				Destroy(shown[^1]);
				shown.RemoveAt(shown.Count - 1);
			}
			for (var index = 0; index < list.Count; index++)
			{
				var data = list[index];
				if (index >= shown.Count)
				{
					shown.Add(Make(heat));
				}
				// Beacons are lifted 1.2, the same height their screen marker uses, so the sphere
				// and its label coincide.
				shown[index].transform.position = new Vector3(data.x, data.y + (heat ? 0.25f : 1.2f), data.z);
			}
		}

		private static GameObject Make(bool heat)
		{
			var body = GameObject.CreatePrimitive(heat ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
			// Purely visual: with no collider the prop blocks nothing.
			Destroy(body.GetComponent<Collider>());
			body.name = heat ? "Chaufferette" : "Balise";
			body.transform.localScale = heat ? new Vector3(0.22f, 0.12f, 0.22f) : Vector3.one * 0.12f;
			// Each prop glows in its own colour and lights its surroundings.
			var shine = body.GetComponent<Renderer>();
			// _EmissionColor is ignored unless this keyword is on. Renderer.material gives each
			// prop its own material instance.
			shine.material.EnableKeyword("_EMISSION");
			var colour = heat ? new Color(1f, 0.45f, 0.15f) : Color.white;
			shine.material.color = colour;
			shine.material.SetColor("_EmissionColor", colour * 3f);
			var glow = body.AddComponent<Light>();
			glow.type = LightType.Point;
			glow.color = heat ? new Color(1f, 0.55f, 0.25f) : Color.white;
			glow.range = heat ? 3.5f : 6f;
			glow.intensity = heat ? 2f : 2.5f;
			glow.shadows = LightShadows.None;
			return body;
		}

		private void OnGUI()
		{
			var net = ChapterNet.Instance;
			var player = Player;
			if (net == null || !net.Ready || player == null || !player.TryGetComponent(out PlayerKit kit))
			{
				return;
			}
			HudSkin.Use();
			// Built lazily here because GUI.skin may only be read inside OnGUI.
			if (mark is null)
			{
				mark = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
			}
			if (line is null)
			{
				line = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 14 };
			}
			var camera = Camera.main;
			var loadout = kit.Kit;

			if (camera != null)
			{
				for (var index = 0; index < net.Beacons.Count; index++)
				{
					var b = net.Beacons[index];
					// Off beacons get no marker; they ring instead.
					if (b.w >= 4)
					{
						continue;
					}
					Mark(camera, new Vector3(b.x, b.y + 1.2f, b.z), Symbols[(int)b.w % 4], Color.white, player);
				}
			}

			// The detector draws a mark on each live electric source that would otherwise go unseen.
			if (camera != null && loadout.Has(SpecialtyTool.Detector))
			{
				foreach (var hazard in HazardView.All)
				{
					if (hazard == null || hazard.Kind != "electric" || !hazard.Live)
					{
						continue;
					}
					if (Vector3.Distance(hazard.transform.position, player.transform.position) > SpecialtyTools.DetectorRangeOf(loadout))
					{
						continue;
					}
					Mark(camera, hazard.transform.position + Vector3.up * 0.6f, "⚡ TENSION", new Color(0.55f, 0.8f, 1f), player);
				}
			}

			// What is on the belt and which tool is in hand.
			if (loadout.Tools.Count > 0)
			{
				var held = new List<string>();
				foreach (var kind in loadout.Tools)
				{
					var info = SpecialtyTools.Of(kind);
					var left = loadout.ChargesOf(kind);
					var name = loadout.Variant(kind) is SpecialtyToolVariant variant ? net.Text(variant.Name) : info.Name;
					// A negative charge count prints no count at all.
					held.Add(name + (left >= 0 ? $" ({left})" : "") + (SpecialtyTools.IsActive(loadout, kind) ? $" · {Controls.Display(Act.Tool)}" : ""));
				}
				GUI.Label(new Rect(Screen.width / 2f - 300, Screen.height - 152, 600, 22), Loc.L("Outil : ") + string.Join("   ·   ", held), line);
			}

			if (kit.Toast != null && Time.time < kit.ToastUntil)
			{
				GUI.Box(new Rect(Screen.width / 2f - 230, Screen.height - 186, 460, 28), kit.Toast);
			}
		}

		/// <summary>
		/// A short fading chirp for a switched-off beacon, synthesised rather than drawn from a file, followed by
		/// silence until the loop comes round again.
		/// </summary>
		private static AudioClip Beep()
		{
			if (beep != null)
			{
				return beep;
			}
			const int rate = 22050;
			// 22050 × 0.9 = 19845 samples in all. The chirp fills only the first 2646 (0.12 s),
			// leaving silence so the loop chirps once every 0.9 s.
			var count = (int)(rate * 0.9f);
			var chirp = (int)(rate * 0.12f);
			var samples = new float[count];
			for (var i = 0; i < chirp; i++)
			{
				// 1400 Hz at half amplitude, fading linearly to zero by the end of the chirp.
				samples[i] = Mathf.Sin(2 * Mathf.PI * (1400f) * i / rate) * 0.5f * (1f - i / (float)chirp);
			}
			beep = AudioClip.Create("Balise sonore", count, 1, rate, false);
			beep.SetData(samples, 0);
			return beep;
		}

		private void Mark(Camera cam, Vector3 world, string text, Color colour, NetworkPlayer player)
		{
			var screen = cam.WorldToScreenPoint(world);
			// Points behind the camera still project onto the screen, mirrored, so they are
			// dropped.
			if (screen.z <= 0)
			{
				return;
			}
			var distance = Vector3.Distance(world, player.transform.position);
			// GUI y runs from the top, screen y from the bottom, hence the flip. The label box is
			// 140 × 28, centred on the point.
			var tag = new Rect(screen.x - 70, Screen.height - screen.y - 14, 140, 28);
			GUI.color = colour;
			// The distance is measured from the player, not the camera.
			GUI.Label(tag, $"{text}  {distance:0} m", mark);
			GUI.color = Color.white;
		}
	}
}
