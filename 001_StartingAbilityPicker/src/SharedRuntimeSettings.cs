/*
 * Holds shared runtime options as public static fields with preset defaults and no methods, so any
 * code can read or overwrite them at any time and the values last until the process ends. Fields
 * are grouped by feature under the section comments.
 */
namespace StartingAbilityPicker
{
    public static class SharedRuntimeSettings
    {
        // ========== 通用开关 ==========
        public static bool AttackUp = true;
        public static bool AttackLeft = true;
        public static bool AttackRight = true;

        public static bool UseTypeMode = false;

        public static bool DashLeft = false;
        public static bool DashRight = false;

        // ========== 技能主题 ==========
        public static int SkillTotal = 0;

        public static int SkillVertical = 0;
        public static int SkillHorizontal = 0;
        public static int SkillSpecial = 0;
        public static int SkillAttack = 0;

        // ========== 物品主题 ==========
        public static int ItemCount = 0;

        /// <summary>
        /// CrazyRandomizer writes its seed into Plugin.seedInput as a string, not into this int, so
        /// nothing shown links the two.
        /// </summary>
        public static int Seed = 0;
        public static bool ResetSeedWorld = false;

        // ========== 完全随机模式 ==========
        public static bool FullRandomMode = false;

        // ========== 背包扩展 ==========
        public static bool CrestCurseEnabled = false;
        public static bool ForceCompletionDisplay = true;

        // ========== 特殊技能开关 ==========
        public static bool HarpoonLeft = false;
        public static bool HarpoonRight = false;
        public static bool FloatLeft = false;
        public static bool FloatRight = false;
        public static bool WallJumpLeft = false;
        public static bool WallJumpRight = false;

        // ========== 物品主题开关 ==========
        public static bool AllowHeal = false;
        public static bool HealGateEnabled = false;
        public static bool JumpGateEnabled = false;
        public static bool ColdResistGateEnabled = false;
        public static bool ColdResistOwned = false;
        public static bool DoubleJumpOwned = false;
        public static bool SwimOwned = false;
        public static bool SwimGateEnabled = false;
        public static bool ItemRandomEnabled = true;
        public static bool CrestRandomEnabled = false;

        // ========== 物品标签列表子开关 ==========
        public static bool SkillItemRandomEnabled = true;
        public static bool RelicRandomEnabled = true;

        // ========== 物品陷阱 ==========
        public static bool TrapEnabled = false;
        public static bool TrapMovementEnabled = false;
        public static int TrapDifficulty = 0;

        // ========== 货币转换器 ==========
        public static int CurrencyFirstThreshold = 30;
        public static int CurrencySecondThreshold = 1000;

        // ========== 丝线 ==========
        public static int SilkSpearPityCount = 5;
        public static bool SilkRandomEnabled = false;

        // ========== 场景 / 种子 ==========
        public static bool SceneRandomEnabled = false;
        public static bool ShowSceneLabel = true;
        public static bool ShowSeedLabel = true;
        public static int RoomSeed = 0;
        /// <summary>
        /// This is a plain int rather than an enum, so this class places no limit on which mode
        /// numbers are stored, and the same holds for Difficulty and TrapDifficulty.
        /// </summary>
        public static int RoomRandomizerMode = 0;

        public static bool SkillTriggerEnabled = true;
        public static bool EnemyRandomEnabled = false;
        public static int Difficulty = 0;
    }
}
