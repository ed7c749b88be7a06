/*
 * Maps free-text alias tokens to AbilityId values through a fixed, case-insensitive dictionary,
 * where several tokens can point at the same id. TryResolve is the only public entry: it trims the
 * input and reports through its bool whether the token is known.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    /// <summary>
    /// 物品别名 token → 内部 AbilityId。新增 token 时在此补一行即可。
    /// </summary>
    public static class AbilityAlias
    {
        /// <summary>
        /// Lookup is case-insensitive, which matters only for Latin tokens.
        /// </summary>
        private static readonly Dictionary<string, AbilityId> Map =
            new Dictionary<string, AbilityId>(StringComparer.OrdinalIgnoreCase)
            {
                { "二段跳", AbilityId.DoubleJump }, { "二段", AbilityId.DoubleJump },
                { "爬墙", AbilityId.Walljump },
                { "上冲", AbilityId.SuperJump }, { "上劈", AbilityId.AttackUp },
                { "冲刺", AbilityId.Dash }, { "疾跑", AbilityId.Dash }, { "疾风步", AbilityId.Dash },
                { "斗篷", AbilityId.Brolly }, { "披风", AbilityId.Brolly },
                { "飞针", AbilityId.HarpoonDash }, { "丝冲", AbilityId.SilkDash },
                { "丝蓄", AbilityId.SilkCharge }, { "蓄力丝冲", AbilityId.SilkCharge },
                { "丝之矛", AbilityId.NeedleThrow },
                { "灵丝风暴", AbilityId.ThreadSphere }, { "丝风暴", AbilityId.ThreadSphere },
                { "符文之怒", AbilityId.SilkBomb }, { "苍白之爪", AbilityId.SilkBossNeedle },
                { "蓄力斩", AbilityId.ChargeSlash },
                { "格挡", AbilityId.Parry },
                { "丝忆", AbilityId.Needolin },
                { "丝忆弦针", AbilityId.Needolin },
                { "琴弦乐", AbilityId.Needolin },
                { "风铃摇", AbilityId.EvaHeal },
                { "深邃挽歌", AbilityId.NeedolinMemory },
                { "挽歌", AbilityId.NeedolinMemory },
                { "幻兽歌", AbilityId.Teleport }, { "传送", AbilityId.Teleport },
                { "游泳", AbilityId.Swim },
                { "萨满纹章", AbilityId.ShamanCrest },
                { "建筑师蓄力斩", AbilityId.ArchitectChargeSlash },
            };

        /// <summary>解析别名 token（支持前后空白）；非已知 token 返回 false。</summary>
        public static bool TryResolve(string alias, out AbilityId id)
        {
            // A null alias skips the lookup and fails. Otherwise surrounding whitespace is trimmed
            // first, so a padded token still resolves, but inner spaces are kept and must match
            // exactly.
            if (alias != null && Map.TryGetValue(alias.Trim(), out id)) return true;
            // On failure the out value is always NeedleThrow, which is also a real ability, so
            // callers must test the return value rather than the id.
            id = AbilityId.NeedleThrow;
            return false;
        }
    }
}
