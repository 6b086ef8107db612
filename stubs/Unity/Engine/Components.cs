// Stand-in for the Unity engine: built-in components (camera, lights, audio, renderers, particles, animator, physics).
// They hold their values and draw, sound or simulate nothing, except what is written below:
// - Camera.main: the first enabled Camera on an active object tagged "MainCamera" (the start sets the tag).
// - Physics: rays and overlap tests against enabled Box/Sphere colliders only (axis-aligned boxes, rotation ignored);
//   a CharacterController is not hit by them. With no colliders they find nothing.
// - CharacterController.Move moves the transform with no collision; it never goes below the height at which it was last
//   placed from outside (spawn, teleport): there it stops and isGrounded is true. Moving sideways into a Box/Sphere collider
//   (not its own, layers not ignored) sends OnControllerColliderHit.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum ForceMode { Force, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum HumanBodyBones { Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, KeypadEnter = 271 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        /// <summary>
        /// Always the screen's width over its height and it cannot be set, whereas Unity's camera
        /// aspect follows its viewport rectangle and can be assigned.
        /// </summary>
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1;

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
        public static Camera[] allCameras => EngineLoop.Find<Camera>(false, false).Where(c => c.enabled).ToArray();

        float Tan => (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
        public Ray ViewportPointToRay(Vector3 p) =>
            new(transform.position, transform.rotation * new Vector3((2 * p.x - 1) * Tan * aspect, (2 * p.y - 1) * Tan, 1));
        Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (Math.Abs(l.z) < 1e-6f) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3((l.x / (l.z * Tan * aspect) + 1) / 2, (l.y / (l.z * Tan) + 1) / 2, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z); }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10;
        public LightShadows shadows { get; set; }
        public float spotAngle { get; set; } = 30;
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1; }

    /// <summary>Keeps its settings and a play position advanced by the loop's clock, and counts its one-shots by clip name; nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        float started = -1, offset;
        bool paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float reverbZoneMix { get; set; } = 1;
        public AudioRolloffMode rolloffMode { get; set; }
        float Elapsed => paused ? offset : started < 0 ? 0 : offset + (Time.unscaledTime - started) * pitch;
        public bool isPlaying => started >= 0 && !paused && clip != null && (loop || Elapsed < clip.length);
        public float time
        {
            get { float t = Elapsed; return clip == null || clip.length <= 0 ? 0 : loop ? t % clip.length : Math.Min(t, clip.length); }
            set { offset = value; if (started >= 0) started = Time.unscaledTime; }
        }
        public void Play() { started = Time.unscaledTime; offset = 0; paused = false; }
        public void Stop() { started = -1; offset = 0; paused = false; }
        public void Pause() { if (started >= 0 && !paused) { offset = Elapsed; paused = true; } }
        public void UnPause() { if (paused) { paused = false; started = Time.unscaledTime; } }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1);
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) EngineLoop.oneShots[c.name] = EngineLoop.oneShots.GetValueOrDefault(c.name) + 1; }
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> parameters = new();
        public bool isHuman => false;
        /// <summary>
        /// These ids are not the ones Unity gives for the same name, so they only match other
        /// hashes made by this method.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
        /// <summary>
        /// Parameters are only stored; no controller or state machine reads them, and nothing
        /// moves.
        /// </summary>
        public void SetBool(int id, bool v) => parameters[id] = v;
        public void SetFloat(int id, float v) => parameters[id] = v;
        public void SetInteger(int id, int v) => parameters[id] = v;
    }

    public class Renderer : Component
    {
        Material shared, instance;
        MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => instance ?? shared; set { shared = value; instance = null; } }
        /// <summary>Like Unity: the first read makes this renderer's own copy of the shared material.</summary>
        public Material material
        {
            get { if (instance == null && shared != null) instance = new Material(shared); return instance; }
            set { instance = value; }
        }
        /// <summary>
        /// A box at the transform's position with the size of its lossy scale, not the mesh's world
        /// bounds that Unity gives.
        /// </summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.values.Clear();
            if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock source)
        {
            block = new MaterialPropertyBlock();
            if (source != null) foreach (var kv in source.values) block.values[kv.Key] = kv.Value;
        }
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1;
        /// <summary>No simulation: an impulse changes the stored velocity; other forces are ignored.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) linearVelocity += force / Math.Max(mass, 1e-4f);
            else if (mode == ForceMode.VelocityChange) linearVelocity += force;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        /// <summary>
        /// This clamps to the axis-aligned bounds, so for a SphereCollider a point near a corner of
        /// the enclosing cube counts as touching, whereas Unity returns a point on the sphere's
        /// surface and takes rotation into account.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            var b = bounds;
            return Vector3.Max(b.min, Vector3.Min(b.max, p));
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(size, transform.lossyScale));
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * WorldRadius * 2);
    }
    public class CharacterController : Collider
    {
        Vector3 last;
        bool placed;
        float ground;
        public float height { get; set; } = 2;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags Move(Vector3 motion)
        {
            var p = transform.position;
            if (!placed || p != last) { ground = p.y; placed = true; }
            var next = p + motion;
            isGrounded = next.y <= ground;
            if (isGrounded) next.y = ground;
            transform.position = next;
            last = next;
            velocity = Time.deltaTime > 0 ? (next - p) / Time.deltaTime : Vector3.zero;
            var flags = isGrounded ? CollisionFlags.Below : CollisionFlags.None;
            if (new Vector3(motion.x, 0, motion.z).sqrMagnitude > 0)
                foreach (var c in Physics.Touching(this))
                {
                    flags |= CollisionFlags.Sides;
                    // The hit's normal is never set and stays zero, whereas Unity gives the
                    // surface normal at the contact; CollisionFlags.Above is never reported
                    // either.
                    var hit = new ControllerColliderHit { collider = c, controller = this, point = c.ClosestPoint(next), moveDirection = motion.normalized };
                    foreach (var mb in GetComponents<MonoBehaviour>()) EngineLoop.Call(mb, "OnControllerColliderHit", hit);
                }
            return flags;
        }
    }
    public class ControllerColliderHit
    {
        public Collider collider { get; internal set; }
        public CharacterController controller { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        static readonly HashSet<(int, int)> ignored = new();
        /// <summary>
        /// Pairs are stored in the order given, so turning off (b, a) does not clear an earlier (a,
        /// b), whereas Unity treats the layer pair as one setting.
        /// </summary>
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b)); }
        public static bool GetIgnoreLayerCollision(int a, int b) => ignored.Contains((a, b)) || ignored.Contains((b, a));

        /// <summary>
        /// The trigger argument is ignored, and these colliders have no trigger flag, so every
        /// enabled box or sphere on the mask is hit.
        /// </summary>
        static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            EngineLoop.Find<Collider>(false, false).Where(c => c.enabled && c is BoxCollider or SphereCollider
                && (mask & (1 << c.gameObject.layer)) != 0);

        /// <summary>Distance along the ray to the collider grown by `radius`, or -1.</summary>
        static float Hit(Collider c, Vector3 o, Vector3 d, float radius, out Vector3 normal)
        {
            normal = -d;
            if (c is SphereCollider s)
            {
                var centre = s.bounds.center; float r = s.WorldRadius + radius;
                var m = o - centre; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
                if (cc > 0 && b > 0) return -1;
                float disc = b * b - cc; if (disc < 0) return -1;
                float t = Math.Max(0, -b - (float)Math.Sqrt(disc));
                normal = (o + d * t - centre).normalized;
                return t;
            }
            var bx = c.bounds; var lo = bx.min - Vector3.one * radius; var hi = bx.max + Vector3.one * radius;
            float tmin = 0, tmax = float.MaxValue; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float li = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hi2 = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (Math.Abs(di) < 1e-8f) { if (oi < li || oi > hi2) return -1; continue; }
                float t1 = (li - oi) / di, t2 = (hi2 - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; axis = i; }
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return -1;
            }
            if (axis >= 0) { float sign = (axis == 0 ? d.x : axis == 1 ? d.y : d.z) > 0 ? -1 : 1; normal = axis == 0 ? new Vector3(sign, 0, 0) : axis == 1 ? new Vector3(0, sign, 0) : new Vector3(0, 0, sign); }
            return tmin;
        }

        /// <summary>
        /// A ray or sphere that starts inside a collider hits it at distance 0, with its normal
        /// opposite the direction, whereas Unity does not report colliders the cast starts inside.
        /// </summary>
        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var d = dir.normalized;
            var hits = new List<RaycastHit>();
            if (d.sqrMagnitude == 0) return hits;
            foreach (var c in Colliders(mask, q))
            {
                float t = Hit(c, o, d, radius, out var n);
                if (t >= 0 && t <= max) hits.Add(new RaycastHit { collider = c, distance = t, point = o + d * t, normal = n });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0, maxDistance, layerMask, q).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0, maxDistance, layerMask, q).ToArray();
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = Cast(origin, direction, radius, maxDistance, layerMask, q).FirstOrDefault();
            return hit.collider != null;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(start, end - start, 0, Vector3.Distance(start, end), layerMask, q).Count > 0;
        /// <summary>Colliders that a controller's body (three spheres up its height) overlaps.</summary>
        internal static IEnumerable<Collider> Touching(CharacterController cc)
        {
            var t = cc.transform; var basePos = t.position + cc.center - Vector3.up * (cc.height / 2);
            return Colliders(~0, QueryTriggerInteraction.Ignore).Where(c => !c.transform.IsChildOf(t) && !GetIgnoreLayerCollision(cc.gameObject.layer, c.gameObject.layer)
                && new[] { 0.5f, 0.5f * cc.height, cc.height - 0.5f }.Any(h => { var q = basePos + Vector3.up * h; return Vector3.Distance(c.ClosestPoint(q), q) <= cc.radius; })).ToList();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Colliders(layerMask, q).Any(c => c is SphereCollider s
                ? Vector3.Distance(s.bounds.center, position) <= s.WorldRadius + radius
                : Vector3.Distance(c.ClosestPoint(position), position) <= radius);
    }

    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, Edge = 12 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    /// <summary>Holds its modules' settings; emits nothing. Its renderer
    /// comes with it, as in Unity.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        bool playing, emitting;
        int count;
        public bool isPlaying => playing;
        public bool isEmitting => emitting;
        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public NoiseModule noise { get; } = new();
        public CollisionModule collision { get; } = new();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new();
        public void Play() => Play(true);
        /// <summary>
        /// The children argument is ignored, so child systems are not started, whereas Unity plays
        /// them as well by default.
        /// </summary>
        public void Play(bool withChildren) { playing = emitting = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            emitting = false; playing = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) count = 0;
        }
        public void Clear() => count = 0;
        /// <summary>
        /// The count is only capped at maxParticles and stored; no particles exist or move.
        /// </summary>
        public void Emit(int n) => count = Math.Min(count + n, main.maxParticles);

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public float curveMultiplier;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; curveMultiplier = 1; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0; this.curve = curve; curveMultiplier = multiplier; }
            public float constant => constantMax;
            public static implicit operator MinMaxCurve(float v) => new(v);
        }
        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color c) { colorMin = colorMax = c; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient g) { colorMin = colorMax = Color.white; gradient = g; }
            public Color color => colorMax;
            public static implicit operator MinMaxGradient(Color c) => new(c);
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }
        public struct Burst
        {
            public float time; public short minCount, maxCount;
            public Burst(float time, short minCount, short maxCount) { this.time = time; this.minCount = minCount; this.maxCount = maxCount; }
        }
        public class MainModule
        {
            public bool loop = true, playOnAwake = true;
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, startRotation, gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
        }
        public class EmissionModule
        {
            Burst[] bursts = new Burst[0];
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10;
            public void SetBursts(Burst[] b) => bursts = (Burst[])b.Clone();
        }
        public class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one, position, rotation;
            public float angle = 25, radius = 1;
        }
        public class NoiseModule { public bool enabled; public MinMaxCurve strength = 1, scrollSpeed; public float frequency = 0.5f; }
        public class CollisionModule
        {
            readonly List<Transform> planes = new();
            public bool enabled;
            public ParticleSystemCollisionType type;
            public MinMaxCurve bounce, dampen, lifetimeLoss;
            public float radiusScale = 1;
            public void SetPlane(int i, Transform t) { while (planes.Count <= i) planes.Add(null); planes[i] = t; }
            public Transform GetPlane(int i) => i < planes.Count ? planes[i] : null;
        }
        public class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color; }
        public class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size; }
        public class VelocityOverLifetimeModule { public bool enabled; public MinMaxCurve x, y, z; public ParticleSystemSimulationSpace space; }
        public class RotationOverLifetimeModule { public bool enabled; public MinMaxCurve z; }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
        public float velocityScale { get; set; }
    }
}
