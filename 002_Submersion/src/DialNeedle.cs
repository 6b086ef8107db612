using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;
using UnityEngine;

namespace Submersion
{
    /// A gauge dial's needle, driven by the same expression the manifest uses:
    /// the expression reads shared device state, so every player watching the
    /// dial sees the pressure the whole crew's actions share.
    public sealed class DialNeedle : MonoBehaviour
    {
        public string Expression;
        public float Max = 40f;
        public float Sweep = 270f;
        public float Tremble = 0.5f;

        JToken parsed;
        float seed, shown = -1f;

        void Awake()
        {
            // Parsed once. A later change to Expression is not picked up.
            parsed = string.IsNullOrEmpty(Expression) ? null : JToken.Parse(Expression);
            seed = Random.value * 50f;
        }

        void Update()
        {
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || parsed == null) return;
            float target = Expr.Eval(parsed, net.Get);
            // Below zero means no reading yet, so the first value is shown at once instead of
            // swept up from zero.
            if (shown < 0f) shown = target;
            // The needle swings toward the true value rather than jumping to it.
            shown = Mathf.MoveTowards(shown, target, Time.deltaTime * 14f);
            // A live needle shivers; resting on the pin it stays still.
            float flair = shown > 0.5f
                ? (Mathf.PerlinNoise(Time.time * 2.6f, seed) - 0.5f) * 2f * Tremble : 0f;
            // The tremble is added at display only, so it never drifts the tracked value.
            Show(shown + flair);
        }

        public void Show(float tenths)
        {
            // With Max 40 and Sweep 270, 0 points to -135°, 20 to 0° and 40 to +135°. The clamp
            // keeps the tremble inside the stops.
            transform.localRotation = Quaternion.Euler(0f, 0f, (Mathf.Clamp(tenths, 0f, Max) / Max - 0.5f) * Sweep);
        }
    }
}
