/*
 * Keeps every network room's water in one array, with a name-to-index map for lookups. The
 * constructor first gathers the rooms, then turns qualifying floor links into connections, so
 * connections always refer to rooms already in the network. Each connection stores its rooms'
 * array indices as well as their names. ResolveTransfers reads a snapshot of the levels and moves
 * water across open connections toward balance. Water can also be set, added or removed directly
 * between ticks.
 */
using System;
using System.Collections.Generic;

namespace Submersion.Model
{
    /// <summary>
    /// Réseau hydraulique : eau par salle (0-400 litres), circulation
    /// entre liaisons ouvertes et portes (2 / 5 litres par tic de 0,5 s).
    /// </summary>
    public sealed class HydraulicGraph
    {
        /// <summary>
        /// Full depth is 2.8 m at 400 litres, so GetDepthMetres gives 1.4 m for 200 litres.
        /// </summary>
        public const int Capacity = 400;
        public const double CapacityMetres = 2.8;
        public const double TickSeconds = 0.5;
        public const int PassageRate = 2;
        public const int DoorRate = 5;

        readonly Dictionary<string, int> roomIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly int[] water;
        readonly List<Connection> connections = new List<Connection>();
        /// <summary>
        /// Parallel to floor.Links: each entry holds the connection index built from that link, or
        /// -1 if the link produced none.
        /// </summary>
        readonly int[] linkConnections;

        public IReadOnlyList<string> RoomIds { get; }
        public IReadOnlyList<int> Water { get; }
        public IReadOnlyList<Connection> Connections { get; }

        /// <summary>
        /// Construit depuis les salles du niveau : toutes au niveau
        /// d'ouverture, sinon celles marquées <c>water</c>.
        /// </summary>
        public HydraulicGraph(FloorData floor, string openingFloor = "N-7")
        {
            if (floor == null) throw new ArgumentNullException(nameof(floor));
            var roomIds = new List<string>();
            var waterList = new List<int>();
            foreach (var room in floor.Rooms)
            {
                // On the opening floor every room joins, whatever its tags. A repeated room id
                // makes Dictionary.Add throw.
                if (floor.Id == openingFloor || room.HasTag("water"))
                {
                    if (room.Water < 0 || room.Water > Capacity)
                        throw new ArgumentOutOfRangeException(nameof(floor), "Eau hors limites : " + room.Id);
                    roomIndices.Add(room.Id, roomIds.Count);
                    roomIds.Add(room.Id);
                    waterList.Add(room.Water);
                }
            }
            water = waterList.ToArray();
            RoomIds = roomIds.AsReadOnly();
            Water = Array.AsReadOnly(water);
            Connections = connections.AsReadOnly();
            linkConnections = new int[floor.Links.Count];
            for (int i = 0; i < floor.Links.Count; i++)
            {
                linkConnections[i] = -1;
                var link = floor.Links[i];
                // Links that touch a room outside the network, or are neither open nor door, stay
                // at -1.
                if (!ContainsRoom(link.A) || !ContainsRoom(link.B)) continue;
                if (link.Type != "open" && link.Type != "door") continue;
                bool open = link.Type == "open";
                // Open passages start open at 2 litres per tick. Doors start closed at 5, until
                // SetConnectionOpen opens them.
                linkConnections[i] = AddConnection(link.A, link.B, open ? PassageRate : DoorRate, open, i);
            }
        }

        public bool ContainsRoom(string room) => room != null && roomIndices.ContainsKey(room);

        public int GetWater(string room) => water[RoomIndex(room)];

        public double GetDepthMetres(string room) => GetWater(room) * (CapacityMetres / Capacity);

        public void SetWater(string room, int amount)
        {
            int i = RoomIndex(room);
            if (amount < 0 || amount > Capacity) throw new ArgumentOutOfRangeException(nameof(amount));
            water[i] = amount;
        }

        /// <summary>Ajoute dans la limite de la capacité ; renvoie la quantité ajoutée.</summary>
        public int AddWater(string room, int amount)
        {
            int i = RoomIndex(room);
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            // The amount is clamped to the free space: with 390 litres, adding 30 adds 10 and
            // returns 10.
            int delta = Math.Min(amount, Capacity - water[i]);
            water[i] += delta;
            return delta;
        }

        public int RemoveWater(string room, int amount)
        {
            int i = RoomIndex(room);
            if (amount < 0) throw new ArgumentOutOfRangeException(nameof(amount));
            // Removal stops at empty: with 8 litres, removing 20 removes 8 and returns 8.
            int delta = Math.Min(amount, water[i]);
            water[i] -= delta;
            return delta;
        }

        public int ConnectionForLink(int floorLinkIndex) => linkConnections[floorLinkIndex];

        /// <summary>
        /// Connections added this way get FloorLinkIndex -1, so ConnectionForLink never returns
        /// them.
        /// </summary>
        public int AddConnection(string a, string b, int rate, bool open = false) =>
            AddConnection(a, b, rate, open, -1);

        int AddConnection(string a, string b, int rate, bool open, int link)
        {
            int ia = RoomIndex(a), ib = RoomIndex(b);
            if (ia == ib) throw new ArgumentException("Une conduite doit relier deux salles distinctes.");
            if (rate <= 0) throw new ArgumentOutOfRangeException(nameof(rate));
            connections.Add(new Connection(a, b, ia, ib, rate, open, link));
            return connections.Count - 1;
        }

        public void SetConnectionOpen(int connection, bool open) => connections[connection].IsOpen = open;

        int RoomIndex(string room)
        {
            if (!ContainsRoom(room)) throw new ArgumentException("Salle hors du réseau d'eau : " + room, nameof(room));
            return roomIndices[room];
        }

        /// <summary>
        /// Un tic : les transferts sont calculés sur les niveaux d'avant
        /// le tic, vers l'équilibre, puis appliqués ensemble.
        /// </summary>
        public void ResolveTransfers()
        {
            // Every decision reads this snapshot, so the order of the connections never changes
            // which levels are compared.
            var before = (int[])water.Clone();
            var takes = new int[water.Length];
            var gives = new int[water.Length];
            var flows = new List<Flow>(connections.Count);
            foreach (var connection in connections)
            {
                if (!connection.IsOpen) continue;
                // When both levels are equal, B is the source, but the half-difference is 0 and
                // nothing flows.
                int from = before[connection.A] > before[connection.B] ? connection.A : connection.B;
                int to = from == connection.A ? connection.B : connection.A;
                int already = 0;
                foreach (var flow in flows)
                    if (flow.From == from && flow.To == to) already += flow.Amount;
                // The flow is half the gap, minus what parallel connections already send the same
                // way, and at most the rate. For example, 100 and 20 give 40, so a passage moves 2
                // and a door 5. Integer division leaves a one-litre gap unmoved.
                int amount = Math.Min(connection.Rate, Math.Max(0, (before[from] - before[to]) / 2 - already));
                // takes caps the total a room gives at what it held before the tick, even across
                // several connections.
                amount = Math.Min(amount, before[from] - takes[from]);
                // gives keeps the receiving room at or below Capacity once all inflows are
                // counted.
                amount = Math.Min(amount, Capacity - before[to] - gives[to]);
                if (amount <= 0) continue;
                takes[from] += amount;
                gives[to] += amount;
                flows.Add(new Flow { From = from, To = to, Amount = amount });
            }
            // Flows are applied only after all are planned, so a room can both give and receive in
            // one tick.
            foreach (var flow in flows)
            {
                water[flow.From] -= flow.Amount;
                water[flow.To] += flow.Amount;
            }
        }

        struct Flow { public int From, To, Amount; }

        /// <summary>Conduite entre deux salles du réseau.</summary>
        public sealed class Connection
        {
            /// <summary>
            /// A and B are indices into the water array, and are used in place of the room names
            /// during transfers.
            /// </summary>
            internal readonly int A, B;
            public string RoomA { get; }
            public string RoomB { get; }
            public int Rate { get; }
            public int FloorLinkIndex { get; }
            public bool IsOpen { get; internal set; }
            internal Connection(string a, string b, int indexA, int indexB, int rate, bool open, int link)
            {
                RoomA = a; RoomB = b; A = indexA; B = indexB; Rate = rate;
                IsOpen = open; FloorLinkIndex = link;
            }
        }
    }
}
