/*
 * Runs MenuChanger's menu flow end to end, each job in a new host: from the title through a save
 * slot to the panel's mode choice. From there it goes into classic, steel or random games, through
 * every settings control, the repeat-limit inputs and page navigation. Controls are found by
 * GameObject name among the Native components' AllInstances. Each check covers both the shared
 * settings and the randomizer mods' own APIs or config, plus lines in the host log. Several
 * scenarios first seed that static state with other values so the menu can be seen overwriting it.
 */
using System;
using System.Linq;
using System.Reflection;
using GlobalEnums;
using HKSilksong_Randomizer;
using Host;
using MenuChanger;
using NativeUIMaker;
using SilksongItemRandomizer;
using StartingAbilityPicker;
using UnityEngine.SceneManagement;
using Xunit;
using SRS = StartingAbilityPicker.SharedRuntimeSettings;
using SAP = StartingAbilityPicker.StartingAbilityPickerAPI;
using SIR = SilksongItemRandomizer.SilksongItemRandomizerAPI;
using HK = HKSilksong_Randomizer.HKSilksong_RandomizerAPI;

namespace Tests.MenuChanger
{
    /// <summary>MenuChanger's jobs, each through a new host process.</summary>
    public class MenuChangerJobTests
    {
        /// <summary>
        /// The helpers below read state only; every change goes through host commands or the panel
        /// itself.
        /// </summary>
        private static NativeConfigPanel Panel => NativeConfigPanel.Instance;
        private static string CurrentPage => UIManagerEx.GetCurrentPage()?.gameObject.name;
        /// <summary>
        /// Single throws unless exactly one control has the name, so a missing or duplicated name
        /// fails the test at once.
        /// </summary>
        private static NativeButton Button(string name) => NativeButton.AllInstances.Single(b => b.gameObject.name == name);
        private static NativeSlider Slider(string name) => NativeSlider.AllInstances.Single(s => s.gameObject.name == name);
        private static NativeInput Input(string name) => NativeInput.AllInstances.Single(i => i.gameObject.name == name);
        /// <summary>
        /// In these tests a toggle button's index tracks its setting, 1 for on and 0 for off; for
        /// example, EnemyBtn reads 1 once enemy random is enabled.
        /// </summary>
        private static int Shown(string name) => Button(name).currentToggleIndex;

        /// <summary>From the title to the panel's mode choice, through the save slot, until the panel has faded in.</summary>
        private static void ToModeSelect(HostSession host, int slot) => host.Run("click StartGameButton", $"click SaveSlot{slot}", "frames 20");

        [Fact]
        public void APickedSaveSlotShowsModeSelectInPlaceOfThePlayModeMenu() => Scenario.Run(ModeSelect);

        private static void ModeSelect(HostSession host)
        {
            // All nine pages exist in this order before anything is picked, yet none shows and the
            // panel is hidden.
            Assert.Equal(new[] { "ModeSelect", "Main", "Detail0", "Detail1", "ItemPoolPage", "RepeatLimitPage", "DifficultyPage", "SeedCalcPage", "Blank" },
                         NativePage.AllInstances.Select(p => p.gameObject.name));
            Assert.Null(CurrentPage);
            Assert.False(Panel.IsShowing);

            ToModeSelect(host, 3);
            // Slot 3 becomes the pending profile while the panel shows, and the game's play-mode
            // and save-profile screens are hidden.
            Assert.Equal(("ModeSelect", 3, true), (CurrentPage, ProfileManager.PendingProfile, Panel.IsShowing));
            Assert.False(UIManager.instance.playModeMenuScreen.gameObject.activeSelf);
            Assert.False(UIManager.instance.saveProfileScreen.gameObject.activeSelf);
        }

        [Fact]
        public void ClassicAndSteelStartFromTheInitialSaveWithEveryRandomizerOff()
        {
            // Two scenarios, each in a new host, differing only in the button clicked and the
            // permadeath mode expected.
            Scenario.Run(Classic);
            Scenario.Run(Steel);
        }

        private static void Classic(HostSession host) => StartFromSave(host, "ClassicModeBtn", PermadeathModes.Off);
        private static void Steel(HostSession host) => StartFromSave(host, "SteelModeBtn", PermadeathModes.On);

        private static void StartFromSave(HostSession host, string mode, PermadeathModes permadeath)
        {
            // Randomizers a former random game left on; opening settings of one item, skills by type.
            SRS.ItemRandomEnabled = SRS.SceneRandomEnabled = SRS.TrapEnabled = true;
            SIR.SetEnabled(true);
            SIR.SetTrapEnabled(true);
            HK.SetEnabled(true);
            EnemyRandoAdjuster.Enabled = true;
            SAP.SetFullRandomMode(true);
            SAP.SetSkillRandomMode(true);
            SAP.SetStartingItemCount(1);

            // Picking a mode here must load Tut_01 on slot 2 with the matching permadeath mode and
            // skip the opening cutscene.
            ToModeSelect(host, 2);
            host.Run("click " + mode, "frames 30");
            var pd = PlayerData.instance;
            Assert.Equal(("Tut_01", 2, permadeath), (SceneManager.GetActiveScene().name, GameManager.instance.profileID, pd.permadeathMode));
            Assert.DoesNotContain(host.Log, l => l.EndsWith("[Game] opening cutscene plays"));
            // Every randomizer seeded on above must now be off, both in the shared settings and in
            // each mod's own switch or config.
            Assert.False(SRS.ItemRandomEnabled || SRS.SceneRandomEnabled || SRS.TrapEnabled || SAP.GetFullRandomMode());
            Assert.False(GlobalConfig.ItemRandomEnabled.Value || GlobalConfig.TrapEnabled.Value || HK.IsSceneRandomEnabled() || EnemyRandoAdjuster.Enabled);

            // The opening settings reached the picker and were granted; every setting was applied to the new game.
            Assert.Contains(host.Log, l => l.EndsWith("[SAP] 开局设置待发放：按类别 技能 0/0/0/0/0 物品 1"));
            // The single opening item reached the picker and was granted. The skill random mode
            // seeded through the picker API must also be stored in the new game's PlayerData.
            Assert.Contains(host.Log, l => l.EndsWith("[SAP] 起始技能与物品已发放"));
            Assert.True(pd.GetBool("SkillRandomMode"));
            // After the start the panel sits on its Blank page and is hidden.
            Assert.Equal(("Blank", false), (CurrentPage, Panel.IsShowing));
            MenuChangerSeedTests.AssertTheSkipRanThrough(host);
        }

        [Fact]
        public void WithoutTheInitialSaveTheGamesOwnNewGameStarts() => Scenario.Run(NoInitialSave, null, "user1.dat");

        private static void NoInitialSave(HostSession host)
        {
            // Without the initial save, Steel hands over to the game's own new game in slot 2
            // within two frames. Only Blank is left showing, and permadeath is on.
            ToModeSelect(host, 2);
            host.Run("click SteelModeBtn", "frames 2");
            Assert.Contains(host.Log, l => l.EndsWith("[Game] new game in slot 2, permadeath=On"));
            Assert.Equal(new[] { "Blank" }, NativePage.AllInstances.Where(p => p.isShowing).Select(p => p.gameObject.name));
            Assert.Equal(PermadeathModes.On, PlayerData.instance.permadeathMode);
        }

        [Fact]
        public void RandomModeResetsTheDefaultsAndEveryControlWritesItsSettingAndShowsItBack() => Scenario.Run(RandomMode);

        private static void RandomMode(HostSession host)
        {
            // These non-default values are set before the mode is picked, so the reset can be
            // seen. Random mode must turn traps off, set the skill total to 0 and the minimum
            // enemy scale to 1, turn both labels on and leave the Enemy and Silk buttons at index
            // 0.
            SRS.TrapEnabled = true;
            SRS.SkillTotal = 4;
            EnemyRandoAdjuster.ScaleMin = 3f;
            ToModeSelect(host, 1);
            // RandomModeBtn opens the Main settings page; the four frames let the defaults be
            // applied first.
            host.Run("click RandomModeBtn", "frames 4");
            Assert.Equal("Main", CurrentPage);
            Assert.Equal((false, 0, 1f), (SRS.TrapEnabled, SRS.SkillTotal, EnemyRandoAdjuster.ScaleMin));
            Assert.True(HK.ShowSceneLabel && HK.ShowSeedOnScreen);
            Assert.Equal((0, 0), (Shown("EnemyBtn"), Shown("SilkRandomBtn")));

            // Each control on its page: the command, then what it must have written.
            var steps = new (string page, string command, Func<bool> written)[]
            {
                ("Main", "click RoomBtn", () => SRS.SceneRandomEnabled && HK.IsSceneRandomEnabled()),
                ("Main", "click ItemBtn", () => !SRS.ItemRandomEnabled && !GlobalConfig.ItemRandomEnabled.Value),
                ("Main", "click TrapBtn", () => SRS.TrapEnabled && GlobalConfig.TrapEnabled.Value),
                ("Main", "click EnemyBtn", () => SRS.EnemyRandomEnabled && EnemyRandoAdjuster.Enabled && Shown("EnemyBtn") == 1),
                ("Main", "click RandomModeMainBtn", () => SRS.FullRandomMode && SAP.GetFullRandomMode() && Shown("FullRandomBtn") == 1),
                ("Main", "set ItemCountSlider 3", () => SRS.ItemCount == 3 && SAP.GetStartingItemCount() == 3),
                ("Main", "set TotalSkillSlider 5", () => SAP.GetSkillCounts() == (5, 0, 0, 0, 0)),
                ("Main", "set SkillModeOption 1", () => SRS.UseTypeMode && SAP.GetSkillRandomMode() && !Slider("TotalSkillSlider").gameObject.activeSelf),
                ("Main", "set VSlider 2", () => SAP.GetSkillCounts() == (5, 2, 0, 0, 0)),
                ("Main", "set HSlider 1", () => SAP.GetSkillCounts() == (5, 2, 1, 0, 0)),
                ("Main", "set SSlider 3", () => SAP.GetSkillCounts() == (5, 2, 1, 3, 0)),
                ("Main", "set ASlider 4", () => SAP.GetSkillCounts() == (5, 2, 1, 3, 4)),
                ("Main", "set ResetOption 1", () => SRS.ResetSeedWorld && SAP.GetResetSeedWorld()),
                ("Detail0", "click CategoryBtn1", () => SRS.DashLeft && SRS.DashRight && SAP.GetMovementPermissions().DashRight),
                ("Detail0", "click CategoryBtn2", () => SRS.HarpoonLeft && SAP.GetMovementPermissions().HarpoonRight),
                ("Detail0", "click CategoryBtn3", () => SRS.FloatLeft && SAP.GetMovementPermissions().FloatRight),
                ("Detail0", "click CategoryBtn4", () => SRS.WallJumpLeft && SAP.GetMovementPermissions().WallJumpRight),
                ("Detail0", "click CategoryBtn5", () => SRS.AllowHeal && SAP.GetMovementPermissions().AllowHeal),
                ("Detail0", "click CategoryBtn6", () => !SRS.AttackUp && SAP.GetAttackPermissions() == (false, false, false)
                                                       && (Shown("CategoryBtn6"), Shown("UpBtn"), Shown("LeftBtn"), Shown("RightBtn")) == (0, 1, 1, 1)),
                ("Detail0", "click UpBtn", () => SRS.AttackUp && SAP.GetAttackPermissions() == (true, false, false)),
                ("Detail0", "click LeftBtn", () => SRS.AttackLeft && SAP.GetAttackPermissions() == (true, true, false)),
                ("Detail0", "click RightBtn", () => SRS.AttackRight && SAP.GetAttackPermissions() == (true, true, true)),
                ("Detail0", "click FullRandomBtn", () => !SRS.FullRandomMode && !SAP.GetFullRandomMode() && Shown("RandomModeMainBtn") == 0),
                ("Detail0", "click TrapMovementBtn", () => SRS.TrapMovementEnabled && GlobalConfig.TrapMovementEnabled.Value),
                ("Detail0", "click TrapDifficultyBtn", () => SRS.TrapDifficulty == 1 && GlobalConfig.TrapDifficulty.Value == 1
                                                            && host.Log.Any(l => l.EndsWith("traps regenerated at difficulty 1"))
                                                            && Button("TrapDifficultyBtn").GetTitle() == "Normal"),
                ("Detail0", "click SkillTriggerBtn", () => !SRS.SkillTriggerEnabled && !GlobalConfig.SkillTriggerRandomEnabled.Value),
                ("Detail0", "click SilkRandomBtn", () => SRS.SilkRandomEnabled && GlobalConfig.SilkRandomizerEnabled.Value && Shown("SilkRandomBtn") == 1),
                ("Detail0", "click EnemyScaleRandomBtn", () => !EnemyRandoAdjuster.ScaleRandomEnabled),
                ("Detail0", "set EnemyScaleMinSlider 0.75", () => EnemyRandoAdjuster.ScaleMin == 0.75f),
                ("Detail0", "set EnemyScaleMaxSlider 1.5", () => EnemyRandoAdjuster.ScaleMax == 1.5f),
                ("Detail1", "click ShowRoomNameBtn", () => !SRS.ShowSceneLabel && !HK.ShowSceneLabel),
                ("Detail1", "click ShowRoomSeedBtn", () => !SRS.ShowSeedLabel && !HK.ShowSeedOnScreen),
                ("Detail1", "click RoomModeBtn", () => SRS.RoomRandomizerMode == 1 && HK.Mode == 1),
                ("Detail1", "click SilkHeartBtn", () => RoomRandomMode.IsPending),
                ("Detail1", "click QuestRewardBtn", () => !GlobalConfig.QuestRewardEnabled.Value),
                ("Detail1", "click BossRewardBtn", () => !GlobalConfig.BossRewardEnabled.Value),
                ("Detail1", "click CompletionBtn", () => !SRS.ForceCompletionDisplay && !SAP.GetForceCompletionDisplay()),
                ("Detail1", "set CurrencyFirstThresholdInput 50", () => SRS.CurrencyFirstThreshold == 50 && GlobalConfig.CurrencyFirstThreshold.Value == 50),
                ("Detail1", "set CurrencySecondThresholdInput 900", () => SRS.CurrencySecondThreshold == 900 && GlobalConfig.CurrencySecondThreshold.Value == 900),
                ("Detail1", "set SilkSpearPityInput 7", () => SRS.SilkSpearPityCount == 7 && GlobalConfig.SilkSpearPityCount.Value == 7),
                ("ItemPoolPage", "click CrestTypeBtn", () => SRS.CrestRandomEnabled && GlobalConfig.CrestRandomEnabled.Value),
                ("ItemPoolPage", "click SkillTypeBtn", () => !SRS.SkillItemRandomEnabled && !SIR.IsSkillItemRandomEnabled()),
                ("ItemPoolPage", "click RelicTypeBtn", () => !SRS.RelicRandomEnabled && !SIR.IsRelicRandomEnabled()),
            };
            // Each step shows its page, runs its command, waits five frames and checks what was
            // written; a failed check is labelled with the command. The steps build on each other.
            // TotalSkillSlider sets 5, then SkillModeOption switches to type mode and hides that
            // slider. The V, H, S and A sliders then fill the other counts one at a time, reaching
            // (5, 2, 1, 3, 4). RandomModeMainBtn and FullRandomBtn share one setting, so turning
            // it off on Detail0 shows RandomModeMainBtn back at 0.
            foreach (var (page, command, written) in steps)
            {
                Panel.ShowPage(page);
                host.Run(command, "frames 5");
                Assert.True(written(), command);
            }

            // Settings changed elsewhere: a refresh shows them on the controls.
            SRS.SceneRandomEnabled = false;
            SRS.TrapDifficulty = 2;
            SRS.ItemCount = 6;
            SRS.SilkSpearPityCount = 9;
            SRS.UseTypeMode = false;
            // The refresh must read the shared settings back onto the controls. Scene random off
            // shows RoomBtn at 0. TrapDifficulty 2 titles the button Hard, where clicking once
            // gave 1 and Normal. ItemCount 6 moves the slider, pity 9 fills the input, and
            // UseTypeMode false puts SkillModeOption at 0.
            Panel.RefreshAllValues();
            Assert.Equal((0, 1, 1), (Button("RoomBtn").currentToggleIndex, Button("TrapBtn").currentToggleIndex, Button("CrestTypeBtn").currentToggleIndex));
            Assert.Equal((0, 0), (Button("UpBtn").currentToggleIndex, Button("ShowRoomNameBtn").currentToggleIndex));
            Assert.Equal("Hard", Button("TrapDifficultyBtn").GetTitle());
            Assert.Equal(6f, Slider("ItemCountSlider").Value);
            Assert.Equal("9", Input("SilkSpearPityInput").GetText());
            Assert.Equal(0, NativeOption.AllInstances.Single(o => o.gameObject.name == "SkillModeOption").GetCurrentIndex());
        }

        [Fact]
        public void TheRepeatLimitInputsWriteTheLimitsAndNoNumberChangesNothing() => Scenario.Run(RepeatLimits);

        private static void RepeatLimits(HostSession host)
        {
            // Counts the log lines written each time the limits are saved and the mappings
            // rebuilt.
            int Regenerated() => host.Log.Count(l => l.EndsWith("[ItemRandomizer] limits saved, mappings regenerated"));
            ToModeSelect(host, 1);
            host.Run("click RandomModeBtn");
            Panel.ShowPage("RepeatLimitPage");
            // The dash limit shows its default of 1 when the page opens.
            Assert.Equal("1", Input("Input_LimitDash").GetText());

            host.Run("set Input_LimitDash 3", "set Input_LimitUnlockCrestSlot 0");
            // Two valid entries give two saves, and 0 is taken as a limit.
            Assert.Equal((3, 0, 2), (ItemLimitConfig.LimitDash, ItemLimitConfig.LimitUnlockCrestSlot, Regenerated()));
            // The non-number x leaves LimitDash at 3 and saves nothing. Entering the same 3 again
            // saves nothing either, so the count stays 2.
            host.Run("set Input_LimitDash x", "set Input_LimitDash 3");
            Assert.Equal((3, 2), (ItemLimitConfig.LimitDash, Regenerated()));

            // A limit changed outside the panel appears in its input after a refresh.
            ItemLimitConfig.LimitRelic = 4;
            Panel.RefreshAllValues();
            Assert.Equal("4", Input("Input_LimitRelic").GetText());
        }

        [Fact]
        public void PagesArrowsResetsDifficultyAndTheWayBackToTheSaveSlots() => Scenario.Run(Navigation);

        private static void Navigation(HostSession host)
        {
            // The page indicator is a private field, read by reflection. It counts six pages from
            // Main (1/6) to DifficultyPage (6/6), leaving out ModeSelect and Blank.
            var indicator = (NativeLabel)typeof(NativeConfigPanel).GetField("pageIndicator", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Panel);
            (string, string) At() => (CurrentPage, indicator.GetText());
            ToModeSelect(host, 4);
            host.Run("click RandomModeBtn");
            Assert.Equal(("Main", "1/6"), At());
            host.Run("click RightArrow");
            Assert.Equal(("Detail0", "2/6"), At());
            // LeftArrow_2 on Detail0 returns to Main, and Main's left arrow wraps round to the
            // last page, DifficultyPage at 6/6.
            host.Run("click LeftArrow_2", "click LeftArrow");
            Assert.Equal(("DifficultyPage", "6/6"), At());
            // RightArrow_6 wraps from the last page back to Main, where DetailBtn jumps straight
            // to Detail0.
            host.Run("click RightArrow_6", "click DetailBtn");
            Assert.Equal(("Detail0", "2/6"), At());
            host.Run("click RightArrow_2");
            Assert.Equal(("Detail1", "3/6"), At());

            // Each reset button on Detail1 must write its own reset line to the log.
            host.Run("click ResetShopBtn", "click ResetPickupBtn", "click ResetFrostBlacklistBtn");
            foreach (var reset in new[] { "data reset (clearPicks=True)", "extra currency pickups reset", "frost-banned scenes reset" })
                Assert.Contains(host.Log, l => l.EndsWith("[ItemRandomizer] " + reset));

            host.Run("click ItemPoolBtn");
            Assert.Equal(("ItemPoolPage", "4/6"), At());
            // ItemPoolPage, RepeatLimitPage and DifficultyPage are all opened from Detail1, and
            // each one's back button returns to Main, so every trip goes Main, Detail0, Detail1.
            host.Run("click BackToMainBtn_3", "click DetailBtn", "click RightArrow_2", "click RepeatBtn");
            Assert.Equal(("RepeatLimitPage", "5/6"), At());
            host.Run("click BackToMainBtn_4", "click DetailBtn", "click RightArrow_2", "click DifficultyBtn");
            // The difficulty page marks the current choice with ▶, and the main button's title
            // names it; at first that is Easy.
            Assert.Equal(("DifficultyPage", "Difficulty: Easy", "▶ Easy\n"), (CurrentPage, Button("DifficultyBtn").GetTitle(), Button("DifficultyBtn0").GetTitle()));
            // Picking index 2 writes 2 to both the config and the shared settings, retitles
            // DifficultyBtn to Hard and moves the marker from Easy to Hard.
            host.Run("click DifficultyBtn2");
            Assert.Equal((2, 2, "Difficulty: Hard"), (GlobalConfig.Difficulty.Value, SRS.Difficulty, Button("DifficultyBtn").GetTitle()));
            Assert.Equal(("Easy\n", "▶ Hard\n"), (Button("DifficultyBtn0").GetTitle(), Button("DifficultyBtn2").GetTitle()));

            host.Run("click BackToMainBtn_5");
            Assert.Equal("Main", CurrentPage);
            host.Run("click BackToModeSelectBtn");
            Assert.Equal("ModeSelect", CurrentPage);
            // Going back from ModeSelect to the save slots hides the panel after 30 frames.
            // Picking slot 1 then returns to ModeSelect with slot 1 pending.
            host.Run("click BackToSaveProfileBtn", "frames 30");
            Assert.Equal((null, false, true), (CurrentPage, Panel.IsShowing, UIManager.instance.saveProfileScreen.gameObject.activeSelf));
            host.Run("click SaveSlot1");
            Assert.Equal(("ModeSelect", 1), (CurrentPage, ProfileManager.PendingProfile));
        }
    }
}
