/*
 * Finds the heart-piece message prefab once, caches it, and shows it by instantiating a copy and
 * sending a named event to that copy's Msg Control FSM. GetPrefab searches the loaded asset
 * bundles first, then loads the bundle file from StreamingAssets. Show calls GetPrefab every time,
 * but the search itself runs at most once. _errorLogged is shared by both methods, so after the
 * first logged failure, later ones are silent.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace StartingAbilityPicker {

    /// <summary>
    /// 四心 (Heart Piece) 官方弹窗助手。
    /// 弹窗 prefab 来自 localpoolprefabs_assets_areamemory.bundle / Assets/Prefabs/UI/Messages/UI Msg Get Item Heart.prefab，
    /// 通过向 Msg Control FSM 发送 "Piece 1"~"Piece 4" 事件显示对应碎片进度。
    ///
    /// 用法：Show("Piece 1") —— 弹窗显示一块碎片的进度文本；
    ///       Show("Piece 2") —— 弹窗显示两块碎片的进度文本，以此类推。
    /// </summary>
    public static class HeartMsgHelper {
        private static GameObject? _cachedPrefab;
        /// <summary>
        /// Once set, a failed search is never repeated, and GetPrefab returns null for the rest of
        /// the session.
        /// </summary>
        private static bool _loadAttempted;
        private static bool _errorLogged;

        // prefab 所在包：先查已加载包，再兜底从 StreamingAssets 直接加载
        private const string BundleName = "localpoolprefabs_assets_areamemory.bundle";
        private const string BundleShortName = "localpoolprefabs_assets_areamemory";
        private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item Heart.prefab";

        public static GameObject? GetPrefab() {
            if (_cachedPrefab != null) return _cachedPrefab;
            if (_loadAttempted) return _cachedPrefab;
            _loadAttempted = true;

            try {
                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles()) {
                    if (bundle == null) continue;
                    bool isTarget = bundle.name == BundleName || bundle.name == BundleShortName;
                    if (!isTarget) {
                        // A bundle whose name doesn't match still counts if it holds the asset
                        // path. Errors from these probes are swallowed so that one bad bundle
                        // doesn't stop the loop.
                        try { isTarget = bundle.LoadAsset<GameObject>(AssetPath) != null; } catch { }
                    }
                    if (isTarget) {
                        var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                        if (prefab != null) { _cachedPrefab = prefab; return _cachedPrefab; }
                    }
                }

                // The path resolves to <streamingAssets>/aa/StandaloneWindows64/<BundleName>. It
                // is only reached when no loaded bundle held the prefab.
                var path = Path.Combine(Application.streamingAssetsPath,
                    "aa", "StandaloneWindows64", BundleName);
                if (File.Exists(path)) {
                    var bundle = AssetBundle.LoadFromFile(path);
                    if (bundle != null) {
                        var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                        if (prefab != null) { _cachedPrefab = prefab; return _cachedPrefab; }
                    }
                }
            } catch (Exception ex) {
                if (!_errorLogged) {
                    Plugin.Log.LogError($"[四心弹窗] 加载失败: {ex}");
                    _errorLogged = true;
                }
            }

            // Reached both after a caught exception and when nothing was found; the flag keeps the
            // warning from repeating what the error already logged.
            if (!_errorLogged) {
                Plugin.Log.LogWarning("[四心弹窗] 未找到官方 UI Msg Get Item Heart prefab，无法弹窗");
                _errorLogged = true;
            }
            return _cachedPrefab;
        }

        /// <summary>
        /// 弹出四心弹窗并显示指定碎片进度事件（"Piece 1"~"Piece 4" 对应 1~4 块碎片）。
        /// 先以未激活状态实例化并查找 Msg Control FSM，激活后立即发送事件。
        /// </summary>
        public static bool Show(string heartEvent) {
            var prefab = GetPrefab();
            if (prefab == null) return false;

            try {
                var instance = UnityEngine.Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
                // The copy is kept inactive so the FSM lookup, and the destroy on failure, happen
                // before the popup is ever enabled.
                instance.SetActive(false);

                // The search includes inactive children and matches the FSM name ignoring case.
                var fsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
                    .FirstOrDefault(f => string.Equals(f.FsmName, "Msg Control",
                        StringComparison.OrdinalIgnoreCase));
                if (fsm == null) {
                    Plugin.Log.LogError("[四心弹窗] 实例化对象上未找到 Msg Control FSM！");
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }

                instance.SetActive(true);
                // The event string is passed through unchecked; true means only that it was sent,
                // not that the popup finished.
                fsm.SendEvent(heartEvent);

                return true;
            } catch (Exception ex) {
                if (!_errorLogged) {
                    Plugin.Log.LogError($"[四心弹窗] 弹出失败: {ex}");
                    _errorLogged = true;
                }
                return false;
            }
        }
    }
}
