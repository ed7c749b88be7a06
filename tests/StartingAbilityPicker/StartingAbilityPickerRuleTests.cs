/*
 * Exercises the settings API and the skill randomizer in this process, with a fresh PlayerData
 * placed into the static instance through reflection for each test. The first test sets the random
 * mode and the five counts and then reads them back from player data, the API getter and the
 * runtime copies. The second test grants picks from one category beyond its size, then grants
 * picks from any category, and counts the owned flags.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using StartingAbilityPicker;
using Xunit;
using Plugin = StartingAbilityPicker.Plugin;

namespace Tests.StartingAbilityPicker
{
    /// <summary>The settings hub's apply rules and the per-category picks, in this process (no game running).</summary>
    public class StartingAbilityPickerRuleTests
    {
        /// <summary>
        /// Plugin.Log is assigned only while it is still null, so a source created by an earlier
        /// test is kept.
        /// </summary>
        public StartingAbilityPickerRuleTests() { Plugin.Log ??= new ManualLogSource("StartingAbilityPicker"); }

        /// <summary>A fresh player, as a new game makes one.</summary>
        private static PlayerData NewPlayerData()
        {
            var pd = new PlayerData();
            // Each test replaces the static instance, so flags owned in one test do not carry into
            // the next.
            typeof(PlayerData).GetProperty("instance").SetValue(null, pd);
            return pd;
        }

        [Fact]
        public void EachSetterAppliesAtOnceAndKeepsTheCopiesAndPlayerDataInStep()
        {
            var pd = NewPlayerData();
            StartingAbilityPickerAPI.SetSkillRandomMode(true);
            // The order is total, vertical, horizontal, special and attack, as the keys read below
            // show: 7, 1, 2, 3 and 4.
            StartingAbilityPickerAPI.SetSkillCounts(7, 1, 2, 3, 4);
            // No pending changes right after the setters means each one was applied at once.
            Assert.False(StartingAbilityPickerAPI.HasPendingChanges());
            Assert.True(pd.GetBool("SkillRandomMode"));
            Assert.Equal(new[] { 7, 1, 2, 3, 4 },
                new[] { "SkillTotalCount", "SkillVerticalCount", "SkillHorizontalCount", "SkillSpecialCount", "SkillAttackCount" }.Select(pd.GetInt));
            Assert.Equal((7, 1, 2, 3, 4), StartingAbilityPickerAPI.GetSkillCounts());
            // The horizontal count 2 reaches Plugin.skillH, and the special count 3 reaches
            // SharedRuntimeSettings.SkillSpecial.
            Assert.Equal(2, Plugin.skillH);
            Assert.Equal(3, SharedRuntimeSettings.SkillSpecial);
        }

        [Fact]
        public void ACategoryGivesOnlyItsSkillsNotYetOwnedAndNoMoreThanItHolds()
        {
            var pd = NewPlayerData();
            // Two picks more than the category holds, so the last ones find nothing left and must
            // grant nothing, not even a skill from another category.
            for (int i = 0; i < SkillRandomizer.HorizontalSkills.Count + 2; i++)
                SkillRandomizer.GiveRandomSkillFromCategory(SkillRandomizer.HorizontalSkills);
            Assert.All(SkillRandomizer.HorizontalSkills, f => Assert.True(pd.GetBool(f)));
            Assert.DoesNotContain(SkillRandomizer.VerticalSkills.Concat(SkillRandomizer.SpecialSkills).Concat(SkillRandomizer.AttackSkills), pd.GetBool);

            // Any-category picks skip what is owned, so six picks give six new skills.
            for (int i = 0; i < 6; i++) SkillRandomizer.GiveRandomSkill();
            var all = SkillRandomizer.VerticalSkills.Concat(SkillRandomizer.HorizontalSkills).Concat(SkillRandomizer.SpecialSkills).Concat(SkillRandomizer.AttackSkills);
            // Six new flags on top of the full horizontal set means no pick landed on a skill that
            // was already owned.
            Assert.Equal(SkillRandomizer.HorizontalSkills.Count + 6, all.Count(pd.GetBool));
        }
    }
}
