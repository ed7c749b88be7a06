/*
 * Finds the rooms that cannot be reached at room precision and reports them as exempt. Compute
 * counts item slots per room, collects the graph's invalid components as orphan groups, and marks
 * slot rooms that have no adjacency entry and are neither the start room nor a dream-region room
 * as omitted. It then keeps the slot counts of only those gap rooms. The RoomGapSet constructor
 * merges orphan and omitted rooms into one ordinally sorted list, which IsGapRoom binary-searches.
 * RoomGapReport prints a gap set once per process, until Reset clears the flag.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// One invalid graph component: its rooms in the order the component lists them, the total of
    /// their slot counts, and the distinct region ids of those rooms, sorted ordinally.
    /// </summary>
    public class RoomGapComponent
    {
        public List<string> Rooms { get; } = new List<string>();

        public int SlotCount { get; set; }

        public int Count => Rooms.Count;

        public List<string> RegionIds { get; } = new List<string>();
    }

    public class RoomGapSet
    {
        public RoomGraph RoomGraph { get; }
        public IReadOnlyList<RoomGapComponent> OrphanComponents { get; }
        public IReadOnlyList<string> OrphanRoomIds { get; }
        public IReadOnlyList<string> OmittedRoomIds { get; }
        public IReadOnlyList<string> GapRoomIds { get; }
        public IReadOnlyDictionary<string, int> RoomSlotCounts { get; }
        /// <summary>
        /// Room counts are list lengths. ExemptRoomCount is the deduplicated merged list, while
        /// ExemptSlotCount adds the two slot totals.
        /// </summary>
        public int OrphanRoomCount => OrphanRoomIds.Count;
        public int OmittedRoomCount => OmittedRoomIds.Count;
        public int ExemptRoomCount => GapRoomIds.Count;
        public int OrphanSlotCount { get; }
        public int OmittedSlotCount { get; }
        public int ExemptSlotCount { get; }
        public bool IsEmpty => GapRoomIds.Count == 0;

        private RoomGapSet(RoomGraph graph,
            IReadOnlyList<RoomGapComponent> orphanComponents,
            IReadOnlyList<string> orphanRooms,
            IReadOnlyList<string> omittedRooms,
            IReadOnlyDictionary<string, int> slotCounts,
            int orphanSlotCount,
            int omittedSlotCount)
        {
            RoomGraph = graph;
            OrphanComponents = orphanComponents;
            OrphanRoomIds = orphanRooms;
            OmittedRoomIds = omittedRooms;
            RoomSlotCounts = slotCounts;

            // Merges orphan rooms with omitted rooms and drops duplicates. For example, orphan [B,
            // D] and omitted [A, D] give [A, B, D].
            List<string> gap = new List<string>(orphanRooms);
            HashSet<string> seen = new HashSet<string>(orphanRooms, StringComparer.Ordinal);
            foreach (string room in omittedRooms)
            {
                if (seen.Add(room))
                {
                    gap.Add(room);
                }
            }
            // The ordinal sort is required: IsGapRoom binary-searches this list with
            // string.CompareOrdinal, so any other order would make lookups miss.
            gap.Sort(StringComparer.Ordinal);
            GapRoomIds = gap;

            OrphanSlotCount = orphanSlotCount;
            OmittedSlotCount = omittedSlotCount;
            ExemptSlotCount = orphanSlotCount + omittedSlotCount;
        }

        /// <summary>
        /// Binary search over GapRoomIds. It returns false for a null id or an empty list.
        /// </summary>
        public bool IsGapRoom(string roomId)
        {
            if (roomId == null || GapRoomIds.Count == 0)
            {
                return false;
            }
            int lo = 0, hi = GapRoomIds.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                int cmp = string.CompareOrdinal(roomId, GapRoomIds[mid]);
                if (cmp == 0)
                {
                    return true;
                }
                if (cmp < 0)
                {
                    hi = mid - 1;
                }
                else
                {
                    lo = mid + 1;
                }
            }
            return false;
        }

        /// <summary>
        /// RoomSlotCounts only holds gap rooms, so any other room, or a null id, yields 0.
        /// </summary>
        public int SlotCountOf(string roomId)
        {
            if (roomId == null || !RoomSlotCounts.TryGetValue(roomId, out int count))
            {
                return 0;
            }
            return count;
        }

        /// <summary>
        /// Returns null when the graph is null. A null slot collection gives orphan groups with
        /// zero slots and no omitted rooms.
        /// </summary>
        public static RoomGapSet Compute(RoomGraph graph, Region[] regions, IReadOnlyCollection<ItemSlot> slots)
        {
            if (graph == null)
            {
                return null;
            }

            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            HashSet<string> slotRooms = new HashSet<string>(StringComparer.Ordinal);
            if (slots != null)
            {
                foreach (ItemSlot slot in slots)
                {
                    // Slots that are null or have no room id are ignored for counting and
                    // omission.
                    if (slot == null || string.IsNullOrEmpty(slot.RoomId))
                    {
                        continue;
                    }
                    slotRooms.Add(slot.RoomId);
                    // A missing key leaves value at 0. For example, slots in rooms X, X and Y give
                    // counts X=2 and Y=1.
                    counts.TryGetValue(slot.RoomId, out int value);
                    counts[slot.RoomId] = value + 1;
                }
            }

            List<RoomGapComponent> orphanComponents = new List<RoomGapComponent>();
            int orphanSlotCount = 0;
            // The orphan room list is taken from the graph as is, separately from the rooms
            // gathered from the invalid components below.
            IReadOnlyList<string> orphanRooms = graph.OrphanRoomIds;
            foreach (RoomComponent component in graph.Components)
            {
                // Only invalid components become orphan groups.
                if (component.IsValid)
                {
                    continue;
                }

                RoomGapComponent gapComponent = new RoomGapComponent();
                HashSet<string> componentRegions = new HashSet<string>(StringComparer.Ordinal);
                foreach (string room in component.Rooms)
                {
                    gapComponent.Rooms.Add(room);
                    if (counts.TryGetValue(room, out int roomCount))
                    {
                        gapComponent.SlotCount += roomCount;
                    }
                    // Rooms without a region mapping still count toward rooms and slots but add no
                    // region id.
                    if (graph.RoomToRegion.TryGetValue(room, out string region))
                    {
                        componentRegions.Add(region);
                    }
                }
                gapComponent.RegionIds.AddRange(componentRegions);
                gapComponent.RegionIds.Sort(StringComparer.Ordinal);
                orphanSlotCount += gapComponent.SlotCount;
                orphanComponents.Add(gapComponent);
            }

            List<string> omittedRooms = new List<string>();
            int omittedSlotCount = 0;
            // The omitted check runs only when at least one slot names a room.
            if (slots != null && slotRooms.Count > 0)
            {
                HashSet<string> knownWorld = new HashSet<string>(StringComparer.Ordinal);
                if (!string.IsNullOrEmpty(graph.StartRoomId))
                {
                    knownWorld.Add(graph.StartRoomId);
                }
                // The start room and dream-region rooms are treated as known even without
                // adjacency, so their slots are never marked omitted.
                foreach (string dreamRoom in RoomGraph.DreamRegionRooms(regions, graph))
                {
                    knownWorld.Add(dreamRoom);
                }
                foreach (string room in slotRooms)
                {
                    // A slot room that is absent from the adjacency and not known is omitted, and
                    // all its slots join the omitted total.
                    if (!graph.Adjacency.ContainsKey(room) && !knownWorld.Contains(room))
                    {
                        omittedRooms.Add(room);
                        counts.TryGetValue(room, out int roomCount);
                        omittedSlotCount += roomCount;
                    }
                }
                omittedRooms.Sort(StringComparer.Ordinal);
            }

            // Restricts the per-room counts to gap rooms. A gap room with no slots gets no entry,
            // and SlotCountOf reports 0 for it.
            HashSet<string> gapSet = new HashSet<string>(orphanRooms, StringComparer.Ordinal);
            foreach (string room in omittedRooms)
            {
                gapSet.Add(room);
            }
            Dictionary<string, int> gapCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> kv in counts)
            {
                if (gapSet.Contains(kv.Key))
                {
                    gapCounts[kv.Key] = kv.Value;
                }
            }

            return new RoomGapSet(
                graph,
                orphanComponents,
                orphanRooms,
                omittedRooms.Count > 0 ? (IReadOnlyList<string>)omittedRooms : EmptyRooms,
                gapCounts,
                orphanSlotCount,
                omittedSlotCount);
        }

        private static readonly string[] EmptyRooms = new string[0];
    }

    /// <summary>
    /// Console reporting of a gap set. It is guarded by a static flag, so it prints only once until
    /// Reset is called.
    /// </summary>
    public static class RoomGapReport
    {
        private static bool _warned;

        public static bool Warned => _warned;

        public static void Reset()
        {
            _warned = false;
        }

        /// <summary>
        /// A null set returns without using up the warning. The flag is set before printing, so
        /// even an empty set uses it up.
        /// </summary>
        public static void WarnOnce(RoomGapSet gaps)
        {
            if (gaps == null || _warned)
            {
                return;
            }
            _warned = true;

            // An empty set prints a single line and nothing else.
            if (gaps.IsEmpty)
            {
                Console.WriteLine("[RoomPrecision] 数据缺口核验：无缺口房间，房间精度按全房间严格判定。");
                return;
            }

            // Summary line: orphan group count, orphan room count, omitted rooms and slots, then
            // the exempt totals.
            Console.WriteLine("[RoomPrecision] 数据缺口豁免：孤儿分量 " + gaps.OrphanComponents.Count + " 组/共 " +
                gaps.OrphanRoomCount + " 房；缺节点 " + gaps.OmittedRoomCount + " 房/" + gaps.OmittedSlotCount +
                " 点位；合计豁免 " + gaps.ExemptRoomCount + " 房/" + gaps.ExemptSlotCount + " 点位");
            // Prints one line per orphan group, numbered from 1, with its region ids, followed by
            // its rooms.
            for (int index = 0; index < gaps.OrphanComponents.Count; index++)
            {
                RoomGapComponent component = gaps.OrphanComponents[index];
                Console.WriteLine("[RoomPrecision]   孤儿分量 #" + (index + 1) + "：" + component.Count +
                    " 房/" + component.SlotCount + " 点位，区域=[" + string.Join(",", component.RegionIds) + "]");
                Console.WriteLine("[RoomPrecision]     房间=" + Describe(gaps, component.Rooms));
            }
            Console.WriteLine("[RoomPrecision]   缺节点房间=" + Describe(gaps, gaps.OmittedRoomIds));
            Console.WriteLine("[RoomPrecision]   说明：以上房间在 场景连接.txt 中缺边/缺节点，房间精度下恒不可达；死种评定豁免（不计死种），但放置可达性不放宽——放置器照常不向这些房间的点位投放物品。");
        }

        /// <summary>
        /// Joins room ids with ", " and appends a parenthesised slot count only to rooms that have
        /// slots, e.g. "A(2…), B".
        /// </summary>
        private static string Describe(RoomGapSet gaps, IReadOnlyList<string> rooms)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int index = 0; index < rooms.Count; index++)
            {
                if (index > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(rooms[index]);
                int slots = gaps.SlotCountOf(rooms[index]);
                if (slots > 0)
                {
                    sb.Append('(').Append(slots).Append("点位)");
                }
            }
            return sb.ToString();
        }
    }
}
