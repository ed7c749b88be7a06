// Stand-in for the engine's scene management: scenes hold root objects; a single-mode load (done at the start
// of the next frame) destroys the old scenes' objects except those kept with DontDestroyOnLoad, builds the new
// scene's content (registered by the game stand-in) and raises sceneLoaded.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        private static int s_next;
        internal readonly int handle = ++s_next;
        internal string name;
        internal readonly List<GameObject> roots = new List<GameObject>();
        internal bool loaded = true;
    }

    public struct Scene
    {
        internal readonly SceneData m_data;
        internal Scene(SceneData data) { m_data = data; }
        public string name => m_data?.name;
        public int handle => m_data?.handle ?? 0;
        public int rootCount => m_data?.roots.Count ?? 0;
        public bool IsValid() => m_data != null;
        public GameObject[] GetRootGameObjects() => m_data?.roots.Where(g => g != null).ToArray() ?? Array.Empty<GameObject>();
        public static bool operator ==(Scene a, Scene b) => a.m_data == b.m_data;
        public static bool operator !=(Scene a, Scene b) => a.m_data != b.m_data;
        public override bool Equals(object o) => o is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static readonly List<SceneData> s_loaded = new List<SceneData>();
        private static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        internal static readonly SceneData DontDestroyScene = new SceneData { name = "DontDestroyOnLoad" };
        private static SceneData s_active = new SceneData { name = "" };

        /// <summary>Stand-in only: the content of each scene by name; an unknown name loads an empty scene.</summary>
        public static readonly Dictionary<string, Action> SceneContent = new Dictionary<string, Action>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData ActiveData => s_active;
        public static Scene GetActiveScene() => new Scene(s_active);
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.m_data == null || !scene.m_data.loaded) return false;
            s_active = scene.m_data;
            return true;
        }

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(sceneName, mode);

        private static AsyncOperation Queue(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            lock (s_pending) s_pending.Add((sceneName, mode, op));
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            Unload(scene.m_data);
            // The unload here finishes before the call returns, while Unity's unload completes
            // over later frames.
            op.Complete();
            return op;
        }

        internal static void ProcessPendingLoads()
        {
            while (true)
            {
                (string name, LoadSceneMode mode, AsyncOperation op) next;
                lock (s_pending)
                {
                    if (s_pending.Count == 0) return;
                    next = s_pending[0];
                    s_pending.RemoveAt(0);
                }
                Load(next.name, next.mode);
                next.op.Complete();
            }
        }

        private static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in s_loaded.ToArray()) Unload(s);
                var orphan = s_active;
                if (!s_loaded.Contains(orphan)) foreach (var g in orphan.roots.ToArray()) Object.DestroyImmediate(g);
            }
            var scene = new SceneData { name = name };
            s_loaded.Add(scene);
            if (mode == LoadSceneMode.Single) s_active = scene;
            var target = s_active;
            s_active = scene;
            try
            {
                // A name with no registered content still creates an empty scene here, while Unity
                // refuses to load a scene it doesn't know and logs an error.
                if (SceneContent.TryGetValue(name, out var build)) build();
            }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { s_active = target; }
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }

        private static void Unload(SceneData s)
        {
            if (s == null || !s_loaded.Contains(s)) return;
            foreach (var g in s.roots.ToArray()) Object.DestroyImmediate(g);
            s.loaded = false;
            s_loaded.Remove(s);
        }
    }
}
