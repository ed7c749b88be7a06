using System.Collections.Generic;
using System.Linq;
using PharloomCore.Logic;
using PharloomCore.Model;
using Xunit;
using Core = global::PharloomCore.PharloomCore;

namespace Tests.Pharloom
{
    /// <summary>The seed-logic jobs, through the entry class as the menu's seed validator calls it, on the shipped world.</summary>
    public class PharloomCoreJobTests
    {
        private static readonly Dictionary<ItemSlot, Item> Nothing = new Dictionary<ItemSlot, Item>();

        /// <summary>A slot as the validator builds it from a mapping key "scene_s_x_y": region and point gate, no room.</summary>
        private static ItemSlot Slot(Core core, string key)
        {
            var parts = key.Split('_');
            var scene = string.Join("_", parts.Take(parts.Length - 3));
            return new ItemSlot { Id = key, Region = core.Resolver.Resolve(scene), AccessGate = core.FindPointGate(key) };
        }

        private static Item Ability(AbilityId id) => new Item { Kind = ItemKind.Ability, AbilityId = id };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void P1_SeedsOfTheShippedWorldAreSomeLiveSomeDead(bool fullRandom)
        {
            var core = new Core();
            var live = Enumerable.Range(1, 40).Where(s => core.IsSeedLive(s, fullRandom)).ToList();
            var dead = Enumerable.Range(1, 40).Except(live).ToList();

            Assert.NotEmpty(live);
            Assert.NotEmpty(dead);
            Assert.InRange(core.ScoreSeed(live[0], fullRandom), 0, int.MaxValue - 1);
            Assert.Equal(int.MaxValue, core.ScoreSeed(dead[0], fullRandom));
            Assert.Equal(core.IsSeedLive(live[0], fullRandom), core.IsSeedLive(live[0], fullRandom));
        }

        [Fact]
        public void P2_AHandMadeMappingIsJudgedDeadNamingUnreachedRegionsAndBlockedSlots()
        {
            var core = new Core();
            var mapping = new Dictionary<ItemSlot, Item>
            {
                [Slot(core, "Tut_01_0_4_2")] = Ability(AbilityId.DoubleJump),      // opens the door to Greymoor
                [Slot(core, "Greymoor_21_0_4_2")] = Ability(AbilityId.Walljump),
                [Slot(core, "Tut_01_0_18_12")] = Ability(AbilityId.Swim),          // needs Swim + NeedleThrow to be taken
            };

            SeedVerdict v = core.Detector.Evaluate(mapping, false);

            Assert.True(v.IsDead);
            Assert.Contains("Greymoor", v.ReachedRegions);
            Assert.Equal(new[] { "Belltown", "Slab", "Shellwood", "Dock" }, v.UnreachedRegions);
            Assert.Equal(new[] { "Tut_01_0_18_12" }, v.BlockedSlotIds);
            Assert.StartsWith("房间不可达", v.Reason);
            Assert.Contains("Shellwood_41", v.UnreachedRooms);
        }

        [Fact]
        public void P3_MergedSceneLinksChangeTheAnswersAndTheNativeOnesComeBack()
        {
            var core = new Core();
            Assert.DoesNotContain("Greymoor_21", core.Detector.Evaluate(Nothing, true).ReachedRooms);
            var liveNative = Enumerable.Range(1, 20).Count(s => core.IsSeedLive(s, false));

            // The room randomizer sends the exit beside the start to Greymoor.
            core.MergeSceneConnections(new[] { "# 房间随机化", "Tut_02|r1|Greymoor_21|l1" });
            Assert.Contains("Greymoor_21", core.Detector.Evaluate(Nothing, true).ReachedRooms);
            Assert.Equal(20, Enumerable.Range(1, 20).Count(s => core.IsSeedLive(s, false)));

            core.RestoreNativeSceneConnections();
            Assert.DoesNotContain("Greymoor_21", core.Detector.Evaluate(Nothing, true).ReachedRooms);
            Assert.Equal(liveNative, Enumerable.Range(1, 20).Count(s => core.IsSeedLive(s, false)));
        }

        [Fact]
        public void P4_DoorLogicAndPointConditionsAreLoadedAndDecideTheChecks()
        {
            var core = new Core();
            var door = core.Detector.DoorGraph;
            Assert.False(door.IsEmpty);
            Assert.Equal(0, door.ParseFailures);
            Assert.Empty(door.UnknownTerms);

            // The start exits are opened by the overrides; the Greymoor door wants DoubleJump or
            // the policy term "Capability: Glide", which term_policy.tsv maps to Brolly.
            var none = core.Detector.Evaluate(Nothing, false);
            Assert.Contains("Tut_02", none.ReachedRooms);
            Assert.Contains("Greymoor", none.UnreachedRegions);
            var brolly = core.Detector.Evaluate(new Dictionary<ItemSlot, Item> { [Slot(core, "Tut_01_0_4_2")] = Ability(AbilityId.Brolly) }, false);
            Assert.Contains("Greymoor_21", brolly.ReachedRooms);

            // A point's own condition from the JSON: Vertical 1 is not met by Brolly.
            Assert.Equal(GateKind.Vertical, core.FindPointGate(" Tut_01_0_11_7 ").Kind);
            var high = core.Detector.Evaluate(new Dictionary<ItemSlot, Item> { [Slot(core, "Tut_01_0_11_7")] = Ability(AbilityId.Brolly) }, false);
            Assert.Contains("Tut_01_0_11_7", high.BlockedSlotIds);
            Assert.DoesNotContain("Greymoor_21", high.ReachedRooms);
        }
    }
}
