// Stand-in for the engine's object model: Object (names, destroyed-equals-null, Destroy, DontDestroyOnLoad,
// Instantiate as a deep clone, the Find* lookups), Component, Behaviour and MonoBehaviour with their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public Type m_Type0;
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int s_nextId;
        internal static readonly SortedDictionary<int, Object> s_live = new SortedDictionary<int, Object>();
        [NonSerialized] internal bool m_destroyed;
        [NonSerialized] internal readonly int m_id;
        private string m_name = "";

        public Object()
        {
            m_id = Interlocked.Increment(ref s_nextId);
            lock (s_live) s_live[m_id] = this;
        }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_id;
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => m_id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed, bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        internal static List<Object> Snapshot()
        {
            lock (s_live) return s_live.Values.ToList();
        }

        internal void Unregister()
        {
            m_destroyed = true;
            lock (s_live) s_live.Remove(m_id);
        }

        // ---------------- destroy ----------------
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored. The object is queued and goes at the next FlushDestroys, while
        /// Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            lock (s_pendingDestroy) if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so assets are destroyed like scene objects. Unity
        /// refuses to destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c)
            {
                if (c is Transform && c.gameObject != null) { c.gameObject.DestroyTree(); return; }
                c.gameObject?.RemoveComponent(c);
            }
            else obj.Unregister();
        }

        internal static void FlushDestroys()
        {
            while (true)
            {
                Object[] batch;
                lock (s_pendingDestroy) { batch = s_pendingDestroy.ToArray(); s_pendingDestroy.Clear(); }
                if (batch.Length == 0) return;
                foreach (var o in batch) DestroyImmediate(o);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child object, or a component on one, makes its whole root hierarchy survive here.
            // Unity applies DontDestroyOnLoad only to root objects and only logs a warning for
            // others.
            go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        // ---------------- instantiate ----------------
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)Clone(original, null, false);
            Transform t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }
        public static Object Instantiate(Object original) => Clone(original, null, false);

        private static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return GameObject.CloneTree(go, parent, worldPositionStays);
            if (original is Component c)
            {
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject.CloneTree(c.gameObject, parent, worldPositionStays, map);
                return (Object)map[c];
            }
            var copy = (Object)Cloner.ShallowCopyAsset(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        // ---------------- lookups ----------------
        private static bool IsFindable(Object o, bool includeInactive)
        {
            if (o.m_destroyed) return false;
            if (o is GameObject g) return !g.m_isAsset && (includeInactive || g.activeInHierarchy);
            if (o is Component c) return c.gameObject != null && !c.gameObject.m_isAsset && (includeInactive || c.gameObject.activeInHierarchy);
            return false;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Snapshot().FirstOrDefault(o => type.IsInstanceOfType(o) && IsFindable(o, false));
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => Snapshot().OfType<T>().Where(o => IsFindable(o, includeInactive)).ToArray();
        /// <summary>
        /// sortMode is ignored. Results always come in ascending instance id, the order of the
        /// sorted registry, while Unity leaves the order unspecified for None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_gameObject.SendMessage(methodName, options);
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb) mb.EnabledChanged();
            }
        }
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_awoken, m_started, m_enableSent;
        internal static readonly List<MonoBehaviour> s_all = new List<MonoBehaviour>();

        public MonoBehaviour() { lock (s_all) s_all.Add(this); }


        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) => Coroutine.StopRoutine(this, routine);


        // ---- messages ----
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
                s_messages[(type, name)] = m;
                return m;
            }
        }

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        internal void Send(string name)
        {
            var m = FindMessage(GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(this, null);
                if (r is IEnumerator e) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        /// <summary>Awake once, then OnEnable, when the object is active in a scene.</summary>
        internal void Activate()
        {
            if (m_destroyed || gameObject == null || !gameObject.activeInHierarchy) return;
            if (!m_awoken) { m_awoken = true; Send("Awake"); }
            if (m_destroyed || !enabled || m_enableSent || !gameObject.activeInHierarchy) return;
            m_enableSent = true;
            Send("OnEnable");
        }

        internal void Deactivate()
        {
            Coroutine.StopAll(this);
            if (!m_enableSent) return;
            m_enableSent = false;
            Send("OnDisable");
        }

        internal void EnabledChanged()
        {
            if (gameObject == null || !gameObject.activeInHierarchy || !m_awoken) return;
            if (enabled) { if (!m_enableSent) { m_enableSent = true; Send("OnEnable"); } }
            else if (m_enableSent) { m_enableSent = false; Send("OnDisable"); }
        }

        internal void DestroyBehaviour()
        {
            if (m_enableSent) { m_enableSent = false; Send("OnDisable"); }
            Coroutine.StopAll(this);
            if (m_awoken) Send("OnDestroy");
            lock (s_all) s_all.Remove(this);
        }

        internal bool Runs => !m_destroyed && m_awoken && enabled && gameObject != null && gameObject.activeInHierarchy;

        internal static MonoBehaviour[] AllSnapshot() { lock (s_all) return s_all.ToArray(); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor. Unlike Unity, it sends no Awake or OnEnable to the new
        /// instance, and T must have a public parameterless constructor.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>Copies objects the way cloning a hierarchy needs (see GameObject.CloneTree).</summary>
    internal static class Cloner
    {
        private static readonly HashSet<string> s_engineSide = new HashSet<string> { "UnityEngine", "Assembly-CSharp", "PlayMaker" };

        internal static bool IsEngineSide(Type t) => s_engineSide.Contains(t.Assembly.GetName().Name);

        internal static object ShallowCopyAsset(Object original)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            return copy;
        }

        /// <summary>
        /// Copies the fields that the engine would serialise: every field of the engine's and the game's own
        /// types, and on a mod's types the public or [SerializeField] ones. References into the cloned
        /// hierarchy are pointed at the clone; runtime listeners and delegates are not copied.
        /// </summary>
        internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                // For the engine's and the game's own types, private fields without
                // [SerializeField] are copied too. Unity's Instantiate carries over only
                // serialised fields and leaves the rest at their constructed values.
                bool engineSide = IsEngineSide(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engineSide && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField))))) continue;
                    if (f.IsInitOnly && f.FieldType.IsValueType) { f.SetValue(dst, f.GetValue(src)); continue; }
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        internal static object CopyValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v is Delegate ? null : v;
            if (t.IsValueType) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                map[v] = list;
                foreach (var e in (IList)v) list.Add(CopyValue(e, map));
                return list;
            }
            if (v is Events.UnityEventBase ev) { var c = ev.CloneForInstantiate(); map[v] = c; return c; }
            if (IsEngineSide(t) || t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly)
            {
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            // Other references, such as a Dictionary or a class not marked [Serializable], end up
            // shared between original and clone. In Unity the clone keeps its own freshly
            // constructed value instead.
            return v;
        }
    }
}
