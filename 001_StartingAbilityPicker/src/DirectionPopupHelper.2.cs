/*
 * Shows the pickup popup for one side of a left/right split skill: it puts "LEFT" or "RIGHT" in
 * front of the title and sets whether the art is mirrored. Brolly goes through a custom banner at
 * once. Every other skill stores a one-shot PendingSplit and spawns the game's PowerUpGetMsg from
 * a cached prefab. A Harmony postfix on PowerUpGetMsg.Setup then takes that pending value and
 * rewrites the name text and sprite flip on the spawned popup. Text is read and written through
 * reflection on any component with a string "text" member.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 左右分轨技能弹窗：标题加 "LEFT"/"RIGHT" 前缀，并按方向镜像图片。
    /// Brolly 走自定义通知窗；其余技能走官方 PowerUpGetMsg，在 Setup 之后改写。
    /// </summary>
    [HarmonyPatch]
    public static class DirectionPopupHelper
    {
        /// <summary>
        /// A non-null value means a split popup has been spawned and its Setup postfix has not yet
        /// run.
        /// </summary>
        private static PendingSplit? _pendingSplit;
        private static PowerUpGetMsg _cachedPowerUpPrefab;
        private static bool _powerUpLoadAttempted;

        private static PowerUpGetMsg GetPowerUpPrefab()
        {
            if (_cachedPowerUpPrefab != null) return _cachedPowerUpPrefab;
            // Only one lookup is ever made. If it found nothing, later calls return null without
            // scanning again.
            if (_powerUpLoadAttempted) return _cachedPowerUpPrefab;
            _powerUpLoadAttempted = true;

            try
            {
                var all = Resources.FindObjectsOfTypeAll<PowerUpGetMsg>();
                if (all != null)
                {
                    // 优先 scene == null 的（预制件 asset）
                    foreach (var p in all)
                    {
                        // FindObjectsOfTypeAll also returns assets that are not in any scene.
                        // Their gameObject's scene has a null name, so this picks the prefab asset
                        // over a live instance.
                        if (p != null && p.gameObject != null && p.gameObject.scene.name == null)
                        {
                            _cachedPowerUpPrefab = p;
                            return p;
                        }
                    }
                    // 退到任意非空的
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
            catch (Exception e)
            {
                Plugin.Log.LogError($"[分裂弹窗] PowerUpGetMsg 预制体加载失败: {e}");
            }

            return null;
        }

        /// <summary>
        /// 弹出左右分轨技能窗。成功返回 true。
        /// </summary>
        public static bool ShowDirectionSplit(string skillField, bool isLeft, Action onDone = null)
        {
            string displayName = SkillRandomizer.GetDisplayName(skillField);

            // Brolly has no PowerUpGetMsg path. Its banner gets the direction prefix itself and is
            // mirrored for the right side. onDone is called here, right away, and only when Show
            // reports success.
            if (skillField == "hasBrolly")
            {
                Sprite icon = SkillRandomizer.GetIcon(skillField);
                string title = (isLeft ? "LEFT" : "RIGHT") + displayName;
                bool flipX = !isLeft;
                bool shown = UiMsgCustomBannerHelper.Show("Brolly", icon, title, null, null, flipX);
                if (shown && onDone != null) onDone();
                return shown;
            }

            var powerUp = SkillRandomizer.GetPowerUpEnum(skillField);
            if (!powerUp.HasValue)
            {
                Plugin.Log.LogWarning("[分裂弹窗] 技能 " + skillField + " 无 PowerUpGetMsg 枚举分支");
                return false;
            }

            var prefab = GetPowerUpPrefab();
            if (prefab == null) return false;

            bool isHarpoonDash = skillField == "hasHarpoonDash";
            // This must be set before Spawn so the Setup postfix can pick it up. Flip is true when
            // isLeft equals isHarpoonDash. So harpoon dash is mirrored on the left (true == true),
            // and every other skill is mirrored on the right (false == false).
            _pendingSplit = new PendingSplit
            {
                SkillField = skillField,
                IsLeft = isLeft,
                Flip = isLeft == isHarpoonDash,
            };
            PowerUpGetMsg.Spawn(prefab, powerUp.Value, onDone);
            return true;
        }

        [HarmonyPatch(typeof(PowerUpGetMsg), "Setup")]
        [HarmonyPostfix]
        private static void Postfix_Setup(PowerUpGetMsg __instance, PowerUpGetMsg.PowerUps skill)
        {
            // The pending value is cleared before any rewriting. It therefore applies to exactly
            // one Setup call, even if the rewrite below throws.
            if (!_pendingSplit.HasValue) return;
            var pending = _pendingSplit.Value;
            _pendingSplit = null;

            try
            {
                Transform nameRoot = FindDescendant(__instance.transform, "Item Name");
                string current = ReadText(nameRoot);
                if (!string.IsNullOrEmpty(current))
                {
                    string prefix = pending.IsLeft ? "LEFT" : "RIGHT";
                    // This skips the prefix if the title already starts with it, so "LEFTX" never
                    // becomes "LEFTLEFTX".
                    if (!current.StartsWith(prefix, StringComparison.Ordinal))
                        WriteText(nameRoot, prefix + current);
                }

                Transform art = FindDescendant(__instance.transform, "Prompt_Art");
                var sr = art != null ? art.GetComponent<SpriteRenderer>() : null;
                if (sr != null) sr.flipX = pending.Flip;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[分裂弹窗] 覆盖官方分支失败: {e}");
            }
        }

        /// <summary>
        /// Depth-first pre-order search that checks the root first. Names are compared ignoring
        /// case, and the first match is returned.
        /// </summary>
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

        /// <summary>
        /// Reflection lets this work with any text component type. For each component, a string
        /// field named "text" is tried before a public property. The first component that has
        /// either one decides the result, and a read that throws gives null instead of trying the
        /// next component.
        /// </summary>
        private static string ReadText(Transform t)
        {
            if (t == null) return null;
            foreach (var comp in t.GetComponents<Component>())
            {
                if (comp == null) continue;
                var type = comp.GetType();
                var field = type.GetField("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    try { return (string)field.GetValue(comp); }
                    catch { return null; }
                }
                var prop = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (prop != null && prop.CanRead && prop.PropertyType == typeof(string))
                {
                    try { return (string)prop.GetValue(comp, null); }
                    catch { return null; }
                }
            }
            return null;
        }

        /// <summary>
        /// Mirrors ReadText, but returns after the first successful set. A set that throws falls
        /// through to the property and then to later components, and if nothing works the write is
        /// silently dropped.
        /// </summary>
        private static void WriteText(Transform t, string value)
        {
            if (t == null) return;
            foreach (var comp in t.GetComponents<Component>())
            {
                if (comp == null) continue;
                var type = comp.GetType();
                var field = type.GetField("text", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    try { field.SetValue(comp, value); return; }
                    catch { }
                }
                var prop = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (prop != null && prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    try { prop.SetValue(comp, value, null); return; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Carries the direction choice from ShowDirectionSplit to the Setup postfix.
        /// </summary>
        public struct PendingSplit
        {
            public string SkillField;
            public bool IsLeft;
            public bool Flip;
        }
    }
}
