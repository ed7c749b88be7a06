// Stand-in for the item randomizer's placement side: how often each item may be placed (ItemLimitConfig), the item
// mapping built from a seed (PreGeneratedMap: a seeded shuffle of a small made-up pool over a fixed list of slot
// keys, in the key and reward formats the suite parses), the flea and check scenes of those keys, and the resets of
// extra currency pickups and of the frost-banned scenes. Plain data; only the members the suite calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SilksongItemRandomizer
{
    /// <summary>How many times each item may be placed.</summary>
    public static class ItemLimitConfig
    {
        public static int LimitSkillItem = 1, LimitRelic = 1, LimitOtherItem = 1, LimitUpSlash = 1, LimitLeftSlash = 1,
            LimitRightSlash = 1, LimitDashLeft = 1, LimitDashRight = 1, LimitHarpoonLeft = 1, LimitHarpoonRight = 1,
            LimitFloatLeft = 1, LimitFloatRight = 1, LimitWallJumpLeft = 1, LimitWallJumpRight = 1, LimitHeal = 1,
            LimitNeedleThrow = 1, LimitThreadSphere = 1, LimitHarpoonDash = 1, LimitSilkCharge = 1, LimitSilkBomb = 1,
            LimitSilkBossNeedle = 1, LimitNeedolin = 1, LimitParry = 1, LimitNeedolinMemory = 1, LimitFastTravel = 1,
            LimitEvaHeal = 1, LimitDash = 1, LimitBrolly = 1, LimitDoubleJump = 1, LimitSuperJump = 1, LimitWallJump = 1,
            LimitChargeSlash = 1, LimitHeartPiece = 1, LimitSpoolPart = 1, LimitMaxSilkRegenUp = 1, LimitUnlockCrestSlot = 1;
    }

    public class SaveData
    {
        /// <summary>Slot key → reward.</summary>
        public Dictionary<string, string> PreGeneratedMappings = new Dictionary<string, string>();
    }

    /// <summary>The item mapping of the current seed: each slot key gets a reward from the shuffled pool.</summary>
    public static class PreGeneratedMap
    {
        private static readonly object s_gate = new object();

        public static readonly Dictionary<string, string> CheckSceneMap = new Dictionary<string, string> { ["check:bell_shrine"] = "Belltown_31" };

        private static readonly string[] SlotKeys =
        {
            "Tut_01_0_4_2", "moss:Tut_02", "spool:Memory_71", "Bone_12_0_18_12", "flower:Bone_11", "shop:Greymoor_21_0",
            "event:Greymoor_22:lever", "check:bell_shrine", "lore:Shellwood_41:tablet", "heart:Dock_51", "flea:0",
        };

        /// <summary>Each reward with the limit of how many times it goes into the pool.</summary>
        private static readonly (string reward, Func<int> limit)[] Rewards =
        {
            ("reward:hasWalljump", () => ItemLimitConfig.LimitWallJump),
            ("reward:hasDoubleJump", () => ItemLimitConfig.LimitDoubleJump),
            ("reward:hasNeedleThrow", () => ItemLimitConfig.LimitNeedleThrow),
            ("reward:perm:hasHarpoonDash_R", () => ItemLimitConfig.LimitHarpoonRight),
            ("reward:perm:hasDash_L", () => ItemLimitConfig.LimitDashLeft),
            ("reward:Swim", () => ItemLimitConfig.LimitOtherItem),
            ("reward:perm:upward", () => ItemLimitConfig.LimitUpSlash),
            ("reward:perm:heal", () => ItemLimitConfig.LimitHeal),
            ("reward:hasDash", () => ItemLimitConfig.LimitDash),
            ("reward:virt:rosary", () => ItemLimitConfig.LimitOtherItem),
            ("reward:Simple Key", () => ItemLimitConfig.LimitOtherItem),
        };

        public static void Reset()
        {
            lock (s_gate) Plugin.SaveData.PreGeneratedMappings.Clear();
        }

        public static void Initialize() => Fill(GlobalConfig.RandomSeed.Value, out _);

        /// <summary>Fills the mapping from the seed; false when the pool is smaller than the slots.</summary>
        internal static bool Fill(int seed, out string reason)
        {
            var pool = Rewards.SelectMany(r => Enumerable.Repeat(r.reward, Math.Max(0, r.limit()))).ToList();
            var rng = new System.Random(seed);
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }
            lock (s_gate)
            {
                var map = Plugin.SaveData.PreGeneratedMappings;
                map.Clear();
                for (int i = 0; i < SlotKeys.Length && i < pool.Count; i++) map[SlotKeys[i]] = pool[i];
                reason = $"{map.Count}/{SlotKeys.Length} slots";
                return map.Count == SlotKeys.Length;
            }
        }
    }

    /// <summary>The scenes of the fleas, by their index in the flea slot keys.</summary>
    public static class FleaSceneMap
    {
        private static readonly string[] Scenes = { "Slab_61", "Dock_52" };
        public static string IndexToScene(int index) => index >= 0 && index < Scenes.Length ? Scenes[index] : null;
    }

    public static class Extracurrencypickup
    {
        public static void ResetAll() => Debug.Log("[ItemRandomizer] extra currency pickups reset");
    }

    public static class TrapRandomizer
    {
        public static void ResetFrostBannedScenes() => Debug.Log("[ItemRandomizer] frost-banned scenes reset");
    }
}
