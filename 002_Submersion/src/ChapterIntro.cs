/*
 * Plays the first chapter's prologue on each peer, timed by the networked server clock so every
 * machine computes the same elapsed time t from the shared start. Update watches the shared window
 * [IntroStart, IntroEnd) and calls Begin when it opens and End when it closes: Begin takes over
 * cameras and audio listeners, and End hands them back. While the window is open, Position turns
 * server time into t and feeds it to Animate (cabin, camera, lights, doors) and Sound (motor,
 * voice lines, one-shots, the drone after the cut). OnGUI reads the same t for the black fades,
 * typed cards, subtitles and skip hint. Voice clips load asynchronously from streaming assets,
 * while the effect clips are synthesized in code once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Submersion.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Submersion
{
    /// <summary>
    /// Prologue du premier chapitre, joué au temps partagé du serveur [IntroStart, IntroEnd] :
    /// descente en monte-charge, voix, sons et cartons.
    /// </summary>
    public sealed class ChapterIntro : MonoBehaviour
    {
        /// <summary>
        /// Key moments in seconds of t: the cabin stops at Arrive, picture and sound cut at Cut,
        /// and the later-on card appears at LaterAt.
        /// </summary>
        public const float Arrive = 38.5f;
        public const float Cut = 43.2f;
        public const float LaterAt = 44.8f;
        /// <summary>
        /// Full length of an unskipped prologue; Position treats a shared window more than 0.05 s
        /// shorter than this as a server-side skip.
        /// </summary>
        public const float Seconds = 49.600002f;
        /// <summary>
        /// Move is when the cabin starts down and the opening black starts to fade; Brake is the
        /// braking time in CabinHeight; Wake is the fade after End; Grain is the voice loop length
        /// after the cut; LastInto places the final line that many seconds before Cut.
        /// </summary>
        const float Move = 4.2f, Brake = 3f, Fade = 1.5f, Wake = 2.8f, Grain = 0.07f, LastInto = 3.12f;

        /// <summary>
        /// Static so other code can read it; it stays true after End until wakeUntil passes, and
        /// Update clears it then.
        /// </summary>
        public static bool Playing { get; private set; }
        /// <summary>
        /// Only what Begin itself disabled is recorded, so End re-enables exactly those and leaves
        /// objects that were already off alone.
        /// </summary>
        readonly List<Camera> hiddenCameras = new List<Camera>();
        readonly List<AudioListener> hiddenEars = new List<AudioListener>();

        /// <summary>
        /// Voice lines with the t at which each starts; egide selects direct voice versus radio
        /// treatment, and the 0 on the last entry goes unread because Sound uses LastLineAt
        /// instead.
        /// </summary>
        static readonly (string key, bool egide, float at)[] Lines =
        {
            ("intro.egide.1", true, 6.4f),
            ("intro.morvan.1", false, 14.2f),
            ("intro.morvan.2", false, 25.6f),
            ("intro.morvan.3", false, 31.6f),
            ("intro.egide.2", true, 0f),
        };

        /// <summary>
        /// A null value marks a missing or failed file so Sound skips it, while an absent key means
        /// the load is still pending.
        /// </summary>
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Keys already triggered this run, so each line starts at most once even though Sound runs
        /// every frame.
        /// </summary>
        readonly HashSet<string> spoken = new HashSet<string>();

        IntroSet set;
        AudioSource motor, fx, voice, bed, hum;
        AudioClip motorClip, bellClip, clickClip, crackleClip, rattleClip, humClip, whineClip, droneClip, dripClip;
        /// <summary>
        /// Latches reset by Begin: bell, rattle and whined fire once per run, later marks the drone
        /// phase, and woke keeps OnGUI drawing the fade after End.
        /// </summary>
        bool running, bell, rattle, whined, later, woke;
        /// <summary>
        /// hold counts seconds of held Space; wakeUntil is the unscaled time at which the post-end
        /// fade finishes; nextDrip is the t of the next drip.
        /// </summary>
        float hold, wakeUntil, nextDrip;
        /// <summary>
        /// Index into Lines of the most recently started voice line, -1 before any.
        /// </summary>
        int line = -1;
        MaterialPropertyBlock block;

        /// <summary>
        /// Voice files are looked up as Voix/&lt;key&gt;.ogg under the streaming assets folder.
        /// </summary>
        static string VoiceFile(string key) =>
            Path.Combine(Application.streamingAssetsPath, "Voix", key + ".ogg");

        void Update()
        {
            var flow = ChapterFlow.Instance;
            // Shared server time keeps all peers at the same t; 0 is used when no network session
            // is listening.
            double now = NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening
                ? NetworkManager.Singleton.ServerTime.Time : 0;
            // The prologue runs while the flow is spawned, a non-negative start is set and the
            // server clock has not reached IntroEnd; Begin and End fire only on the edges of this
            // condition.
            bool shouldRun = flow != null && flow.IsSpawned && flow.IntroStart.Value >= 0 && now < flow.IntroEnd.Value;
            if (shouldRun && !running) { Begin(); }
            if (running && !shouldRun) { End(); }
            if (!running)
            {
                // Playing stays true until the Wake fade started by End has elapsed.
                if (Playing && Time.unscaledTime >= wakeUntil) { Playing = false; }
                return;
            }
            float t = Position(flow, now);
            Animate(t);
            Sound(t);
            bool menuOpen = SessionController.Instance != null && SessionController.Instance.MenuOpen;
            // Holding Space counts up in unscaled time only while no menu is open and before the
            // cut; releasing it, opening the menu or passing Cut resets it to zero.
            hold = !menuOpen && Keyboard.current != null && t < Cut && Keyboard.current.spaceKey.isPressed
                ? hold + Time.unscaledDeltaTime : 0f;
            // One full second of holding triggers a skip.
            if (hold >= 1f)
            {
                hold = 0f;
                // The server calls flow.SkipIntro; a client instead stores its current t in
                // localSkipAt, which only this machine's Position reads.
                if (NetworkManager.Singleton.IsServer) { flow.SkipIntro(); }
                else localSkipAt = (float)(now - flow.IntroStart.Value);
            }
        }

        // un client qui passe ne saute que chez lui ; localSkipAt est en secondes
        // relatives au départ partagé, comme le reste.
        float localSkipAt = -1f;

        // t en secondes depuis le départ partagé ; un passage saute directement
        // après la coupure.
        float Position(ChapterFlow flow, double now)
        {
            double start = flow.IntroStart.Value, end = flow.IntroEnd.Value;
            float t = (float)(now - start);
            // A shared window shorter than Seconds is read as a skip, with the jump placed 4.2 s
            // before IntroEnd; e.g. start 100 and end 130 give a 30 s window and skipAt 25.8,
            // while an unshortened window never jumps.
            float skipAt = end - start < Seconds - 0.05f ? (float)(end - 4.2 - start)
                : float.MaxValue;
            // A local skip takes effect at whichever jump point comes first, the local one or the
            // shared one.
            if (localSkipAt >= 0) { skipAt = Mathf.Min(skipAt, localSkipAt); }
            if (t >= skipAt)
            {
                // From the jump, t restarts at LaterAt − 0.4 = 44.4 and runs forward, capped at
                // 49.4; in the example above IntroEnd arrives at t = 44.4 + 4.2 = 48.6. Because
                // 44.4 is past Cut + 0.35, a skip lands after the whine and the white flash.
                t = Mathf.Min((LaterAt - 0.4f) + (t - skipAt), 49.4f);
            }
            return t;
        }

        void Begin()
        {
            // Every per-run latch and the local skip are reset, so a later prologue in the same
            // scene starts from the beginning.
            running = true; Playing = true; woke = false; bell = rattle = whined = later = false; line = -1; localSkipAt = -1; hold = 0f;
            spoken.Clear();
            // Without an IntroSet only sound and GUI cards play, over a black screen, since OnGUI
            // then keeps alpha at 1.
            set = IntroSet.Find();
            if (set != null)
            {
                set.gameObject.SetActive(true);
                // Every other enabled camera is switched off and remembered, so the set's View is
                // the only one rendering.
                foreach (var other in Camera.allCameras)
                {
                    if (other != set.View && other.enabled) { other.enabled = false; hiddenCameras.Add(other); }
                }
                // Likewise every enabled listener except one on the View's own object is switched
                // off and remembered.
                foreach (var listener in FindObjectsByType<AudioListener>(FindObjectsSortMode.None))
                {
                    if (!listener.enabled) continue;
                    if (listener.gameObject == set.View.gameObject) continue;
                    listener.enabled = false; hiddenEars.Add(listener);
                }
                set.View.enabled = true;
                // The View gets a listener if it lacks one, so audio is still heard after the
                // others are disabled.
                if (set.View.GetComponent<AudioListener>() == null) { set.View.gameObject.AddComponent<AudioListener>(); }
            }
            // MakeSounds builds sources and clips only on the first Begin; voice loads start every
            // time but return at once for keys already in clips.
            MakeSounds();
            foreach (var line in Lines) { StartCoroutine(Load(line.key)); }
            Debug.Log("CHAPTER_INTRO début" + (set == null ? " (décor absent : cartons seuls)" : ""));
        }

        void End()
        {
            running = false;
            foreach (var camera in hiddenCameras)
            {
                if (camera != null) { camera.enabled = true; }
            }
            foreach (var ear in hiddenEars)
            {
                if (ear != null) { ear.enabled = true; }
            }
            hiddenCameras.Clear();
            hiddenEars.Clear();
            if (set != null) { set.gameObject.SetActive(false); }
            foreach (var source in new[] { motor, fx, voice, bed, hum })
            {
                if (source != null) { source.Stop(); }
            }
            // wakeUntil starts the Wake-second black fade drawn by OnGUI and bounds how long
            // Playing stays true.
            wakeUntil = Time.unscaledTime + Wake;
            woke = true;
            ScreenEffects.Instance?.Wake(6f);
            Debug.Log("CHAPTER_INTRO fin");
        }

        // hauteur du plancher-cabine : depart, mouvement, arrivee en douceur
        float CabinHeight(float t)
        {
            if (set == null) { return 0f; }
            // vmax = Top / 32.8 makes the whole path equal Top: 31.3 s at full speed plus a 3 s
            // linear slowdown worth 1.5 s, 31.3 + 1.5 = 32.8. rise is the time since Move, clamped
            // to the 34.3 s between Move and Arrive.
            float vmax = set.Top / 32.8f, vs = 31.3f, rise = Mathf.Clamp(t - Move, 0f, Arrive - Move);
            // Past vs the distance is vmax·rise − vmax·(rise−vs)²/(2·Brake); at rise 34.3 that is
            // vmax·(34.3 − 9/6) = vmax·32.8 = Top, and the speed vmax·(1 − 3/3) reaches zero
            // exactly at Arrive.
            float traveled = rise <= vs ? vmax * rise : vmax * vs + vmax * (rise - vs) - vmax * (rise - vs) * (rise - vs)
                / (2f * Brake);
            return Mathf.Max(0f, set.Top - traveled);
        }

        void Animate(float t)
        {
            if (set == null) return;
            // Past Cut the set is held at its Cut pose while OnGUI covers it in black.
            float shown = Mathf.Min(t, Cut);
            float height = CabinHeight(shown);
            set.Cabin.localPosition = new Vector3(0, height, 0);
            // Descent speed from a 0.05 s backward difference, zero outside the travel; it scales
            // the camera shake.
            float v = shown > Move && shown < Arrive ? (CabinHeight(shown - 0.05f) - height) / 0.05f : 0f;
            // One floor per 8 units of height, shown as 1 to 7: height 0 gives 7, height 20 gives
            // 7 − 2 = 5; the 0.001 absorbs float error at exact multiples of 8.
            ShowLevel(set, Mathf.Clamp(7 - Mathf.FloorToInt(height / 8f + 0.001f), 1, 7));
            Vector3 insideEye = new Vector3(0f, 1.35f, 1.4f);
            Vector3 insideLook = new Vector3(1.05f, 1.5f, 0.35f);
            // glance turns the view toward insideLook from 6.6 s over 0.8 s and back from 10.5 s
            // over 1.2 s, going at most 85% of the way.
            float glance = Mathf.Clamp01((shown - 6.6f) / 0.8f) * (1f - Mathf.Clamp01((shown - 10.5f) / 1.2f));
            // forward swings the gaze out of the cabin from 39 s over Fade seconds, while the
            // doors open.
            float forward = Mathf.Clamp01((shown - 39f) / Fade);
            Vector3 eye = Vector3.Lerp(Vector3.Lerp(insideEye, insideLook, glance * 0.85f), new Vector3(0, 1.45f, 4f), forward);
            // Shake grows with descent speed and vanishes at rest; the two Perlin samples use
            // different coordinates so x and y jitter independently.
            float shake = v * 0.0016f;
            Vector3 pos = new Vector3(-0.25f, 1.63f + Mathf.Sin(shown * 1.25f) * 0.007f,
                -0.55f + forward * 0.25f) + new Vector3(
                Mathf.PerlinNoise(shown * 9f, 1f) - 0.5f, Mathf.PerlinNoise(2f, shown * 9f) - 0.5f, 0f) * shake;
            set.View.transform.localPosition = pos;
            set.View.transform.localRotation = Quaternion.LookRotation(eye - pos, Vector3.up);
            // Lights flicker only where slow Perlin noise exceeds 0.82, then dip to between 35%
            // and 100% with fast noise; otherwise they stay at full brightness.
            float flicker = Mathf.PerlinNoise(shown * 3.3f, 7f) > 0.82f
                ? 0.35f + 0.65f * Mathf.PerlinNoise(shown * 40f, 3f) : 1f;
            if (set.CabinLamp != null) { set.CabinLamp.intensity = 5f * flicker; }
            // One property block serves both the tube and the bar, cleared before each use so one
            // colour does not carry into the other renderer.
            if (block == null) { block = new MaterialPropertyBlock(); }
            if (set.Tube != null) { block.Clear(); block.SetColor("_BaseColor", Color.white * (1.6f * flicker)); set.Tube.SetPropertyBlock(block); }
            // The bar pulses only while a line flagged egide is actually playing.
            bool egideSpeaking = voice != null && voice.isPlaying && line >= 0 && Lines[line].egide;
            if (set.EgideBar != null)
            {
                block.Clear(); block.SetColor("_BaseColor",
                    new Color(0.24f, 0.48f, 1f) * (egideSpeaking ? 2.6f + Mathf.Sin(shown * 14f) * 0.4f : 0.9f));
                set.EgideBar.SetPropertyBlock(block);
            }
            // The gate folds to 16% width from 39.5 s over 1.8 s; the doors start 0.3 s later,
            // each sliding 1.2 outward over 2 s.
            float glide = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((shown - 39.5f) / 1.8f));
            if (set.Gate != null) { set.Gate.localScale = new Vector3(Mathf.Lerp(1f, 0.16f, glide), 1f, 1f); }
            float part = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((shown - 39.8f) / 2f));
            if (set.DoorLeft != null) { set.DoorLeft.localPosition = new Vector3(-0.6f - part * 1.2f, set.DoorLeft.localPosition.y, set.DoorLeft.localPosition.z); }
            if (set.DoorRight != null) { set.DoorRight.localPosition = new Vector3(0.6f + part * 1.2f, set.DoorRight.localPosition.y, set.DoorRight.localPosition.z); }
            if (set.Glow != null)
            {
                // Glow rises with the doors up to 7, then from 42 s is multiplied by up to 1 +
                // Fade = 2.5.
                set.Glow.intensity = Mathf.Lerp(0f, 7f, part) * (1f + Mathf.Clamp01((shown - 42f) / 1.2f) * Fade);
            }
        }

        // segments allumés (a–g) pour chaque chiffre du panneau d'étage
        public static readonly string[] Digits = { "abcdef", "bc", "abged", "abgcd", "fgbc", "afgcd", "afgedc", "abc", "abcdefg", "abcdfg" };

        /// <summary>
        /// level must index Digits (0–9); each renderer in set.Digit is enabled when its letter
        /// appears, e.g. level 7 lights a, b and c only.
        /// </summary>
        public static void ShowLevel(IntroSet set, int level)
        {
            if (set == null || set.Digit == null) { return; }
            for (int i = 0; i < set.Digit.Length; i++)
            {
                if (set.Digit[i] != null) { set.Digit[i].enabled = Digits[level].IndexOf((char)('a' + i)) >= 0; }
            }
        }

        void Sound(float t)
        {
            // From Cut on, the scene is treated as muted.
            bool muted = t >= Cut;
            // Speed is divided by 1.4 and clamped to 0–1; it raises motor volume and pitch while
            // the cabin moves.
            float v = t > Move && t < Arrive ? Mathf.Clamp01((CabinHeight(t - 0.05f) - CabinHeight(t)) / 0.05f / 1.4f) : 0f;
            // The motor fades in over the first 3 s; at rest it sits at 0.18 volume and 0.85
            // pitch.
            motor.volume = muted ? 0f : Mathf.Clamp01(t / 3f) * (0.18f + 0.5f * v);
            motor.pitch = 0.85f + 0.25f * v;
            if (!motor.isPlaying && !muted) { motor.Play(); }
            for (int i = 0; i < Lines.Length; i++)
            {
                var (key, egide, at) = Lines[i];
                // The last line is timed back from the cut through LastLineAt: 43.2 − 3.12 = 40.08
                // s.
                float speak = i == Lines.Length - 1 ? LastLineAt() : at;
                // A line waits for its time, its loaded clip, and not having been spoken; a clip
                // still loading is retried next frame and then starts part-way in.
                if (muted || t < speak || spoken.Contains(key) || !clips.TryGetValue(key, out var clip) || clip == null) continue;
                // into is how late the line is; the key is marked spoken before the lateness test,
                // so a line dropped for lateness never retries.
                float into = t - speak; spoken.Add(key);
                if (into > clip.length - 0.2f) continue; // une voix qui arrive trop tard ne s'inflige pas
                voice.Stop();
                voice.clip = clip;
                // Playback starts at the offset the line would have reached had it begun on time,
                // clamped inside the clip.
                voice.time = Mathf.Clamp(into, 0f, clip.length - 0.05f);
                voice.pitch = 1f; voice.Play();
                line = i;
                // Radio lines get a click and a looping crackle bed; an egide line silences the
                // bed.
                if (!egide)
                {
                    fx.PlayOneShot(clickClip, 0.5f);
                    bed.clip = crackleClip; bed.loop = true; bed.volume = 0.22f; bed.Play();
                }
                else bed.Stop();
            }
            // la voix radio finie, la friture s'arrête
            if (line >= 0 && !Lines[line].egide && voice != null && !voice.isPlaying && bed.isPlaying)
            {
                bed.Stop(); fx.PlayOneShot(clickClip, 0.4f);
            }
            // The bell at arrival and the rattle at 39.5 s fire once each and never after the cut,
            // so a skip past them leaves them silent.
            if (!bell && t >= Arrive && !muted) { bell = true; fx.PlayOneShot(bellClip, 0.55f); }
            if (!rattle && t >= 39.5f && !muted) { rattle = true; fx.PlayOneShot(rattleClip, 0.6f); }
            float glow = Mathf.Clamp01((t - 39.8f) / 2.5f);
            // The chamber hum fades in with the doors from 39.8 s, reaching 0.35 at 42.3 s.
            if (!muted && glow > 0f) { if (!hum.isPlaying) hum.Play(); hum.volume = glow * 0.35f; }
            // For 0.35 s after the cut the whine fires once, the hum jumps to 0.55, and the voice
            // is held on a Grain-long loop 3.05 s into its clip.
            if (muted && t < Cut + 0.35f)
            {
                if (!whined) { whined = true; fx.PlayOneShot(whineClip, 0.7f); hum.volume = 0.55f; }
                if (voice.isPlaying && voice.clip != null)
                {
                    // la voix se défait : elle tourne sur un grain de plus en plus aigu
                    float frozen = Mathf.Clamp(3.05f, 0f, voice.clip.length - Grain);
                    if (voice.time > frozen + Grain || voice.time < frozen) { voice.time = frozen; }
                    // Pitch climbs 1.4 per second: 1.0 at the cut, about 1.49 by the end of the
                    // 0.35 s window.
                    voice.pitch = 1f + (t - Cut) * 1.4f;
                }
            }
            else if (muted && !later)
            {
                // Until the drone phase, every continuous source is stopped each frame; fx is not
                // stopped, so one-shots already playing finish.
                foreach (var source in new[] { motor, voice, bed, hum }) { if (source.isPlaying) source.Stop(); }
            }
            // From 44.2 s the bed carries the drone, rising 0.30 per second to 0.45 (1.5 s), with
            // drips at random 0.45–1.1 s intervals.
            if (t >= 44.2f)
            {
                if (!later)
                {
                    later = true;
                    bed.clip = droneClip; bed.loop = true; bed.volume = 0f; bed.pitch = 1f; bed.Play();
                    nextDrip = t + 0.4f;
                }
                bed.volume = Mathf.Min(0.45f, bed.volume + Time.unscaledDeltaTime * 0.30f);
                if (t >= nextDrip) { fx.PlayOneShot(dripClip, UnityEngine.Random.Range(0.25f, 0.5f)); nextDrip = t + UnityEngine.Random.Range(0.45f, 1.1f); }
            }
        }

        float LastLineAt() => Cut - LastInto;

        IEnumerator Load(string key)
        {
            // Keys already loaded or already marked missing are not fetched again; a missing file
            // is stored as null at once.
            if (clips.ContainsKey(key)) { yield break; }
            string path = VoiceFile(key);
            if (!File.Exists(path)) { clips[key] = null; yield break; }
            // The path becomes a file URI with forward slashes; the request is disposed when the
            // coroutine ends.
            using var request = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace('\\', '/'), AudioType.OGGVORBIS);
            yield return request.SendWebRequest();
            // A failed request also stores null, so Sound treats it like a missing file.
            clips[key] = request.result == UnityWebRequest.Result.Success
                ? DownloadHandlerAudioClip.GetContent(request) : null;
        }

        void MakeSounds()
        {
            // motor doubles as the built-once flag: sources and clips are made on the first Begin
            // and reused by later runs.
            if (motor != null) { return; }
            AudioSource Make(Channel channel, bool loop)
            {
                // Each source is 2D, does not play on awake, and is handed to ChannelVolume.Attach
                // with its channel.
                var source = gameObject.AddComponent<AudioSource>();
                source.spatialBlend = 0f;
                source.loop = loop;
                source.playOnAwake = false;
                ChannelVolume.Attach(source, channel);
                return source;
            }
            motor = Make(Channel.Ambience, true); fx = Make(Channel.Effects, false);
            voice = Make(Channel.Voices, false); bed = Make(Channel.Ambience, true); hum = Make(Channel.Ambience, true);
            // The fixed seed makes the generated noise the same on every run as long as the clips
            // are generated in this order; lp is shared by the motor and drone generators, so the
            // drone starts from the motor's filter state.
            var rng = new System.Random(7);
            float lp = 0f;
            float Noise() => (float)rng.NextDouble() * 2f - 1f;
            motorClip = Clip("Monte-charge", 4f, 44100, i =>
            {
                float t = i / 44100f;
                // One-pole low-passed noise with coefficient 0.02 forms the motor rumble.
                lp += (Noise() - lp) * 0.02f;
                // A 120-sample decaying click every 14700 samples, i.e. every third of a second at
                // 44100 Hz.
                float click = i % 14700 < 120 ? Noise() * 0.25f * Mathf.Exp(-(i % 14700) / 30f) : 0f;
                return (0.32f * Mathf.Sin(2 * Mathf.PI * 50 * t) + 0.16f * Mathf.Sin(2 * Mathf.PI * 100 * t)
                    + 0.5f * lp) * (0.85f + 0.15f * Mathf.Sin(Mathf.PI * t)) + click;
            });
            bellClip = Clip("Arrivée", 1.4f, 44100, i =>
            {
                float t = i / 44100f;
                // Two partials at 1046 and 1568 Hz decay as exp(−3.2 t), down to about 1% by the
                // clip's 1.4 s end.
                return (Mathf.Sin(2 * Mathf.PI * 1046f * t) + 0.6f * Mathf.Sin(2 * Mathf.PI * 1568f * t)) * 0.45f * Mathf.Exp(-3.2f * t);
            });
            clickClip = Clip("Radio", 0.08f, 44100, i => Noise() * Mathf.Exp(-i / 500f) * 0.8f);
            float lp2 = 0f;
            crackleClip = Clip("Friture", 2f, 44100, i =>
            {
                lp2 += (Noise() - lp2) * 0.3f;
                // Low-passed noise plus rare pops on about 0.06% of samples.
                return lp2 * 0.5f + (rng.NextDouble() < 0.0006 ? Noise() * 0.9f : 0f);
            });
            rattleClip = Clip("Grille", 1.8f, 44100, i =>
            {
                float t = i / 44100f; float v = 0;
                for (int k = 0; k < 9; k++)
                {
                    // Nine decaying pings, roughly 0.17 s apart from 0.08 s and rising in pitch,
                    // make the rattle.
                    float bounce = 0.08f + k * 0.17f + (k % 3) * 0.03f;
                    if (t > bounce) { v += Mathf.Sin(2 * Mathf.PI * (420 + k * 57) * (t - bounce)) * Mathf.Exp(-(t - bounce) * 28f); }
                }
                return v * 0.35f + Noise() * 0.05f * Mathf.Exp(-t * 2f);
            });
            humClip = Clip("Chambre", 2f, 44100, i =>
            {
                float t = i / 44100f;
                return (0.4f * Mathf.Sin(2 * Mathf.PI * 60 * t) + 0.25f * Mathf.Sin(2 * Mathf.PI * 180 * t))
                    * (0.8f + 0.2f * Mathf.Sin(2 * Mathf.PI * 7f * t));
            });
            whineClip = Clip("Déchirement", 0.5f, 44100, i =>
            {
                // Frequency sweeps from 1800 to 9000 Hz across the 0.5 s clip, with a 0.3 s
                // fade-in.
                float t = i / 44100f; float sweep = Mathf.Lerp(1800f, 9000f, t / 0.5f);
                return (Mathf.Sin(2 * Mathf.PI * sweep * t) * 0.5f + Noise() * 0.4f) * Mathf.Clamp01(t / 0.3f);
            });
            droneClip = Clip("Grondement", 4f, 44100, i =>
            {
                float t = i / 44100f;
                // Much slower filtering (0.004) with gain 2 puts a deep rumble under the 41 and 82
                // Hz tones.
                lp += (Noise() - lp) * 0.004f;
                return 0.35f * Mathf.Sin(2 * Mathf.PI * 41f * t) + 0.15f * Mathf.Sin(2 * Mathf.PI * 82f * t) + 2f * lp;
            });
            dripClip = Clip("Goutte", 0.25f, 44100, i =>
            {
                float t = i / 44100f;
                // A downward chirp from 1900 Hz that decays quickly.
                return Mathf.Sin(2 * Mathf.PI * (1900f - 2600f * t) * t) * Mathf.Exp(-t * 26f) * 0.7f;
            });
        }

        static AudioClip Clip(string name, float seconds, int rate, Func<int, float> sample)
        {
            // Sample count rounds up, e.g. 2 s at 44100 Hz gives 88200; each sample is clamped to
            // [-1, 1] before a mono, non-streamed clip is filled.
            int count = Mathf.CeilToInt(seconds * rate);
            var data = new float[count];
            for (int i = 0; i < count; i++) { data[i] = Mathf.Clamp(sample(i), -1, 1); }
            var clip = AudioClip.Create(name, count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        GUIStyle card, small, sub, label;

        void OnGUI()
        {
            var flow = ChapterFlow.Instance;
            // Draws while running, or after End while the Wake fade lasts.
            if (!running) { if (!woke || Time.unscaledTime >= wakeUntil) { return; } }
            HudSkin.Use();
            // The GUI is laid out on a virtual screen 800 units tall, with the scale clamped to
            // 0.7–1.8; w and h are the screen size in those units.
            float zoom = Mathf.Clamp(Screen.height / 800f, 0.7f, 1.8f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(zoom, zoom, 1));
            float w = Screen.width / zoom, h = Screen.height / zoom;
            if (card == null)
            {
                card = new GUIStyle(GUI.skin.label) { fontSize = 26, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                small = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleCenter, wordWrap = true };
                sub = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
                label = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.UpperLeft, wordWrap = true, richText = true };
            }
            if (!running)
            {
                // The post-end black fades over Wake seconds on a squared curve, e.g. halfway
                // through the alpha is 0.25.
                float fade = Mathf.Clamp01((wakeUntil - Time.unscaledTime) / Wake);
                Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, fade * fade));
                return;
            }
            double now = NetworkManager.Singleton != null ? NetworkManager.Singleton.ServerTime.Time : 0;
            float t = Position(flow, now);

            // Black until Move, then a fade over Fade to reveal the cabin; fully black again from
            // Cut, and throughout when there is no set.
            float a = t < Move ? 1f : Mathf.Clamp01(1f - (t - Move) / Fade);
            if (t >= Cut) { a = 1f; }
            if (set == null) { a = 1f; }
            Fill(new Rect(0, 0, w, h), new Color(0, 0, 0, a));
            // A 0.12 s white flash at Cut + 0.35, the end of the whine window, unless reduced
            // flashes is set.
            if (t >= Cut + 0.35f && t < Cut + 0.47f && !GameSettings.ReduceFlashes)
            {
                Fill(new Rect(0, 0, w, h), new Color(1, 1, 1, 0.92f));
            }
            var chapterNet = ChapterNet.Instance;
            // Texts are localized through ChapterNet when present; otherwise the key itself is
            // shown.
            string T(string key) => chapterNet != null ? chapterNet.Text(key) : key;

            // The place and date cards type in from 0.8 s and 2.0 s and fade out by 5.2 s.
            float alpha = Window(t, 0.8f, 5.2f, 0.7f);
            if (alpha > 0f)
            {
                card.fontSize = 24;
                Text(new Rect(w / 2 - 420, h / 2 - 46, 840, 40), Type(T("intro.lieu"), t - 0.8f), card, alpha);
            }
            alpha = Window(t, 2.0f, 5.2f, 0.7f);
            if (alpha > 0f)
            {
                small.fontSize = 17;
                Text(new Rect(w / 2 - 420, h / 2 + 4, 840, 30), Type(T("intro.date"), t - 2.0f), small, alpha * 0.85f);
            }
            alpha = Window(t, 8.4f, 17.5f, 1.0f);
            if (alpha > 0f)
            {
                // The local slot is the client id modulo 4, or 0 with no local player.
                int slot = Slot();
                string name = string.Format("<b>T-{0} {1}</b>\n{2}", slot + 1,
                    Crew.Short(slot).ToUpperInvariant(), T("intro.poste." + slot));
                var team = new List<string>();
                // Team list: each spawned NetworkPlayer by slot name, sorted ordinally.
                foreach (var player in FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None))
                {
                    if (!player.IsSpawned) continue;
                    team.Add(Crew.Short((int)(player.OwnerClientId % 4)));
                }
                team.Sort(StringComparer.Ordinal);
                var card = new Rect(46, 64, 380, 110);
                Fill(new Rect(card.x - 14, card.y - 10, card.width + 10, card.height + 6), new Color(0, 0, 0, 0.45f * alpha));
                Fill(new Rect(card.x - 14, card.y - 10, 3, card.height + 6), new Color(0.85f, 0.62f, 0.2f, alpha));
                label.fontSize = 17;
                Text(new Rect(card.x, card.y, card.width, 50), name, label, alpha);
                label.fontSize = 13;
                Text(new Rect(card.x, card.y + 56, card.width, 44), T("intro.equipe") + " : " + string.Join(" · ", team), label, alpha * 0.8f);
            }
            // Subtitles show only while a line is actually playing before the cut, sized by the
            // subtitle scale setting.
            if (t < Cut && line >= 0 && voice != null && voice.isPlaying)
            {
                float caption = GameSettings.SubtitleScale;
                sub.fontSize = Mathf.RoundToInt(18 * caption);
                var band = new Rect(w / 2 - 360 * caption, h - 118 - 52 * caption, 720 * caption, 62 * caption);
                Fill(band, new Color(0, 0, 0, 0.55f));
                string who = Lines[line].egide ? "<color=#3D7BFF><b>ÉGIDE</b></color>" : "<color=#D9B36A><b>MORVAN</b></color> <color=#9AA3AA>(radio)</color>";
                GUI.color = Color.white;
                sub.normal.textColor = Color.white;
                GUI.Label(band, who + " — " + T(Lines[line].key), sub);
            }

            if (t >= LaterAt)
            {
                card.fontSize = 30;
                // The later-on card types at 16 characters per second and fades in over 0.4 s.
                Text(new Rect(w / 2 - 400, h / 2 - 30, 800, 60), Type(T("intro.plus_tard"), t - LaterAt, 16), card, Mathf.Clamp01((t - LaterAt) / 0.4f));
            }
            // The hint brightens, and a bar grows leftward from the right edge, as hold approaches
            // one second.
            if (t > 2.0f && t < Cut)
            {
                small.fontSize = 13; small.alignment = TextAnchor.LowerRight;
                string hint = string.Format(Loc.L("Maintenir {0} : passer"), Loc.L("Espace"));
                Text(new Rect(w - 360, h - 44, 330, 24), hint, small, 0.55f + 0.45f * hold);
                if (hold > 0)
                {
                    Fill(new Rect(w - 360 + 330 * (1 - hold), h - 20, 330 * hold, 2), new Color(1, 1, 1, 0.7f));
                }
                small.alignment = TextAnchor.MiddleCenter;
            }
            else if (localSkipAt >= 0 && t >= 46.3f)
            {
                // A client that skipped alone shows a waiting notice once t passes 46.3.
                small.fontSize = 13;
                Text(new Rect(w / 2 - 300, h / 2 + 40, 600, 24), Loc.L("En attente de l'équipe…"), small, 0.6f);
            }
        }

        int Slot()
        {
            var me = SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;
            return me == null ? 0 : (int)(me.OwnerClientId % 4);
        }

        /// <summary>
        /// Trapezoid: ramps up over fade starting at from and down over fade ending at to; e.g.
        /// Window(1.15, 0.8, 5.2, 0.7) = 0.5.
        /// </summary>
        static float Window(float t, float from, float to, float fade) =>
            Mathf.Clamp01((t - from) / fade) * Mathf.Clamp01((to - t) / fade);

        /// <summary>
        /// Typewriter reveal of floor(elapsed × perSecond) characters, e.g. 0.5 s at 38 per second
        /// shows 19.
        /// </summary>
        static string Type(string text, float elapsed, float perSecond = 38f)
        {
            if (elapsed <= 0f) return "";
            return text.Substring(0, Mathf.Clamp(Mathf.FloorToInt(elapsed * perSecond), 0, text.Length));
        }

        static void Fill(Rect r, Color c)
        {
            // Zero-alpha fills draw nothing; GUI.color is restored afterwards.
            if (c.a <= 0f) return;
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = prev;
        }

        static void Text(Rect r, string s, GUIStyle style, float alpha)
        {
            // The fade comes from GUI.color alpha, while the style's text colour is reset to the
            // same off-white on each call.
            var prev = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
            style.normal.textColor = new Color(0.92f, 0.93f, 0.9f);
            GUI.Label(r, s, style); GUI.color = prev;
        }
    }
}
