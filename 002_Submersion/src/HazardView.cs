/*
 * Animates the scene objects of one hazard from integer values read through ChapterNet under
 * Device plus a property name, or 0 when no ChapterNet instance exists. Fire follows "burning",
 * while electric and gas follow "level". Any Kind other than fire or electric is drawn as gas fog.
 * Each enabled instance is listed in All, and Live and Label expose its state and a display name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Submersion
{
    /// Rend un danger dont la puce existe déjà : le feu, le gaz, l'électricité.
    public sealed class HazardView : MonoBehaviour
    {
        public string Device;
        public string Kind;              // "fire" | "electric" | "gas"
        public Transform[] Flames = new Transform[0];
        public ParticleSystem[] Particles = new ParticleSystem[0];
        public Light Glow;
        public Renderer Fog;
        public Color FogColour = new Color(0.45f, 0.55f, 0.42f, 0.35f);

        /// <summary>
        /// Holds enabled instances only: OnEnable adds and OnDisable removes.
        /// </summary>
        public static readonly List<HazardView> All = new List<HazardView>();

        Vector3[] baseScales;
        MaterialPropertyBlock block;
        /// <summary>
        /// Last fog level applied; -1 forces the first Update to apply even level 0.
        /// </summary>
        int shown = -1;

        int Value(string prop) => ChapterNet.Instance != null ? ChapterNet.Instance.Get(Device + "." + prop) : 0;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public bool Live => Kind == "fire" ? Value("burning") > 0 : Value("level") > 0;
        public string Label => Kind == "fire" ? "Feu" : Kind == "electric" ? "Tension" : "Gaz";

        void Awake()
        {
            baseScales = new Vector3[Flames.Length];
            // Null flames keep a placeholder scale so indices stay aligned with Flames.
            for (int i = 0; i < Flames.Length; i++) baseScales[i] = Flames[i] != null ? Flames[i].localScale : Vector3.one;
            block = new MaterialPropertyBlock();
        }

        void Update()
        {
            if (Kind == "fire")
            {
                bool burning = Value("burning") > 0;
                foreach (var f in Flames) if (f != null && f.gameObject.activeSelf != burning) f.gameObject.SetActive(burning);
                foreach (var ps in Particles)
                {
                    if (ps == null) continue;
                    // Stopping emission without clearing lets live particles finish fading.
                    if (burning && !ps.isEmitting) ps.Play(true);
                    else if (!burning && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
                if (Glow != null) Glow.enabled = burning;
                if (!burning) return;

                // Tremblement : la flamme respire, le foyer pulse sans se rallumer tout seul.
                float t = Time.time;
                for (int i = 0; i < Flames.Length; i++)
                {
                    if (Flames[i] == null) continue;
                    // Offsetting by index spreads the noise so flames don't pulse together. With n
                    // = 0.5 a flame is 1.0 times its base height and 0.95 times its width; heights
                    // range 0.6 to 1.4 and widths 0.8 to 1.1.
                    float n = Mathf.PerlinNoise(t * 3.1f + i * 7.3f, i * 1.7f);   // valeurs éparpillées, pas une vague
                    Vector3 b = baseScales[i];
                    Flames[i].localScale = new Vector3(b.x * (0.8f + 0.3f * n), b.y * (0.6f + 0.8f * n), b.z * (0.8f + 0.3f * n));
                }
                if (Glow != null)
                {
                    // Le scintillement n'est pas un stroboscope, et les réglages s'y tiennent.
                    Glow.intensity = GameSettings.ReduceFlashes ? 3f : 2.2f + 1.6f * Mathf.PerlinNoise(t * 4f, 3.3f);
                }
                return;
            }

            if (Kind == "electric")
            {
                bool leak = Value("level") > 0;
                float t = Time.time;
                for (int i = 0; i < Flames.Length; i++)
                {
                    if (Flames[i] == null) continue;
                    // Each arc shows only while its noise is above 0.55; reduced flashes keep
                    // every arc lit steadily.
                    bool on = leak && (GameSettings.ReduceFlashes || Mathf.PerlinNoise(t * 9f + i * 5.1f, i * 2.3f) > 0.55f);
                    if (Flames[i].gameObject.activeSelf != on) Flames[i].gameObject.SetActive(on);
                }
                // Le halo bat par à-coups, l'arc copie le rythme. Les réglages demandent de ne pas cligner.
                if (Glow != null)
                {
                    Glow.enabled = leak;
                    if (leak) Glow.intensity = GameSettings.ReduceFlashes ? 1.6f
                        : (Mathf.PerlinNoise(t * 14f, 1.7f) > 0.5f ? 2.8f : 0.6f);
                }
                return;
            }

            int level = Mathf.Clamp(Value("level"), 0, 3);
            // The fog is only touched when the level changes.
            if (Fog == null || level == shown) return;
            shown = level;
            Fog.enabled = level > 0;
            if (level == 0) return;
            // With the default colour, level 1 gives alpha 0.35 × 0.85 ≈ 0.30 and level 3 gives
            // 0.35 × 1.55 ≈ 0.54.
            Color c = FogColour; c.a = Mathf.Clamp01(FogColour.a * (0.5f + 0.35f * level));
            Fog.GetPropertyBlock(block);
            block.SetColor("_BaseColor", c);
            Fog.SetPropertyBlock(block);
        }
    }
}
