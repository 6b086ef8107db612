/*
 * Draws either a vertical column of particles between a bottom and a top height around a vertical
 * axis, or a flat water sheet with ripples. Show is the entry point. It rebuilds the child objects
 * only when the kind changes; otherwise each call just moves and resizes them. Build takes a look
 * per kind from Look and Rate, and Particles creates and configures each child system. Clear
 * destroys every child of this transform and forgets the references, so everything built lives
 * under this object.
 */
using Unity.Netcode;
using UnityEngine;

namespace Submersion
{
    /// Front d'extinction affleurant : la hauteur vient de getCellFrontHeightAt,
    /// le volume ne sert ici qu'à choisir la couleur et l'agitation.
    public sealed class FrontView : MonoBehaviour
    {
        [Tooltip("Apports d'origine diverse : fumée, eau, mousse, vapeur.")]
        public Material Mote;
        [Tooltip("Émission vive : braises, poussières de contamination, cristaux.")]
        public Material Spark;

        /// <summary>
        /// Side of the square footprint shared by the water quad and every particle box; only the
        /// height of each box differs.
        /// </summary>
        public const float Width = 3.4f;

        /// <summary>
        /// Kind currently built; null means nothing is built, which lets Show skip Clear when the
        /// front is already empty.
        /// </summary>
        string kind;

        ParticleSystem body;          // colonne verticale : ce qui remplit l'espace
        ParticleSystem head;          // rideau montant à la surface
        ParticleSystem sparks;        // braises ou points lumineux
        Transform water;              // miroir d'eau à la surface

        public void Show(string frontKind, Vector3 axis, float bottom, float top)
        {
            // A negative top or a null kind hides the front, and Clear runs only if something was
            // built.
            if (top < 0f || frontKind == null) { if (kind != null) Clear(); return; }
            if (frontKind != kind) Build(frontKind);

            // Column height, floored at 0.2 so a collapsed front still has a box to emit from; for
            // example bottom 1 and top 4 give r = 3.
            float r = Mathf.Max(0.2f, top - bottom);
            if (water != null) water.position = new Vector3(axis.x, top, axis.z);
            if (body != null)
            {
                // The box shape is centred on its position, so the centre goes halfway up: with
                // the example above y = 2.5 and the box spans 1 to 4.
                body.transform.position = new Vector3(axis.x, bottom + r * 0.5f, axis.z);
                var shape = body.shape; shape.scale = new Vector3(Width, r, Width);
                // Body is built with a zero rate, so its emission comes only from here and scales
                // with height: smoke at r = 3 emits 22 × 3 = 66 per second. The water kind has no
                // body and skips this block.
                var emission = body.emission; emission.rateOverTime = Rate(kind) * r;
            }
            if (head != null) head.transform.position = new Vector3(axis.x, top - 0.15f, axis.z);
            if (sparks != null) sparks.transform.position = new Vector3(axis.x, top - 0.4f, axis.z);
        }

        void Clear()
        {
            kind = null;
            // Destroy takes effect at the end of the frame, so the old children can still exist
            // while Build adds new ones; the references are nulled at once so nothing touches
            // them.
            foreach (Transform child in transform) Destroy(child.gameObject);
            body = head = sparks = null;
            water = null;
        }

        // ------------------------------------------------------------------ construction

        void Build(string k)
        {
            // Every rebuild starts from an empty transform, so switching kinds never stacks two
            // looks.
            Clear();
            kind = k;
            if (k == "water")
            {
                // Un plan animé : la nappe, fine, les rides dessus.
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The quad is only visual; removing its collider keeps it from blocking anything.
                Destroy(quad.GetComponent<Collider>());
                quad.name = "Nappe du puits";
                quad.transform.SetParent(transform, false);
                // Rotating 90° about X lays the quad flat as a horizontal sheet.
                quad.transform.rotation = Quaternion.Euler(90, 0, 0);
                quad.transform.localScale = new Vector3(Width, Width, 1);
                quad.GetComponent<Renderer>().material.color = new Color(0.12f, 0.32f, 0.38f, 0.8f);
                water = quad.transform;

                // Ripples use a fixed rate of 40 and no gravity. Water sets only head, so Show
                // moves the sheet and the ripples and leaves body and sparks alone.
                head = Particles("Remous", Mote, new Color(0.75f, 0.9f, 1f, 0.4f), 0.25f, 0.6f, 1.2f, 40f, 0.2f, 0f, 80);
                SetShape(head, new Vector3(Width, 0.05f, Width));
                return;
            }

            var (colour, size, life, speed, noise) = Look(k);

            // Body starts at rate 0 because Show sets it. A positive gravity modifier pulls frost
            // particles down, and the negative one lets the other kinds drift up.
            body = Particles("Front / corps", Mote, colour, size, life, speed,
                0, noise, k == "frost" ? 0.02f : -0.02f, 600);

            var brighter = colour;
            // Head is slightly more opaque, capped at 1: smoke's 0.55 becomes 0.715.
            brighter.a = Mathf.Min(1f, colour.a * 1.3f);
            // Head has its own fixed rate of three times the base, such as 66 per second for
            // smoke, whatever the front's height.
            head = Particles("Front / tête", Mote, brighter, size * 1.4f, life * 0.6f, speed * 0.6f,
                Rate(k) * 3f, noise * 1.5f, 0, 300);
            SetShape(head, new Vector3(Width, 0.3f, Width));

            // Only smoke, contamination and frost get a third system; gas and any other kind leave
            // sparks null.
            if (k == "smoke") sparks = Embers();
            if (k == "contamination" || k == "frost")
            {
                sparks = Particles(k == "frost" ? "Cristaux" : "Poussières",
                    Spark,
                    k == "frost" ? new Color(0.85f, 0.95f, 1f, 0.8f) : new Color(1f, 0.9f, 0.35f, 0.7f),
                    0.03f, 2.5f, 0.15f, 45f, 0.4f,
                    k == "frost" ? 0.05f : 0f, 120);
                SetShape(sparks, new Vector3(Width, 1.2f, Width));
            }
        }

        static (Color colour, float size, float life, float speed, float noise) Look(string k)
        {
            switch (k)
            {
                case "smoke":         return (new Color(0.08f, 0.08f, 0.09f, 0.55f), 1.1f, 3.5f, 0.45f, 0.6f);
                case "gas":           return (new Color(0.6f, 0.64f, 0.3f, 0.2f), 1.3f, 5f, 0.15f, 0.35f);
                case "contamination": return (new Color(0.75f, 0.72f, 0.3f, 0.13f), 1f, 4f, 0.2f, 0.5f);
                case "frost":         return (new Color(0.88f, 0.95f, 1f, 0.4f), 0.7f, 3f, 0.1f, 0.25f);
                // Any kind not listed above falls back to this opaque black look.
                default:              return (new Color(0f, 0f, 0f, 0.7f), 1.4f, 3f, 0.1f, 0.3f);   // black : encre opaque
            }
        }

        /// <summary>
        /// Base emission per unit of height for the body, and times three for the head; unknown
        /// kinds use 10.
        /// </summary>
        static float Rate(string k)
        {
            switch (k)
            {
                case "smoke": return 22f;
                case "gas": return 10f;
                case "contamination": return 9f;
                case "frost": return 12f;
                default: return 10f;
            }
        }

        /// <summary>
        /// Creates a child object with a looping box emitter whose footprint is Width, and returns
        /// it already playing; callers resize the box afterwards with SetShape.
        /// </summary>
        ParticleSystem Particles(string name, Material mat, Color colour, float size, float life,
                                 float speed, float rate, float noise, float gravity, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared so every module is set before the explicit
            // Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true; main.playOnAwake = true;
            // World space leaves emitted particles where they were born when Show moves the
            // emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = colour;
            // Each particle gets a random start value: size between 0.6 and 1.4 times size,
            // lifetime between 70 and 100 percent of life, and speed from 0 up to speed.
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.4f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, speed);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2f);
            main.gravityModifier = gravity;
            main.maxParticles = max;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;   // filled : on sees the volume, not the underside surface
            shape.scale = new Vector3(Width, 1f, Width);

            var noiseModule = ps.noise;
            // Turbulence runs only for a positive noise strength.
            noiseModule.enabled = noise > 0f;
            noiseModule.strength = noise; noiseModule.frequency = 0.3f; noiseModule.scrollSpeed = 0.2f;

            var rotation = ps.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first quarter of life, holds until 70 percent, then fades
            // out; the white keys leave the start colour's hue unchanged.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            var grows = ps.sizeOverLifetime;
            grows.enabled = true;
            // Particles grow from 0.7 to 1.3 times their start size over their life.
            grows.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.3f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.sortingFudge = 2f;   // past the porthole and the tube

            ps.Play();
            return ps;
        }

        static void SetShape(ParticleSystem ps, Vector3 scale)
        {
            var shape = ps.shape; shape.scale = scale;
        }

        /// <summary>
        /// Small orange sparks that rise under negative gravity. Their size curve replaces the
        /// default growth so they shrink to a fifth of their size before dying.
        /// </summary>
        ParticleSystem Embers()
        {
            var ps = Particles("Braises", Spark, new Color(1f, 0.55f, 0.15f, 1f), 0.04f, 1.6f, 0.8f, 25f, 0.8f, -0.15f, 80);
            SetShape(ps, new Vector3(Width, 0.6f, Width));
            var grows = ps.sizeOverLifetime;
            grows.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
            return ps;
        }
    }
}
