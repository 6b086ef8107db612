// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): the element tree with its class lists, inline style values,
// enabled state and display; events that trickle down and bubble up; buttons, text fields, toggles, sliders, drop-downs;
// focus; schedule.Execute(..).Every(ms) on the loop; UIDocument. Nothing is drawn. UIDriver lets the start see and use
// what the live documents show: visible buttons and text fields, click by text, typing, key presses, a text dump.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public class StyleSheet : ScriptableObject { }
    public class ThemeStyleSheet : StyleSheet { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet;
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution;
        public float match;
        public float sortingOrder;
    }

    public struct FontDefinition
    {
        public Font font { get; private set; }
        public static FontDefinition FromFont(Font f) => new() { font = f };
    }

    public struct StyleBackground { public Texture2D texture; public StyleBackground(Texture2D v) { texture = v; } }
    public struct StyleFontDefinition { public FontDefinition value; public StyleFontDefinition(FontDefinition v) { value = v; } }

    public struct StyleColor
    {
        public Color value; public StyleKeyword keyword;
        public static implicit operator StyleColor(Color v) => new() { value = v };
        public static implicit operator StyleColor(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleFloat
    {
        public float value; public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new() { value = v };
        public static implicit operator StyleFloat(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleLength
    {
        public float value; public StyleKeyword keyword;
        public static implicit operator StyleLength(float v) => new() { value = v };
        public static implicit operator StyleLength(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value; public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T v) => new() { value = v };
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new() { keyword = k };
    }

    /// The inline style values an element was given.
    public class IStyle
    {
        public StyleBackground backgroundImage { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleFontDefinition unityFontDefinition { get; set; }
    }

    public class IResolvedStyle
    {
        internal IResolvedStyle(DisplayStyle display) { this.display = display; }
        public DisplayStyle display { get; }
    }

    public class VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets = new();
        public void Add(StyleSheet sheet) => sheets.Add(sheet);
        public bool Contains(StyleSheet sheet) => sheets.Contains(sheet);
    }

    // ---- events ----

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public void Dispose() { }
    }

    public interface IEventHandler { void SendEvent(EventBase e); }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call makes a new event and nothing is ever pooled, and Dispose does nothing,
        /// whereas Unity reuses events and returns them to its pool when they are disposed.
        /// </summary>
        public static T GetPooled() => new();
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public class FocusInEvent : EventBase<FocusInEvent> { }
    public class FocusOutEvent : EventBase<FocusOutEvent> { }
    public class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previous, T next) => new() { previousValue = previous, newValue = next };
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly List<(Type type, Action<EventBase> call, TrickleDown phase)> callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new() => callbacks.Add((typeof(TEventType), e => callback((TEventType)e), useTrickleDown));

        public abstract void SendEvent(EventBase e);

        internal void Invoke(EventBase e, TrickleDown phase)
        {
            foreach (var c in callbacks.ToList()) if (c.phase == phase && c.type == e.GetType()) c.call(e);
        }

        internal virtual void DefaultAction(EventBase e) { }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual FocusController focusController => null;
        /// <summary>
        /// Any element in a live panel takes the focus in this stub, whereas Unity's Focus does
        /// nothing unless the element can grab focus (focusable, enabled and displayed).
        /// </summary>
        public void Focus() => focusController?.SetFocus(this);
    }

    public class FocusController
    {
        readonly Panel panel;
        Focusable focused;
        internal FocusController(Panel panel) { this.panel = panel; }

        /// An element that has left the panel no longer holds the focus.
        public Focusable focusedElement => focused is VisualElement v && v.panel == panel ? focused : null;

        internal void SetFocus(Focusable element)
        {
            var old = focusedElement;
            if (old == element) return;
            focused = element;
            if (old != null) old.SendEvent(FocusOutEvent.GetPooled());
            element?.SendEvent(FocusInEvent.GetPooled());
        }
    }

    /// The panel of a live UIDocument: its root element and focus.
    class Panel
    {
        public readonly UIDocument document;
        public readonly FocusController focus;
        public Panel(UIDocument document) { this.document = document; focus = new FocusController(this); }
    }

    // ---- scheduling ----

    public class IVisualElementScheduledItem
    {
        internal readonly VisualElement element;
        internal readonly Action action;
        internal float next, interval = -1;
        internal IVisualElementScheduledItem(VisualElement element, Action action) { this.element = element; this.action = action; }
        /// Repeats the action every intervalMs milliseconds of loop time.
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs / 1000f; return this; }
    }

    /// Runs scheduled actions at the end of each frame, while their element is in a live document; a detached element's items end.
    public class IVisualElementScheduler
    {
        static readonly List<IVisualElementScheduledItem> items = new();
        static IVisualElementScheduler() { EngineLoop.AfterFrame += Tick; }
        readonly VisualElement element;
        internal IVisualElementScheduler(VisualElement element) { this.element = element; }

        public IVisualElementScheduledItem Execute(Action action)
        {
            var item = new IVisualElementScheduledItem(element, action) { next = Time.unscaledTime };
            items.Add(item);
            return item;
        }

        static void Tick()
        {
            float now = Time.unscaledTime;
            foreach (var item in items.ToList())
            {
                if (item.element.panel == null) { items.Remove(item); continue; }
                if (now < item.next) continue;
                if (item.interval < 0) items.Remove(item); else item.next = now + item.interval;
                try { item.action(); } catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    // ---- elements ----

    public class VisualElement : Focusable
    {
        readonly List<VisualElement> children = new();
        readonly List<string> classes = new();
        internal Panel ownPanel;

        public string name { get; set; } = "";
        public VisualElement parent { get; private set; }
        public IEnumerable<VisualElement> Children() => children;
        public IStyle style { get; } = new();
        /// <summary>
        /// The resolved display comes only from the inline style, and any keyword gives Flex,
        /// whereas Unity's resolved style also applies the style sheets.
        /// </summary>
        public IResolvedStyle resolvedStyle => new(style.display.keyword == StyleKeyword.Undefined ? style.display.value : DisplayStyle.Flex);
        public VisualElementStyleSheetSet styleSheets { get; } = new();
        public IVisualElementScheduler schedule => new(this);
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        internal Panel panel => parent != null ? parent.panel : ownPanel;
        public override FocusController focusController => panel?.focus;

        public void Add(VisualElement child)
        {
            child.parent?.children.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            foreach (var c in children) c.parent = null;
            children.Clear();
        }

        public void SetEnabled(bool value) => enabledSelf = value;
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);

        /// Trickles down from the root to the target, then bubbles back up; then the target's own default action.
        public override void SendEvent(EventBase e)
        {
            // Callbacks run even when the element is in no panel, whereas Unity's SendEvent sends
            // nothing for an element that has no panel.
            e.target ??= this;
            var target = e.target as VisualElement ?? this;
            var path = new List<VisualElement>();
            for (var v = target; v != null; v = v.parent) path.Add(v);
            for (int i = path.Count - 1; i >= 0; i--) path[i].Invoke(e, TrickleDown.TrickleDown);
            foreach (var v in path) v.Invoke(e, TrickleDown.NoTrickleDown);
            target.DefaultAction(e);
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text ?? ""; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        /// Runs the button's action, as a click or a submit does; a disabled button ignores it.
        internal void Click() { if (enabledInHierarchy) clicked?.Invoke(); }
        internal override void DefaultAction(EventBase e) { if (e is NavigationSubmitEvent) Click(); }
    }

    public class ScrollView : VisualElement
    {
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode mode) { this.mode = mode; }
        public ScrollViewMode mode { get; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        protected T rawValue;

        /// A different value is stored and a ChangeEvent(previous, new) is sent to the field.
        public virtual T value
        {
            get => rawValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(rawValue, value)) return;
                var previous = rawValue;
                SetValueWithoutNotify(value);
                using var e = ChangeEvent<T>.GetPooled(previous, rawValue);
                e.target = this;
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => rawValue = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public class TextField : BaseField<string>
    {
        sealed class Edition : ITextEdition { public string placeholder { get; set; } = ""; public bool hidePlaceholderOnFocus { get; set; } }

        public TextField()
        {
            rawValue = "";
            var input = new VisualElement();
            input.AddToClassList("unity-text-field__input");
            Add(input);
        }

        public int maxLength { get; set; } = -1;
        public ITextEdition textEdition { get; } = new Edition();
        public override void SetValueWithoutNotify(string newValue) => rawValue = newValue ?? "";

        /// Typed characters go in at the end, one change each, while the text is shorter than maxLength.
        internal void Type(string typed)
        {
            foreach (char c in typed) if (maxLength < 0 || value.Length < maxLength) value += c;
        }
    }

    public class Toggle : BaseField<bool> { }

    public class Slider : BaseField<float>
    {
        public Slider() : this(0, 10) { }
        public Slider(float start, float end) { lowValue = start; highValue = end; }
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public override void SetValueWithoutNotify(float newValue) => rawValue = Mathf.Clamp(newValue, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
    }

    public class DropdownField : BaseField<string>
    {
        readonly TextElement shown = new();

        public DropdownField(List<string> choices, int defaultIndex)
        {
            this.choices = choices ?? new List<string>();
            Add(shown);
            if (defaultIndex >= 0 && defaultIndex < this.choices.Count) SetValueWithoutNotify(this.choices[defaultIndex]);
        }

        public List<string> choices { get; set; }
        public int index { get => choices.IndexOf(this.value); set => this.value = value >= 0 && value < choices.Count ? choices[value] : null; }
        public override void SetValueWithoutNotify(string newValue) { rawValue = newValue; shown.text = newValue ?? ""; }
    }

    // ---- queries ----

    public class UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> found;
        internal UQueryBuilder(List<T> found) { this.found = found; }
        public List<T> ToList() => found.ToList();
        public T First() => found.FirstOrDefault();
    }

    public static class UQueryExtensions
    {
        /// The element itself and its descendants, in tree order, of type T with the given name and class (null: any).
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var found = new List<T>();
            void Walk(VisualElement v)
            {
                if (v is T t && (name == null || v.name == name) && (className == null || v.ClassListContains(className))) found.Add(t);
                foreach (var c in v.Children()) Walk(c);
            }
            Walk(e);
            return new UQueryBuilder<T>(found);
        }

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement => e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className).First();
    }

    // ---- document ----

    /// Enabling the document gives it a fresh root; disabling it tears the panel down.
    public class UIDocument : MonoBehaviour
    {
        public PanelSettings panelSettings;
        VisualElement root;

        public VisualElement rootVisualElement => root ??= new VisualElement { name = "root", ownPanel = new Panel(this) };

        void OnDisable()
        {
            if (root != null) root.ownPanel = null;
            root = null;
        }
    }

    /// The start's hands and eyes on UI Toolkit (not part of Unity): it sees the live, enabled UIDocuments.
    public static class UIDriver
    {
        static IEnumerable<VisualElement> Roots() =>
            Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Where(d => d.isActiveAndEnabled).Select(d => d.rootVisualElement);

        /// Every displayed element (its display and its ancestors' not None), in tree order.
        public static List<VisualElement> Visible()
        {
            var shown = new List<VisualElement>();
            void Walk(VisualElement v)
            {
                if (v.resolvedStyle.display == DisplayStyle.None) return;
                shown.Add(v);
                foreach (var c in v.Children()) Walk(c);
            }
            foreach (var r in Roots()) Walk(r);
            return shown;
        }

        public static List<Button> Buttons() => Visible().OfType<Button>().ToList();
        public static List<TextField> TextFields() => Visible().OfType<TextField>().ToList();

        /// A button's words: its own text, or the texts of the labels inside it.
        public static string TextOf(Button b) =>
            !string.IsNullOrEmpty(b.text) ? b.text : string.Join(" · ", b.Query<TextElement>().ToList().Where(t => t != b && !string.IsNullOrEmpty(t.text)).Select(t => t.text));

        /// Clicks the first visible, enabled button whose words are the text (case ignored), else the first that starts with it.
        public static bool Click(string text)
        {
            text = text.Trim();
            var buttons = Buttons().Where(b => b.enabledInHierarchy).ToList();
            var b = buttons.FirstOrDefault(x => string.Equals(TextOf(x).Trim(), text, StringComparison.OrdinalIgnoreCase))
                 ?? buttons.FirstOrDefault(x => TextOf(x).Trim().StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (b == null) return false;
            b.Click();
            return true;
        }

        static TextField Focused() =>
            Roots().Select(r => r.focusController?.focusedElement).OfType<TextField>().FirstOrDefault(f => Visible().Contains(f));

        /// Types into the focused text field, or else focuses the first visible one and types there.
        public static bool Type(string text)
        {
            var field = Focused() ?? TextFields().FirstOrDefault(f => f.enabledInHierarchy);
            if (field == null) return false;
            field.Focus();
            field.Type(text);
            return true;
        }

        /// Sets the first toggle (on / off), slider (a number) or drop-down (a choice, or its start) shown after the text
        /// (a label, or its start; case ignored), as the hand does on it; false if there is none or the value does not fit.
        public static bool Set(string label, string value)
        {
            label = label.Trim(); value = value.Trim();
            var shown = Visible();
            bool Is(string text, string wanted, bool start) => start ? text.Trim().StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                : string.Equals(text.Trim(), wanted, StringComparison.OrdinalIgnoreCase);
            int at = shown.FindIndex(v => v is TextElement t and not Button && Is(t.text, label, false));
            if (at < 0) at = shown.FindIndex(v => v is TextElement t and not Button && Is(t.text, label, true));
            switch (at < 0 ? null : shown.Skip(at + 1).FirstOrDefault(v => v is Toggle or Slider or DropdownField && v.enabledInHierarchy))
            {
                case Toggle t when value is "on" or "off": t.value = value == "on"; return true;
                case Slider s when float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f):
                    s.value = f; return true;
                case DropdownField d when (d.choices.FirstOrDefault(c => Is(c, value, false)) ?? d.choices.FirstOrDefault(c => Is(c, value, true))) is { } choice:
                    d.value = choice; return true;
                default: return false;
            }
        }

        /// Sends a key-down event to the focused element (Return submits a code field, for instance).
        public static bool Key(KeyCode key)
        {
            var focused = Roots().Select(r => r.focusController?.focusedElement).FirstOrDefault(f => f != null);
            if (focused == null) return false;
            var e = KeyDownEvent.GetPooled();
            e.keyCode = key;
            e.target = focused;
            focused.SendEvent(e);
            return true;
        }

        /// What the documents show, one line each: texts, [buttons], <text fields>, toggles, sliders, drop-downs.
        public static List<string> Screen()
        {
            var lines = new List<string>();
            void Walk(VisualElement v)
            {
                if (v.resolvedStyle.display == DisplayStyle.None) return;
                switch (v)
                {
                    case Button b: lines.Add("[" + TextOf(b) + "]" + (b.enabledInHierarchy ? "" : " (off)")); return;
                    case TextField f: lines.Add("<" + (f.value.Length > 0 ? f.value : f.textEdition.placeholder) + ">" + (f.focusController?.focusedElement == f ? " (focus)" : "")); return;
                    case Toggle t: lines.Add(t.value ? "[x]" : "[ ]"); return;
                    case Slider s: lines.Add("slider " + s.value.ToString("0.##")); return;
                    case DropdownField d: lines.Add("{" + d.value + "}"); return;
                    case TextElement t when !string.IsNullOrEmpty(t.text): lines.Add(t.text); break;
                }
                foreach (var c in v.Children()) Walk(c);
            }
            foreach (var r in Roots()) Walk(r);
            return lines;
        }
    }
}
