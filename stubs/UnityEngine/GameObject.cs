// Stand-in for the engine's GameObject and Transform: hierarchy, components, activation with the
// Awake/OnEnable/OnDisable/OnDestroy messages, scenes, and the deep clone behind Object.Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal SceneData m_scene;
        [NonSerialized] internal bool m_isAsset;
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            m_scene = SceneManager.ActiveData;
            m_scene.roots.Add(this);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any layer number is kept. Unity accepts only 0 to 31 and logs an error for other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any tag string is kept. Unity throws when the tag is not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && !m_isAsset && m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(transform.root.gameObject.m_scene);

        public static GameObject Find(string name)
        {
            foreach (var o in Snapshot())
                if (o is GameObject g && g.activeInHierarchy && (g.name == name || g.Path().EndsWith("/" + name))) return g;
            return null;
        }

        internal string Path() => transform.parent == null ? name : transform.parent.gameObject.Path() + "/" + name;

        // ---------------- components ----------------
        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) || componentType == typeof(Transform))
            {
                if (transform is RectTransform || componentType == typeof(Transform)) return transform;
                var rt = new RectTransform();
                rt.TakeOver(transform);
                m_components[0].Unregister();
                m_components[0] = rt;
                rt.m_gameObject = this;
                return rt;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(req.m_Type0) == null || req.m_Type0 == typeof(RectTransform)) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Activate();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) return t;
            return default;
        }
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_destroyed);
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => c.GetType().Name == type && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        /// <summary>
        /// Without includeInactive, children that are switched off are skipped; the object searched from is
        /// always searched, whatever its own state (the code reads freshly cloned, still inactive controls).
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            result.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.m_children.ToArray())
                if (includeInactive || child.gameObject.m_activeSelf) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive objects on the way up are searched too. Unity's GetComponentInParent
            // without includeInactive skips components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) mb.DestroyBehaviour();
            m_components.Remove(c);
            c.Unregister();
        }

        public void SendMessage(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool found = false;
            foreach (var mb in GetComponents<MonoBehaviour>())
            {
                if (!mb.HasMessage(methodName)) continue;
                found = true;
                mb.Send(methodName);
            }
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // ---------------- activation ----------------
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            var before = SubtreeStates();
            m_activeSelf = value;
            ApplyActivation(before);
        }

        internal List<(GameObject go, bool was)> SubtreeStates()
        {
            var list = new List<(GameObject, bool)>();
            void Walk(GameObject g) { list.Add((g, g.activeInHierarchy)); foreach (var c in g.transform.m_children.ToArray()) Walk(c.gameObject); }
            Walk(this);
            return list;
        }

        internal static void ApplyActivation(List<(GameObject go, bool was)> before)
        {
            foreach (var (go, was) in before)
            {
                bool now = go.activeInHierarchy;
                if (was == now) continue;
                foreach (var mb in go.GetComponents<MonoBehaviour>())
                    if (now) mb.Activate(); else mb.Deactivate();
            }
        }

        /// <summary>Stand-in only: turns this object and its children into an asset (a prefab held by a bundle).</summary>
        public void MakeAsset()
        {
            if (transform.parent == null) m_scene?.roots.Remove(this);
            void Walk(GameObject g) { g.m_isAsset = true; foreach (var c in g.transform.m_children) Walk(c.gameObject); }
            Walk(this);
        }

        internal void MoveToScene(SceneData scene)
        {
            if (transform.parent != null || m_isAsset) return;
            m_scene?.roots.Remove(this);
            m_scene = scene;
            scene.roots.Add(this);
        }

        // ---------------- destroy ----------------
        internal void DestroyTree()
        {
            if (m_destroyed) return;
            if (activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) if (mb.m_enableSent) mb.Deactivate();
            DestroyRecursive();
            if (transform.parent != null) transform.parent.m_children.Remove(transform);
            else m_scene?.roots.Remove(this);
        }

        private void DestroyRecursive()
        {
            foreach (var child in transform.m_children.ToArray()) child.gameObject.DestroyRecursive();
            foreach (var c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.DestroyBehaviour();
                c.Unregister();
            }
            Unregister();
        }

        // ---------------- clone ----------------
        internal static GameObject CloneTree(GameObject original, Transform parent, bool worldPositionStays, Dictionary<object, object> map = null)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var activeScene = SceneManager.ActiveData;

            GameObject Make(GameObject src, Transform newParent)
            {
                var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                go.m_scene.roots.Remove(go);
                go.m_activeSelf = src.m_activeSelf;
                go.layer = src.layer;
                go.tag = src.tag;
                map[src] = go;
                map[src.transform] = go.transform;
                pairs.Add((src.transform, go.transform));
                if (newParent != null) { go.transform.m_parent = newParent; newParent.m_children.Add(go.transform); }
                foreach (var c in src.m_components.Skip(1))
                {
                    if (c.m_destroyed) continue;
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    go.Attach(copy);
                    map[c] = copy;
                    pairs.Add((c, copy));
                }
                foreach (var child in src.transform.m_children) Make(child.gameObject, go.transform);
                return go;
            }

            var root = Make(original, null);
            root.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs) Cloner.CopyFields(src, dst, map);
            root.m_scene = activeScene;
            activeScene.roots.Add(root);
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);

            var before = root.SubtreeStates().Select(s => (s.go, false)).ToList();
            ApplyActivation(before);
            return root;
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_parent;
        [NonSerialized] internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            m_parent = old.m_parent;
            if (m_parent != null) m_parent.m_children[m_parent.m_children.IndexOf(old)] = this;
            foreach (var c in old.m_children) { c.m_parent = this; m_children.Add(c); }
        }

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root => m_parent == null ? this : m_parent.root;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(Math.Clamp(index, 0, m_parent.m_children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.m_parent) if (t == p) return true; return false; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_parent) return;
            var go = gameObject;
            var before = go.SubtreeStates();
            Vector3 world = position;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else go.m_scene?.roots.Remove(go);
            m_parent = p;
            if (p != null) { p.m_children.Add(this); go.m_isAsset = p.gameObject.m_isAsset; }
            else { go.m_scene = go.m_scene ?? SceneManager.ActiveData; go.m_scene.roots.Add(go); }
            if (p != null) go.m_scene = p.root.gameObject.m_scene;
            if (worldPositionStays) position = world;
            GameObject.ApplyActivation(before);
        }

        public Transform Find(string n)
        {
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// Scales by the lossy scale and then rotates. This matches Unity's matrix product only
        /// while no rotated transform in the chain has non-uniform scale, since such a chain skews
        /// points in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition
        {
            // The value is read straight from localPosition. In Unity, anchoredPosition is
            // measured from the anchor reference point, so the two agree only when that point sits
            // on the parent's pivot.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>
        /// With no RectTransform parent the size is fixed at 1920 by 1080. Unity sizes a root
        /// canvas to the screen instead.
        /// </summary>
        private Vector2 ParentSize => m_parent is RectTransform p ? p.rect.size : new Vector2(1920f, 1080f);

        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                float w = sizeDelta.x + ps.x * (anchorMax.x - anchorMin.x);
                float h = sizeDelta.y + ps.y * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Vector2 sd = sizeDelta;
            sd[i] = size - ParentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored and the result is always true. Unity casts the point through
            // the camera onto the rectangle's plane and returns false when the ray misses that
            // plane.
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }
    }
}
