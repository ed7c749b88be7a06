/*
 * Shows the same item-pickup banner but replaces its item name and two description lines with
 * custom text. Show loads the prefab through its own single-attempt cache and sets the "Item" FSM
 * strings. It also sets the icon and its horizontal flip, can attach a PopupCloseWatcher,
 * activates the banner and starts OverrideTexts on the plugin instance. OverrideTexts first spends
 * up to 5 seconds finding the "Item Name", "Msg 1" and "Msg 2" text components. It then spends up
 * to 15 seconds rewriting any non-empty text that differs from the wanted value. Text is read and
 * written through reflection on a member named "text", and PopupCloseWatcher runs the close
 * callback once, on the first disable or destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 技能弹窗复用官方物品弹窗壳体（同 <see cref="UiMsgBannerHelper"/>：
    /// 加载官方 UI Msg prefab → 改 "Item" FSM 变量 → SetActive(true) 触发官方 FSM 动画），
    /// 再把 "Item Name" / "Msg 1" / "Msg 2" 的文本覆盖为自定义内容。
    /// </summary>
    public static class UiMsgCustomBannerHelper
    {
        private static GameObject _cachedPrefab;
        /// <summary>
        /// This cache is separate from UiMsgBannerHelper's; after a failed first attempt, GetPrefab
        /// returns null without scanning again.
        /// </summary>
        private static bool _loadAttempted;
        private const string BundleName = "prompts_assets_all.bundle";
        private const string BundleShortName = "prompts_assets_all";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item.prefab";

        /// <summary>从已加载的 bundle 取官方 UI Msg prefab（独立缓存，只尝试一次）</summary>
        private static GameObject GetPrefab()
        {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_loadAttempted) return _cachedPrefab;
            _loadAttempted = true;

            try
            {
                // Only bundles that are already loaded are searched here; there is no
                // StreamingAssets file fallback.
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (b == null) continue;
                    bool maybe = b.name == BundleName || b.name == BundleShortName;
                    // Exceptions from bundles that cannot load the path are swallowed so that the
                    // scan goes on.
                    if (!maybe) { try { maybe = b.LoadAsset<GameObject>(AssetPath) != null; } catch { } }
                    if (!maybe) continue;
                    var go = b.LoadAsset<GameObject>(AssetPath);
                    if (go != null) { _cachedPrefab = go; return _cachedPrefab; }
                }
            }
            catch (Exception ex) { Plugin.Log.LogError($"[自定义弹窗] 加载失败: {ex}"); }
            // A plain miss returns null without logging; only exceptions are logged.
            return null;
        }

        /// <summary>
        /// 弹出官方物品弹窗壳体，并在 FSM 写入官方文本之后把文本区覆盖为自定义内容。
        /// </summary>
        public static bool Show(string itemValue, Sprite icon, string itemName = null,
                               string desc1 = null, string desc2 = null, bool flipX = false,
                               Action onClosed = null)
        {
            var prefab = GetPrefab();
            if (prefab == null) return false;

            try
            {
                var instance = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                instance.SetActive(false);

                // 带 Item 字符串变量的 FSM 都设为相同 Item 值，遇到 "Msg Control" 即停
                int fsmCount = 0;
                // includeInactive is needed because the instance is still inactive.
                var fsms = instance.GetComponentsInChildren<PlayMakerFSM>(true);
                foreach (var fsm in fsms)
                {
                    var itemVar = fsm.Fsm.Variables.GetFsmString("Item");
                    if (itemVar != null)
                    {
                        itemVar.Value = itemValue;
                        fsmCount++;
                        // FSMs that come after "Msg Control" in component order keep their own
                        // Item value.
                        if (fsm.FsmName.Equals("Msg Control", StringComparison.OrdinalIgnoreCase))
                            break;
                    }
                }
                if (fsmCount == 0) Plugin.Log.LogError("[自定义弹窗] 全部 FSM 均无 Item 字符串变量！");

                if (icon != null)
                {
                    // Unlike Transform.Find, FindDescendant searches the whole subtree; flipX is
                    // applied only when a SpriteRenderer is found.
                    var iconXform = FindDescendant(instance.transform, "Icon");
                    if (iconXform == null) iconXform = FindDescendant(instance.transform, "Item Icon");
                    var sr = iconXform != null ? iconXform.GetComponent<SpriteRenderer>() : null;
                    if (sr != null) { sr.sprite = icon; sr.flipX = flipX; }
                }

                // 弹窗关闭回调
                if (onClosed != null)
                {
                    // The watcher is attached while the instance is inactive, so its first
                    // OnDisable comes from the banner closing, not from this setup.
                    var watcher = instance.GetComponent<PopupCloseWatcher>();
                    if (watcher == null) watcher = instance.AddComponent<PopupCloseWatcher>();
                    watcher.OnClosed = onClosed;
                }

                instance.SetActive(true);
                // If Plugin.Instance is null, the official texts stay in place while Show still
                // returns true.
                Plugin.Instance?.StartCoroutine(OverrideTexts(instance, itemName, desc1, desc2));
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[自定义弹窗] 弹出失败: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Pairs the name of the node to look up with the text that node should show.
        /// </summary>
        private sealed class Target
        {
            public string Name;
            public string Want;
        }

        private sealed class ResolvedTarget
        {
            public Target Spec;
            public Component Comp;
            public TextAccessor Accessor;
            /// <summary>
            /// Set once the wanted text has been written or has been seen already in place.
            /// </summary>
            public bool Applied;
        }

        /// 反射访问器：字段 "text" 优先，回退可读写的属性 "text"。
        private sealed class TextAccessor
        {
            /// <summary>
            /// Exactly one of these two is non-null, because instances are built only through
            /// Create.
            /// </summary>
            private readonly FieldInfo _field;
            private readonly PropertyInfo _prop;
            public TextAccessor(FieldInfo f) { _field = f; }
            public TextAccessor(PropertyInfo p) { _prop = p; }

            /// <summary>
            /// A public string field named "text" is tried first, then a public string property
            /// named "text" that is both readable and writable. If neither exists, null is
            /// returned. TMP_Text exposes text as a property, so it takes the second branch.
            /// </summary>
            public static TextAccessor Create(Component c)
            {
                var t = c.GetType();
                var f = t.GetField("text");
                if (f != null && f.FieldType == typeof(string)) return new TextAccessor(f);
                var p = t.GetProperty("text");
                if (p != null && p.CanRead && p.CanWrite && p.PropertyType == typeof(string))
                    return new TextAccessor(p);
                return null;
            }

            public string Read(Component c)
            {
                // Any reflection failure reads as null, which OverrideTexts treats the same as
                // empty text.
                try { return _field != null ? (string)_field.GetValue(c) : (string)_prop.GetValue(c, null); }
                catch { return null; }
            }

            public void Write(Component c, string value)
            {
                try
                {
                    if (_field != null) _field.SetValue(c, value); else _prop.SetValue(c, value, null);
                }
                catch { }
            }
        }

        /// <summary>
        /// 先在 5 秒内逐帧查找各目标文本组件，再在 15 秒内逐帧校正：
        /// 文本非空且不等于目标值时写入目标值，全部目标都已处理后结束。
        /// </summary>
        private static IEnumerator OverrideTexts(GameObject go, string itemName, string desc1, string desc2)
        {
            var specs = new List<Target>();
            // Only non-empty arguments become targets; when all three are empty, the coroutine
            // ends at once.
            if (!string.IsNullOrEmpty(itemName)) specs.Add(new Target { Name = "Item Name", Want = itemName });
            if (!string.IsNullOrEmpty(desc1)) specs.Add(new Target { Name = "Msg 1", Want = desc1 });
            if (!string.IsNullOrEmpty(desc2)) specs.Add(new Target { Name = "Msg 2", Want = desc2 });
            if (specs.Count == 0) yield break;

            var targets = new List<ResolvedTarget>();
            var resolveDeadline = Time.unscaledTime + 5f;
            int pending = specs.Count;
            // Each frame retries the unresolved targets until all are found, 5 s pass, or the
            // banner is destroyed.
            while (go != null && Time.unscaledTime < resolveDeadline && pending > 0)
            {
                for (int i = 0; i < specs.Count; i++)
                {
                    if (pending == 0) break;
                    // Targets that are already resolved are skipped; pending counts those still
                    // missing.
                    if (targets.Exists(t => t.Spec == specs[i])) continue;

                    var comp = FindTextComponent(FindDescendant(go.transform, specs[i].Name));
                    if (comp == null) continue;
                    var acc = ResolveAccessor(comp);
                    // A component without a usable text member is retried on later frames.
                    if (acc == null) continue;

                    targets.Add(new ResolvedTarget { Spec = specs[i], Comp = comp, Accessor = acc });
                    pending--;
                }
                yield return null;
            }
            // Targets that were found go ahead without the missing ones; a warning is logged only
            // when none were found.
            if (targets.Count == 0)
            {
                Plugin.Log.LogWarning("[自定义弹窗] 未找到任何文本组件，弹窗将显示官方文案");
                yield break;
            }

            bool allApplied = false;
            var deadline = Time.unscaledTime + 15f;
            while (go != null && Time.unscaledTime < deadline)
            {
                // An empty text means the FSM has not written yet, so that target counts only if
                // it was applied in an earlier frame. For example, in frame 1, Item Name is empty
                // and Msg 1 reads "A": Msg 1 is written and the loop continues. In frame 2, Item
                // Name reads "B" and is written, Msg 1 matches, and the loop ends.
                allApplied = true; // 每帧重新统计
                for (int i = 0; i < targets.Count; i++)
                {
                    var t = targets[i];
                    string cur = t.Accessor.Read(t.Comp);
                    if (string.IsNullOrEmpty(cur)) { allApplied &= t.Applied; continue; }
                    if (cur == t.Spec.Want) { t.Applied = true; continue; }
                    t.Accessor.Write(t.Comp, t.Spec.Want);
                    t.Applied = true;
                }
                // The loop stops in the first frame where every target is applied, so a later
                // write by the FSM is not corrected.
                if (allApplied) break;
                yield return null;
            }

            // Only targets that were never written or seen matching are reported.
            if (!allApplied)
            {
                // 超时仍未覆盖的目标逐个记录
                foreach (var t in targets)
                    if (!t.Applied)
                        Plugin.Log.LogWarning($"[自定义弹窗] 等到超时仍未覆盖 '{t.Spec.Name}'");
            }
        }

        /// <summary>为文本组件创建读写器。</summary>
        private static TextAccessor ResolveAccessor(Component c)
        {
            return TextAccessor.Create(c);
        }

        /// <summary>在节点的组件中挑目标文本组件：优先精确名（TMP），其次含 "Text" 但非输入框；本节点没有则递归子节点。</summary>
        private static Component FindTextComponent(Transform root)
        {
            if (root == null) return null;
            var comps = root.GetComponents<Component>();
            Component fallback = null;
            foreach (var c in comps)
            {
                if (c == null) continue;
                string typeName = c.GetType().Name;
                // An exact TextMeshPro type is returned at once. Otherwise the first type whose
                // name contains "Text" is kept, unless it is TextContainer or contains "Input".
                // Children are searched only when this node has neither.
                if (typeName == "TextMeshPro" || typeName == "TextMeshProUGUI") return c;
                if (fallback == null && typeName.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0
                    && typeName != "TextContainer" && typeName.IndexOf("Input", StringComparison.OrdinalIgnoreCase) < 0)
                    fallback = c;
            }
            if (fallback != null) return fallback;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindTextComponent(root.GetChild(i));
                if (found != null) return found;
            }
            return null;
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDescendant(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// 弹窗关闭监听：弹窗实例被停用或销毁时触发一次回调。
    /// </summary>
    public sealed class PopupCloseWatcher : MonoBehaviour
    {
        public Action OnClosed;
        private bool _fired;

        /// <summary>
        /// Destroying an active object calls OnDisable and then OnDestroy, so both hooks lead to
        /// Fire, and _fired limits the callback to one call. A plain deactivation is enough to fire
        /// it.
        /// </summary>
        private void OnDisable() { Fire(); }
        private void OnDestroy() { Fire(); }

        private void Fire()
        {
            if (_fired) return;
            _fired = true;
            // The callback is cleared before it is invoked; an exception it throws is logged as a
            // warning and not rethrown.
            var cb = OnClosed;
            OnClosed = null;
            try { cb?.Invoke(); } catch (Exception ex) { Plugin.Log.LogWarning("[弹窗关闭回调] 异常: " + ex.Message); }
        }
    }
}
