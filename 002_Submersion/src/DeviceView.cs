/*
 * Renders one interactive station from networked chapter values read through Get. Update waits for
 * the network to be ready, then slides the panel toward its open or closed pose, plays the lock
 * release when a door's locked value drops from 1 to 0, and repaints the indicator only when its
 * chosen colour changes. Feedback and Unlocked start a timed flash that overrides the state's
 * colour and shape, and they clear the cached colour to force a repaint. State gives the 0/1/2
 * level that picks colour and shape, and Status gives a localized text line. Enabled instances are
 * listed in All.
 */
using System.Collections.Generic;
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
    /// A station's readout, driven by the shared chapter state: every player
    /// sees its indicator, panel and sound follow whoever acts at it.
    public sealed class DeviceView : MonoBehaviour
    {
        /// <summary>
        /// OnEnable fills this list and OnDisable empties it, so All holds only enabled views.
        /// </summary>
        static readonly List<DeviceView> all = new List<DeviceView>();
        static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        public static IReadOnlyList<DeviceView> All => all;

        public string Device;
        public string Type;
        public string Title;
        public Renderer Indicator;
        public Transform Panel;
        public Vector3 ClosedLocal, OpenLocal;

        /// <summary>
        /// Holds the last colour painted. Clear never equals a state or flash colour, so resetting
        /// to it forces the next Update to repaint.
        /// </summary>
        Color shown = Color.clear;
        /// <summary>
        /// This starts at -1 so that a door already unlocked on its first ready frame does not
        /// clunk; only a change from 1 to 0 does.
        /// </summary>
        int lastLocked = -1;
        MaterialPropertyBlock block;
        float flashUntil;
        bool flashGood;
        AudioSource source;
        /// <summary>
        /// Every device shares these clips, and each is synthesized on first use.
        /// </summary>
        static AudioClip goodClip, badClip, unlockClip;

        /// A synthesized two-note chirp on the device itself: two square notes
        /// is a machine sound, not a sine beep, and the device is where the
        /// diver acted, so the sound belongs there.
        void EnsureSource()
        {
            if (source != null) return;
            source = gameObject.AddComponent<AudioSource>();
            // The source is fully 3D, so the sound is placed at the device and rolls off with
            // distance between 1.5 and 18 units.
            source.spatialBlend = 1f;
            source.minDistance = 1.5f; source.maxDistance = 18f;
            source.volume = 0.55f;
            ChannelVolume.Attach(source, Channel.Effects);
        }

        public void Feedback(bool good)
        {
            EnsureSource();
            // Each note lasts 0.09 s in the accepted chirp and 0.14 s in the refused one; the
            // accepted pair rises in pitch and the refused pair falls.
            if (goodClip == null) goodClip = Tone("bon", new[] { 660f, 880f }, 0.09f);
            if (badClip == null) badClip = Tone("refusé", new[] { 220f, 165f }, 0.14f);
            source.PlayOneShot(good ? goodClip : badClip);
            flashUntil = Time.time + 0.45f;
            flashGood = good;
            shown = Color.clear; // the state colour comes back when the flash ends
        }

        /// A lock CLUNKS as it releases: a low body thud, a click over it, and
        /// a short metal ring. Synthesized like the other device voices.
        void Unlocked()
        {
            EnsureSource();
            if (unlockClip == null) unlockClip = Clunk();
            // The unlock plays louder than the chirps and flashes for 1.2 s instead of 0.45 s.
            source.PlayOneShot(unlockClip, 1.6f);
            flashUntil = Time.time + 1.2f;
            flashGood = true;
            shown = Color.clear;
        }

        static AudioClip Clunk()
        {
            const int rate = 44100;
            // At 44100 Hz, 0.45 s is 19845 samples.
            var n = (int)(rate * 0.45f);
            var data = new float[n];
            // A fixed seed makes the noise identical each time the clip is built.
            var r = new System.Random(7);
            for (var i = 0; i < n; i++)
            {
                var t = (float)i / rate;
                // The sound is built from three layers: a 58 Hz thud decaying as e^-14t, a noise
                // click decaying as e^-260t, and, from 0.09 s on, a ring that mixes noise with a
                // 1650 Hz tone and decays as e^-70t.
                var body = Mathf.Sin(2f * Mathf.PI * 58f * t) * Mathf.Exp(-t * 14f) * 0.7f;
                var click = (float)(r.NextDouble() * 2 - 1) * Mathf.Exp(-t * 260f) * 0.8f;
                var t2 = t - 0.09f;
                var ring = t2 < 0
                    ? 0f
                    : ((float)(r.NextDouble() * 2 - 1) * 0.5f + Mathf.Sin(2f * Mathf.PI * 1650f * t2) * 0.5f)
                      * Mathf.Exp(-t2 * 70f) * 0.6f;
                // The sum is clamped before scaling, so no sample's magnitude exceeds 0.8.
                data[i] = Mathf.Clamp(body + click + ring, -1f, 1f) * 0.8f;
            }
            var clip = AudioClip.Create("verrou", n, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static AudioClip Tone(string name, float[] notes, float each)
        {
            const int rate = 44100;
            // With each = 0.09, a note is 3969 samples and a two-note clip is 7938 samples.
            var samplesPerNote = (int)(rate * each);
            var total = samplesPerNote * notes.Length;
            var data = new float[total];
            for (var i = 0; i < total; i++)
            {
                // t restarts at each note, and i / samplesPerNote picks which note is playing.
                var t = (float)(i % samplesPerNote) / rate;
                // The envelope rises to full over the first 1/80 s of each note and falls to zero
                // over its last 1/30 s, which keeps each note's edges from starting or stopping
                // abruptly.
                var env = Mathf.Min(1f, t * 80f) * Mathf.Clamp01((each - t) * 30f);
                // Taking the sign of a sine gives a square wave, and its peak is 0.45 × 0.5 =
                // 0.225.
                data[i] = 0.45f * env * Mathf.Sign(Mathf.Sin(2f * Mathf.PI * notes[i / samplesPerNote] * t)) * 0.5f;
            }
            var clip = AudioClip.Create(name, total, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        int shape = -1;
        /// <summary>
        /// The sphere and cube meshes are taken once from temporary primitives and shared by every
        /// view.
        /// </summary>
        static Mesh sphere, cube;
        Vector3 baseScale;

        // A state tells itself apart by form as well as colour.
        void Shape(int s)
        {
            // Shape does nothing when the shape is unchanged or when the indicator has no mesh
            // filter.
            if (s == shape || !Indicator.TryGetComponent(out MeshFilter filter)) return;
            if (sphere == null)
            {
                foreach (var (p, i) in new[] { (PrimitiveType.Sphere, 0), (PrimitiveType.Cube, 1) })
                {
                    var tmp = GameObject.CreatePrimitive(p);
                    if (i == 0) sphere = tmp.GetComponent<MeshFilter>().sharedMesh;
                    else cube = tmp.GetComponent<MeshFilter>().sharedMesh;
                    Destroy(tmp);
                }
            }
            // The indicator's original scale is captured on the first call, so every later shape
            // sizes from it rather than from the previous shape.
            if (shape < 0) baseScale = Indicator.transform.localScale;
            shape = s;
            var w = baseScale.x;
            // Doors keep at least their own depth. With width 0.1 and depth 0.2, a door stays 0.2
            // deep, while any other type gets 0.06.
            var depth = Type == "door" ? Mathf.Max(w * 0.6f, baseScale.z) : w * 0.6f;
            var tr = Indicator.transform;
            switch (s)
            {
                case 1: // a danger: a diamond
                    filter.sharedMesh = cube; tr.localScale = new Vector3(w, w, depth);
                    tr.localRotation = Quaternion.Euler(0, 0, 45); break;
                case 2: // done: a square block
                    filter.sharedMesh = cube; tr.localScale = new Vector3(w * 1.1f, w * 1.1f, depth);
                    tr.localRotation = Quaternion.identity; break;
                case 3: // a refusal: a flat bar
                    filter.sharedMesh = cube; tr.localScale = new Vector3(w * 2, w * 0.45f, depth);
                    tr.localRotation = Quaternion.identity; break;
                default: // ready: the sphere
                    filter.sharedMesh = sphere; tr.localScale = baseScale;
                    tr.localRotation = Quaternion.identity; break;
            }
        }

        /// <summary>
        /// 0 means ready, 1 danger or pending, and 2 done. Types not listed here, including valve
        /// and display, return 0.
        /// </summary>
        public int State()
        {
            switch (Type)
            {
                case "door":
                    return Get("open") != 0 ? 2 : Get("locked") != 0 ? 1 : 0;
                case "keypad":
                case "word_keypad":
                    return Get("solved") != 0 ? 2 : 0;
                case "document":
                    return Get("read") != 0 ? 2 : 0;
                case "receptacle":
                    return Get("present") != 0 ? 2 : 1;
                case "lever":
                    return Get("on") != 0 ? 2 : 0;
                case "power_zone":
                    return Get("on") != 0 ? 2 : 1;
                case "leak":
                    return Get("fixed") != 0 ? 2 : 1;
                case "breach_console":
                    return Get("armed") != 0 ? 2 : 1;
                case "hold_timer":
                    return Get("charged") != 0 ? 2 : Get("running") != 0 ? 1 : 0;
                case "gate":
                    return Get("open") != 0 ? 2 : 1;
                case "container":
                    return Get("searched") != 0 ? 2 : 0;
            }
            return 0;
        }

        // Levers named like valves read as valves.
        bool IsValve
        {
            get
            {
                return Device != null && (Device.Contains("collecteur") || Device.Contains("vanne")
                    || Device.Contains("robinet") || Device.Contains("vidange"));
            }
        }

        public string Status()
        {
            switch (Type)
            {
                case "door":
                    return Get("open") != 0 ? Loc.L("ouverte") : Get("locked") != 0 ? Loc.L("verrouillée") : Get("equalizing") > 0 ? Loc.L("égalisation") : Loc.L("fermée");
                case "keypad":
                    return Get("solved") != 0 ? Loc.L("code accepté") : Loc.L("en attente d'un code");
                case "word_keypad":
                    return Get("solved") != 0 ? Loc.L("mot accepté") : Loc.L("en attente d'un mot");
                case "receptacle":
                    return Get("present") != 0 ? Loc.L("en place") : Loc.L("vide");
                case "lever":
                    if (IsValve) return Get("on") != 0 ? Loc.L("vanne ouverte") : Loc.L("vanne fermée");
                    return Get("on") != 0 ? Loc.L("en marche") : Loc.L("à l'arrêt");
                case "power_zone":
                    return Get("on") != 0 ? Loc.L("zone alimentée (la batterie se vide plus vite)") : Loc.L("zone coupée");
                case "leak":
                    if (Device != null && Device.StartsWith("vis_"))
                        return Get("fixed") != 0 ? Loc.L("vis retirée") : Loc.L("vis serrée");
                    return Get("fixed") != 0 ? Loc.L("colmatée") : string.Format(Loc.L("fuite ({0})"), Get("progress"));
                case "breach_console":
                    return Get("armed") != 0 ? Loc.L("percée armée") : Loc.L("conditions à réunir");
                case "hold_timer":
                    return Get("charged") != 0 ? Loc.L("chargé") : Get("running") != 0 ? Get("paused") != 0 ? Loc.L("en pause") : string.Format(Loc.L("charge {0}"), Get("progress")) : Loc.L("en veille");
                case "valve":
                    return string.Format(Loc.L("ouverture {0} %"), Get("open"));
                case "container":
                    return Get("searched") != 0 ? Loc.L("déjà fouillé") : Loc.L("à fouiller");
                case "display":
                    // This returns an empty string when there is no chapter net or runtime.
                    return ChapterNet.Instance?.Runtime?.Engine.Display(Device).ToString() ?? "";
            }
            return "";
        }

        void OnEnable() => all.Add(this);
        void OnDisable() => all.Remove(this);

        /// <summary>
        /// Get yields 0 while no chapter net exists. Otherwise the key is the device name, a dot,
        /// then the property.
        /// </summary>
        public int Get(string prop)
            => ChapterNet.Instance != null ? ChapterNet.Instance.Get(Device + "." + prop) : 0;

        void Update()
        {
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready) return;

            // The lock change is tracked even when the view has no indicator, because the unlock
            // sound does not depend on one.
            if (Type == "door")
            {
                var locked = Get("locked");
                if (lastLocked == 1 && locked == 0) Unlocked();
                lastLocked = locked;
            }

            // The panel slides out of the wall and back as its door stands.
            if (Panel != null)
                Panel.localPosition = Vector3.MoveTowards(Panel.localPosition,
                    Get("open") != 0 ? OpenLocal : ClosedLocal, 3f * Time.deltaTime);

            // Everything below paints the indicator, so a view without one still moves its panel
            // and still plays sounds.
            if (Indicator == null) return;
            Color colour;
            if (Time.time < flashUntil)
                colour = flashGood ? new Color(0.30f, 1f, 0.45f) : new Color(1f, 0.25f, 0.20f);
            else colour = State() switch
            {
                1 => new Color(1f, 0.62f, 0.15f),
                2 => new Color(0.30f, 1f, 0.45f),
                _ => new Color(0.92f, 0.94f, 0.96f),
            };
            // Skipping an unchanged colour avoids writing the property block and rechecking the
            // shape every frame.
            if (colour == shown) return;
            shown = colour;
            // The shape follows the flash as well: 2 for a good flash, 3 for a refusal, and the
            // state otherwise.
            Shape(Time.time < flashUntil ? (flashGood ? 2 : 3) : State());
            if (block == null) block = new MaterialPropertyBlock();
            // The existing block is read first so that other per-renderer values survive, and the
            // shared material itself stays untouched.
            Indicator.GetPropertyBlock(block);
            block.SetColor(BaseColor, colour);
            // Emission is set to 2.2 times the base colour, so the indicator glows in its state
            // colour.
            block.SetColor(EmissionColor, colour * 2.2f);
            Indicator.SetPropertyBlock(block);
        }
    }
}
