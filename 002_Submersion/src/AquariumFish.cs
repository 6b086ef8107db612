/*
 * Moves an object back and forth along its local z axis around its starting position, with a small
 * vertical bob, and turns it to face the way it moves.
 */
using UnityEngine;
namespace Submersion
{
    /// Deterministic back-and-forth glide animation for aquarium ornaments.
    public sealed class AquariumFish : MonoBehaviour
    {
        public float HalfLength = 1.6f;
        public float Speed = 0.45f;
        Vector3 start;
        void Start()
        {
            start = transform.localPosition;
        }

        void Update()
        {
            float travel = HalfLength * 2f;
            // PingPong over twice HalfLength, shifted down, keeps the offset within ±HalfLength.
            // With the defaults this is ±1.6, and one pass takes about 7.1 s.
            float offset = Mathf.PingPong(Time.time * Speed, travel) - HalfLength;
            float bob = Mathf.Sin(Time.time * 1.3f) * 0.04f;
            transform.localPosition = start +
                new Vector3(0f, bob, offset);
            // The first half of each Repeat cycle matches PingPong rising, so the object faces 0°
            // while moving toward +z and 180° on the way back.
            bool going = Mathf.Repeat(Time.time * Speed, travel * 2f) < travel;
            transform.localRotation = Quaternion.Euler(0f,
                going ? 0f : 180f, 0f);
        }
    }
}
