using System;

namespace Submersion.Model
{
    /// <summary>
    /// Gestes de l'équipage.
    /// </summary>
    public enum CrewGesture
    {
        None, Type, Lever, Push, Boost, Hand
    }

    /// <summary>
    /// Pose du pantin.
    /// </summary>
    public enum CrewPose
    {
        Ground, Type, Lever, Push, Ladder, Crawl, Swim, Drag, Revive
    }

    /// <summary>
    /// Logique pure des poses de l'équipage : choix de la pose, geste et vitesse
    /// d'escalade. Aucune référence au moteur.
    /// </summary>
    public static class CrewPoses
    {
        /// <summary>
        /// Pose du pantin : l'escalade (échelle, ou rampé dans un conduit ; pas dans
        /// l'escalier) passe avant la nage, puis la traînée, la réanimation et le geste.
        /// </summary>
        public static CrewPose Pick(bool climbing, string passage, bool swimming, bool dragging,
            bool reviving, CrewGesture gesture)
        {
            // Climbing on stairs falls through to the other poses. Any passage other than
            // "conduit", null included, gives Ladder.
            if (climbing && passage != "stairs")
                return passage == "conduit" ? CrewPose.Crawl : CrewPose.Ladder;
            if (swimming)
                return CrewPose.Swim;
            if (dragging)
                return CrewPose.Drag;
            if (reviving)
                return CrewPose.Revive;
            // Boost and Hand have no pose of their own: Boost reuses Push, and Hand reuses Lever.
            return gesture switch
            {
                CrewGesture.Type => CrewPose.Type,
                CrewGesture.Lever => CrewPose.Lever,
                CrewGesture.Push => CrewPose.Push,
                CrewGesture.Boost => CrewPose.Push,
                CrewGesture.Hand => CrewPose.Lever,
                _ => CrewPose.Ground,
            };
        }

        /// <summary>
        /// Geste d'après l'état : la saisie d'un panneau passe avant tout, puis la poussée
        /// à la grille, puis l'action maintenue sur un objet visé.
        /// </summary>
        public static CrewGesture Gesture(bool panelOpen, bool reading, bool atGrid,
            bool holdingInteract, bool hasFocus)
        {
            // While reading, an open panel does not force typing. The grid and hold checks still
            // apply.
            if (panelOpen && !reading)
                return CrewGesture.Type;
            // Pushing at the grid needs only the hold, not a focused object.
            if (atGrid && holdingInteract)
                return CrewGesture.Push;
            if (holdingInteract && hasFocus)
                return CrewGesture.Lever;
            return CrewGesture.None;
        }

        /// <summary>
        /// Vitesse d'escalade d'après la vitesse verticale : divisée par 1,6 (en rampé,
        /// valeur absolue remultipliée par 1,6), nulle sous 0,05 et bornée à ±1,5.
        /// </summary>
        public static float ClimbRate(float verticalSpeed, CrewPose pose)
        {
            // For example, 1.6 gives 1.0 and −0.8 gives −0.5. A crawl gives |speed| (−0.8 gives
            // 0.8), so a crawl is never negative. A speed of 3.2 is clamped to 1.5. Outside a
            // crawl, speeds under 0.08 give 0.
            var value = verticalSpeed / 1.6f;
            if (pose == CrewPose.Crawl)
                value = Math.Abs(value) * 1.6f;
            if (Math.Abs(value) < 0.05f)
                return 0f;
            return Math.Max(-1.5f, Math.Min(1.5f, value));
        }
    }
}
