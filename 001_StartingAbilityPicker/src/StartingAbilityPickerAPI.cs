/*
 * Exposes static getters and setters through which other mods read and change starting-ability
 * settings, keeping three copies in step: the private fields here, the static members on Plugin,
 * and SharedRuntimeSettings. Initialize fills the fields once from SharedRuntimeSettings, with a
 * config fallback for the seed, copies them into Plugin through SyncToPlugin, and marks them
 * pending. Each setter writes all three copies, raises the pending flag and calls ApplyPending at
 * once. ApplyPending pushes direction rules to DirectionPatch and skill counts into PlayerData,
 * and resets the seeded world when that option is on. The remaining methods are thin wrappers over
 * the item and scene randomizer APIs; the scene and display wrappers swallow exceptions and return
 * fallback values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace StartingAbilityPicker
{
    public static class StartingAbilityPickerAPI
    {
        /// <summary>
        /// Assigned only by Initialize and read only by SyncToPlugin, for native skill giving and
        /// the panel background toggle; it stays null until Initialize has run.
        /// </summary>
        private static StartingAbilityPickerConfig _config;

        /// <summary>
        /// Makes Initialize run once; a second call, even with a different config, returns without
        /// touching any field.
        /// </summary>
        private static bool _initialized = false;
        /// <summary>
        /// Holds the movement permission set. SetMovementPermissions copies values into this object
        /// field by field, but ApplySettingsNow may replace it with the caller's own instance, and
        /// GetMovementPermissions returns this same instance rather than a copy.
        /// </summary>
        private static DirectionPermissions _currentMovement = new DirectionPermissions();
        private static bool _fullRandomMode = false;
        private static bool _crestCurseEnabled = false;
        private static bool _forceCompletionDisplay = true;
        private static bool _useTypeMode = false;
        private static int _skillTotal = 0;
        private static int _skillV = 0;
        private static int _skillH = 0;
        private static int _skillS = 0;
        private static int _skillA = 0;
        private static int _itemCount = 0;
        private static int _seed = 0;
        private static bool _resetSeedWorld = false;
        private static bool _allowUpward = false;
        private static bool _allowLeft = false;
        private static bool _allowRight = false;
        /// <summary>
        /// True while the fields hold values that ApplyPending has not yet pushed to DirectionPatch
        /// and PlayerData; ApplyPending does nothing while it is false and clears it when it
        /// finishes.
        /// </summary>
        private static bool _pendingChanges = false;
        private static bool _applied = false;
        private static bool _isGameReady = false;

        public static void Initialize(StartingAbilityPickerConfig config)
        {
            // Returning early keeps a later call from overwriting values that setters may already
            // have changed since the first Initialize.
            if (_initialized) return;
            
            // A null config is replaced by a default one, so _config is never null after this
            // point and SyncToPlugin always reaches the panel background step.
            _config = config ?? new StartingAbilityPickerConfig();
            
            // The runtime seed wins unless it is zero and the config has a seed: runtime 0 with
            // config 42 gives 42, runtime 7 with config 42 gives 7, and runtime 0 with config 0
            // gives 0.
            if (SharedRuntimeSettings.Seed == 0 && _config.Seed != 0)
                _seed = _config.Seed;
            else
                _seed = SharedRuntimeSettings.Seed;
            _fullRandomMode = SharedRuntimeSettings.FullRandomMode;
            _crestCurseEnabled = SharedRuntimeSettings.CrestCurseEnabled;
            _forceCompletionDisplay = SharedRuntimeSettings.ForceCompletionDisplay;

            _useTypeMode = SharedRuntimeSettings.UseTypeMode;
            _skillTotal = SharedRuntimeSettings.SkillTotal;
            _skillV = SharedRuntimeSettings.SkillVertical;
            _skillH = SharedRuntimeSettings.SkillHorizontal;
            _skillS = SharedRuntimeSettings.SkillSpecial;
            _skillA = SharedRuntimeSettings.SkillAttack;
            _itemCount = SharedRuntimeSettings.ItemCount;
            _resetSeedWorld = SharedRuntimeSettings.ResetSeedWorld;

            _allowUpward = SharedRuntimeSettings.AttackUp;
            _allowLeft = SharedRuntimeSettings.AttackLeft;
            _allowRight = SharedRuntimeSettings.AttackRight;
            _currentMovement.DashLeft = SharedRuntimeSettings.DashLeft;
            _currentMovement.DashRight = SharedRuntimeSettings.DashRight;
            _currentMovement.HarpoonLeft = SharedRuntimeSettings.HarpoonLeft;
            _currentMovement.HarpoonRight = SharedRuntimeSettings.HarpoonRight;
            _currentMovement.FloatLeft = SharedRuntimeSettings.FloatLeft;
            _currentMovement.FloatRight = SharedRuntimeSettings.FloatRight;
            _currentMovement.WallJumpLeft = SharedRuntimeSettings.WallJumpLeft;
            _currentMovement.WallJumpRight = SharedRuntimeSettings.WallJumpRight;
            _currentMovement.AllowHeal = SharedRuntimeSettings.AllowHeal;

            // Plugin receives the values now, but DirectionPatch and PlayerData do not until
            // ApplyPending runs, which is why the pending flag is raised afterwards for
            // MarkGameReady to act on.
            SyncToPlugin();
            _initialized = true;
            _pendingChanges = true;
        }
        /// <summary>
        /// Copies the private fields into Plugin's static members and toggles. It neither raises
        /// nor clears the pending flag and never touches DirectionPatch or PlayerData, so it is the
        /// lighter half of applying; Initialize, ApplySettingsNow and RefreshUI all rely on it.
        /// </summary>
        private static void SyncToPlugin()
        {
            Plugin.SetFullRandomMode(_fullRandomMode);
            Plugin.SetCrestCurseEnabled(_crestCurseEnabled);
            Plugin.Instance?.SetForceCompletionDisplay(_forceCompletionDisplay);

            // If Initialize has not run, _config is null and native skill giving falls back to
            // true.
            SkillRandomizer.UseNativeItemGiving = _config?.UseNativeSkillGiving ?? true;

            // パネル背景トグルを Plugin 側へ反映（PanelBackgroundEnabled は Plugin の公開 ConfigEntry）
            if (_config != null)
            {
                Plugin.PanelBackgroundEnabled.Value = _config.PanelBackgroundEnabled;
            }
            // Plugin related fields
            Plugin.skillMode = _useTypeMode;
            Plugin.skillTotal = _skillTotal;
            Plugin.skillV = _skillV;
            Plugin.skillH = _skillH;
            Plugin.skillS = _skillS;
            Plugin.skillA = _skillA;
            Plugin.itemCount = _itemCount;
            // Plugin keeps the seed as text, so an int seed of 42 is stored as "42".
            Plugin.seedInput = _seed.ToString();
            Plugin.resetPickups = _resetSeedWorld;

            // Attack
            Plugin.allowUpward = _allowUpward;
            Plugin.allowLeft = _allowLeft;
            Plugin.allowRight = _allowRight;

            // Movement
            Plugin.AllowDashLeft = _currentMovement.DashLeft;
            Plugin.AllowDashRight = _currentMovement.DashRight;
            Plugin.AllowHarpoonLeft = _currentMovement.HarpoonLeft;
            Plugin.AllowHarpoonRight = _currentMovement.HarpoonRight;
            Plugin.AllowFloatLeft = _currentMovement.FloatLeft;
            Plugin.AllowFloatRight = _currentMovement.FloatRight;
            Plugin.AllowWallJumpLeft = _currentMovement.WallJumpLeft;
            Plugin.AllowWallJumpRight = _currentMovement.WallJumpRight;
            Plugin.AllowHeal = _currentMovement.AllowHeal;

            // Attack flags live in two sets of Plugin members, the lowercase allow fields above
            // and these Allow...Attack ones; both are written here and in SetAttackPermissions so
            // the pair stays equal.
            Plugin.AllowUpwardAttack = _allowUpward;
            Plugin.AllowLeftAttack = _allowLeft;
            Plugin.AllowRightAttack = _allowRight;
        }
        // =============================================================
        // External API for other mods (e.g., SAP compatibility)
        // =============================================================

        public static void MarkGameReady()
        {
            // Call once the game can accept settings, so values queued by Initialize reach
            // DirectionPatch and PlayerData; later changes are applied by their setters directly.
            _isGameReady = true;
            if (_pendingChanges) ApplyPending();
        }

        /// <summary>
        /// Pushes the current fields into the game-side systems only when something is pending.
        /// Setters call it straight away, so it also runs whenever any setter is used, not only
        /// after MarkGameReady.
        /// </summary>
        public static void ApplyPending()
        {
            if (!_pendingChanges) return;

            // Full random mode is set before the per-direction rules, so DirectionPatch knows the
            // mode when the individual allow flags arrive.
            DirectionPatch.FullRandomMode = _fullRandomMode;
            DirectionPatch.SetAllowAttackDirection(_allowUpward, _allowLeft, _allowRight);

            if (_currentMovement != null)
            {
                DirectionPatch.SetAllowDashDirection(_currentMovement.DashLeft, _currentMovement.DashRight);
                DirectionPatch.SetAllowHarpoonDirection(_currentMovement.HarpoonLeft, _currentMovement.HarpoonRight);
                DirectionPatch.SetAllowFloatDirection(_currentMovement.FloatLeft, _currentMovement.FloatRight);
                DirectionPatch.SetAllowWallJumpDirection(_currentMovement.WallJumpLeft, _currentMovement.WallJumpRight);
                DirectionPatch.SetAllowHeal(_currentMovement.AllowHeal);
            }

            Plugin.SetCrestCurseEnabled(_crestCurseEnabled);
            Plugin.Instance?.SetForceCompletionDisplay(_forceCompletionDisplay);

            // Skill settings are written to the save data only when a PlayerData instance exists;
            // without one this block is skipped, yet the pending flag below is still cleared.
            if (PlayerData.instance != null)
            {
                var pd = PlayerData.instance;
                // These keys are the save-data names for the skill mode and the five skill counts,
                // matching the Plugin skill fields set in SyncToPlugin.
                pd.SetBool("SkillRandomMode", _useTypeMode);
                pd.SetInt("SkillTotalCount", _skillTotal);
                pd.SetInt("SkillVerticalCount", _skillV);
                pd.SetInt("SkillHorizontalCount", _skillH);
                pd.SetInt("SkillSpecialCount", _skillS);
                pd.SetInt("SkillAttackCount", _skillA);
            }

            // While the reset option is on, every ApplyPending call, and so every setter call,
            // resets the seeded world using the current seed.
            if (_resetSeedWorld)
                Plugin.ResetSeedWorldExternal(_seed);

            _pendingChanges = false;
            _applied = true;
        }

        /// <summary>
        /// Shows the pattern every setter follows: update the private field, the Plugin copy and
        /// SharedRuntimeSettings, then raise the pending flag and apply immediately.
        /// </summary>
        public static void SetFullRandomMode(bool enabled)
        {
            _fullRandomMode = enabled;
            Plugin.SetFullRandomMode(enabled);
            SharedRuntimeSettings.FullRandomMode = enabled;
            _pendingChanges = true;
            ApplyPending();
        }

        public static bool GetFullRandomMode() => _fullRandomMode;

        // =============================================================
        // 全体設定の配分を SharedRuntimeSettings から実際に保存する。
        // =============================================================
        public static void SaveAllSettingsToConfig()
        {
            // Values are read from SharedRuntimeSettings, not from this class's private fields, so
            // settings changed only through ApplySettingsNow or the setters are saved because
            // those also write SharedRuntimeSettings.
            SilksongItemRandomizer.GlobalConfig.FullRandomMode.Value = SharedRuntimeSettings.FullRandomMode;

            SilksongItemRandomizer.GlobalConfig.AttackUp.Value = SharedRuntimeSettings.AttackUp;
            SilksongItemRandomizer.GlobalConfig.AttackLeft.Value = SharedRuntimeSettings.AttackLeft;
            SilksongItemRandomizer.GlobalConfig.AttackRight.Value = SharedRuntimeSettings.AttackRight;
            SilksongItemRandomizer.GlobalConfig.DashLeft.Value = SharedRuntimeSettings.DashLeft;
            SilksongItemRandomizer.GlobalConfig.DashRight.Value = SharedRuntimeSettings.DashRight;
            SilksongItemRandomizer.GlobalConfig.HarpoonLeft.Value = SharedRuntimeSettings.HarpoonLeft;
            SilksongItemRandomizer.GlobalConfig.HarpoonRight.Value = SharedRuntimeSettings.HarpoonRight;
            SilksongItemRandomizer.GlobalConfig.FloatLeft.Value = SharedRuntimeSettings.FloatLeft;
            SilksongItemRandomizer.GlobalConfig.FloatRight.Value = SharedRuntimeSettings.FloatRight;
            SilksongItemRandomizer.GlobalConfig.WallJumpLeft.Value = SharedRuntimeSettings.WallJumpLeft;
            SilksongItemRandomizer.GlobalConfig.WallJumpRight.Value = SharedRuntimeSettings.WallJumpRight;
            SilksongItemRandomizer.GlobalConfig.Heal.Value = SharedRuntimeSettings.AllowHeal;

            SilksongItemRandomizer.GlobalConfig.TrapEnabled.Value = SharedRuntimeSettings.TrapEnabled;
            SilksongItemRandomizer.GlobalConfig.TrapMovementEnabled.Value = SharedRuntimeSettings.TrapMovementEnabled;
            SilksongItemRandomizer.GlobalConfig.TrapDifficulty.Value = SharedRuntimeSettings.TrapDifficulty;

            SilksongItemRandomizer.GlobalConfig.EnemyRandoAdjustEnabled.Value = SharedRuntimeSettings.EnemyRandomEnabled;
            // The enemy scale values come from EnemyRandoAdjuster's static state rather than
            // SharedRuntimeSettings, so they reflect whatever that adjuster currently holds.
            SilksongItemRandomizer.GlobalConfig.EnemyScaleRandom.Value = SilksongItemRandomizer.EnemyRandoAdjuster.ScaleRandomEnabled;
            SilksongItemRandomizer.GlobalConfig.EnemyScaleMin.Value = SilksongItemRandomizer.EnemyRandoAdjuster.ScaleMin;
            SilksongItemRandomizer.GlobalConfig.EnemyScaleMax.Value = SilksongItemRandomizer.EnemyRandoAdjuster.ScaleMax;

            SilksongItemRandomizer.GlobalConfig.ItemRandomEnabled.Value = SharedRuntimeSettings.ItemRandomEnabled;
            SilksongItemRandomizer.GlobalConfig.CrestRandomEnabled.Value = SharedRuntimeSettings.CrestRandomEnabled;
            SilksongItemRandomizer.GlobalConfig.SilkRandomizerEnabled.Value = SharedRuntimeSettings.SilkRandomEnabled;

            SilksongItemRandomizer.GlobalConfig.CrestCurseEnabled.Value = SharedRuntimeSettings.CrestCurseEnabled;
            SilksongItemRandomizer.GlobalConfig.ForceCompletionDisplay.Value = SharedRuntimeSettings.ForceCompletionDisplay;

            SilksongItemRandomizer.GlobalConfig.UseTypeMode.Value = SharedRuntimeSettings.UseTypeMode;
            SilksongItemRandomizer.GlobalConfig.StartingSkillCount.Value = SharedRuntimeSettings.SkillTotal;
            SilksongItemRandomizer.GlobalConfig.SkillVertical.Value = SharedRuntimeSettings.SkillVertical;
            SilksongItemRandomizer.GlobalConfig.SkillHorizontal.Value = SharedRuntimeSettings.SkillHorizontal;
            SilksongItemRandomizer.GlobalConfig.SkillSpecial.Value = SharedRuntimeSettings.SkillSpecial;
            SilksongItemRandomizer.GlobalConfig.SkillAttack.Value = SharedRuntimeSettings.SkillAttack;

            SilksongItemRandomizer.GlobalConfig.StartingItemCount.Value = SharedRuntimeSettings.ItemCount;

            SilksongItemRandomizer.GlobalConfig.RandomSeed.Value = SharedRuntimeSettings.Seed;
            SilksongItemRandomizer.GlobalConfig.ResetSeedWorld.Value = SharedRuntimeSettings.ResetSeedWorld;

            SilksongItemRandomizer.GlobalConfig.ColdResist.Value = SharedRuntimeSettings.ColdResistOwned;
            SilksongItemRandomizer.GlobalConfig.Swim.Value = SharedRuntimeSettings.SwimOwned;

            // Every entry above is assigned before this single Save call writes them out together.
            SilksongItemRandomizer.GlobalConfig.Save();
        }

        public static void SetCrestCurseEnabled(bool enabled)
        {
            _crestCurseEnabled = enabled;
            Plugin.SetCrestCurseEnabled(enabled);
            SharedRuntimeSettings.CrestCurseEnabled = enabled;
            _pendingChanges = true;
            ApplyPending();
        }

        public static bool GetCrestCurseEnabled() => _crestCurseEnabled;

        public static void SetForceCompletionDisplay(bool enabled)
        {
            _forceCompletionDisplay = enabled;
            Plugin.Instance?.SetForceCompletionDisplay(enabled);
            SharedRuntimeSettings.ForceCompletionDisplay = enabled;
            _pendingChanges = true;
            ApplyPending();
        }

        public static bool GetForceCompletionDisplay() => _forceCompletionDisplay;

        /// <summary>
        /// Writes the three attack directions to both sets of Plugin members, to
        /// SharedRuntimeSettings, and then through ApplyPending to DirectionPatch.
        /// </summary>
        public static void SetAttackPermissions(bool up, bool left, bool right)
        {
            _allowUpward = up;
            _allowLeft = left;
            _allowRight = right;

            // Update underlying plugin configuration directly
            Plugin.allowUpward = up;
            Plugin.allowLeft = left;
            Plugin.allowRight = right;
            
            Plugin.AllowUpwardAttack = up;
            Plugin.AllowLeftAttack = left;
            Plugin.AllowRightAttack = right;

            SharedRuntimeSettings.AttackUp = up;
            SharedRuntimeSettings.AttackLeft = left;
            SharedRuntimeSettings.AttackRight = right;

            _pendingChanges = true;
            ApplyPending();
        }
        public static (bool up, bool left, bool right) GetAttackPermissions()
        {
            return (_allowUpward, _allowLeft, _allowRight);
        }

        /// <summary>
        /// A null argument is ignored with no state changed. Values are copied field by field, so
        /// the stored object keeps its identity and the caller's object is not kept.
        /// </summary>
        public static void SetMovementPermissions(DirectionPermissions perms)
        {
            if (perms == null) return;
            _currentMovement.DashLeft = perms.DashLeft;
            _currentMovement.DashRight = perms.DashRight;
            _currentMovement.HarpoonLeft = perms.HarpoonLeft;
            _currentMovement.HarpoonRight = perms.HarpoonRight;
            _currentMovement.FloatLeft = perms.FloatLeft;
            _currentMovement.FloatRight = perms.FloatRight;
            _currentMovement.WallJumpLeft = perms.WallJumpLeft;
            _currentMovement.WallJumpRight = perms.WallJumpRight;
            _currentMovement.AllowHeal = perms.AllowHeal;

            Plugin.AllowDashLeft = perms.DashLeft;
            Plugin.AllowDashRight = perms.DashRight;
            Plugin.AllowHarpoonLeft = perms.HarpoonLeft;
            Plugin.AllowHarpoonRight = perms.HarpoonRight;
            Plugin.AllowFloatLeft = perms.FloatLeft;
            Plugin.AllowFloatRight = perms.FloatRight;
            Plugin.AllowWallJumpLeft = perms.WallJumpLeft;
            Plugin.AllowWallJumpRight = perms.WallJumpRight;
            Plugin.AllowHeal = perms.AllowHeal;

            SharedRuntimeSettings.DashLeft = perms.DashLeft;
            SharedRuntimeSettings.DashRight = perms.DashRight;
            SharedRuntimeSettings.HarpoonLeft = perms.HarpoonLeft;
            SharedRuntimeSettings.HarpoonRight = perms.HarpoonRight;
            SharedRuntimeSettings.FloatLeft = perms.FloatLeft;
            SharedRuntimeSettings.FloatRight = perms.FloatRight;
            SharedRuntimeSettings.WallJumpLeft = perms.WallJumpLeft;
            SharedRuntimeSettings.WallJumpRight = perms.WallJumpRight;
            SharedRuntimeSettings.AllowHeal = perms.AllowHeal;

            _pendingChanges = true;
            ApplyPending();
        }
        public static DirectionPermissions GetMovementPermissions()
        {
            // Returns the stored instance itself; changes made to it bypass the setter, so use
            // SetMovementPermissions to have them written everywhere and applied.
            return _currentMovement;
        }

        public static void SetSkillRandomMode(bool useTypeMode)
        {
            _useTypeMode = useTypeMode;
            Plugin.skillMode = useTypeMode;
            SharedRuntimeSettings.UseTypeMode = useTypeMode;
            _pendingChanges = true;
            ApplyPending();
        }

        public static bool GetSkillRandomMode()
        {
            return _useTypeMode;
        }

        /// <summary>
        /// Counts are stored as given, with no range or sum check in this class, and reach
        /// PlayerData under the SkillTotalCount and related keys when ApplyPending runs.
        /// </summary>
        public static void SetSkillCounts(int total, int v, int h, int s, int a)
        {
            _skillTotal = total;
            _skillV = v;
            _skillH = h;
            _skillS = s;
            _skillA = a;

            Plugin.skillTotal = total;
            Plugin.skillV = v;
            Plugin.skillH = h;
            Plugin.skillS = s;
            Plugin.skillA = a;

            SharedRuntimeSettings.SkillTotal = total;
            SharedRuntimeSettings.SkillVertical = v;
            SharedRuntimeSettings.SkillHorizontal = h;
            SharedRuntimeSettings.SkillSpecial = s;
            SharedRuntimeSettings.SkillAttack = a;

            _pendingChanges = true;
            ApplyPending();
        }
        public static (int total, int v, int h, int s, int a) GetSkillCounts()
        {
            return (_skillTotal, _skillV, _skillH, _skillS, _skillA);
        }

        public static void SetStartingItemCount(int count)
        {
            _itemCount = count;
            Plugin.itemCount = count;
            SharedRuntimeSettings.ItemCount = count;
            _pendingChanges = true;
            ApplyPending();
        }
        public static int GetStartingItemCount()
        {
            return _itemCount;
        }

        /// <summary>
        /// Besides the text copy, the seed is written to Plugin.RandomSeed.Value and
        /// SharedRuntimeSettings; if the reset option is on, ApplyPending then resets the world
        /// with this new seed.
        /// </summary>
        public static void SetSeed(int seed)
        {
            _seed = seed;
            Plugin.seedInput = seed.ToString();
            Plugin.RandomSeed.Value = seed;
            SharedRuntimeSettings.Seed = seed;
            _pendingChanges = true;
            ApplyPending();
        }
        public static int GetSeed()
        {
            return _seed;
        }

        /// <summary>
        /// Turning this on makes the ApplyPending call below reset the seeded world at once, and
        /// each later setter call does so again.
        /// </summary>
        public static void SetResetSeedWorld(bool reset)
        {
            _resetSeedWorld = reset;
            Plugin.resetPickups = reset;
            SharedRuntimeSettings.ResetSeedWorld = reset;
            _pendingChanges = true;
            ApplyPending();
        }
        public static bool GetResetSeedWorld()
        {
            return _resetSeedWorld;
        }

        /// <summary>
        /// Lets callers check whether values are still waiting for ApplyPending, for example before
        /// the game is ready.
        /// </summary>
        public static bool HasPendingChanges()
        {
            return _pendingChanges;
        }

        // =============================================================
        // Additional helper methods for SAP compatibility
        // =============================================================

        public static void ApplySettingsNow(StartingSettings settings)
        {
            // Replaces all settings at once from a StartingSettings object; a null argument
            // changes nothing.
            if (settings == null) return;

            _allowUpward = settings.AllowUpward;
            _allowLeft = settings.AllowLeft;
            _allowRight = settings.AllowRight;
            _useTypeMode = settings.UseTypeMode;
            _skillTotal = settings.SkillTotal;
            _skillV = settings.SkillVertical;
            _skillH = settings.SkillHorizontal;
            _skillS = settings.SkillSpecial;
            _skillA = settings.SkillAttack;
            _itemCount = settings.StartingItemCount;
            _seed = settings.Seed;
            _resetSeedWorld = settings.ResetSeedWorld;
            _fullRandomMode = settings.FullRandomMode;
            _crestCurseEnabled = settings.CrestCurseEnabled;
            _forceCompletionDisplay = settings.ForceCompletionDisplay;

            // A null movement set keeps the current one; otherwise the given object itself is
            // stored, so later edits the caller makes to it show through here.
            if (settings.MovementPermissions != null)
                _currentMovement = settings.MovementPermissions;

            // Plugin is synced from the new fields first, and SharedRuntimeSettings is then
            // written field by field below, so all three copies hold the same values before
            // ApplyPending runs.
            SyncToPlugin();

            // Sync to SharedRuntimeSettings
            SharedRuntimeSettings.AttackUp = _allowUpward;
            SharedRuntimeSettings.AttackLeft = _allowLeft;
            SharedRuntimeSettings.AttackRight = _allowRight;
            SharedRuntimeSettings.UseTypeMode = _useTypeMode;
            SharedRuntimeSettings.SkillTotal = _skillTotal;
            SharedRuntimeSettings.SkillVertical = _skillV;
            SharedRuntimeSettings.SkillHorizontal = _skillH;
            SharedRuntimeSettings.SkillSpecial = _skillS;
            SharedRuntimeSettings.SkillAttack = _skillA;
            SharedRuntimeSettings.ItemCount = _itemCount;
            SharedRuntimeSettings.Seed = _seed;
            SharedRuntimeSettings.ResetSeedWorld = _resetSeedWorld;
            SharedRuntimeSettings.FullRandomMode = _fullRandomMode;
            SharedRuntimeSettings.CrestCurseEnabled = _crestCurseEnabled;
            SharedRuntimeSettings.ForceCompletionDisplay = _forceCompletionDisplay;

            SharedRuntimeSettings.DashLeft = _currentMovement.DashLeft;
            SharedRuntimeSettings.DashRight = _currentMovement.DashRight;
            SharedRuntimeSettings.HarpoonLeft = _currentMovement.HarpoonLeft;
            SharedRuntimeSettings.HarpoonRight = _currentMovement.HarpoonRight;
            SharedRuntimeSettings.FloatLeft = _currentMovement.FloatLeft;
            SharedRuntimeSettings.FloatRight = _currentMovement.FloatRight;
            SharedRuntimeSettings.WallJumpLeft = _currentMovement.WallJumpLeft;
            SharedRuntimeSettings.WallJumpRight = _currentMovement.WallJumpRight;
            SharedRuntimeSettings.AllowHeal = _currentMovement.AllowHeal;

            ApplyPending();

            // After the shared state is updated, the plugin instance, when one exists, applies the
            // starting settings itself.
            if (Plugin.Instance != null)
                Plugin.Instance.ApplyStartingSettings();
        }

        /// <summary>
        /// Only re-copies the fields into Plugin; it neither applies nor clears pending changes.
        /// </summary>
        public static void RefreshUI()
        {
            SyncToPlugin();
        }

        // =============================================================
        // ItemRandomizer API changes (SAP simplification)
        // =============================================================
        public static void SetItemRandomEnabled(bool enabled)
        {
            // Passes the flag straight to the item randomizer's API; nothing is stored in this
            // class.
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetEnabled(enabled);
        }

        public static void SetSceneRandomEnabled(bool enabled)
        {
            // Same call as SetRoomRandomizationEnabled, but without its exception guard.
            HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetEnabled(enabled);
        }

        public static void SetTrapRandomEnabled(bool enabled)
        {
            SilksongItemRandomizer.SilksongItemRandomizerAPI.SetTrapEnabled(enabled);
        }

        public static void SetEnemyRandomEnabled(bool enabled)
        {
            // Looks the adjuster up by its assembly-qualified name at run time; if the type or its
            // public static Enabled property is not found, the null-conditional calls make this do
            // nothing.
            var type = Type.GetType("SilksongItemRandomizer.EnemyRandoAdjuster, SilksongItemRandomizer");
            var prop = type?.GetProperty("Enabled", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            prop?.SetValue(null, enabled);
        }

        public static void GiveSkill(string skillField, bool nativePopup = true)
        {
            SkillRandomizer.GiveSkill(skillField, nativePopup);
        }

        public static void GiveSilkHeart(Sprite icon = null)
        {
            SkillRandomizer.GiveSilkHeart(icon);
        }

        public static void GiveRandomSkill()
        {
            SkillRandomizer.GiveRandomSkill();
        }

        public static void GiveRandomSkillFromCategory(string[] categoryFields)
        {
            // The array is copied into a new list before the call; a null array throws from the
            // List constructor.
            SkillRandomizer.GiveRandomSkillFromCategory(new List<string>(categoryFields));
        }

        public static void SetAbilityGates(bool healGate, bool jumpGate, bool coldGate, bool swimGate)
        {
            // Gate flags go only to SharedRuntimeSettings and are logged; they do not pass through
            // the pending mechanism.
            SharedRuntimeSettings.HealGateEnabled = healGate;
            SharedRuntimeSettings.JumpGateEnabled = jumpGate;
            SharedRuntimeSettings.ColdResistGateEnabled = coldGate;
            SharedRuntimeSettings.SwimGateEnabled = swimGate;
            Plugin.Log.LogInfo($"[SAP-API] 能力门控 heal={healGate} jump={jumpGate} cold={coldGate} swim={swimGate}");
        }

        public static void SetColdResist(bool owned)
        {
            // Like the two setters after it, this writes SharedRuntimeSettings only;
            // SaveAllSettingsToConfig later saves cold resist and swim ownership but not double
            // jump.
            SharedRuntimeSettings.ColdResistOwned = owned;
        }

        public static void SetDoubleJumpOwned(bool owned)
        {
            SharedRuntimeSettings.DoubleJumpOwned = owned;
        }

        public static void SetSwimOwned(bool owned)
        {
            SharedRuntimeSettings.SwimOwned = owned;
        }


        // =============================================================
        // SceneRandomizer (HKSilksong_Randomizer) API
        // =============================================================

        public static int GetCurrentRoomSeed()
        {
            // Any exception from the scene randomizer yields 0 here, so callers cannot tell a
            // failed call from a seed of 0.
            try { return HKSilksong_Randomizer.HKSilksong_RandomizerAPI.GetCurrentRoomSeed(); }
            catch { return 0; }
        }

        public static string GetCurrentRoomScene()
        {
            // Failure returns an empty string rather than null.
            try { return HKSilksong_Randomizer.HKSilksong_RandomizerAPI.GetCurrentSceneName(); }
            catch { return ""; }
        }

        public static void SetRoomRandomizationEnabled(bool enabled)
        {
            // Exceptions are swallowed, so a failed toggle leaves the caller unaware.
            try { HKSilksong_Randomizer.HKSilksong_RandomizerAPI.SetEnabled(enabled); }
            catch { }
        }

        public static bool IsRoomRandomizationEnabled()
        {
            // Failure reports room randomization as off.
            try { return HKSilksong_Randomizer.HKSilksong_RandomizerAPI.IsSceneRandomEnabled(); }
            catch { return false; }
        }

        public static void TeleportToRoom(string sceneName, string entryGate = null)
        {
            // A null entry gate is passed through as is; any exception is swallowed.
            try { HKSilksong_Randomizer.HKSilksong_RandomizerAPI.TeleportToScene(sceneName, entryGate); }
            catch { }
        }

        // =============================================================
        // SilksongItemRandomizer API getters (for SAP UI)
        // =============================================================

        public static string GetDisplayName(string skillField)
        {
            // If the lookup throws, the raw field name is returned as the display name, so callers
            // always get some text to show.
            try { return SkillRandomizer.GetDisplayName(skillField); }
            catch { return skillField; }
        }

        public static Sprite GetIcon(string skillField)
        {
            // Failure returns null, so callers must handle a missing icon.
            try { return SkillRandomizer.GetIcon(skillField); }
            catch { return null; }
        }

        // =============================================================
        // UI visibility control (used by SAP to embed UI)
        // =============================================================
        public static void ShowSettingsUI(bool show)
        {
            // Dereferences Plugin.Instance without a check, so it needs the plugin instance to
            // exist before being called; the same holds for IsSettingsUIVisible.
            StartingAbilityPicker.Plugin.Instance.ShowUI = show;
        }

        public static bool IsSettingsUIVisible()
        {
            return StartingAbilityPicker.Plugin.Instance.ShowUI;
        }
    }
}
