// Stand-in for the item randomizer plug-in (outside code that the suite calls): its settings as config entries
// bound in its own config file, which persists (GlobalConfig); its API's switches, which store their values there;
// the enemy adjuster's settings; and its item pool. Plain data; only the members the suite calls.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SilksongItemRandomizer
{
    [BepInPlugin(GUID, "ItemRandomizer", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.item.randomizer";

        private void Awake() => GlobalConfig.Bind(Config);
    }

    public static class GlobalConfig
    {
        private static ConfigFile _file;

        public static ConfigEntry<bool> FullRandomMode, AttackUp, AttackLeft, AttackRight, DashLeft, DashRight, HarpoonLeft,
            HarpoonRight, FloatLeft, FloatRight, WallJumpLeft, WallJumpRight, Heal, TrapEnabled, TrapMovementEnabled,
            EnemyRandoAdjustEnabled, EnemyScaleRandom, ItemRandomEnabled, CrestRandomEnabled, SilkRandomizerEnabled,
            CrestCurseEnabled, ForceCompletionDisplay, UseTypeMode, ResetSeedWorld, ColdResist, Swim;
        public static ConfigEntry<int> TrapDifficulty, StartingSkillCount, SkillVertical, SkillHorizontal, SkillSpecial,
            SkillAttack, StartingItemCount, RandomSeed;
        public static ConfigEntry<float> EnemyScaleMin, EnemyScaleMax;

        internal static void Bind(ConfigFile file)
        {
            _file = file;
            ConfigEntry<bool> B(string section, string key, bool value = false) => file.Bind(section, key, value);
            ConfigEntry<int> I(string section, string key) => file.Bind(section, key, 0);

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
        }

        public static void Save() => _file.Save();
    }

    public static class SilksongItemRandomizerAPI
    {
        public static void SetEnabled(bool enabled) => GlobalConfig.ItemRandomEnabled.Value = enabled;
        public static void SetTrapEnabled(bool enabled) => GlobalConfig.TrapEnabled.Value = enabled;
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
