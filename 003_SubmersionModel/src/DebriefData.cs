/*
 * Holds the counts and ending key shown in the debrief, as plain fields that are filled in
 * elsewhere.
 */
namespace Submersion.Model
{
    /// <summary>Débriefing narratif.</summary>
    public sealed class DebriefData
    {
        public int VideosSeen;
        public int VideosTotal;
        public int DossierFound;
        public int DossierWellPlaced;
        public int DossierTotal;
        public int TrustEgide;
        public int TrustEcho;
        public int TrapsSprung;
        public int TrapsAvoided;
        public string EndingKey;
    }
}
