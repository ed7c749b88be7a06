/*
 * Shows the game's melody-note acquisition popup. It keeps its own prefab cache and flags,
 * separate from the heart popup helper. GetPrefab searches the loaded asset bundles by name or by
 * probing for the asset path, then falls back to loading the bundle file from streaming assets,
 * and caches the result. Show instantiates the prefab inactive, finds its "Msg Control" FSM,
 * activates it and sends the caller's event. Loading is attempted once, and one flag limits error
 * logging to a single message.
 */
using System;
using System.IO;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker;

/// <summary>
/// 专门用于弹出游戏原版“获得旋律音符（Melody）”的获得提示弹窗。
/// </summary>
public static class MelodyMsgHelper
{
    private static GameObject _cachedPrefab;
    private static bool _loadAttempted = false;
    /// <summary>
    /// Shared by GetPrefab and Show; once set, every later load or show failure is silent.
    /// </summary>
    private static bool _errorLogged = false;

    private const string BundleName = "prompts_assets_all.bundle";
    private const string BundleShortName = "prompts_assets_all";
    private const string AssetPath = "Assets/Prefabs/UI/Messages/UI Msg Get Item Melody.prefab";

    /// <summary>
    /// 从 AssetBundle 中加载旋律弹窗预制体并缓存。
    /// </summary>
    public static GameObject GetPrefab()
    {
        if (_cachedPrefab != null) return _cachedPrefab;
        if (_loadAttempted) return _cachedPrefab;
        // Set before the search, so a failed lookup makes every later call return null at once.
        _loadAttempted = true;

        try
        {
            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                bool match = bundle.name == BundleName || bundle.name == BundleShortName;
                if (!match)
                {
                    // Probes bundles under other names by loading the asset; any exception is
                    // treated as no match.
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

            // Fallback file path: streamingAssetsPath/aa/StandaloneWindows64/<bundle name>.
            string bundlePath = Path.Combine(
                UnityEngine.Application.streamingAssetsPath,
                "aa",
                "StandaloneWindows64",
                BundleName);

            if (File.Exists(bundlePath))
            {
                // The bundle stays loaded after this, which keeps the cached prefab valid.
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
                Plugin.Log.LogError($"[旋律弹窗] 加载失败: {ex}");
                _errorLogged = true;
            }
        }

        // Warns once when nothing was found, unless the exception branch already logged.
        if (!_errorLogged)
        {
            Plugin.Log.LogWarning("[旋律弹窗] 未找到官方 UI Msg Get Item Melody prefab，无法弹窗");
            _errorLogged = true;
        }

        return _cachedPrefab;
    }

    /// <summary>
    /// 弹出旋律获得提示弹窗。
    /// </summary>
    public static bool Show(string melodyEvent)
    {
        var prefab = GetPrefab();
        if (prefab == null) return false;

        try
        {
            GameObject instance = UnityEngine.Object.Instantiate(
                prefab,
                UnityEngine.Vector3.zero,
                UnityEngine.Quaternion.identity);

            // Instance stays inactive until the FSM is found, so a failed lookup never shows
            // anything.
            instance.SetActive(false);

            // Searches inactive children too, because the instance was just deactivated; the name
            // match ignores case.
            PlayMakerFSM msgFsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
                .FirstOrDefault(f => string.Equals(f.FsmName, "Msg Control", StringComparison.OrdinalIgnoreCase));

            if (msgFsm == null)
            {
                Plugin.Log.LogError($"[旋律弹窗] 实例化对象上未找到 Msg Control FSM！");
                // Destroys the instance on failure so no orphan object remains.
                UnityEngine.Object.Destroy(instance);
                return false;
            }

            instance.SetActive(true);

            // Event string is passed through as given; success means only that it was sent.
            msgFsm.SendEvent(melodyEvent);

            return true;
        }
        catch (Exception ex)
        {
            if (!_errorLogged)
            {
                Plugin.Log.LogError($"[旋律弹窗] 弹出失败: {ex}");
                _errorLogged = true;
            }
            return false;
        }
    }
}
