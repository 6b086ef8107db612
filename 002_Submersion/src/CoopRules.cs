using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Règles réseau pures. Elles vivent hors NetworkBehaviour pour être testables
    /// sans démarrer Unity Netcode ni charger de scène.
    /// </summary>
    public static class CoopRules
    {
        public const int MaxPlayers = 4;
        /// <summary>
        /// ulong.MaxValue marks an unused slot, and FreeSlot searches for exactly this value.
        /// </summary>
        public const ulong Empty = ulong.MaxValue;
        public const float Reach = 3f;
        public static int Capacity => 10;
        /// <summary>
        /// The build GUID is part of the protocol, so two different builds refuse each other.
        /// </summary>
        public static string Protocol => "echo-chapters-v1/" + Application.buildGUID;

        public static int FreeSlot(int count, System.Func<int, ulong> readSlot)
        {
            // Returns the first empty slot, or -1 when every slot is taken or count is zero or
            // negative.
            for (int i = 0; i < count; i++) if (readSlot(i) == Empty) return i;
            return -1;
        }

        public static bool Finite(Vector3 v) =>
            float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        public static bool InReach(Vector3 from, Vector3 to) =>
            Finite(from) && Finite(to) && (from - to).sqrMagnitude <= Reach * Reach;

        public static bool AcceptConnection(string protocol, int count, out string reason)
        {
            // The version is checked first. count is the number already connected, so the fifth
            // player is refused. An empty reason means the connection is accepted.
            reason = protocol != Protocol ? "Version du jeu différente de celle de l'hôte : prenez tous la même."
                : count >= MaxPlayers ? "La session est complète (4 joueurs)." : string.Empty;
            return reason.Length == 0;
        }

        public static Vector3 SpawnPosition(int index) => ChapterFlow.SpawnPosition(index);

        // « hôte:port » : le port n'est pris que s'il est valide et qu'il n'y a qu'un seul
        // deux-points ; sinon l'adresse reste entière, avec le port par défaut.
        public static (string Address, ushort Port) SplitAddress(string text, ushort port)
        {
            var value = (text ?? string.Empty).Trim();
            var colon = value.LastIndexOf(':');
            // "host:7777" gives ("host", 7777). "::1", "a:b:7777", ":7777", "host:0" and "host:x"
            // keep the whole text with the default port.
            if (colon > 0 && value.IndexOf(':') == colon && ushort.TryParse(value.Substring(colon + 1), out var forced) && forced > 0)
                return (value.Substring(0, colon).Trim(), forced);
            return (value, port);
        }
    }
}
