using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using HutongGames.PlayMaker;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 官方 UI Msg 通知窗（与拾取技能共路径）的加载+弹出 helper。
    ///
    /// 关键技术：
    /// 1) 自带 FSM 流程：我们只设 Item 变量 + SetActive(true)，FSM 自然驱动。
    /// 2) Set Silk Heart 特判：禁用 "Msg Control" FSM 中 Set Silk Heart 状态里的 PlayerDataVariableTest，
    ///    绕过 silkRegenMax==0 前置检测。
    /// </summary>
    public static class UiMsgBannerHelper
    {
        private static GameObject _cachedPrefab;
        private static string _cachedSource;
        private static bool _loadAttempted;
        private static bool _errorLogged;

        private const string BundleName = "prompts_assets_all.bundle";
        private const string BundleShortName = "prompts_assets_all";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item.prefab";

        /// <summary>
        /// 获取官方 UI Msg Get Item prefab。
        /// 顺序：1) 已加载的 bundle 含该 prefab 就直接复用；2) 磁盘上 LoadFromFile；3) 失败 → 返回 null。
        /// </summary>
        public static GameObject GetPrefab()
        {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_loadAttempted) return _cachedPrefab;

            _loadAttempted = true;

            try
            {
                // 优先：扫所有已加载的 AssetBundle，找名字匹配且含该 prefab 的 bundle。
                var loadedArr = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var bundle in loadedArr)
                {
                    if (bundle == null) continue;

                    bool nameMatch = bundle.name == BundleName || bundle.name == BundleShortName;
                    if (!nameMatch)
                    {
                        try { if (bundle.LoadAsset<GameObject>(AssetPath) != null) nameMatch = true; }
                        catch { }
                    }

                    if (!nameMatch) continue;

                    var fromLoaded = bundle.LoadAsset<GameObject>(AssetPath);
                    if (fromLoaded != null)
                    {
                        _cachedPrefab = fromLoaded;
                        _cachedSource = "bundle '" + bundle.name + "'";
                        return _cachedPrefab;
                    }
                }

                // 兜底：磁盘路径 Application.streamingAssetsPath 拼好的目标
                string diskPath = Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", BundleName);
                if (File.Exists(diskPath))
                {
                    var diskBundle = AssetBundle.LoadFromFile(diskPath);
                    if (diskBundle != null)
                    {
                        var diskPrefab = diskBundle.LoadAsset<GameObject>(AssetPath);
                        if (diskPrefab != null)
                        {
                            _cachedPrefab = diskPrefab;
                            _cachedSource = "LoadFromFile '" + diskPath + "'";
                            return _cachedPrefab;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (!_errorLogged)
                {
                    Plugin.Log.LogError($"[UI Msg弹窗] 加载失败: {e}");
                    _errorLogged = true;
                }
            }

            if (!_errorLogged)
            {
                Plugin.Log.LogWarning("[UI Msg弹窗] 未找到官方 UI Msg prefab，回退技能弹窗");
                _errorLogged = true;
            }
            return _cachedPrefab;
        }

        /// <summary>
        /// 弹出官方 UI Msg 窗，FSM 自动走完。
        /// icon 可选，替换 Icon 子对象上的 SpriteRenderer.sprite 以展示自定义图标。
        /// nameOverride 可选，覆盖 Item Name 文本。
        /// 失败兜底：返回 false，由调用方走技能弹窗。
        /// </summary>
        public static bool Show(string itemValue, Sprite icon, string nameOverride = null)
        {
            var prefab = GetPrefab();
            if (prefab == null) return false;

            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                go.SetActive(false);

                // 替换 Icon 子对象的 SpriteRenderer.sprite。
                // 先找 "Icon" / "Item Icon"，再兜底，避免 prefab 结构差异导致换图失败。
                if (icon != null)
                {
                    Transform iconGo = go.transform.Find("Icon");
                    if (iconGo == null) iconGo = go.transform.Find("Item Icon");
                    if (iconGo == null)
                    {
                        // 再兜底：找名字包含 "Icon" 的子对象
                        foreach (Transform child in go.transform)
                        {
                            if (child.name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                iconGo = child;
                                break;
                            }
                        }
                    }

                    if (iconGo != null)
                    {
                        var sr = iconGo.GetComponent<SpriteRenderer>();
                        if (sr != null) sr.sprite = icon;
                    }
                    else
                    {
                        Plugin.Log.LogWarning("[UI Msg弹窗] 未找到 Icon 子对象（子物体: " +
                            string.Join(", ", go.transform.Cast<Transform>().Select(c => c.name)) + "）");
                    }
                }

                // 优先写到 "Msg Control" 这个 FSM 的 Item
                bool itemSet = false;
                foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true))
                {
                    var f = fsm.Fsm.Variables.GetFsmString("Item");
                    if (f == null) continue;
                    f.Value = itemValue;
                    itemSet = true;
                    if (string.Equals(fsm.FsmName, "Msg Control", StringComparison.OrdinalIgnoreCase))
                        break;
                }
                if (!itemSet)
                    Plugin.Log.LogError("[UI Msg弹窗] 全部 FSM 均无 Item 字符串变量！");

                // Set Silk Heart 特判：禁用 Set Silk Heart 状态里的 PlayerDataVariableTest（silkRegenMax == 0）
                // 这条 action，否则 Silk Heart 会被拦在前置检测上。
                if (itemValue == "SilkHeart")
                {
                    try
                    {
                        var silkHeartState = go.GetComponentsInChildren<PlayMakerFSM>(true)
                            .FirstOrDefault(f => string.Equals(f.FsmName, "Msg Control", StringComparison.OrdinalIgnoreCase))
                            ?.Fsm?.GetState("Set Silk Heart");
                        if (silkHeartState != null)
                        {
                            int disabled = 0;
                            foreach (var a in silkHeartState.Actions)
                            {
                                if (a.GetType().Name == "PlayerDataVariableTest")
                                {
                                    a.Enabled = false;
                                    disabled++;
                                }
                            }
                            Plugin.Log.LogInfo($"[UI Msg弹窗] SilkHeart 特判: 已禁用 {disabled} 个 PlayerDataVariableTest（绕过 silkRegenMax==0 前置）");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("[UI Msg弹窗] SilkHeart 特判: 未找到 Set Silk Heart 状态，前置检测未移除");
                        }
                    }
                    catch (Exception bypassEx)
                    {
                        Plugin.Log.LogWarning($"[UI Msg弹窗] SilkHeart 特判失败: {bypassEx.Message}");
                    }
                }

                go.SetActive(true);

                if (!string.IsNullOrEmpty(nameOverride))
                    ((MonoBehaviour)Plugin.Instance)?.StartCoroutine(OverrideItemName(go, nameOverride));

                return true;
            }
            catch (Exception e)
            {
                if (!_errorLogged)
                {
                    Plugin.Log.LogError($"[UI Msg弹窗] 弹出失败: {e}");
                    _errorLogged = true;
                }
                return false;
            }
        }

        /// <summary>
        /// 延迟覆盖 UI Msg 的 Item Name 文本。Item Name 由官方 FSM 写入，必须在其生成后盖为 nameOverride。
        /// 多阶段写入（FSM 可能先写一次原名再写终值）→ 盯住 5 秒。
        /// 没有 Item Name 节点就放弃（不影响主图标/描述）。
        /// </summary>
        private static IEnumerator OverrideItemName(GameObject go, string nameOverride)
        {
            yield return null; // 等一帧让首次写入发生
            Transform nameRoot = FindDescendant(go.transform, "Item Name");
            if (nameRoot == null) nameRoot = FindDescendant(go.transform, "Name");
            var nameText = nameRoot != null ? nameRoot.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
            if (nameText == null)
            {
                Plugin.Log.LogWarning("[UI Msg弹窗] nameOverride 未生效: 找不到 Item Name 文本组件");
                yield break;
            }
            string initial = nameText.text;
            float deadline = Time.unscaledTime + 5f;
            bool overridden = false;
            while (go != null && Time.unscaledTime < deadline)
            {
                if (nameText == null) nameText = nameRoot?.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (nameText != null)
                {
                    string cur = nameText.text;
                    if (!overridden && !string.IsNullOrEmpty(cur) && cur != initial && cur != nameOverride)
                    {
                        nameText.text = nameOverride;
                        overridden = true;
                        Plugin.Log.LogInfo($"[UI Msg弹窗] nameOverride 已写入: '{nameOverride}'（原 '{cur}'）");
                    }
                    else if (overridden && cur == initial)
                    {
                        // FSM 写入滞后覆盖了我们的名字 → 立刻重写
                        nameText.text = nameOverride;
                    }
                }
                yield return null;
            }
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var hit = FindDescendant(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }
    }

    /// <summary>
    /// 自定义通知窗 —— 完全复用官方 UI Msg prefab 骨架（FSM 流程不变），
    /// 只把显示内容替换为我们的图标 + 标题名 + 两行描述。
    /// 标题/描述每帧覆盖 prefab 的 Item Name / Msg 1 / Msg 2 文本，直到看到期望值。
    /// </summary>
    public static class UiMsgCustomBannerHelper
    {
        private static GameObject _cachedPrefab;
        private static bool _loadAttempted;

        private const string BundleName = "prompts_assets_all.bundle";
        private const string BundleShortName = "prompts_assets_all";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item.prefab";

        private static GameObject GetPrefab()
        {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_loadAttempted) return _cachedPrefab;
            _loadAttempted = true;
            try
            {
                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (bundle == null) continue;
                    bool nameMatch = bundle.name == BundleName || bundle.name == BundleShortName;
                    if (!nameMatch) { try { if (bundle.LoadAsset<GameObject>(AssetPath) != null) nameMatch = true; } catch { } }
                    if (!nameMatch) continue;
                    var fromLoaded = bundle.LoadAsset<GameObject>(AssetPath);
                    if (fromLoaded != null) { _cachedPrefab = fromLoaded; return _cachedPrefab; }
                }
            }
            catch (Exception e) { Plugin.Log.LogError($"[自定义弹窗] 加载失败: {e}"); }
            return null;
        }

        /// <summary>
        /// 弹出自定义窗：
        ///   itemValue —— 写入 FSM 的 Item 值
        ///   icon      —— 图标 sprite
        ///   itemName/desc1/desc2 —— 覆盖 Item Name / Msg 1 / Msg 2；传 null 保留官方文案
        ///   flipX     —— 图标水平镜像
        /// </summary>
        public static bool Show(string itemValue, Sprite icon, string itemName = null, string desc1 = null, string desc2 = null, bool flipX = false)
        {
            var prefab = GetPrefab();
            if (prefab == null) return false;
            try
            {
                var go = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                go.SetActive(false);

                bool itemSet = false;
                foreach (var fsm in go.GetComponentsInChildren<PlayMakerFSM>(true))
                {
                    var f = fsm.Fsm.Variables.GetFsmString("Item");
                    if (f == null) continue;
                    f.Value = itemValue;
                    itemSet = true;
                    if (string.Equals(fsm.FsmName, "Msg Control", StringComparison.OrdinalIgnoreCase))
                        break;
                }
                if (!itemSet)
                    Plugin.Log.LogError("[自定义弹窗] 全部 FSM 均无 Item 字符串变量！");

                if (icon != null)
                {
                    Transform iconGo = FindDescendant(go.transform, "Icon");
                    if (iconGo == null) iconGo = FindDescendant(go.transform, "Item Icon");
                    var sr = iconGo != null ? iconGo.GetComponent<SpriteRenderer>() : null;
                    if (sr != null) { sr.sprite = icon; sr.flipX = flipX; }
                }

                go.SetActive(true);

                ((MonoBehaviour)Plugin.Instance)?.StartCoroutine(OverrideTexts(go, itemName, desc1, desc2));
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[自定义弹窗] 弹出失败: {e}");
                return false;
            }
        }

        // 期望值：itemName/desc1/desc2 中非 null 的。
        private sealed class Target { public string Name; public string Want; }

        private sealed class ResolvedTarget
        {
            public Target Spec;
            public Component Comp;
            public TextAccessor Accessor;
            public bool Applied;
        }

        // 文本组件可能稍后才出现，所以重试解析，直到期望值读回。
        private static IEnumerator OverrideTexts(GameObject go, string itemName, string desc1, string desc2)
        {
            var specs = new List<Target>();
            if (!string.IsNullOrEmpty(itemName)) specs.Add(new Target { Name = "Item Name", Want = itemName });
            if (!string.IsNullOrEmpty(desc1)) specs.Add(new Target { Name = "Msg 1", Want = desc1 });
            if (!string.IsNullOrEmpty(desc2)) specs.Add(new Target { Name = "Msg 2", Want = desc2 });
            if (specs.Count == 0) yield break;

            // 阶段一：持续解析，直到 prefab 出现功能性文本组件。
            var targets = new List<ResolvedTarget>();
            int pending = specs.Count;
            float resolveDeadline = Time.unscaledTime + 5.0f;
            while (go != null && Time.unscaledTime < resolveDeadline && pending > 0)
            {
                for (int i = 0; i < specs.Count && pending > 0; i++)
                {
                    if (targets.Exists(t => t.Spec == specs[i])) continue;
                    var comp = FindTextComponent(FindDescendant(go.transform, specs[i].Name));
                    if (comp == null) continue;
                    var acc = ResolveAccessor(comp);
                    if (acc == null) continue;
                    targets.Add(new ResolvedTarget { Spec = specs[i], Comp = comp, Accessor = acc });
                    pending--;
                }
                yield return null;
            }

            if (targets.Count == 0)
            {
                Plugin.Log.LogWarning("[自定义弹窗] 未找到任何文本组件，弹窗将显示官方文案");
                yield break;
            }

            // 阶段二：逐帧强制写期望值，直到全部读回（覆盖后续 FSM 填入的官方本地化文案）。
            // 总超时 15s。
            bool allApplied = false;
            float deadline = Time.unscaledTime + 15.0f;
            while (go != null && Time.unscaledTime < deadline)
            {
                allApplied = true;
                for (int i = 0; i < targets.Count; i++)
                {
                    var r = targets[i];
                    string cur = r.Accessor.Read(r.Comp);
                    if (string.IsNullOrEmpty(cur))
                    {
                        allApplied &= r.Applied;
                        continue;
                    }
                    if (cur == r.Spec.Want)
                    {
                        r.Applied = true;
                        continue;
                    }
                    r.Accessor.Write(r.Comp, r.Spec.Want);
                    r.Applied = true;
                }
                if (allApplied) break;
                yield return null;
            }
            if (!allApplied)
            {
                foreach (var r in targets)
                    if (!r.Applied) Plugin.Log.LogWarning("[自定义弹窗] 等到超时仍未覆盖 '" + r.Spec.Name + "'");
            }
        }

        private static TextAccessor ResolveAccessor(Component c)
        {
            return TextAccessor.Create(c);
        }

        private sealed class TextAccessor
        {
            private readonly System.Reflection.FieldInfo _field;
            private readonly System.Reflection.PropertyInfo _prop;
            public TextAccessor(System.Reflection.FieldInfo f) { _field = f; }
            public TextAccessor(System.Reflection.PropertyInfo p) { _prop = p; }
            public static TextAccessor Create(Component c)
            {
                var t = c.GetType();
                var f = t.GetField("text");
                if (f != null && f.FieldType == typeof(string)) return new TextAccessor(f);
                var p = t.GetProperty("text");
                if (p != null && p.CanRead && p.CanWrite && p.PropertyType == typeof(string)) return new TextAccessor(p);
                return null;
            }
            public string Read(Component c)
            {
                try { return _field != null ? (string)_field.GetValue(c) : (string)_prop.GetValue(c, null); }
                catch { return null; }
            }
            public void Write(Component c, string value)
            {
                try { if (_field != null) _field.SetValue(c, value); else _prop.SetValue(c, value, null); }
                catch { }
            }
        }

        private static Component FindTextComponent(Transform root)
        {
            if (root == null) return null;
            // 先看根节点自身挂的组件——文本节点自身就可能挂着 TMP_Text。
            Component bestOnSelf = null;
            var components = root.GetComponents<Component>();
            foreach (var c in components)
            {
                if (c == null) continue;
                var n = c.GetType().Name;
                if (n == "TextMeshPro" || n == "TextMeshProUGUI") return c;
                if (bestOnSelf == null &&
                    n.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    n != "TextContainer" &&
                    n.IndexOf("Input", StringComparison.OrdinalIgnoreCase) < 0)
                    bestOnSelf = c;
            }
            if (bestOnSelf != null) return bestOnSelf;

            for (int i = 0; i < root.childCount; i++)
            {
                var hit = FindTextComponent(root.GetChild(i));
                if (hit != null) return hit;
            }
            return null;
        }

        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var hit = FindDescendant(root.GetChild(i), name);
                if (hit != null) return hit;
            }
            return null;
        }
    }
}
