/*
 * Decides which item slots are reachable in room mode. BuildTopology flood-fills the room graph
 * from the start room and every dream-region room and caches the result per RoomGraph instance, so
 * it never depends on item assignments. Compute copies that topology into a starting PlayerState
 * and applies the granted items. It then keeps collecting items from slots that are reachable and
 * whose gate the current state satisfies, until a pass adds nothing. Slots whose gates still fail
 * at the end are listed as blocked.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public static class RoomReachability
    {
        /// <summary>
        /// Caps the breadth-first layers, so rooms farther than this many layers from every seed
        /// stay unreached.
        /// </summary>
        private const int MaxSteps = 1000;
        /// <summary>
        /// The table keys on graph identity and drops an entry once its graph is collected; a graph
        /// mutated after its first lookup keeps its old topology.
        /// </summary>
        private static readonly ConditionalWeakTable<RoomGraph, RoomTopology> Cache
            = new ConditionalWeakTable<RoomGraph, RoomTopology>();

        public static ReachabilityResult Compute(
            IReadOnlyDictionary<ItemSlot, Item> assignment,
            List<ItemSlot> allSlots,
            RoomGraph roomGraph,
            Region[] regions,
            bool fullRandomMode,
            IReadOnlyList<Item> grants = null)
        {
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            var result = new ReachabilityResult { State = state, RoomMode = true };

            if (roomGraph == null)
            {
                return result;
            }
            // A null assignment is treated as empty, so only the grants and the topology shape the
            // result.
            if (assignment == null)
            {
                assignment = new Dictionary<ItemSlot, Item>();
            }

            RoomTopology topo = Topology(roomGraph, regions);
            // The state holds the cached set itself rather than a copy, so changing
            // state.ReachableRooms would change the cache for every later call on this graph.
            state.ReachableRooms = topo.ReachableRooms;
            state.ReachableRegions.UnionWith(topo.ReachableRegionObjects);

            result.ReachedRoomIds.AddRange(topo.ReachedRoomIds);
            result.UnreachedRoomIds.AddRange(topo.UnreachedRoomIds);
            result.ReachedRegionIds.AddRange(topo.ReachedRegionIds);
            result.UnreachedRegionIds.AddRange(topo.UnreachedRegionIds);

            if (grants != null)
            {
                foreach (Item ability in grants)
                {
                    ReachabilityAnalyzer.ApplyItem(state, ability);
                }
            }

            // Passes repeat until no further slot is applied, so an item unlocked here also opens
            // gates skipped earlier.
            var applied = new HashSet<ItemSlot>();
            // Example: slot A's item opens slot B's gate; if B comes before A in the first pass, B
            // is skipped, A is applied and changed is set, so the second pass applies B. The loop
            // ends because each slot is applied at most once.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (KeyValuePair<ItemSlot, Item> kv in assignment)
                {
                    ItemSlot slot = kv.Key;
                    if (applied.Contains(slot) || !IsSlotReachable(slot, roomGraph, topo))
                    {
                        continue;
                    }
                    if (slot.AccessGate != null && !GateEvaluator.Satisfied(slot.AccessGate, state))
                    {
                        continue;
                    }
                    applied.Add(slot);
                    ReachabilityAnalyzer.ApplyItem(state, kv.Value);
                    changed = true;
                }
            }

            // Runs after the loop, so a slot is blocked only if its gate still fails with every
            // collectable item applied; unreachable slots are never listed here.
            foreach (KeyValuePair<ItemSlot, Item> kv in assignment)
            {
                ItemSlot slot = kv.Key;
                if (slot.AccessGate == null || !IsSlotReachable(slot, roomGraph, topo))
                {
                    continue;
                }
                if (!GateEvaluator.Satisfied(slot.AccessGate, state))
                {
                    // Uses SourceKey when Id is null, and "?" when the slot has neither.
                    result.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
                }
            }

            result.StepCount = topo.Steps;
            return result;
        }

        /// <summary>
        /// A slot with a room id is judged by that room alone, even if it also has a region; only
        /// slots without a room fall back to their region.
        /// </summary>
        public static bool IsSlotReachable(ItemSlot slot, RoomGraph roomGraph, RoomTopology topo)
        {
            if (slot == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(slot.RoomId))
            {
                return topo.ReachableRooms.Contains(slot.RoomId);
            }
            if (slot.Region == null)
            {
                return false;
            }
            return topo.ReachableRegionIds.Contains(slot.Region.Id);
        }

        /// <summary>
        /// The regions argument only counts on the first call for a given graph; later calls get
        /// the cached topology whatever regions they pass.
        /// </summary>
        public static RoomTopology Topology(RoomGraph roomGraph, Region[] regions)
            => Cache.GetValue(roomGraph, g => BuildTopology(g, regions));

        /// <summary>
        /// 可达拓扑计算（与 assignments 无关，仅取决于图与起始态；结果按图缓存）。
        /// </summary>
        private static RoomTopology BuildTopology(RoomGraph roomGraph, Region[] regions)
        {
            HashSet<string> reachableRooms = SeedRooms(roomGraph, regions);

            var frontier = new List<string>(reachableRooms);
            int steps = 0;
            // Each iteration adds one layer of newly reached neighbours, and Add returning false
            // keeps a room from re-entering the frontier.
            while (frontier.Count > 0 && steps < MaxSteps)
            {
                var next = new List<string>();
                foreach (string roomId in frontier)
                {
                    if (!roomGraph.Adjacency.TryGetValue(roomId, out HashSet<string> neighbors))
                    {
                        continue;
                    }
                    foreach (string neighbor in neighbors)
                    {
                        if (neighbor != null && reachableRooms.Add(neighbor))
                        {
                            next.Add(neighbor);
                        }
                    }
                }
                frontier = next;
                steps++;
            }

            // Steps counts processed layers, including the last one that finds nothing new; e.g. a
            // start room with one neighbour gives 2.
            var topo = new RoomTopology { Steps = steps };

            // The reached and unreached lists cover only rooms that have an Adjacency key, sorted
            // ordinally; seed rooms without edges appear in neither.
            var reachedRooms = new List<string>(roomGraph.Adjacency.Keys);
            reachedRooms.Sort(StringComparer.Ordinal);
            foreach (string roomId in reachedRooms)
            {
                if (reachableRooms.Contains(roomId))
                {
                    topo.ReachedRoomIds.Add(roomId);
                }
                else
                {
                    topo.UnreachedRoomIds.Add(roomId);
                }
            }
            // Seeds without an adjacency entry are dropped here as well, so a start or dream room
            // with no edges does not make its slots reachable by room.
            foreach (string roomId in reachableRooms)
            {
                if (roomGraph.Adjacency.ContainsKey(roomId))
                {
                    topo.ReachableRooms.Add(roomId);
                }
            }

            var reachedRegionSet = new HashSet<string>(StringComparer.Ordinal);
            // Region reachability comes only from reached rooms through RoomToRegion; a room with
            // no region mapping contributes nothing.
            foreach (string roomId in topo.ReachedRoomIds)
            {
                if (roomGraph.RoomToRegion.TryGetValue(roomId, out string regionId))
                {
                    reachedRegionSet.Add(regionId);
                }
            }

            // With regions given, the lists follow the array's order and include unreached
            // regions; without regions, only reached ids are listed, sorted ordinally.
            if (regions != null)
            {
                foreach (Region region in regions)
                {
                    if (region == null)
                    {
                        continue;
                    }
                    if (reachedRegionSet.Contains(region.Id))
                    {
                        topo.ReachedRegionIds.Add(region.Id);
                        topo.ReachableRegionObjects.Add(region);
                    }
                    else
                    {
                        topo.UnreachedRegionIds.Add(region.Id);
                    }
                }
            }
            else
            {
                var regionIds = new List<string>(reachedRegionSet);
                regionIds.Sort(StringComparer.Ordinal);
                foreach (string regionId in regionIds)
                {
                    topo.ReachedRegionIds.Add(regionId);
                }
            }

            // This set holds every reached region id, including ids that are not in the regions
            // array.
            foreach (string regionId in reachedRegionSet)
            {
                topo.ReachableRegionIds.Add(regionId);
            }
            return topo;
        }

        private static HashSet<string> SeedRooms(RoomGraph roomGraph, Region[] regions)
        {
            var seeds = new HashSet<string>(StringComparer.Ordinal);
            // Seeds are the start room plus every room mapped to a region flagged IsDream; with
            // null regions the start room is the only seed.
            if (!string.IsNullOrEmpty(roomGraph.StartRoomId))
            {
                seeds.Add(roomGraph.StartRoomId);
            }

            var dreamRegionIds = new HashSet<string>(StringComparer.Ordinal);
            if (regions != null)
            {
                foreach (Region region in regions)
                {
                    if (region != null && region.IsDream)
                    {
                        dreamRegionIds.Add(region.Id);
                    }
                }
            }
            if (dreamRegionIds.Count == 0)
            {
                return seeds;
            }

            foreach (KeyValuePair<string, string> entry in roomGraph.RoomToRegion)
            {
                if (dreamRegionIds.Contains(entry.Value))
                {
                    seeds.Add(entry.Key);
                }
            }
            return seeds;
        }
    }

    public class RoomTopology
    {
        public int Steps { get; internal set; }

        public HashSet<string> ReachableRooms { get; } = new HashSet<string>(StringComparer.Ordinal);

        public HashSet<string> ReachableRegionIds { get; } = new HashSet<string>(StringComparer.Ordinal);

        public List<Region> ReachableRegionObjects { get; } = new List<Region>();

        public List<string> ReachedRoomIds { get; } = new List<string>();
        public List<string> UnreachedRoomIds { get; } = new List<string>();
        public List<string> ReachedRegionIds { get; } = new List<string>();
        public List<string> UnreachedRegionIds { get; } = new List<string>();
    }
}
