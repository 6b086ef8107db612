using System;

namespace Submersion.Model
{
    /// <summary>
    /// Le carnet de bord des joueurs : qui a accepté ou annulé, réanimé
    /// ou été mis à terre combien de fois, par slot 0-3.
    /// </summary>
    public sealed class PlayerTally
    {
        /// <summary>
        /// Four slots, indexed 0 to 3. The recorders throw outside that range.
        /// </summary>
        private readonly int[] _accepted = new int[4];
        private readonly int[] _cancelled = new int[4];
        private readonly int[] _revived = new int[4];
        private readonly int[] _downed = new int[4];

        public void Accepted(int slot)
        {
            if (slot < 0 || slot > 3)
                throw new ArgumentOutOfRangeException(nameof(slot),
                    "Le slot doit être entre 0 et 3.");
            _accepted[slot]++;
        }

        public void Cancelled(int slot)
        {
            if (slot < 0 || slot > 3)
                throw new ArgumentOutOfRangeException(nameof(slot),
                    "Le slot doit être entre 0 et 3.");
            _cancelled[slot]++;
        }

        /// <summary>
        /// The getters index the array directly, so an out-of-range slot throws
        /// IndexOutOfRangeException.
        /// </summary>
        public int AcceptCount(int slot) => _accepted[slot];

        public int CancelCount(int slot) => _cancelled[slot];

        // Sauveteur = qui réanime un équipier, malchanceux = qui tombe
        // à terre.
        public void Revived(int slot)
        {
            if (slot < 0 || slot > 3)
                throw new ArgumentOutOfRangeException(nameof(slot),
                    "Le slot doit être entre 0 et 3.");
            _revived[slot]++;
        }

        public int ReviveCount(int slot) => _revived[slot];

        public void Downed(int slot)
        {
            if (slot < 0 || slot > 3)
                throw new ArgumentOutOfRangeException(nameof(slot),
                    "Le slot doit être entre 0 et 3.");
            _downed[slot]++;
        }

        public int DownCount(int slot) => _downed[slot];

        /// <summary>
        /// Le slot aux annulations les plus nombreuses, -1 s'il n'y en a
        /// aucune ; départage au slot le plus bas à égalité stricte.
        /// </summary>
        public int MostCancelling()
        {
            // Because best starts at 0, only a slot with at least one cancel can win. Strict >
            // keeps the lowest slot on a tie.
            int best = 0, bestSlot = -1;
            for (int p = 0; p < 4; p++)
                if (_cancelled[p] > best)
                {
                    best = _cancelled[p];
                    bestSlot = p;
                }
            return bestSlot;
        }

        /// <summary>
        /// Le joueur suivant en rond — le dernier regarde le premier.
        /// -1 en solo.
        /// </summary>
        public static int Other(int slot, int players)
        {
            // For example, slot 3 of 4 players gives 0. The slot is not checked against players.
            return players < 2 ? -1 : (slot + 1) % players;
        }
    }

    /// <summary>
    /// Les titres de fin de mission par joueur.
    /// </summary>
    public static class PlayerTitles
    {
        /// <summary>
        /// Titles are tested in priority order and the first match wins. One revive with three
        /// downs still gives the guardian title.
        /// </summary>
        public static string For(int revive, int down, int read, int door, int key, int hint)
        {
            if (revive >= 1)
                return revive == 1
                    ? "Ange gardien · a réanimé un équipier"
                    : $"Ange gardien · {revive} réanimations";
            if (down >= 2)
                return $"Poisson malchanceux · {down} fois à terre";
            if (key >= 2)
                return $"Mécanicien · {key} pièces posées";
            if (read >= 4)
                return $"Archiviste · {read} documents lus";
            if (door >= 6)
                return $"Ouvreur de portes · {door} portes ouvertes";
            if (hint >= 2)
                return $"Oreille d'ÉCHO · {hint} indices demandés";
            if (down == 1)
                return "A bu la tasse une fois";
            // The quiet title needs no pieces placed, no documents read and no doors opened. Hints
            // are not counted here.
            return key + read + door == 0
                ? "Discret · on ne l'a pas beaucoup vu"
                : "Équipier fiable";
        }
    }
}
