/*
 * Tests the seed-logic building blocks one at a time, each on a small world built inside the test.
 * Most tests hand-build regions, slots and item mappings, run one component (the DNF parser, the
 * gate evaluator, a resolver, a graph loader, a reachability pass, placement or the detector), and
 * assert on the ids and reason text it returns. DoorLines, RoomLines and RegionWorld are reused
 * across tests, so changing one changes every expected id list that depends on it. Tests that read
 * RegionsData.All, or build the entry class, rely on the shipped region data rather than a world
 * of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Logic;
using PharloomCore.Model;
using Xunit;

namespace Tests.Pharloom
{
    /// <summary>The rules the seed-logic jobs rest on, on small worlds of their own.</summary>
    public class PharloomCoreRuleTests
    {
        private static Item Ability(AbilityId id) => new Item { Kind = ItemKind.Ability, AbilityId = id };
        /// <summary>
        /// Gives the region a single scene prefix equal to its id, so scenes such as "Aa_01" or
        /// "St_1" resolve to it.
        /// </summary>
        private static Region Reg(string id, Gate entry = null, bool start = false, bool dream = false)
        {
            var r = new Region { Id = id, EntryGate = entry, IsStart = start, IsDream = dream };
            r.ScenePrefixes.Add(id);
            return r;
        }

        // ---- DnfExpression ----

        [Theory]
        [InlineData("A + B | C", "item:A + item:B | item:C")]
        [InlineData("A + (B | C)", "item:A + (item:B | item:C)")]
        [InlineData(" Room[Door A] + x(1) ", "item:Room[Door A] + item:x(1)")]
        public void DnfParsesOrOfAndsAndKeepsBracketsInsideTerms(string text, string formatted)
        {
            // Bare terms pick up the "item:" tag from the Gate.ItemGate resolver. Brackets and
            // parentheses inside a term, as in "Room[Door A]" or "x(1)", stay part of the term;
            // only a free-standing parenthesis groups. Surrounding spaces are dropped.
            Assert.Equal(formatted, DnfExpression.Format(DnfExpression.Parse(text, Gate.ItemGate)));
        }

        /// <summary>
        /// Offsets in the messages are zero-based. "(A | B" is six characters long, so the missing
        /// ')' is reported at 6; the stray ')' in "A) + B" is at 1; the empty term before '|' in "A
        /// + | B" is at 4.
        /// </summary>
        [Theory]
        [InlineData("A +", "表达式意外结束")]
        [InlineData("(A | B", "位置 6 缺少 ')'")]
        [InlineData("A) + B", "位置 1 处有多余字符 ')'")]
        [InlineData("A + | B", "位置 4 出现空 term")]
        public void DnfReportsMalformedText(string text, string error)
        {
            // TryParse returns null and fills the message, and Parse throws FormatException on the
            // same text, so both entry points agree on what is malformed.
            Assert.Null(DnfExpression.TryParse(text, Gate.ItemGate, out var err));
            Assert.Contains(error, err);
            Assert.Throws<FormatException>(() => DnfExpression.Parse(text, Gate.ItemGate));
        }

        [Fact]
        public void DnfBlankIsNoGateAndAMissingResolverIsAnError()
        {
            // A null result has two meanings. With a null message it means blank input and no
            // gate; with a non-null message it means an error. Callers must check the message to
            // tell them apart.
            Assert.Null(DnfExpression.TryParse("  ", Gate.ItemGate, out var blank));
            Assert.Null(blank);
            Assert.Null(DnfExpression.TryParse("A", null, out var noResolver));
            Assert.NotNull(noResolver);
            // Shows the printed form of each kind: H plus side letter plus level, V plus level,
            // COLD, perm: with side suffix, and NEVER. A node written "Room@Door" prints as
            // "Room[Door]".
            Assert.Equal("HL2 + HR3 + V1 + COLD + perm:Dash_R + Room[Door] + NEVER", DnfExpression.Format(Gate.And(
                Gate.HorizontalGate(2, PermissionSide.Left), Gate.HorizontalGate(3, PermissionSide.Right), Gate.VerticalGate(1),
                Gate.ColdGate(), Gate.PermissionGate("Dash", PermissionSide.Right), Gate.NodeGate("Room@Door"), Gate.NeverGate())));
        }

        // ---- GateEvaluator ----

        [Theory]
        [InlineData(GateKind.Vertical, 1, AbilityId.DoubleJump, true)]
        [InlineData(GateKind.Vertical, 2, AbilityId.DoubleJump, false)]
        [InlineData(GateKind.Vertical, 2, AbilityId.Walljump, true)]
        [InlineData(GateKind.Vertical, 3, AbilityId.Walljump, false)]
        [InlineData(GateKind.Vertical, 3, AbilityId.SuperJump, true)]
        [InlineData(GateKind.Horizontal, 2, AbilityId.SilkCharge, true)]
        [InlineData(GateKind.Horizontal, 3, AbilityId.Dash, false)]
        [InlineData(GateKind.Horizontal, 4, AbilityId.HarpoonDash, true)]
        public void ReachLevelsNarrowTheMovesThatCount(GateKind kind, int level, AbilityId held, bool met)
        {
            // Each row holds exactly one ability, so it checks that ability alone against one
            // reach level. Vertically, DoubleJump covers level 1, Walljump level 2 and SuperJump
            // level 3. Horizontally, SilkCharge counts at level 2, Dash falls short at 3 and
            // HarpoonDash reaches 4.
            var state = new PlayerState();
            state.Abilities.Add(held);
            var gate = kind == GateKind.Vertical ? Gate.VerticalGate(level) : Gate.HorizontalGate(level, PermissionSide.Left);
            Assert.Equal(met, GateEvaluator.Satisfied(gate, state));
        }

        [Fact]
        public void GateKindsReadTheirPartOfThePlayerState()
        {
            var state = PlayerState.WithStartingAbilities(false);
            state.Permissions.Add("Dash_L");
            state.OwnedItems.Add("SlabKeyA");
            state.ReachableRooms.Add("Aa_01");
            state.ReachedNodes.Add("Aa_02#top");
            state.AllowedTechniqueTier = 2;

            // An empty And is met and an empty Or is not, so a gate with no parts opens or shuts
            // depending on which combinator built it.
            Assert.True(GateEvaluator.Satisfied(Gate.And(), state));
            Assert.False(GateEvaluator.Satisfied(Gate.Or(), state));
            Assert.True(GateEvaluator.Satisfied(Gate.AbilityGate(AbilityId.AttackUp), state));
            Assert.False(PlayerState.WithStartingAbilities(true).HasAbility(AbilityId.AttackUp));
            Assert.True(GateEvaluator.Satisfied(Gate.PermissionGate("Dash", PermissionSide.Left), state));
            Assert.False(GateEvaluator.Satisfied(Gate.PermissionGate("Dash", PermissionSide.Right), state));
            // Item names match without regard to case: "slabkeya" finds "SlabKeyA".
            Assert.True(GateEvaluator.Satisfied(Gate.ItemGate("slabkeya"), state));
            Assert.False(GateEvaluator.Satisfied(Gate.ColdGate(), state));
            Assert.False(GateEvaluator.Satisfied(Gate.AnyAbilityExcept(AbilityId.AttackUp, AbilityId.AttackLeft, AbilityId.AttackRight, AbilityId.Heal), state));
            Assert.True(GateEvaluator.Satisfied(Gate.AnyAbilityExcept(AbilityId.Heal), state));
            Assert.True(GateEvaluator.Satisfied(Gate.RoomGate("Aa_01"), state));
            // A node id without '#' is also tried as a room id. "Aa_01#top" fails because only
            // exact node ids count.
            Assert.True(GateEvaluator.Satisfied(Gate.NodeGate("Aa_01"), state));      // a bare room node falls back to the room
            Assert.False(GateEvaluator.Satisfied(Gate.NodeGate("Aa_01#top"), state));
            Assert.True(GateEvaluator.Satisfied(Gate.NodeGate("Aa_02#top"), state));
            // Event gates are not met by a room or node of the same name.
            Assert.False(GateEvaluator.Satisfied(Gate.EventGate("Aa_01"), state));
            // A technique tier of 2 allows a level-2 technique but not a level-3 one.
            Assert.True(GateEvaluator.Satisfied(Gate.TechniqueGate(2), state));
            Assert.False(GateEvaluator.Satisfied(Gate.TechniqueGate(3), state));
            Assert.False(GateEvaluator.Satisfied(Gate.NeverGate(), state));
        }

        // ---- PrefixResolver ----

        [Theory]
        [InlineData("Bone_11", "Bone")]
        [InlineData("BONETOWN_2", "Bone")]
        [InlineData("Bone_East_03", "BoneEast")]
        [InlineData("bone", "Bone")]
        [InlineData("Bonex_1", null)]
        [InlineData("", null)]
        [InlineData(null, null)]
        public void PrefixResolverTakesTheLongestWholePrefixIgnoringCase(string scene, string region)
        {
            // The longest prefix that matches a whole leading part of the name wins, ignoring
            // case. "Bone_East_03" goes to BoneEast rather than Bone. "Bonex_1" matches nothing
            // because "Bone" is followed by a letter, not a break. Empty and null names give null.
            var resolver = new PrefixResolver(RegionsData.All);
            Assert.Equal(region, resolver.Resolve(scene)?.Id);
        }

        // ---- Term resolver and door logic ----

        [Theory]
        [InlineData("room:Aa_02", "Aa_02")]
        [InlineData("Aa_01", "Aa_01")]
        [InlineData("Aa_01#top", "Aa_01#top")]
        [InlineData("Aa_01[door]", "Aa_01[door]")]
        [InlineData("二段跳", "DoubleJump")]
        [InlineData("上劈", "AttackUp")]
        [InlineData("mapper:dash-direction:left", "perm:Dash_L")]
        [InlineData("mapper:attack:up", "AttackUp")]
        [InlineData("Capability: Glide", "Brolly")]
        [InlineData("mine:v2&cold", "V2 + COLD")]
        [InlineData("Technique: wall-kick:hard", "Technique")]
        [InlineData("mapper:beast-crest:hard", "CrestBeast + Technique")]
        [InlineData("MANTISCLAW", "Walljump | perm:Walljump_L + perm:Walljump_R")]
        [InlineData("mapper:unheard-of", "NEVER")]
        public void TermsResolveToGates(string term, string formatted)
        {
            // Only "Aa_01" is a known room. A bare "Aa_01" resolves as a room, while "room:Aa_02"
            // needs its tag.
            var resolver = new LogicTermResolver(new[] { "Aa_01" });
            // Returns the count of accepted lines. The comment line is skipped and the row whose
            // second field is "unknown" is rejected, leaving 1.
            Assert.Equal(1, resolver.LoadPolicyLines(new[] { "# c", "Capability: Glide\tmine\tability:Brolly\t滑翔", "x\tunknown\ty" }));
            Assert.Equal(formatted, DnfExpression.Format(resolver.Resolve(term)));
            // Ties the two outcomes together: a term is listed in UnknownTerms exactly when it
            // resolves to NEVER. The "mapper:unheard-of" row is the only one here that does.
            Assert.Equal(formatted == "NEVER", resolver.UnknownTerms.Contains(term));
        }

        /// <summary>
        /// Rows are tab-separated. S sets the start room and node. N maps a node to one or more
        /// rooms. D gives a door id, its source node, the target room, the target door and a logic
        /// expression. The Aa_02@r logic is cut off on purpose, and Tut_01@ll is a start exit.
        /// </summary>
        private static readonly string[] DoorLines =
        {
            "# 小门图", "S\tstartRoom\tAa_01", "S\tstartNode\tAa_01#main",
            "N\tAa_01#main\tAa_01", "N\tAa_02#main\tAa_02", "N\tAa_03#main\tAa_03",
            "N\tAa#region\tAa_01 | Aa_02 | Aa_03", "N\tBb#region\tBb_01",
            "D\tAa_01@r\tAa_01#main\tAa_02\tAa_02@l\t二段跳",
            "D\tAa_02@l\tAa_02#main\tAa_01\tAa_01@r\tTRUE",
            "D\tAa_02@r\tAa_02#main\tAa_03\tAa_03@l\troom:Aa_01 + (",
            "D\tTut_01@ll\tAa_01#main\tAa_01\tAa_01@x\tNEVER",
        };

        [Fact]
        public void DoorGraphLoadsRowsClosesMalformedEdgesAndAppliesStartOverrides()
        {
            var graph = DoorLogicGraph.LoadLines(DoorLines);
            // The unfinished expression on Aa_02@r is counted once and its door loads with a Never
            // gate, so the edge stays shut rather than failing the whole load.
            Assert.Equal(1, graph.ParseFailures);
            Assert.Equal(GateKind.Never, graph.Doors["Aa_02@r"].Gate.Kind);
            // The start override replaces the row's NEVER with TRUE and marks the door as usable
            // from any partition.
            Assert.Equal("TRUE", graph.Doors["Tut_01@ll"].LogicText);
            Assert.True(graph.Doors["Tut_01@ll"].FromAnyPartition);
            // The region node "Aa#region" is filed under the key "Aa", not under each room its row
            // lists, so RoomNodes["Aa_01"] holds only "Aa_01#main".
            Assert.Equal(new[] { "Aa_01#main", "Aa#region" }, graph.RoomNodes["Aa_01"].Concat(graph.RoomNodes["Aa"]));
            Assert.Null(DoorLogicGraph.LoadLines(null));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DoorReachabilityFollowsGatedDoorsAndJudgesSlotsByTheirRoom(bool foreignSlots)
        {
            var graph = DoorLogicGraph.LoadLines(DoorLines);
            var regions = new[] { Reg("Aa", start: true), Reg("Bb"), Reg("Cc") };
            var jump = new ItemSlot { Id = "jump", RoomId = "Aa_01", Region = regions[0] };
            var cold = new ItemSlot { Id = "cold", RoomId = "Aa_02", Region = regions[0], AccessGate = Gate.ColdGate() };
            var far = new ItemSlot { Id = "far", RoomId = "Aa_03", Region = regions[0], AccessGate = Gate.ColdGate() };
            var all = new List<ItemSlot> { jump, cold, far };
            // Both cases must give the same results, whether the slots are passed as the known
            // list or left out of it.
            var known = foreignSlots ? new List<ItemSlot>() : all;   // slots outside the list take the one-shot solve

            var none = DoorReachability.Compute(new Dictionary<ItemSlot, Item>(), known, graph, regions, false);
            // With no items, the Aa_01@r door, whose logic term resolves to DoubleJump, stays shut
            // and Aa_02 is not reached.
            Assert.DoesNotContain("Aa_02", none.ReachedRoomIds);

            var r = DoorReachability.Compute(new Dictionary<ItemSlot, Item>
            {
                [jump] = Ability(AbilityId.DoubleJump), [cold] = Ability(AbilityId.Dash), [far] = Ability(AbilityId.Dash),
            }, known, graph, regions, false);
            // The region node key "Aa" counts among the reached ids alongside the rooms.
            // DoubleJump from "jump" opens Aa_01 to Aa_02, and the open Aa_02@l leads back.
            Assert.Equal(new[] { "Aa", "Aa_01", "Aa_02" }, r.ReachedRoomIds);
            Assert.Equal(new[] { "Aa_03", "Bb" }, r.UnreachedRoomIds);            // the malformed edge stays closed
            // "cold" sits in a reached room but no Cold item is placed, so it is blocked. "far"
            // has the same gate but lies in an unreached room, so it is not listed as blocked.
            Assert.Equal(new[] { "cold" }, r.BlockedSlotIds);                    // "far" is in an unreached room
            Assert.Equal(new[] { "Aa" }, r.ReachedRegionIds);
            Assert.Equal(new[] { "Bb" }, r.UnreachedRegionIds);                  // Cc has no node in the graph
        }

        // ---- Region reachability ----

        private static Region[] RegionWorld()
        {
            var regions = new[] { Reg("St", start: true), Reg("Ra", Gate.AbilityGate(AbilityId.Dash)), Reg("Rb", Gate.ColdGate()), Reg("Dr", dream: true) };
            new SceneGraphBuilder(regions).Build(new[] { "St_1|a|Ra_1|b", "Ra_1|c|Rb_1|d", "Ra_2|e|Ra_1|f", "Zz_1|g|St_1|h", "[dynamic]|i|Rb_1|j" });
            return regions;
        }

        [Fact]
        public void RegionReachabilityOpensNeighboursWhoseEntryGateIsMet()
        {
            var regions = RegionWorld();
            Assert.Equal(new[] { "Rb" }, regions[1].AdjacentRegionIds.Except(new[] { "St" }));
            var s1 = new ItemSlot { Id = "s1", Region = regions[0] };
            var s2 = new ItemSlot { Id = "s2", Region = regions[1] };
            var s3 = new ItemSlot { Id = "s3", Region = regions[3], AccessGate = Gate.ItemGate("Key") };
            var analyzer = new ReachabilityAnalyzer(regions);

            // Dash from the start slot opens Ra. The Cold item found in Ra then opens Rb, so every
            // region is reached.
            var full = analyzer.Compute(new Dictionary<ItemSlot, Item> { [s1] = Ability(AbilityId.Dash), [s2] = new Item { Kind = ItemKind.Cold } });
            Assert.True(full.AllReached);
            var partial = analyzer.Compute(new Dictionary<ItemSlot, Item> { [s1] = Ability(AbilityId.Dash), [s3] = new Item { Kind = ItemKind.Cold } });
            // Dr is reached with no link to it, because it is a dream region. Its slot s3 needs
            // "Key", which nobody holds, so its Cold is never taken and Rb stays shut.
            Assert.Equal(new[] { "St", "Ra", "Dr" }, partial.ReachedRegionIds);
            Assert.Equal(new[] { "Rb" }, partial.UnreachedRegionIds);
            Assert.Equal(new[] { "s3" }, partial.BlockedSlotIds);

            // A slot whose gate opens on an item found later in the same round, with no region left to open.
            var alone = Reg("St", start: true);
            var gated = new ItemSlot { Id = "g", Region = alone, AccessGate = Gate.AbilityGate(AbilityId.Dash) };
            var later = new Dictionary<ItemSlot, Item> { [gated] = Ability(AbilityId.Swim), [new ItemSlot { Id = "d", Region = alone }] = Ability(AbilityId.Dash) };
            // Which slot is visited first in a round is not fixed here. Even so, Swim is
            // collected, so slots are checked again after a new item arrives, even when no region
            // is left to open.
            Assert.True(new ReachabilityAnalyzer(new[] { alone }).Compute(later).State.HasAbility(AbilityId.Swim));
        }

        // ---- Room reachability ----

        private static readonly string[] RoomLines =
        {
            "# 房间", "Tut_01|a|Tut_02|b", "Tut_02|c|Bone_11|d", "Bone_12|e|Bone_13|f", "Xyz_1|g|Tut_01|h", "[dynamic]|i|Memory_71|j", "Tut_01|k",
        };

        [Fact]
        public void RoomGraphFindsComponentsOrphansDepthsAndTheStartFallback()
        {
            // Six rooms are counted: Tut_01, Tut_02, Bone_11, Bone_12, Bone_13 and Memory_71.
            // Xyz_1 and "[dynamic]" resolve to no region and are reported as unmapped. The
            // two-field "Tut_01|k" line adds no edge.
            var graph = RoomGraphBuilder.Build(RoomLines, new PrefixResolver(RegionsData.All), RegionsData.All);
            Assert.Equal(6, graph.RoomCount);
            Assert.Equal(new[] { "Xyz_1", "[dynamic]" }, graph.UnmappedScenes);
            Assert.Equal(new[] { "Bone_12", "Bone_13" }, graph.OrphanRoomIds);
            // Depth counts hops from the start room: Tut_01 to Tut_02 to Bone_11 is 2. Memory_71
            // sits at depth 0, having been reached only from "[dynamic]". The orphan pair, linked
            // only to each other, gets int.MaxValue.
            Assert.Equal(2, graph.DepthOf("Bone_11"));
            Assert.Equal(0, graph.DepthOf("Memory_71"));
            Assert.Equal(int.MaxValue, graph.DepthOf("Bone_12"));
            Assert.True(graph.RegionDepth.TryGetValue("Bone", out var boneDepth) && boneDepth == 2);

            // With no Tut_01 in the lines, the start room becomes Tut_05.
            var moved = RoomGraphBuilder.Build(new[] { "Tut_07|a|Tut_05|b" }, new PrefixResolver(RegionsData.All));
            Assert.Equal("Tut_05", moved.StartRoomId);
            Assert.Equal(0, RoomGraphBuilder.Build((string[])null, null).RoomCount);
        }

        [Fact]
        public void RoomReachabilityIsConnectivityUnlessRoomsCarryGates()
        {
            var regions = RegionsData.All;
            var graph = RoomGraphBuilder.Build(RoomLines, new PrefixResolver(regions), regions);
            var bone = regions.First(r => r.Id == "Bone");
            var inBone = new ItemSlot { Id = "b", RoomId = "Bone_11", Region = bone };
            var swim = new ItemSlot { Id = "m", RoomId = "Tut_02", AccessGate = Gate.AbilityGate(AbilityId.Swim) };
            var orphan = new ItemSlot { Id = "o", RoomId = "Bone_12", AccessGate = Gate.NeverGate() };
            var assignment = new Dictionary<ItemSlot, Item> { [inBone] = Ability(AbilityId.Dash), [swim] = Ability(AbilityId.Dash), [orphan] = Ability(AbilityId.Dash) };

            // Without a gate index, rooms open by connectivity alone. Only slot gates decide. "m"
            // needs Swim, which nobody holds, so it is blocked. "o" has a Never gate but lies in
            // an unreached orphan room, so it is not listed.
            var open = RoomReachability.Compute(assignment, null, graph, regions, false);
            Assert.Equal(new[] { "Bone_12", "Bone_13" }, open.UnreachedRoomIds);
            Assert.Contains("Bone", open.ReachedRegionIds);
            Assert.Equal(new[] { "m" }, open.BlockedSlotIds);
            Assert.True(open.State.HasAbility(AbilityId.Dash));
            // Swim from the Tut_01 slot opens "m" later in the same pass, so its NeedleThrow ends
            // up in the state.
            var swimLater = new Dictionary<ItemSlot, Item> { [swim] = Ability(AbilityId.NeedleThrow), [new ItemSlot { Id = "w", RoomId = "Tut_01" }] = Ability(AbilityId.Swim) };
            Assert.True(RoomReachability.Compute(swimLater, null, graph, regions, false).State.HasAbility(AbilityId.NeedleThrow));

            // Bone_11 takes Bone's own entry gate instance through the slot placed in it. Tut_02
            // has no gate, because the Swim slot there carries no region.
            var gates = RoomGateIndex.Build(graph, new List<ItemSlot> { inBone });
            Assert.Same(bone.EntryGate, gates.GateOf("Bone_11"));
            Assert.Null(gates.GateOf("Tut_02"));
            var gated = RoomReachability.Compute(assignment, null, graph, regions, false, null, gates);
            Assert.Contains("Bone_11", gated.UnreachedRoomIds);
            var granted = RoomReachability.Compute(assignment, null, graph, regions, false, new[] { Ability(AbilityId.NeedleThrow) }, gates);
            Assert.Contains("Bone_11", granted.ReachedRoomIds);
        }

        // ---- Sphere placement ----

        [Fact]
        public void SpherePlacementPutsTheKeyWhereItCanBeReached()
        {
            var regions = new[] { Reg("St", start: true), Reg("Ra", Gate.AbilityGate(AbilityId.Dash)) };
            regions[0].AdjacentRegionIds.Add("Ra");
            var start = new ItemSlot { Id = "start", Region = regions[0] };
            var slots = new List<ItemSlot> { start, new ItemSlot { Id = "a1", Region = regions[1] }, new ItemSlot { Id = "a2", Region = regions[1] } };
            var pool = new List<Item> { Ability(AbilityId.Swim), Ability(AbilityId.Dash), Ability(AbilityId.Parry) };

            // Ra needs Dash and only the start slot is reachable at first. For each of ten seeds,
            // Dash must land on the start slot and all three items must be placed.
            for (int seed = 0; seed < 10; seed++)
            {
                var place = new SpherePlacement(regions);
                Assert.True(place.TryPlace(slots, pool, out var assignment, false, new Random(seed)), place.LastFailureReason);
                Assert.Equal(AbilityId.Dash, assignment[start].AbilityId);
                Assert.Equal(3, assignment.Count);
            }
        }

        [Theory]
        [InlineData(2, "起步槽位不足")]
        [InlineData(1, "无槽可落")]
        [InlineData(0, "槽位或物品池为空")]
        public void SpherePlacementFailsWhenTheStartCannotHoldWhatIsNeeded(int startSlots, string reason)
        {
            // The region behind the start wants two items at once; only one start slot can take one.
            var regions = new[] { Reg("St", start: true), Reg("Ra", Gate.And(Gate.AbilityGate(AbilityId.Dash), Gate.AbilityGate(AbilityId.Swim))) };
            regions[0].AdjacentRegionIds.Add("Ra");
            // At least one start slot is built even in the 0 case, which passes null instead of
            // the list to reach the empty-input reason.
            var slots = Enumerable.Range(0, Math.Max(startSlots, 1)).Select(i => new ItemSlot { Id = "s" + i, Region = regions[0] }).ToList();
            slots.Add(new ItemSlot { Id = "a", Region = regions[1] });
            // With two start slots, only Parry items are in the pool, so nothing can open Ra. With
            // one, Ra needs both Dash and Swim, but one start slot can hold just one. Each case
            // expects its own reason text.
            var pool = startSlots == 2
                ? new List<Item> { Ability(AbilityId.Parry), Ability(AbilityId.Parry), Ability(AbilityId.Parry) }
                : new List<Item> { Ability(AbilityId.Dash), Ability(AbilityId.Swim) };

            var place = new SpherePlacement(regions);
            Assert.False(place.TryPlace(startSlots == 0 ? null : slots, pool, out _, false, new Random(1)));
            Assert.Contains(reason, place.LastFailureReason);
        }

        [Theory]
        [InlineData(ItemKind.Permission, "Dash_L", 1)]
        [InlineData(ItemKind.Permission, "Walljump_R", 1)]
        [InlineData(ItemKind.NamedItem, "SimpleKey", 2)]
        [InlineData(ItemKind.NamedItem, "Other", 4)]
        [InlineData(ItemKind.Cold, null, 1)]
        public void ItemTiersRankPoolItems(ItemKind kind, string id, int tier)
        {
            // The item carries the same id as both its permission id and its name. Permissions and
            // Cold rank 1, SimpleKey ranks 2 and any other named item ranks 4.
            Assert.Equal(tier, ItemTiers.Resolve(new Item { Kind = kind, PermissionId = id, ItemName = id }));
        }

        // ---- Dead-seed detector ----

        [Fact]
        public void DeadSeedDetectorExemptsDataGapRoomsAndReportsTheFirstCause()
        {
            var regions = RegionsData.All;
            var graph = RoomGraphBuilder.Build(RoomLines, new PrefixResolver(regions), regions);
            var blocked = new ItemSlot { Id = "gated", RoomId = "Tut_02", AccessGate = Gate.ColdGate() };
            var free = new ItemSlot { Id = "free", RoomId = "Tut_01" };
            var omitted = new ItemSlot { Id = "lost", RoomId = "Greymoor_99" };
            var detector = new DeadSeedDetector(regions, graph, new List<ItemSlot> { blocked, free, omitted });

            // A null assignment is judged before any graph work and gets a fixed reason.
            Assert.Equal("分配为空（放置失败）", detector.Evaluate(null).Reason);
            // Gaps are the orphan rooms plus Greymoor_99, a slot's room that the graph does not
            // know.
            Assert.Equal(new[] { "Bone_12", "Bone_13", "Greymoor_99" }, detector.Gaps.GapRoomIds);

            // Cold from the free slot meets the gated slot's condition, so the seed lives. Only
            // the orphan rooms are listed as exempt, not Greymoor_99.
            var live = detector.Evaluate(new Dictionary<ItemSlot, Item> { [free] = new Item { Kind = ItemKind.Cold }, [blocked] = Ability(AbilityId.Dash) });
            Assert.False(live.IsDead);
            Assert.Equal(new[] { "Bone_12", "Bone_13" }, live.ExemptRooms);
            var dead = detector.Evaluate(new Dictionary<ItemSlot, Item> { [blocked] = Ability(AbilityId.Dash) });
            // Without the Cold item, the reason gives the blocked-slot count in parentheses and
            // then the slot ids.
            Assert.Equal("点位条件不可达 (1): gated", dead.Reason);

            var regionMode = new DeadSeedDetector(RegionWorld());
            var stuck = regionMode.Evaluate(new Dictionary<ItemSlot, Item>());
            Assert.True(stuck.IsDead);
            // With no items, Ra (needing Dash) and Rb (needing Cold) are both unreached. The dream
            // region Dr is not named.
            Assert.Equal("区域不可达: Ra, Rb", stuck.Reason);
        }

        // ---- Entry class ----

        [Fact]
        public void AMergedPairGivesTheSameAnswersInEitherOrder()
        {
            // The same link is written once in each direction. The merged graph must not depend on
            // which side is listed first, as shown by equal gap lists and equal scores for seeds 1
            // to 20.
            var cores = new[] { "Bone_11|r1|Dock_52|b1", "Dock_52|b1|Bone_11|r1" }.Select(line =>
            {
                var core = new global::PharloomCore.PharloomCore();
                core.MergeSceneConnections(new[] { line });
                return core;
            }).ToArray();
            Assert.Equal(cores[0].Detector.Gaps.GapRoomIds, cores[1].Detector.Gaps.GapRoomIds);
            Assert.Equal(Enumerable.Range(1, 20).Select(s => cores[0].ScoreSeed(s, false)), Enumerable.Range(1, 20).Select(s => cores[1].ScoreSeed(s, false)));
        }
    }
}
