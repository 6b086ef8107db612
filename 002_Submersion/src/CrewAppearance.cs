using System;
using UnityEngine;
using Unity.Netcode;
using Submersion.Model;

namespace Submersion
{
    /// <summary>
    /// Apparence d'un membre d'équipage : couleur de la combinaison, marche procédurale,
    /// ou rig animé et sa pose.
    /// </summary>
    public sealed class CrewAppearance : MonoBehaviour
    {
        static readonly int SpeedId = Animator.StringToHash("Speed");
        static readonly int DownId = Animator.StringToHash("Down");
        /// La pose (CrewPose), passée à l'Animator par son indice.
        static readonly int PoseId = Animator.StringToHash("Pose");
        static readonly int ClimbId = Animator.StringToHash("Climb");
        public Transform LeftLeg;
        public Transform RightLeg;
        public Transform LeftArm;
        public Transform RightArm;
        public Renderer[] Suit;
        public Transform VisualRoot;
        /// Rig importé : s'il est là, un Animator remplace la pose procédurale ci-dessus.
        public Animator Animated;
        /// Vrai si l'Animator reçoit aussi la pose, en plus de la marche.
        public bool Posed;
        float speed;
        float climbSpeed;
        Vector3 previous;
        float stride;
        NetworkPlayer player;

        /// Rôle + attitude + geste de l'instant — la décision vit à part, testée.
        CrewPose CurrentPose(out bool climbing)
        {
            climbing = false;
            // Without a spawned network player, no pose decision is made.
            if (player == null || !player.IsSpawned) return CrewPose.Ground;
            var p = transform.position;
            // Le geste est calculé chez le propriétaire puis diffusé aux autres joueurs.
            if (player.IsOwner)
            {
                var g = ChapterFlow.CageAid != CrewGesture.None ? ChapterFlow.CageAid
                    : CrewPoses.Gesture(ChapterInteraction.DeviceOpen, ChapterInteraction.ReadingNow != null,
                        ChapterFlow.AtGrid, Controls.Held(Act.Interact) && player.CanAct, player.Focus != null);
                // Written only on change, so the network variable is not dirtied every frame.
                if (player.Gesture.Value != (int)g) player.Gesture.Value = (byte)g;
            }
            // Pendant la montée : sur l'échelle de l'étage, et le passage qu'on franchit.
            var flow = ChapterFlow.Instance;
            string passage = null;
            if (flow != null && flow.IsSpawned && flow.Phase.Value == ChapterFlow.Stage.Ascending)
            {
                var floor = flow.Floor.Value;
                var ladder = ChapterFlow.LadderAt(floor);
                // Climbing means within 0.35 m horizontally of the ladder and more than 0.3 m
                // above its base.
                climbing = new Vector2(p.x - ladder.x, p.z - ladder.z).magnitude < 0.35f
                    && p.y > ChapterFlow.LadderBaseAt(floor).y + 0.3f;
                passage = ChapterFlow.Passage(floor);
            }
            bool upright = false;
            if (ChapterNet.Instance != null)
            {
                float top = ChapterNet.Instance.SurfaceAt(p);
                // NaN means there is no surface here. Otherwise the crew member stands upright
                // when the surface is over 1.05 m above the feet.
                upright = !float.IsNaN(top) && top - p.y > 1.05f;
            }
            bool haul = false;
            // Hauling means being within 1.8 m of another downed player whose rescue has started.
            // Squared distances avoid a square root.
            foreach (var other in PlayerSurvival.All)
                if (other != null && other.IsSpawned && other.gameObject != gameObject && other.Downed.Value
                    && other.RescueProgress.Value > 0 && (other.transform.position - p).sqrMagnitude < 1.8f * 1.8f)
                { haul = true; break; }
            return CrewPoses.Pick(climbing, passage, upright, player.Dragging, haul, (CrewGesture)player.Gesture.Value);
        }

        void Awake()
        {
            previous = transform.position;
            player = GetComponent<NetworkPlayer>();
        }

        public void SetColour(Color colour)
        {
            foreach (var renderer in Suit) if (renderer != null) renderer.material.color = colour;
            // Le rig animé aussi, teinté légèrement pour garder ses textures lisibles.
            if (Animated != null)
                foreach (var renderer in Animated.GetComponentsInChildren<Renderer>())
                    renderer.material.color = Color.Lerp(Color.white, colour, 0.28f);
        }

        void LateUpdate()
        {
            // Down means spawned but unable to act, or the test override is set.
            bool down = (player != null && player.IsSpawned && !player.CanAct) || TestDown;
            if (Animated != null)
            {
                // Vitesse mesurée d'une trame à l'autre, lissée ; un saut de plus de 12 m/s
                // (téléportation, correction de position) compte pour zéro.
                var step = transform.position - previous;
                previous = transform.position;
                // The floor of 1 ms avoids dividing by zero on a frame with no elapsed time.
                float dt = Mathf.Max(0.001f, Time.deltaTime);
                var flat = step; flat.y = 0f;
                float mesure = flat.magnitude / dt;
                // The smoothing factor is deltaTime × 10, which Lerp clamps to 1. At 60 fps it is
                // about 0.17 per frame.
                speed = Mathf.Lerp(speed, mesure > 12f ? 0f : mesure, Time.deltaTime * 10f);
                // Signed vertical speed, with jumps over 12 m/s counted as zero like the
                // horizontal speed.
                climbSpeed = Mathf.Lerp(climbSpeed, Mathf.Abs(step.y / dt) > 12f ? 0f : step.y / dt, Time.deltaTime * 10f);
                Animated.SetFloat(SpeedId, down ? 0f : speed);
                Animated.SetBool(DownId, down);
                if (Posed)
                {
                    var pose = !down
                        ? (TestPose >= 0 ? (CrewPose)TestPose : CurrentPose(out _))
                        : CrewPose.Ground;
                    Animated.SetInteger(PoseId, (int)pose);
                    // A forced test pose always plays at climb rate 1.
                    Animated.SetFloat(ClimbId, TestPose >= 0 ? 1f : CrewPoses.ClimbRate(climbSpeed, pose));
                }
                // The rig replaces the procedural limbs, so the leg and arm transforms below are
                // never touched in this case.
                return;
            }
            if (VisualRoot != null)
            {
                VisualRoot.localRotation = Quaternion.Slerp(VisualRoot.localRotation,
                    Quaternion.Euler(0f, 0f, down ? 75f : 0f), Time.deltaTime * 8f);
                VisualRoot.localPosition = Vector3.Lerp(VisualRoot.localPosition,
                    down ? new Vector3(0.6f, 0.25f, 0f) : Vector3.zero, Time.deltaTime * 8f);
            }
            // Même mesure que pour l'Animator : horizontale, plafonnée, lissée.
            var delta = transform.position - previous;
            delta.y = 0f;
            previous = transform.position;
            float measured = delta.magnitude / Mathf.Max(0.001f, Time.deltaTime);
            speed = Mathf.Lerp(speed, measured > 12f ? 0f : measured, Time.deltaTime * 12f);
            stride += speed * Time.deltaTime * 3f;
            // Swing reaches its full 27° from 2 m/s upward. At 1 m/s it peaks at 13.5°.
            float swing = Mathf.Sin(stride) * Mathf.Clamp01(speed / 2f) * 27f;
            LeftLeg.localRotation = Quaternion.Euler(swing, 0f, 0f);
            RightLeg.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            // The Count check guards the index. A slot holding ulong.MaxValue is empty.
            bool carrying = player != null && player.IsSpawned && player.Inventory.Count > player.SelectedSlot.Value &&
                             player.Inventory[player.SelectedSlot.Value] != ulong.MaxValue;
            LeftArm.localRotation = Quaternion.Euler(-swing * 0.7f, 0f, 0f);
            RightArm.localRotation = Quaternion.Euler(carrying ? -65f : swing * 0.7f, 0f, carrying ? -12f : 0f);
        }
        /// Forçages d'essai : la pose par indice (-1 = aucune) et l'état à terre.
        internal static int TestPose = -1;
        internal static bool TestDown;
    }
}
