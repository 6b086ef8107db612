// Stand-in for the Unity engine: scenes by name. A scene is whatever the builder that the start registered
// (EngineLoop.RegisterScene) creates; floor scenes are names with empty builders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are built by running their registered builder while filling points at the new scene,
    /// so objects created meanwhile join it; a Single load waits for the frame's end, then destroys
    /// root objects outside DontDestroyOnLoad.
    /// </summary>
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal string sceneName;
        public string name => sceneName;
        public bool IsValid() => handle != 0;
        public bool isLoaded => IsValid() && SceneManager.loaded.Contains(this);
        internal GameObject[] GetRootGameObjects()
        {
            var me = this;
            return EngineLoop.objects.Where(g => !g.isAsset && !g.destroyed && g.transform.parent == null && g.sceneRef == me).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public bool Equals(Scene o) => handle == o.handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        internal static readonly List<Scene> loaded = new();
        static Scene active = NewScene("Untitled");
        internal static readonly Scene DontDestroyScene = NewScene("DontDestroyOnLoad");
        /// <summary>The scene that new GameObjects join (the active one, or the one a builder is filling).</summary>
        internal static Scene filling;

        static Scene NewScene(string name) => new() { handle = nextHandle++, sceneName = name };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => filling.IsValid() ? filling : active;
        public static Scene GetSceneByName(string name) => loaded.FirstOrDefault(s => s.name == name);

        /// <summary>Loads at the end of the frame, as Unity does: the current scene's objects (not DontDestroyOnLoad) go, the builder runs.</summary>
        public static void LoadScene(string name) => EngineLoop.pendingScene = name;
        /// <summary>
        /// An Additive load happens immediately here, whereas Unity finishes it in a later frame.
        /// </summary>
        public static void LoadScene(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single) LoadScene(name);
            else LoadAdditive(name);
        }
        /// <summary>
        /// Unlike Unity, which unloads over later frames, this stub destroys the scene's root
        /// objects at once and returns an already completed operation.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            foreach (var g in scene.GetRootGameObjects()) EngineLoop.DestroyNow(g);
            loaded.Remove(scene);
            var op = new AsyncOperation(); op.Complete();
            return op;
        }

        /// <summary>Additive load, done at once: the builder fills a new scene.</summary>
        public static Scene LoadAdditive(string name)
        {
            if (!EngineLoop.builders.TryGetValue(name, out var build)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered."); return default; }
            var scene = NewScene(name);
            loaded.Add(scene);
            Build(scene, build);
            sceneLoaded?.Invoke(scene, LoadSceneMode.Additive);
            return scene;
        }

        internal static void SwitchTo(string name)
        {
            if (!EngineLoop.builders.TryGetValue(name, out var build)) { Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been registered."); return; }
            foreach (var g in EngineLoop.objects.ToList())
                if (!g.isAsset && !g.destroyed && g.transform.parent == null && g.sceneRef != DontDestroyScene) EngineLoop.DestroyNow(g);
            loaded.Clear();
            active = NewScene(name);
            loaded.Add(active);
            Build(active, build);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }

        static void Build(Scene scene, Action build)
        {
            var before = filling;
            filling = scene;
            try { EngineLoop.Guard(build); } finally { filling = before; }
        }
    }
}
