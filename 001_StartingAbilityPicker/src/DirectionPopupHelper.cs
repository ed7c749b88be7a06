/*
 * Shows acquisition popups for a skill that comes as a left and a right variant. The brolly goes
 * through the custom banner helper with a direction word put in front of its name. Every other
 * skill spawns the game's own PowerUpGetMsg. Before the spawn, ShowDirectionSplit stores a
 * PendingSplit in a single static slot. The Harmony postfix on PowerUpGetMsg.Setup takes that slot
 * on the first Setup call that follows, adds the same prefix to the item name and sets the art
 * sprite's flipX. The slot is shared, so it must be filled right before the Spawn it is meant for.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace StartingAbilityPicker;

/// <summary>
/// 分叉技能（脚下冲刺 harpoon dash 左/右、斗篷 brolly 左/右）的获得/生成弹窗。
/// </summary>
[HarmonyPatch]
public static class DirectionPopupHelper
{
    /// <summary>
    /// Single handoff slot from ShowDirectionSplit to Postfix_Setup; null means Setup runs without
    /// any override.
    /// </summary>
    private static PendingSplit? _pendingSplit;
    private static PowerUpGetMsg _cachedPowerUpPrefab;
    /// <summary>
    /// Makes the Resources scan run only once; when it found nothing, later calls return null
    /// without scanning again.
    /// </summary>
    private static bool _powerUpLoadAttempted;

    private static PowerUpGetMsg GetPowerUpPrefab()
    {
        if (_cachedPowerUpPrefab != null) return _cachedPowerUpPrefab;
        // After a failed attempt the cache is still null, so this returns null.
        if (_powerUpLoadAttempted) return _cachedPowerUpPrefab;
        _powerUpLoadAttempted = true;

        try
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets that are not part of a
            // scene.
            var all = Resources.FindObjectsOfTypeAll<PowerUpGetMsg>();
            if (all != null)
            {
                // 优先使用 scene == null 资产
                foreach (var p in all)
                {
                    // An object whose scene name is null is taken here as a project asset and not
                    // as a live scene instance, so it is preferred.
                    if (p != null && p.gameObject != null && p.gameObject.scene.name == null)
                    {
                        _cachedPowerUpPrefab = p;
                        return p;
                    }
                }
                // Fallback: takes the first live object, even one that belongs to a loaded scene.
                foreach (var p in all)
                {
                    if (p != null && p.gameObject != null)
                    {
                        _cachedPowerUpPrefab = p;
                        return p;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[分裂弹窗] PowerUpGetMsg 预制体加载失败: {ex}");
        }
        // Reached on an exception or an empty result; the attempted flag stays set, so there is no
        // retry.
        return null;
    }

    /// <summary>
    /// 弹出分叉技能的获得/生成弹窗。
    /// </summary>
    public static bool ShowDirectionSplit(string skillField, bool isLeft, Action onDone = null)
    {
        string rawLabel = SkillRandomizer.GetDisplayName(skillField);

        // 斗篷：用自定义横幅弹窗，名字前加方向
        if (skillField == "hasBrolly")
        {
            var icon = SkillRandomizer.GetIcon(skillField);
            // Prefix is joined with no separator, for example "LEFT" followed directly by the
            // display name.
            string label = (isLeft ? "LEFT" : "RIGHT") + rawLabel;
            bool ok = UiMsgCustomBannerHelper.Show("Brolly", icon, label, null, null, !isLeft, onDone);
            // A failed banner still runs onDone, so a caller that chains popups is not left
            // waiting.
            if (!ok) onDone?.Invoke();
            return ok;
        }

        // Nullable result; null means the game's popup has no enum entry for this skill.
        var type = SkillRandomizer.GetPowerUpEnum(skillField);
        if (type == null)
        {
            Plugin.Log.LogWarning($"[分裂弹窗] 技能 {skillField} 无 PowerUpGetMsg 枚举分支");
            onDone?.Invoke();
            return false;
        }

        // 使用游戏原生 PowerUpGetMsg，Setup 之后再在标题前补上方向
        var prefab = GetPowerUpPrefab();
        // Every failure path calls onDone before returning false, matching the brolly branch.
        if (prefab == null) { onDone?.Invoke(); return false; }

        // 左右方向通过 Prompt_Art 的 SpriteRenderer.flipX 反转朝向
        bool isHarpoonDash = skillField == "hasHarpoonDash";
        // Must be stored before Spawn because the Setup postfix reads it. Flip is true when
        // direction and skill agree: harpoon dash left gives true and right gives false, while any
        // other skill left gives false and right gives true.
        DirectionPopupHelper._pendingSplit = new DirectionPopupHelper.PendingSplit
        {
            SkillField = skillField,
            IsLeft = isLeft,
            Flip = isLeft == isHarpoonDash,
        };
        // With no callback there is no wrapper, so HUDIn is only called when the caller supplied
        // onDone. Errors from HUDIn are swallowed so that onDone still runs.
        Action wrapped = onDone == null ? (Action)null : () =>
        {
            try { if (GameCameras.instance != null) GameCameras.instance.HUDIn(); } catch { }
            onDone.Invoke();
        };
        PowerUpGetMsg.Spawn(prefab, type.Value, wrapped);
        // True only means the spawn was requested, not that it displayed.
        return true;
    }

    [HarmonyPatch(typeof(PowerUpGetMsg), "Setup")]
    [HarmonyPostfix]
    private static void Postfix_Setup(PowerUpGetMsg __instance, PowerUpGetMsg.PowerUps skill)
    {
        // Setup calls with nothing pending pass through unchanged.
        if (!_pendingSplit.HasValue) return;
        var pending = _pendingSplit.Value;
        // Cleared before any work, so an exception below cannot leave the override in place for a
        // later popup.
        _pendingSplit = null;

        try
        {
            var nameNode = FindDescendant(__instance.transform, "Item Name");
            string current = ReadText(nameNode);
            if (!string.IsNullOrEmpty(current))
            {
                string prefix = pending.IsLeft ? "LEFT" : "RIGHT";
                // Skips the write when the name already starts with the prefix, which prevents
                // "LEFTLEFT…".
                if (!current.StartsWith(prefix, StringComparison.Ordinal))
                    WriteText(nameNode, prefix + current);
            }

            var artNode = FindDescendant(__instance.transform, "Prompt_Art");
            var renderer = artNode != null ? artNode.GetComponent<SpriteRenderer>() : null;
            // A missing art node or renderer leaves the orientation as it is.
            if (renderer != null) renderer.flipX = pending.Flip;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"[分裂弹窗] 覆盖官方分支失败: {ex}");
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that starts with the root. The name match ignores case, and
    /// the first match found is returned.
    /// </summary>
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

    /// <summary>
    /// Checks each component in turn for a string "text" field (public or not), then for a public
    /// readable string "text" property. The first one found ends the search, and a read that throws
    /// returns null instead of trying the next component.
    /// </summary>
    private static string ReadText(Transform t)
    {
        if (t == null) return null;
        foreach (var component in t.GetComponents<Component>())
        {
            if (component == null) continue;
            var componentType = component.GetType();
            var field = componentType.GetField("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(string))
            {
                try { return (string)field.GetValue(component); }
                catch { return null; }
            }
            var prop = componentType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (prop != null && prop.CanRead && prop.PropertyType == typeof(string))
            {
                try { return (string)prop.GetValue(component, null); }
                catch { return null; }
            }
        }
        return null;
    }

    /// <summary>
    /// Same lookup order as ReadText, but a failed write moves on to the next component. The
    /// property must be both readable and writable, and nothing happens if no component qualifies.
    /// </summary>
    private static void WriteText(Transform t, string value)
    {
        if (t == null) return;
        foreach (var component in t.GetComponents<Component>())
        {
            if (component == null) continue;
            var componentType = component.GetType();
            var field = componentType.GetField("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(string))
            {
                try { field.SetValue(component, value); return; }
                catch { }
            }
            var prop = componentType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            if (prop != null && prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
            {
                try { prop.SetValue(component, value, null); return; }
                catch { }
            }
        }
    }

    /// <summary>
    /// Carries the prefix direction and the flip choice from ShowDirectionSplit to the Setup
    /// postfix.
    /// </summary>
    public struct PendingSplit
    {
        public string SkillField;
        public bool IsLeft;
        public bool Flip;
    }
}
