// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Controls, .Utilities): a keyboard, a mouse and an
// optional gamepad whose state the start feeds. Fed states are applied one per control at the start of each frame (the
// loop's BeforeFrame), so a press fed and released at once is down for exactly one frame; wasPressedThisFrame and
// wasReleasedThisFrame hold for that frame. Feeding: Keyboard.current.SetKey(Key, bool), any ButtonControl.Set(bool),
// Mouse.current.delta.Add(Vector2) / scroll.Add(Vector2), StickControl.Set(Vector2).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    /// The Input System's own numbering (bindings are stored as these ints).
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3, Backquote = 4, Quote = 5, Semicolon = 6, Comma = 7, Period = 8, Slash = 9,
        Backslash = 10, LeftBracket = 11, RightBracket = 12, Minus = 13, Equals = 14,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0 = 50,
        LeftShift = 51, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape = 60,
        LeftArrow = 61, RightArrow, UpArrow, DownArrow, Backspace = 65, PageDown, PageUp, Home, End, Insert, Delete = 71,
        CapsLock = 72, NumLock, PrintScreen, ScrollLock, Pause = 76,
        NumpadEnter = 77, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals = 83,
        Numpad0 = 84, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9 = 93,
        F1 = 94, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 = 105,
        OEM1 = 106, OEM2, OEM3, OEM4, OEM5 = 110, IMESelected = 111
    }

    public abstract class InputControl
    {
        public string displayName { get; protected set; } = "";
        internal InputControl() { InputUpdate.controls.Add(this); }
        internal abstract void Apply();
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }

    /// Applies the fed states once per frame, before the frame's scripts run.
    static class InputUpdate
    {
        internal static readonly List<InputControl> controls = new();
        internal static int count;
        static InputUpdate() { EngineLoop.BeforeFrame += () => { count++; foreach (var c in controls.ToList()) c.Apply(); }; }
    }

    public class Keyboard
    {
        /// <summary>
        /// Always present in this stub, where Unity's Keyboard.current is null while no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new();
        readonly KeyControl[] keys = new KeyControl[(int)Key.OEM5 + 1];

        Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None && k != Key.IMESelected) keys[(int)k] = new KeyControl(k);
            allKeys = new ReadOnlyArray<KeyControl>(keys.Skip(1).ToArray());
        }

        public KeyControl this[Key key] => (int)key > 0 && (int)key < keys.Length ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys { get; }
        /// Feeds a key state (applied at the start of the next frame that has no earlier state queued for it).
        public void SetKey(Key key, bool down) => this[key].Set(down);

        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl pKey => this[Key.P];
    }

    public class Mouse
    {
        /// <summary>
        /// Always present here too, unlike Unity, where Mouse.current is null while no mouse is
        /// connected.
        /// </summary>
        public static Mouse current { get; } = new();
        public DeltaControl delta { get; } = new();
        public DeltaControl scroll { get; } = new();
        public ButtonControl leftButton { get; } = new("Left Button");
    }

    /// No gamepad is plugged in.
    public class Gamepad
    {
        public static Gamepad current { get; private set; }

        public ButtonControl buttonEast { get; } = new("Button East");
        public ButtonControl buttonNorth { get; } = new("Button North");
        public ButtonControl buttonSouth { get; } = new("Button South");
        public ButtonControl buttonWest { get; } = new("Button West");
        public ButtonControl leftShoulder { get; } = new("Left Shoulder");
        public ButtonControl rightShoulder { get; } = new("Right Shoulder");
        public ButtonControl leftTrigger { get; } = new("Left Trigger");
        public ButtonControl rightTrigger { get; } = new("Right Trigger");
        public ButtonControl leftStickButton { get; } = new("Left Stick Press");
        public ButtonControl rightStickButton { get; } = new("Right Stick Press");
        public ButtonControl selectButton { get; } = new("Select");
        public DpadControl dpad { get; } = new();
        public StickControl leftStick { get; } = new();
        public StickControl rightStick { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        readonly Queue<bool> fed = new();
        int pressedAt = -1, releasedAt = -1;
        public ButtonControl(string displayName = "") { this.displayName = displayName; }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedAt == InputUpdate.count;
        public bool wasReleasedThisFrame => releasedAt == InputUpdate.count;
        /// <summary>
        /// Gives only 0 or 1 from the fed state, so the gamepad's triggers have no in-between value
        /// here, unlike Unity's analog triggers.
        /// </summary>
        public override float ReadValue() => isPressed ? 1 : 0;
        /// Feeds a state: down (true) or up (false).
        public void Set(bool down) => fed.Enqueue(down);

        internal override void Apply()
        {
            if (fed.Count == 0) return;
            bool down = fed.Dequeue();
            if (down == isPressed) return;
            isPressed = down;
            if (down) pressedAt = InputUpdate.count; else releasedAt = InputUpdate.count;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key) : base(Name(key)) { keyCode = key; }
        public Key keyCode { get; }

        static string Name(Key key)
        {
            var s = key.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            if (s.StartsWith("Numpad") && s.Length == 7) return "Num " + s.Substring(6);
            return Regex.Replace(s, "(?<=[a-z])(?=[A-Z0-9])", " ");
        }
    }

    public class DpadControl : InputControl<Vector2>
    {
        public ButtonControl up { get; } = new("Up");
        public ButtonControl down { get; } = new("Down");
        public ButtonControl left { get; } = new("Left");
        public ButtonControl right { get; } = new("Right");
        public override Vector2 ReadValue() => new(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        internal override void Apply() { }
    }

    public class StickControl : InputControl<Vector2>
    {
        Vector2 value, fed;
        /// <summary>
        /// Returns the fed position unchanged, while Unity's gamepad sticks pass through a deadzone
        /// processor first, so small deflections there read as zero.
        /// </summary>
        public override Vector2 ReadValue() => value;
        /// Feeds the stick's position; it stays there until set again.
        public void Set(Vector2 position) => fed = position;
        internal override void Apply() => value = fed;
    }

    /// A per-frame motion (mouse delta, scroll): what was added since the last frame, then zero.
    public class DeltaControl : InputControl<Vector2>
    {
        Vector2 value, fed;
        public override Vector2 ReadValue() => value;
        public void Add(Vector2 delta) => fed += delta;
        internal override void Apply() { value = fed; fed = Vector2.zero; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array; }
        public int Count => array?.Length ?? 0;
        /// <summary>
        /// An index past the end, or any index on a default instance, fails on the plain array
        /// here, where Unity's ReadOnlyArray throws ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
