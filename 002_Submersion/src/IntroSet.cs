using UnityEngine;

namespace Submersion
{
    /// Décor de l'intro : caméra, cabine, porte et ses battants, plaque du taux,
    /// lampes et tube. Find ne retient que l'instance posée dans une scène chargée.
    public sealed class IntroSet : MonoBehaviour
    {
        public static IntroSet Find()
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets. Assets have no
            // valid scene, so only scene instances are kept. The first one wins, and null is
            // returned if none exists.
            foreach (var s in Resources.FindObjectsOfTypeAll<IntroSet>())
                if (s.gameObject.scene.IsValid()) return s;   // assets hors scène écartés
            return null;
        }

        public Camera View;
        public float Top = 48f;
        public Transform Cabin;
        public Transform Gate;
        public Transform DoorLeft, DoorRight;
        public Renderer[] Digit;     // la plaque du taux
        public Renderer EgideBar;
        public Light CabinLamp, Glow;
        public Renderer Tube;
    }
}
