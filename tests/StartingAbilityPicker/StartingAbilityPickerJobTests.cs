/*
 * Runs each StartingAbilityPicker job in a new host process through Scenario.Run, which takes the
 * body, an optional step run before it (here writing a saved config) and an extra assembly to
 * load. StartGame drives the title menus into play and waits for the plug-in's ready line. Keys
 * presses keys for one frame and returns what that frame logged, and Did looks for the hero's move
 * line in that output. The tests cover config binding, patching, direction and ability locks, the
 * completion display, settings forwarding, opening grants and the settings window.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using HKSilksong_Randomizer;
using Host;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using SilksongItemRandomizer;
using StartingAbilityPicker;
using UnityEngine;
using Xunit;
using Plugin = StartingAbilityPicker.Plugin;

namespace Tests.StartingAbilityPicker
{
    /// <summary>StartingAbilityPicker's jobs, each through a new host process.</summary>
    public class StartingAbilityPickerJobTests
    {
        /// <summary>
        /// Every skill flag across the four categories, used to count the total granted when the
        /// opening is set as one number.
        /// </summary>
        private static readonly List<string> AllSkills = SkillRandomizer.VerticalSkills.Concat(SkillRandomizer.HorizontalSkills)
            .Concat(SkillRandomizer.SpecialSkills).Concat(SkillRandomizer.AttackSkills).ToList();

        /// <summary>
        /// The plug-in's config file is the GUID plus ".cfg" in BepInEx's config folder.
        /// </summary>
        private static string ConfigFile(string guid) => Path.Combine(Paths.ConfigPath, guid + ".cfg");

        /// <summary>The plug-in's saved config, as a former session left it.</summary>
        private static void WriteConfig(string text)
        {
            // The folder may not exist yet in a new host, and the write would fail without it.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile(Plugin.GUID), text);
        }

        /// <summary>A new game from the title (Classic), past the opening, until the plug-in has seen it playing.</summary>
        private static void StartGame(HostSession host)
        {
            // Buttons are clicked by object name. After the cutscene skip, four frames give the
            // plug-in time to log that the game is ready, which the assertion requires.
            host.Run("click StartGameButton", "click SaveSlot1", "click NormalButton");
            GameManager.instance.SkipCutscene();
            host.Frames(4);
            Assert.Contains(host.Log, l => l.EndsWith("[SAP] 游戏已就绪"));
        }

        /// <summary>Presses the keys together for one frame; returns the lines that frame printed.</summary>
        private static List<string> Keys(HostSession host, params KeyCode[] keys)
        {
            // Only lines logged after this count, so earlier output cannot satisfy a check.
            int before = host.Log.Count;
            foreach (var k in keys) Input.Press(k);
            host.Frames(1);
            return host.Log.Skip(before).ToList();
        }

        /// <summary>
        /// Moves are logged as "[Hero] " plus the move name, and the line must end with it.
        /// </summary>
        private static bool Did(List<string> lines, string move) => lines.Any(l => l.EndsWith("[Hero] " + move));

        /// <summary>
        /// Sums the counts PlayerData holds under the name of every loaded collectable or tool,
        /// giving the total number of items granted.
        /// </summary>
        private static int ItemsGot(PlayerData pd)
            => Resources.FindObjectsOfTypeAll<SavedItem>().Where(i => i is CollectableItem || i is ToolBase).Sum(i => pd.GetInt(i.name));

        [Fact]
        public void StartBindsTheConfigPatchesTheGameAndTakesTheSavedSeed() => Scenario.Run(Start, SavedSeed, "MenuChanger.dll");

        private static void SavedSeed() => WriteConfig("[General]\nRandomSeed = 77\n");

        private static void Start(HostSession host)
        {
            // The saved seed comes back both as a number and as the text in the seed field.
            Assert.Equal(77, StartingAbilityPickerAPI.GetSeed());
            Assert.Equal("77", Plugin.seedInput);
            string cfg = File.ReadAllText(ConfigFile(Plugin.GUID));
            // The settings missing from the saved config are written back with their defaults.
            Assert.Contains("FullRandomMode = False", cfg);
            Assert.Contains("PanelBackgroundEnabled = True", cfg);
            // The plug-in's patches are counted by owner GUID, so other plug-ins' patches do not
            // change the count.
            Assert.Equal(18, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.GUID)));
        }

        [Fact]
        public void ALockedAttackDirectionDoesNotAttackAndAnAllowedOneDoes() => Scenario.Run(AttackLock, null, "MenuChanger.dll");

        private static void AttackLock(HostSession host)
        {
            StartGame(host);
            // The flags are left, up and right in that order, as the three checks after each call
            // show.
            StartingAbilityPickerAPI.SetAttackPermissions(false, false, true);
            Assert.False(Did(Keys(host, KeyCode.LeftArrow, KeyCode.X), "attack left"));
            Assert.False(Did(Keys(host, KeyCode.UpArrow, KeyCode.X), "attack up"));
            Assert.True(Did(Keys(host, KeyCode.RightArrow, KeyCode.X), "attack right"));

            StartingAbilityPickerAPI.SetAttackPermissions(true, true, false);
            Assert.True(Did(Keys(host, KeyCode.LeftArrow, KeyCode.X), "attack left"));
            Assert.True(Did(Keys(host, KeyCode.UpArrow, KeyCode.X), "attack up"));
            Assert.False(Did(Keys(host, KeyCode.RightArrow, KeyCode.X), "attack right"));
        }

        [Fact]
        public void InFullRandomModeALockedSideDoesNotMove() => Scenario.Run(MovementLocks, null, "MenuChanger.dll");

        private static void MovementLocks(HostSession host)
        {
            StartGame(host);
            // Harpoon dash is given so its lock can be tried. Only left-side permissions are
            // granted, and full random mode is on, under which side locks take effect.
            StartingAbilityPickerAPI.GiveSkill("hasHarpoonDash");
            StartingAbilityPickerAPI.SetFullRandomMode(true);
            StartingAbilityPickerAPI.SetMovementPermissions(new DirectionPermissions { DashLeft = true, HarpoonLeft = true, FloatLeft = true, WallJumpLeft = true });
            foreach (var (key, move) in new[] { (KeyCode.C, "dash"), (KeyCode.V, "harpoon dash"), (KeyCode.W, "wall jump"), (KeyCode.F, "float") })
            {
                Assert.False(Did(Keys(host, KeyCode.RightArrow, key), move + " right"));
                Assert.True(Did(Keys(host, KeyCode.LeftArrow, key), move + " left"));
            }

            // Floating now: held right does not speed the umbrella that way, held left does.
            var body = HeroController.instance.GetComponent<Rigidbody2D>();
            // After the float checks the umbrella is out. Holding right leaves the horizontal
            // speed at 0, and holding left gives -3.
            for (int i = 0; i < 3; i++) Keys(host, KeyCode.RightArrow);
            Assert.Equal(0f, body.linearVelocity.x);
            for (int i = 0; i < 3; i++) Keys(host, KeyCode.LeftArrow);
            Assert.Equal(-3f, body.linearVelocity.x);
        }

        [Fact]
        public void HealingIsRefusedWhileGatedAndNotOwned() => Scenario.Run(HealGate, null, "MenuChanger.dll");

        private static void HealGate(HostSession host)
        {
            StartGame(host);
            var pd = PlayerData.instance;
            var hero = HeroController.instance;
            // The first flag gates healing, and AllowHeal false means healing is not owned.
            StartingAbilityPickerAPI.SetAbilityGates(true, false, false, false);
            StartingAbilityPickerAPI.SetMovementPermissions(new DirectionPermissions { AllowHeal = false });
            pd.health = 1;
            Assert.False(Did(Keys(host, KeyCode.B), "bind"));
            // Direct healing is refused too, but RefillHealthToMax still fills health, so only
            // some heal paths are gated.
            hero.AddHealth(1);
            Assert.Equal(1, pd.health);
            hero.RefillHealthToMax();
            Assert.Equal(pd.maxHealth, pd.health);

            pd.health = 1;
            StartingAbilityPickerAPI.SetMovementPermissions(new DirectionPermissions { AllowHeal = true });
            // Once healing is allowed, the bind takes health from 1 to 4.
            Assert.True(Did(Keys(host, KeyCode.B), "bind"));
            Assert.Equal(4, pd.health);
        }

        [Fact]
        public void DoubleJumpColdAndSwimAreRefusedWhileGatedAndNotOwned() => Scenario.Run(OtherGates, null, "MenuChanger.dll");

        private static void OtherGates(HostSession host)
        {
            StartGame(host);
            var pd = PlayerData.instance;
            var hero = HeroController.instance;
            var water = hero.GetComponent<HeroWaterController>();
            StartingAbilityPickerAPI.GiveSkill("hasDoubleJump");
            // Double jump, cold and swim are gated, and the skill flag is given but not owned
            // through the API.
            StartingAbilityPickerAPI.SetAbilityGates(false, true, true, true);
            Assert.False(Did(Keys(host, KeyCode.Z), "double jump"));
            hero.TickFrostEffect();
            Assert.Equal(4, pd.health);
            // The refused double jump leaves the skill flag set, so the gate blocks the move
            // without taking the skill away.
            Assert.True(pd.hasDoubleJump);
            Keys(host, KeyCode.S);
            Assert.False(water.swimming);
            Assert.Equal(3, pd.health);

            // With the three marked owned, the jump and the swim work, and health stays at 3
            // through the frost tick and the swim.
            StartingAbilityPickerAPI.SetDoubleJumpOwned(true);
            StartingAbilityPickerAPI.SetColdResist(true);
            StartingAbilityPickerAPI.SetSwimOwned(true);
            Assert.True(Did(Keys(host, KeyCode.Z), "double jump"));
            hero.TickFrostEffect();
            Keys(host, KeyCode.S);
            Assert.True(water.swimming);
            Assert.Equal(3, pd.health);
        }

        [Fact]
        public void WithTheDisplayOffTheCompletionIsBlankAndNotCounted() => Scenario.Run(CompletionHidden, null, "MenuChanger.dll");

        private static void CompletionHidden(HostSession host)
        {
            StartGame(host);
            var pd = PlayerData.instance;
            // A PlayMaker float-to-string action writing into a string named like the completion
            // text, to see whether the plug-in blanks it.
            var text = new FsmString { Name = "Completion Percentage Str" };
            var convert = new ConvertFloatToString { floatVariable = new FsmFloat { Value = 7f }, stringVariable = text };
            StartingAbilityPickerAPI.GiveSkill("hasDash");
            pd.CountGameCompletion();
            convert.OnEnter();
            // With the display on, completion counts the given skill as 1%, and the action's
            // output passes through unchanged as "7".
            Assert.Equal("1%", new SaveStats(pd).GetCompletionPercentage());
            Assert.True(new SaveStats(pd).UnlockedCompletionRate);
            Assert.Equal("7", text.Value);

            StartingAbilityPickerAPI.SetForceCompletionDisplay(false);
            StartingAbilityPickerAPI.GiveSkill("hasWalljump");
            pd.CountGameCompletion();
            convert.OnEnter();
            // With the display off, the new skill is not counted (completion stays 1). The
            // percentage text and the action's output are blank, and the rate reads as locked.
            Assert.Equal(1f, pd.completionPercentage);
            Assert.Equal("", new SaveStats(pd).GetCompletionPercentage());
            Assert.False(new SaveStats(pd).UnlockedCompletionRate);
            Assert.Equal("", text.Value);
        }

        [Fact]
        public void TheSettingsHubSavesItsConfigAndForwardsToTheRandomizers() => Scenario.Run(SettingsHub, null, "MenuChanger.dll");

        private static void SettingsHub(HostSession host)
        {
            StartingAbilityPickerAPI.SetSeed(4242);
            StartingAbilityPickerAPI.SetFullRandomMode(true);
            SharedRuntimeSettings.TrapDifficulty = 2;
            // Saved before the randomizer toggles are set, yet the item randomizer's file below
            // also holds those toggles, so each toggle setter writes its config itself.
            StartingAbilityPickerAPI.SaveAllSettingsToConfig();
            StartingAbilityPickerAPI.SetItemRandomEnabled(false);
            StartingAbilityPickerAPI.SetTrapRandomEnabled(true);
            StartingAbilityPickerAPI.SetSceneRandomEnabled(true);
            StartingAbilityPickerAPI.SetEnemyRandomEnabled(true);

            string own = File.ReadAllText(ConfigFile(Plugin.GUID));
            Assert.Contains("RandomSeed = 4242", own);
            Assert.Contains("FullRandomMode = True", own);
            string items = File.ReadAllText(ConfigFile(SilksongItemRandomizer.Plugin.GUID));
            foreach (var line in new[] { "RandomSeed = 4242", "FullRandomMode = True", "TrapDifficulty = 2", "ItemRandomEnabled = False", "TrapEnabled = True" })
                Assert.Contains(line, items);
            Assert.True(HKSilksong_RandomizerAPI.IsSceneRandomEnabled());
            Assert.True(EnemyRandoAdjuster.Enabled);
            // No game is running, so the current room scene is the title scene.
            Assert.Equal(GameScenes.Title, StartingAbilityPickerAPI.GetCurrentRoomScene());
        }

        [Fact]
        public void ANewGameBeginsWithThePendingAbilitiesPerCategoryAndItems() => Scenario.Run(OpeningByCategory, null, "MenuChanger.dll");

        private static void OpeningByCategory(HostSession host)
        {
            // Arguments: per-category mode, total count, then vertical, horizontal, special and
            // attack counts, then the item count.
            Plugin.Instance.SetPendingOpeningSettings(true, 0, 2, 1, 0, 3, 3);
            StartGame(host);
            var pd = PlayerData.instance;
            Assert.Equal(2, SkillRandomizer.VerticalSkills.Count(pd.GetBool));
            Assert.Equal(1, SkillRandomizer.HorizontalSkills.Count(pd.GetBool));
            Assert.Equal(0, SkillRandomizer.SpecialSkills.Count(pd.GetBool));
            Assert.Equal(3, SkillRandomizer.AttackSkills.Count(pd.GetBool));
            Assert.Equal(3, ItemsGot(pd));
        }

        [Fact]
        public void ANewGameBeginsWithThePendingAbilitiesInTotalAndTheResetClearsTheWorld() => Scenario.Run(OpeningInTotal, null, "MenuChanger.dll");

        private static void OpeningInTotal(HostSession host)
        {
            // Total mode grants four skills from any category, plus one item.
            Plugin.Instance.SetPendingOpeningSettings(false, 4, 0, 0, 0, 0, 1);
            StartGame(host);
            var pd = PlayerData.instance;
            Assert.Equal(4, AllSkills.Count(pd.GetBool));
            Assert.Equal(1, ItemsGot(pd));

            SceneData.instance.pickedUp.Add("Tut_01/Chest");
            // Turning on the seed-world reset clears the scene's picked-up list at once.
            StartingAbilityPickerAPI.SetResetSeedWorld(true);
            Assert.Empty(SceneData.instance.pickedUp);
        }

        [Fact]
        public void TheSettingsWindowOpensOnItsKeyRollsAndApplies() => Scenario.Run(SettingsWindow, ShortcutOn, "MenuChanger.dll");

        private static void ShortcutOn() => WriteConfig("[UI]\nDisableBuiltinShortcut = false\n");

        private static void SettingsWindow(HostSession host)
        {
            // The saved config turned the built-in shortcut on, so F1 opens the window on the next
            // frame.
            host.Run("key F1", "frames 1");
            Assert.True(StartingAbilityPickerAPI.IsSettingsUIVisible());
            Assert.Contains("起始能力设置", GUI.LastPassLabels);
            host.Run("click 疯狂随机");
            // This button switches to skill mode and rolls at least one vertical and one
            // horizontal skill.
            Assert.True(Plugin.skillMode);
            Assert.True(Plugin.skillV >= 1 && Plugin.skillH >= 1);
            host.Run("set 种子 123", "set 起始物品 2", "click 应用");
            Assert.Equal(123, StartingAbilityPickerAPI.GetSeed());
            Assert.True(StartingAbilityPickerAPI.GetSkillRandomMode());

            // Applied before a game runs, the roll is granted when the next game begins.
            StartGame(host);
            // Applied at the title, the two starting items are granted once the next game begins.
            // F1 then closes the window.
            Assert.Equal(2, ItemsGot(PlayerData.instance));
            host.Run("key F1");
            Assert.False(StartingAbilityPickerAPI.IsSettingsUIVisible());
        }

        [Fact]
        public void WithTheShortcutDisabledOnlyTheApiOpensTheWindow() => Scenario.Run(ShortcutDisabled, NoShortcut, "MenuChanger.dll");

        private static void NoShortcut() => WriteConfig("[UI]\nDisableBuiltinShortcut = true\n");

        private static void ShortcutDisabled(HostSession host)
        {
            host.Run("key F1");
            // With the shortcut disabled F1 does nothing, but ShowSettingsUI still opens the
            // window, which draws on the next frame.
            Assert.False(StartingAbilityPickerAPI.IsSettingsUIVisible());
            StartingAbilityPickerAPI.ShowSettingsUI(true);
            host.Frames(1);
            Assert.Contains("起始能力设置", GUI.LastPassLabels);
        }
    }
}
