using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Submersion
{
    /// Tous les boutons du jeu, réunis au même endroit : leur libellé, leur
    /// groupe et la touche qu'ils prennent de série. Chaque action n'y
    /// apparaît qu'une fois, pour qu'on sache toujours ce qu'on touche.
    public static class Controls
    {
        public sealed class Entry
        {
            public Act Action;
            public string Label;
            public string Group;
            public Key Default;
        }

        /// <summary>
        /// ConsoleSecurity shares G with Drop and ConsoleDelegate shares T with Objective. Sharing
        /// keeps console actions apart from the rest, so these pairs are not reported as clashes.
        /// </summary>
        public static readonly Entry[] All =
        {
            new Entry { Action = Act.Forward, Label = "Avancer", Group = "Déplacement", Default = Key.W },
            new Entry { Action = Act.Back, Label = "Reculer", Group = "Déplacement", Default = Key.S },
            new Entry { Action = Act.Left, Label = "Aller à gauche", Group = "Déplacement", Default = Key.A },
            new Entry { Action = Act.Right, Label = "Aller à droite", Group = "Déplacement", Default = Key.D },
            new Entry { Action = Act.Run, Label = "Courir", Group = "Déplacement", Default = Key.LeftShift },
            new Entry { Action = Act.Jump, Label = "Sauter · remonter à la nage", Group = "Déplacement", Default = Key.Space },
            new Entry { Action = Act.Dive, Label = "Plonger", Group = "Déplacement", Default = Key.LeftCtrl },

            new Entry { Action = Act.Interact, Label = "Interagir (maintenir pour réparer)", Group = "Actions", Default = Key.E },
            new Entry { Action = Act.Drop, Label = "Poser l'objet", Group = "Actions", Default = Key.G },
            new Entry { Action = Act.Slot1, Label = "Objet 1", Group = "Actions", Default = Key.Digit1 },
            new Entry { Action = Act.Slot2, Label = "Objet 2", Group = "Actions", Default = Key.Digit2 },
            new Entry { Action = Act.Slot3, Label = "Objet 3", Group = "Actions", Default = Key.Digit3 },
            new Entry { Action = Act.Backpack, Label = "Sac", Group = "Actions", Default = Key.B },
            new Entry { Action = Act.Headlamp, Label = "Lampe frontale", Group = "Actions", Default = Key.L },
            new Entry { Action = Act.Tool, Label = "Outil de spécialité (Maj : le second)", Group = "Actions", Default = Key.C },

            new Entry { Action = Act.Help, Label = "Appeler à l'aide · compte à rebours", Group = "Équipe", Default = Key.F },
            new Entry { Action = Act.Emergency, Label = "Réanimation d'urgence · annuler", Group = "Équipe", Default = Key.R },

            new Entry { Action = Act.Hint, Label = "Indice", Group = "Interface", Default = Key.H },
            new Entry { Action = Act.Objective, Label = "Objectif", Group = "Interface", Default = Key.T },
            new Entry { Action = Act.Map, Label = "Plan", Group = "Interface", Default = Key.Tab },
            new Entry { Action = Act.Journal, Label = "Carnet", Group = "Interface", Default = Key.J },
            new Entry { Action = Act.View, Label = "Vue 1re / 3e personne", Group = "Interface", Default = Key.V },
            new Entry { Action = Act.VideoFullScreen, Label = "Archive vidéo en plein écran", Group = "Interface", Default = Key.X },

            new Entry { Action = Act.ConsoleSecurity, Label = "Console d'accès : sûreté", Group = "Consoles des IA", Default = Key.G },
            new Entry { Action = Act.ConsoleDelegate, Label = "Console d'accès : délégation", Group = "Consoles des IA", Default = Key.T },
        };

        /// <summary>
        /// Filled lazily by KeyOf and written by Bind. ResetAll removes entries so the next KeyOf
        /// reads the default again.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Act, Key> current =
            new System.Collections.Generic.Dictionary<Act, Key>();

        private static string Pref(Act a)
        {
            // The stored key uses the enum member's name, so renaming an Act member loses the
            // binding a player saved for it.
            return "touche." + a;
        }

        /// La touche de l'action, lue une fois puis gardée en cache.
        public static Key KeyOf(Act a)
        {
            if (current.TryGetValue(a, out Key cached))
            {
                return cached;
            }
            // An action missing from All falls back to Key.None, which Control treats as unbound;
            // only its gamepad button, if any, then works.
            Entry e = System.Array.Find(All, x => x.Action == a);
            Key k = (Key)PlayerPrefs.GetInt(Pref(a), (int)(e?.Default ?? Key.None));
            current[a] = k;
            return k;
        }

        public static void Bind(Act a, Key k)
        {
            current[a] = k;
            PlayerPrefs.SetInt(Pref(a), (int)k);
            PlayerPrefs.Save();
        }

        /// Chaque réglage efface sa clé ; sans cela, les touches choisies
        /// resteraient après la réinitialisation.
        public static void ResetAll()
        {
            foreach (Entry e in All)
            {
                PlayerPrefs.DeleteKey(Pref(e.Action));
                // Without this removal, KeyOf would keep returning the old binding from the cache
                // after its stored key is gone.
                current.Remove(e.Action);
            }
            PlayerPrefs.Save();
        }

        /// Les actions qui lisent la même touche que celle-ci, mais seulement
        /// dans le même contexte : une touche de console et ce que le reste
        /// du jeu en fait ne se concurrencent pas.
        public static System.Collections.Generic.IEnumerable<Entry> Sharing(Act a)
        {
            Key k = KeyOf(a);
            foreach (Entry e in All)
            {
                // This compares effective keys, rebinds included, and skips the action itself. A
                // console action only clashes with another console action.
                if (e.Action != a && KeyOf(e.Action) == k && SameContext(a, e.Action))
                {
                    yield return e;
                }
            }
        }

        private static bool SameContext(Act a, Act b)
        {
            return Console(a) == Console(b);
        }

        private static bool Console(Act a)
        {
            return a == Act.ConsoleSecurity || a == Act.ConsoleDelegate;
        }

        private static KeyControl Control(Act a)
        {
            Keyboard kb = Keyboard.current;
            Key k = KeyOf(a);
            // A null result means no keyboard or no binding; callers fall back to false or to the
            // enum name.
            return kb != null && k != Key.None ? kb[k] : null;
        }

        /// Vrai une seule fois : au moment où l'action s'enfonce.
        public static bool Pressed(Act a)
        {
            // The left stick is not consulted here, so stick movement never gives a press edge,
            // only Held.
            return (Control(a)?.wasPressedThisFrame ?? false) || (Pad(a)?.wasPressedThisFrame ?? false);
        }

        /// Vrai pendant que l'action est tenue, au clavier comme à la
        /// manette.
        public static bool Held(Act a)
        {
            // For the four move actions, a stick deflection past half counts as held.
            return (Control(a)?.isPressed ?? false) || (Pad(a)?.isPressed ?? false) || Stick(a);
        }

        /// Vrai au relâchement de l'une comme de l'autre.
        public static bool Released(Act a)
        {
            return (Control(a)?.wasReleasedThisFrame ?? false) || (Pad(a)?.wasReleasedThisFrame ?? false);
        }

        /// Un geste de maintien sous les deux façons d'utiliser une touche :
        /// maintenue (vrai tant qu'on la tient) ou en va-et-vient (vrai sur
        /// un appui, se coupe au suivant).
        private static readonly System.Collections.Generic.Dictionary<string, System.ValueTuple<Submersion.Model.HoldToggle, object>> latches =
            new System.Collections.Generic.Dictionary<string, System.ValueTuple<Submersion.Model.HoldToggle, object>>();

        public static bool Holding(string gesture, Act a, object context)
        {
            // Un geste réévalué sans contexte, ou dans un autre, se remet
            // au repos.
            latches.TryGetValue(gesture, out var latch);
            // Contexts are compared by reference, so the caller must pass the same instance every
            // frame. A fresh object each call resets the latch every time.
            if (context == null || context != latch.Item2)
            {
                latch.Item1?.Reset();
            }
            if (context == null)
            {
                // The latch object is kept but its context is cleared, so the next non-null
                // context counts as new and resets it again.
                latches[gesture] = (latch.Item1 ?? new Submersion.Model.HoldToggle(), null);
                return false;
            }
            var h = latch.Item1 ?? new Submersion.Model.HoldToggle();
            latches[gesture] = (h, context);
            return h.Update(Pressed(a), Held(a), GameSettings.HoldToggle);
        }

        private static ButtonControl Pad(Act a)
        {
            Gamepad pad = Gamepad.current;
            if (pad == null)
            {
                return null;
            }
            // The pad layout is fixed and ignores Bind. Actions not listed, such as the console
            // actions, have no pad button.
            return a switch
            {
                Act.Jump => pad.buttonSouth,
                Act.Dive => pad.buttonEast,
                Act.Interact => pad.buttonWest,
                Act.Drop => pad.buttonNorth,
                Act.Run => pad.leftStickButton,
                Act.Headlamp => pad.rightStickButton,
                Act.Slot1 => pad.dpad.left,
                Act.Slot2 => pad.dpad.up,
                Act.Slot3 => pad.dpad.right,
                Act.Backpack => pad.dpad.down,
                Act.Help => pad.leftShoulder,
                Act.Hint => pad.rightShoulder,
                Act.Journal => pad.selectButton,
                Act.Map => pad.leftTrigger,
                Act.Tool => pad.rightTrigger,
                _ => null
            };
        }

        private static bool Stick(Act a)
        {
            Gamepad pad = Gamepad.current;
            if (pad == null)
            {
                return false;
            }
            // Half deflection is the threshold on each axis, so a diagonal push can hold two
            // directions at once.
            Vector2 s = pad.leftStick.ReadValue();
            return a switch
            {
                Act.Forward => s.y > 0.5f,
                Act.Back => s.y < -0.5f,
                Act.Right => s.x > 0.5f,
                Act.Left => s.x < -0.5f,
                _ => false
            };
        }

        /// Comment la touche se lit, selon la disposition du clavier du
        /// joueur. Sans nom affichable, on retombe sur le nom de la touche.
        public static string Display(Act a)
        {
            KeyControl c = Control(a);
            if (c != null && !string.IsNullOrEmpty(c.displayName))
            {
                // The display name follows the keyboard layout. Upper-casing uses the invariant
                // culture so the label does not depend on the system language.
                return c.displayName.ToUpperInvariant();
            }
            // Without a keyboard, the enum name is shown instead, including "None" for an unbound
            // action.
            return KeyOf(a).ToString();
        }
    }
}
