/*
 * Grants skills by setting PlayerData bool fields to true and shows a popup for each. The random
 * entry points keep only the fields that are still false and pass one random pick to GiveSkill,
 * which sets it, logs it and calls ShowPopup. ShowPopup picks a split, native or banner popup
 * using the lookup tables and Plugin's side flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StartingAbilityPicker
{
    /// <summary>
    /// 技能发放：技能即 PlayerData 的 bool 字段（如 hasDash），给予技能就是把该字段置 true。
    /// 随机给予只在尚未拥有的技能中挑选，可限定在一个类别（纵向/横向/特殊/攻击）之内。
    /// </summary>
    public static class SkillRandomizer
    {
        /// <summary>给予技能时是否使用游戏原生的获得弹窗。</summary>
        public static bool UseNativeItemGiving = true;

        /// <summary>
        /// Entries are PlayerData bool field names passed straight to SetBool and GetBool;
        /// GiveRandomSkill joins all four lists into one pool.
        /// </summary>
        public static readonly List<string> VerticalSkills = new List<string> { "hasWalljump", "hasDoubleJump", "hasSuperJump", "hasBrolly" };
        public static readonly List<string> HorizontalSkills = new List<string> { "hasDash", "hasHarpoonDash" };
        public static readonly List<string> SpecialSkills = new List<string> { "hasNeedolin", "hasParry", "hasChargeSlash", "hasNeedolinMemoryPowerup", "hasFastTravelTeleport" };
        public static readonly List<string> AttackSkills = new List<string> { "hasNeedleThrow", "hasThreadSphere", "hasSilkCharge", "hasSilkBomb", "hasSilkBossNeedle" };

        /// <summary>
        /// GetDisplayName falls back to the raw field name for any field missing here.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
        {
            ["hasWalljump"] = "蛛攀术", ["hasDoubleJump"] = "雪绒披风", ["hasSuperJump"] = "灵丝升腾", ["hasBrolly"] = "流浪者披风",
            ["hasDash"] = "疾风步", ["hasHarpoonDash"] = "飞针",
            ["hasNeedolin"] = "丝忆弦针", ["hasParry"] = "格挡", ["hasChargeSlash"] = "蓄力斩",
            ["hasNeedolinMemoryPowerup"] = "深邃挽歌", ["hasFastTravelTeleport"] = "幻兽歌",
            ["hasNeedleThrow"] = "丝之矛", ["hasThreadSphere"] = "灵丝风暴", ["hasSilkCharge"] = "丝刃标",
            ["hasSilkBomb"] = "符文之怒", ["hasSilkBossNeedle"] = "苍白之爪",
        };

        /// <summary>
        /// Only these six fields have a native power-up message; every other skill relies on the
        /// banner.
        /// </summary>
        private static readonly Dictionary<string, PowerUpGetMsg.PowerUps> PowerUpEnums = new Dictionary<string, PowerUpGetMsg.PowerUps>
        {
            ["hasDash"] = PowerUpGetMsg.PowerUps.Dash, ["hasWalljump"] = PowerUpGetMsg.PowerUps.WallJump,
            ["hasHarpoonDash"] = PowerUpGetMsg.PowerUps.HarpoonDash, ["hasDoubleJump"] = PowerUpGetMsg.PowerUps.DoubleJump,
            ["hasSuperJump"] = PowerUpGetMsg.PowerUps.SuperJump, ["hasBrolly"] = PowerUpGetMsg.PowerUps.Brolly,
        };

        /// <summary>全随机模式下左右分开解锁的方向技能：字段名 → 当前左/右许可。</summary>
        private static readonly Dictionary<string, Func<(bool left, bool right)>> SplitSides = new Dictionary<string, Func<(bool left, bool right)>>
        {
            // The lambdas read Plugin's flags when they are called, at grant time, not at class
            // load.
            ["hasDash"] = () => (Plugin.AllowDashLeft, Plugin.AllowDashRight),
            ["hasHarpoonDash"] = () => (Plugin.AllowHarpoonLeft, Plugin.AllowHarpoonRight),
            ["hasBrolly"] = () => (Plugin.AllowFloatLeft, Plugin.AllowFloatRight),
            ["hasWalljump"] = () => (Plugin.AllowWallJumpLeft, Plugin.AllowWallJumpRight),
        };

        private static readonly System.Random _rng = new System.Random();

        public static void GiveSkill(string skillField, bool nativePopup)
        {
            var pd = PlayerData.instance;
            // With no save loaded, nothing is set and no popup shows.
            if (pd == null)
            {
                Plugin.Log.LogWarning($"[技能发放] 尚无存档数据，无法给予 {skillField}");
                return;
            }
            pd.SetBool(skillField, true);
            Plugin.Log.LogInfo($"[技能发放] 获得 {GetDisplayName(skillField)} ({skillField})");
            ShowPopup(skillField, nativePopup);
        }

        /// <summary>
        /// 获得弹窗：全随机模式下只开了一侧的方向技能弹 LEFT/RIGHT 分裂弹窗，弹不出时同其余技能；
        /// 其余技能在 nativePopup 且有原生分支时弹游戏原生技能弹窗，否则弹官方物品弹窗（技能名与图标），物品弹窗不可用时回退技能弹窗。
        /// </summary>
        private static void ShowPopup(string skillField, bool nativePopup)
        {
            // Outside full random mode, or for a field not in SplitSides, both sides are false and
            // the split popup is skipped; with left allowed and right not, the left-side split
            // popup is shown.
            var sides = DirectionPatch.FullRandomMode && SplitSides.TryGetValue(skillField, out var get) ? get() : (left: false, right: false);
            if (sides.left != sides.right && DirectionPopupHelper.ShowDirectionSplit(skillField, sides.left)) return;
            var power = GetPowerUpEnum(skillField);
            // "hasDash" becomes "Dash" for the banner.
            string itemValue = skillField.StartsWith("has") ? skillField.Substring(3) : skillField;
            // && binds tighter than ||, so with nativePopup and an enum the native message shows
            // directly; otherwise the banner is tried, and only its failure leads here, which for
            // a skill without an enum shows nothing.
            if (nativePopup && power.HasValue || !UiMsgBannerHelper.Show(itemValue, GetIcon(skillField), GetDisplayName(skillField)))
            {
                // The prefab is looked up among all loaded objects on every call; if none exists,
                // nothing is spawned.
                var prefab = Resources.FindObjectsOfTypeAll<PowerUpGetMsg>().FirstOrDefault();
                if (power.HasValue && prefab != null) PowerUpGetMsg.Spawn(prefab, power.Value, null);
            }
        }

        /// <summary>丝之心：丝线再生上限加一，并弹出官方丝之心弹窗。</summary>
        public static void GiveSilkHeart(Sprite icon)
        {
            var pd = PlayerData.instance;
            if (pd == null) return;
            // No upper limit is checked before the increment.
            pd.SetInt("silkRegenMax", pd.GetInt("silkRegenMax") + 1);
            Plugin.Log.LogInfo($"[技能发放] 获得丝之心，再生上限 {pd.GetInt("silkRegenMax")}");
            OfficialMsgHelper.ShowSilkHeart(icon);
        }

        public static void GiveRandomSkill()
        {
            GiveRandomSkillFromCategory(VerticalSkills.Concat(HorizontalSkills).Concat(SpecialSkills).Concat(AttackSkills).ToList());
        }

        /// <summary>在该类别尚未拥有的技能中随机给予一个；全部已拥有时不给。</summary>
        public static void GiveRandomSkillFromCategory(List<string> categoryFields)
        {
            var pd = PlayerData.instance;
            // Owned fields are dropped; with no PlayerData the list is empty and the call only
            // logs.
            var candidates = pd == null ? new List<string>() : categoryFields.Where(f => !pd.GetBool(f)).ToList();
            if (candidates.Count == 0)
            {
                Plugin.Log.LogInfo("[技能发放] 该类别已无可给予的技能");
                return;
            }
            // Each remaining field is equally likely: with three candidates, Next(3) yields index
            // 0, 1 or 2.
            GiveSkill(candidates[_rng.Next(candidates.Count)], UseNativeItemGiving);
        }

        public static string GetDisplayName(string skillField)
            => DisplayNames.TryGetValue(skillField, out var name) ? name : skillField;

        /// <summary>按技能字段名查找已加载的同名图标。</summary>
        public static Sprite GetIcon(string skillField)
            => Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == skillField);

        public static PowerUpGetMsg.PowerUps? GetPowerUpEnum(string skillField)
            => PowerUpEnums.TryGetValue(skillField, out var p) ? p : (PowerUpGetMsg.PowerUps?)null;
    }
}
