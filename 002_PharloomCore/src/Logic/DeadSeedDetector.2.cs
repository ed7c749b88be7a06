/*
 * Decides whether a complete slot-to-item assignment is a dead seed. The constructor builds a
 * reachability analyzer and a room gap set once, from the same regions and optional room graph.
 * Evaluate runs the analyzer on the assignment and copies its reached, unreached and blocked lists
 * into a SeedVerdict. It then applies three checks in a fixed order: fixed slots, unreached areas,
 * blocked slot conditions. The first check that fails decides the verdict and its reason. In room
 * mode, unreached rooms that belong to the gap set are moved to an exempt list instead of making
 * the seed dead.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 死种判定：用可达性分析回答“以这份布局从开局出发能否触达全部区域”。
    /// 判死条件：
    ///  - 固定点（阿里亚德蛛攀术等）在分配后必须仍是其原始物品；
    ///  - 任一区域/房间不可达（房间模式统计“到达的房间”，区域模式统计“到达的区域”）；
    ///    数据缺口房间豁免，不计死种；
    ///  - 任一点位条件在已分配物品下不可达。
    /// </summary>
    public class DeadSeedDetector
    {
        private readonly ReachabilityAnalyzer _analyzer;
        private readonly RoomGapSet _gaps;

        public DeadSeedDetector(Region[] regions, RoomGraph roomGraph = null)
        {
            _analyzer = new ReachabilityAnalyzer(regions, roomGraph);
            // The gap set is computed once, even when roomGraph is null, and is null-checked
            // before use in Evaluate.
            _gaps = RoomGapSet.Compute(roomGraph, regions, exemptRegionData: null);
        }

        public bool RoomPrecision { get { return _analyzer.RoomPrecision; } }

        /// <summary>
        /// 房图数据缺口集。
        /// </summary>
        public RoomGapSet Gaps { get { return _gaps; } }

        public SeedVerdict Evaluate(IReadOnlyDictionary<ItemSlot, Item> assignment, bool fullRandomMode = false)
        {
            var verdict = new SeedVerdict { RoomMode = _analyzer.RoomPrecision };
            // A null assignment comes back dead at once, with no reach counts or lists filled in.
            if (assignment == null)
            {
                verdict.IsDead = true;
                verdict.Reason = "分配为空（放置失败）";
                return verdict;
            }

            ReachabilityResult result = _analyzer.Compute(assignment, fullRandomMode, null);
            // With room precision on but no room graph, TotalCount is 0, so ReachedCount may
            // exceed it.
            verdict.ReachedCount = RoomPrecision ? result.ReachedRoomIds.Count : result.ReachedRegionIds.Count;
            verdict.TotalCount = RoomPrecision
                ? (_analyzer.RoomGraph != null ? _analyzer.RoomGraph.RoomCount : 0)
                : _analyzer.Regions.Length;
            // The lists are filled before any check runs, so a seed that is dead because of a
            // fixed slot still carries full reachability data.
            verdict.ReachedRegions.AddRange(result.ReachedRegionIds);
            verdict.UnreachedRegions.AddRange(result.UnreachedRegionIds);
            verdict.ReachedRooms.AddRange(result.ReachedRoomIds);
            verdict.BlockedSlotIds.AddRange(result.BlockedSlotIds);

            // 房间模式：属于数据缺口的不可达房间豁免，其余计入不可达。
            if (RoomPrecision)
            {
                verdict.GapRoomIds = _gaps != null ? _gaps.GapRoomIds : null;
                foreach (string roomId in result.UnreachedRoomIds)
                {
                    if (_gaps != null && _gaps.IsGapRoom(roomId))
                        verdict.ExemptRooms.Add(roomId);
                    else
                        verdict.UnreachedRooms.Add(roomId);
                }
            }
            else
            {
                // In region mode, unreached rooms are listed without gap exemption and play no
                // part in the verdict.
                verdict.UnreachedRooms.AddRange(result.UnreachedRoomIds);
            }

            // 固定点：任一被改动 -> 死种
            string fixedViolation = FindFixedViolation(assignment);
            // Fixed-slot tampering is checked before reachability, so its reason wins even when
            // areas are also unreached.
            if (fixedViolation != null)
            {
                verdict.IsDead = true;
                verdict.Reason = "固定点缺失: " + fixedViolation;
                return verdict;
            }

            // Room mode counts only non-exempt rooms. For example, with 3 unreached rooms of which
            // 2 are gaps, 1 remains and the seed is dead; if all 3 are gaps, the seed passes this
            // check.
            if (RoomPrecision ? verdict.UnreachedRooms.Count > 0 : !result.AllReached)
            {
                verdict.IsDead = true;
                if (RoomPrecision)
                    verdict.Reason = "房间不可达 (" + verdict.UnreachedRooms.Count + "): " + string.Join(", ", verdict.UnreachedRooms) + ExemptSuffix(verdict);
                else
                    verdict.Reason = "区域不可达: " + string.Join(", ", result.UnreachedRegionIds);
                return verdict;
            }

            // This runs only once every area is reached, so blocked slots are the last reason a
            // seed can be dead.
            if (!result.AllPointsAccessible)
            {
                verdict.IsDead = true;
                verdict.Reason = "点位条件不可达 (" + result.BlockedSlotIds.Count + "): " + string.Join(", ", result.BlockedSlotIds);
                return verdict;
            }

            verdict.IsDead = false;
            return verdict;
        }

        private static string ExemptSuffix(SeedVerdict verdict)
        {
            // Returns an empty suffix when no gap room was exempted, so the reason then ends at
            // the room list.
            if (verdict.ExemptRooms.Count <= 0)
                return string.Empty;
            return "；另有 " + verdict.ExemptRooms.Count + " 个数据缺口房间豁免（不计死种）: " + string.Join(", ", verdict.ExemptRooms);
        }

        /// <summary>
        /// Only fixed slots present in the assignment are examined, and the first mismatch in
        /// enumeration order is reported. Returns null when every fixed slot matches, which
        /// includes the case where there are none.
        /// </summary>
        private static string FindFixedViolation(IReadOnlyDictionary<ItemSlot, Item> assignment)
        {
            foreach (KeyValuePair<ItemSlot, Item> kv in assignment)
            {
                if (!kv.Key.IsFixed)
                    continue;
                ItemSlot slot = kv.Key;
                Item item = kv.Value;
                if (!MatchesFixed(slot, item))
                    return slot.Id + " 固定物品被篡改";
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the same item shapes that FixedAssignments places, so the two must change
        /// together. A fixed slot whose ID is none of the three constants never matches and is
        /// reported as tampered.
        /// </summary>
        private static bool MatchesFixed(ItemSlot slot, Item item)
        {
            if (slot.Id == FixedAssignments.ArboriumWalljumpSlot)
                return item.Kind == ItemKind.Ability && item.AbilityId == AbilityId.Walljump;
            if (slot.Id == FixedAssignments.ArboriumWalljumpLeftSlot)
                return item.Kind == ItemKind.Permission
                       && item.PermissionId == "Walljump_" + SideMapping.EngineSuffix(PermissionSide.Left)
                       && item.AbilityId == AbilityId.Walljump;
            if (slot.Id == FixedAssignments.ArboriumWalljumpRightSlot)
                return item.Kind == ItemKind.Permission
                       && item.PermissionId == "Walljump_" + SideMapping.EngineSuffix(PermissionSide.Right)
                       && item.AbilityId == AbilityId.Walljump;
            return false;
        }
    }
}
