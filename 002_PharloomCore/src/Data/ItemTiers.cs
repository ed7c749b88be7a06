/*
 * Gives each Item a difficulty tier by turning it into a string key and reading that key from a
 * fixed table, with 4 as the fallback. TierKey picks the key by Item.Kind. Abilities borrow their
 * state key from AbilitiesData, permissions and cold resistance get fixed prefixes, and five named
 * items map to their own rows. Any kind or name it does not recognise yields null, which Resolve
 * also treats as tier 4.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Data
{
    /// <summary>
    /// 物品难度分级：按 Item.Kind 与物品名取分级键，未知键默认 4。
    /// </summary>
    public static class ItemTiers
    {
        /// <summary>
        /// Built with the default, case-sensitive string comparer, so the ability: rows must match
        /// Ability.Key casing exactly, e.g. "ability:HasSeenEvaHeal" against "ability:hasDash".
        /// </summary>
        private static readonly Dictionary<string, int> Tiers = new Dictionary<string, int>
        {
            { "kind:item_skill", 3 }, { "kind:item_relic", 4 }, { "kind:item_other", 4 },
            { "kind:item_simplekey", 2 },

            // 能力
            { "ability:hasNeedleThrow", 2 }, { "ability:hasThreadSphere", 3 },
            { "ability:hasSilkCharge", 2 }, { "ability:hasSilkBomb", 3 }, { "ability:hasSilkBossNeedle", 3 },
            { "ability:hasParry", 3 }, { "ability:hasHarpoonDash", 1 }, { "ability:hasNeedolin", 1 },
            { "ability:hasDash", 1 }, { "ability:hasBrolly", 1 }, { "ability:hasDoubleJump", 1 },
            { "ability:hasChargeSlash", 3 },
            { "ability:hasSuperJump", 1 }, { "ability:hasWalljump", 1 },
            { "ability:HasSeenEvaHeal", 3 },
            { "ability:hasNeedolinMemoryPowerup", 2 }, { "ability:hasFastTravelTeleport", 4 },
            { "ability:HasMelodyConductor", 2 }, { "ability:HasMelodyLibrarian", 2 },
            { "ability:HasMelodyArchitect", 2 }, { "ability:SilkHeart", 2 },
            { "ability:Journal", 3 },
            { "ability:ColdResist", 1 }, { "ability:Swim", 1 },
            // 权限
            { "perm:upward", 2 },
            { "perm:left", 2 }, { "perm:right", 2 }, { "perm:heal", 1 },
            { "perm:hasDash_L", 1 }, { "perm:hasDash_R", 1 },
            { "perm:hasHarpoonDash_L", 1 }, { "perm:hasHarpoonDash_R", 1 },
            { "perm:hasBrolly_L", 1 }, { "perm:hasBrolly_R", 1 },
            { "perm:hasWalljump_L", 1 }, { "perm:hasWalljump_R", 1 },

            // 虚拟物品
            { "virt:HeartPiece", 3 }, { "virt:SpoolPart", 3 },
            { "virt:UnlockCrestSlot", 3 }, { "virt:ExtraYellowSlot", 2 },
            { "virt:ExtraBlueSlot", 2 },
            { "virt:SlabKeyA", 2 }, { "virt:SlabKeyB", 2 }, { "virt:SlabKeyC", 2 },
            { "virt:Bellshrines", 3 },
            { "kind:maps", 4 }, { "kind:stations", 1 },
            { "virt:LoreLog", 4 },
            { "flea:Rescue", 3 },
            { "virt:Silk_3", 4 }, { "virt:Shards_300", 4 },
            { "virt:BlueHealth_Random", 4 }, { "virt:RandomCoin", 4 },
            { "virt:FallbackCoin", 0 },
        };

        public static int Resolve(Item item)
        {
            var key = TierKey(item);
            // A null key and an unknown key both give 4. For example, a NamedItem "SimpleKey"
            // reads kind:item_simplekey and gets 2, while any other unlisted name gets null and so
            // 4.
            return key != null && Tiers.TryGetValue(key, out var tier) ? tier : 4;
        }

        /// <summary>
        /// Expects a non-null item, since Kind is read without a check.
        /// </summary>
        private static string TierKey(Item item)
        {
            switch (item.Kind)
            {
                case ItemKind.Ability:
                    // An AbilityId missing from AbilitiesData yields null, and so tier 4. Keys
                    // already starting with perm: are kept as they are, e.g. AttackUp →
                    // "perm:upward" → 2. Other keys gain the ability: prefix, e.g. Dash →
                    // "ability:hasDash" → 1.
                    return AbilitiesData.All.TryGetValue(item.AbilityId, out var a)
                        ? (a.Key.StartsWith("perm:") ? a.Key : "ability:" + a.Key)
                        : null;
                // Permission ids read "Dash_L"; the table keys carry the state-key "has" prefix,
                // so this gives "perm:hasDash_L".
                case ItemKind.Permission: return "perm:has" + item.PermissionId;
                // Every Cold item reads the ColdResist row, tier 1.
                case ItemKind.Cold: return "ability:ColdResist";
                case ItemKind.NamedItem:
                    // Matches the exact, case-sensitive ItemName. Only these five names have rows;
                    // all other names fall to tier 4.
                    switch (item.ItemName)
                    {
                        case "SimpleKey": return "kind:item_simplekey";
                        case "CrestSocketUnlocker": return "virt:UnlockCrestSlot";
                        case "SlabKeyA": return "virt:SlabKeyA";
                        case "SlabKeyB": return "virt:SlabKeyB";
                        case "SlabKeyC": return "virt:SlabKeyC";
                        default: return null;
                    }
                default: return null;
            }
        }
    }
}
