/*
 * Makes the surface wake for the object this sits on. Each frame it derives a velocity from the
 * change in position and asks WaterView for water near that point. While the object is below that
 * water's surface, it adds two wave sources, one ahead and one behind, and runs a droplet spray.
 * Dropping in faster than 1.2 units per second arms a splash value that strengthens both effects
 * and fades out over 1.4 seconds. The particle system is built on first need from the water's
 * droplet material and destroyed along with this component.
 */
using UnityEngine;

namespace Submersion
{
    // Sillage et éclaboussures : la présence en surface.
    public sealed class WaterWake : MonoBehaviour
    {
        /// <summary>
        /// Stays null until Drops finds a droplet material on the water.
        /// </summary>
        private ParticleSystem drops;
        private Vector3 last;
        /// <summary>
        /// hasLast keeps the first frame from measuring against an unset position; inside holds the
        /// previous frame's state, so a splash fires only on the frame of entry.
        /// </summary>
        private bool hasLast, inside;
        private float splash;
        private float bob;

        private void Update()
        {
            // The 1 ms floor prevents a division by zero on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.001f);
            Vector3 p = transform.position;
            Vector3 v = hasLast ? (p - last) / dt : Vector3.zero;
            last = p;
            hasLast = true;

            WaterView water = WaterView.At(p, 0.25f);
            bool swimming = water != null && p.y < water.SurfaceWorldY;

            // Entering at v.y = -3 gives splash = clamp01(0.6 + 0.4) = 1; entering at -1.5 gives
            // 0.7.
            if (swimming && !inside && v.y < -1.2f)
            {
                splash = Mathf.Clamp01(-v.y / 5f + 0.4f);
            }
            inside = swimming;
            // Decay runs in or out of the water, so a splash of 1 reaches zero after 1.4 seconds.
            splash = Mathf.MoveTowards(splash, 0f, dt / 1.4f);

            if (!swimming)
            {
                // StopEmitting lets drops already in the air finish.
                if (drops != null && drops.isEmitting) drops.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                return;
            }

            Vector3 groundVelocity = new Vector3(v.x, 0f, v.z);
            float speed = Mathf.Min(groundVelocity.magnitude, 6f);
            // Below 0.05 the heading falls back to the object's forward, which avoids dividing by
            // a near-zero speed.
            Vector3 heading = speed > 0.05f ? groundVelocity / speed : transform.forward;

            float depth = water.SurfaceWorldY - p.y;
            // Ramps from 0 at the surface to 1 at depth 0.25, holds to 1.2, then falls to 0 at
            // 1.6; depth 1.4 gives 0.5.
            float shoulders = Mathf.Clamp01(depth / 0.25f) * Mathf.Clamp01((1.6f - depth) / 0.4f);
            float buoyancy = depth > 1.05f ? 1f : 0f;
            // Below 1.05 deep the 0.6 floor keeps a wake going; for example speed 1.75 at depth 2
            // gives 0.5 × 0.6 = 0.3.
            float amount = Mathf.Clamp01(speed / 3.5f) * Mathf.Max(shoulders, buoyancy * 0.6f);
            Vector3 surface = new Vector3(p.x, water.SurfaceWorldY, p.z);

            // bob moves at one unit per second toward 0.12 when nearly still and toward zero when
            // moving.
            bob = Mathf.MoveTowards(bob, speed < 0.1f ? 0.12f : 0f, dt);

            water.AddSource(
                surface + heading * (0.25f + speed * 0.08f),
                0.55f + speed * 0.22f,
                amount * 0.55f + bob + splash,
                heading,
                Mathf.Clamp01(amount * 1.2f + splash));
            // The trailing source is skipped for very weak wakes.
            if (amount > 0.05f)
            {
                water.AddSource(surface - heading * (0.9f + speed * 0.15f), 0.9f + speed * 0.3f, amount * 0.3f, -heading, amount * 0.6f);
            }

            Drops(water, surface, heading, amount);
        }

        private void Drops(WaterView water, Vector3 surface, Vector3 heading, float push)
        {
            if (drops == null)
            {
                Material drop = water.Droplet;
                if (drop == null) return;
                drops = Make(drop);
            }

            drops.transform.position = surface + heading * 0.3f + Vector3.up * 0.02f;
            drops.transform.rotation = Quaternion.LookRotation(Vector3.up * 0.8f + heading * 0.6f, heading);

            ParticleSystem.EmissionModule emission = drops.emission;
            // Rate grows with the square of push: 0.5 gives 17.5 drops per second, 1 gives 70.
            emission.rateOverTime = 70f * push * push;
            // A strong splash emits one burst (45 drops at 1), then drops to 0.49, just under the
            // threshold, so the burst happens once per entry.
            if (splash > 0.5f)
            {
                drops.Emit(Mathf.RoundToInt(45f * splash));
                splash = 0.49f;
            }

            // Keeps the collision plane at the water height, so drops end when they meet the
            // surface.
            Transform plane = drops.collision.GetPlane(0);
            if (plane != null) plane.position = new Vector3(surface.x, water.SurfaceWorldY, surface.z);

            if (!drops.isEmitting) drops.Play();
        }

        private ParticleSystem Make(Material droplet)
        {
            GameObject o = new GameObject("Gouttes (sillage)");
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            // Cleared before the modules are set; the rate starts at zero until Drops sets it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.15f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.9f, 0.96f, 0.98f, 0.9f), new Color(0.75f, 0.86f, 0.9f, 0.6f));
            main.gravityModifier = 1.2f;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 40f;
            shape.radius = 0.25f;

            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = g;

            Transform plane = new GameObject("Surface (collision des gouttes)").transform;
            plane.SetParent(o.transform, false);
            ParticleSystem.CollisionModule col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.Planes;
            col.SetPlane(0, plane);
            // Full lifetime loss ends each drop on contact instead of bouncing.
            col.lifetimeLoss = 1f;
            col.bounce = 0f;
            col.dampen = 1f;
            col.radiusScale = 0.2f;

            ParticleSystemRenderer rend = o.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = droplet;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return ps;
        }

        private void OnDestroy()
        {
            // The spray object is created without a parent, so it has to be destroyed explicitly.
            if (drops != null) Destroy(drops.gameObject);
        }
    }
}
