using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Submersion
{
    /// <summary>
    /// The picture itself answers the player's state. A global volume of its own, above the scene's
    /// base volume, carries each level's grade and what changes underwater, while running out of air,
    /// behind a stun, when dosed, cold or down.
    /// </summary>
    public sealed class ScreenEffects : MonoBehaviour
    {
        /// <summary>A level's colour grade, added on top of the scene's own settings.</summary>
        public readonly struct Grade
        {
            public readonly float Temperature;
            public readonly float Tint;
            public readonly float Saturation;
            public readonly float Contrast;
            public readonly float Exposure;
            public readonly Color Shadows;
            public readonly Color Highlights;

            public Grade(float temperature, float tint, float saturation, float contrast, float exposure, Color shadows, Color highlights)
            {
                Temperature = temperature;
                Tint = tint;
                Saturation = saturation;
                Contrast = contrast;
                Exposure = exposure;
                Shadows = shadows;
                Highlights = highlights;
            }

            /// <summary>
            /// Mathf.Lerp and Color.Lerp clamp t, so t outside 0..1 yields a or b.
            /// </summary>
            public static Grade Lerp(Grade a, Grade b, float t) => new(
                Mathf.Lerp(a.Temperature, b.Temperature, t), Mathf.Lerp(a.Tint, b.Tint, t),
                Mathf.Lerp(a.Saturation, b.Saturation, t), Mathf.Lerp(a.Contrast, b.Contrast, t),
                Mathf.Lerp(a.Exposure, b.Exposure, t),
                Color.Lerp(a.Shadows, b.Shadows, t), Color.Lerp(a.Highlights, b.Highlights, t));

            public static readonly Grade Neutral = new(0, 0, 0, 0, 0, Color.grey, Color.grey);
        }

        static Color Grey(float r, float g, float b) => new(r, g, b);

        /// <summary>Each level's own colour grade; anything unknown stays neutral.</summary>
        public static Grade For(string floorId) => floorId switch
        {
            // The landing: cool and flat, the last neutral air.
            "N-7" => new Grade(-3f, 2f, -2f, 0f, 0f, Grey(0.47f, 0.50f, 0.52f), Grey(0.54f, 0.51f, 0.47f)),
            // The weighting room: it falls a little, and falls cold.
            "N-6" => new Grade(5f, 4f, -8f, -2f, 0.03f, Grey(0.48f, 0.49f, 0.50f), Grey(0.55f, 0.52f, 0.46f)),
            // The suit room: the only warm thing on the way down.
            "N-5" => new Grade(14f, 0f, 6f, 6f, 0.06f, Grey(0.47f, 0.48f, 0.50f), Grey(0.57f, 0.52f, 0.45f)),
            // Pressure: a ship's wrong, clean, industrial edge.
            "N-4" => new Grade(-14f, -2f, -12f, 0f, 0.09f, Grey(0.46f, 0.50f, 0.53f), Grey(0.50f, 0.52f, 0.53f)),
            // Welded: colder.
            "N-3" => new Grade(-8f, -3f, -10f, 4f, 0.12f, Grey(0.46f, 0.49f, 0.53f), Grey(0.51f, 0.51f, 0.52f)),
            // The mine lift: settled.
            "N-2" => new Grade(0f, 6f, -12f, -4f, 0.15f, Grey(0.48f, 0.51f, 0.49f), Grey(0.52f, 0.52f, 0.49f)),
            // Dosed: more contrast.
            "N-1" => new Grade(-6f, 0f, -4f, 8f, 0.18f, Grey(0.46f, 0.49f, 0.53f), Grey(0.53f, 0.51f, 0.49f)),
            // The way up: not warm, but no longer pure grey either.
            "Surface" => new Grade(-4f, 0f, -2f, 4f, 0.21f, Grey(0.46f, 0.49f, 0.53f), Grey(0.54f, 0.52f, 0.48f)),
            _ => Grade.Neutral,
        };

        public static ScreenEffects Instance { get; private set; }

        Volume volume;
        Volume baseVolume;
        VolumeProfile profile;
        WhiteBalance balance;
        ColorAdjustments colour;
        SplitToning toning;
        Vignette vignette;
        FilmGrain grain;
        ChromaticAberration fringe;
        DepthOfField focus;
        MotionBlur blur;
        LensDistortion lens;

        float baseVignette = 0.26f, baseGrain = 0.18f, baseFringe = 0.04f;
        // Fallbacks for when the scene has no base volume of its own.
        float baseSaturation = -4f, baseContrast = 20f;

        // The grade in force right now; it moves towards the level's over a few seconds instead of cutting.
        Grade current = Grade.Neutral;
        float wakeSeconds = 1f;

        float down, lowAir, dose, cold, shock;
        float under;
        float wet;
        float stunSeenUntil;

        // A blow, a shot or a local collapse: the client's own camera has to start moving before
        // the server has decided anything.
        float waking;

        bool previewOnly;
        public string FloorOverride;

        public void Wake(float seconds)
        {
            waking = 1f;
            // The floor of 0.1 s keeps the division in Step away from zero.
            wakeSeconds = Mathf.Max(0.1f, seconds);
        }

        /// <summary>A camera that is not mine never inherits the scene's first effects component by accident.</summary>
        public static bool Owns(Volume v) => v != null && v.GetComponentInParent<ScreenEffects>() != null;

        void Awake()
        {
            Init();
        }

        /// <summary>A preview is placed between shots and has to carry its own profile and volume.</summary>
        void Init()
        {
            // Makes Init safe to call twice, as Preview does after Awake has already run.
            if (profile != null) return;
            Instance = this;

            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "Post-traitement vivant";
            balance = Add<WhiteBalance>();
            colour = Add<ColorAdjustments>();
            toning = Add<SplitToning>();
            vignette = Add<Vignette>();
            grain = Add<FilmGrain>();
            fringe = Add<ChromaticAberration>();
            focus = Add<DepthOfField>();
            blur = Add<MotionBlur>();
            lens = Add<LensDistortion>();

            focus.mode.Override(DepthOfFieldMode.Off);
            blur.mode.Override(MotionBlurMode.CameraOnly);
            blur.quality.Override(MotionBlurQuality.Medium);
            blur.intensity.Override(0f);

            toning.balance.Override(-15f);

            var go = new GameObject("Post-traitement vivant");
            go.transform.SetParent(transform, false);

            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            // Priority 10 puts this volume over global volumes with a lower priority.
            volume.priority = 10f;
            volume.weight = 1f;
            volume.sharedProfile = profile;
        }

        public static ScreenEffects Preview(string floorId)
        {
            var go = new GameObject("Effets d'image (aperçu)");
            var live = Instance;
            var f = go.AddComponent<ScreenEffects>();
            // Awake made the preview the instance; the live effects keep that place.
            Instance = live;
            f.previewOnly = true;
            f.FloorOverride = floorId;
            f.Init();
            // A preview never updates, so one snapped step sets every value at once.
            f.Step(1f, snap: true);
            return f;
        }

        internal float DownAmount => down;

        internal string Describe() =>
            string.Format("à terre {0:0.00}, saturation {1:0}, vignette {2:0.00}, ", down, colour.saturation.value, vignette.intensity.value)
            + string.Format("flou {0}, exposition {1:0.00}, température {2:0}", focus.mode.value, colour.postExposure.value, balance.temperature.value);

        T Add<T>() where T : VolumeComponent
        {
            // Added with no parameters overridden. Each one becomes overridden only where Step
            // sets it.
            var c = profile.Add<T>(false);
            c.active = true;
            return c;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (profile != null)
            {
                // Destroy is not allowed outside play mode, so in the editor the profile is freed
                // immediately.
                if (Application.isPlaying) Destroy(profile);
                else DestroyImmediate(profile);
            }
        }

        void Update()
        {
            if (previewOnly) return;
            // Unscaled time keeps the effects moving while the game's time scale is 0.
            Step(Time.unscaledDeltaTime, snap: false);
        }

        void FindBase()
        {
            // Once a base volume is found it is kept. Until then the search runs again on every
            // step.
            if (baseVolume != null) return;
            foreach (var v in FindObjectsByType<Volume>())
            {
                // Only the first global volume with a profile, other than this one, is taken as
                // the base.
                if (v == volume || !v.isGlobal || v.sharedProfile == null) continue;
                baseVolume = v;
                var p = v.sharedProfile;
                if (p.TryGet(out Vignette vv)) baseVignette = vv.intensity.value;
                if (p.TryGet(out FilmGrain gg)) baseGrain = gg.intensity.value;
                if (p.TryGet(out ChromaticAberration ff)) baseFringe = ff.intensity.value;
                if (p.TryGet(out ColorAdjustments cc))
                {
                    baseSaturation = cc.saturation.value;
                    baseContrast = cc.contrast.value;
                }
                break;
            }
        }

        /// <summary>The scene's own exposure, read off its profile so it follows any retuning.</summary>
        float BaseExposure()
        {
            // In play mode this reads the volume's runtime profile and in the editor its shared
            // asset. With no base volume the exposure falls back to 0.30.
            var p = baseVolume != null ? (Application.isPlaying ? baseVolume.profile : baseVolume.sharedProfile) : null;
            return p != null && p.TryGet(out ColorAdjustments cc) ? cc.postExposure.value : 0.30f;
        }

        void Step(float dt, bool snap)
        {
            FindBase();

            var chapter = ChapterFlow.Instance;
            bool spawned = chapter != null && chapter.IsSpawned;

            var want = Grade.Neutral;
            // An explicit floor overrides whatever the session reports.
            if (FloorOverride != null) want = For(FloorOverride);
            else if (spawned)
            {
                // A floor value outside the content table clamps to its first or last entry and
                // never indexes past it.
                int floor = Mathf.Clamp(chapter.Floor.Value, 0, ChapterFlow.FloorContent.Length - 1);
                want = For(ChapterFlow.FloorContent[floor]);
                // Blending only happens when there is a next floor to blend towards.
                if (chapter.Phase.Value == ChapterFlow.Stage.Ascending && floor + 1 < ChapterFlow.FloorContent.Length && NetworkManager.Singleton != null)
                {
                    // Measured in server time from the shared ascent start, so every client blends
                    // alike. The blend spans 12 s and then holds at 1.
                    float along = Mathf.Clamp01((float)(NetworkManager.Singleton.ServerTime.Time - chapter.AscentStart.Value) / ChapterFlow.AscentSeconds);
                    want = Grade.Lerp(want, For(ChapterFlow.FloorContent[floor + 1]), Mathf.SmoothStep(0f, 1f, along));
                }
            }
            // Frame-rate independent easing: each step closes 1 - e^(-1.5·dt) of the gap, so about
            // 78% of a floor change lands in the first second whatever the frame rate. A snap
            // skips the easing.
            current = snap ? want : Grade.Lerp(current, want, 1f - Mathf.Exp(-dt * 1.5f));
            // The state effects ease faster than the grade. At 60 fps (dt ≈ 0.0167) each frame
            // moves about 6.4% of the way.
            float fade = snap ? 1f : 1f - Mathf.Exp(-dt * 4f);

            var mine = spawned && SessionController.Instance != null ? SessionController.Instance.LocalPlayer : null;
            var surv = mine != null ? mine.GetComponent<PlayerSurvival>() : null;
            // Without state effects or a spawned survival component, every state target below is
            // zero and the air reads as full.
            bool has = GameSettings.StateEffects && surv != null && surv.IsSpawned;

            // Air is taken as a fraction of 80. lowAir starts below 40% and reaches 1 at empty:
            // air 16 gives 0.2, so lowAir is 0.5.
            float airFrac = has ? (float)surv.Air.Value / SurvivalState.MaxAir : 1f;
            bool downed = has && surv.Downed.Value;

            // A collapse sets the same vignette a real drowning does.
            down = Mathf.Lerp(down, downed ? 1 : 0, fade);
            // While downed, lowAir drains away so the downed look is not stacked on top of it.
            lowAir = Mathf.Lerp(lowAir, has && !downed ? Mathf.Clamp01((0.4f - airFrac) / 0.4f) : 0f, fade);
            dose = Mathf.Lerp(dose, has ? (float)surv.Dose.Value / 100f : 0f, fade);
            cold = Mathf.Lerp(cold, has ? (float)surv.Cold.Value / 100f : 0f, fade);

            // A stun that lasts restarts the shock at most once per 1.5 s. Each shock then fades
            // from 1 to 0 over 1.2 s.
            if (has && mine.Stunned && stunSeenUntil <= Time.unscaledTime)
            {
                shock = 1f;
                stunSeenUntil = Time.unscaledTime + 1.5f;
            }
            shock = Mathf.MoveTowards(shock, 0f, dt / 1.2f);

            var cam = Camera.main;
            bool submerged = has && cam != null && WaterView.Submerged(cam.transform.position);
            under = Mathf.Lerp(under, submerged ? 1 : 0, snap ? 1f : 1f - Mathf.Exp(-dt * 8f));
            // wet holds at 1 underwater and drains over 2.2 s after surfacing. seaSick only
            // applies out of the water: 1.1 s after surfacing wet is 0.5, so seaSick is 0.25.
            wet = submerged ? 1f : Mathf.MoveTowards(wet, 0f, dt / 2.2f);
            float seaSick = submerged ? 0f : wet * wet;

            // Falls from 1 to 0 over wakeSeconds, eased with smoothstep. It only ever raises down,
            // which then eases back towards its own target.
            waking = Mathf.MoveTowards(waking, 0f, dt / wakeSeconds);
            float alarm = waking * waking * (3f - 2f * waking);
            down = Mathf.Max(down, alarm);

            // Squaring lowAir keeps it from driving the pulse until the air is nearly gone.
            float severity = Mathf.Max(down, lowAir * lowAir);
            // The cubed sine gives short peaks that beat faster as things get worse. Reduced
            // flashes holds the pulse at a steady 0.5.
            float pulse = GameSettings.ReduceFlashes ? 0.5f : Mathf.Pow(0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * Mathf.Lerp(5.5f, 8f, severity)), 3f);

            // The level's own picture, pushed further by the player's state and by the water.
            balance.temperature.Override(current.Temperature - cold * 30f - under * 20f);
            balance.tint.Override(current.Tint - under * 8f);
            colour.postExposure.Override(BaseExposure() + current.Exposure - down * .35f - lowAir * .15f - under * .20f);
            colour.saturation.Override(baseSaturation + current.Saturation - down * 65f - lowAir * 35f - cold * 25f - dose * 15f - under * 10f);
            colour.contrast.Override(baseContrast + current.Contrast + down * 8f - under * 12f);
            colour.colorFilter.Override(Color.Lerp(Color.white, new Color(0.62f, 0.86f, 0.90f), under));
            toning.shadows.Override(current.Shadows);
            toning.highlights.Override(current.Highlights);

            // Capped so that several states stacked together never close the picture off.
            vignette.intensity.Override(Mathf.Min(0.65f, baseVignette + down * (0.22f + 0.08f * pulse) + lowAir * (0.14f + 0.06f * pulse) + cold * 0.12f + under * 0.10f));
            vignette.smoothness.Override(Mathf.Lerp(0.45f, 0.8f, Mathf.Max(down, lowAir)));
            Color onFire = Color.Lerp(Color.black, new Color(0.32f, 0.03f, 0.02f), Mathf.Max(down, lowAir * .8f));
            // The cold blue fades out as the player goes down, so the red of a collapse stays on
            // top.
            vignette.color.Override(Color.Lerp(onFire, new Color(0.55f, 0.68f, 0.78f), cold * 0.6f * (1f - down)));

            float noise = GameSettings.FilmGrain ? 1f : 0f;
            grain.intensity.Override(noise * Mathf.Min(1f, baseGrain + dose * 0.6f + down * 0.15f));
            grain.response.Override(Mathf.Lerp(0.8f, 0.35f, dose));
            float aberr = GameSettings.ChromaticAberration ? 1f : 0f;
            fringe.intensity.Override(aberr * Mathf.Min(1f, baseFringe + shock * 0.7f + down * 0.2f + lowAir * 0.12f + under * 0.25f + seaSick * 0.3f));

            float sway = Mathf.Sin(Time.unscaledTime * 1.7f) * 0.06f;
            float pulseDistortion = Mathf.Sin(Time.unscaledTime * 30f) * (GameSettings.ReduceFlashes ? 0.3f : 1f);
            float sick = Mathf.Sin(Time.unscaledTime * 3.1f) * 0.05f * (GameSettings.ReduceFlashes ? .3f : 1f);
            lens.intensity.Override(-0.35f * shock * pulseDistortion + under * (-0.18f + sway) + seaSick * (0.12f + sick));
            lens.scale.Override(1f + under * 0.06f);

            float blur_ = Mathf.Max(Mathf.Max(down, under * .8f), seaSick * .55f);
            // Depth of field is switched fully off at negligible blur, not left running at a
            // near-zero radius.
            focus.mode.Override(blur_ > 0.02f ? DepthOfFieldMode.Gaussian : DepthOfFieldMode.Off);
            focus.gaussianStart.Override(Mathf.Lerp(12f, 0.4f, blur_));
            focus.gaussianEnd.Override(Mathf.Lerp(30f, 4f, blur_));
            focus.gaussianMaxRadius.Override(Mathf.Lerp(0.5f, 1.5f, blur_));

            // When the setting is off, motion blur is both deactivated and zeroed.
            blur.active = GameSettings.MotionBlur;
            blur.intensity.Override(GameSettings.MotionBlur ? 0.3f : 0f);
        }
    }
}
