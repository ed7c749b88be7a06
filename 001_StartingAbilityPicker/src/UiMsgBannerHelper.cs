/*
 * Shows the game's own item-pickup message banner with a chosen item value, icon and, optionally,
 * item name. GetPrefab looks for the "UI Msg Get Item" prefab, first in already-loaded asset
 * bundles and then in a bundle file under StreamingAssets, and caches the result after a single
 * attempt. Show instantiates the prefab inactive, sets the icon sprite and the PlayMaker "Item"
 * string, and then activates it so the prefab's own FSM runs with those values. When a name
 * override is given, a coroutine on the plugin instance waits for the FSM to write the item name
 * and then replaces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using TMPro;
using UnityEngine;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 官方物品弹窗：加载官方 UI Msg prefab → 改 "Item" FSM 变量 → SetActive(true) 触发官方 FSM。
    /// </summary>
    public static class UiMsgBannerHelper
    {
        /// <summary>
        /// Together with _loadAttempted, this makes loading happen at most once per session; a
        /// failed attempt leaves it null for good.
        /// </summary>
        private static GameObject _cachedPrefab;
        private static string _cachedSource;
        private static bool _loadAttempted;
        /// <summary>
        /// The load error, the not-found warning and the show error all check and set this one
        /// flag, so only the first of those three messages is ever logged.
        /// </summary>
        private static bool _errorLogged;

        private const string BundleName = "prompts_assets_all.bundle";
        private const string BundleShortName = "prompts_assets_all";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item.prefab";

        /// <summary>加载官方 UI Msg prefab（缓存，只加载一次）</summary>
        public static GameObject GetPrefab()
        {
            if (_cachedPrefab != null) return _cachedPrefab;
            // Reaching this line means an earlier attempt found nothing, so null is returned again
            // without rescanning the bundles.
            if (_loadAttempted) return _cachedPrefab;
            _loadAttempted = true;

            try
            {
                // 先尝试扫描任意已加载的 bundle
                foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
                {
                    if (b == null) continue;
                    // A bundle qualifies by its name, or else by actually containing the asset
                    // path.
                    bool maybe = b.name == BundleName || b.name == BundleShortName;
                    // Exceptions from unrelated bundles are swallowed so that one bad bundle does
                    // not end the scan.
                    if (!maybe) { try { maybe = b.LoadAsset<GameObject>(AssetPath) != null; } catch { /* 略过 */ } }
                    if (!maybe) continue;
                    var go = b.LoadAsset<GameObject>(AssetPath);
                    if (go != null)
                    {
                        _cachedPrefab = go;
                        _cachedSource = $"bundle '{b.name}'";
                        return _cachedPrefab;
                    }
                }

                // 回退：在 StreamingAssets 寻找 standalone bundle
                string bundlePath = System.IO.Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64", BundleName);
                // The file fallback is StreamingAssets/aa/StandaloneWindows64/<BundleName>, and it
                // is tried only when no loaded bundle yielded the prefab.
                if (System.IO.File.Exists(bundlePath))
                {
                    var bundle = AssetBundle.LoadFromFile(bundlePath);
                    if (bundle != null)
                    {
                        var go = bundle.LoadAsset<GameObject>(AssetPath);
                        if (go != null)
                        {
                            _cachedPrefab = go;
                            _cachedSource = $"LoadFromFile '{bundlePath}'";
                            return _cachedPrefab;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (!_errorLogged) { Plugin.Log.LogError($"[UI Msg弹窗] 加载失败: {ex}"); _errorLogged = true; }
            }

            // This line is reached both after an exception and after a plain miss; because the
            // catch block sets the flag, an exception logs only the error and not this warning as
            // well.
            if (!_errorLogged) { Plugin.Log.LogWarning("[UI Msg弹窗] 未找到官方 UI Msg prefab，回退技能弹窗"); _errorLogged = true; }
            return _cachedPrefab;
        }

        /// <summary>
        /// 弹出官方物品弹窗。
        /// </summary>
        public static bool Show(string itemValue, Sprite icon, string nameOverride = null)
        {
            var prefab = GetPrefab();
            // A null prefab makes Show return false without creating anything.
            if (prefab == null) return false;

            try
            {
                var instance = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                // Every edit below is made while the instance is inactive; the later
                // SetActive(true) is what starts the banner.
                instance.SetActive(false);

                // 1) icon 精灵挂载（"Icon"/"Item Icon"）
                if (icon != null)
                {
                    // Transform.Find with a plain name searches only direct children, "Icon"
                    // before "Item Icon". After that, the code takes any direct child whose name
                    // contains "icon" in any case.
                    var iconXform = instance.transform.Find("Icon") ?? instance.transform.Find("Item Icon");
                    // 仍未找到则做名称子串搜索
                    if (iconXform == null)
                    {
                        foreach (Transform tr in instance.transform)
                        {
                            if (tr.name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0) { iconXform = tr; break; }
                        }
                    }
                    if (iconXform != null)
                    {
                        // Only a SpriteRenderer is handled; if the found child has none, the icon
                        // stays unchanged and no warning is logged.
                        var sr = iconXform.GetComponent<SpriteRenderer>();
                        if (sr != null) sr.sprite = icon;
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[UI Msg弹窗] 未找到 Icon 子对象（子物体: {string.Join(", ", instance.transform.Cast<Transform>().Select(c => c.name))}）");
                    }
                }

                // 2) 设 FSM "Item" 字符串
                bool fsmApplied = false;
                // includeInactive must be true because the instance is inactive here; without it,
                // no FSM would be returned.
                var fsms = instance.GetComponentsInChildren<PlayMakerFSM>(true);
                foreach (var fsm in fsms)
                {
                    // Each FSM with an "Item" string variable gets the value, in component order,
                    // up to and including the one named "Msg Control". For example, with the order
                    // [A, Msg Control, B], all three having the variable, A and Msg Control are
                    // set and B is left alone.
                    var itemVar = fsm.Fsm.Variables.GetFsmString("Item");
                    if (itemVar != null)
                    {
                        itemVar.Value = itemValue;
                        fsmApplied = true;
                        if (fsm.FsmName.Equals("Msg Control", StringComparison.OrdinalIgnoreCase)) break;
                    }
                }
                // The banner is still shown even when no FSM took the value.
                if (!fsmApplied) Plugin.Log.LogError("[UI Msg弹窗] 全部 FSM 均无 Item 字符串变量！");

                // SilkHeart: 禁用 "Set Silk Heart" 状态里的 PlayerDataVariableTest 前置检测
                if (itemValue == "SilkHeart")
                {
                    try
                    {
                        var msgFsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
                            .FirstOrDefault(f => f.FsmName.Equals("Msg Control", StringComparison.OrdinalIgnoreCase));
                        var setSilkHeartState = msgFsm?.Fsm?.GetState("Set Silk Heart");
                        if (setSilkHeartState != null)
                        {
                            int removed = 0;
                            foreach (var a in setSilkHeartState.Actions)
                            {
                                // Matching uses the type name string, so every action in that
                                // state whose class is called PlayerDataVariableTest is disabled.
                                if (a.GetType().Name == "PlayerDataVariableTest") { a.Enabled = false; removed++; }
                            }
                            Plugin.Log.LogInfo($"[UI Msg弹窗] SilkHeart 特判: 已禁用 {removed} 个 PlayerDataVariableTest（绕过 silkRegenMax==0 前置）");
                        }
                        else Plugin.Log.LogWarning("[UI Msg弹窗] SilkHeart 特判: 未找到 Set Silk Heart 状态，前置检测未移除");
                    }
                    catch (Exception ex) { Plugin.Log.LogWarning($"[UI Msg弹窗] SilkHeart 特判失败: {ex.Message}"); }
                }

                // Activation comes after all edits, so the FSM sees the new Item value and the
                // changed actions when it runs.
                instance.SetActive(true);

                // 3) 有 nameOverride 时，在 FSM 写入物品名之后覆写名称文本
                if (!string.IsNullOrEmpty(nameOverride))
                    Plugin.Instance?.StartCoroutine(OverrideItemName(instance, nameOverride));

                return true;
            }
            catch (Exception ex)
            {
                if (!_errorLogged) { Plugin.Log.LogError($"[UI Msg弹窗] 弹出失败: {ex}"); _errorLogged = true; }
                return false;
            }
        }

        /// <summary>
        /// 等 "Item Name" 文本组件被 FSM 首次写入后，覆写为 nameOverride（最多 5 秒）。
        /// 失败仅警告日志，不影响弹窗自身显示。
        /// </summary>
        private static IEnumerator OverrideItemName(GameObject go, string nameOverride)
        {
            // The whole subtree is searched, trying "Item Name" before "Name" and ignoring case;
            // the text component may sit on that node or on any child, inactive ones included.
            var nameRoot = FindDescendant(go.transform, "Item Name") ?? FindDescendant(go.transform, "Name");
            var target = nameRoot != null ? nameRoot.GetComponentInChildren<TMP_Text>(true) : null;
            if (target == null)
            {
                Plugin.Log.LogWarning("[UI Msg弹窗] nameOverride 未生效: 找不到 Item Name 文本组件");
                yield break;
            }

            // This snapshot is taken at activation, before the FSM starts. The override waits until
            // the text differs from it, which marks the FSM's own write.
            string initial = target.text;
            // 让 FSM 的初始化先执行一帧，再开始比对文本
            yield return null;
            // unscaledTime keeps the 5-second window running even while Time.timeScale is 0.
            float deadline = Time.unscaledTime + 5f;
            bool overridden = false;

            // The loop ends when the banner object has been destroyed (it then compares equal to
            // null) or when the window runs out.
            while (go != null && Time.unscaledTime < deadline)
            {
                // The text component is fetched again if it was destroyed in the meantime.
                if (target == null) target = nameRoot?.GetComponentInChildren<TMP_Text>(true);
                if (target != null)
                {
                    string cur = target.text;
                    if (!overridden)
                    {
                        // 首次：等 FSM 把文本从初始值改成物品名后再覆写
                        if (!string.IsNullOrEmpty(cur) && cur != initial && cur != nameOverride)
                        {
                            target.text = nameOverride;
                            overridden = true;
                            Plugin.Log.LogInfo("[UI Msg弹窗] nameOverride 已写入: '" + nameOverride + "'（原 '" + cur + "'）");
                        }
                    }
                    else if (cur == initial)
                    {
                        // 覆写后文本又被复位为初始值 → 再覆写一次为 nameOverride
                        target.text = nameOverride;
                    }
                }
                yield return null;
            }
        }

        /// <summary>深度优先查找第一个名称匹配的子对象。</summary>
        private static Transform FindDescendant(Transform root, string name)
        {
            if (root == null) return null;
            // The search is a depth-first pre-order walk that includes the root itself, so the
            // first match in child order wins.
            if (string.Equals(root.name, name, StringComparison.OrdinalIgnoreCase)) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDescendant(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
