/*
 * Shows crest, hunter-combo and extra-slot popups, and routes plain item banners to
 * UiMsgBannerHelper. LoadPrefab keeps a cache keyed by bundle and asset path and remembers failed
 * keys. Crest requests flow from ShowToolCrestByName to ShowCrestMsg. An upgraded crest there uses
 * the Crest Evolve popup through ShowHunterCombo, and anything else, or a combo that cannot show,
 * uses ToolCrestUIMsg. The combo and slot popups run as coroutines on Plugin.Instance. Each one
 * instantiates the prefab inactive, overwrites the FSM "Item" string, clears UIMsgProxy message
 * flags, shows the popup, waits up to 30 seconds, destroys it and clears the flags again.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;

namespace StartingAbilityPicker;

/// <summary>
/// 通过官方 AssetBundle 预制体弹出弹窗。
/// </summary>
public static class OfficialMsgHelper
{
    // ========== 单一数据源（仅两处） ==========
    // 下面两个路径是模组全部弹窗预制体的唯一真实来源。
    // 新增方法只需复用这两个路径，不要在别处重复硬编码。
    private const string ExtraSlotAssetPath = "Assets/Prefabs/UI/Messages/UI Msg Crest Evolve.prefab";
    /// <summary>
    /// Crest popup prefab, used by ShowToolCrest; the constant above serves both the combo and the
    /// slot popups.
    /// </summary>
    private const string CrestAssetPath     = "Assets/Prefabs/UI/Messages/Tool Crest UI Msg.prefab";

    // 弹窗预制体缓存（懒加载）
    private static readonly Dictionary<string, GameObject> _prefabCache = new Dictionary<string, GameObject>();
    // 加载失败的记录（防止重复尝试）
    private static readonly HashSet<string> _failedPaths = new HashSet<string>();

    private static GameObject LoadPrefab(string bundleName, string assetPath)
    {
        // Key is "<bundle>|<asset path>", so one asset requested from two bundle names is cached
        // twice.
        string cacheKey = bundleName + "|" + assetPath;
        // A cached prefab that Unity has destroyed compares equal to null and falls through to a
        // reload.
        if (_prefabCache.TryGetValue(cacheKey, out GameObject cached) && cached != null)
            return cached;

        // Failed keys are never retried while the static set lives.
        if (_failedPaths.Contains(cacheKey))
            return null;

        try
        {
            // Strips the suffix, for example "prompts_assets_all.bundle" becomes
            // "prompts_assets_all", to match either form of the bundle name.
            string stem = bundleName.EndsWith(".bundle", StringComparison.Ordinal)
                ? bundleName.Substring(0, bundleName.Length - ".bundle".Length)
                : bundleName;

            foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (bundle == null) continue;
                bool match = bundle.name == bundleName || bundle.name == stem;
                if (!match)
                {
                    try { match = bundle.LoadAsset<GameObject>(assetPath) != null; }
                    catch { match = false; }
                }

                if (match)
                {
                    var prefab = bundle.LoadAsset<GameObject>(assetPath);
                    if (prefab != null)
                    {
                        _prefabCache[cacheKey] = prefab;
                        return prefab;
                    }
                }
            }

            string bundlePath = System.IO.Path.Combine(
                UnityEngine.Application.streamingAssetsPath,
                "aa", "StandaloneWindows64", bundleName);

            if (System.IO.File.Exists(bundlePath))
            {
                var bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle != null)
                {
                    var prefab = bundle.LoadAsset<GameObject>(assetPath);
                    if (prefab != null)
                    {
                        _prefabCache[cacheKey] = prefab;
                        return prefab;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[官方弹窗] 加载 {assetPath} 失败: {ex}");
        }

        // Also reached after an exception, so a thrown load logs both an error and this warning
        // before the key is marked failed.
        Plugin.Log.LogWarning($"[官方弹窗] 未找到预制体: {assetPath}");
        _failedPaths.Add(cacheKey);
        return null;
    }

    /// <summary>
    /// 弹出标准游戏内弹窗。
    /// </summary>
    /// <param name="itemValue">弹窗顶部显示的物品名（文本）</param>
    /// <param name="icon">弹窗左侧显示的图标</param>
    /// <param name="nameOverride">名称覆盖（部分物品弹窗使用不同的名字）</param>
    /// <returns>是否成功弹出</returns>
    public static bool ShowItemMsg(string itemValue, Sprite icon, string nameOverride = null)
    {
        // All banner wrappers below end up in UiMsgBannerHelper; nameOverride is passed on
        // unchanged.
        return UiMsgBannerHelper.Show(itemValue, icon, nameOverride);
    }

    public static bool ShowSilkHeart(Sprite icon)
    {
        return ShowItemMsg("SilkHeart", icon, null);
    }

    public static bool ShowJournal(Sprite icon)
    {
        return ShowItemMsg("Journal", icon, null);
    }

    /// <summary>
    /// 弹出猎手 Combo 弹窗（复用官方 Crest Evolve 弹窗 + Hunter Combo 1/2）。
    /// </summary>
    public static bool ShowHunterCombo(int tier, Action afterMsg = null)
    {
        // Tier 2 or higher gives "Hunter Combo 2"; any lower value, including 0 or a negative
        // number, gives "Hunter Combo 1".
        string itemValue = tier >= 2 ? "Hunter Combo 2" : "Hunter Combo 1";

        var prefab = LoadPrefab("prompts_assets_all.bundle",
            ExtraSlotAssetPath);
        if (prefab == null)
        {
            Plugin.Log.LogWarning("[官方弹窗] 猎手 Combo 弹窗 prefab 不可用: " + ExtraSlotAssetPath);
            return false;
        }

        // True means the coroutine was requested; afterMsg runs at the end of that coroutine, not
        // here.
        Plugin.Instance?.StartCoroutine(HunterComboRoutine(prefab, itemValue, afterMsg));
        return true;
    }

    /// <summary>
    /// 实例化 Crest Evolve 弹窗并写入 Combo 文本，结束后解除 UIMsgProxy 锁定并回调。
    /// </summary>
    private static IEnumerator HunterComboRoutine(GameObject prefab, string itemValue, Action afterMsg = null)
    {
        var instance = UnityEngine.Object.Instantiate(prefab);
        // The FSM variable is written while the instance is inactive, before the popup is shown.
        instance.SetActive(false);
        instance.transform.position = Vector3.zero;

        // 确保 Msg Control 拿到 Hunter Combo 1/2
        var msgFsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
            .FirstOrDefault(f => f.FsmName == "Msg Control");
        if (msgFsm != null)
        {
            // GetFsmString returns null when the FSM has no "Item" variable, which only logs a
            // warning.
            var itemVar = msgFsm.FsmVariables.GetFsmString("Item");
            if (itemVar != null) itemVar.Value = itemValue;
            else Plugin.Log.LogWarning("[官方弹窗] 猎手 Combo 弹窗未找到 Item 变量");
        }
        else
        {
            Plugin.Log.LogWarning("[官方弹窗] 猎手 Combo 弹窗未找到 Msg Control FSM");
        }

        // 弹出前解除可能残留的 UIMsgProxy 锁定，确保我们的弹窗能正常渲染
        foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true))
        {
            // Clears the in-message flag on every UIMsgProxy, inactive ones included; an exception
            // from one proxy does not stop the rest.
            try { proxy.SetIsInMsg(false); } catch { }
        }

        // From here the wait loop adds Time.deltaTime, so the limit is about 30 seconds of scaled
        // time. The loop also ends early once the instance is destroyed elsewhere.
        instance.SetActive(true);

        // 等待弹窗显示完毕
        for (float elapsed = 0; elapsed < 30f && instance != null; elapsed += Time.deltaTime)
            yield return null;

        // Only an instance still alive after the wait is cleaned up here.
        if (instance != null)
        {
            // 销毁前解除实例自身的 UIMsgProxy 锁定
            foreach (var proxy in instance.GetComponentsInChildren<UIMsgProxy>(true))
            {
                try { proxy.SetIsInMsg(false); } catch { }
            }
            UnityEngine.Object.Destroy(instance);
        }

        // 额外等待一帧，确保游戏状态完全恢复
        yield return null;

        // 最后一次正常范围内的解除锁定
        foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true))
        {
            // Second global clear after one frame, so flags set during destruction are also reset.
            try { proxy.SetIsInMsg(false); } catch { }
        }

        // Runs only after the popup is gone and one frame has passed, so chained popups do not
        // overlap.
        afterMsg?.Invoke();
    }

    /// <summary>
    /// 弹出增幅栏扩展弹窗（复用官方 Crest Evolve 弹窗 + Socket 0/1 标题）。
    /// </summary>
    public static void ShowExtraSlot(ToolItemType slotType)
    {
        // No return value; a missing prefab only shows up as LoadPrefab's log entry.
        var prefab = LoadPrefab("prompts_assets_all.bundle",
            ExtraSlotAssetPath);
        if (prefab == null) return;
        // Nothing runs if Plugin.Instance is null.
        Plugin.Instance?.StartCoroutine(ExtraSlotRoutine(prefab, slotType));
    }

    private static IEnumerator ExtraSlotRoutine(GameObject prefab, ToolItemType slotType)
    {
        var instance = UnityEngine.Object.Instantiate(prefab);
        instance.SetActive(false);
        instance.transform.position = Vector3.zero;

        var msgFsm = instance.GetComponentsInChildren<PlayMakerFSM>(true)
            .FirstOrDefault(f => f.FsmName == "Msg Control");
        if (msgFsm != null)
        {
            // Blue gives "Socket 1" and every other slot type gives "Socket 0"; the prefab's own
            // value is overwritten.
            var itemVar = msgFsm.FsmVariables.GetFsmString("Item");
            // 强制改为 Socket 文本，不吃原版数据
            if (itemVar != null) itemVar.Value = slotType == ToolItemType.Blue ? "Socket 1" : "Socket 0";
        }

        // 弹出前解除可能残留的 UIMsgProxy 锁定，确保我们的弹窗能正常渲染
        foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true))
        {
            // Same proxy reset as the combo popup: every UIMsgProxy, with per-proxy errors
            // ignored.
            try { proxy.SetIsInMsg(false); } catch { }
        }

        // Unlike the combo popup, this routine takes no callback, so callers cannot wait for it.
        instance.SetActive(true);

        // 等待弹窗显示完毕
        for (float elapsed = 0; elapsed < 30f && instance != null; elapsed += Time.deltaTime)
            yield return null;

        if (instance != null)
        {
            // 销毁前解除实例自身的 UIMsgProxy 锁定
            foreach (var proxy in instance.GetComponentsInChildren<UIMsgProxy>(true))
            {
                try { proxy.SetIsInMsg(false); } catch { }
            }
            // Instance proxies are cleared just before destruction so no lock outlives the popup.
            UnityEngine.Object.Destroy(instance);
        }

        // 额外等待一帧，确保游戏状态完全恢复
        yield return null;

        // 最后一次正常范围内的解除锁定
        foreach (var proxy in UnityEngine.Object.FindObjectsOfType<UIMsgProxy>(true))
        {
            // Final clear one frame after destruction, so a flag set late is not left behind.
            try { proxy.SetIsInMsg(false); } catch { }
        }
    }

    // ==================== 工具纹章弹窗 ====================

    /// <summary>判断一个纹章是否是升级版（IsBaseVersion=false，例如 Tier 2 / Tier 3）。</summary>
    public static bool IsCrestUpgrade(ToolCrest crest)
    {
        // A null crest is not an upgrade.
        return crest != null && !crest.IsBaseVersion;
    }

    /// <summary>
    /// 入口方法：若是升级版纹章则复用猎手 Combo 弹窗，其余走工具纹章自带的获得弹窗。
    /// </summary>
    public static void ShowCrestMsg(ToolCrest crest, Action afterMsg = null)
    {
        if (crest == null) return;

        int upgradeTier = GetCrestUpgradeTier(crest);
        // An upgrade with tier 0 is still routed to the combo popup, at tier 1.
        if (upgradeTier > 0 || IsCrestUpgrade(crest))
        {
            // If the combo prefab cannot load, ShowHunterCombo returns false and this falls
            // through to the normal crest popup.
            if (ShowHunterCombo(upgradeTier <= 0 ? 1 : upgradeTier, afterMsg))
                return;
        }

        ShowToolCrest(crest, afterMsg);
    }

    /// <summary>返回升级版纹章的 Combo 档位：Tier 2 -> 1，Tier 3 -> 2，其余返回 0。</summary>
    public static int GetCrestUpgradeTier(ToolCrest crest)
    {
        if (crest == null || !IsCrestUpgrade(crest)) return 0;
        // HunterCrest3 maps to tier 2 ("Hunter Combo 2"); any other upgraded crest maps to 1, and
        // base crests map to 0.
        if (crest == GlobalSettings.Gameplay.HunterCrest3) return 2;
        return 1;
    }

    /// <summary>
    /// 针对工具纹章：复用游戏自带的 Tool Crest UI Msg 弹窗，由该弹窗自己渲染纹章图标和名字。
    /// </summary>
    public static void ShowToolCrest(ToolCrest crest, Action afterMsg = null)
    {
        if (crest == null) return;

        var prefab = LoadPrefab("prompts_assets_all.bundle",
            CrestAssetPath);
        if (prefab == null) return;

        // The lambda makes a null afterMsg safe to pass to Spawn.
        ToolCrestUIMsg.Spawn(crest, prefab, () => afterMsg?.Invoke());
    }

    /// <summary>
    /// 按纹章资产名（ToolItem.name）查找全量清单中的纹章并弹窗。
    /// </summary>
    public static void ShowToolCrestByName(string crestName, Action afterMsg = null)
    {
        // Null or empty names return at once; afterMsg is not called.
        if (string.IsNullOrEmpty(crestName)) return;

        ToolCrest found = null;
        try
        {
            var all = ToolItemManager.GetAllCrests();
            if (all != null)
            {
                foreach (var crest in all)
                {
                    // The name match ignores case, and the first matching crest in the list wins.
                    if (crest != null && string.Equals(crest.name, crestName, StringComparison.OrdinalIgnoreCase))
                    {
                        found = crest;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // On a lookup exception there is no popup and afterMsg is not called.
            Plugin.Log.LogError($"[官方弹窗] 查找纹章 {crestName} 失败: {ex}");
            return;
        }

        if (found == null)
        {
            Plugin.Log.LogWarning($"[官方弹窗] 纹章 {crestName} 不在全量清单中，无法弹窗");
            return;
        }

        // Goes through ShowCrestMsg, so a name that resolves to an upgraded crest still gets the
        // combo popup.
        ShowCrestMsg(found, afterMsg);
    }
}
