/*
 * Shows message popups through three routes: item banners handed to UiMsgBannerHelper,
 * crest-evolve popups driven by coroutines, and the crest-acquired popup handed to
 * ToolCrestUIMsg.Spawn. LoadPrefab resolves a prefab for each bundle-and-asset pair, caching hits
 * and remembering misses, so each pair is searched once. The coroutines run on Plugin.Instance.
 * They write the FSM's Item string while the copy is inactive, release every UIMsgProxy before
 * showing the popup and after removing it, and wait at most 30 seconds. ShowCrestMsg picks between
 * the evolve popup and the crest popup by upgrade tier.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker {

    /// <summary>
    /// 官方 UI 弹窗助手。
    /// 弹窗 prefab 来自 prompts_assets_all.bundle，通过 PlayMaker FSM 的 Item
    /// 字符串变量选择显示内容。
    /// </summary>
    public static class OfficialMsgHelper {
        private const string ExtraSlotAssetPath = "Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab";
        private const string CrestAssetPath = "Assets/Prefabs/UI/Messages/Tool Crest UI Msg.prefab";

        /// <summary>
        /// Keyed by "bundle|asset"; only non-null prefabs are stored.
        /// </summary>
        private static readonly Dictionary<string, GameObject?> _prefabCache = new Dictionary<string, GameObject?>();
        /// <summary>
        /// A miss is permanent for the session: a key in this set makes LoadPrefab return null at
        /// once, with no further search or log.
        /// </summary>
        private static readonly HashSet<string> _failedPaths = new HashSet<string>();

        private static GameObject? LoadPrefab(string bundleName, string assetPath) {
            var cacheKey = $"{bundleName}|{assetPath}";
            if (_prefabCache.TryGetValue(cacheKey, out var cached) && cached != null) return cached;
            if (_failedPaths.Contains(cacheKey)) return null;

            try {
                // For example, "prompts_assets_all.bundle" gives "prompts_assets_all", so a loaded
                // bundle registered under either name matches.
                var shortName = bundleName.EndsWith(".bundle", StringComparison.Ordinal)
                    ? bundleName.Substring(0, bundleName.Length - ".bundle".Length)
                    : bundleName;

                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles()) {
                    if (bundle == null) continue;
                    bool isTarget = bundle.name == bundleName || bundle.name == shortName;
                    if (!isTarget) {
                        // Bundles with other names are probed for the asset, and probe errors are
                        // ignored so the loop continues.
                        try { isTarget = bundle.LoadAsset<GameObject>(assetPath) != null; } catch { }
                    }
                    if (isTarget) {
                        var prefab = bundle.LoadAsset<GameObject>(assetPath);
                        if (prefab != null) { _prefabCache[cacheKey] = prefab; return prefab; }
                    }
                }

                var path = System.IO.Path.Combine(Application.streamingAssetsPath,
                    "aa", "StandaloneWindows64", bundleName);
                if (File.Exists(path)) {
                    var bundle = AssetBundle.LoadFromFile(path);
                    if (bundle != null) {
                        var prefab = bundle.LoadAsset<GameObject>(assetPath);
                        if (prefab != null) { _prefabCache[cacheKey] = prefab; return prefab; }
                    }
                }
            } catch (Exception ex) {
                // After an exception, control still falls through to the warning and records the
                // key as failed.
                Plugin.Log.LogError($"[官方弹窗] 加载 {assetPath} 失败: {ex}");
            }

            Plugin.Log.LogWarning($"[官方弹窗] 未找到预制体: {assetPath}");
            _failedPaths.Add(cacheKey);
            return null;
        }

        /// <summary>
        /// 通用物品弹窗：委托给 UiMsgBannerHelper 显示指定 itemValue 对应的图标与名称。
        /// 参数：
        ///   itemValue   - 物品标识（如 SilkHeart / Journal）
        ///   icon        - 弹窗展示的图标（可为 null）
        ///   nameOverride - 可选的显示名覆盖
        /// </summary>
        public static bool ShowItemMsg(string itemValue, Sprite? icon, string? nameOverride = null) {
            return UiMsgBannerHelper.Show(itemValue, icon, nameOverride);
        }

        /// <summary>丝华弹窗（SilkHeart）。</summary>
        public static bool ShowSilkHeart(Sprite? icon) {
            return ShowItemMsg("SilkHeart", icon, null);
        }

        /// <summary>日记弹窗（Journal）。</summary>
        public static bool ShowJournal(Sprite? icon) {
            return ShowItemMsg("Journal", icon, null);
        }

        /// <summary>
        /// 猎手组合 1/2 弹窗：实例化官方 UI Msg Crest Evolve prefab，按阶段把 FSM 的 Item 变量
        /// 设为 "Hunter Combo 1" / "Hunter Combo 2"，并在弹窗关闭后回调 afterMsg。
        /// </summary>
        /// <param name="tier">1=猎手组合1，2=猎手组合2</param>
        /// <param name="afterMsg">弹窗关闭后的回调（null = 不需要回调）</param>
        public static bool ShowHunterCombo(int tier, Action? afterMsg = null) {
            // Any tier below 2, including 0 or a negative value, shows "Hunter Combo 1".
            var itemValue = tier >= 2 ? "Hunter Combo 2" : "Hunter Combo 1";
            // Uses the Crest Evolve prefab, the same one the extra-slot popup uses; only the Item
            // value differs.
            var prefab = LoadPrefab("prompts_assets_all.bundle", ExtraSlotAssetPath);
            if (prefab == null) {
                Plugin.Log.LogWarning($"[官方弹窗] 猎手 Combo 弹窗 prefab 不可用: {ExtraSlotAssetPath}");
                return false;
            }
            // The return value reports only that the prefab loaded; when Plugin.Instance is null,
            // no coroutine starts and afterMsg is not called.
            Plugin.Instance?.StartCoroutine(HunterComboRoutine(prefab, itemValue, afterMsg));
            return true;
        }

        private static IEnumerator HunterComboRoutine(GameObject prefab, string itemValue, Action? afterMsg = null) {
            var evo = UnityEngine.Object.Instantiate(prefab);
            evo.SetActive(false);
            evo.transform.position = Vector3.zero;

            // This is an exact, case-sensitive name match, unlike the heart and melody helpers.
            var fsm = evo.GetComponentsInChildren<PlayMakerFSM>(true).FirstOrDefault(f => f.FsmName == "Msg Control");
            if (fsm != null) {
                // Item is set before SetActive(true), so the FSM already holds the value when the
                // copy is enabled. A missing FSM or variable only produces a warning; the popup is
                // still shown.
                var itemVar = fsm.FsmVariables.GetFsmString("Item");
                if (itemVar != null) {
                    itemVar.Value = itemValue;
                } else {
                    Plugin.Log.LogWarning($"[官方弹窗] 猎手 Combo 弹窗未找到 Item 变量");
                }
            } else {
                Plugin.Log.LogWarning($"[官方弹窗] 猎手 Combo 弹窗未找到 Msg Control FSM");
            }

            // Every proxy in the scene, inactive ones included, is told it is not in a message
            // before the popup appears; a proxy that throws is skipped.
            foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true)) {
                try {
                    proxy.SetIsInMsg(false);
                } catch { }
            }
            evo.SetActive(true);

            // The wait ends when the copy is destroyed elsewhere (Unity's null check turns true)
            // or after 30 seconds of scaled Time.deltaTime. With a time scale of 0, only the
            // destroy ends it.
            for (var elapsed = 0f; evo != null && elapsed < 30f; elapsed += Time.deltaTime) {
                yield return null;
            }

            // On the timeout path, the copy's own proxies are released before the copy is
            // destroyed.
            if (evo != null) {
                foreach (var proxy in evo.GetComponentsInChildren<UIMsgProxy>(true)) {
                    try {
                        proxy.SetIsInMsg(false);
                    } catch { }
                }
                UnityEngine.Object.Destroy(evo);
            }

            // Destroy takes effect at the end of the frame, so waiting one frame lets the final
            // sweep run after the copy is gone.
            yield return null;
            foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true)) {
                try {
                    proxy.SetIsInMsg(false);
                } catch { }
            }

            // Runs on both the destroyed path and the timeout path.
            afterMsg?.Invoke();
        }

        public static void ShowExtraSlot(ToolItemType slotType) {
            var prefab = LoadPrefab("prompts_assets_all.bundle", ExtraSlotAssetPath);
            if (prefab == null) return;
            Plugin.Instance?.StartCoroutine(ExtraSlotRoutine(prefab, slotType));
        }

        private static IEnumerator ExtraSlotRoutine(GameObject prefab, ToolItemType slotType) {
            var evo = UnityEngine.Object.Instantiate(prefab);
            evo.SetActive(false);
            evo.transform.position = Vector3.zero;

            // Unlike the hunter routine, a missing FSM or Item variable is not logged here.
            var fsm = evo.GetComponentsInChildren<PlayMakerFSM>(true).FirstOrDefault(f => f.FsmName == "Msg Control");
            if (fsm != null) {
                var itemVar = fsm.FsmVariables.GetFsmString("Item");
                if (itemVar != null) {
                    // Blue slots get "Socket 1"; every other ToolItemType gets "Socket 0".
                    itemVar.Value = (slotType == ToolItemType.Blue) ? "Socket 1" : "Socket 0";
                }
            }

            foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true)) {
                try {
                    proxy.SetIsInMsg(false);
                } catch { }
            }
            evo.SetActive(true);

            for (var elapsed = 0f; evo != null && elapsed < 30f; elapsed += Time.deltaTime) {
                yield return null;
            }

            if (evo != null) {
                foreach (var proxy in evo.GetComponentsInChildren<UIMsgProxy>(true)) {
                    try {
                        proxy.SetIsInMsg(false);
                    } catch { }
                }
                UnityEngine.Object.Destroy(evo);
            }

            yield return null;
            foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true)) {
                try {
                    proxy.SetIsInMsg(false);
                } catch { }
            }
        }

        /// <summary>判断纹章是否为非基础版本（即纹章升级）。</summary>
        public static bool IsCrestUpgrade(ToolCrest crest) {
            return crest != null && !crest.IsBaseVersion;
        }

        /// <summary>显示纹章弹窗：升级版纹章优先显示猎手组合弹窗，否则显示官方纹章获得弹窗。</summary>
        public static void ShowCrestMsg(ToolCrest crest, Action? afterMsg = null) {
            if (crest == null) return;
            var tier = GetCrestUpgradeTier(crest);
            // GetCrestUpgradeTier is above 0 exactly when IsCrestUpgrade is true, so this branch
            // covers every non-base crest. If ShowHunterCombo returns false because its prefab is
            // missing, the plain crest popup is shown instead.
            if ((tier > 0 || IsCrestUpgrade(crest)) && ShowHunterCombo(tier <= 0 ? 1 : tier, afterMsg)) {
                return;
            }
            ShowToolCrest(crest, afterMsg);
        }

        public static int GetCrestUpgradeTier(ToolCrest crest) {
            if (crest == null || !IsCrestUpgrade(crest)) return 0;
            // For example, HunterCrest3 gives tier 2 and "Hunter Combo 2"; HunterCrest2 and any
            // other non-base crest give 1; base crests and null give 0.
            if (crest == GlobalSettings.Gameplay.HunterCrest3) return 2;
            return crest == GlobalSettings.Gameplay.HunterCrest2 ? 1 : 1;
        }

        /// <summary>显示官方纹章获得弹窗（Tool Crest UI Msg prefab）。</summary>
        public static void ShowToolCrest(ToolCrest crest, Action? afterMsg = null) {
            if (crest == null) return;
            var prefab = LoadPrefab("prompts_assets_all.bundle", CrestAssetPath);
            if (prefab == null) return;
            // Returns silently when the crest prefab cannot be loaded, so afterMsg is not called
            // in that case.
            ToolCrestUIMsg.Spawn(crest, prefab, afterMsg);
        }

        /// <summary>按名称查找纹章并弹出对应的纹章弹窗。</summary>
        public static void ShowToolCrestByName(string crestName, Action? afterMsg = null) {
            if (string.IsNullOrEmpty(crestName)) return;

            ToolCrest? crest = null;
            try {
                var crests = ToolItemManager.GetAllCrests();
                if (crests != null) {
                    foreach (var c in crests) {
                        // The first case-insensitive name match wins; a lookup exception is logged
                        // and ends the call without a popup.
                        if (c != null && string.Equals(c.name, crestName, StringComparison.OrdinalIgnoreCase)) {
                            crest = c;
                            break;
                        }
                    }
                }
            } catch (Exception ex) {
                Plugin.Log.LogError($"[官方弹窗] 查找纹章 {crestName} 失败: {ex}");
                return;
            }

            if (crest == null) {
                Plugin.Log.LogWarning($"[官方弹窗] 纹章 {crestName} 不在全量清单中，无法弹窗");
                return;
            }

            ShowCrestMsg(crest, afterMsg);
        }
    }
}
