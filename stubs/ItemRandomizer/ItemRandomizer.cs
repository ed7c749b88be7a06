// Stand-in for the item randomizer plug-in (outside code that the suite calls): its settings as config entries
// bound in its own config file, which persists (GlobalConfig, saving deferrable); its API's switches and values,
// which store them there; the blackout over a game's start; the enemy adjuster's settings; and its item pool.
// Plain data; only the members the suite calls. Limits, item mapping, pickups and traps: Seeds.cs.
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SilksongItemRandomizer
{
    [BepInPlugin(GUID, "ItemRandomizer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.item.randomizer";

        public static SaveData SaveData { get; } = new SaveData();
        public static bool BlackoutShown { get; private set; }

        private void Awake() => GlobalConfig.Bind(Config);

        /// <summary>Covers the screen while a game starts.</summary>
        public static void BlackoutShow() { BlackoutShown = true; Debug.Log("[ItemRandomizer] blackout shown"); }
        public static void BlackoutHide() { BlackoutShown = false; Debug.Log("[ItemRandomizer] blackout hidden"); }
    }

    public static class GlobalConfig
    {
        private static ConfigFile _file;

        public static ConfigEntry<bool> FullRandomMode, AttackUp, AttackLeft, AttackRight, DashLeft, DashRight, HarpoonLeft,
            HarpoonRight, FloatLeft, FloatRight, WallJumpLeft, WallJumpRight, Heal, TrapEnabled, TrapMovementEnabled,
            EnemyRandoAdjustEnabled, EnemyScaleRandom, ItemRandomEnabled, CrestRandomEnabled, SilkRandomizerEnabled,
            CrestCurseEnabled, ForceCompletionDisplay, UseTypeMode, ResetSeedWorld, ColdResist, Swim, QuestRewardEnabled,
            BossRewardEnabled, SkillItemRandomEnabled, RelicRandomEnabled, SkillTriggerRandomEnabled;
        public static ConfigEntry<int> TrapDifficulty, StartingSkillCount, SkillVertical, SkillHorizontal, SkillSpecial,
            SkillAttack, StartingItemCount, RandomSeed, Difficulty, CurrencyFirstThreshold, CurrencySecondThreshold, SilkSpearPityCount;
        public static ConfigEntry<float> EnemyScaleMin, EnemyScaleMax;

        internal static void Bind(ConfigFile file)
        {
            _file = file;
            ConfigEntry<bool> B(string section, string key, bool value = false) => file.Bind(section, key, value);
            ConfigEntry<int> I(string section, string key, int value = 0) => file.Bind(section, key, value);

            FullRandomMode = B("Direction", "FullRandomMode");
            AttackUp = B("Direction", "AttackUp", true);
            AttackLeft = B("Direction", "AttackLeft", true);
            AttackRight = B("Direction", "AttackRight", true);
            DashLeft = B("Direction", "DashLeft");
            DashRight = B("Direction", "DashRight");
            HarpoonLeft = B("Direction", "HarpoonLeft");
            HarpoonRight = B("Direction", "HarpoonRight");
            FloatLeft = B("Direction", "FloatLeft");
            FloatRight = B("Direction", "FloatRight");
            WallJumpLeft = B("Direction", "WallJumpLeft");
            WallJumpRight = B("Direction", "WallJumpRight");
            Heal = B("Direction", "Heal");
            TrapEnabled = B("Trap", "TrapEnabled");
            TrapMovementEnabled = B("Trap", "TrapMovementEnabled");
            TrapDifficulty = I("Trap", "TrapDifficulty");
            EnemyRandoAdjustEnabled = B("Enemy", "EnemyRandoAdjustEnabled");
            EnemyScaleRandom = B("Enemy", "EnemyScaleRandom");
            EnemyScaleMin = file.Bind("Enemy", "EnemyScaleMin", 1f);
            EnemyScaleMax = file.Bind("Enemy", "EnemyScaleMax", 1f);
            ItemRandomEnabled = B("Random", "ItemRandomEnabled", true);
            CrestRandomEnabled = B("Random", "CrestRandomEnabled");
            SilkRandomizerEnabled = B("Random", "SilkRandomizerEnabled");
            CrestCurseEnabled = B("Random", "CrestCurseEnabled");
            ForceCompletionDisplay = B("Random", "ForceCompletionDisplay", true);
            UseTypeMode = B("Start", "UseTypeMode");
            StartingSkillCount = I("Start", "StartingSkillCount");
            SkillVertical = I("Start", "SkillVertical");
            SkillHorizontal = I("Start", "SkillHorizontal");
            SkillSpecial = I("Start", "SkillSpecial");
            SkillAttack = I("Start", "SkillAttack");
            StartingItemCount = I("Start", "StartingItemCount");
            RandomSeed = I("Start", "RandomSeed");
            ResetSeedWorld = B("Start", "ResetSeedWorld");
            ColdResist = B("Start", "ColdResist");
            Swim = B("Start", "Swim");
            QuestRewardEnabled = B("Random", "QuestRewardEnabled", true);
            BossRewardEnabled = B("Random", "BossRewardEnabled", true);
            SkillItemRandomEnabled = B("Random", "SkillItemRandomEnabled", true);
            RelicRandomEnabled = B("Random", "RelicRandomEnabled", true);
            SkillTriggerRandomEnabled = B("Random", "SkillTriggerRandomEnabled", true);
            Difficulty = I("Random", "Difficulty");
            CurrencyFirstThreshold = I("Currency", "CurrencyFirstThreshold", 30);
            CurrencySecondThreshold = I("Currency", "CurrencySecondThreshold", 1000);
            SilkSpearPityCount = I("Silk", "SilkSpearPityCount", 5);
        }

        public static void Save() => _file.Save();

        /// <summary>Values set until the handle is disposed are saved once, then.</summary>
        public static IDisposable SuspendPersist() => new Suspension();

        private sealed class Suspension : IDisposable
        {
            private readonly bool _saving = _file.SaveOnConfigSet;
            public Suspension() => _file.SaveOnConfigSet = false;

            public void Dispose()
            {
                _file.SaveOnConfigSet = _saving;
                if (_saving) _file.Save();
            }
        }
    }

    public static class SilksongItemRandomizerAPI
    {
        public static void SetEnabled(bool enabled) => GlobalConfig.ItemRandomEnabled.Value = enabled;
        public static void SetTrapEnabled(bool enabled) => GlobalConfig.TrapEnabled.Value = enabled;
        public static void SetTrapMovementEnabled(bool enabled) => GlobalConfig.TrapMovementEnabled.Value = enabled;
        public static void SetTrapDifficulty(int difficulty) => GlobalConfig.TrapDifficulty.Value = difficulty;
        public static void RegenerateTrapsNow() => Debug.Log($"[ItemRandomizer] traps regenerated at difficulty {GlobalConfig.TrapDifficulty.Value}");
        public static void SetCrestRandomEnabled(bool enabled) => GlobalConfig.CrestRandomEnabled.Value = enabled;
        public static bool IsSkillItemRandomEnabled() => GlobalConfig.SkillItemRandomEnabled.Value;
        public static void SetSkillItemRandomEnabled(bool enabled) => GlobalConfig.SkillItemRandomEnabled.Value = enabled;
        public static bool IsRelicRandomEnabled() => GlobalConfig.RelicRandomEnabled.Value;
        public static void SetRelicRandomEnabled(bool enabled) => GlobalConfig.RelicRandomEnabled.Value = enabled;
        public static void SetSilkRandomEnabled(bool enabled) => GlobalConfig.SilkRandomizerEnabled.Value = enabled;
        public static void SetSkillTriggerRandomEnabled(bool enabled) => GlobalConfig.SkillTriggerRandomEnabled.Value = enabled;
        public static void SetDifficulty(int difficulty) => GlobalConfig.Difficulty.Value = difficulty;
        public static void SetSeed(int seed) => GlobalConfig.RandomSeed.Value = seed;
        public static void SetSilkSpearPityCount(int count) => GlobalConfig.SilkSpearPityCount.Value = count;

        public static void SetCurrencyThresholds(int first, int second)
        {
            GlobalConfig.CurrencyFirstThreshold.Value = first;
            GlobalConfig.CurrencySecondThreshold.Value = second;
        }

        /// <summary>Forgets the item mapping; clearPicks also forgets what the shops have sold.</summary>
        public static void ResetAllData(bool clearPicks = false)
        {
            PreGeneratedMap.Reset();
            Debug.Log($"[ItemRandomizer] data reset (clearPicks={clearPicks})");
        }

        public static void SaveLimitsAndRegenerateMappings()
        {
            PreGeneratedMap.Reset();
            PreGeneratedMap.Initialize();
            Debug.Log("[ItemRandomizer] limits saved, mappings regenerated");
        }

        public static void PrimeAllTemplates() => Debug.Log("[ItemRandomizer] item templates primed");

        /// <summary>True while a seed search runs.</summary>
        public static bool SeedValidation { get; private set; }
        public static void BeginSeedValidation() => SeedValidation = true;
        public static void EndSeedValidation() => SeedValidation = false;

        /// <summary>Builds the item mapping of the seed; false, with the reason, when the pool cannot fill every slot.</summary>
        public static bool TryGenerateLiveMapping(int seed, out string reason) => PreGeneratedMap.Fill(seed, out reason);
    }

    /// <summary>Adjusts the enemies: on/off, and a random size scale between a least and a most.</summary>
    public static class EnemyRandoAdjuster
    {
        public static bool Enabled { get; set; }
        public static bool ScaleRandomEnabled { get; set; }
        public static float ScaleMin { get; set; } = 1f;
        public static float ScaleMax { get; set; } = 1f;
    }

    /// <summary>The pool of items the randomizer places; rebuilt when the rules that shape it change.</summary>
    public static class ItemRandomizer
    {
        public static void RefreshPool() => Debug.Log("[ItemRandomizer] pool refreshed");
    }
}
