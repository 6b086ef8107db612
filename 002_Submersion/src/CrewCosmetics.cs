/*
 * Dresses a networked diver from its synced look string. Update polls that string, and only when
 * it changes does Apply split it into per-slot ids, recolour the outfit, look up the rig's arm and
 * chest bones, and create or recolour two primitive pieces. LateUpdate then places those pieces on
 * the posed bones every frame, and hides them while any arm bone is missing. Init must run first,
 * because Update does nothing until a spawned owner is set.
 */
using System;
using System.Linq;
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
    /// The cosmetics a player equipped, shown on their diver: the outfit colour,
    /// a glowing brassard dressing the left arm and a patch sticker on the right,
    /// plus the owner's headlamp colour. Read from the synced Look value, so
    /// everyone sees them on the diver. Built from code on the rig's own bones.
    public sealed class CrewCosmetics : MonoBehaviour
    {
        NetworkPlayer player;
        CrewAppearance appearance;
        Color team;
        /// <summary>
        /// Holds the last look string applied. It starts null, so the first frame after spawn
        /// always applies.
        /// </summary>
        string shown;
        /// <summary>
        /// Piece creates these once and then reuses them, so later look changes only recolour them.
        /// </summary>
        GameObject band, sticker;
        Transform leftArm, leftElbow, rightArm, rightElbow, chest;

        public void Init(NetworkPlayer owner, Color teamColour)
        {
            player = owner;
            team = teamColour;
            appearance = GetComponent<CrewAppearance>();
        }

        void Update()
        {
            if (player == null || !player.IsSpawned) return;
            string look = player.Look.Value.ToString();
            if (look == shown) return;
            shown = look;
            // The comma list is read by position: 0 is the outfit, 1 the band, 2 the sticker and 3
            // the lamp.
            Apply(look.Split(','));
        }

        void Apply(string[] ids)
        {
            Animator anim;
            var catalog = CosmeticsStore.Catalog;
            // An id falls back to the slot's default when its position is past the end of the
            // list, when the catalog has no such id, or when the id belongs to another slot. With
            // ids "a,b", positions 2 and 3 always take their defaults.
            Cosmetic Pick(int i, string slot)
            {
                var c = i < ids.Length ? catalog.Find(ids[i]) : null;
                return c != null && c.Slot == slot ? c : catalog.Default(slot);
            }
            // This captures anim, which is only assigned further down, so every Bone call must
            // come after that assignment. Without a humanoid animator every bone is null.
            Transform Bone(HumanBodyBones bone)
                => anim != null && anim.isHuman ? anim.GetBoneTransform(bone) : null;
            var outfit = Pick(0, "combinaison");
            // The starter outfit wears the team colour.
            appearance?.SetColour(outfit == null || outfit.Unlock == "depart"
                ? team : CosmeticsStore.ColorOf(outfit, team));
            anim = appearance != null ? appearance.Animated : null;
            leftArm = Bone(HumanBodyBones.LeftUpperArm);
            leftElbow = Bone(HumanBodyBones.LeftLowerArm);
            rightArm = Bone(HumanBodyBones.RightUpperArm);
            rightElbow = Bone(HumanBodyBones.RightLowerArm);
            // A rig without a chest bone uses the spine. With neither, LateUpdate uses the
            // midpoint of the two shoulders instead.
            chest = Bone(HumanBodyBones.Chest) ?? Bone(HumanBodyBones.Spine);

            var bandStyle = Pick(1, "bande");
            var stickerStyle = Pick(2, "autocollant");
            // Size is applied only when a piece is first created, while colour and glow are
            // reapplied on every look change.
            band = Piece(band, "Brassard (cosmétique)", PrimitiveType.Cylinder,
                new Vector3(0.19f, 0.028f, 0.19f), CosmeticsStore.ColorOf(bandStyle, Color.grey), 0.3f);
            sticker = Piece(sticker, "Écusson (cosmétique)", PrimitiveType.Cylinder,
                new Vector3(0.075f, 0.004f, 0.075f), CosmeticsStore.ColorOf(stickerStyle, Color.white), 0.08f);

            Debug.Log($"CHAPTER_COSMETICS {player.OwnerClientId} : {string.Join(",", ids)} (os {(leftArm != null ? "oui" : "non")})");

            // Your own lamp style colours your headlamp.
            if (player.IsOwner) CondemnView.HeadlampColour =
                CosmeticsStore.ColorOf(Pick(3, "lampe"), new Color(1f, 0.96f, 0.88f));
        }

        /// <summary>
        /// This runs after animation has posed the rig, so the pieces follow this frame's bone
        /// positions.
        /// </summary>
        void LateUpdate()
        {
            // Both pieces need all four arm bones, and if any one is missing both stay hidden.
            bool ready = leftArm != null && leftElbow != null && rightArm != null && rightElbow != null;
            if (band != null) band.SetActive(ready);
            if (sticker != null) sticker.SetActive(ready);
            if (!ready) return;
            Vector3 chestAt = chest != null ? chest.position : (leftArm.position + rightArm.position) / 2f;

            if (band != null)
            {
                // The band sits 38% of the way from shoulder to elbow, with the cylinder's axis
                // turned along the upper arm.
                var bone = leftElbow.position - leftArm.position;
                band.transform.SetPositionAndRotation(
                    leftArm.position + bone * 0.38f,
                    Quaternion.FromToRotation(Vector3.up, bone.normalized));
            }
            if (sticker != null)
            {
                var bone = rightElbow.position - rightArm.position;
                // Out from the chest over the near side of the bicep: the patch
                // reads whichever way the diver is turned.
                var outward = Vector3.ProjectOnPlane(rightArm.position - chestAt, bone).normalized;
                // When the chest-to-shoulder direction runs along the bone, the projection is near
                // zero and normalizes to zero, so the root's right axis is used instead.
                if (outward.sqrMagnitude < 0.5f) outward = transform.right;
                // The patch sits 22% down the right upper arm and 0.085 outward, with the disc's
                // flat face turned outward.
                sticker.transform.SetPositionAndRotation(
                    rightArm.position + bone * 0.22f + outward * 0.085f,
                    Quaternion.FromToRotation(Vector3.up, outward));
            }
        }

        GameObject Piece(GameObject existing, string name, PrimitiveType shape, Vector3 size, Color colour, float glow)
        {
            var go = existing;
            if (go == null)
            {
                go = GameObject.CreatePrimitive(shape);
                go.name = name;
                // The collider is removed so the decorative piece never collides with anything.
                Destroy(go.GetComponent<Collider>());
                // Parenting without keeping the world pose makes the size a scale relative to the
                // diver's root.
                go.transform.SetParent(transform, false);
                go.transform.localScale = size;
                var renderer = go.GetComponent<Renderer>();
                // Each piece gets its own material, so recolouring one diver's piece leaves every
                // other piece alone.
                renderer.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var mat = go.GetComponent<Renderer>().material;
            mat.color = colour;
            mat.SetFloat("_Smoothness", 0.55f);
            mat.EnableKeyword("_EMISSION");
            // Emission is the colour scaled by glow, so the band at 0.3 glows brighter than the
            // sticker at 0.08.
            mat.SetColor("_EmissionColor", colour * glow);
            return go;
        }
    }
}
