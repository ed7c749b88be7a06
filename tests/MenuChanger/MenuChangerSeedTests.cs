/*
 * Drives a host through the title menu into random mode and checks the seed search: Back cancels a
 * running search and leaves the seed unchanged, while a finished search writes one new seed to
 * settings, the input box and the result labels. That seed must be live for both the room links
 * and the item mapping. A seed typed while a search runs is the one a new game from slot 1 gets,
 * and on the new-game fallback the opening and tutorial are skipped. The theories call
 * GameSeedValidator's rules directly and reach its private parsers by reflection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using GlobalEnums;
using Host;
using MenuChanger;
using NativeUIMaker;
using PharloomCore.Model;
using SilksongItemRandomizer;
using UnityEngine.SceneManagement;
using Xunit;
using SRS = StartingAbilityPicker.SharedRuntimeSettings;
using SIR = SilksongItemRandomizer.SilksongItemRandomizerAPI;
using HK = HKSilksong_Randomizer.HKSilksong_RandomizerAPI;

namespace Tests.MenuChanger
{
    /// <summary>The seed search, the start of a randomized game and the opening skip; the validator's rules.</summary>
    public class MenuChangerSeedTests
    {
        /// <summary>
        /// Null when no page is showing, so a comparison with a page name fails instead of
        /// throwing.
        /// </summary>
        private static string CurrentPage => UIManagerEx.GetCurrentPage()?.gameObject.name;
        /// <summary>
        /// Single throws when no label or more than one label has the name, so each lookup also
        /// checks that the name is unique.
        /// </summary>
        private static NativeLabel Label(string name) => NativeLabel.AllInstances.Single(l => l.gameObject.name == name);

        /// <summary>
        /// Every scenario here reaches random mode by this one click path, so each starts on the
        /// same page with save slot 1 chosen.
        /// </summary>
        private static void ToRandomMode(HostSession host) =>
            host.Run("click StartGameButton", "click SaveSlot1", "frames 20", "click RandomModeBtn", "frames 4");

        /// <summary>Runs frames until done (the search's worker runs beside them); returns how many it took.</summary>
        private static int RunUntil(HostSession host, Func<bool> done)
        {
            // Wall time bounds the loop rather than a frame count, because the search's worker
            // runs on its own time and not per frame.
            var clock = Stopwatch.StartNew();
            int frames = 0;
            // done is checked before each frame, so a condition that already holds returns 0 and
            // runs no frame at all.
            for (; !done(); frames++)
            {
                // A failing assert throws and ends the scenario, so a search that never finishes
                // fails after 60 s instead of hanging the run.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "not done after 60 s");
                host.Run("frames 1");
            }
            // OpeningSkip uses this count to bound how long the opening took.
            return frames;
        }

        [Fact]
        public void StartRandomSearchesALiveSeedOnTheRoomLinksAndBackCancels() => Scenario.Run(SeedSearch);

        private static void SeedSearch(HostSession host)
        {
            ToRandomMode(host);
            // Kept so the seed can be compared after the cancel (unchanged) and after a finished
            // search (changed).
            int before = SRS.Seed;
            // Room then Confirm starts a search, and Back is pressed at once, while that search is
            // still running.
            host.Run("click RoomBtn", "click ConfirmBtn", "click BackToMainBtn_Calc");
            // Waits until SIR.SeedValidation is false, so the seed is read only after the
            // cancelled search has stopped.
            RunUntil(host, () => !SIR.SeedValidation);
            Assert.Equal(("Main", before), (CurrentPage, SRS.Seed));

            host.Run("click ConfirmBtn");
            Assert.Equal("SeedCalcPage", CurrentPage);
            // The result label turns active only when the search ends, which is what this waits
            // for.
            RunUntil(host, () => Label("SeedCalcDynResult").gameObject.activeSelf);
            int seed = SRS.Seed;
            Assert.NotEqual(before, seed);
            // One seed must show up in three places: SRS.Seed, GlobalConfig.RandomSeed and the
            // SeedInput box's text; for example 4242 and "4242".
            Assert.Equal((seed, seed.ToString()), (GlobalConfig.RandomSeed.Value, NativeInput.AllInstances.Single(i => i.gameObject.name == "SeedInput").GetText()));
            // The seed is the result label's last line, so for seed 4242 the text ends in
            // "\n4242".
            Assert.EndsWith("\n" + seed, Label("SeedCalcDynResult").GetText());
            // Only the last line of the log is checked, and it must begin with the check mark.
            Assert.StartsWith("✓", Label("SeedCalcDynLog").GetText().Split('\n').Last());
            // Minutes, two-digit seconds and three-digit milliseconds, for example "0:03.127".
            Assert.Matches(@"\d:\d\d\.\d{3}", Label("SeedCalcDynTimer").GetText());
            // Needs ": 1 " somewhere in the text, followed later by ": " and a digit.
            Assert.Matches(@": 1 .*: \d", Label("SeedCalcDynAttempt").GetText());
            // The seed is live on the shipped world with that seed's room links, and the item mapping was built.
            Assert.Equal(seed, HK.GetCurrentRoomSeed());
            // Both checks must accept the seed: the validator's simulation and SIR's live mapping,
            // whose output is discarded.
            Assert.True(GameSeedValidator.IsSimulatedLive(seed) && SIR.TryGenerateLiveMapping(seed, out _));
        }

        [Fact]
        public void StartGameWaitsForATypedSeedThenStartsFromTheInitialSaveWithEverySettingApplied() => Scenario.Run(StartRandomGame);

        private static void StartRandomGame(HostSession host)
        {
            ToRandomMode(host);
            // Start is pressed before the search has finished, and two frames later the title
            // scene is still active with no blackout, so the start is held back.
            host.Run("click ConfirmBtn", "click CalcStartGameBtn", "frames 2");
            Assert.Equal(("Menu_Title", false), (SceneManager.GetActiveScene().name, Plugin.BlackoutShown));

            // Typed while a candidate is being judged: the search stops and the typed seed is the one the game gets.
            host.Run("set SeedInput 4242", "click CalcStartGameBtn");
            // Waits for both the SAP log line and the end of the search, so the seed checks below
            // cannot race the worker.
            RunUntil(host, () => host.Log.Any(l => l.EndsWith("[SAP] 起始技能与物品已发放")) && !SIR.SeedValidation);
            // The typed 4242, not a searched seed, ends up in both SRS.Seed and the global config.
            Assert.Equal((4242, 4242), (SRS.Seed, GlobalConfig.RandomSeed.Value));
            Assert.Equal(("Tut_01", GameState.PLAYING), (SceneManager.GetActiveScene().name, GameManager.instance.GameState));
            // Shows the game was loaded from the existing slot 1 save, with permadeath off.
            Assert.Contains(host.Log, l => l.EndsWith("[Game] save loaded in slot 1, permadeath=Off"));
            Assert.True(GlobalConfig.ItemRandomEnabled.Value);
            Assert.False(Plugin.BlackoutShown);
        }

        [Fact]
        public void OnTheNewGameFallbackTheOpeningAndTutorialAreSkippedAndTheBlackoutHidden() => Scenario.Run(OpeningSkip, null, "user1.dat");

        private static void OpeningSkip(HostSession host)
        {
            ToRandomMode(host);
            // A seed is typed before Start, so there is no search to wait for.
            host.Run("click ConfirmBtn", "set SeedInput 77", "click CalcStartGameBtn");
            var pd = PlayerData.instance;
            // Health is lowered to 2 so that the later maxHealth check shows it was restored and
            // not merely left as it was.
            pd.health = 2;
            // Right after Start the blackout is up, and it must be down again once the skip is
            // done.
            Assert.True(Plugin.BlackoutShown);
            // Counts frames until the SkipToFirstAct log line that marks the tutorial skip as
            // finished.
            int frames = RunUntil(host, () => host.Log.Any(l => l.EndsWith("[SkipToFirstAct] 教程跳过完成，玩家原地留在 tut_01")));
            // Fewer than 600 frames shows the opening did not play its full length, as the failure
            // message says.
            Assert.True(frames < 600, "the 10 s opening played out");
            Assert.Equal(("Tut_01", GameState.PLAYING), (SceneManager.GetActiveScene().name, GameManager.instance.GameState));
            // Passing b as the message names whichever flag was still false.
            Assert.All(new[] { "bindCutscenePlayed", "completedTutorial", "enteredTutorialFirstTime", "entered_Tut01b" }, b => Assert.True(pd.GetBool(b), b));
            Assert.Contains(host.Log, l => l.EndsWith("[Hero] control regained"));
            Assert.Equal(pd.maxHealth, pd.health);
            // Needs both the camera HUD to be visible and the global HUD hide to be off.
            Assert.True(GameCameras.instance.IsHudVisible && !HudGlobalHide.IsHidden);
            Assert.False(Plugin.BlackoutShown);
            // Internal so other test classes can run the same after-skip checks.
            AssertTheSkipRanThrough(host);
        }

        /// <summary>The tutorial's fight state machines jumped, the hero and camera are in place, music and atmosphere are back.</summary>
        internal static void AssertTheSkipRanThrough(HostSession host)
        {
            // Waits for the music-restore log line first, because the state machine, camera and
            // cue checks below assume the skip has run through.
            RunUntil(host, () => host.Log.Any(l => l.EndsWith("[SkipToFirstAct] 整体音乐恢复完成")));
            // FindObjectsByType returns active objects only, in no set order.
            var control = UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(UnityEngine.FindObjectsSortMode.None).Where(f => f.FsmName == "Control");
            // Sorted so the order the objects are found in does not matter; there must be exactly
            // two Control machines, one in End and one in Resume.
            Assert.Equal(new[] { "End", "Resume" }, control.Select(f => f.ActiveStateName).OrderBy(s => s));
            var gm = GameManager.instance;
            Assert.True(HeroController.instance.isHeroInPosition && gm.cameraCtrl.HasBeenPositionedAtHero);
            Assert.Equal(("Moss Music", "Tut_01 Atmos"), (gm.AudioManager.CurrentMusicCue.name, gm.AudioManager.CurrentAtmosCue.name));
            Assert.Contains(host.Log, l => l.EndsWith("[SkipToFirstAct] tut_01 教程 BGM 重放: Moss Music"));
            // A logged abort of the music restore fails the test even though the cues look right.
            Assert.DoesNotContain(host.Log, l => l.Contains("音乐恢复中止"));
        }

        // ---- GameSeedValidator's rules ----

        [Theory]
        [InlineData(1000L, 3, 5, 1006)]                   // consecutive indexes, then XOR with the tick count
        [InlineData(0x1_0000_0007L, 0, 0, 7)]             // only the low 32 bits of the ticks count
        [InlineData(0xFFFF_FFFFL, 0, 0, int.MaxValue)]    // the sign bit is cleared
        [InlineData(5L, 5, 0, 1)]                         // zero becomes 1
        public void NextDynamicSeedMixesTicksIndexAndTickCount(long ticks, int tickCount, int index, int seed)
        {
            // Each row is the arithmetic traced: 1000 plus index 5 is 1005, and 1005 XOR 3 is
            // 1006; 5 plus 0 is 5, XOR 5 is 0, which becomes 1.
            Assert.Equal(seed, GameSeedValidator.NextDynamicSeed(ticks, tickCount, index));
        }

        /// <summary>
        /// IsReady is asserted before every call, so a test fails there and not inside the
        /// reflected method. GetMethod finds the private static by name, and Invoke wraps anything
        /// it throws in a TargetInvocationException.
        /// </summary>
        private static object Private(string method, string arg)
        {
            Assert.True(GameSeedValidator.IsReady);
            return typeof(GameSeedValidator).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arg });
        }

        /// <summary>
        /// Room keys map to their area's region with underscores dropped, so Bone_East_05 gives
        /// BoneEast. A check or flea key maps by its own name or index, and a bare placement key
        /// maps by its leading room name. A key that fits none of these, or names Tut or an unknown
        /// area, gives null.
        /// </summary>
        [Theory]
        [InlineData("lore:Bone_11:tablet", "Bone")]
        [InlineData("event:Greymoor_22:lever", "Greymoor")]
        [InlineData("shop:Belltown_31_0", "Belltown")]
        [InlineData("shop:Bone_East_05_0", "BoneEast")]
        [InlineData("check:bell_shrine", "Belltown")]
        [InlineData("check:unknown", null)]
        [InlineData("heart:Dock_51", "Dock")]
        [InlineData("flower:Shellwood_41", "Shellwood")]
        [InlineData("flea:0", "Slab")]
        [InlineData("flea:x", null)]
        [InlineData("Bone_East_03_1_12.5_40", "BoneEast")]
        [InlineData("Tut_01_a_4_2", null)]
        [InlineData("Tut_4_2", null)]
        [InlineData("Nowhere_01_0_4_2", null)]
        public void MappingKeysResolveToTheWorldsRegions(string key, string? region)
        {
            // The ?. turns an unresolved key's null Region into a null Id, so it matches the null
            // rows.
            Assert.Equal(region, ((Region)Private("ResolveRegion", key))?.Id);
        }

        /// <summary>
        /// A perm reward whose name starts with has becomes a Permission, with has dropped from its
        /// id; other perm names, and a bare has name, become Abilities. virt becomes Virtual, and
        /// anything else after reward: becomes a NamedItem.
        /// </summary>
        [Theory]
        [InlineData("reward:perm:hasDash_R", ItemKind.Permission, AbilityId.Dash, "Dash_R")]
        [InlineData("reward:perm:hasWalljump_L", ItemKind.Permission, AbilityId.Walljump, "Walljump_L")]
        [InlineData("reward:perm:upward_L", ItemKind.Ability, AbilityId.AttackUp, null)]
        [InlineData("reward:perm:heal", ItemKind.Ability, AbilityId.Heal, null)]
        [InlineData("reward:hasDoubleJump", ItemKind.Ability, AbilityId.DoubleJump, null)]
        [InlineData("reward:virt:rosary", ItemKind.Virtual, default(AbilityId), "rosary")]
        [InlineData("reward:Simple Key", ItemKind.NamedItem, default(AbilityId), "Simple Key")]
        public void RewardsBecomeTheLibrarysItems(string reward, ItemKind kind, AbilityId ability, string? name)
        {
            var item = (Item)Private("ParseGameItem", reward);
            // One text field is compared, whichever of PermissionId or ItemName is set; for an
            // ability both are null.
            Assert.Equal((kind, ability, name), (item.Kind, item.AbilityId, item.PermissionId ?? item.ItemName));
        }

        /// <summary>
        /// Null for an unknown ability, for an unknown perm name, for a prefix other than reward:
        /// and for the empty string.
        /// </summary>
        [Theory]
        [InlineData("reward:perm:hasSilkDash_R")]
        [InlineData("reward:perm:unknown")]
        [InlineData("item:hasDash")]
        [InlineData("")]
        public void UnknownRewardsAreNotParsed(string reward) => Assert.Null(Private("ParseGameItem", reward));

        [Fact]
        public void TheItemRandomizersMappingsAreJudgedOnTheLibrarysWorld() => Scenario.Run(GameLive);

        private static void GameLive(HostSession host)
        {
            // The randomizer is enabled first, so that each regeneration below builds a world for
            // the judgement to read.
            HK.SetEnabled(true);
            // The regeneration and the judgement share one lambda, and ToList runs them at once,
            // so each seed from 1 to 60 is judged on its own world in order.
            var live = Enumerable.Range(1, 60).Select(seed => { HK.RegenerateWithSeed(seed); return GameSeedValidator.IsGameLive(seed); }).ToList();
            Assert.Contains(true, live);
            Assert.Contains(false, live);
            // Every key of a judged mapping found its region and every reward its item.
            var dead = host.Log.Where(l => l.Contains("真实映射判定为死种")).ToList();
            // Each seed judged dead writes exactly one dead-mapping log line, no more and no
            // fewer.
            Assert.Equal(live.Count(l => !l), dead.Count);
            // Each such line must report 11 keys, none ignored by the region step, no failed
            // reward parses and all 11 in the assignment.
            Assert.All(dead, l => Assert.Contains("总键=11, 区域解析忽略=0, 奖励解析失败=0, 入assignment=11", l));
        }
    }
}
