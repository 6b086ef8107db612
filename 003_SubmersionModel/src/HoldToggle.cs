namespace Submersion.Model
{
    /// <summary>
    /// Appareil à appuyer ou basculer : en mode maintien, actif tant que
    /// tenu ; en mode bascule, chaque appui inverse l'état.
    /// </summary>
    public sealed class HoldToggle
    {
        public bool Active { get; private set; }

        /// <summary>
        /// Un frame. Renvoie l'état porté pour ce cycle : mode maintenir
        /// tant que tenu, mode toggle un appui = un basculement, mémoire
        /// de l'état.
        /// </summary>
        public bool Update(bool pressedThisFrame, bool held, bool toggleMode)
        {
            if (toggleMode)
            {
                // In toggle mode only a press flips the state; held is ignored.
                if (pressedThisFrame) Active = !Active;
            }
            else
                Active = held;
            return Active;
        }

        /// <summary>
        /// La sortie coupe l'appareil, quel que soit le mode.
        /// </summary>
        public void Reset() { Active = false; }
    }
}
