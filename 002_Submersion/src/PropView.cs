/*
 * Animates one scripted scene object each frame from values read from ChapterNet, once it exists
 * and reports Ready. Awake parses the JSON conditions, records the starting scale of each part and
 * synthesises any missing sounds. Update then picks an animator by Kind: vines and ice scale parts
 * in and out, glow fades emission and a light, alarm flashes, spins and drops a shutter, jet
 * drives particles, ribbon tilts a pivot. Most animators ease the shared field `shown` toward a
 * target and snap to it on their first frame. Generated clips are cached in static fields, so each
 * is built once and shared by every instance.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Submersion
{
    // One responder for scripted scene objects: vines and ice that grow and shrink,
    // flowers that glow, alarms with their shutter, jets and ribbons.
    public sealed class PropView : MonoBehaviour
    {
        /// <summary>
        /// Kind selects the animator in Update, and any other value does nothing; the JSON strings
        /// are parsed only in Awake, so later edits to them have no effect.
        /// </summary>
        public string Kind; public string WhileJson; public string ValueJson;
        public Transform[] Parts = new Transform[0];
        public Transform Pivot;
        public Renderer[] Glowing = new Renderer[0];
        public Light Glow;
        public AudioSource Rustle;
        // How far the shutter has fallen (0..1).
        public float Dropped { get { return Mathf.Max(0, drop); } }
        /// <summary>
        /// Keeps a disabled alarm out of the shared list.
        /// </summary>
        void OnDisable() { Sounding.Remove(this); }

        // The shown amount; negative until the first update.
        public float Amount { get { return shown; } }
        public ParticleSystem Jet;
        public Transform Shutter;
        AudioSource slam;
        /// <summary>
        /// -1 until Drop first runs, which then snaps it to its target so a shutter already down on
        /// load does not fall or slam.
        /// </summary>
        float drop = -1;
        Newtonsoft.Json.Linq.JToken when, value;
        /// <summary>
        /// Shared by every animator; Ribbon can set it below zero (down to -48), so it tracks its
        /// own first frame with `posed`.
        /// </summary>
        float shown = -1;
        bool posed;
        /// <summary>
        /// Starting local scale of each part; growth multiplies these, so they must be captured
        /// before any scaling.
        /// </summary>
        Vector3[] scales;
        /// <summary>
        /// One block is reused each frame to set emission on renderers without touching their
        /// shared materials.
        /// </summary>
        MaterialPropertyBlock block;
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        public Color GlowColour = new Color(0.55f, 0.9f, 0.75f);
        /// <summary>
        /// Alarms currently on, across all instances; entries are added by Alarm and removed when
        /// it turns off or the object is disabled.
        /// </summary>
        public static readonly List<PropView> Sounding = new List<PropView>();

        void Awake()
        {
            // JToken.Parse throws on malformed text, which would stop Awake before the sounds are
            // set up.
            if (!string.IsNullOrEmpty(WhileJson)) when = JToken.Parse(WhileJson);
            if (!string.IsNullOrEmpty(ValueJson)) value = JToken.Parse(ValueJson);
            scales = new Vector3[Parts.Length];
            for (var i = 0; i < Parts.Length; i++)
                scales[i] = Parts[i] ? Parts[i].localScale : Vector3.one;
            block = new MaterialPropertyBlock();

            // Only these four kinds get a generated looping source, and only when none was
            // assigned.
            if (!Rustle && (Kind == "vines" || Kind == "ice" || Kind == "alarm" || Kind == "jet"))
            {
                Rustle = gameObject.AddComponent<AudioSource>();
                // Clips are built on first need and kept in static fields, so later instances of
                // the same kind reuse them.
                Rustle.clip = Kind == "vines" ? (rustleClip ?? (rustleClip = Noise("lianes", 2f, false)))
                    : Kind == "ice" ? (crackClip ?? (crackClip = Noise("glace", 2f, true)))
                    : Kind == "jet" ? (hissClip ?? (hissClip = Hiss()))
                    : (sirenClip ?? (sirenClip = Siren()));
                Rustle.loop = true; Rustle.playOnAwake = false; Rustle.spatialBlend = 1;
                Rustle.rolloffMode = AudioRolloffMode.Linear;
                Rustle.minDistance = 2;
                Rustle.maxDistance = Kind == "alarm" ? 22f : Kind == "jet" ? 16f : 14f;
                Rustle.volume = Kind == "alarm" ? 0.22f : Kind == "jet" ? 0.45f : 0.5f;
                    // On the effects volume level.
                ChannelVolume.Attach(Rustle, Channel.Effects);
            }
            // The slam source exists only when there is a shutter; Drop plays it.
            if (Shutter)
            {
                slam = gameObject.AddComponent<AudioSource>();
                slam.playOnAwake = false; slam.spatialBlend = 1;
                slam.rolloffMode = AudioRolloffMode.Linear;
                slam.minDistance = 2; slam.maxDistance = 28; slam.volume = 0.8f;
                    // On the effects volume level.
                ChannelVolume.Attach(slam, Channel.Effects);
            }
        }
        // The shutter's slam, synthesised.
        static AudioClip Slam()
        {
            // 1.5 seconds at 22050 samples per second gives 33075 samples.
            const int n = (int)(22050f * 1.5f);
            var s = new float[n];
            var rng = new System.Random(5);
            var modes = new[] { 118f, 233f, 377f, 541f, 812f, 1190f };
            var decays = new[] { 4f, 6f, 8f, 11f, 15f, 20f };
            var smooth = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / 22050f;
                var noise = (float)rng.NextDouble() * 2 - 1;
                // One-pole low-pass: smooth moves 7% of the way to each new noise sample, dulling
                // it.
                smooth += (noise - smooth) * 0.07f;
                // A fast-decaying noise thump plus a 48 Hz tone, then six sine modes that each die
                // away at their own rate.
                var v = 2.6f * smooth * Mathf.Exp(-t * 16f)
                    + 0.55f * Mathf.Sin(2f * Mathf.PI * 48f * t) * Mathf.Exp(-t * 7f);
                for (var m = 0; m < modes.Length; m++)
                    v += 0.10f * Mathf.Sin(2f * Mathf.PI * modes[m] * t + m) * Mathf.Exp(-t * decays[m]);
                s[i] = Mathf.Clamp(v * 0.6f, -1, 1);
            }
            const int ramp = 40;
            // Short fade-in and longer fade-out stop clicks at the clip's edges.
            for (var i = 0; i < ramp; i++) s[i] *= i / (float)ramp;
            for (var i = 0; i < 600; i++) s[n - 1 - i] *= i / 600f;
            var clip = AudioClip.Create("volet", n, 1, 22050, false);
            clip.SetData(s, 0);
            return clip;
        }
        // The jet's hiss: airy broadband noise under a slow swell, less tonal than the alarm.
        static AudioClip Hiss()
        {
            const int n = 22050 * 2; var s = new float[n];
            var rng = new System.Random(11);
            var smooth = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / 22050f;
                var noise = (float)rng.NextDouble() * 2 - 1;
                // Subtracting this tracked average from the raw noise keeps mostly its higher
                // frequencies.
                smooth += (noise - smooth) * 0.6f;
                // Swell stays between 0.5 and 1.
                var swell = 0.75f + 0.25f * Mathf.Sin(2 * Mathf.PI * (3f * t + 0.4f * Mathf.Sin(Mathf.PI * t)));
                s[i] = 0.4f * (noise - smooth) * swell;
            }
            const int ramp = 400;
            // Both ends fade because the jet plays this clip on loop.
            for (var i = 0; i < ramp; i++) { s[i] *= i / (float)ramp; s[n - 1 - i] *= i / (float)ramp; }
            var clip = AudioClip.Create("sifflement", n, 1, 22050, false);
            clip.SetData(s, 0);
            return clip;
        }
        // A tonal voice so the alarm reads as an alarm, not as ambience.
        static AudioClip Siren()
        {
            const int n = 22050;
            var s = new float[n];
            var phase = 0f;
            for (var i = 0; i < n; i++)
            {
                // A two-note swoop.
                var f = i < n / 2 ? 660f : 880f;
                // Accumulating phase instead of using f*t keeps the wave continuous where the
                // pitch jumps.
                phase += 2 * Mathf.PI * f / 22050;
                var t = i % (n / 2);
                // 300-sample ramps at both ends of each half; at t = 150 the edge is 0.5.
                var edge = Mathf.Min(1f, t / 300f) * Mathf.Min(1f, (n / 2 - t) / 300f);
                s[i] = 0.3f * edge * (Mathf.Sin(phase) + 0.3f * Mathf.Sin(2 * phase));
            }
            var clip = AudioClip.Create("sirène", n, 1, 22050, false);
            clip.SetData(s, 0);
            return clip;
        }
        static AudioClip rustleClip, crackClip, sirenClip, hissClip, slamClip;

        /// <summary>
        /// With crackle (ice) it is a heavily low-passed bed plus sudden decaying cracks; without
        /// it (vines) a lighter filtered noise under a wavering sway.
        /// </summary>
        static AudioClip Noise(string name, float seconds, bool crackle)
        {
            var n = (int)(seconds * 22050);
            var s = new float[n];
            var rng = new System.Random(crackle ? 7 : 3);
            var b = 0f; var b2 = 0f; var crack = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / 22050f;
                var raw = (float)rng.NextDouble() * 2 - 1;
                b += (raw - b) * (crackle ? 0.02f : 0.25f);
                b2 = b - b2 * 0.3f;
                if (crackle)
                {
                    // At 0.0009 per sample about 20 cracks a second start, each at 0.3 to 1.2 and
                    // shrinking by 1.5% per sample.
                    if (rng.NextDouble() < 0.0009) crack = 0.9f * (float)rng.NextDouble() + 0.3f;
                    crack *= 0.985f;
                    s[i] = 0.25f * b + crack * raw;
                }
                else
                {
                    // Sway runs 0 to 1 and is squared in the next line, deepening the quiet dips.
                    var sway = 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * (1.7f * t + 0.3f * Mathf.Sin(1.2f * Mathf.PI * t)));
                    s[i] = 0.55f * b2 * sway * sway;
                }
            }
            const int ramp = 400;
            for (var i = 0; i < ramp; i++) { s[i] *= i / (float)ramp; s[n - 1 - i] *= i / (float)ramp; }
            var clip = AudioClip.Create(name, n, 1, 22050, false);
            clip.SetData(s, 0);
            return clip;
        }
        /// <summary>
        /// 0 for every name when no net exists.
        /// </summary>
        int Read(string name) { return ChapterNet.Instance ? ChapterNet.Instance.Get(name) : 0; }

        void Update()
        {
            var net = ChapterNet.Instance;
            // Until the net is ready objects keep their scene pose.
            if (net == null || !net.Ready) return;
            switch (Kind)
            {
                case "vines":
                case "ice": Vines(Expr.True(when, Read)); break;
                case "glow": Flowers(Expr.True(when, Read)); break;
                // A ribbon with no value expression always gets 0, its idle sway.
                case "ribbon": Ribbon(value != null ? Expr.Eval(value, Read) : 0); break;
                case "alarm": Alarm(Expr.True(when, Read)); break;
                case "jet": Spray(Expr.True(when, Read)); break;
            }
        }

        void Vines(bool present)
        {
            var target = present ? 1f : 0f;
            if (shown < 0) shown = target;
            var before = shown;
            // Full growth takes 6 seconds and full retreat 3.
            shown = Mathf.MoveTowards(shown, target, Time.deltaTime / (present ? 6f : 3f));
            // Toggles the sound only on a mismatch: playing while still, or silent while moving.
            if (Rustle && (before == shown) == Rustle.isPlaying)
                if (before != shown) Rustle.Play(); else Rustle.Stop();
            for (var i = 0; i < Parts.Length; i++)
            {
                if (!Parts[i]) continue;
                // Later parts lag.
                var pw = Mathf.Clamp01(shown * 1.4f - (i % 4) * 0.1f);
                var s = scales[i];
                // Width and depth keep at least a quarter while height grows from zero.
                Parts[i].localScale = new Vector3(s.x * Mathf.Lerp(0.25f, 1f, pw), s.y * pw, s.z * Mathf.Lerp(0.25f, 1f, pw));
                var visible = pw > 0.02f;
                if (Parts[i].gameObject.activeSelf != visible) Parts[i].gameObject.SetActive(visible);
            }
        }

        void Flowers(bool dark)
        {
            // Lit when the condition holds, otherwise resting at 0.12, fading at 0.8 per second.
            var target = dark ? 1f : 0.12f;
            shown = shown < 0 ? target : Mathf.MoveTowards(shown, target, Time.deltaTime * 0.8f);
            var pulse = GameSettings.ReduceFlashes ? 1f : 0.9f + 0.1f * Mathf.Sin(Time.time * 1.3f);
            // At the 0.12 rest the light is off, since it needs more than 0.15.
            if (Glow) { Glow.enabled = shown > 0.15f; Glow.intensity = 1.4f * shown * pulse; }
            block.SetColor(Emission, GlowColour * (3.5f * shown * pulse));
            foreach (var r in Glowing) if (r) r.SetPropertyBlock(block);
        }

        void Alarm(bool on)
        {
            if (Shutter) Drop(on);
            if (Rustle && on != Rustle.isPlaying) { if (on) Rustle.Play(); else Rustle.Stop(); }
            if (on && !Sounding.Contains(this)) Sounding.Add(this);
            else if (!on) Sounding.Remove(this);
            if (Pivot && on != Pivot.gameObject.activeSelf) Pivot.gameObject.SetActive(on);
            if (Glow) Glow.enabled = on;
            if (!on)
            {
                // Clear the emission and skip the spin when off.
                block.SetColor(Emission, Color.black);
                foreach (var r in Glowing) if (r) r.SetPropertyBlock(block);
                return;
            }
            if (Pivot && !GameSettings.ReduceFlashes)
                Pivot.localRotation = Quaternion.Euler(0, Time.time * 300f, 0);
            // Flashes between 0.45 and 1.0; with reduced flashes a steady 0.8 and no spin.
            var pulse = GameSettings.ReduceFlashes ? 0.8f : 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.time * 5.2f));
            block.SetColor(Emission, new Color(1f, 0.1f, 0.05f) * (5f * pulse));
            foreach (var r in Glowing) if (r) r.SetPropertyBlock(block);
        }

        void Drop(bool down)
        {
            if (drop < 0) drop = down ? 1f : 0f;
            var before = drop;
            // Falling speeds up as it drops (0.4 per second at the top, 2.6 near the bottom);
            // rising is a steady 3.5 seconds.
            drop = down ? Mathf.Min(1, drop + Time.deltaTime * (0.4f + 2.2f * drop))
                        : Mathf.Max(0, drop - Time.deltaTime / 3.5f);
            // Slams only on the frame the fall completes, not when it snapped down on its first
            // frame.
            if (down && before < 1 && drop >= 1 && slam) slam.PlayOneShot(slamClip ?? (slamClip = Slam()));
            // Nothing changed and visibility already matches, so skip the transform work.
            if (before == drop && Shutter.gameObject.activeSelf == (drop > 0.01f)) return;
            // Never a zero scale, even when hidden.
            Shutter.localScale = new Vector3(1, Mathf.Max(drop, 0.001f), 1);
            if (Shutter.gameObject.activeSelf != (drop > 0.01f)) Shutter.gameObject.SetActive(drop > 0.01f);
        }

        void Spray(bool on)
        {
            if (Rustle && on != Rustle.isPlaying) { if (on) Rustle.Play(); else Rustle.Stop(); }
            if (!Jet) return;
            var emission = Jet.emission;
            emission.rateOverTime = on ? 150f : 0f;
            if (on && !Jet.isEmitting) Jet.Play(true);
            else if (!on && Jet.isEmitting) Jet.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        void Ribbon(int direction)
        {
            if (!Pivot) return;
            // Tilt with the direction, else a slow sway.
            var want = direction > 0 ? 62f : direction < 0 ? -48f : 0f;
            var rustle = direction == 0 ? 3f * Mathf.Sin(Time.time * 0.7f)
                : 9f * (Mathf.PerlinNoise(Time.time * 3.2f, 0) - 0.5f);
            // Eases at 60 degrees per second, but snaps on its first frame.
            shown = !posed ? want : Mathf.MoveTowards(shown, want, Time.deltaTime * 60f);
            posed = true;
            Pivot.localRotation = Quaternion.Euler(-(shown + rustle), 0, 0);
        }
    }
}
