/*
 * Loads the melody message prefab at most once and shows it by instantiating a copy and sending a
 * caller-chosen event to its Msg Control FSM. The lookup follows HeartMsgHelper.GetPrefab with a
 * different bundle and asset: it checks loaded bundles by name or by whether they hold the asset,
 * then the bundle file under StreamingAssets. The cached prefab, attempt flag and error flag here
 * are separate from the heart helper's, so failures here are logged once on their own.
 */
using System;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker {
    /// <summary>
    /// 官方旋律弹窗助手（Melody）。
    /// 弹窗 prefab 来自 prompts_assets_all.bundle / Assets/Prefabs/UI/Messages/UI Msg Get Item Melody.prefab，
    /// 通过向 Msg Control FSM 发送指定事件控制显示内容。
    ///
    /// 用法：
    ///   MelodyMsgHelper.Show(melodyEvent);
    /// </summary>
    public static class MelodyMsgHelper {
        private static GameObject? _cachedPrefab;
        /// <summary>
        /// After the first search, even an unsuccessful one, GetPrefab returns the cached value
        /// without looking again, so a bundle loaded later is not picked up.
        /// </summary>
        private static bool _loadAttempted;
        private static bool _errorLogged;

        private const string BundleName = "prompts_assets_all.bundle";
        private const string BundleShortName = "prompts_assets_all";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item Melody.prefab";

        public static GameObject? GetPrefab() {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_loadAttempted) return _cachedPrefab;
            _loadAttempted = true;

            try {
                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles()) {
                    if (bundle == null) continue;
                    // Both "prompts_assets_all.bundle" and "prompts_assets_all" count as the
                    // target name.
                    bool isTarget = bundle.name == BundleName || bundle.name == BundleShortName;
                    if (!isTarget) {
                        try { isTarget = bundle.LoadAsset<GameObject>(AssetPath) != null; } catch { }
                    }
                    if (isTarget) {
                        var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                        if (prefab != null) { _cachedPrefab = prefab; return _cachedPrefab; }
                    }
                }

                // Fallback path:
                // <streamingAssets>/aa/StandaloneWindows64/prompts_assets_all.bundle, loaded
                // directly only if the file exists.
                var path = System.IO.Path.Combine(Application.streamingAssetsPath,
                    "aa", "StandaloneWindows64", BundleName);
                if (File.Exists(path)) {
                    var bundle = AssetBundle.LoadFromFile(path);
                    if (bundle != null) {
                        var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                        if (prefab != null) { _cachedPrefab = prefab; return _cachedPrefab; }
                    }
                }
            } catch (System.Exception ex) {
                if (!_errorLogged) {
                    Plugin.Log.LogError($"[旋律弹窗] 加载失败: {ex}");
                    _errorLogged = true;
                }
            }

            if (!_errorLogged) {
                Plugin.Log.LogWarning("[旋律弹窗] 未找到官方 UI Msg Get Item Melody prefab，无法弹窗");
                _errorLogged = true;
            }
            return _cachedPrefab;
        }

        /// <summary>弹出旋律弹窗，并向 Msg Control FSM 发送指定事件。</summary>
        public static bool Show(string melodyEvent) {
            var prefab = GetPrefab();
            if (prefab == null) return false;

            try {
                var instance = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                // The copy stays inactive until its Msg Control FSM is found; without one, the
                // copy is destroyed and never shown.
                instance.SetActive(false);

                var fsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
                    .FirstOrDefault(f => string.Equals(f.FsmName, "Msg Control",
                        StringComparison.OrdinalIgnoreCase));
                if (fsm == null) {
                    Plugin.Log.LogError("[旋律弹窗] 实例化对象上未找到 Msg Control FSM！");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                instance.SetActive(true);
                // Returns right after sending; there is no wait for the popup to close.
                fsm.SendEvent(melodyEvent);

                return true;
            } catch (System.Exception ex) {
                if (!_errorLogged) {
                    Plugin.Log.LogError($"[旋律弹窗] 弹出失败: {ex}");
                    _errorLogged = true;
                }
                return false;
            }
        }
    }
}
