// Stand-in for the engine's runtime services: the frame loop that the host drives (EngineLoop, a stand-in-only
// entry), coroutines and yield instructions, Time, Input, Debug, Application and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Stand-in only: one call runs one frame, as the engine's player loop would.</summary>
    public static class EngineLoop
    {
        /// <summary>Raised after the scene loads of a frame, before any Start/Update.</summary>
        public static event Action BeforeUpdate;

        public static void Frame()
        {
            SceneManagement.SceneManager.ProcessPendingLoads();
            Input.BeginFrame();
            BeforeUpdate?.Invoke();
            var all = MonoBehaviour.AllSnapshot();
            foreach (var mb in all)
                if (mb.Runs && !mb.m_started) { mb.m_started = true; mb.Send("Start"); }
            foreach (var mb in all) if (mb.Runs && mb.m_started) mb.Send("Update");
            Coroutine.StepAll(false);
            foreach (var mb in all) if (mb.Runs && mb.m_started) mb.Send("LateUpdate");
            GUI.BeginPass();
            foreach (var mb in MonoBehaviour.AllSnapshot()) if (mb.Runs && mb.m_started) mb.Send("OnGUI");
            GUI.EndPass();
            Coroutine.StepAll(true);
            Object.FlushDestroys();
            Time.Advance();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float m_until;
        public WaitForSecondsRealtime(float time) { m_until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < m_until;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
        /// <summary>
        /// Progress is only ever 0 or 1 here, while Unity reports the values in between.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public event Action<AsyncOperation> completed;
        internal void Complete() { isDone = true; completed?.Invoke(this); }
    }

    /// <summary>A running coroutine: advanced once a frame after Update (WaitForEndOfFrame: at the frame's end).</summary>
    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private readonly IEnumerator m_routine;
        private readonly MonoBehaviour m_owner;
        private object m_wait;
        private float m_until;
        private int m_frame = -1;
        internal bool m_done;

        private Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; m_stack.Push(routine); }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(owner, routine);
            if (owner == null || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{owner?.name}' is inactive!");
                co.m_done = true;
                return co;
            }
            lock (s_running) s_running.Add(co);
            co.Step();
            return co;
        }

        internal void Stop() { m_done = true; lock (s_running) s_running.Remove(this); }
        internal static void StopRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in Snapshot()) if (c.m_owner == owner && c.m_routine == routine) c.Stop();
        }
        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var c in Snapshot()) if (c.m_owner == owner) c.Stop();
        }
        private static Coroutine[] Snapshot() { lock (s_running) return s_running.ToArray(); }

        internal static void StepAll(bool endOfFrame)
        {
            foreach (var co in Snapshot())
            {
                if (co.m_done) continue;
                if (co.m_owner == null || !co.m_owner.gameObject.activeInHierarchy) { co.Stop(); continue; }
                // A coroutine started or resumed in this frame's pass waits for the next frame (yield null).
                if ((co.m_wait is WaitForEndOfFrame) != endOfFrame || !co.Ready() || (!endOfFrame && co.m_frame == Time.frameCount)) continue;
                co.Step();
            }
        }

        private bool Ready()
        {
            switch (m_wait)
            {
                case WaitForSeconds _: return Time.time >= m_until;
                case Coroutine c: return c.m_done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                default: return true;
            }
        }

        private void Step()
        {
            m_wait = null;
            m_frame = Time.frameCount;
            while (!m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Stop(); return; }
                if (m_done) return;
                if (!more)
                {
                    m_stack.Pop();
                    if (m_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { m_stack.Push(nested); continue; }
                m_wait = cur;
                if (cur is WaitForSeconds ws) m_until = Time.time + ws.m_seconds;
                return;
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame here lasts a fixed sixtieth of a second whatever the real time, while Unity
        /// measures the real frame time.
        /// </summary>
        public const float Step = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float deltaTime => Step * timeScale;
        public static float unscaledDeltaTime => Step;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance() { time += deltaTime; unscaledTime += Step; frameCount++; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_pending = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Stand-in only: the key is down (and pressed) during the next frame.</summary>
        public static void Press(KeyCode key) { lock (s_pending) s_pending.Add(key); }

        internal static void BeginFrame()
        {
            lock (s_pending) { s_down = new HashSet<KeyCode>(s_pending); s_pending.Clear(); }
        }

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>
        /// GetKey is true only in the frame after Press, just like GetKeyDown, unlike Unity, where
        /// it stays true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => s_down.Contains(key);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        private static readonly object s_gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped here, while Unity links the log entry to it.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string level = type == LogType.Log ? "Info   " : type == LogType.Warning ? "Warning" : "Error  ";
            lock (s_gate) Console.Out.WriteLine($"[{level}: Unity Log] {message}");
        }
    }

    public static class Application
    {
        /// <summary>Stand-in only: the folder that plays the game's install folder.</summary>
        public static string RootPath { get; set; } = AppContext.BaseDirectory;
        public static string dataPath => Path.Combine(RootPath, "Game_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// The version is fixed here, unlike Unity, which returns the project's version.
        /// </summary>
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed here, unlike Unity, which reports the real display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Snapshot().OfType<T>().Where(o => !o.m_destroyed).ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Snapshot().Where(o => type.IsInstanceOfType(o) && !o.m_destroyed).ToArray();

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            lock (s_builtin)
            {
                if (!s_builtin.TryGetValue(path, out var o)) s_builtin[path] = o = new T { name = Path.GetFileNameWithoutExtension(path) };
                return (T)o;
            }
        }

        /// <summary>
        /// Load always returns null in this stub, unlike Unity, which returns the asset stored at
        /// that path in Resources.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }
}
