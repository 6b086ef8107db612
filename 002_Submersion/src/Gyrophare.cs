using UnityEngine;

namespace Submersion
{
    /// Gyrophare : une tourelle rotative dont le faisceau clignote sans répit.
    public sealed class Gyrophare : MonoBehaviour
    {
        public float Phase;              // tourelles déphasées : la lumière ne s'annule pas
        public float TurnsPerSecond = 0.9f;

        Light beam;
        Renderer dome;
        MaterialPropertyBlock block;

        void Start()
        {
            beam = GetComponentInChildren<Light>();
            dome = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
        }

        void Update()
        {
            // t counts turns. At 0.9 turns per second, one revolution takes about 1.11 s.
            float t = (Time.time + Phase) * TurnsPerSecond;
            // Le faisceau tourne sur son axe et son intensité respire — un clignotement
            // d'urgence, pas une fréquence stroboscopique : les réglages réduisent l'amplitude.
            if (beam != null) beam.transform.localRotation = Quaternion.Euler(10, t * 360f, 0);
            if (dome != null)
            {
                // The pulse runs from 0.35 to 1, peaking twice per turn because of the absolute
                // sine. Reduced flashes fix it at 0.7.
                float pulse = GameSettings.ReduceFlashes ? 0.7f : 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 2f));
                block.SetColor(Emission, new Color(0.15f, 0.35f, 1f) * (6f * pulse));
                dome.SetPropertyBlock(block);
            }
        }

        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    }
}
