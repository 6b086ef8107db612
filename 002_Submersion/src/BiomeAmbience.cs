using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Submersion
{
    /// <summary>
    /// The second pass on the room's look: the mood dust floating in the air, the noise of the place and the small
    /// accidents that break an otherwise square room into something that feels alive.
    /// </summary>
    public sealed class BiomeAmbience : MonoBehaviour
    {
        public Biome Biome;
        /// <summary>The centre of the room in world space.</summary>
        public Vector3 Centre;
        /// <summary>Its width and depth.</summary>
        public Vector2 Size;

        /// <summary>The material the motes are drawn with.</summary>
        public Material Mote;
        /// <summary>The material the Machines hall's burst takes instead.</summary>
        public Material Spark;

        private ParticleSystem air;
        private ParticleSystem burst;
        private AudioSource loop;
        private Light[] lights;
        private float[] baseIntensity;
        private float nextCheck;
        private float nextBurst;
        /// <summary>
        /// Starts true to match the air set playing in Start; the first check stops a room out of
        /// range.
        /// </summary>
        private bool awake = true;

        private void Start()
        {
            air = MakeAir();
            // Only the Machines hall gets a burst; elsewhere the burst test in Update is skipped.
            if (Biome == Biome.Machines) burst = MakeSparks();

            AudioClip room = Ambient(Biome);
            if (room != null)
            {
                // A six-second bed for the room, played under everything. It loops, and it is mostly spatial, so it
                // is heard where the room is.
                loop = gameObject.AddComponent<AudioSource>();
                loop.clip = room;
                loop.loop = true;
                loop.spatialBlend = 0.7f;
                loop.rolloffMode = AudioRolloffMode.Linear;
                // Example: a 20 × 12 room is heard at full level within 8 m and fades out linearly
                // by 24 m.
                loop.minDistance = Mathf.Max(Size.x, Size.y) * 0.4f;
                loop.maxDistance = Mathf.Max(Size.x, Size.y) * 1.2f;
                // The greenhouse is a little louder than the rest.
                loop.volume = Biome == Biome.Serre ? 0.32f : 0.22f;
                loop.Play();
                ChannelVolume.Attach(loop, Channel.Ambience);
            }

            // The light fittings belong to the room they light. Found now, once, so the flicker in Update is not a
            // scene scan every frame.
            RoomLightRig rig = transform.parent != null ? transform.parent.GetComponentInChildren<RoomLightRig>(true) : null;
            // Only lights under the parent's RoomLightRig flicker. With no parent or no rig the
            // array is empty and the flicker loop does nothing. Inactive lights are collected too,
            // and skipped until they are active.
            lights = rig != null ? rig.GetComponentsInChildren<Light>(true) : new Light[0];
            baseIntensity = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++) baseIntensity[i] = lights[i].intensity;
        }

        // ----- the air ----------------------------------------------------------------------------------------

        private ParticleSystem MakeAir()
        {
            GameObject go = new GameObject("Particules / " + Biome);
            go.transform.SetParent(transform, false);
            go.transform.position = Centre + Vector3.up * 2f;

            ParticleSystem p = go.AddComponent<ParticleSystem>();
            // A newly added ParticleSystem plays by default. Stopping and clearing it lets it be
            // configured from empty and started once, by the Play at the end.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            var emission = p.emission;
            var shape = p.shape;
            var noise = p.noise;
            var vel = p.velocityOverLifetime;

            main.loop = true;
            main.playOnAwake = true;
            // World space, so the dust does not travel with the player as they turn.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Pancake: the air lives between the floor and the lights, not up to the ceiling.
            shape.scale = new Vector3(Size.x, 3.6f, Size.y);
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.25f;

            Color mist;
            float size, life, rate;
            float gravity = 0f;
            switch (Biome)
            {
                case Biome.Serre: mist = new Color(0.85f, 1f, 0.45f, 0.55f); size = 0.05f; life = 12f; rate = 30f; break;
                case Biome.Cryo:  mist = new Color(0.9f, 0.97f, 1f, 0.7f); size = 0.04f; life = 10f; rate = 26f; gravity = 0.015f; break;
                case Biome.Machines:
                    mist = new Color(0.85f, 0.85f, 0.85f, 0.16f); size = 1.2f; life = 6f; rate = 6f; gravity = -0.04f;
                    shape.scale = new Vector3(Size.x * 0.5f, 0.2f, Size.y * 0.5f);
                    go.transform.position = Centre + Vector3.up * 0.3f; // Rising haze, near the floor
                    break;
                case Biome.Roche:
                case Biome.Puits:
                    // Drops falling from just under the ceiling.
                    mist = new Color(0.6f, 0.8f, 1f, 0.6f); size = 0.025f; life = 1.4f; rate = 14f; gravity = 0.9f;
                    shape.scale = new Vector3(Size.x, 0.1f, Size.y);
                    go.transform.position = Centre + Vector3.up * 3.9f;
                    noise.enabled = false;
                    break;
                default:
                    // Everywhere else: a warm, slow dust.
                    mist = new Color(1f, 0.93f, 0.8f, 0.35f); size = 0.03f; life = 14f; rate = 14f;
                    break;
            }

            main.startColor = mist;
            // A spread around the biome's size, so the motes do not all read alike.
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size * 1.4f);
            main.startLifetime = life;
            main.startSpeed = Biome == Biome.Machines ? 0.35f : 0.05f;
            main.gravityModifier = gravity;
            // The emission rate is scaled by the room's footprint, between half and two and a half times the base.
            main.maxParticles = 400;
            // Example: a 20 × 12 room is 240 square metres, a factor of 2, so the greenhouse emits
            // 60 motes a second. At 12 s each that would be 720 alive, so there the 400 cap sets
            // the density, not the rate.
            emission.rateOverTime = rate * Mathf.Clamp(Size.x * Size.y / 120f, 0.5f, 2.5f);

            if (Biome == Biome.Serre)
            {
                // A light draught along the beds, so the leaves appear to move without anything moving.
                vel.enabled = true;
                vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                vel.y = new ParticleSystem.MinMaxCurve(-0.02f, 0.05f);
                vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = Mote;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.Play();
            return p;
        }

        private ParticleSystem MakeSparks()
        {
            GameObject go = new GameObject("Étincelles");
            go.transform.SetParent(transform, false);
            go.transform.position = Centre + new Vector3(Size.x * 0.3f, 2.6f, Size.y * 0.3f);

            ParticleSystem p = go.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startLifetime = 0.7f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize = 0.04f;
            main.gravityModifier = 1.2f;
            main.startColor = new Color(1f, 0.7f, 0.25f);
            main.maxParticles = 80;

            var emission = p.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 25, 40) });

            // Cone downwards and outwards, so they land on the deck instead of rising through it.
            var shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // Stretched along their velocity, so each spark reads as a short streak.
            r.sharedMaterial = Spark != null ? Spark : Mote;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.05f;
            return p;
        }

        // ----- the room's own life ---------------------------------------------------------------------------

        private void Update()
        {
            // Unscaled time keeps the check running while the time scale is zero. nextCheck starts
            // at 0, so the first frame tests at once.
            if (Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.5f;
                Camera cam = Camera.main;
                // Generous bounds, fourteen metres past the room's edge, checked twice a second: the room's dust,
                // sound and lights only run while the camera is near.
                bool near = cam == null || (Mathf.Abs(cam.transform.position.x - Centre.x) < Size.x / 2f + 14f
                                            && Mathf.Abs(cam.transform.position.z - Centre.z) < Size.y / 2f + 14f);
                if (near != awake)
                {
                    awake = near;
                    if (near) { air.Play(); if (loop != null) loop.UnPause(); }
                    // Stopping the emission keeps the motes already in the air until they age out, so the mood fades
                    // rather than snaps out.
                    else { air.Stop(true, ParticleSystemStopBehavior.StopEmitting); if (loop != null) loop.Pause(); }
                }
            }
            if (!awake) return;

            // Scaled time, so the flicker freezes while the time scale is zero.
            float t = Time.time;
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null || !lights[i].isActiveAndEnabled) continue;
                float f = 1f;
                switch (Biome)
                {
                    case Biome.Machines:
                        // The buzz: now and then one lamp gutters for a moment out of phase with the rest.
                        f = Mathf.PerlinNoise(t * 7f, i) > 0.82f ? 0.35f : 1f;
                        break;
                    case Biome.Quartiers:
                        f = Mathf.PerlinNoise(t * 3f, i * 3) > 0.86f ? 0.15f : 1f; // a tube dropping out now and then
                        break;
                    case Biome.Controle:
                        f = 0.85f + 0.15f * Mathf.Sin(t * 2.2f + i); // a slow breathing
                        break;
                    case Biome.Serre:
                        f = 0.92f + 0.08f * Mathf.PerlinNoise(t * 0.3f, i); // the sun moving behind thin cloud
                        break;
                }
                // The intensity is written from the value captured in Start, never from the
                // current one, so the factors never compound. Biomes with no case are reset to
                // full every frame.
                lights[i].intensity = baseIntensity[i] * f;
            }

            // nextBurst starts at 0, so the first burst fires on the first awake frame. After that
            // one fires every 4 to 11 s, and only while the room is awake.
            if (burst != null && Time.time >= nextBurst)
            {
                nextBurst = Time.time + Random.Range(4f, 11f);
                burst.Play();
            }
        }

        // ----- audio -----------------------------------------------------------------------------------------
        //
        // Every room's noise is six seconds of synthesised sound, made into a clip when the room starts and looped.

        private static AudioClip Ambient(Biome biome)
        {
            const float seconds = 6f;
            const int rate = 22050;
            float[] d = new float[(int)(rate * seconds)];
            // Seeded from the biome, so a biome gets the same clip every time it is built.
            var rng = new System.Random((int)biome * 97 + 3);
            float drift = 0f;
            float level = 0f;

            for (int i = 0; i < d.Length; i++)
            {
                float time = i / (float)rate;
                float n = (float)rng.NextDouble() * 2f - 1f;
                drift += (n - drift) * 0.02f;   // pink-ish: air is not white noise
                level += (n - level) * 0.3f;    // and not the raw hiss either

                float s;
                switch (biome)
                {
                    case Biome.Serre:
                        // Drips, in irregular clusters so they read as drips and not as a metronome.
                        bool dripA = Mathf.Sin(time * 2 * Mathf.PI * 32f) > 0.2f && (time * 1.3f) % 1f < 0.55f;
                        bool dripB = Mathf.Sin(time * 2 * Mathf.PI * 27f + 1f) > 0.3f && ((time + 0.4f) * 0.9f) % 1f < 0.45f;
                        s = Mathf.Sin(time * 2 * Mathf.PI * 4300f) * (dripA ? 1f : 0f) * 0.08f
                          + Mathf.Sin(time * 2 * Mathf.PI * 3700f) * (dripB ? 1f : 0f) * 0.06f
                          + level * 0.05f;
                        break;

                    case Biome.Machines:
                        // A 50 Hz hum and its overtone — the mains — over the fans.
                        s = Mathf.Sin(time * 2 * Mathf.PI * 50f) * 0.18f
                          + Mathf.Sin(time * 2 * Mathf.PI * 100f) * 0.08f
                          + drift * 0.5f;
                        break;

                    case Biome.Cryo:
                        // Wind: the same hiss, but swelling rather than constant.
                        s = (level - drift) * 0.22f * (0.7f + 0.3f * Mathf.Sin(time * 2 * Mathf.PI / seconds * 2f));
                        break;

                    case Biome.Roche:
                    case Biome.Puits:
                        // Water: the drift, and a droplet at a steady interval — which is what makes a quiet cave
                        // quiet rather than empty.
                        float drop = (time * 1.7f) % 1f;
                        // The ping's sine runs on drop, which advances 1.7 times faster than time,
                        // so it sounds near 1800 × 1.7 = 3060 Hz. It lasts 0.015 / 1.7, about 9
                        // ms, and fades linearly to nothing. It repeats every 1 / 1.7, about 0.59
                        // s.
                        s = drift * 0.25f
                          + (drop < 0.015f
                              ? Mathf.Sin(drop * 2 * Mathf.PI * 1800f) * (1f - drop / 0.015f) * 0.4f
                              : 0f);
                        break;

                    case Biome.Controle:
                        // The monitors: a low room tone and a short tick every three seconds over it.
                        s = Mathf.Sin(time * 2 * Mathf.PI * 120f) * 0.03f
                          + ((time % 3f) < 0.08f ? Mathf.Sin(time * 2 * Mathf.PI * 1320f) * 0.12f : 0f);
                        break;

                    default:
                        s = drift * 0.2f;
                        break;
                }
                d[i] = s;
            }

            // Seamless loop: blend the last tenth of a second into the first rather than leaving a click.
            int fade = (int)(rate * 0.1f);
            for (int i = 0; i < fade; i++)
            {
                float k = i / (float)fade;
                d[i] = d[i] * k + d[d.Length - fade + i] * (1f - k);
            }
            float[] loopOnly = new float[d.Length - fade];
            System.Array.Copy(d, loopOnly, loopOnly.Length);

            AudioClip clip = AudioClip.Create("Ambiance " + biome, loopOnly.Length, 1, rate, false);
            clip.SetData(loopOnly, 0);
            return clip;
        }
    }

    /// <summary>
    /// The broken lamp: flickering, then going out for a moment, then back on.
    /// </summary>
    public sealed class BrokenLamp : MonoBehaviour
    {
        public Light Lamp;
        public Renderer Tube;
        public ParticleSystem Sparks;

        private float baseIntensity;
        private float nextEvent;
        private float darkUntil;
        private float check;
        private bool awake = true;
        private Material tube;
        private Color glow;
        private AudioSource crackle;
        private static AudioClip crackleClip;

        private void Start()
        {
            // Without a Lamp the base is 0, and only the tube and the crackle react.
            baseIntensity = Lamp != null ? Lamp.intensity : 0f;
            // Renderer.material gives this renderer its own copy, so dimming the emission touches
            // this tube only. The colour read now is the full glow that every level multiplies.
            if (Tube != null) { tube = Tube.material; glow = tube.GetColor("_EmissionColor"); }

            // Electricity is spatial, so the dead lamp directly overhead is where you hear it.
            crackle = gameObject.AddComponent<AudioSource>();
            crackle.clip = Crackle();
            crackle.spatialBlend = 1f;
            crackle.rolloffMode = AudioRolloffMode.Linear;
            crackle.maxDistance = 14f;
            crackle.volume = 0.35f;
            ChannelVolume.Attach(crackle, Channel.Ambience);

            nextEvent = Time.time + Random.Range(0.5f, 4f);
        }

        private void Update()
        {
            if (Time.unscaledTime >= check)
            {
                check = Time.unscaledTime + 0.5f;
                Camera cam = Camera.main;
                // The distance test runs twice a second, not every frame.
                awake = cam == null || (cam.transform.position - transform.position).sqrMagnitude < 26f * 26f;
                // A lamp far from the camera is switched off: nobody near enough would notice.
                if (Lamp != null) Lamp.enabled = awake;
            }
            if (!awake) return;

            float t = Time.time;

            if (GameSettings.ReduceFlashes)
            {
                // The reduce-flashes setting: no flicker and no crackle; the lamp is held steady at half rather than
                // put out.
                if (Lamp != null) Lamp.intensity = baseIntensity * 0.5f;
                if (tube != null) tube.SetColor("_EmissionColor", glow * 0.5f);
                // Returning before the event timer leaves nextEvent in the past, so an event fires
                // on the first frame after the setting is turned off.
                return;
            }

            float level;
            if (t < darkUntil)
            {
                level = 0f;
            }
            else
            {
                // Mostly alive, occasionally guttering: a moment of low voltage before it comes back.
                level = Mathf.PerlinNoise(t * 9f, transform.position.x) > 0.78f
                    ? 0.05f
                    : 0.45f + 0.55f * Mathf.PerlinNoise(t * 2.5f, transform.position.z);
            }

            // This runs after the level is chosen and overrides it. Every crackle comes with a 1.6
            // × flash, even on the frame an outage begins. 45% of events also start an outage.
            if (t >= nextEvent)
            {
                nextEvent = t + Random.Range(3f, 9f);
                if (Random.value < 0.45f) darkUntil = t + Random.Range(0.6f, 2.5f); // a real out — 0.6 to 2.5 s of it
                if (Sparks != null) Sparks.Play();
                // Played per event rather than looped, at a slightly different pitch each time.
                crackle.pitch = Random.Range(0.85f, 1.2f);
                crackle.Play();
                level = 1.6f;
            }

            if (Lamp != null) Lamp.intensity = baseIntensity * level;
            // The tube keeps at least 5% of its glow even while the lamp is out.
            if (tube != null) tube.SetColor("_EmissionColor", glow * Mathf.Max(0.05f, level));
        }

        /// <summary>One crackle, shared by every lamp on the site.</summary>
        private static AudioClip Crackle()
        {
            // Built on first use and kept in a static. The seed is fixed, so every lamp plays the
            // same half second, 11025 samples at 22050 Hz.
            if (crackleClip != null) return crackleClip;
            const int rate = 22050;
            float[] d = new float[rate / 2];
            var rng = new System.Random(3);
            for (int i = 0; i < d.Length; i++)
            {
                // A linear fade from 1 to 0. The pops thin out with it, from a 2% chance per
                // sample at the start to none at the end.
                float env = 1f - i / (float)d.Length;
                // Sparse pops over a fading hiss: that is the sound of a bad contact.
                bool pop = rng.NextDouble() < 0.02 * env;
                float s = pop ? 1f : ((float)(rng.NextDouble() * 2.0 - 1.0) * 0.25f);
                d[i] = s * env * 0.5f;
            }
            crackleClip = AudioClip.Create("Grésillement", d.Length, 1, rate, false);
            crackleClip.SetData(d, 0);
            return crackleClip;
        }
    }
}
