using Submersion.Model.Puzzles;
using UnityEngine;
using UnityEngine.Rendering;

namespace Submersion
{
    /// Esquisse de gel sur les parois. Chaque plaque a son seuil sur la
    /// progression de l'horloge : elles apparaissent à mesure que le salon
    /// se fige. Le rendu passe par _BaseColor (URP).
    public sealed class FrostView : MonoBehaviour
    {
        public string Floor = "N-4";
        [Tooltip("Un rectangle-épais par mur, chacun avec un seuil dans [0, 1].")]
        public Renderer[] Patches = new Renderer[0];
        public float[] Thresholds = new float[0];
        [Tooltip("Opacité maximale d'une plaque.")]
        public float MaxAlpha = 0.85f;

        MaterialPropertyBlock block;
        float next;
        float shown = -1f;
        string clockId;   // Id réel de l'horloge dans le JSON — jamais inventée

        /// Opacité d'une plaque au seuil donné. Garder : fonction pure, testable hors scène.
        public static float Alpha(float threshold, float clock, float max)
        {
            // The ramp starts 0.12 before the threshold and reaches max at it. With threshold 0.5,
            // a clock of 0.44 gives half of max, and 0.38 or less gives zero.
            if (threshold <= 0f) return max;   // le mur froid : d'abord là
            // Apparition sur 12 points de progression — une plaque ne *claque* pas.
            return max * Mathf.Clamp01((clock - threshold) / 0.12f + 1f);
        }

        void Awake() { block = new MaterialPropertyBlock(); }

        void Update()
        {
            // The clock is polled twice a second, not every frame.
            if (Time.time < next) return;
            next = Time.time + 0.5f;

            var net = ChapterNet.Instance;
            // Without clock data, the last shown value is kept. On the first pass this is 0.
            float progress = shown < 0f ? 0f : shown;   // avant les premières mesures : rien du tout
            if (net != null && net.FloorId == Floor && net.Runtime != null && net.Data != null)
            {
                // The id is looked up once and cached. The first floor_clock device wins.
                if (clockId == null)
                    foreach (DeviceData d in net.Data.Devices)
                        if (d.Type == "floor_clock") { clockId = d.Id; break; }
                // The percent reading from 0 to 100 is mapped to 0 to 1.
                if (clockId != null && net.Runtime.Engine.Has(clockId + ".percent"))
                    progress = net.Runtime.Engine.Get(clockId + ".percent") / 100f;
            }
            // Changes under half a point are ignored. The first pass always redraws because shown
            // starts at -1.
            if (Mathf.Abs(progress - shown) < 0.005f) return;
            shown = progress;

            for (int i = 0; i < Patches.Length; i++)
            {
                Renderer patch = Patches[i];
                if (patch == null) continue;
                // A patch without a threshold counts as 0 and is always fully shown.
                float threshold = i < Thresholds.Length ? Thresholds[i] : 0f;
                float alpha = Alpha(threshold, progress, MaxAlpha);
                if (patch.enabled != alpha > 0.01f) patch.enabled = alpha > 0.01f;
                if (alpha <= 0.01f) continue;
                patch.GetPropertyBlock(block);
                // Alpha is taken from the shared material's colour, so repeated updates never
                // compound. The property block avoids per-renderer material copies.
                Color colour = patch.sharedMaterial.GetColor("_BaseColor");
                colour.a = alpha;
                block.SetColor("_BaseColor", colour);
                patch.SetPropertyBlock(block);
            }
        }
    }
}
