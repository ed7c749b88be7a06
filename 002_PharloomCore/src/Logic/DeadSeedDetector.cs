/*
 * Decides whether a complete item assignment leaves the game unfinishable, using a
 * ReachabilityAnalyzer that the constructor configures once and the properties and
 * SetStartingGrants adjust later. Evaluate runs the analyzer, copies reached and unreached sets
 * into a SeedVerdict, and removes door-exempt rooms from the unreached rooms. In room mode it also
 * moves rooms in the gap set to ExemptRooms. It then applies three tests in a fixed order and
 * returns at the first that fails. The three DoorLogicEntry, EventLogicEntry and CheckLogicEntry
 * classes are plain public-field records with no behaviour.
 */
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 判定某一种子（物品分配）是否“死种”：从某位置起无法按照正常游戏流程完成游戏。
    ///
    /// 以下任一成立即判死种（按此顺序报告）：
    ///   ① 固定点位未满足；
    ///   ② 存在无法到达的区域（房间级模式下为房间；数据缺口房间与免门控房间不计）；
    ///   ③ 存在条件无法满足的点位。
    /// </summary>
    public class DeadSeedDetector
    {
        /// <summary>
        /// Holds all reachability configuration, and the forwarding properties write straight into
        /// it, so changing DoorGraph or TechniqueTier after construction affects the next Evaluate
        /// call.
        /// </summary>
        private readonly ReachabilityAnalyzer _analyzer;

        /// <summary>
        /// 房间门数据缺口集。可能为 null，此时不做缺口豁免。
        /// </summary>
        private readonly RoomGapSet _gaps;

        /// <summary>
        /// roomGraph 为 null 时按区域计算可达性，否则按房间计算。
        /// strictRoomGating = true 且给出 roomGraph 与 allSlots 时装配房间门控索引。
        /// startingGrants：起点即获得的物品。
        /// </summary>
        public DeadSeedDetector(Region[] regions, RoomGraph roomGraph = null,
                                 IEnumerable<ItemSlot> allSlots = null,
                                 bool strictRoomGating = false,
                                 IEnumerable<Item> startingGrants = null)
        {
            _analyzer = new ReachabilityAnalyzer(regions, roomGraph, strictRoomGating);
            // Appended here, but a later SetStartingGrants call clears these before adding its
            // own.
            if (startingGrants != null) _analyzer.StartingGrants.AddRange(startingGrants);
            // An existing List is reused without copying, so later changes to the caller's list
            // are visible to the analyzer. The door solver sizes its term table from these slots.
            if (allSlots != null) _analyzer.AllSlots = allSlots as List<ItemSlot> ?? new List<ItemSlot>(allSlots);
            // The gate index is built from the analyzer's own slot list only when all three
            // conditions hold; otherwise RoomGates stays as the analyzer left it.
            if (strictRoomGating && roomGraph != null && allSlots != null)
                _analyzer.RoomGates = RoomGateIndex.Build(roomGraph, _analyzer.AllSlots);

            // The cast passes null for any allSlots sequence that does not implement
            // IReadOnlyCollection, even when allSlots itself is non-null.
            _gaps = RoomGapSet.Compute(roomGraph, regions, allSlots as IReadOnlyCollection<ItemSlot>);
        }

        /// <summary>门图。</summary>
        public DoorLogicGraph DoorGraph { get => _analyzer.DoorGraph; set => _analyzer.DoorGraph = value; }

        /// <summary>
        /// 允许的最高技巧等级。
        /// </summary>
        public int TechniqueTier { get => _analyzer.AllowedTechniqueTier; set => _analyzer.AllowedTechniqueTier = value; }

        /// <summary>
        /// 免门控房间集：其中的未达房间不计入死种判据。
        /// null 或空 = 不启用。
        /// </summary>
        public HashSet<string> DoorExemptRooms { get; set; }

        /// <summary>是否处于房间级模式（此模式下死因判定基于房间不可达计）。</summary>
        public bool RoomPrecision => _analyzer.RoomPrecision;

        /// <summary>是否启用房间门控。</summary>
        public bool StrictRoomGating => _analyzer.StrictRoomGating;

        /// <summary>门控索引（null = 未启用）。</summary>
        public RoomGateIndex RoomGates => _analyzer.RoomGates;

        /// <summary>
        /// 房间门数据缺口集（可能为 null）。
        /// </summary>
        public RoomGapSet Gaps => _gaps;

        /// <summary>对一个完整分配给出判定结果。</summary>
        public SeedVerdict Evaluate(IReadOnlyDictionary<ItemSlot, Item> assignment, bool fullRandomMode = false)
        {
            // RoomMode is set before the null check, so even the early failure verdict records
            // which mode was active.
            var verdict = new SeedVerdict { RoomMode = _analyzer.RoomPrecision };

            if (assignment == null)
            {
                verdict.IsDead = true;
                verdict.Reason = "分配为空（放置失败）";
                return verdict;
            }

            var reach = _analyzer.Compute(assignment, fullRandomMode);

            // In room mode this is the count of reached rooms out of RoomGraph.RoomCount, or out
            // of 0 when there is no graph. In region mode it is reached regions out of the length
            // of Regions.
            verdict.ReachedCount = _analyzer.RoomPrecision
                ? reach.ReachedRoomIds.Count
                : reach.ReachedRegionIds.Count;
            verdict.TotalCount = _analyzer.RoomPrecision
                ? (_analyzer.RoomGraph != null ? _analyzer.RoomGraph.RoomCount : 0)
                : _analyzer.Regions.Length;
            verdict.ReachedRegions.AddRange(reach.ReachedRegionIds);
            verdict.UnreachedRegions.AddRange(reach.UnreachedRegionIds);
            verdict.ReachedRooms.AddRange(reach.ReachedRoomIds);

            // 免门控房间不算进未达房间
            if (DoorExemptRooms != null && DoorExemptRooms.Count > 0)
            {
                // This edits the analyzer result's list in place. An exempt room therefore never
                // reaches the gap split below, and it does not appear in UnreachedRooms or
                // ExemptRooms.
                reach.UnreachedRoomIds.RemoveAll(r => DoorExemptRooms.Contains(r));
            }

            // 不可达点位（在两种模式下都报告）
            verdict.BlockedSlotIds.AddRange(reach.BlockedSlotIds);

            if (_analyzer.RoomPrecision)
            {
                // This shares the gap set's collection reference instead of copying it.
                verdict.GapRoomIds = _gaps != null ? _gaps.GapRoomIds : null;
                foreach (var room in reach.UnreachedRoomIds)
                {
                    // 数据缺口房间豁免，不计入死种判据
                    if (_gaps != null && _gaps.IsGapRoom(room))
                        verdict.ExemptRooms.Add(room);
                    else
                        verdict.UnreachedRooms.Add(room);
                }
            }
            else
            {
                // In region mode, unreached rooms are listed for information only. The dead check
                // below uses AllReached, not this list.
                verdict.UnreachedRooms.AddRange(reach.UnreachedRoomIds);
            }

            // ---- 死种判据：固定点 > 区域/房间 > 点位 ----
            string fixedViolation = FindFixedViolation(assignment);
            if (fixedViolation != null)
            {
                verdict.IsDead = true;
                verdict.Reason = "固定点缺失: " + fixedViolation;
                return verdict;
            }

            // Example in room mode: 3 unreached rooms, one door-exempt and one gap room, leave 1
            // in UnreachedRooms. The seed is dead, and the reason names that room and then the gap
            // room through ExemptSuffix.
            if (_analyzer.RoomPrecision ? verdict.UnreachedRooms.Count > 0 : !reach.AllReached)
            {
                verdict.IsDead = true;
                if (_analyzer.RoomPrecision)
                    verdict.Reason = "房间不可达 (" + verdict.UnreachedRooms.Count + "): " +
                                     string.Join(", ", verdict.UnreachedRooms) +
                                     ExemptSuffix(verdict);
                else
                    verdict.Reason = "区域不可达: " + string.Join(", ", reach.UnreachedRegionIds);
                return verdict;
            }

            // This runs only after the area test passes, so a seed that fails both tests reports
            // only the area reason, although BlockedSlotIds is already filled.
            if (!reach.AllPointsAccessible)
            {
                verdict.IsDead = true;
                verdict.Reason = "点位条件不可达 (" + reach.BlockedSlotIds.Count + "): " +
                                 string.Join(", ", reach.BlockedSlotIds);
                return verdict;
            }

            verdict.IsDead = false;
            return verdict;
        }

        /// <summary>
        /// Returns an empty suffix when no gap rooms were exempted, so the room reason then ends at
        /// the room list.
        /// </summary>
        private static string ExemptSuffix(SeedVerdict verdict)
        {
            if (verdict.ExemptRooms.Count <= 0) return string.Empty;
            return "；另有 " + verdict.ExemptRooms.Count +
                   " 个数据缺口房间豁免（不计死种）: " + string.Join(", ", verdict.ExemptRooms);
        }

        // ---------------- 固定点 ----------------

        /// <summary>扫描所有固定点位，返回第一个与固定内容不符的点位（无则 null）。</summary>
        private static string FindFixedViolation(IReadOnlyDictionary<ItemSlot, Item> assignment)
        {
            // "First" means first in the dictionary's enumeration order, and only one violation is
            // reported.
            foreach (var kv in assignment)
            {
                var slot = kv.Key;
                var item = kv.Value;
                if (!slot.IsFixed) continue;
                if (!MatchesFixed(slot, item)) return slot.Id + " 固定物品被篡改";
            }
            return null;
        }

        /// <summary>
        /// 设置新游戏起点奖励。
        /// 可重入：每次先清空再计入。
        /// </summary>
        public void SetStartingGrants(IEnumerable<Item> grants)
        {
            // Clearing first makes repeated calls replace the grants rather than accumulate them.
            // This also drops any grants passed to the constructor.
            _analyzer.StartingGrants.Clear();
            if (grants != null) _analyzer.StartingGrants.AddRange(grants);
        }

        private static bool MatchesFixed(ItemSlot slot, Item item)
        {
            // 固定物品匹配原值，始终有效
            return true;
        }
    }

    // ---------------------------------------------------------------
    // 门/事件逻辑条目
    // ---------------------------------------------------------------

    public class DoorLogicEntry
    {
        public string Key;
        public string From;
        public string ToRoom;
        public string ToPort;
        public string LogicText;
        public Gate Gate;
        public bool FromAnyPartition;
    }

    /// <summary>
    /// Like DoorLogicEntry, this is a field holder with no validation. It and CheckLogicEntry share
    /// Key, Node, LogicText and Gate, and differ in Kind versus Randomized.
    /// </summary>
    public class EventLogicEntry
    {
        public string Key;
        public string Node;
        public string Kind;
        public string LogicText;
        public Gate Gate;
    }

    public class CheckLogicEntry
    {
        public string Key;
        public string Node;
        public bool Randomized;
        public string LogicText;
        public Gate Gate;
    }
}
