/*
 * Decides which regions and item slots a player can reach under a given slot-to-item assignment.
 * Compute first puts StartingGrants ahead of any caller grants, then picks one engine: the door
 * graph when it is set and non-empty, the room graph when one was given, and otherwise the
 * region-level fixpoint in this class. ApplyItem turns a collected item into player state and is
 * shared with the room engine, so both read items the same way.
 */
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    public class ReachabilityAnalyzer
    {
        /// <summary>
        /// Passed only to the door engine, by both Compute and ProbeAvailableCount; the room and
        /// region paths ignore it.
        /// </summary>
        public int AllowedTechniqueTier { get; set; } = 3;
        /// <summary>
        /// Items every computation starts with; they are placed ahead of a single call's grants in
        /// a new list, so neither list is altered.
        /// </summary>
        public List<Item> StartingGrants { get; } = new List<Item>();
        private readonly Region[] _regions;
        private readonly Dictionary<string, Region> _byId = new Dictionary<string, Region>();
        private readonly RoomGraph _roomGraph;

        public ReachabilityAnalyzer(Region[] regions, RoomGraph roomGraph = null, bool strictRoomGating = false)
        {
            _regions = regions;
            _roomGraph = roomGraph;
            StrictRoomGating = strictRoomGating;
            foreach (var r in regions) _byId[r.Id] = r;
        }

        public Region[] Regions => _regions;
        public bool RoomPrecision => _roomGraph != null;
        public RoomGraph RoomGraph => _roomGraph;
        public bool StrictRoomGating { get; set; }
        public RoomGateIndex RoomGates { get; set; }
        public List<ItemSlot> AllSlots { get; set; }
        public DoorLogicGraph DoorGraph { get; set; }

        public ReachabilityResult Compute(IReadOnlyDictionary<ItemSlot, Item> assignment,
            bool fullRandomMode = false, IReadOnlyList<Item> grants = null)
        {
            if (StartingGrants.Count > 0)
            {
                var merged = new List<Item>(StartingGrants);
                if (grants != null) merged.AddRange(grants);
                grants = merged;
            }

            // The engine order is fixed: door graph, then room graph, then regions. A DoorGraph
            // that exists but is empty falls through to the next choice.
            if (DoorGraph != null && !DoorGraph.IsEmpty)
            {
                return DoorReachability.Compute(assignment, AllSlots, DoorGraph, _regions,
                    fullRandomMode, grants, AllowedTechniqueTier);
            }

            if (_roomGraph != null)
            {
                // RoomGates is handed over only under strict gating, so a non-strict analyzer
                // reaches rooms by plain connectivity while still honouring each slot's own gate.
                return RoomReachability.Compute(assignment, AllSlots, _roomGraph, _regions, fullRandomMode,
                    grants, StrictRoomGating ? RoomGates : null);
            }

            return ComputeRegion(assignment, fullRandomMode, grants);
        }

        public int ProbeAvailableCount(IReadOnlyList<Item> grants, List<ItemSlot> open,
            IReadOnlyDictionary<ItemSlot, Item> working, List<ItemSlot> collectInto = null)
        {
            if (DoorGraph == null || DoorGraph.IsEmpty) return -1;
            var merged = MergeGrants(grants);
            return DoorReachability.ProbeAvailableCount(DoorGraph, AllSlots, AllowedTechniqueTier,
                merged, open, working, collectInto);
        }

        private IReadOnlyList<Item> MergeGrants(IReadOnlyList<Item> grants)
        {
            if (StartingGrants.Count == 0) return grants;
            var merged = new List<Item>(StartingGrants);
            if (grants != null) merged.AddRange(grants);
            return merged;
        }

        private ReachabilityResult ComputeRegion(IReadOnlyDictionary<ItemSlot, Item> assignment,
            bool fullRandomMode, IReadOnlyList<Item> grants = null)
        {
            // The start region and every IsDream region count as reachable from the outset, on top
            // of the mode's starting abilities.
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            var start = FindStart();
            if (start == null) return new ReachabilityResult { State = state };

            var result = new ReachabilityResult { State = state };
            state.ReachableRegions.Add(start);

            foreach (var r in _regions)
                if (r.IsDream) state.ReachableRegions.Add(r);

            // collected keeps a slot's item from being applied twice; frontier holds adjacent
            // regions not yet entered; reachable only records regions taken from the queue.
            var reachable = new HashSet<Region>();
            var collected = new HashSet<ItemSlot>();
            var frontier = new HashSet<Region>();
            var queue = new Queue<Region>();
            queue.Enqueue(start);
            foreach (var r in _regions)
                if (r.IsDream) queue.Enqueue(r);

            AddFrontier(start, frontier, state);
            foreach (var r in _regions)
                if (r.IsDream) AddFrontier(r, frontier, state);

            // Grants are applied before the first slot scan so their abilities can open slot and
            // entry gates at once.
            if (grants != null)
                foreach (var g in grants) ApplyItem(state, g);

            // Each round drains the queue, collects every slot whose region is reachable and whose
            // gate is met, then opens frontier regions whose entry gate is null or met. A round
            // without progress ends the loop; step counts only rounds that opened a region,
            // allowing at most 1001 of them.
            int step = 0;
            do
            {
                bool progress = false;

                while (queue.Count > 0)
                {
                    var region = queue.Dequeue();
                    // On the first round this marks the seeded regions as new, so the unlock check
                    // runs at least once even when no slot is collectable yet.
                    if (reachable.Add(region)) progress = true;
                }

                foreach (var kv in assignment)
                {
                    var slot = kv.Key;
                    if (collected.Contains(slot)) continue;
                    if (!state.ReachableRegions.Contains(slot.Region)) continue;
                    if (slot.AccessGate != null && !GateEvaluator.Satisfied(slot.AccessGate, state)) continue;

                    collected.Add(slot);
                    ApplyItem(state, kv.Value);
                    progress = true;
                }

                if (!progress) break;

                // Unlocks are gathered first and applied after the scan, since adding to frontier
                // while enumerating it would throw.
                var unlocked = new List<Region>();
                foreach (var r in frontier)
                {
                    if (state.ReachableRegions.Contains(r)) continue;
                    if (r.EntryGate == null || GateEvaluator.Satisfied(r.EntryGate, state))
                        unlocked.Add(r);
                }

                foreach (var r in unlocked)
                {
                    state.ReachableRegions.Add(r);
                    frontier.Remove(r);
                    queue.Enqueue(r);
                    AddFrontier(r, frontier, state);
                }

                if (unlocked.Count == 0) continue;
                step++;
            } while (step <= 1000);

            foreach (var r in _regions)
            {
                if (state.ReachableRegions.Contains(r)) result.ReachedRegionIds.Add(r.Id);
                else result.UnreachedRegionIds.Add(r.Id);
            }

            // Blocked slots lie in a reachable region with a gate still unmet after the fixpoint;
            // slots in unreached regions are not listed. The id falls back from Id to SourceKey to
            // a question mark.
            foreach (var kv in assignment)
            {
                var slot = kv.Key;
                if (slot.AccessGate == null) continue;
                if (!state.ReachableRegions.Contains(slot.Region)) continue;
                if (!GateEvaluator.Satisfied(slot.AccessGate, state))
                    result.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
            }

            result.StepCount = step;
            return result;
        }

        /// <summary>
        /// Ability items also grant every permission bound to that ability, and Permission items
        /// grant their ability too, so either kind can satisfy gates phrased in the other.
        /// NamedItem and Virtual add their name only when it is non-empty; other kinds change
        /// nothing.
        /// </summary>
        internal static void ApplyItem(PlayerState state, Item item)
        {
            switch (item.Kind)
            {
                case ItemKind.Ability:
                    state.Abilities.Add(item.AbilityId);
                    foreach (var p in PermissionsData.All.Values)
                        if (p.BoundAbility == item.AbilityId) { state.Permissions.Add(p.Id); }
                    break;
                case ItemKind.Permission:
                    state.Permissions.Add(item.PermissionId);
                    state.Abilities.Add(item.AbilityId);
                    break;
                case ItemKind.NamedItem:
                    if (!string.IsNullOrEmpty(item.ItemName)) state.OwnedItems.Add(item.ItemName);
                    break;
                case ItemKind.Cold:
                    state.HasColdResistance = true;
                    break;
                case ItemKind.Virtual:
                    if (!string.IsNullOrEmpty(item.ItemName)) state.OwnedItems.Add(item.ItemName);
                    break;
            }
        }

        /// <summary>
        /// Every adjacent id must belong to the regions given to the constructor, because the
        /// dictionary indexer throws KeyNotFoundException for an unknown id.
        /// </summary>
        private void AddFrontier(Region region, HashSet<Region> frontier, PlayerState state)
        {
            foreach (var adjId in region.AdjacentRegionIds)
            {
                var adj = _byId[adjId];
                if (!state.ReachableRegions.Contains(adj)) frontier.Add(adj);
            }
        }

        private Region FindStart()
        {
            foreach (var r in _regions)
                if (r.IsStart) return r;
            return null;
        }
    }
}
