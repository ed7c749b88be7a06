/*
 * Finds and caches the RectTransform that new UI is parented to, preferring the canvas held by
 * UIManager.instance and falling back to any Canvas in the scene. When neither exists,
 * GetDefaultParent starts a single background retry that polls each frame for about three seconds
 * and stores what it finds, while still returning an immediate fallback or null. EnsureVisible and
 * AttachAndEnsureVisible then centre a control on that parent with a default size.
 */
using UnityEngine;
using System.Collections;

namespace NativeUIMaker
{
    public static class UIParent
    {
        private static RectTransform _defaultParent;
        private static bool _isSearching = false;

        public static RectTransform GetDefaultParent()
        {
            // A cached parent whose GameObject was destroyed compares as null under Unity's
            // equality, so it is looked up again.
            if (_defaultParent != null && _defaultParent.gameObject != null)
                return _defaultParent;

            var canvas = TryGetDefaultParent();
            if (canvas != null)
            {
                _defaultParent = canvas;
                return canvas;
            }

            // The flag keeps repeated calls from starting more than one retry; the coroutine runs
            // on the mod instance if there is one, otherwise on a temporary object kept across
            // scene loads and destroyed when the search ends.
            if (!_isSearching)
            {
                _isSearching = true;
                if (NativeUIMakerMod.Instance != null)
                {
                    NativeUIMakerMod.Instance.StartCoroutine(DelayedSearch());
                }
                else
                {
                    GameObject go = new GameObject("UIParentTemp");
                    Object.DontDestroyOnLoad(go);
                    go.AddComponent<CoroutineRunner>().Run(DelayedSearch(go));
                }
            }

            // This canvas is returned but not cached, so the next call searches again.
            var foundCanvas = Object.FindObjectOfType<Canvas>();
            if (foundCanvas != null)
                return foundCanvas.transform as RectTransform;

            Debug.LogError("[UIParent] 无法获取有效的 UI 父物体，控件将不可见！");
            return null;
        }

        private static RectTransform TryGetDefaultParent()
        {
            if (UIManager.instance != null && UIManager.instance.UICanvas != null)
                return UIManager.instance.UICanvas.transform as RectTransform;

            var canvas = Object.FindObjectOfType<Canvas>();
            if (canvas != null)
                return canvas.transform as RectTransform;

            return null;
        }

        private static IEnumerator DelayedSearch(GameObject tempGo = null)
        {
            // The budget is measured in seconds of Time.deltaTime: at 60 frames per second that is
            // about 180 checks before giving up.
            float timeout = 3f;
            while (timeout > 0)
            {
                yield return null;
                var result = TryGetDefaultParent();
                if (result != null)
                {
                    _defaultParent = result;
                    break;
                }
                timeout -= Time.deltaTime;
            }
            _isSearching = false;
            if (tempGo != null) Object.Destroy(tempGo);
        }

        /// <summary>
        /// Clears the cached parent and the search flag; a retry already running is not stopped and
        /// may still store a parent later.
        /// </summary>
        public static void ResetCache()
        {
            _defaultParent = null;
            _isSearching = false;
        }

        /// <summary>
        /// Anchors and pivot go to the centre, so anchoredPosition is an offset from the parent's
        /// centre; with no arguments the control sits at the centre with a 600 by 80 size.
        /// </summary>
        public static void EnsureVisible(RectTransform rt, Vector2? anchoredPosition = null, Vector2? sizeDelta = null)
        {
            if (rt == null) return;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPosition ?? Vector2.zero;
            rt.sizeDelta = sizeDelta ?? new Vector2(600f, 80f);
        }

        public static void AttachAndEnsureVisible(GameObject obj, Vector2? position = null, Vector2? size = null)
        {
            if (obj == null) return;
            var rt = obj.GetComponent<RectTransform>();
            if (rt == null) return;
            var parent = GetDefaultParent();
            if (parent != null)
            {
                // Passing false keeps the local values, so the layout set next is relative to the
                // new parent; with no parent found, the layout is still applied where the object
                // already is.
                rt.SetParent(parent, false);
            }
            EnsureVisible(rt, position, size);
        }

        /// <summary>
        /// Minimal MonoBehaviour that only hosts the retry coroutine when no mod instance exists.
        /// </summary>
        private class CoroutineRunner : MonoBehaviour
        {
            public void Run(IEnumerator routine)
            {
                StartCoroutine(routine);
            }
        }
    }
}
