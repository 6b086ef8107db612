using System.Collections.Generic;

namespace Submersion.Model
{
    /// <summary>
    /// Compteur de contacts avec ÉCHO sur une fenêtre glissante : un choc
    /// suivi d'une inertie, et une mise à terre quand le contact cumulé
    /// atteint le seuil.
    /// </summary>
    public sealed class ShockMeter
    {
        /// <summary>Inertie après un choc.</summary>
        public const double StunSeconds = 1.5;
        public const double AirCost = 15;
        /// <summary>Contact cumulé qui met à terre.</summary>
        public const double DownContact = 3;
        /// <summary>Fenêtre glissante du décompte, en secondes.</summary>
        public const double Window = 10;

        /// <summary>
        /// One entry per contact tick: its time and its duration. Total is kept equal to the sum of
        /// the durations.
        /// </summary>
        private readonly Queue<(double At, double Dt)> contacts =
            new Queue<(double, double)>();
        private double now;
        private double total;
        private double stunUntil = double.NegativeInfinity;

        /// <summary>Contact cumulé dans la fenêtre.</summary>
        public double Contact => total;

        /// <summary>
        /// The clock starts at 0 and stunUntil at negative infinity, so the meter starts unstunned.
        /// </summary>
        public bool Stunned => now < stunUntil;

        /// <summary>
        /// Un tic : <paramref name="contact"/> vrai quand ÉCHO est au
        /// contact ce tic. Renvoie ce qui est survenu.
        /// </summary>
        public ShockResult Tick(double dt, bool contact)
        {
            now += dt;
            // Entries at or before now minus Window drop out. The 1e-9 absorbs floating drift at
            // the boundary.
            while (contacts.Count > 0 && contacts.Peek().At <=
                now - Window + 1e-9)
                total -= contacts.Dequeue().Dt;
            if (!contact) return ShockResult.None;
            contacts.Enqueue((now, dt));
            total += dt;
            // Reaching the threshold resets the meter, so the count and the stun start over.
            if (total >= DownContact - 1e-9)
            {
                Reset();
                return ShockResult.Down;
            }
            // During a stun, contact still accumulates but gives no new Shock, and the stun is not
            // extended.
            if (Stunned) return ShockResult.None;
            stunUntil = now + StunSeconds;
            return ShockResult.Shock;
        }

        /// <summary>Remise à zéro.</summary>
        public void Reset()
        {
            contacts.Clear();
            total = 0;
            stunUntil = double.NegativeInfinity;
        }
    }
}
