/*
 * Resolves and caches the RectTransform used as the parent for created UI, preferring the game
 * UIManager's canvas and otherwise any Canvas in the scene. When nothing is found, it starts a
 * single retry coroutine that checks every frame for about three seconds. The coroutine runs on
 * the mod instance, or on a temporary object that it destroys afterwards. Meanwhile the current
 * call falls back to any Canvas or returns null. ResetCache drops the cache, and the visibility
 * helpers center a RectTransform under the resolved parent.
 */
using UnityEngine;
using System.Collections;

namespace NativeUIMaker
{
    public static class UIParent
    {
        private static RectTransform _defaultParent;
        /// <summary>
        /// Prevents more than one delayed search from running at once. It is cleared when the
        /// search ends or by ResetCache.
        /// </summary>
        private static bool _isSearching;

        public static RectTransform GetDefaultParent()
        {
            // Unity's overloaded null check treats destroyed objects as null, so a destroyed
            // cached parent forces a new search.
            if (_defaultParent != null && _defaultParent.gameObject != null)
                return _defaultParent;

            var found = TryGetDefaultParent();
            if (found != null)
            {
                _defaultParent = found;
                return found;
            }

            if (!_isSearching)
            {
                _isSearching = true;
                if (NativeUIMakerMod.Instance != null)
                    NativeUIMakerMod.Instance.StartCoroutine(DelayedSearch());
                else
                {
                    // 备用协程运行器
                    var temp = new GameObject("UIParentTemp");
                    Object.DontDestroyOnLoad(temp);
                    var runner = temp.AddComponent<CoroutineRunner>();
                    runner.Run(DelayedSearch(temp));
                }
            }

            // The current call never waits for the delayed search. If that search later succeeds,
            // only later calls see the cached result.
            var anyCanvas = Object.FindObjectOfType<Canvas>();
            if (anyCanvas != null)
                return anyCanvas.transform as RectTransform;

            ModLog.Error("[UIParent] 无法获取有效的 UI 父物体，控件将不可见！");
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
            // After each yielded frame, the timeout drops by the frame time; at 60 frames per
            // second that gives roughly 180 attempts. The loop stops at the first success. In
            // every case the flag is cleared afterwards and the temporary runner object is
            // destroyed.
            float timeout = 3f;
            while (timeout > 0)
            {
                yield return null;
                timeout -= Time.deltaTime;
                var found = TryGetDefaultParent();
                if (found != null)
                {
                    _defaultParent = found;
                    break;
                }
            }
            _isSearching = false;
            if (tempGo != null)
                Object.Destroy(tempGo);
        }

        public static void ResetCache()
        {
            _defaultParent = null;
            _isSearching = false;
        }

        public static void EnsureVisible(RectTransform rt, Vector2? anchoredPosition = null, Vector2? sizeDelta = null)
        {
            if (rt == null) return;
            // Center anchors and pivot make anchoredPosition an offset from the parent's center.
            // When no size is given, the default is 600 by 80.
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = anchoredPosition ?? Vector2.zero;
            rt.sizeDelta = sizeDelta ?? new Vector2(600, 80);
        }

        public static void AttachAndEnsureVisible(GameObject obj, Vector2? position = null, Vector2? size = null)
        {
            if (obj == null) return;
            var rt = obj.GetComponent<RectTransform>();
            if (rt == null) return;
            var parent = GetDefaultParent();
            // Passing false keeps the local position, rotation and scale rather than world values.
            // When no parent resolves, the object is not reparented, but it still gets the
            // centered layout.
            if (parent != null)
                rt.SetParent(parent, false);
            EnsureVisible(rt, position, size);
        }

        // 内部辅助协程运行器（仅用于无 NativeUIMakerMod 时）
        private class CoroutineRunner : MonoBehaviour
        {
            public void Run(IEnumerator routine) => StartCoroutine(routine);
        }
    }
}
