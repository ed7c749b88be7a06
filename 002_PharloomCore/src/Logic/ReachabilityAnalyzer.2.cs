using System;
using System.Collections.Generic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// Frontier-expansion reachability analysis over the region graph.
    ///
    /// Pops a region off the frontier, applies its exit condition, collects every
    /// reachable slot in it, applies the items inside, marks reachable adjacent
    /// regions as new frontier sources, and repeats until either every region is
    /// reached or a full pass over the frontier makes no new progress (the seed
    /// is a soft-lock).
    /// </summary>
    public class ReachabilityAnalyzer
    {
        private readonly Region[] _regions;
        private readonly Dictionary<string, Region> _byId = new Dictionary<string, Region>();

        /// <summary>
        /// Room graph, when present, flips the analysis to room-precision mode:
        /// rooms are checked, not just regions.
        /// </summary>
        private readonly RoomGraph _roomGraph;

        public ReachabilityAnalyzer(Region[] regions, RoomGraph roomGraph = null)
        {
            _regions = regions;
            _roomGraph = roomGraph;
            foreach (Region r in regions)
                _byId[r.Id] = r;
        }

        /// <summary>The loaded region set, in file order (used by the CLI to map slot keys back to regions).</summary>
        public Region[] Regions
        {
            get { return _regions; }
        }

        /// <summary>True when running the room-precision analysis.</summary>
        public bool RoomPrecision
        {
            get { return _roomGraph != null; }
        }

        public RoomGraph RoomGraph
        {
            get { return _roomGraph; }
        }

        /// <summary>
        /// All checkpoints to place items in. Set by the caller; used by the
        /// room-precision analysis.
        /// </summary>
        public List<ItemSlot> AllSlots { get; set; }

        /// <summary>
        /// <paramref name="grants"/>: items already in hand before the first
        /// iteration (grant mode for stage checks). Default-deny.
        /// </summary>
        public ReachabilityResult Compute(IReadOnlyDictionary<ItemSlot, Item> assignment, bool fullRandomMode = false, IReadOnlyList<Item> grants = null)
        {
            if (_roomGraph != null)
                return RoomReachability.Compute(assignment, AllSlots, _roomGraph, _regions, fullRandomMode, grants);
            return ComputeRegion(assignment, fullRandomMode, grants);
        }

        private ReachabilityResult ComputeRegion(IReadOnlyDictionary<ItemSlot, Item> assignment, bool fullRandomMode, IReadOnlyList<Item> grants = null)
        {
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            Region start = FindStart();
            // Without a start region nothing is reached and no region lists are filled, so
            // AllReached is true on an empty result.
            if (start == null)
                return new ReachabilityResult { State = state };

            var result = new ReachabilityResult { State = state };
            state.ReachableRegions.Add(start);
            // Dream regions are always reachable.
            foreach (Region r in _regions)
                if (r.IsDream)
                    state.ReachableRegions.Add(r);

            var reaching = new HashSet<Region>();
            var placedSlots = new HashSet<ItemSlot>();
            // Pending = adjacent regions not yet entered.
            var pending = new HashSet<Region>();

            var recheck = new Queue<Region>();
            recheck.Enqueue(start);
            foreach (Region r in _regions)
                if (r.IsDream)
                    recheck.Enqueue(r);

            AddFrontier(start, pending, state);
            foreach (Region r in _regions)
                if (r.IsDream)
                    AddFrontier(r, pending, state);

            // Stage-check grant mode: items already in hand, no checkpoint
            // required, default-deny everything else.
            if (grants != null)
                foreach (Item item in grants)
                    ApplyItem(state, item);

            int maxIterations = 1000;
            int iter;
            // The loop runs at most 1001 passes; each pass that continues must unlock a region or
            // apply a slot, so the region and slot counts bound it in practice.
            for (iter = 0; iter <= maxIterations; iter++)
            {
                bool progress = false;
                bool slotPlaced = false;

                // 1) Drain newly reached regions.
                while (recheck.Count > 0)
                {
                    Region current = recheck.Dequeue();
                    if (reaching.Add(current))
                        progress = true;
                }

                // 2) Collect + apply locked slots in already-reachable regions (order as in file).
                foreach (KeyValuePair<ItemSlot, Item> entry in assignment)
                {
                    ItemSlot slot = entry.Key;
                    if (placedSlots.Contains(slot))
                        continue;
                    if (!state.ReachableRegions.Contains(slot.Region))
                        continue;
                    // A slot whose gate is unmet now is retried on later passes, because items
                    // picked up meanwhile may satisfy it.
                    if (slot.AccessGate == null || GateEvaluator.Satisfied(slot.AccessGate, state))
                    {
                        placedSlots.Add(slot);
                        ApplyItem(state, entry.Value);
                        progress = true;
                        slotPlaced = true;
                    }
                }

                // The first pass always makes progress, because the start region is added to
                // reaching in step 1.
                if (!progress)
                    break;

                // 3) Expand regions whose entry succeeds: mark adjacent reachable → pending.
                var toUnlock = new List<Region>();
                foreach (Region r in pending)
                {
                    if (state.ReachableRegions.Contains(r))
                        continue;
                    if (r.EntryGate == null || GateEvaluator.Satisfied(r.EntryGate, state))
                        toUnlock.Add(r);
                }
                foreach (Region r in toUnlock)
                {
                    state.ReachableRegions.Add(r);
                    pending.Remove(r);
                    recheck.Enqueue(r);
                    AddFrontier(r, pending, state);
                }

                // Stop only when no region unlocks and no slot was applied this pass; otherwise
                // another pass may open slots whose gates are now met.
                if (toUnlock.Count == 0 && !slotPlaced)
                    break;
            }

            foreach (Region r in _regions)
            {
                if (state.ReachableRegions.Contains(r))
                    result.ReachedRegionIds.Add(r.Id);
                else
                    result.UnreachedRegionIds.Add(r.Id);
            }

            foreach (KeyValuePair<ItemSlot, Item> entry in assignment)
            {
                // Slots in unreached regions are not listed here; they show up only as unreached
                // regions.
                if (entry.Key.AccessGate != null && state.ReachableRegions.Contains(entry.Key.Region)
                    && !GateEvaluator.Satisfied(entry.Key.AccessGate, state))
                    result.BlockedSlotIds.Add(entry.Key.Id ?? entry.Key.SourceKey ?? "?");
            }

            // StepCount is the index of the pass that ended the loop, or 1001 when the cap was
            // hit.
            result.StepCount = iter;
            return result;
        }

        internal static void ApplyItem(PlayerState state, Item item)
        {
            switch (item.Kind)
            {
                case ItemKind.Ability:
                    // HashSet adds make duplicate copies of the same ability harmless.
                    state.Abilities.Add(item.AbilityId);
                    // Add the bound permission automatically (abilities and permissions
                    // are locked together).
                    foreach (Permission p in Data.PermissionsData.All.Values)
                    {
                        if (p.BoundAbility == item.AbilityId)
                            state.Permissions.Add(p.Id);
                    }
                    break;
                case ItemKind.Permission:
                    state.Permissions.Add(item.PermissionId);
                    // Bound ability co-locked: being able to reach the permission item
                    // implies the ability also lights up.
                    state.Abilities.Add(item.AbilityId);
                    break;
                case ItemKind.NamedItem:
                    if (!string.IsNullOrEmpty(item.ItemName))
                        state.OwnedItems.Add(item.ItemName);
                    break;
                case ItemKind.Cold:
                    state.HasColdResistance = true;
                    break;
                case ItemKind.Virtual:
                    if (!string.IsNullOrEmpty(item.ItemName))
                        state.OwnedItems.Add(item.ItemName);
                    break;
            }
        }

        private void AddFrontier(Region region, HashSet<Region> frontier, PlayerState state)
        {
            foreach (string adjId in region.AdjacentRegionIds)
            {
                // Every adjacent Id must name a loaded region, or this lookup throws
                // KeyNotFoundException.
                Region adj = _byId[adjId];
                if (!state.ReachableRegions.Contains(adj))
                    frontier.Add(adj);
            }
        }

        private Region FindStart()
        {
            foreach (Region r in _regions)
                if (r.IsStart)
                    return r;
            return null;
        }
    }
}
