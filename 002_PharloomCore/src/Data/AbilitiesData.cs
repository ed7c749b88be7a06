/*
 * Builds one static lookup from each AbilityId to an Ability record holding its state key, display
 * name and category, filled when the class is first used. The state key is what other tables match
 * on. ItemTiers adds "ability:" in front of it to find a tier, except for keys that already start
 * with "perm:", which it uses as they are. The map is a plain Dictionary behind a readonly field,
 * so the reference is fixed but its entries can still be changed by callers.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    /// <summary>
    /// 能力表：AbilityId → 状态键、显示名与分类。
    /// </summary>
    public static class AbilitiesData
    {
        /// <summary>
        /// Registers 30 entries, one for each listed id. Add writes through the indexer, so a
        /// repeated AbilityId would replace the earlier entry instead of throwing.
        /// </summary>
        private static Dictionary<AbilityId, Ability> Build()
        {
            var d = new Dictionary<AbilityId, Ability>();
            Add(d, AbilityId.NeedleThrow,          "hasNeedleThrow",       "丝之矛",        AbilityCategory.Combat);
            Add(d, AbilityId.Dash,                 "hasDash",              "疾风步",        AbilityCategory.Movement);
            Add(d, AbilityId.DoubleJump,           "hasDoubleJump",        "雪绒披风(二段跳)", AbilityCategory.Movement);
            Add(d, AbilityId.Brolly,               "hasBrolly",            "流浪者披风(斗篷)", AbilityCategory.Movement);
            Add(d, AbilityId.SuperJump,            "hasSuperJump",         "灵丝升腾(上冲)", AbilityCategory.Movement);
            Add(d, AbilityId.Walljump,             "hasWalljump",          "蛛攀术(爬墙)",  AbilityCategory.Movement);
            Add(d, AbilityId.HarpoonDash,          "hasHarpoonDash",       "飞针",          AbilityCategory.Movement);
            Add(d, AbilityId.SilkCharge,           "hasSilkCharge",        "丝刃标",        AbilityCategory.Spell);
            Add(d, AbilityId.ThreadSphere,         "hasThreadSphere",      "灵丝风暴",      AbilityCategory.Spell);
            Add(d, AbilityId.SilkBomb,             "hasSilkBomb",          "符文之怒",      AbilityCategory.Spell);
            Add(d, AbilityId.SilkBossNeedle,       "hasSilkBossNeedle",    "苍白之爪",      AbilityCategory.Spell);
            Add(d, AbilityId.ChargeSlash,          "hasChargeSlash",       "蓄力斩",        AbilityCategory.Spell);
            Add(d, AbilityId.Parry,                "hasParry",             "格挡",          AbilityCategory.Combat);
            Add(d, AbilityId.Needolin,             "hasNeedolin",          "丝忆弦针",      AbilityCategory.Music);
            // Key case differs across entries (hasX, HasX, bare names), and the tier table matches
            // keys case-sensitively, so each key must be kept exactly as written.
            Add(d, AbilityId.EvaHeal,              "HasSeenEvaHeal",            "风铃摇",        AbilityCategory.Music);
            Add(d, AbilityId.NeedolinMemory,       "hasNeedolinMemoryPowerup",  "深邃挽歌",      AbilityCategory.Music);
            Add(d, AbilityId.Teleport,             "hasFastTravelTeleport",     "幻兽歌",        AbilityCategory.Music);
            Add(d, AbilityId.MelodyConductor,      "HasMelodyConductor",        "旋律·指挥",     AbilityCategory.Music);
            Add(d, AbilityId.MelodyLibrarian,      "HasMelodyLibrarian",        "旋律·司书",     AbilityCategory.Music);
            Add(d, AbilityId.MelodyArchitect,      "HasMelodyArchitect",        "旋律·建筑师",   AbilityCategory.Music);
            Add(d, AbilityId.SilkHeart,            "SilkHeart",                 "丝之心",        AbilityCategory.Music);
            Add(d, AbilityId.Journal,              "Journal",                   "猎人日志",      AbilityCategory.Combat);
            Add(d, AbilityId.SilkDash,             "hasSilkDash",               "丝冲",          AbilityCategory.Movement);
            // 方向/回血权限：键带 perm: 前缀
            Add(d, AbilityId.AttackUp,             "perm:upward",               "上劈权限",      AbilityCategory.Combat);
            Add(d, AbilityId.AttackLeft,           "perm:left",                 "左劈权限",      AbilityCategory.Combat);
            Add(d, AbilityId.AttackRight,          "perm:right",                "右劈权限",      AbilityCategory.Combat);
            Add(d, AbilityId.Heal,                 "perm:heal",                 "回血权限",      AbilityCategory.Combat);
            Add(d, AbilityId.Swim,                 "Swim",                      "游泳",          AbilityCategory.Movement);
            // This key has neither a has prefix nor perm:, so ItemTiers looks up
            // "ability:chapelClosed_shaman", finds no row and falls back to tier 4.
            Add(d, AbilityId.ShamanCrest,          "chapelClosed_shaman",       "萨满纹章",      AbilityCategory.Movement);
            // Uses the same state key, hasChargeSlash, as ChargeSlash, so both reach the tier row
            // "ability:hasChargeSlash" (3) even though their categories differ.
            Add(d, AbilityId.ArchitectChargeSlash, "hasChargeSlash",            "建筑师蓄力斩",  AbilityCategory.Combat);
            return d;
        }

        private static void Add(Dictionary<AbilityId, Ability> d, AbilityId id, string key, string name, AbilityCategory cat)
        {
            // The id is stored both as the dictionary key and on the record, so the two are equal
            // for every entry built here.
            d[id] = new Ability { Id = id, Key = key, DisplayName = name, Category = cat };
        }

        /// <summary>
        /// Runs Build when the type is first touched. This is the only static field, so no
        /// initializer order matters here.
        /// </summary>
        public static readonly Dictionary<AbilityId, Ability> All = Build();
    }
}
