/*
 * Holds the fixed plan of a flooded complex: sixteen rooms as rectangles on the XZ plane, the
 * links joining them, and the passages inside the four-room sector. RoomAt turns a position into a
 * room index, and DoorAt turns it into a door number. LinkOfDoor and DoorRooms turn a door number
 * back into a link or a pair of rooms. The room constants, the order of Rooms and the raw indices
 * inside Links must all agree, because every lookup goes by array position.
 */
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Plan du complexe : les pièces, leurs liens et les passages entre les pièces d'un secteur.
    /// </summary>
    public static class ComplexLayout
    {
        /// <summary>
        /// Rooms 0 to 3 (Atelier to Sas) form the sector, and SectorLinks only pairs rooms from
        /// this range.
        /// </summary>
        public const int SectorRooms = 4;
        /// <summary>
        /// Each constant is the index of its room in Rooms; for example, Rooms[5] is the carrefour
        /// entry.
        /// </summary>
        public const int Atelier = 0;
        public const int Pompes = 1;
        public const int Reservoir = 2;
        public const int Sas = 3;
        public const int Entree = 4;
        public const int Carrefour = 5;
        public const int Sortie = 6;
        public const int Quartiers = 7;
        public const int Cabine = 8;
        public const int Archives = 9;
        public const int Controle = 10;
        public const int Machines = 11;
        public const int Entrepot = 12;
        public const int Serre = 13;
        public const int Filtration = 14;
        public const int Cryo = 15;
        public const float WallThickness = 0.4f;
        public const float CeilingHeight = 4f;
        public const float OpeningHeight = 3f;

        static Color Hex(uint rgb)
        {
            // Each channel is one byte scaled to 0–1, with alpha left at 1; for 0xD8ECFF, red is
            // 0xD8 = 216, giving 216/255 ≈ 0.85.
            return new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        }

        /// Zone de sortie finale, au fond du puits d'évacuation.
        public static bool InFinalExit(Vector3 p)
        {
            // The test is strict on y but inclusive on x and z, so a point exactly at z = 38.5
            // still counts.
            return p.x >= 2f && p.x <= 10f && p.z >= 33f && p.z <= 38.5f && p.y > -0.5f && p.y < 3f;
        }

        public static int RoomCount => Rooms.Length;

        public static string Name(int room)
        {
            // An index of -1 or one past the end yields the dash instead of throwing.
            if (room < 0 || room >= Rooms.Length) return "—";
            return Rooms[room].Name;
        }

        /// La pièce qui contient le point, sinon la plus proche.
        public static int RoomAt(Vector3 p)
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < Rooms.Length; i++)
            {
                var room = Rooms[i];
                // The distance outside the rectangle along x is zero when p.x lies between X0 and
                // X1; with X0 = 0.2, X1 = 9.75 and p.x = 12, dx is 2.25.
                float dx = Mathf.Max(room.X0 - p.x, 0f, p.x - room.X1);
                float dz = Mathf.Max(room.Z0 - p.z, 0f, p.z - room.Z1);
                // Squared distance is enough, since it is only compared and never shown.
                float distance = dx * dx + dz * dz;
                // A point inside or on the edge returns at once, so where rectangles touch, the
                // lower index wins; among outside points the strict comparison also keeps the
                // earlier room on ties.
                if (distance == 0f) return i;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// Portes 0 et 1 : les passages de secteur ; au-delà, 2 + l'indice du lien.
        public static int DoorAt(Vector3 p)
        {
            for (int i = 0; i < Links.Length; i++)
                if ((Links[i].Centre - new Vector3(p.x, 0f, p.z)).sqrMagnitude < 0.25f) return 2 + i;
            // Any point not near a link falls back to a sector passage by the sign of x, matching
            // the x = -5 and x = 5 passages in SectorLinks, so this method never returns -1.
            return p.x < 0f ? 0 : 1;
        }

        public static int LinkOfDoor(int door)
        {
            // For example, door 4 maps to link 2, while doors 0 and 1 map to -1.
            if (door < 2 || door - 2 >= Links.Length) return -1;
            return door - 2;
        }

        public static (int, int) DoorRooms(int door)
        {
            switch (door)
            {
                // These two pairs repeat the first two SectorLinks entries and must stay in step
                // with them.
                case 1: return (Pompes, Sas);
                case 0: return (Atelier, Reservoir);
            }
            // Doors from 2 upward are read straight from Links, so the argument must come from
            // DoorAt or stay below 2 + Links.Length.
            return (Links[door - 2].A, Links[door - 2].B);
        }

        /// <summary>
        /// Array order is the room numbering used by the constants and by every LinkDef; inserting
        /// or moving an entry renumbers rooms.
        /// </summary>
        public static readonly RoomDef[] Rooms =
        {
            new RoomDef("atelier", "Atelier", -9.75f, -9.75f, -0.2f, -0.2f, Biome.Hydraulique, 25, Hex(0xD8ECFF)),
            new RoomDef("pompes", "Pompes", 0.2f, -9.75f, 9.75f, -0.2f, Biome.Hydraulique, 120, Hex(0xD8ECFF)),
            new RoomDef("reservoir", "Réservoir", -9.75f, 0.2f, -0.2f, 9.75f, Biome.Hydraulique, 320, Hex(0xD8ECFF)),
            new RoomDef("sas", "Sas", 0.2f, 0.2f, 9.75f, 9.75f, Biome.Hydraulique, 220, Hex(0xD8ECFF)),
            new RoomDef("entree", "Galerie d'accès", -2f, 10.25f, 18f, 18f, Biome.Roche, 30, Hex(0xFFC98A)),
            new RoomDef("carrefour", "Carrefour", -6f, 18.4f, 18f, 30f, Biome.Technique, 20, Hex(0xCFE6FF)),
            new RoomDef("sortie", "Puits d'évacuation", 0f, 30.4f, 12f, 40f, Biome.Puits, 320, Hex(0x9FE8C8)),
            new RoomDef("quartiers", "Quartiers de l'équipage", -18f, 18.4f, -6.4f, 30f, Biome.Quartiers, 60, Hex(0xFFD7A8)),
            new RoomDef("cabine", "Cabine du chef", -18f, 10.25f, -12f, 18f, Biome.Quartiers, 20, Hex(0xFFC890)),
            new RoomDef("archives", "Archives", -30f, 18.4f, -18.4f, 30f, Biome.Archives, 40, Hex(0xFFE7B8)),
            new RoomDef("controle", "Centre de contrôle", -18f, 30.4f, -0.4f, 40f, Biome.Controle, 200, Hex(0x7FD6FF)),
            new RoomDef("machines", "Salle des machines", 18.4f, 18.4f, 30f, 30f, Biome.Machines, 180, Hex(0xFFB070)),
            new RoomDef("entrepot", "Entrepôt inondé", 18.4f, 10.25f, 30f, 18f, Biome.Machines, 300, Hex(0xFF9E5E)),
            new RoomDef("serre", "Serre botanique", 12.4f, 30.4f, 30f, 44f, Biome.Serre, 150, Hex(0xB8D0A0)),
            new RoomDef("filtration", "Station de filtration", 12.4f, 44.4f, 22f, 52f, Biome.Technique, 100, Hex(0xB8F0FF)),
            new RoomDef("cryo", "Chambre froide", 0f, 40.4f, 12f, 52f, Biome.Cryo, 0, Hex(0xA8D8FF)),
        };

        /// <summary>
        /// The first two numbers are indices into Rooms; for example, (4, 5) joins the access
        /// gallery to the carrefour. A link's position here fixes its door number as 2 + index, so
        /// reordering shifts door numbers.
        /// </summary>
        public static readonly LinkDef[] Links =
        {
            // hydraulique
            new LinkDef(3, 4, 5f, 10f, true, LinkKind.Door, LockKind.Airlock),
            // centre
            new LinkDef(4, 5, 6f, 18.2f, true, LinkKind.Door, LockKind.Badge1),
            new LinkDef(5, 6, 6f, 30.2f, true, LinkKind.Door, LockKind.Exit),
            // carrefour → quartiers → archives
            new LinkDef(5, 7, -6.2f, 24f, false, LinkKind.Door, LockKind.None),
            new LinkDef(7, 8, -15f, 18.2f, true, LinkKind.Door, LockKind.Code),
            new LinkDef(7, 9, -18.2f, 24f, false, LinkKind.Door, LockKind.Badge2),
            new LinkDef(7, 10, -12f, 30.2f, true, LinkKind.Door, LockKind.Badge3),
            new LinkDef(10, 5, -3f, 30.2f, true, LinkKind.Door, LockKind.Remote),
            // carrefour → machines → entrepôt → galerie
            new LinkDef(5, 11, 18.2f, 24f, false, LinkKind.Door, LockKind.None),
            new LinkDef(11, 12, 24f, 18.2f, true, LinkKind.Door, LockKind.None),
            new LinkDef(12, 4, 18.2f, 14f, false, LinkKind.Door, LockKind.Power),
            // étages profonds
            new LinkDef(5, 13, 15.2f, 30.2f, true, LinkKind.Door, LockKind.None),
            new LinkDef(13, 11, 24f, 30.2f, true, LinkKind.Door, LockKind.Power),
            new LinkDef(13, 14, 17f, 44.2f, true, LinkKind.Door, LockKind.None),
            new LinkDef(14, 15, 12.2f, 48f, false, LinkKind.Door, LockKind.None),
        };

        /// Liens d'un secteur : quatre passages entre ses quatre pièces.
        public static readonly (int, int, Vector3, bool, bool)[] SectorLinks =
        {
            (Atelier, Reservoir, new Vector3(-5f, 0f, 0f), true, true),
            (Pompes, Sas, new Vector3(5f, 0f, 0f), true, true),
            (Atelier, Pompes, new Vector3(0f, 0f, -5f), false, false),
            (Reservoir, Sas, new Vector3(0f, 0f, 5f), false, false),
        };
    }
}
