/*
 * Describes the facility layout as two immutable structs. Rooms are axis-aligned rectangles on the
 * ground plane with a starting water level and a light colour. Links are openings that join two
 * rooms, identified by index, at a given centre point.
 */
using UnityEngine;

namespace Submersion
{
    public readonly struct RoomDef
    {
        public readonly string Id, Name;
        public readonly float X0, Z0, X1, Z1; // rectangle au sol
        public readonly Biome Biome;
        public readonly int StartWater;      // permille au chargement
        public readonly Color Light;
        public RoomDef(string id, string name, float x0, float z0, float x1, float z1,
                       Biome biome, int water, Color light)
        { Id = id; Name = name; X0 = x0; Z0 = z0; X1 = x1; Z1 = z1; Biome = biome; StartWater = water; Light = light; }

        public Vector3 Centre => new((X0 + X1) * 0.5f, 0f, (Z0 + Z1) * 0.5f);
        public Vector2 Size => new(X1 - X0, Z1 - Z0);
        /// <summary>
        /// The bounds are inclusive, and the margin widens the rectangle on all four sides. A
        /// negative margin shrinks it instead. Example: with X0 = 0 and margin 0.5, x = −0.5 still
        /// counts as inside.
        /// </summary>
        public bool Contains(Vector3 p, float margin = 0f) =>
            p.x >= X0 - margin && p.x <= X1 + margin && p.z >= Z0 - margin && p.z <= Z1 + margin;
    }

    public readonly struct LinkDef
    {
        public readonly int A, B;
        public readonly float X, Z;     // centre de l'ouverture
        public readonly bool AxisX;     // true : ouverture le long de X
        public readonly LinkKind Kind;
        public readonly LockKind Lock;
        public const float Width = 3f;  // largeur d'ouverture et de mur de passage
        public LinkDef(int a, int b, float x, float z, bool axisX, LinkKind kind, LockKind lockKind)
        { A = a; B = b; X = x; Z = z; AxisX = axisX; Kind = kind; Lock = lockKind; }
        public Vector3 Centre => new(X, 0f, Z);
        /// <summary>
        /// Passing A returns B. Any other value, including a room that is not on this link, returns
        /// A.
        /// </summary>
        public int Other(int room) => room == A ? B : A;
    }
}
