using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Submersion
{
    /// Une caméra qui suit le plongeur à distance, derrière lui, ou se place
    /// à ses yeux en première personne.
    ///
    /// L'orbite suit la souris et le stick droit, selon les réglages du
    /// joueur (sensibilité, retournement).
    public sealed class ThirdPersonCamera : MonoBehaviour
    {
        float pitch = 22f;
        public float Sensitivity = 0.12f;
        int watched = -1;

        public NetworkPlayer Target { get; private set; }
        public float Yaw { get; private set; }

        /// Vue à la place des yeux plutôt que derrière le plongeur ; la
        /// touche de vue bascule de l'une à l'autre.
        public static bool FirstPerson { get; private set; }

        void Awake()
        {
            // A failing read leaves FirstPerson unchanged. The value is static, so every instance
            // shares it.
            try { FirstPerson = GameSettings.FirstPersonByDefault; } catch { }
        }

        /// Le plongeur qu'on regarde quand le sien ne peut plus agir ;
        /// null : le sien.
        public static NetworkPlayer Watched { get; private set; }

        /// Pose l'orbite directement, pour les essais.
        public void TestLook(float yaw, float pitchDegrees)
        {
            Yaw = yaw;
            pitch = pitchDegrees;
        }

        internal static void TestThirdPerson()
        {
            FirstPerson = false;
        }

        public void Follow(NetworkPlayer target)
        {
            Target = target;
            Yaw = target.transform.eulerAngles.y;
            // target must not be null; its current heading becomes the orbit's yaw.
            GetComponent<Camera>().fieldOfView = GameSettings.FieldOfView;
        }

        void LateUpdate()
        {
            if (Target == null)
            {
                return;
            }
            var cam = GetComponent<Camera>();
            // Reapplied every frame, so a field-of-view change in the menu shows at once.
            if (cam != null && !Mathf.Approximately(cam.fieldOfView, GameSettings.FieldOfView))
            {
                cam.fieldOfView = GameSettings.FieldOfView;
            }
            if (!SessionController.Instance.MenuOpen && !ChapterInteraction.BlocksInput
                && !ChapterNet.NotebookOpen && !GameMenu.Visible
                && Mouse.current != null)
            {
                Vector2 delta = Mouse.current.delta.ReadValue();
                // Au pad, le stick droit s'ajoute au déplacement de souris.
                if (Gamepad.current != null)
                {
                    // Dividing by sensitivity here cancels the multiply below, so a full stick
                    // turns 360 × 0.5 = 180 degrees per second whatever the sensitivity. The 0.01
                    // floor avoids dividing by zero.
                    delta += Gamepad.current.rightStick.ReadValue() * 360f
                        * Time.deltaTime / Mathf.Max(0.01f, GameSettings.Sensitivity) * 0.5f;
                }
                Sensitivity = GameSettings.Sensitivity;
                if (GameSettings.InvertY)
                {
                    delta.y = -delta.y;
                }
                Yaw += delta.x * Sensitivity;
                // In first person, pitch is limited to ±80 degrees; behind the diver, to -25 to
                // 65.
                pitch = Mathf.Clamp(
                    pitch - delta.y * Sensitivity,
                    FirstPerson ? -80f : -25f, FirstPerson ? 80f : 65f);
            }

            // Tant que son plongeur ne peut pas agir, le joueur regarde les
            // autres, rangés dans l'ordre des joueurs ; droite et gauche les
            // font défiler, -1 revient au sien.
            var target = Target;
            // Cleared every frame and set again only while another diver is watched.
            Watched = null;
            if (!Target.CanAct && !SessionController.Instance.MenuOpen)
            {
                var others = new System.Collections.Generic.List<NetworkPlayer>();
                foreach (var p in FindObjectsByType<NetworkPlayer>())
                {
                    if (p.IsSpawned && p != Target)
                    {
                        others.Add(p);
                    }
                }
                // Sorting by client id keeps the cycling order stable, since the search returns
                // objects in no set order.
                others.Sort((a, b) => a.OwnerClientId.CompareTo(b.OwnerClientId));
                var keyboard = Keyboard.current;
                // Cycling needs a keyboard present, even for the stick path through
                // Controls.Pressed.
                if (keyboard != null && others.Count > 0)
                {
                    if (Controls.Pressed(Act.Right) || keyboard.rightArrowKey.wasPressedThisFrame)
                    {
                        // With two others, right goes -1 → 0 → 1 → -1 and left goes -1 → 1 → 0 →
                        // -1.
                        watched = watched + 1 < others.Count ? watched + 1 : -1;
                    }
                    if (Controls.Pressed(Act.Left) || keyboard.leftArrowKey.wasPressedThisFrame)
                    {
                        watched = watched - 1 >= -1 ? watched - 1 : others.Count - 1;
                    }
                }
                // When a player leaves the list shrinks, and an index past its end falls back to
                // the player's own diver.
                if (watched >= others.Count)
                {
                    watched = -1;
                }
                if (watched >= 0)
                {
                    target = others[watched];
                    Watched = target;
                }
            }
            else
            {
                // When the diver can act again, the view returns to the player's own diver.
                watched = -1;
            }

            if (Controls.Pressed(Act.View) && !SessionController.Instance.MenuOpen)
            {
                FirstPerson = !FirstPerson;
            }
            // À la place des yeux, seulement sur le corps du plongeur lui-même ;
            // celui d'un autre se voit de l'extérieur.
            bool first = FirstPerson && target == Target && Target.CanAct;
            // À la place des yeux, le propre corps ne porte plus que son ombre.
            ShowOwnBody(!first);
            if (first)
            {
                // The eye sits 1.62 above the feet and 0.18 forward along the yaw.
                Vector3 eye = Target.transform.position + Vector3.up * 1.62f
                    + Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward * 0.18f;
                transform.SetPositionAndRotation(eye, Quaternion.Euler(pitch, Yaw, 0f));
                return;
            }
            Vector3 origin = target.transform.position + Vector3.up * 1.5f;
            Quaternion rot = Quaternion.Euler(pitch, Yaw, 0f);
            Vector3 dir = rot * Vector3.back;
            const float distance = 4.3f;
            // Pas derrière un mur : la caméra se rapproche de ce qu'elle
            // touche sur le calque 8.
            float length = distance;
            // Only layer 8 blocks the camera, and triggers are ignored. The camera stops 0.1 short
            // of the hit but never closer than 0.2.
            if (Physics.SphereCast(origin, 0.18f, dir, out RaycastHit hit, length,
                1 << 8, QueryTriggerInteraction.Ignore))
            {
                length = Mathf.Max(0.2f, hit.distance - 0.1f);
            }
            transform.SetPositionAndRotation(origin + dir * length, rot);
        }

        bool hidden;

        void ShowOwnBody(bool visible)
        {
            // Renderers are touched only when the state changes. hidden starts false, so the body
            // is assumed visible at first.
            if (Target == null || hidden == !visible)
            {
                return;
            }
            hidden = !visible;
            foreach (var renderer in Target.GetComponentsInChildren<Renderer>(true))
            {
                // Les objets tenus restent dessinés.
                if (renderer.GetComponentInParent<NetworkItem>() != null)
                {
                    continue;
                }
                // ShadowsOnly hides the mesh but keeps the diver's shadow on the ground.
                renderer.shadowCastingMode = visible ? ShadowCastingMode.On : ShadowCastingMode.ShadowsOnly;
            }
        }
    }
}
