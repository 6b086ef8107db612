using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;
using UnityEngine;

namespace Submersion
{
    /// Where it passes, the Aegis changes its voice: its crown of lines and the
    /// light it casts turn a hostile colour while its condition holds, and
    /// settle back the moment it no longer does. The condition reads the shared
    /// chapter state, so every player sees it alike.
    public sealed class EgideAlertView : MonoBehaviour
    {
        public string WhileJson;
        public Material Calm, Alert;
        public Renderer[] Lines = System.Array.Empty<Renderer>();
        public Light[] Lights = System.Array.Empty<Light>();
        public Color[] CalmColours = System.Array.Empty<Color>();
        public Color AlertColour = new Color(1f, 0.2f, 0.14f);

        JToken when;
        /// <summary>
        /// -1 makes the first evaluation always paint.
        /// </summary>
        int state = -1;
        float changedAt = -10f;
        bool hidden;

        public bool Alerted => state == 1;

        void Awake()
        {
            if (!string.IsNullOrEmpty(WhileJson)) when = JToken.Parse(WhileJson);
        }

        void Update()
        {
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || when == null) return;
            var now = Expr.True(when, net.Get) ? 1 : 0;
            if (now != state)
            {
                var first = state < 0;
                state = now;
                Show(now == 1);
                // The first paint, or ReduceFlashes, sets the change far in the past, so no
                // flicker plays.
                changedAt = first || GameSettings.ReduceFlashes ? -10f : Time.time;
            }
            // The colour is a flash, not a paint: two quick flickers under the
            // change itself, then steady, so the eye reads an alert, not a fire.
            var age = Time.time - changedAt;
            // Hidden from 0 to 0.08 s and from 0.18 to 0.30 s after a change; visible otherwise.
            var flick = age < 0.08f || (age > 0.18f && age < 0.30f);
            // Renderers and lights are toggled only when the flicker state changes.
            if (flick != hidden) Visible(!flick);
        }

        public void Show(bool alert)
        {
            var mat = alert ? Alert : Calm;
            foreach (var l in Lines)
                if (l != null && mat != null) l.sharedMaterial = mat;
            for (var i = 0; i < Lights.Length; i++)
                if (Lights[i] != null)
                    Lights[i].color = alert ? AlertColour : i < CalmColours.Length ? CalmColours[i] : Lights[i].color;
        }

        void Visible(bool on)
        {
            hidden = !on;
            foreach (var l in Lines)
                if (l != null) l.enabled = on;
            foreach (var l in Lights)
                if (l != null) l.enabled = on;
        }
    }
}
