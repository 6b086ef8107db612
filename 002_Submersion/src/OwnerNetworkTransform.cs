using Unity.Netcode.Components;

namespace Submersion
{
    /// <summary>La traîne suit l'OWNER (le joueur, serveur compris). Les balles spectrales, bouées,
    /// pactes et ancres doivent suivre la traîne du joueur local, pas une pose verrouillée host.</summary>
    public sealed class OwnerNetworkTransform : NetworkTransform
    {
        /// <summary>
        /// False lets the owning client write the pose, so each player drives their own movement.
        /// </summary>
        protected override bool OnIsServerAuthoritative() => false;
    }
}
