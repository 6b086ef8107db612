// Stand-in for the Unity engine: the player loop, coroutines, Time, and the driving API that the start uses.
//
// EngineLoop is the start's handle on the stand-in (there is no such class in Unity):
//   RegisterScene(name, build)   a builder run by SceneManager.LoadScene(name); Application.CanStreamedLevelBeLoaded is true for it.
//   NewPrefab(name)              a GameObject that is an asset (no messages, no scene); Instantiate makes live copies.
//   Frame()                      one frame: BeforeFrame, NextFrame actions, Start, FixedUpdate (fixed step), Update, coroutines,
//                                posted async continuations, LateUpdate, OnGUI (recorded in GuiLines), end-of-frame destroys and
//                                scene loads, AfterFrame. Time advances by FrameStep (1/60 s, simulated: nothing sleeps).
//   MaxSpeed                     0 (default): no pacing; N: at most N simulated seconds per real second (for Task.Delay waits).
//   Run(seconds)                 frames until that much simulated time has passed or Application.Quit was called.
//   QuitRequested                set by Application.Quit.
//   ClickButton(text[, nth])     the next (nth) GUI.Button / GUILayout.Button drawn with that text in a frame returns true (once); ClickPending.
//   TypeText(text)               the next GUILayout.TextField drawn takes that text as typed keys (once); TypePending.
//   GuiLines                     what IMGUI drew in the last frame ("label: …", "button: …", "box: …", "toolbar: …", …).
//   OpenScene(name)              loads a registered scene at once (the first scene).
//   ResourcesFolder, PlayerPrefsFile; Application.persistentDataPath / streamingAssetsPath / dataPath are settable.
//   NextFrame(action)            runs the action at the start of the next frame.
//   BeforeFrame / AfterFrame     events for the packages' per-frame work (input state, later-frame scene events, UI).
// Async code (async void Start…) resumes on the loop: a SynchronizationContext queues posts and each frame drains them.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float FrameStep = 1f / 60f;
        /// <summary>0: frames run as fast as they can. N > 0: at most N simulated seconds per real second, so that code awaiting
        /// Task.Delay (real time) sees its continuations within a comparable stretch of simulated time.</summary>
        public static float MaxSpeed;
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double paceTarget;
        /// <summary>Folder that Resources.Load reads TextAssets from; PlayerPrefs file (null: persistentDataPath/PlayerPrefs.txt).</summary>
        public static string ResourcesFolder, PlayerPrefsFile;
        public static bool QuitRequested { get; internal set; }
        public static int QuitCode { get; internal set; }
        public static event Action BeforeFrame, AfterFrame;
        public static IReadOnlyList<string> GuiLines => guiLast;
        /// <summary>The font size of each line of GuiLines drawn with a style that sets one.</summary>
        public static IReadOnlyDictionary<string, int> GuiSizes => sizesLast;
        /// <summary>How many times each clip (by name) was played as a one-shot since the start.</summary>
        public static IReadOnlyDictionary<string, int> OneShots => oneShots;
        public static bool ClickPending => clickText != null;
        public static bool TypePending => typeText != null;

        internal static readonly List<GameObject> objects = new();
        internal static readonly Dictionary<string, Action> builders = new();
        static readonly List<Coroutine> coroutines = new();
        static readonly List<(Object obj, float at)> destroys = new();
        static readonly List<Action> nextFrame = new();
        static readonly LoopContext context = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static List<string> guiLines = new(), guiLast = new();
        internal static Dictionary<string, int> guiSizes = new(), sizesLast = new();
        internal static readonly Dictionary<string, int> oneShots = new();
        internal static string clickText, typeText;
        internal static int clickNth = 1, clickSeen;
        static int clickAge, typeAge;
        internal static string pendingScene;
        static bool initialized;

        public static void RegisterScene(string name, Action build) => builders[name] = build;
        public static GameObject NewPrefab(string name) => new(name, true);
        public static void NextFrame(Action action) { lock (nextFrame) nextFrame.Add(action); }
        public static void ClickButton(string text, int nth = 1) { clickText = text; clickNth = nth; clickAge = 0; }
        public static void TypeText(string text) { typeText = text; typeAge = 0; }
        /// <summary>Loads a registered scene now (the start's first scene).</summary>
        public static void OpenScene(string name) { SynchronizationContext.SetSynchronizationContext(context); SceneManager.SwitchTo(name); }

        /// <summary>Installs the loop's SynchronizationContext and runs [RuntimeInitializeOnLoadMethod] methods (once).</summary>
        public static void Initialize(params Assembly[] assemblies)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            if (initialized) return;
            initialized = true;
            foreach (var asm in assemblies)
                foreach (var type in SafeTypes(asm))
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && m.GetParameters().Length == 0)
                            Guard(() => m.Invoke(null, null));
        }
        static Type[] SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } }

        public static void Run(float seconds)
        {
            float end = Time.unscaledTimeValue + seconds - FrameStep / 2;
            do Frame(); while (!QuitRequested && Time.unscaledTimeValue < end);
        }

        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(FrameStep);
            if (MaxSpeed > 0)
            {
                double now = clock.Elapsed.TotalSeconds;
                paceTarget = Math.Max(paceTarget, now - 0.05) + FrameStep / MaxSpeed;   // idle time is not banked
                if (paceTarget > now + 0.001) Thread.Sleep((int)((paceTarget - now) * 1000));
            }
            Guard(BeforeFrame);
            List<Action> actions;
            lock (nextFrame) { actions = nextFrame.ToList(); nextFrame.Clear(); }
            foreach (var a in actions) Guard(a);

            StartPending();
            while (Time.fixedTimeValue + Time.fixedDeltaTime <= Time.timeValue)
            {
                Time.fixedTimeValue += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { Broadcast("FixedUpdate"); } finally { Time.inFixed = false; }
            }
            StartPending();
            Broadcast("Update");
            StepCoroutines();
            context.Drain();
            Broadcast("LateUpdate");

            guiLines = new List<string>(); guiSizes = new Dictionary<string, int>();
            GUI.BeginFrame(); clickSeen = 0;
            Broadcast("OnGUI");
            guiLast = guiLines; sizesLast = guiSizes;
            if (clickText != null && ++clickAge > 1) clickText = null;
            if (typeText != null && ++typeAge > 1) typeText = null;

            EndOfFrame();
            Guard(AfterFrame);
        }

        static void EndOfFrame()
        {
            var due = destroys.Where(d => d.at <= Time.timeValue).ToList();
            destroys.RemoveAll(d => d.at <= Time.timeValue);
            foreach (var d in due) if (Object.Alive(d.obj)) DestroyNow(d.obj);
            if (pendingScene != null) { var s = pendingScene; pendingScene = null; SceneManager.SwitchTo(s); }
        }

        // ---- objects ----
        internal static void Register(GameObject go) => objects.Add(go);
        internal static IEnumerable<MonoBehaviour> Behaviours() =>
            objects.Where(g => !g.isAsset && !g.destroyed && g.activeInHierarchy).ToList()
                   .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList());

        internal static IEnumerable<T> Find<T>(bool includeInactive, bool includeAssets) where T : Object
        {
            var found = new List<T>();
            foreach (var g in objects.ToList())
            {
                if (g.destroyed || (g.isAsset && !includeAssets) || (!includeInactive && !g.activeInHierarchy)) continue;
                if (g is T gt) found.Add(gt);
                foreach (var c in g.components) if (!c.destroyed && c is T t) found.Add(t);
            }
            return found;
        }

        internal static void MarkAsset(GameObject go)
        {
            go.isAsset = true; go.sceneRef = default;
            foreach (Transform c in go.transform) MarkAsset(c.gameObject);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            if (Object.Alive(mb) && mb.enabled && !mb.enableNotified && mb.gameObject.activeInHierarchy) { mb.enableNotified = true; Call(mb, "OnEnable"); }
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset) return;
            foreach (var c in go.components.ToList())
                if (c is MonoBehaviour mb && !mb.destroyed)
                {
                    if (nowActive) Awaken(mb);
                    else { if (mb.enableNotified) { mb.enableNotified = false; Call(mb, "OnDisable"); } StopCoroutines(mb); }
                }
            foreach (Transform t in go.transform) if (t.gameObject.activeSelf) ActiveChanged(t.gameObject, nowActive);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.gameObject == null || mb.gameObject.isAsset || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Awaken(mb);
            else if (mb.enableNotified) { mb.enableNotified = false; Call(mb, "OnDisable"); }
        }

        internal static void QueueDestroy(Object obj, float delay) => destroys.Add((obj, Time.timeValue + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.destroyed) return;
                foreach (Transform t in go.transform) DestroyNow(t.gameObject);
                foreach (var c in go.components.ToList()) DestroyComponent(c);
                go.transform.Detach();
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Transform t) DestroyNow(t.gameObject);
            else if (obj is Component c) { DestroyComponent(c); c.go?.components.Remove(c); }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.enableNotified) { mb.enableNotified = false; Call(mb, "OnDisable"); }
                if (mb.awoken && !c.go.isAsset) Call(mb, "OnDestroy");
                StopCoroutines(mb);
                mb.destroyed = true;
                mb.destroySource?.Cancel();
            }
            c.destroyed = true;
        }

        /// <summary>Copies a GameObject (or a component's object) with its children and components; references inside the copy are remapped.</summary>
        internal static Object Instantiate(Object original, Vector3? position, Quaternion? rotation, Transform parent)
        {
            if (original is not GameObject && original is not Component)
            {
                var copy = original.CloneAsset();
                copy.destroyed = false; copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcRoot = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject src, Transform under)
            {
                var dst = new GameObject(src.name, false) { tag = src.tag, layer = src.layer, activeSelfValue = src.activeSelfValue };
                map[src] = dst;
                if (under != null) dst.transform.SetParent(under, false);
                var (st, dt) = (src.transform, dst.transform);
                dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
                map[st] = dt;
                foreach (var c in src.components.Skip(1))
                {
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.go = dst; dst.components.Add(n); map[c] = n;
                }
                foreach (Transform child in st) Copy(child.gameObject, dt);
                return dst;
            }
            var root = Copy(srcRoot, null);
            root.name = srcRoot.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && from is not Transform) CopyFields(from, (Component)pair.Value, map);
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) ActiveChanged(root, true);
            return map[original];
        }

        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Copies what Unity serializes: for game scripts the public (or [SerializeField]) fields, for engine components their
        /// settings. Objects inside the copied hierarchy are remapped; arrays and lists are new; [Serializable] classes of the game are
        /// cloned; other helper objects (NetworkVariable…) are not shared: the copy keeps its own.</summary>
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabledValue = fb.enabledValue;
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (t.Assembly != engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (CopyValue(f.GetValue(from), map, out var v)) f.SetValue(to, v);
                }
        }

        static bool CopyValue(object v, Dictionary<Object, Object> map, out object copy)
        {
            copy = v;
            switch (v)
            {
                case null: case string: case ValueType: return true;
                case Object o: copy = map.TryGetValue(o, out var m) ? m : o; return true;
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) if (CopyValue(arr.GetValue(i), map, out var e)) arr.SetValue(e, i);
                    copy = arr; return true;
                case IList list when v.GetType().IsGenericType:
                    var l = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var x in list) l.Add(CopyValue(x, map, out var e2) ? e2 : x);
                    copy = l; return true;
                default:
                    if (v.GetType().Assembly == engine || !v.GetType().IsSerializable) return false;
                    copy = memberwiseClone.Invoke(v, null); return true;
            }
        }

        // ---- messages ----
        static MethodInfo Message(Type type, string name, Type arg)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
                return messages[(type, name)] = m;
            }
        }

        internal static object Call(MonoBehaviour mb, string name, object arg = null)
        {
            var m = Message(mb.GetType(), name, arg?.GetType());
            if (m == null) return null;
            try { return m.Invoke(mb, arg == null ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        static void CallStart(MonoBehaviour mb)
        {
            if (Call(mb, "Start") is IEnumerator routine && Object.Alive(mb)) StartCoroutine(mb, routine);
        }

        static void StartPending()
        {
            foreach (var mb in Behaviours())
                if (!mb.started && mb.awoken && mb.enabled && Object.Alive(mb) && mb.gameObject.activeInHierarchy) { mb.started = true; CallStart(mb); }
        }

        static void Broadcast(string name)
        {
            foreach (var mb in Behaviours())
                if (mb.started && Object.Alive(mb) && mb.enabled && mb.gameObject.activeInHierarchy) Call(mb, name);
        }

        internal static void Guard(Action a)
        {
            if (a == null) return;
            foreach (Action d in a.GetInvocationList())
                try { d(); } catch (Exception e) { Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e); }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour mb) { foreach (var c in coroutines) if (c.owner == (object)mb) c.done = true; }

        static void StepCoroutines()
        {
            foreach (var co in coroutines.ToList()) if (!co.done && co.frame != Time.frameCount && Ready(co)) Step(co);
            coroutines.RemoveAll(c => c.done);
        }

        static bool Ready(Coroutine co) => co.wait switch
        {
            null => true,
            WaitForSeconds w => Time.timeValue >= co.waitUntil,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            CustomYieldInstruction c => !c.keepWaiting,
            _ => true,
        };

        static void Step(Coroutine co)
        {
            co.frame = Time.frameCount;
            while (!co.done)
            {
                if (!Object.Alive(co.owner)) { co.done = true; return; }
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                if (y is WaitForSeconds w) co.waitUntil = Time.timeValue + w.seconds;
                else if (y is CustomYieldInstruction c && !c.keepWaiting) { co.wait = null; }
                return;
            }
        }

        sealed class LoopContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new();
            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Drain()
            {
                int n = queue.Count;
                while (n-- > 0 && queue.TryDequeue(out var item)) Guard(() => item.Item1(item.Item2));
            }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new();
        internal MonoBehaviour owner;
        internal object wait;
        internal float waitUntil;
        internal int frame;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    /// <summary>Waits in unscaled simulated time (the loop's clock; nothing sleeps).</summary>
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float wait;
        float until = -1;
        public WaitForSecondsRealtime(float time) { wait = time; }
        /// <summary>The wait starts at the first check and resets when over, so one instance can be yielded again.</summary>
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.unscaledTimeValue + wait;
                if (Time.unscaledTimeValue < until) return true;
                until = -1;
                return false;
            }
        }
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        internal void Complete() => isDone = true;
    }

    /// <summary>Simulated clock advanced by EngineLoop.Frame: realtime values are the unscaled simulated time.</summary>
    public static class Time
    {
        internal static float timeValue, unscaledTimeValue, fixedTimeValue, deltaValue;
        internal static bool inFixed;
        static float scale = 1;
        public static float time => inFixed ? fixedTimeValue : timeValue;
        public static float deltaTime => inFixed ? fixedDeltaTime : deltaValue * scale;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => unscaledTimeValue;
        public static float unscaledDeltaTime => deltaValue;
        public static float realtimeSinceStartup => unscaledTimeValue;
        public static double realtimeSinceStartupAsDouble => unscaledTimeValue;
        public static int frameCount { get; private set; }
        public static float timeScale { get => scale; set => scale = Math.Max(0, value); }
        internal static void Advance(float dt)
        {
            frameCount++; deltaValue = dt; unscaledTimeValue += dt; timeValue += dt * scale;
        }
    }
}
