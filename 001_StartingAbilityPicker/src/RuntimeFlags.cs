/*
 * Plain data holders for the starting setup, per-direction movement permissions and the stored
 * configuration, with no logic of their own; only the initializers shown set non-default values.
 */
namespace StartingAbilityPicker {
    public class StartingSettings {
        public bool AllowUpward;
        public bool AllowLeft;
        public bool AllowRight;
        public bool UseTypeMode;
        public int SkillTotal;
        public int SkillVertical;
        public int SkillHorizontal;
        public int SkillSpecial;
        public int SkillAttack;
        public int StartingItemCount;
        public int Seed;
        public bool ResetSeedWorld;
        public bool FullRandomMode;
        public bool CrestCurseEnabled;
        /// <summary>
        /// Not initialized, so it is null until assigned.
        /// </summary>
        public DirectionPermissions MovementPermissions;
        public bool ForceCompletionDisplay = true;
    }

    public class DirectionPermissions {
        public bool DashLeft;
        public bool DashRight;
        public bool HarpoonLeft;
        public bool HarpoonRight;
        public bool FloatLeft;
        public bool FloatRight;
        public bool WallJumpLeft;
        public bool WallJumpRight;
        /// <summary>
        /// Starts true, while every direction flag above starts false.
        /// </summary>
        public bool AllowHeal = true;
    }

    public class StartingAbilityPickerConfig {
        public int Seed;
        public bool FullRandomMode;
        /// <summary>
        /// Also null until assigned.
        /// </summary>
        public DirectionPermissions MovementPermissions;
        public bool CrestCurseEnabled;
        public int DefaultStartingItemCount;
        public int DefaultSkillTotal;
        public int DefaultSkillV;
        public int DefaultSkillH;
        public int DefaultSkillS;
        public int DefaultSkillA;
        public bool DefaultSkillTypeMode;
        public bool DefaultResetPickups;
        public bool DisableBuiltinShortcut;
        /// <summary>
        /// This flag, UseNativeSkillGiving and PanelBackgroundEnabled start true; the other bools
        /// start false and the ints start at 0.
        /// </summary>
        public bool ForceCompletionDisplay = true;
        public bool UseNativeSkillGiving = true;
        /// <summary>
        /// A named tuple whose three flags all start false.
        /// </summary>
        public (bool Attack, bool Silk, bool Heavy) DefaultAttackPermissions = (false, false, false);
        public bool PanelBackgroundEnabled = true;
    }
}
