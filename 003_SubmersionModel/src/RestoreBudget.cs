using System;

namespace Submersion.Model
{
    /// <summary>
    /// Le budget de restauration : une restauration par étage, deux en
    /// mode maintenance→écho ou sans repère.
    /// </summary>
    public sealed class RestoreBudget
    {
        public int Left { get; private set; }

        /// <summary>
        /// Must be called on entering each floor. Until then Left is 0 and every TryRestore fails,
        /// and the new value replaces any unspent remainder.
        /// </summary>
        public void NewFloor(bool maintenanceToEcho, bool unbridled)
        {
            Left = (maintenanceToEcho || unbridled) ? 2 : 1;
        }

        /// <summary>Tente une restauration ; false = budget épuisé ou
        /// carte déjà saine (l'écran décide quoi en dire).</summary>
        public bool TryRestore(Notebook notebook, string clip)
        {
            if (notebook == null)
            {
                throw new ArgumentNullException("notebook");
            }
            if (Left == 0)
            {
                return false;
            }
            // Budget is spent only when the restore succeeds, so a healthy card costs nothing.
            if (notebook.Restore(clip))
            {
                Left--;
                return true;
            }
            return false;
        }
    }
}
