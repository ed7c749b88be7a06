/*
 * Shows the game's heart-piece acquisition popup. The prefab is loaded once and cached. GetPrefab
 * first searches the asset bundles already loaded, matching by name or by probing each one for the
 * asset path. If that fails, it loads the bundle file from the streaming assets folder. Show
 * instantiates the prefab, finds its "Msg Control" PlayMaker FSM and sends it the event name the
 * caller passes in. A failed load is never retried, and a single flag limits error logging to one
 * message across both load and show.
 */
using System;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker;

/// <summary>
/// 专门用于弹出游戏原版“收集到心脏（Heart Piece）”的获得提示弹窗。
/// </summary>
public static class HeartMsgHelper
{
    private static GameObject _cachedPrefab;
    private static bool _loadAttempted = false;
    /// <summary>
    /// One flag shared by GetPrefab and Show, so after the first logged problem every later failure
    /// is silent.
    /// </summary>
    private static bool _errorLogged = false;

    private const string BundleName = "localpoolprefabs_assets_areamemory.bundle";
    private const string BundleShortName = "localpoolprefabs_assets_areamemory";
    private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item Heart.prefab";

    /// <summary>
    /// 从 AssetBundle 中加载心脏弹窗预制体并缓存。
    /// </summary>
    public static GameObject GetPrefab()
    {
        if (_cachedPrefab != null) return _cachedPrefab;
        if (_loadAttempted) return _cachedPrefab;
        // Set before trying, so a failure is not retried on later calls.
        _loadAttempted = true;

        try
        {
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                bool match = bundle.name == BundleName || bundle.name == BundleShortName;
                if (!match)
                {
                    // Bundles with other names are probed by loading the asset itself; an
                    // exception counts as no match.
                    try { match = bundle.LoadAsset<GameObject>(AssetPath) != null; }
                    catch { match = false; }
                }

                if (match)
                {
                    var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                    if (prefab != null)
                    {
                        _cachedPrefab = prefab;
                        return _cachedPrefab;
                    }
                }
            }

            // Resolves to streamingAssetsPath/aa/StandaloneWindows64/<bundle name>.
            string bundlePath = Path.Combine(
                UnityEngine.Application.streamingAssetsPath,
                "aa",
                "StandaloneWindows64",
                BundleName);

            if (File.Exists(bundlePath))
            {
                // The bundle loaded here is not unloaded, so the cached prefab stays usable.
                var bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle != null)
                {
                    var prefab = bundle.LoadAsset<GameObject>(AssetPath);
                    if (prefab != null)
                    {
                        _cachedPrefab = prefab;
                        return _cachedPrefab;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (!_errorLogged)
            {
                Plugin.Log.LogError($"[四心弹窗] 加载失败: {ex}");
                _errorLogged = true;
            }
        }

        // Reached when no bundle had the asset; skipped if an exception was already logged.
        if (!_errorLogged)
        {
            Plugin.Log.LogWarning("[四心弹窗] 未找到官方 UI Msg Get Item Heart prefab，无法弹窗");
            _errorLogged = true;
        }

        return _cachedPrefab;
    }

    /// <summary>
    /// 弹出心脏获得提示弹窗。
    /// </summary>
    public static bool Show(string heartEvent)
    {
        var prefab = GetPrefab();
        if (prefab == null) return false;

        try
        {
            GameObject instance = UnityEngine.Object.Instantiate(
                prefab,
                UnityEngine.Vector3.zero,
                UnityEngine.Quaternion.identity);

            // Kept inactive while the FSM is looked up, and activated only after the FSM is
            // confirmed.
            instance.SetActive(false);

            // includeInactive must be true because the instance is inactive; the FSM name match
            // ignores case.
            PlayMakerFSM msgFsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
                .FirstOrDefault(f => string.Equals(f.FsmName, "Msg Control", StringComparison.OrdinalIgnoreCase));

            if (msgFsm == null)
            {
                Plugin.Log.LogError($"[四心弹窗] 实例化对象上未找到 Msg Control FSM！");
                // The unusable instance is destroyed so no hidden popup object is left behind.
                UnityEngine.Object.Destroy(instance);
                return false;
            }

            instance.SetActive(true);

            // The event name is sent as given; true is returned without checking whether the FSM
            // handled it.
            msgFsm.SendEvent(heartEvent);

            return true;
        }
        catch (Exception ex)
        {
            if (!_errorLogged)
            {
                Plugin.Log.LogError($"[四心弹窗] 弹出失败: {ex}");
                _errorLogged = true;
            }
            return false;
        }
    }
}
