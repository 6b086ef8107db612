using UnityEngine;

namespace Submersion
{
    /// A leftover puddle the standing water has since covered goes from view,
    /// and comes back when the water does: a puddle that survives standing
    /// water says the room is dry when everything else says otherwise. Judged
    /// against the chapter's own water surface query, so the puddle carries no
    /// numbers of its own.
    public sealed class FloorPuddle : MonoBehaviour
    {
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // Covered only when the surface is measurably above the floor: at the
        // moment the flood reaches it the two are the same number.
        public static bool Covered(float surface, float floorY)
            => !float.IsNaN(surface) && surface > floorY + 0.02f;

        Renderer shown;
        MaterialPropertyBlock block;
        Color colour;
        float alpha = -1f, target = 1f, next;

        void Awake()
        {
            shown = GetComponent<Renderer>();
            block = new MaterialPropertyBlock();
            colour = shown != null && shown.sharedMaterial != null
                ? shown.sharedMaterial.GetColor(BaseColorId) : Color.white;
            // Staggered so the puddles do not all check on the same frame.
            next = Random.value * 0.5f;
        }

        void Update()
        {
            if (shown == null) return;
            // Once settled, a puddle rechecks every 0.5 s. While fading, it runs every frame.
            if (alpha >= 0f && alpha == target && Time.time < next) return;
            next = Time.time + 0.5f;
            // Without a spawned chapter network, puddles stay visible.
            target = 1f;
            var net = ChapterNet.Instance;
            if (net != null && net.IsSpawned)
                target = Covered(net.SurfaceAt(transform.position),
                    transform.position.y) ? 0f : 1f;
            // The first reading snaps, so covered puddles don't fade out on load.
            if (alpha < 0f) alpha = target;
            // A full fade takes 2.5 s each way.
            alpha = Mathf.MoveTowards(alpha, target, Time.deltaTime / 2.5f);
            // Nearly transparent puddles are switched off rather than drawn.
            shown.enabled = alpha > 0.005f;
            if (!shown.enabled) return;
            // Through a property block, so the decal's shared material stays untouched.
            block.SetColor(BaseColorId, new Color(colour.r, colour.g, colour.b, colour.a * alpha));
            shown.SetPropertyBlock(block);
        }
    }
}
