namespace Submersion
{
    /// L'air d'un plongeur et sa remontée, décidés hors Unity pour que le
    /// rythme se calcule et se vérifie sans le moteur.
    public sealed class SurvivalState
    {
        public const int MaxAir = 80;
        public const int RescueRequired = 8;
        public int Air = MaxAir;
        public const int RecoveryRequired = 12;
        public int Rescue;
        public int Recovery;
        public bool Downed;
        /// Le temps, après une remontée, avant que l'air recommence à
        /// baisser ; sans lui, le plongeur retomberait aussitôt.
        public int Grace;

        /// Appelle une fois par pas de simulation.
        /// <param name="danger">dans une poche</param>
        /// <param name="assisted">un autre plongeur est là, présent</param>
        /// <param name="emergency">une réanimation d'urgence tient en main</param>
        /// <param name="hold">l'air ne remonte pas hors du danger</param>
        /// <returns>vrai quand la réanimation d'urgence a relevé le plongeur</returns>
        public bool Tick(bool danger, bool assisted, bool emergency, bool hold = false)
        {
            if (Downed)
            {
                // A step without help sets the counter back to zero, so revival needs 8
                // consecutive assisted steps or 12 emergency ones.
                Rescue = assisted ? Rescue + 1 : 0;
                Recovery = emergency ? Recovery + 1 : 0;
                // Rescue is checked first; if both counters reach their threshold on the same
                // step, the result is false.
                if (Rescue >= RescueRequired)
                {
                    Revive();
                    return false;
                }
                if (Recovery >= RecoveryRequired)
                {
                    Revive();
                    return true;
                }
                return false;
            }
            // Grace is decremented before the check below. A grace of 1 in danger therefore drains
            // air on that same step, and 40 gives 39 protected steps.
            if (Grace > 0)
            {
                Grace--;
            }
            // In danger, air falls by 1 per step, so a full 80 lasts 80 steps. Otherwise it rises
            // by 3, 27 steps from empty, unless hold is set. During grace, danger does not drain
            // and air refills as if out of danger.
            Air = danger && Grace == 0
                ? System.Math.Max(0, Air - 1)
                : hold ? Air : System.Math.Min(MaxAir, Air + 3);
            if (Air == 0)
            {
                Downed = true;
            }
            return false;
        }

        public void Revive()
        {
            Air = MaxAir;
            Downed = false;
            Rescue = Recovery = 0;
            Grace = 40;
        }

        public void Reset()
        {
            Revive();
            // Reset is a full restart with no grace period, unlike a revival.
            Grace = 0;
        }
    }
}
