/*
 * Computes reachability over rooms rather than whole regions. Without any room gate, a gate-free
 * room closure is built once per graph and cached, and slot items are then applied pass after pass
 * until no further slot gate opens. With room gates, rooms and items are unlocked together in
 * rounds, because a collected item can open a gated room and a new room can expose more slots.
 * Both paths start from the start room plus every room of an IsDream region, and both judge a slot
 * by its room id first and by its region only when it has no room id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public static class RoomReachability
    {
        /// <summary>
        /// Caps the BFS layers in BuildTopology and the rounds in ComputeGated.
        /// </summary>
        private const int MaxSteps = 1000;

        public static ReachabilityResult Compute(IReadOnlyDictionary<ItemSlot, Item> assignment,
            List<ItemSlot> allSlots, RoomGraph roomGraph, Region[] regions, bool fullRandomMode,
            IReadOnlyList<Item> grants = null, RoomGateIndex roomGates = null)
        {
            // With no graph the result holds only the starting state; RoomMode is still set, so
            // AllReached checks the empty room list.
            if (roomGraph == null)
            {
                return new ReachabilityResult
                {
                    State = PlayerState.WithStartingAbilities(fullRandomMode),
                    RoomMode = true
                };
            }

            // An index that reports no gate at all is treated like no index and takes the cached
            // gate-free path.
            var fast = roomGates == null || !roomGates.HasAnyGate;
            if (fast)
                return ComputeTopological(assignment, roomGraph, regions, fullRandomMode, grants);

            return ComputeGated(assignment, roomGraph, regions, fullRandomMode, grants, roomGates);
        }

        // Topological BFS as a pure function of the assignment, ignoring
        // room gates. Every slot in a reachable room whose own gate is
        // satisfied contributes its item.
        private static ReachabilityResult ComputeTopological(
            IReadOnlyDictionary<ItemSlot, Item> assignment,
            RoomGraph roomGraph, Region[] regions, bool fullRandomMode,
            IReadOnlyList<Item> grants)
        {
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            var result = new ReachabilityResult { State = state, RoomMode = true };
            if (assignment == null) assignment = new Dictionary<ItemSlot, Item>();

            // The topology may come from the cache, built with the regions array of the first call
            // for this graph.
            var topo = Topology(roomGraph, regions);
            state.ReachableRooms = topo.ReachableRooms;
            state.ReachableRegions.UnionWith(topo.ReachableRegionObjects);
            result.ReachedRoomIds.AddRange(topo.ReachedRoomIds);
            result.UnreachedRoomIds.AddRange(topo.UnreachedRoomIds);
            result.ReachedRegionIds.AddRange(topo.ReachedRegionIds);
            result.UnreachedRegionIds.AddRange(topo.UnreachedRegionIds);

            if (grants != null) foreach (var g in grants) ReachabilityAnalyzer.ApplyItem(state, g);

            var applied = new HashSet<ItemSlot>();
            bool changed = true;
            // Room reachability is fixed on this path, so only slot gates change between passes; a
            // slot gated on an ability held in another slot's item is applied on the pass after
            // that item.
            while (changed)
            {
                changed = false;
                foreach (var kv in assignment)
                {
                    var slot = kv.Key;
                    // Passes repeat until no further slot is applied. Each slot gate is tested
                    // against what has been applied so far.
                    if (applied.Contains(slot)) continue;
                    if (!IsSlotReachable(slot, roomGraph, topo)) continue;
                    if (slot.AccessGate != null && !GateEvaluator.Satisfied(slot.AccessGate, state)) continue;
                    applied.Add(slot);
                    ReachabilityAnalyzer.ApplyItem(state, kv.Value);
                    changed = true;
                }
            }

            // Blocked means reachable by topology yet gated shut after the last pass; unreachable
            // slots are never listed.
            foreach (var kv in assignment)
            {
                var slot = kv.Key;
                if (slot.AccessGate != null && IsSlotReachable(slot, roomGraph, topo)
                    && !GateEvaluator.Satisfied(slot.AccessGate, state))
                {
                    result.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
                }
            }

            // StepCount is the number of BFS layers of the cached topology, not the number of item
            // passes.
            result.StepCount = topo.Steps;
            return result;
        }

        private static ReachabilityResult ComputeGated(
            IReadOnlyDictionary<ItemSlot, Item> assignment,
            RoomGraph roomGraph, Region[] regions, bool fullRandomMode,
            IReadOnlyList<Item> grants, RoomGateIndex roomGates)
        {
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            var result = new ReachabilityResult { State = state, RoomMode = true };
            if (assignment == null) assignment = new Dictionary<ItemSlot, Item>();

            // SeedRooms builds a new set, so this path can grow it without touching the cached
            // topology.
            var roomReachable = SeedRooms(roomGraph, regions);
            state.ReachableRooms = roomReachable;

            // Region ids of reachable rooms, consulted only for slots that carry no room id.
            var reachableRegionIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var roomId in roomReachable)
            {
                if (roomGraph.RoomToRegion.TryGetValue(roomId, out var regionId))
                    reachableRegionIds.Add(regionId);
            }

            if (grants != null) foreach (var g in grants) ReachabilityAnalyzer.ApplyItem(state, g);

            var collected = new HashSet<ItemSlot>();
            // frontier starts as the union of seed-room neighbors (blocked or
            // open) so that we never re-scan it as BFS expands the seed
            var frontier = new HashSet<string>(StringComparer.Ordinal);
            ExpandFrontier(roomReachable, roomGraph, frontier, roomReachable);

            int step = 0;
            // Items are collected before rooms are unlocked within a round, so a room whose gate
            // needs an item lying in an already reachable room opens in the same round that item
            // is taken.
            while (step < MaxSteps)
            {
                bool progressed = false;

                // (a) collect every slot whose room is reachable and has its item gate satisfied
                foreach (var kv in assignment)
                {
                    var slot = kv.Key;
                    if (collected.Contains(slot)) continue;
                    if (!SlotRoomReachable(slot, roomReachable, reachableRegionIds)) continue;
                    if (slot.AccessGate != null && !GateEvaluator.Satisfied(slot.AccessGate, state)) continue;
                    collected.Add(slot);
                    ReachabilityAnalyzer.ApplyItem(state, kv.Value);
                    progressed = true;
                }

                // (b) BFS to newly unlocked rooms
                List<string> newlyUnlocked = null;
                foreach (var candidate in frontier)
                {
                    if (roomReachable.Contains(candidate)) continue;
                    var roomGate = roomGates.GateOf(candidate);
                    if (roomGate == null || GateEvaluator.Satisfied(roomGate, state))
                    {
                        (newlyUnlocked ?? (newlyUnlocked = new List<string>())).Add(candidate);
                    }
                }
                if (newlyUnlocked != null)
                {
                    foreach (var r in newlyUnlocked)
                    {
                        roomReachable.Add(r);
                        frontier.Remove(r);
                        if (roomGraph.RoomToRegion.TryGetValue(r, out var regionId))
                            reachableRegionIds.Add(regionId);
                        // Adding the new room's region id lets slots without a room id in that
                        // region be collected in the next round.
                        ExpandFrontier(new[] { r }, roomGraph, frontier, roomReachable);
                        progressed = true;
                    }
                }

                // step also counts the final idle round: one round that collects something
                // followed by one that finds nothing gives StepCount 2.
                step++;
                if (!progressed) break;
            }

            result.StepCount = step;

            // region reporting mirrors how the topological BFS derived
            // regions: a region is reached when any of its rooms is reached.
            // ReachedRegionIds ordering is StringComparer.Ordinal sorted when
            // regions == null, or the regions array order when present.
            var allRoomIds = new List<string>(roomGraph.Adjacency.Keys);
            allRoomIds.Sort(StringComparer.Ordinal);
            foreach (var roomId in allRoomIds)
            {
                if (roomReachable.Contains(roomId)) result.ReachedRoomIds.Add(roomId);
                else result.UnreachedRoomIds.Add(roomId);
            }

            var reachedRegionIdSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rid in result.ReachedRoomIds)
                if (roomGraph.RoomToRegion.TryGetValue(rid, out var ridRegion))
                    reachedRegionIdSet.Add(ridRegion);

            // Without a regions array UnreachedRegionIds stays empty and no Region objects are
            // added to the state.
            if (regions != null)
            {
                foreach (var r in regions)
                {
                    if (r == null) continue;
                    if (reachedRegionIdSet.Contains(r.Id))
                    {
                        result.ReachedRegionIds.Add(r.Id);
                        state.ReachableRegions.Add(r);
                    }
                    else
                    {
                        result.UnreachedRegionIds.Add(r.Id);
                    }
                }
            }
            else
            {
                var list = new List<string>(reachedRegionIdSet);
                list.Sort(StringComparer.Ordinal);
                result.ReachedRegionIds.AddRange(list);
            }

            // (d) final scan: slots whose room is reachable but whose gate is still locked
            foreach (var kv in assignment)
            {
                var slot = kv.Key;
                if (slot.AccessGate == null) continue;
                if (!SlotRoomReachable(slot, roomReachable, reachableRegionIds)) continue;
                if (GateEvaluator.Satisfied(slot.AccessGate, state)) continue;
                result.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
            }

            return result;
        }

        /// <summary>
        /// RoomId wins over region: a slot whose RoomId names an unreached room is unreachable even
        /// when another room of its region is reached.
        /// </summary>
        private static bool SlotRoomReachable(ItemSlot slot, HashSet<string> reachable, HashSet<string> reachableRegionIds)
        {
            if (slot == null) return false;
            if (!string.IsNullOrEmpty(slot.RoomId))
                return reachable.Contains(slot.RoomId);
            if (slot.Region == null) return false;
            return reachableRegionIds.Contains(slot.Region.Id);
        }

        // Adds the not yet reachable neighbors of the given rooms to the frontier.
        private static void ExpandFrontier(IEnumerable<string> rooms, RoomGraph roomGraph,
            HashSet<string> frontier, HashSet<string> reachable)
        {
            foreach (var r in rooms)
            {
                // Rooms absent from Adjacency add nothing, and null neighbour ids are skipped.
                if (!roomGraph.Adjacency.TryGetValue(r, out var neighbors)) continue;
                foreach (var n in neighbors)
                {
                    if (n == null) continue;
                    if (!reachable.Contains(n)) frontier.Add(n);
                }
            }
        }

        // Check whether a slot is reachable in the given topology.
        public static bool IsSlotReachable(ItemSlot slot, RoomGraph roomGraph, RoomTopology topo)
        {
            // Same rule as SlotRoomReachable, but checked against the cached topology, whose
            // ReachableRooms holds only rooms that are Adjacency keys.
            if (slot == null) return false;
            if (!string.IsNullOrEmpty(slot.RoomId))
                return topo.ReachableRooms.Contains(slot.RoomId);

            if (slot.Region == null) return false;
            return topo.ReachableRegionIds.Contains(slot.Region.Id);
        }

        // Compute the topological closure of a room graph. The result is
        // gate-free (pure connectivity). RoomGraph is treated as immutable
        // post-construction; the cache is keyed by reference.
        static readonly ConditionalWeakTable<RoomGraph, RoomTopology> Cache
            = new ConditionalWeakTable<RoomGraph, RoomTopology>();

        /// <summary>
        /// Because the cache is keyed by the graph alone, the regions argument counts only on the
        /// first call per graph; later calls with another regions array get the earlier topology.
        /// </summary>
        public static RoomTopology Topology(RoomGraph roomGraph, Region[] regions)
        {
            return Cache.GetValue(roomGraph,
                g => BuildTopology(g, regions));
        }

        private static RoomTopology BuildTopology(RoomGraph roomGraph, Region[] regions)
        {
            var roomReachable = SeedRooms(roomGraph, regions);

            var frontier = new List<string>(roomReachable);
            int step = 0;
            // Layered BFS: each step expands one layer, and step also counts the layer that finds
            // nothing. For start room A with neighbour B, and B with none, the layers are [A] then
            // [B], so Steps is 2.
            while (frontier.Count > 0 && step < MaxSteps)
            {
                var next = new List<string>();
                foreach (var r in frontier)
                {
                    if (!roomGraph.Adjacency.TryGetValue(r, out var neighbors)) continue;
                    foreach (var n in neighbors)
                    {
                        if (n == null) continue;
                        if (roomReachable.Add(n)) next.Add(n);
                    }
                }
                frontier = next;
                step++;
            }

            var result = new RoomTopology { Steps = step };

            var allRoomIds = new List<string>(roomGraph.Adjacency.Keys);
            allRoomIds.Sort(StringComparer.Ordinal);
            foreach (var roomId in allRoomIds)
            {
                if (roomReachable.Contains(roomId)) result.ReachedRoomIds.Add(roomId);
                else result.UnreachedRoomIds.Add(roomId);
            }

            // Reached rooms that are not Adjacency keys are left out here, as they are from the
            // sorted room lists above.
            foreach (var roomId in roomReachable)
            {
                if (roomGraph.Adjacency.ContainsKey(roomId))
                    result.ReachableRooms.Add(roomId);
            }

            // A region counts as reached when any of its reported rooms is reached.
            var reachedRegionIdSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var rid in result.ReachedRoomIds)
            {
                if (roomGraph.RoomToRegion.TryGetValue(rid, out var regionId))
                    reachedRegionIdSet.Add(regionId);
            }

            if (regions != null)
            {
                foreach (var r in regions)
                {
                    if (r == null) continue;
                    if (reachedRegionIdSet.Contains(r.Id))
                    {
                        result.ReachedRegionIds.Add(r.Id);
                        result.ReachableRegionObjects.Add(r);
                    }
                    else
                    {
                        result.UnreachedRegionIds.Add(r.Id);
                    }
                }
            }
            else
            {
                var list = new List<string>(reachedRegionIdSet);
                list.Sort(StringComparer.Ordinal);
                foreach (var s in list) result.ReachedRegionIds.Add(s);
            }

            // ReachableRegionIds is filled even without a regions array, so IsSlotReachable can
            // still match slots by region.
            foreach (var rid in reachedRegionIdSet)
            {
                result.ReachableRegionIds.Add(rid);
            }

            return result;
        }

        /// <summary>
        /// Seeds are the start room when its id is non-empty plus every room mapped to an IsDream
        /// region. With dream region D and RoomToRegion {r1: D, r2: E}, the seeds are the start
        /// room and r1.
        /// </summary>
        private static HashSet<string> SeedRooms(RoomGraph roomGraph, Region[] regions)
        {
            var roomReachable = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(roomGraph.StartRoomId))
                roomReachable.Add(roomGraph.StartRoomId);

            var dreamRegions = new HashSet<string>(StringComparer.Ordinal);
            if (regions != null)
            {
                foreach (var r in regions)
                    if (r != null && r.IsDream) dreamRegions.Add(r.Id);
            }
            if (dreamRegions.Count == 0) return roomReachable;

            foreach (var kv in roomGraph.RoomToRegion)
            {
                if (dreamRegions.Contains(kv.Value))
                    roomReachable.Add(kv.Key);
            }
            return roomReachable;
        }
    }
}
