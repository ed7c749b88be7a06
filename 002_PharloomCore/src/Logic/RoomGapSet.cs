/*
 * Works out which rooms of a room graph are data gaps. It takes the graph's OrphanRoomIds and one
 * RoomGapComponent for each component the graph marks not valid, and it adds "omitted" rooms:
 * rooms that hold item slots but have no adjacency entry and are neither the start room nor in a
 * dream region. Compute counts slots per room, assembles both groups and hands them to the private
 * constructor. The constructor merges the two room lists into the ordinally sorted GapRoomIds,
 * which IsGapRoom binary-searches.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class RoomGapSet
    {
        public RoomGraph RoomGraph { get; }

        public IReadOnlyList<RoomGapComponent> OrphanComponents { get; }

        public IReadOnlyList<string> OrphanRoomIds { get; }

        public IReadOnlyList<string> OmittedRoomIds { get; }

        public IReadOnlyList<string> GapRoomIds { get; }

        public IReadOnlyDictionary<string, int> RoomSlotCounts { get; }

        public int OrphanRoomCount => OrphanRoomIds.Count;

        public int OmittedRoomCount => OmittedRoomIds.Count;

        public int ExemptRoomCount => GapRoomIds.Count;

        /// <summary>
        /// This sums slots over the rooms of the invalid components, not over OrphanRoomIds,
        /// because the two come from separate graph properties.
        /// </summary>
        public int OrphanSlotCount { get; }

        public int OmittedSlotCount { get; }

        public int ExemptSlotCount { get; }

        public bool IsEmpty => GapRoomIds.Count == 0;

        private RoomGapSet(
            RoomGraph graph,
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
            // Orphan rooms go in first, then each omitted room not already seen; e.g. orphans
            // {"B","A"} and omitted {"A","C"} give ["A","B","C"] after the sort.
            var merged = new List<string>(orphanRooms);
            var mergedSeen = new HashSet<string>(orphanRooms, StringComparer.Ordinal);
            foreach (string roomId in omittedRooms)
            {
                if (mergedSeen.Add(roomId))
                {
                    merged.Add(roomId);
                }
            }
            // IsGapRoom's binary search uses string.CompareOrdinal, so this list must stay sorted
            // with the same ordinal ordering.
            merged.Sort(StringComparer.Ordinal);
            GapRoomIds = merged;
            OrphanSlotCount = orphanSlotCount;
            OmittedSlotCount = omittedSlotCount;
            ExemptSlotCount = orphanSlotCount + omittedSlotCount;
        }

        /// <summary>
        /// Returns false for null or an empty set; otherwise it runs a binary search over the
        /// sorted GapRoomIds.
        /// </summary>
        public bool IsGapRoom(string roomId)
        {
            if (roomId == null || GapRoomIds.Count == 0)
            {
                return false;
            }
            int lo = 0;
            int hi = GapRoomIds.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                int compare = string.CompareOrdinal(roomId, GapRoomIds[mid]);
                if (compare == 0)
                {
                    return true;
                }
                if (compare < 0)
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

        public int SlotCountOf(string roomId)
        {
            // Null, unknown rooms and non-gap rooms all give 0, because RoomSlotCounts was
            // filtered to gap rooms in Compute.
            return roomId != null && RoomSlotCounts.TryGetValue(roomId, out int count) ? count : 0;
        }

        /// <summary>
        /// Returns null when there is no graph. A null slots collection still yields a set: orphan
        /// data comes from the graph alone, and the omitted list stays empty.
        /// </summary>
        public static RoomGapSet Compute(RoomGraph graph, Region[] regions,
            IReadOnlyCollection<ItemSlot> slots)
        {
            if (graph == null)
            {
                return null;
            }

            var slotCountByRoom = new Dictionary<string, int>(StringComparer.Ordinal);
            var roomsWithSlots = new HashSet<string>(StringComparer.Ordinal);
            if (slots != null)
            {
                foreach (ItemSlot slot in slots)
                {
                    // Slots without a room id count toward no room, so they can never make a room
                    // omitted.
                    if (slot == null || string.IsNullOrEmpty(slot.RoomId))
                    {
                        continue;
                    }
                    roomsWithSlots.Add(slot.RoomId);
                    slotCountByRoom.TryGetValue(slot.RoomId, out int existing);
                    slotCountByRoom[slot.RoomId] = existing + 1;
                }
            }

            var orphanComponents = new List<RoomGapComponent>();
            int orphanSlotCount = 0;
            IReadOnlyList<string> orphanRooms = graph.OrphanRoomIds;
            // Region ids are de-duplicated through a set and then sorted ordinally, and a room
            // with no RoomToRegion entry adds no region.
            foreach (RoomComponent component in graph.Components)
            {
                if (component.IsValid)
                {
                    continue;
                }
                var gap = new RoomGapComponent();
                var regionSeen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string roomId in component.Rooms)
                {
                    gap.Rooms.Add(roomId);
                    if (slotCountByRoom.TryGetValue(roomId, out int count))
                    {
                        gap.SlotCount += count;
                    }
                    if (graph.RoomToRegion.TryGetValue(roomId, out string regionId))
                    {
                        regionSeen.Add(regionId);
                    }
                }
                gap.RegionIds.AddRange(regionSeen);
                gap.RegionIds.Sort(StringComparer.Ordinal);
                orphanSlotCount += gap.SlotCount;
                orphanComponents.Add(gap);
            }

            var omittedRooms = new List<string>();
            int omittedSlotCount = 0;
            if (slots != null && roomsWithSlots.Count > 0)
            {
                // The start room and dream-region rooms are seeded as reachable without needing
                // edges, so a slot room in this pool is not reported as omitted even when
                // Adjacency lacks it.
                var startingPool = new HashSet<string>(StringComparer.Ordinal);
                if (!string.IsNullOrEmpty(graph.StartRoomId))
                {
                    startingPool.Add(graph.StartRoomId);
                }
                foreach (string roomId in RoomGraph.DreamRegionRooms(regions, graph))
                {
                    startingPool.Add(roomId);
                }
                // A room is omitted when it has at least one slot and no Adjacency key; e.g. a
                // room with 3 slots that appears on no connection line adds 3 to omittedSlotCount.
                foreach (string roomId in roomsWithSlots)
                {
                    if (graph.Adjacency.ContainsKey(roomId) || startingPool.Contains(roomId))
                    {
                        continue;
                    }
                    omittedRooms.Add(roomId);
                    if (slotCountByRoom.TryGetValue(roomId, out int count))
                    {
                        omittedSlotCount += count;
                    }
                }
                // HashSet enumeration order is unspecified, so sorting keeps the omitted list and
                // its printed order stable.
                omittedRooms.Sort(StringComparer.Ordinal);
            }

            var gapRoomSet = new HashSet<string>(orphanRooms, StringComparer.Ordinal);
            foreach (string roomId in omittedRooms)
            {
                gapRoomSet.Add(roomId);
            }
            // Only gap rooms keep a slot count, which is why SlotCountOf returns 0 for every other
            // room.
            var roomSlotCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, int> entry in slotCountByRoom)
            {
                if (gapRoomSet.Contains(entry.Key))
                {
                    roomSlotCounts[entry.Key] = entry.Value;
                }
            }

            // An empty result shares the static empty array instead of keeping the empty list.
            IReadOnlyList<string> omittedRoomsReadOnly = omittedRooms.Count > 0 ? (IReadOnlyList<string>)omittedRooms : EmptyRooms;
            return new RoomGapSet(graph, orphanComponents, orphanRooms, omittedRoomsReadOnly,
                roomSlotCounts, orphanSlotCount, omittedSlotCount);
        }

        private static readonly string[] EmptyRooms = new string[0];
    }
}
