/*
 * Builds every seed-dependent answer for the Complex puzzle: codes, dial settings, item positions,
 * active leaks, water surges and starting water levels. It also holds the fixed tables of
 * stations, branches and names. FromSeed runs Build once, drawing every random value from one
 * xorshift stream in a fixed order, so the same seed always gives the same content. The hint,
 * document and console text methods then read those stored values, so each clue agrees with its
 * answer. For keeps the most recently built instance and returns it while the seed stays the same.
 */
using System;
using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Le contenu spécifique du Complexe : une énigme en quatre branches, tirée du seed.
    ///
    ///    1. Trouver la sortie       — console d'évacuation du carrefour.
    ///    2. Obtenir l'autorisation   — note et serrure de la cabine, coffre des archives, puis
    ///       armer au centre de contrôle et confirmer à la console du carrefour.
    ///    3. Alimenter la porte       — cellule de l'entrepôt, code de démarrage tiré de trois
    ///       relevés, répartition des unités (SORTIE 4).
    ///    4. Assécher le puits        — volant de la serre, vanne de transfert de la filtration,
    ///       puis programme de purge réglé dans la chambre froide, porte fermée.
    /// </summary>
    public sealed class ComplexContent
    {
        public const int Keypads = 2;
        public const int DialPuzzles = 3;
        public const int Leaks = 6;
        /// <summary>
        /// Puzzle indices shared by DialNames and DialSolution: 0 is the vault, 1 is the purge
        /// program, and 2 selects only the power names.
        /// </summary>
        public const int VaultDials = 0;
        public const int PurgeDials = 1;
        public const int PowerDials = 2;

        /// <summary>
        /// Leak numbers 0 to 5 map onto the six Leak entries at the end of Stations, so leak 0 is
        /// station 19 and leak 5 is station 24.
        /// </summary>
        public static int StationOfLeak(int leak) => 19 + leak;
        // Répartition des six unités : SORTIE, POMPE, PORTES.
        public const int ExitPowerNeeded = 4;
        public const int PumpPowerNeeded = 2;
        public const int DoorPowerNeeded = 2;
        public const int ValveTarget = 15; // chambre froide, où le puits se vide

        // Codes : la cabine (matricule lu à l'envers), puis le démarrage (trois relevés dans
        // l'ordre donné par la plaque du générateur).
        public readonly int[] KeypadCodes = new int[Keypads];

        // Les consignes donnent des RELATIONS entre cadrans, jamais un réglage lu tel quel :
        //   [double] = 2 × [référence] et [décalé] = [référence] + offset
        // avec base ∈ {1, 2} et offset choisi PAR CADRAN. Seuls le coffre et la purge en ont.
        public readonly int[,] DialSolution = new int[2, 3];
        // Les invariants de chaque cadran : le cadran-double vaut 2 × base, le [décalé] vaut
        // base + offset.
        readonly int[] dialBase = new int[2];
        /// <summary>
        /// For each dial puzzle, these store which drawer holds the base, which holds the double,
        /// which holds the shifted value, the signed offset and the expected sum. SolvesDials and
        /// Relations read them.
        /// </summary>
        readonly int[] dialDouble = new int[2];
        readonly int[] dialOffsetChannel = new int[2];
        readonly int[] dialOffset = new int[2];
        readonly int[] dialTotal = new int[2];

        /// <summary>
        /// Three distinct digits from 1 to 9. The cabin code is these digits in reverse order.
        /// </summary>
        public readonly int[] Badge = new int[3];
        // Les trois relevés de maintenance (PRESSION, TEMPÉRATURE, DÉBIT).
        readonly int[] gauges = new int[3];
        // Ordre dans lequel la plaque du générateur demande les relevés ; c'est cet ORDRE qui
        // sert au code de démarrage.
        readonly int[] gaugeOrder = new int[3];

        public readonly Vector3[] ItemPositions = new Vector3[ItemSpots.Length];
        public readonly ItemKind[] ItemKinds = new ItemKind[ItemSpots.Length];
        /// <summary>
        /// Bit n set means leak n is active. Phase 1 keeps every phase 0 leak and adds one more.
        /// </summary>
        public readonly int[] ActiveLeaksFor = new int[2]; // bitmask des fuites actives par phase
        public readonly int[] SurgeTick = new int[2];
        public readonly int[] SurgeRoom = new int[2];
        // Eau initiale par salle : valeurs du plan, variées selon le seed sauf pour les
        // premières salles, la salle 6 et la chambre froide.
        public readonly int[] StartWater = new int[ComplexLayout.RoomCount];

        /// <summary>
        /// Only FromSeed calls this constructor, and it runs Build straight after, so no instance
        /// is ever seen unbuilt.
        /// </summary>
        private ComplexContent(int seed) => Seed = seed;
        public readonly int Seed;
        public const int RelayWindowTicks = 90; // 18 s of the complex at 5 Hz

        // Cache per-seed: For() returns the same instance while the seed is stable.
        static ComplexContent cached;
        /// <summary>
        /// A null cache fails the comparison and triggers a build. The cache holds one entry, so
        /// switching back and forth between two seeds rebuilds every time.
        /// </summary>
        public static ComplexContent For(int seed) =>
            cached?.Seed == seed ? cached : (cached = FromSeed(seed));
        public static ComplexContent FromSeed(int seed)
        {
            var c = new ComplexContent(seed);
            c.Build();
            return c;
        }

        void Build()
        {
            // Mixes the seed into a 32-bit state with wrapping arithmetic. Every value below comes
            // from Next in call order, so adding, removing or reordering a Next call changes all
            // later draws for every seed.
            uint state = unchecked((uint)((Seed + 7919) * (int)0x9E3779B1 ^ (int)0x85EBCA6B));
            int Next(int count) { state ^= state << 13; state ^= state >> 17; state ^= state << 5; return (int)(state % (uint)count); }
            // A zero state would stay zero under xorshift and every draw would return 0, so it is
            // forced to 1 before the first draw.
            if (state == 0) state = 1;
            int[] unitDigits = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
            // Partial Fisher–Yates shuffle that leaves three distinct digits in the first slots.
            // Example: badge 3, 7, 1 gives cabin code 1·100 + 7·10 + 3 = 173.
            for (int i = 0; i < 3; i++) { int j = i + Next(9 - i); (unitDigits[i], unitDigits[j]) = (unitDigits[j], unitDigits[i]); }
            Badge[0] = unitDigits[0]; Badge[1] = unitDigits[1]; Badge[2] = unitDigits[2];
            KeypadCodes[0] = Badge[2] * 100 + Badge[1] * 10 + Badge[0];
            // Relevés de maintenance, puis ordre de lecture demandé par la plaque.
            for (int i = 0; i < 3; i++) { int j = i + Next(9 - i); (unitDigits[i], unitDigits[j]) = (unitDigits[j], unitDigits[i]); }
            gauges[0] = unitDigits[0]; gauges[1] = unitDigits[1]; gauges[2] = unitDigits[2];
            var gaugeChannels = new[] { 0, 1, 2 };
            // Draws the order in which the plate asks for the readings. If the order comes out as
            // 0, 1, 2, the last two are swapped to give 0, 2, 1.
            for (int i = 0; i < 2; i++) { int j = i + Next(3 - i); (gaugeChannels[i], gaugeChannels[j]) = (gaugeChannels[j], gaugeChannels[i]); }
            // Jamais l'ordre naturel des relevés.
            if (gaugeChannels[0] == 0 && gaugeChannels[1] == 1) (gaugeChannels[1], gaugeChannels[2]) = (gaugeChannels[2], gaugeChannels[1]);
            Array.Copy(gaugeChannels, gaugeOrder, 3);
            // Builds the start code from the readings in plate order. Example: gauges 5, 8, 2 and
            // order 2, 0, 1 give 2·100 + 5·10 + 8 = 258.
            KeypadCodes[1] = gauges[gaugeChannels[0]] * 100 + gauges[gaugeChannels[1]] * 10 + gauges[gaugeChannels[2]];
            for (int puzzle = 0; puzzle < 2; puzzle++)
            {
                // Une permutation dédiée : base, cadran-double et cadran-décalé sont toujours
                // trois tiroirs distincts.
                var channels = new[] { 0, 1, 2 };
                // Gives the three roles to three different drawers, so no drawer carries two
                // constraints.
                for (int i = 0; i < 2; i++) { int j = i + Next(3 - i); (channels[i], channels[j]) = (channels[j], channels[i]); }
                int b = 1 + Next(2);                        // base ∈ {1, 2}
                // The offsets keep the shifted value apart from the base and the double. With base
                // 1 it can be 3, 4 or 5. With base 2 it can be 1, 3 or 5, never 2 or 4.
                int[] offsets = b == 1 ? new[] { 2, 3, 4 } : new[] { -1, 1, 3 };   // les trois réglages restent distincts
                int off = offsets[Next(offsets.Length)];
                int baseChannel = channels[0], doubleChannel = channels[1], offsetChannel = channels[2];
                dialBase[puzzle] = baseChannel; dialDouble[puzzle] = doubleChannel; dialOffsetChannel[puzzle] = offsetChannel; dialOffset[puzzle] = off;
                DialSolution[puzzle, baseChannel] = b;
                DialSolution[puzzle, doubleChannel] = 2 * b;
                DialSolution[puzzle, offsetChannel] = b + off;
                // The sum is b + 2b + (b + off). Example: b = 2 and off = −1 set the drawers to 2,
                // 4 and 1, for a total of 7.
                dialTotal[puzzle] = 4 * b + off;
            }
            // Each item takes one of its own candidate positions, drawn independently of the other
            // items.
            for (int i = 0; i < ItemSpots.Length; i++)
            {
                ItemKinds[i] = ItemSpots[i].Item1;
                ItemPositions[i] = ItemSpots[i].Item2[Next(ItemSpots[i].Item2.Length)];
            }
            // Deux fuites actives en première phase, une de plus en seconde phase.
            var leaks = new[] { 0, 1, 2, 3, 4, 5 };
            // A partial shuffle picks three distinct leaks. Example: draws 3, 0 and 5 give phase 0
            // mask 0b001001 = 9 and phase 1 mask 0b101001 = 41.
            for (int i = 0; i < 3; i++) { int j = i + Next(6 - i); (leaks[i], leaks[j]) = (leaks[j], leaks[i]); }
            ActiveLeaksFor[0] = (1 << leaks[0]) | (1 << leaks[1]);
            ActiveLeaksFor[1] = ActiveLeaksFor[0] | (1 << leaks[2]);
            // The first surge falls on tick 600 to 840 and the second on tick 1320 to 1620, both
            // in steps of 60. The two surge rooms are always 12 and 13 in one order or the other.
            SurgeTick[0] = 600 + Next(5) * 60; SurgeTick[1] = 1320 + Next(6) * 60;
            SurgeRoom[0] = Next(2) == 0 ? 12 : 13; SurgeRoom[1] = SurgeRoom[0] == 12 ? 13 : 12;
            for (int i = 0; i < StartWater.Length; i++)
            {
                int water = ComplexLayout.Rooms[i].StartWater;
                // Rooms 0–3, room 6 and the cold room keep their plan value, and Next is called
                // only for the other rooms. The others shift by −20 to +20 in steps of 10, clamped
                // to 0–400. Example: a plan value of 390 with +20 becomes 400.
                if (i >= 4 && i != 6 && i != ValveTarget) water = System.Math.Clamp(water + (Next(5) - 2) * 10, 0, 400);
                StartWater[i] = water;
            }
            // Seed 0 restores plan water levels after all draws are done. Every other seeded value
            // for seed 0 is still random.
            if (Seed == 0) for (int i = 0; i < StartWater.Length; i++) StartWater[i] = ComplexLayout.Rooms[i].StartWater;
        }

        /// <summary>
        /// Checks the relations and the sum rather than comparing with DialSolution. Together they
        /// fix the base: 4x + offset = total has one solution. So only the stored setting passes.
        /// Example: total 7 with offset −1 forces x = 2, so the drawers must read 2, 4 and 1.
        /// </summary>
        public bool SolvesDials(int puzzle, int a, int b, int c)
        {
            var values = new[] { a, b, c };
            return values[0] + values[1] + values[2] == dialTotal[puzzle]
                && values[dialDouble[puzzle]] == values[dialBase[puzzle]] * 2
                && values[dialOffsetChannel[puzzle]] == values[dialBase[puzzle]] + dialOffset[puzzle];
        }

        /// <summary>
        /// Any value other than 1–3 reads as "quatre". The offsets used have absolute values 1–4,
        /// so every case gets the right word.
        /// </summary>
        static string Units(int n) => n switch
        {
            1 => "un",
            2 => "deux",
            3 => "trois",
            _ => "quatre",
        };

        /// <summary>
        /// Produces the two relation lines that documents 2 and 6 print. An offset is never zero,
        /// so the word is always either "plus" or "moins".
        /// </summary>
        string Relations(int p, string unit)
        {
            var names = DialNames(p);
            return names[dialDouble[p]] + " : deux fois " + names[dialBase[p]] + ".\n"
                 + names[dialOffsetChannel[p]] + " : " + names[dialBase[p]] + " "
                 + (dialOffset[p] > 0 ? "plus" : "moins") + " " + Units(System.Math.Abs(dialOffset[p])) + " " + unit + ".";
        }

        /// <summary>
        /// The array index is the station number used by HintTarget, StationOfLeak and ValveTarget.
        /// The trailing number on Document entries matches the case numbers in DocumentText. On the
        /// Keypad and Dials entries it matches the KeypadCodes index and the puzzle index.
        /// </summary>
        public static readonly StationDef[] Stations =
        {
            new StationDef(StationKind.ExitConsole, 5, 9.6f, 29.2f, 's', "Console d'évacuation"),            // station 0
            new StationDef(StationKind.Document, 7, -16.6f, 28.8f, 's', "Note du chef d'équipe", 0),   // 1
            new StationDef(StationKind.Keypad, 7, -11.6f, 19.6f, 'n', "Serrure de la cabine"),          // 2
            new StationDef(StationKind.Document, 8, -13f, 11.2f, 'n', "Carnet du chef", 1),            // 3
            new StationDef(StationKind.Document, 9, -29.2f, 21f, 'e', "Registre des archives", 2),     // 4
            new StationDef(StationKind.Dials, 9, -24f, 29.2f, 's', "Coffre des archives"),                  // 5
            new StationDef(StationKind.Relay, 10, -9f, 39.2f, 's', "Autorisation d'évacuation"),                // 6
            new StationDef(StationKind.Document, 10, -15.5f, 39.2f, 's', "Procédure d'évacuation", 3),         // 7
            new StationDef(StationKind.Document, 11, 29.2f, 27.6f, 'w', "Plaque du générateur", 4),          // 8
            new StationDef(StationKind.Receptacle, 11, 29.2f, 22f, 'w', "Générateur", 5),               // 9
            new StationDef(StationKind.Keypad, 11, 29.2f, 24.8f, 'w', "Démarrage du générateur", 1), // 10
            new StationDef(StationKind.Distribution, 11, 21f, 19.6f, 'n', "Répartiteur d'énergie", 2),      // 11
            new StationDef(StationKind.Document, 12, 29.2f, 14f, 'w', "Relevé de maintenance", 5),                 // 12
            new StationDef(StationKind.Receptacle, 14, 20.8f, 51.2f, 's', "Vanne de transfert", 6),        // 13
            new StationDef(StationKind.Pump, 14, 14.4f, 51.2f, 's', "Pompe du Complexe"),               // 14
            new StationDef(StationKind.Dials, 15, 1.2f, 45.5f, 'e', "Programme de purge", 1),              // 15
            new StationDef(StationKind.Document, 15, 6f, 51.2f, 's', "Consignes de la chambre froide", 6), // 16
            new StationDef(StationKind.Document, 14, 21.2f, 46.4f, 'w', "Schéma de filtration", 7),    // 17
            new StationDef(StationKind.Document, 13, 29.2f, 40f, 'w', "Journal de la botaniste", 8),               // 18
            new StationDef(StationKind.Leak, 5, -5.2f, 19.6f, 'n', "Conduite fissurée"),                // 19
            new StationDef(StationKind.Leak, 7, -7.6f, 28.8f, 's', "Conduite fissurée", 1),             // 20
            new StationDef(StationKind.Leak, 11, 19.6f, 29.2f, 's', "Conduite fissurée", 2),            // 21
            new StationDef(StationKind.Leak, 13, 13.6f, 42.8f, 'e', "Conduite fissurée", 3),               // 22
            new StationDef(StationKind.Leak, 9, -29.2f, 28.8f, 'e', "Conduite fissurée", 4),            // 23
            new StationDef(StationKind.Leak, 4, -1.2f, 11.4f, 'e', "Conduite fissurée", 5),                // 24
            new StationDef(StationKind.Supervision, 10, -3.6f, 39.2f, 's', "Supervision des compartiments"), // 25
        };

        public static readonly int[] KeypadLink = { 4, -1 };
        static readonly string[] DialNames0 = { "ROUGE", "BLEU", "GRIS" };
        static readonly string[] DialNames1 = { "COMPRESSEUR", "VIDANGE", "DÉGIVRAGE" };
        public static readonly string[] PowerNames = { "SORTIE", "POMPE", "PORTES" };
        /// <summary>
        /// Puzzle 0 and puzzle 1 have their own names. Any other index, such as PowerDials, falls
        /// back to the power line names.
        /// </summary>
        public static string[] DialNames(int puzzle) => puzzle == 0 ? DialNames0 : puzzle == 1 ? DialNames1 : PowerNames;
        // Positions tirées indépendamment par pièce : deux badges, la cellule et le volant.
        static readonly (ItemKind, Vector3[])[] ItemSpots =
        {
            (ItemKind.Badge1, new Vector3[] { new(-1f, 0.8f, 16.6f), new(10f, 0.8f, 16.8f), new(16.8f, 0.8f, 11.4f) }),
            (ItemKind.Badge2, new Vector3[] { new(-16.8f, 0.8f, 12f), new(-13.2f, 0.8f, 16.6f) }),
            (ItemKind.Cell, new Vector3[] { new(28.6f, 0.8f, 11.4f), new(20.2f, 0.8f, 16.6f), new(26f, 0.8f, 16.8f) }),
            (ItemKind.Wheel, new Vector3[] { new(13.6f, 0.8f, 32f), new(28.6f, 0.8f, 32f), new(21f, 0.8f, 42.8f) }),
        };

        /// <summary>
        /// The level 3 badge has one fixed position and is not drawn from the seed, unlike the
        /// items in ItemSpots.
        /// </summary>
        public static readonly Vector3 Badge3Spot = new(-24f, 0.8f, 27.6f);
        static readonly string[] GaugeNames = { "PRESSION", "TEMPÉRATURE", "DÉBIT" };

        /// <summary>
        /// Row order matches BranchTitles. Each row lists the steps of that branch in the order the
        /// player meets them.
        /// </summary>
        public static readonly ComplexStep[][] Branches =
        {
            new[] { ComplexStep.Threshold, ComplexStep.ReadExit },
            new[] { ComplexStep.CabinCode, ComplexStep.Vault, ComplexStep.Authorize },
            new[] { ComplexStep.FindCell, ComplexStep.StartGenerator, ComplexStep.Allocate },
            new[] { ComplexStep.FindWheel, ComplexStep.OpenValve, ComplexStep.Purge },
        };
        public static readonly string[] BranchTitles =
        {
            "Trouver la sortie du Complexe",
            "Obtenir l'autorisation d'évacuer",
            "Alimenter la porte d'évacuation",
            "Assécher le puits d'évacuation",
        };

        // Cible d'une étape : (salle, station, item) ; -1 quand aucune station n'est visée.
        public (int room, int station, ItemKind? item) HintTarget(ComplexStep step) => step switch
        {
            ComplexStep.Threshold => (4, -1, ItemKind.Badge1),
            ComplexStep.ReadExit => (5, 0, null),
            ComplexStep.CabinCode => (7, 1, null),
            ComplexStep.Vault => (9, 5, null),
            ComplexStep.Authorize => (10, 6, null),
            ComplexStep.FindCell => (12, -1, ItemKind.Cell),
            ComplexStep.StartGenerator => (11, 10, null),
            ComplexStep.Allocate => (11, 11, null),
            ComplexStep.FindWheel => (13, -1, ItemKind.Wheel),
            ComplexStep.OpenValve => (14, 13, null),
            ComplexStep.Purge => (ValveTarget, ValveTarget, null),
            _ => (6, -1, null),
        };

        /// <summary>
        /// The detail grows with the level. Level 1 or less names only the room, level 2 gives a
        /// general clue, and level 3 or more gives the seeded answer itself.
        /// </summary>
        public string HintText(ComplexStep step, int level)
        {
            // Au premier appui, seulement une direction ; l'indication précise vient ensuite.
            var (room, _, _) = HintTarget(step);
            if (level <= 1) return $"Cherchez du côté de : {ComplexLayout.Name(room)}.";
            if (level == 2) return step switch
            {
                ComplexStep.Threshold => "Un badge de niveau 1 traîne dans la galerie d'accès.",
                ComplexStep.ReadExit => "La console à côté de la grande porte nord du carrefour explique la sortie.",
                ComplexStep.CabinCode => "La note posée dans les quartiers donne le code de la cabine.",
                ComplexStep.Vault => "Le registre des archives et le carnet de la cabine décrivent le coffre.",
                ComplexStep.Authorize => "Armez au centre de contrôle, puis confirmez à la console du carrefour.",
                ComplexStep.FindCell => "Une cellule d'énergie est rangée dans l'entrepôt, sous l'eau.",
                ComplexStep.StartGenerator => "Le code de démarrage se lit en croisant la plaque du générateur et le relevé de l'entrepôt.",
                ComplexStep.Allocate => "Au répartiteur, la ligne SORTIE doit recevoir 4 unités.",
                ComplexStep.FindWheel => "La botaniste a emprunté le volant de la vanne : il est dans la serre.",
                ComplexStep.OpenValve => "Le volant se monte sur la vanne de transfert de la filtration.",
                ComplexStep.Purge => "Le programme de purge se règle dans la chambre froide, porte fermée.",
                _ => ""
            };
            return step switch
            {
                ComplexStep.Threshold => "Prenez le badge 1 dans la galerie d'accès et ouvrez la porte du carrefour.",
                ComplexStep.ReadExit => "Lisez la console d'évacuation du carrefour (E).",
                ComplexStep.CabinCode => $"Code de la cabine : {KeypadCodes[0]}.",
                ComplexStep.Vault => $"Coffre : ROUGE {DialSolution[0, 0]} · BLEU {DialSolution[0, 1]} · GRIS {DialSolution[0, 2]}.",
                ComplexStep.Authorize => "Armez l'autorisation au centre de contrôle, puis confirmez à la console du carrefour en moins de 45 s.",
                ComplexStep.FindCell => "Prenez la cellule dans l'entrepôt et insérez-la dans le générateur de la salle des machines.",
                ComplexStep.StartGenerator => $"Code de démarrage : {KeypadCodes[1]}.",
                ComplexStep.Allocate => "Répartiteur : SORTIE 4, puis 2 au choix (POMPE ou PORTES). Gardez la salle des machines sous 75 %.",
                ComplexStep.FindWheel => "Le volant est dans la serre ; portez-le à la vanne de transfert de la filtration.",
                ComplexStep.OpenValve => "Insérez le volant dans la vanne de transfert (filtration) : le puits se vide dans la chambre froide.",
                ComplexStep.Purge => $"Purge : COMPRESSEUR {DialSolution[1, 0]} · VIDANGE {DialSolution[1, 1]} · DÉGIVRAGE {DialSolution[1, 2]}, porte de la chambre froide fermée.",
                _ => ""
            };
        }

        /// <summary>
        /// Each answer is split across two documents. The note gives the badge digits in forward
        /// order while the code uses them reversed. The notebook gives the vault total and the
        /// register gives the relations. The plate gives the reading order and the maintenance
        /// sheet gives the values. Any number not matched here returns the botanist's journal.
        /// </summary>
        public string DocumentText(int doc) => doc switch
        {
            0 => $"Varga — chef d'équipe\n\nJ'ai changé le code de ma cabine après le vol de cafés. C'est mon matricule lu à l'envers.\n\nMatricule : {Badge[0]} - {Badge[1]} - {Badge[2]}",
            1 => $"Carnet du chef\n\nCoffre des archives : {dialTotal[0]} dossiers en tout, rangés dans les tiroirs ROUGE, BLEU et GRIS. "
               + "Le registre sur place dit comment ils sont répartis.\n\nMon badge de niveau 3 est dans le coffre.",
            2 => "Registre des archives\n\nRépartition des dossiers du coffre :\n" + Relations(0, "dossier(s)")
               + "\n\nRégler chaque tiroir sur son nombre de dossiers ouvre le coffre.",
            3 => "Procédure d'évacuation\n\nL'autorisation se donne en deux temps :\n"
               + "1. Armer ici, badge de niveau 3 sur soi.\n"
               + "2. Confirmer à la console d'évacuation du carrefour avant 45 secondes.\n\n"
               + "Armer l'autorisation déverrouille aussi le passage direct vers le carrefour.",
            4 => "Plaque du générateur\n\nDémarrage manuel :\n"
               + "1. Insérer une cellule d'énergie (secours : 3 unités).\n"
               + $"2. Saisir le code : les relevés {GaugeNames[gaugeOrder[0]]}, {GaugeNames[gaugeOrder[1]]} puis {GaugeNames[gaugeOrder[2]]} de la dernière maintenance, un chiffre chacun.\n"
               + "Puissance nominale : 6 unités. Salle à garder sous 75 % d'eau.",
            5 => $"Relevé de maintenance — générateur\n\n"
               + $"PRESSION : {gauges[0]}\nTEMPÉRATURE : {gauges[1]}\nDÉBIT : {gauges[2]}\n\n"
               + "Cellule de rechange : rangée dans l'entrepôt.",
            6 => "Consignes de la chambre froide\n\nProgramme de purge, réglage des trois étages :\n"
               + Relations(1, "palier(s)")
               + "\n\nLa purge ne fonctionne que porte de la chambre fermée.",
            7 => $"Schéma de filtration\n\nLa vanne de transfert relie le puits d'évacuation à la chambre froide. Son volant a été démonté pour les travaux de la serre.\n\nProgramme de purge : {dialTotal[1]} paliers au total.",
            _ => "Journal de la botaniste\n\nJour 212. Les lianes ont percé le plafond technique. J'ai emprunté le volant de la vanne de transfert pour couper l'arrosage, je le rendrai à la filtration.\n\nJour 213. L'eau monte dans le puits. Personne ne répond au contrôle.",
        };

        /// <summary>
        /// Returns an empty string until the console has been revealed.
        /// </summary>
        public string ExitConsoleText(bool revealed) => !revealed ? "" :
            "Porte d'évacuation — trois conditions, dans l'ordre de votre choix :\n\n• ÉNERGIE : 4 unités sur la ligne SORTIE.\n• AUTORISATION : à confirmer ici depuis le centre de contrôle (badge 3).\n• NIVEAU : puits d'évacuation sous 25 % d'eau.\n\nQuand les trois tiennent 18 s, la porte s'ouvre. Toute l'équipe doit rejoindre le puits.";
    }
}
