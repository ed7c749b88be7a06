/*
 * Computes which rooms, nodes, abilities, permissions and items a given slot assignment makes
 * reachable from the graph's start. The constructor registers every term named by the graph and
 * the slots in a TermTable, sizes a Progression to it, and builds one MainUpdater entry per node,
 * door, event, check and slot. Compute resets that engine, assigns items to slot entries, seeds
 * the start and the starting abilities, solves, and turns the set terms into a PlayerState and a
 * ReachabilityResult with diagnostics. WithTempGrants and IsAvailable then probe that base state
 * with extra items without keeping the changes.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    // Incremental, full-view reachability solver on a monotone AND/OR term graph.
    public sealed class DoorSolver
    {
        private readonly DoorLogicGraph _graph;
        private readonly int _tier;
        private readonly Progression _pm;
        private readonly MainUpdater _updater;
        internal readonly DoorLogicGraph KeyGraph;
        internal readonly System.Collections.Generic.List<ItemSlot> KeySlots;
        internal readonly int KeyTier;
        private bool _baseSolved;

        private readonly TermTable _table = new TermTable();
        /// <summary>
        /// _nodeKeys and _roomKeys collect every node and room name found in the content; Compute
        /// reads them back to build the reached sets.
        /// </summary>
        private readonly HashSet<string> _nodeKeys = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _roomKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// _slotEntries and _slotEntryList hold the same slot entries, one keyed by slot for
        /// assignment lookups and one in order for clearing items. _collected is the set that every
        /// SlotEntry writes into.
        /// </summary>
        private readonly Dictionary<ItemSlot, SlotEntry> _slotEntries = new Dictionary<ItemSlot, SlotEntry>();
        private readonly List<SlotEntry> _slotEntryList = new List<SlotEntry>();
        private readonly HashSet<ItemSlot> _collected = new HashSet<ItemSlot>();

        public DoorSolver(DoorLogicGraph graph, List<ItemSlot> allSlots, int tier)
        {
            if (graph == null)
                throw new ArgumentNullException("graph");
            _graph = graph;
            _tier = tier;
            KeyGraph = graph;
            KeySlots = allSlots;
            KeyTier = tier;

            // Terms for every ability, permission and the cold state.
            foreach (AbilityId a in Enum.GetValues(typeof(AbilityId)))
                _table.GetOrAdd(GateTerms.OfAbility(a));
            foreach (Permission perm in PermissionsData.All.Values)
                _table.GetOrAdd(GateTerms.OfPermission(perm.Id));
            _table.GetOrAdd("state:cold");

            // freeTerms receives the ids that Collect gathers from every gate below; all of that
            // collection runs before the Progression is sized.
            var freeTerms = new HashSet<int>();

            // --- Enumerate the term universe from the symbolic content ---
            foreach (KeyValuePair<string, Gate> kv in graph.Nodes)
            {
                _nodeKeys.Add(kv.Key);
                GateTerms.Collect(kv.Value, _table, freeTerms);
                string room;
                // An explicit NodeRoom mapping takes precedence over the room derived from the
                // node name.
                if (!graph.NodeRoom.TryGetValue(kv.Key, out room))
                    room = DoorLogicGraph.RoomOfNode(kv.Key);
                if (!string.IsNullOrEmpty(room))
                    _roomKeys.Add(room);
            }
            foreach (DoorLogicEntry d in graph.Doors.Values)
            {
                GateTerms.Collect(d.Gate, _table, freeTerms);
                if (!string.IsNullOrEmpty(d.From))
                {
                    _nodeKeys.Add(d.From);
                    _table.GetOrAdd(GateTerms.OfNode(d.From));
                }
                // ToPort names go into _nodeKeys as nodes; their terms are created with the other
                // node keys further down.
                if (!string.IsNullOrEmpty(d.ToPort))
                    _nodeKeys.Add(d.ToPort);
                if (!string.IsNullOrEmpty(d.ToRoom))
                    _roomKeys.Add(d.ToRoom);
            }
            foreach (EventLogicEntry ev in graph.Events.Values)
            {
                GateTerms.Collect(ev.Gate, _table, freeTerms);
                // An event's Key is a node key because EventEntry.OnAdd writes it as a node term.
                _nodeKeys.Add(ev.Key);
                if (!string.IsNullOrEmpty(ev.Node))
                    _table.GetOrAdd(GateTerms.OfNode(ev.Node));
                string erm = DoorLogicGraph.RoomOfNode(ev.Node);
                if (!string.IsNullOrEmpty(erm))
                    _roomKeys.Add(erm);
            }
            foreach (CheckLogicEntry ck in graph.Checks.Values)
            {
                GateTerms.Collect(ck.Gate, _table, freeTerms);
                if (!string.IsNullOrEmpty(ck.Node))
                    _table.GetOrAdd(GateTerms.OfNode(ck.Node));
                string crm = DoorLogicGraph.RoomOfNode(ck.Node);
                if (!string.IsNullOrEmpty(crm))
                    _roomKeys.Add(crm);
            }
            if (!string.IsNullOrEmpty(graph.StartRoom))
                _roomKeys.Add(graph.StartRoom);

            // --- Slot gates and rooms ---
            if (allSlots != null)
            {
                foreach (ItemSlot s in allSlots)
                {
                    if (s == null)
                        continue;
                    GateTerms.Collect(s.AccessGate, _table, freeTerms);
                    string r = !string.IsNullOrEmpty(s.RoomId) ? s.RoomId : (s.Region != null ? s.Region.Id : null);
                    if (!string.IsNullOrEmpty(r))
                        _roomKeys.Add(r);
                }
            }
            // Room and node terms are registered only after all names are gathered; a name seen
            // several times is registered once because _roomKeys and _nodeKeys are sets.
            foreach (string room in _roomKeys)
                _table.GetOrAdd(GateTerms.OfRoom(room));
            foreach (string nk in _nodeKeys)
                _table.GetOrAdd(GateTerms.OfNode(nk));

            // --- Build the engine ---
            _pm = new Progression(_table.Count);
            // The Progression is sized to the table as it stands here. Get and Set ignore any id
            // at or beyond that size, so such an id always reads as 0.
            _updater = new MainUpdater(_pm);

            foreach (KeyValuePair<string, Gate> kv in graph.Nodes)
                _updater.AddEntry(new NodeEntry(graph, _table, kv.Key, kv.Value, tier));
            foreach (DoorLogicEntry d in graph.Doors.Values)
                _updater.AddEntry(new DoorEntry(graph, _table, d, tier));
            foreach (EventLogicEntry ev in graph.Events.Values)
                _updater.AddEntry(new EventEntry(graph, _table, ev, tier));
            foreach (CheckLogicEntry ck in graph.Checks.Values)
                _updater.AddEntry(new CheckEntry(graph, _table, ck, tier));
            if (allSlots != null)
            {
                foreach (ItemSlot s in allSlots)
                {
                    if (s == null)
                        continue;
                    // Slot entries start with no item; Compute supplies items for each attempt
                    // through SetItem.
                    var e = new SlotEntry(graph, _table, s, null, _collected, tier);
                    _updater.AddEntry(e);
                    _slotEntries[s] = e;
                    _slotEntryList.Add(e);
                }
            }
        }

        // Whether `slot` is currently claimable given its room is reached
        // and its access gate holds (full-view symbolic gate check).
        public bool IsAvailable(ItemSlot slot, IReadOnlyDictionary<ItemSlot, Item> working)
        {
            if (slot == null)
                return false;
            // A slot already present in the working assignment counts as taken, not available.
            if (working != null && working.ContainsKey(slot))
                return false;
            string room = !string.IsNullOrEmpty(slot.RoomId) ? slot.RoomId : (slot.Region != null ? slot.Region.Id : null);
            if (!string.IsNullOrEmpty(room) && !_pm.Has(_table.IdOf(GateTerms.OfRoom(room))))
                return false;
            // The check reads the live _pm, so inside a WithTempGrants body it reflects the
            // probe's grants; a null gate passes.
            return slot.AccessGate == null || GateTerms.Satisfied(slot.AccessGate, _pm, _table, _tier);
        }

        // Evaluates `body()` with the given grants applied, then restores
        // the base state. Base state is captured/restored via snapshots.
        public T WithTempGrants<T>(IReadOnlyList<Item> grants, Func<T> body)
        {
            // EnterTemp snapshots the base terms. Grants are then applied through ApplyItem, their
            // term changes are queued, and Run cascades them before body sees the state.
            _updater.EnterTemp();
            try
            {
                if (grants != null)
                    foreach (Item it in grants)
                        GateTerms.ApplyItem(_pm, _table, it);
                _updater.Run();
                return body();
            }
            finally
            {
                // The finally block rolls terms and the queue back even when body throws, so the
                // base state from Compute survives each probe.
                _updater.RevertTemp();
            }
        }

        // True once Compute has produced a solved base state.
        public bool HasBaseState { get { return _baseSolved; } }

        public ReachabilityResult Compute(IReadOnlyDictionary<ItemSlot, Item> assignment,
                                          bool fullRandomMode,
                                          IReadOnlyList<Item> grants)
        {
            // Each call starts from empty terms and an empty queue, so nothing from an earlier
            // assignment carries over.
            _updater.ResetAll();
            _baseSolved = false;
            _collected.Clear();

            // Materialize this attempt's item view: exactly the assigned
            // slots' items are live.
            ReachabilityResult result;
            // Every slot's item is cleared first, so a slot missing from this assignment has no
            // item and its entry cannot fire.
            for (int i = 0; i < _slotEntryList.Count; i++)
                _slotEntryList[i].SetItem(null);
            if (assignment != null)
            {
                foreach (KeyValuePair<ItemSlot, Item> kv in assignment)
                {
                    if (kv.Key == null)
                        continue;
                    SlotEntry e;
                    if (!_slotEntries.TryGetValue(kv.Key, out e))
                    {
                        // Slot outside the session set: register its entry on the fly.
                        e = new SlotEntry(_graph, _table, kv.Key, null, _collected, _tier);
                        // The new entry is indexed by the updater and kept, so later attempts
                        // reuse it.
                        _updater.AddEntry(e);
                        _slotEntries[kv.Key] = e;
                        _slotEntryList.Add(e);
                    }
                    e.SetItem(kv.Value);
                }
            }

            result = new ReachabilityResult { RoomMode = true };
            PlayerState state = PlayerState.WithStartingAbilities(fullRandomMode);
            state.AllowedTechniqueTier = _tier;
            result.State = state;

            // Seed starts and starting abilities.
            foreach (string sn in _graph.StartNodes)
                GateTerms.MarkNode(_pm, _table, _graph, sn);
            if (!string.IsNullOrEmpty(_graph.StartRoom))
                GateTerms.MarkRoom(_pm, _table, _graph, _graph.StartRoom);
            // The starting abilities are written as terms so that gates needing them pass from the
            // first update.
            foreach (AbilityId a in state.Abilities)
                _pm.Set(_table.GetOrAdd(GateTerms.OfAbility(a)), 1);

            // Fixed grants, then solve.
            if (grants != null)
                foreach (Item g in grants)
                    GateTerms.ApplyItem(_pm, _table, g);
            // All seeding went through Set and is already queued, so SolveIncremental only has to
            // update the roots and then cascade.
            result.StepCount = _updater.SolveIncremental();
            _baseSolved = true;

            // --- terms -> PlayerState ---
            foreach (string nodeKey in _nodeKeys)
            {
                if (_pm.Has(_table.IdOf(GateTerms.OfNode(nodeKey))))
                    state.ReachedNodes.Add(nodeKey);
            }
            // Besides the named node keys, any table term prefixed "node:" that is set is
            // reported, e.g. "node:Hall#west" adds "Hall#west"; names containing "::" are left
            // out.
            foreach (LogicTerm t in _table.All)
            {
                if (t == null || t.Name == null) continue;
                if (t.Name.StartsWith("node:", StringComparison.Ordinal)
                    && t.Name.IndexOf("::", StringComparison.Ordinal) < 0
                    && _pm.Has(t.Id))
                    state.ReachedNodes.Add(t.Name.Substring("node:".Length));
            }
            foreach (string room in _roomKeys)
            {
                if (_pm.Has(_table.IdOf(GateTerms.OfRoom(room))))
                    state.ReachableRooms.Add(room);
            }
            // Rooms are gathered the same way, so a room known only through a "room:" term, and
            // not through _roomKeys, is still reported.
            foreach (LogicTerm t in _table.All)
            {
                if (t == null || t.Name == null) continue;
                if (t.Name.StartsWith("room:", StringComparison.Ordinal) && _pm.Has(t.Id))
                    state.ReachableRooms.Add(t.Name.Substring("room:".Length));
            }

            // Materialize the solved abilities, permissions, cold state and items.
            foreach (AbilityId a in Enum.GetValues(typeof(AbilityId)))
            {
                if (_pm.Has(_table.IdOf(GateTerms.OfAbility(a))))
                    state.Abilities.Add(a);
            }
            foreach (Permission perm in PermissionsData.All.Values)
            {
                if (_pm.Has(_table.IdOf(GateTerms.OfPermission(perm.Id))))
                    state.Permissions.Add(perm.Id);
            }
            if (_pm.Has(_table.IdOf("state:cold")))
                state.HasColdResistance = true;
            foreach (LogicTerm t in _table.All)
            {
                if (t == null || t.Name == null) continue;
                // Item terms are reported by the part of their name after the "item:" prefix.
                if (t.Name.StartsWith("item:", StringComparison.Ordinal) && _pm.Has(t.Id))
                    state.OwnedItems.Add(t.Name.Substring("item:".Length));
            }

            foreach (string rm in state.ReachableRooms)
                result.ReachedRoomIds.Add(rm);
            // Both room lists are sorted ordinally, so their order does not depend on set
            // iteration.
            result.ReachedRoomIds.Sort(StringComparer.Ordinal);
            // Unreached rooms come only from the graph's RoomNodes keys, so a room known only from
            // a slot or a door target is never listed as unreached.
            foreach (string rm in _graph.RoomNodes.Keys)
                if (!state.ReachableRooms.Contains(rm))
                    result.UnreachedRoomIds.Add(rm);
            result.UnreachedRoomIds.Sort(StringComparer.Ordinal);

            foreach (CheckLogicEntry ck in _graph.Checks.Values)
            {
                // Cross-check: termView is the engine's verdict, and stateView re-derives it from
                // PlayerState through GateEvaluator. In both, a "#room" node also counts as reached
                // through its room.
                bool termView = DoorEntries.NodeReached(ck.Node, _pm, _table)
                                && GateTerms.Satisfied(ck.Gate, _pm, _table, _tier);
                bool stateView = (ck.Node == null || state.ReachedNodes.Contains(ck.Node)
                                  || (ck.Node.EndsWith("#room", StringComparison.Ordinal)
                                      && state.ReachableRooms.Contains(DoorLogicGraph.RoomOfNode(ck.Node))))
                                 && (ck.Gate == null || GateEvaluator.Satisfied(ck.Gate, state));
                // CheckTermTrue counts the checks the engine holds satisfied. At most 8 mismatches
                // are recorded, each tagged by which view alone said true.
                if (termView)
                    result.CheckTermTrue++;
                if (termView != stateView && result.CheckMismatch.Count < 8)
                    result.CheckMismatch.Add("[" + (termView ? "term-only" : "state-only") + "] " + ck.Key
                                             + " | node=" + ck.Node + " | gate=" + (ck.Gate == null ? "null" : ck.Gate.Kind.ToString()));
            }

            // --- blocked slots in reached rooms ---
            if (assignment != null)
            {
                foreach (KeyValuePair<ItemSlot, Item> kv in assignment)
                {
                    ItemSlot slot = kv.Key;
                    // Ungated slots are never reported as blocked.
                    if (slot.AccessGate == null)
                        continue;
                    string room = !string.IsNullOrEmpty(slot.RoomId) ? slot.RoomId : (slot.Region != null ? slot.Region.Id : null);
                    // Blocked means the slot's room (RoomId first, as in SlotEntry) is reached but
                    // its gate fails against PlayerState. Slots without a room are not reported.
                    if (room != null && state.ReachableRooms.Contains(room) && !GateEvaluator.Satisfied(slot.AccessGate, state))
                        result.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
                }
            }

            return result;
        }
    }
}
