using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Submersion.Model;
using Submersion.Model.Puzzles;
using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Présentation des pièces hors service et condamnées + la lampe frontale. Purement
    /// visuel.
    /// </summary>
    public sealed class CondemnView : MonoBehaviour
    {
        /// <summary>
        /// Each room's lights are stored with the intensity captured at collection. Every frame
        /// scales from that base, so the dimming factors never compound across frames.
        /// </summary>
        readonly Dictionary<string, List<(Light, float)>> lights = new Dictionary<string, List<(Light, float)>>();
        readonly Dictionary<string, string> zoneOf = new Dictionary<string, string>();
        readonly HashSet<string> refuges = new HashSet<string>();
        readonly Dictionary<string, string> breakerOf = new Dictionary<string, string>();
        readonly List<(string Room, JToken While)> darkness = new List<(string, JToken)>();
        public static Color HeadlampColour = new Color(1f, 0.96f, 0.88f);
        Light headlamp;
        string floor;

        void Update()
        {
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || net.Runtime == null) return;
            // floor starts null, so the first ready frame collects. A floor change recollects.
            if (floor != net.FloorId) Collect(net);

            foreach (var kv in lights)
            {
                // The dimming factors multiply together. For example, an alarm's low phase (0.15)
                // in a powered-off zone (0.08) gives 0.012.
                var c = (Condemnation)net.Get(CondemnDirector.StateVar(kv.Key));
                // Scintille en alarme, mort en condamnation. La scintillation respecte l'accessibilité.
                float scale = c == Condemnation.Warned
                    ? (GameSettings.ReduceFlashes
                        ? 0.45f + 0.3f * Mathf.Sin(Time.time * 1.5f)
                        : (Mathf.PingPong(Time.time * 4f, 1f) > 0.5f ? 1f : 0.15f))
                    : c == Condemnation.Condemned ? 0f : 1f;
                // Zone d'alimentation coupée (hors refuge) : la pièce tombe presque dans le noir.
                if (zoneOf.TryGetValue(kv.Key, out var z) && !refuges.Contains(kv.Key) && net.Get(z + ".on") == 0)
                    scale *= 0.08f;
                // Disjoncteur de la pièce déclenché.
                if (breakerOf.TryGetValue(kv.Key, out var breaker) && net.Get(breaker + ".tripped") != 0) scale *= 0.05f;
                // Obscurité voulue tant que sa condition tient.
                foreach (var (room, cond) in darkness)
                    if (room == kv.Key && Expr.True(cond, net.Get)) scale *= 0.04f;
                // Incident en cours dans la pièce : baisse progressive, avec un léger tremblement.
                const int IncidentTicks = 120;
                // dimTicks counts up to IncidentTicks × TickRate for full dimming. At 30 ticks/s, dimTicks =
                // 1800 gives f = 0.5 and a factor of 0.61, and Lerp clamps anything past f = 1 at
                // 0.22.
                int dimTicks = net.Get(IncidentDirector.DimVar(kv.Key));
                if (dimTicks > 0)
                {
                    // TickRate peut valoir 0 avant la fin de l'initialisation du moteur.
                    float f = dimTicks / (IncidentTicks * (float)Mathf.Max(1, net.Engine?.TickRate ?? 1));
                    scale *= Mathf.Lerp(1f, 0.22f, f) * (GameSettings.ReduceFlashes ? 1f : 0.92f + 0.08f * Mathf.PerlinNoise(Time.time * 3f, 0f));
                }
                foreach (var (light, baseIntensity) in kv.Value)
                    if (light != null) light.intensity = baseIntensity * scale;
            }
        }

        void Collect(ChapterNet net)
        {
            floor = net.FloorId;
            // Lights are cleared before the early return below, so a skipped floor leaves no
            // lights driven by Update.
            lights.Clear();
            var floorData = net.Runtime.Floor;
            zoneOf.Clear(); refuges.Clear(); breakerOf.Clear(); darkness.Clear();
            foreach (var p in net.Data.Props)
                if (p.Kind == "dark" && p.Room != null && p.While != null) darkness.Add((p.Room, p.While));
            foreach (var d in net.Data.Devices) if (d.Type == "breaker") { var breakerRoom = d.Text("room"); if (breakerRoom != null) breakerOf[breakerRoom] = d.Id; }
            foreach (var d in net.Data.Devices)
                if (d.Type == "power_zone") foreach (var r in d.List("rooms")) zoneOf[r] = d.Id;
            foreach (var r in floorData.Rooms) if (r.HasTag("refuge")) refuges.Add(r.Id);
            // This is a final floor with no condemnation cycle, power zone, breaker or darkness
            // prop. No lights are gathered for it, and floor is already set, so this check does
            // not repeat every frame.
            if (floorData.CondemnationCycle == null && zoneOf.Count == 0 && breakerOf.Count == 0
                && darkness.Count == 0 && floorData.Final) return;

            // Floors are 8 m apart. Lights more than 7 m from this floor's height belong to
            // another floor.
            float floorY = ChapterFlow.Instance != null ? ChapterFlow.Instance.Floor.Value * ChapterFlow.FloorHeight : 0f;
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type == LightType.Directional) continue;
                // The headlamp is excluded so its intensity is never captured or scaled with a
                // room.
                if (l == headlamp) continue;
                // Les lumières des props gardent leur propre logique.
                if (l.GetComponentInParent<PropView>() != null) continue;
                var pos = l.transform.position;
                if (Mathf.Abs(pos.y - floorY) > 7f) continue;
                var room = net.Runtime.RoomAt(pos.x, pos.z);
                // Lights outside every runtime room stay untouched.
                if (room == null) continue;
                if (!lights.TryGetValue(room, out var list)) lights[room] = list = new List<(Light, float)>();
                list.Add((l, l.intensity));
            }
        }

        void LateUpdate()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // The headlamp is created once, on the first frame with a main camera, and starts
            // switched off.
            if (headlamp == null)
            {
                var go = new GameObject("Lampe frontale");
                headlamp = go.AddComponent<Light>();
                headlamp.type = LightType.Spot;
                headlamp.range = 8f;
                headlamp.spotAngle = 55f;
                headlamp.intensity = 2.2f;
                headlamp.color = new Color(1f, 0.96f, 0.88f);
                headlamp.shadows = LightShadows.None;
                headlamp.enabled = false;
            }
            // This is reassigned every frame so changes to HeadlampColour show immediately.
            headlamp.color = HeadlampColour;
            headlamp.transform.SetPositionAndRotation(cam.transform.position, cam.transform.rotation);
            // It toggles on press, and is ignored while an interaction blocks input.
            if (Controls.Pressed(Act.Headlamp) && !ChapterInteraction.BlocksInput) headlamp.enabled = !headlamp.enabled;
        }

        /// <summary>
        /// Centre de la première pièce en alerte de condamnation, s'il y en a une.
        /// </summary>
        public static Vector2? WarnedCentre(ChapterNet net)
        {
            // A raw state of 1 means "alert". The centre is the midpoint of Rect[0]/Rect[2] and
            // Rect[1]/Rect[3].
            if (net?.Runtime == null) return null;
            foreach (var r in net.Runtime.Floor.Rooms)
            {
                if (r.Rect == null) continue;
                if (net.Get(CondemnDirector.StateVar(r.Id)) == 1)
                    return new Vector2((float)(r.Rect[0] + r.Rect[2]) / 2f, (float)(r.Rect[1] + r.Rect[3]) / 2f);
            }
            return null;
        }

        /// <summary>
        /// Nom de la première pièce en alerte de condamnation.
        /// </summary>
        public static string WarnedRoom(ChapterNet net)
        {
            if (net?.Runtime == null) return null;
            foreach (var r in net.Runtime.Floor.Rooms)
                if (net.Get(CondemnDirector.StateVar(r.Id)) == 1) return r.Name;
            return null;
        }

    }
}
