/*
 * Sets the emission colour of a relay's renderers each frame from a pulse value, brightened while
 * that AI is speaking.
 */
using UnityEngine;
namespace Submersion
{
    /// Breathing colour for a physical AI relay.
    public sealed class AiBeacon : MonoBehaviour
    {
        static readonly int Emission =
            Shader.PropertyToID("_EmissionColor");
        public bool Egide;
        public Renderer[] Parts = new Renderer[0];
        public Color Colour = Color.white;
        /// <summary>
        /// One shared property block sets emission on each part without creating a material per
        /// renderer.
        /// </summary>
        MaterialPropertyBlock block;

        void Update()
        {
            if (block == null)
                block = new MaterialPropertyBlock();

            // Egide stays steady at 1. Otherwise, reduced flashes give a steady 0.8; without that
            // setting, the sine swings between 0.1 and 1.0.
            float pulse = Egide ? 1f :
                GameSettings.ReduceFlashes ? .8f :
                .55f + .45f * Mathf.Sin(Time.time * 1.4f);

            // Speaking multiplies the pulse by 1.8, so a full pulse gives 2.2 × 1.8 ≈ 3.96 times
            // the colour.
            if (ChapterVoice.Speaking(Egide))
                pulse *= 1.8f;

            block.SetColor(Emission, Colour * (2.2f * pulse));
            foreach (Renderer part in Parts)
                if (part != null)
                    part.SetPropertyBlock(block);
        }
    }
}
