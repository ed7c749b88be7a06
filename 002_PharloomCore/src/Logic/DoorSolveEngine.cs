/*
 * Runs a worklist fixpoint over integer terms held in a Progression. Each logic rule (graph node,
 * door, event, check, item slot) becomes an UpdateEntry that lists the terms it reads in Terms,
 * tests them in CanGet and writes new terms in OnAdd. MainUpdater indexes entries by those terms.
 * Because the Progression's TermChanged callback queues every term whose value changes, Run only
 * revisits entries whose inputs moved, and entries that read no term are kept as roots to be
 * updated directly. EnterTemp, CommitTemp and RevertTemp wrap a probe in a snapshot of the term
 * values so it can be kept or rolled back.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    // Shared helpers for the solver's update entries.
    internal static class DoorEntries
    {
        /// <summary>
        /// Gathers the gate's term ids into a set first, so a term named several times in the gate
        /// appears once in the returned dependency array; the order follows the HashSet and carries
        /// no meaning.
        /// </summary>
        public static int[] Deps(Gate gate, TermTable table)
        {
            var set = new HashSet<int>();
            GateTerms.Collect(gate, table, set);
            var arr = new int[set.Count];
            set.CopyTo(arr);
            return arr;
        }

        // A node/real room is reached when its symbolic waypoint term is set.
        public static bool NodeReached(string node, Progression pm, TermTable table)
        {
            // An empty node means the rule has no location requirement, so it counts as reached.
            if (string.IsNullOrEmpty(node))
                return true;
            if (pm.Has(table.IdOf(GateTerms.OfNode(node))))
                return true;
            // Only nodes whose name ends in "#room" fall back to a room term, so a node like
            // "Hall#room" counts as reached once either its own node term or the room term derived
            // from it by RoomOfNode is set; other nodes need their own term.
            if (!node.EndsWith("#room", StringComparison.Ordinal))
                return false;
            string room = DoorLogicGraph.RoomOfNode(node);
            // A null room from RoomOfNode gives false. An id outside the Progression also reads as
            // not set, since Get yields 0 there.
            return room != null && pm.Has(table.IdOf(GateTerms.OfRoom(room)));
        }
    }

    // ---------------------------------------------------------------------
    // Entry 1 - a graph node.
    // ---------------------------------------------------------------------
    internal sealed class NodeEntry : UpdateEntry
    {
        private readonly DoorLogicGraph _g;
        private readonly TermTable _t;
        private readonly string _key;
        private readonly Gate _gate;
        private readonly int _tier;
        private readonly int[] _deps;

        /// <summary>
        /// Dependencies are only the gate's terms, so a node whose gate reads no term gets no term
        /// index and is registered by MainUpdater as a root.
        /// </summary>
        public NodeEntry(DoorLogicGraph g, TermTable t, string key, Gate gate, int tier)
        {
            _g = g;
            _t = t;
            _key = key;
            _gate = gate;
            _tier = tier;
            _deps = DoorEntries.Deps(gate, t);
        }

        public override IEnumerable<int> Terms { get { return _deps; } }
        public override bool CanGet(Progression pm) { return GateTerms.Satisfied(_gate, pm, _t, _tier); }
        /// <summary>
        /// Firing marks this node reached through GateTerms.MarkNode; any resulting term change is
        /// queued by the Progression callback so dependents re-evaluate.
        /// </summary>
        public override void OnAdd(Progression pm) { GateTerms.MarkNode(pm, _t, _g, _key); }
    }

    // ---------------------------------------------------------------------
    // Entry 2 - a door rule.
    // ---------------------------------------------------------------------
    internal sealed class DoorEntry : UpdateEntry
    {
        private readonly DoorLogicGraph _g;
        private readonly TermTable _t;
        private readonly DoorLogicEntry _door;
        private readonly int _tier;
        private readonly int[] _deps;

        public DoorEntry(DoorLogicGraph g, TermTable t, DoorLogicEntry door, int tier)
        {
            _g = g;
            _t = t;
            _door = door;
            _tier = tier;
            // Besides the gate, the door depends on its From node term and, for FromAnyPartition
            // doors, on the From node's room term, matching the two ways CanGet accepts the source
            // side; without them the door would not be revisited when its source becomes reached.
            // GetOrAdd is used here so these terms exist before CanGet looks them up with IdOf.
            var set = new HashSet<int>();
            GateTerms.Collect(door.Gate, t, set);
            if (door.FromAnyPartition)
            {
                string room = DoorLogicGraph.RoomOfNode(door.From);
                if (room != null)
                    set.Add(t.GetOrAdd(GateTerms.OfRoom(room)));
            }
            if (!string.IsNullOrEmpty(door.From))
                set.Add(t.GetOrAdd(GateTerms.OfNode(door.From)));
            _deps = new int[set.Count];
            set.CopyTo(_deps);
        }

        public override IEnumerable<int> Terms { get { return _deps; } }

        public override bool CanGet(Progression pm)
        {
            // A door without a From node never fires, whatever its gate.
            if (string.IsNullOrEmpty(_door.From))
                return false;
            bool fromOk = pm.Has(_t.IdOf(GateTerms.OfNode(_door.From)));
            // FromAnyPartition lets any reached part of the source room stand in for the exact
            // From node.
            if (!fromOk && _door.FromAnyPartition)
            {
                string room = DoorLogicGraph.RoomOfNode(_door.From);
                fromOk = room != null && pm.Has(_t.IdOf(GateTerms.OfRoom(room)));
            }
            return fromOk && GateTerms.Satisfied(_door.Gate, pm, _t, _tier);
        }

        public override void OnAdd(Progression pm)
        {
            // ToPort names the landing side; its own node term is set first.
            if (!string.IsNullOrEmpty(_door.ToPort))
            {
                pm.Set(_t.GetOrAdd(GateTerms.OfNode(_door.ToPort)), 1);
                DoorLogicEntry targetDoor;
                // When ToPort is itself a door key with a From node, the landing is that door's
                // From node. Otherwise the port name becomes a node name by swapping '@' for '#',
                // e.g. "Hall@west" becomes "Hall#west", and that node is set only if the graph
                // defines it.
                if (_g.Doors.TryGetValue(_door.ToPort, out targetDoor) && targetDoor.From != null)
                    GateTerms.MarkNode(pm, _t, _g, targetDoor.From);
                else
                {
                    string direct = _door.ToPort.Replace('@', '#');
                    if (_g.Nodes.ContainsKey(direct))
                        pm.Set(_t.GetOrAdd(GateTerms.OfNode(direct)), 1);
                }
                // The port's room is marked as well, and ToRoom adds a room independent of ToPort,
                // so a door can land on a port, a room or both.
                string targetRoom = DoorLogicGraph.RoomOfNode(_door.ToPort);
                if (targetRoom != null)
                    GateTerms.MarkRoom(pm, _t, _g, targetRoom);
            }
            if (!string.IsNullOrEmpty(_door.ToRoom))
                GateTerms.MarkRoom(pm, _t, _g, _door.ToRoom);
        }
    }

    // ---------------------------------------------------------------------
    // Entry 3 - an event rule.
    // ---------------------------------------------------------------------
    internal sealed class EventEntry : UpdateEntry
    {
        private readonly DoorLogicGraph _g;
        private readonly TermTable _t;
        private readonly EventLogicEntry _ev;
        private readonly int _tier;
        private readonly int[] _deps;

        public EventEntry(DoorLogicGraph g, TermTable t, EventLogicEntry ev, int tier)
        {
            _g = g;
            _t = t;
            _ev = ev;
            _tier = tier;
            // Dependencies are the gate terms plus, when the event is tied to a node, that node's
            // term.
            var set = new HashSet<int>();
            GateTerms.Collect(ev.Gate, t, set);
            if (!string.IsNullOrEmpty(ev.Node))
                set.Add(t.GetOrAdd(GateTerms.OfNode(ev.Node)));
            _deps = new int[set.Count];
            set.CopyTo(_deps);
        }

        public override IEnumerable<int> Terms { get { return _deps; } }

        public override bool CanGet(Progression pm)
        {
            // An event with a node requires that exact node term; unlike checks, there is no room
            // fallback.
            if (!string.IsNullOrEmpty(_ev.Node) && !pm.Has(_t.IdOf(GateTerms.OfNode(_ev.Node))))
                return false;
            return GateTerms.Satisfied(_ev.Gate, pm, _t, _tier);
        }

        public override void OnAdd(Progression pm)
        {
            // The event's Key is written as a node term, so gates and other rules test a completed
            // event the same way they test a reached node.
            pm.Set(_t.GetOrAdd(GateTerms.OfNode(_ev.Key)), 1);
        }
    }

    // ---------------------------------------------------------------------
    // Entry 4 - a check rule.
    // ---------------------------------------------------------------------
    internal sealed class CheckEntry : UpdateEntry
    {
        private readonly DoorLogicGraph _g;
        private readonly TermTable _t;
        private readonly CheckLogicEntry _ck;
        private readonly int _tier;
        private readonly int[] _deps;

        public CheckEntry(DoorLogicGraph g, TermTable t, CheckLogicEntry ck, int tier)
        {
            _g = g;
            _t = t;
            _ck = ck;
            _tier = tier;
            var set = new HashSet<int>();
            GateTerms.Collect(ck.Gate, t, set);
            // The node term and its room term are both listed because NodeReached accepts either
            // for "#room" nodes. The room dependency is added for any node that has a room.
            if (!string.IsNullOrEmpty(ck.Node))
            {
                set.Add(t.GetOrAdd(GateTerms.OfNode(ck.Node)));
                // Also depends on the node's room term.
                string room = DoorLogicGraph.RoomOfNode(ck.Node);
                if (room != null)
                    set.Add(t.GetOrAdd(GateTerms.OfRoom(room)));
            }
            _deps = new int[set.Count];
            set.CopyTo(_deps);
        }

        public override IEnumerable<int> Terms { get { return _deps; } }

        public override bool CanGet(Progression pm)
        {
            // NodeReached treats an empty Node as reached, so a check without a node depends only
            // on its gate.
            if (!DoorEntries.NodeReached(_ck.Node, pm, _t))
                return false;
            return GateTerms.Satisfied(_ck.Gate, pm, _t, _tier);
        }

        public override void OnAdd(Progression pm)
        {
            // Like an event, a check records its Key as a node term.
            pm.Set(_t.GetOrAdd(GateTerms.OfNode(_ck.Key)), 1);
        }
    }

    // ---------------------------------------------------------------------
    // Entry 5 - an item slot.
    // ---------------------------------------------------------------------
    // OnAdd records the slot as collected and applies its item.
    internal sealed class SlotEntry : UpdateEntry
    {
        private readonly TermTable _t;
        private readonly ItemSlot _slot;
        private Item _item;
        private readonly HashSet<ItemSlot> _collected;
        private readonly int _tier;
        private readonly string _room;
        private readonly int[] _deps;

        public SlotEntry(DoorLogicGraph g, TermTable t, ItemSlot slot, Item item,
                         HashSet<ItemSlot> collected, int tier)
        {
            _t = t;
            _slot = slot;
            _item = item;
            _collected = collected;
            _tier = tier;
            // The slot's room is RoomId when set, else the region id, else null; IsAvailable and
            // the blocked-slot report in DoorSolver pick the room the same way.
            _room = slot == null ? null
                : (!string.IsNullOrEmpty(slot.RoomId) ? slot.RoomId : (slot.Region != null ? slot.Region.Id : null));
            var set = new HashSet<int>();
            // A null slot is passed to Collect as a null gate.
            GateTerms.Collect(slot != null ? slot.AccessGate : null, t, set);
            if (!string.IsNullOrEmpty(_room))
                set.Add(t.GetOrAdd(GateTerms.OfRoom(_room)));
            _deps = new int[set.Count];
            set.CopyTo(_deps);
        }

        public override IEnumerable<int> Terms { get { return _deps; } }
        /// <summary>
        /// SetItem only swaps the item and queues nothing, so it has to happen before the terms
        /// this entry depends on are set, as DoorSolver.Compute does right after ResetAll.
        /// </summary>
        public void SetItem(Item item) { _item = item; }

        public override bool CanGet(Progression pm)
        {
            // A slot with no item assigned never fires, which keeps unassigned locations out of
            // the solve.
            if (_item == null)
                return false;
            if (!string.IsNullOrEmpty(_room) && !pm.Has(_t.IdOf(GateTerms.OfRoom(_room))))
                return false;
            return GateTerms.Satisfied(_slot.AccessGate, pm, _t, _tier);
        }

        public override void OnAdd(Progression pm)
        {
            // The collected set is owned by the solver and shared by all its slot entries. It may
            // be null, in which case only the item is applied.
            if (_collected != null)
                _collected.Add(_slot);
            GateTerms.ApplyItem(pm, _t, _item);
        }
    }

    // =====================================================================
    // MainUpdater - the shared incremental engine.
    // =====================================================================
    public sealed class MainUpdater
    {
        public Progression Pm { get; private set; }
        /// <summary>
        /// _byTerm maps a term id to the entries that read it. _pending together with _queued forms
        /// a FIFO in which each term waits at most once. _all holds every entry in insertion order,
        /// and _roots holds those with no term to wait on.
        /// </summary>
        private readonly Dictionary<int, List<UpdateEntry>> _byTerm = new Dictionary<int, List<UpdateEntry>>();
        private readonly Queue<int> _pending = new Queue<int>();
        private readonly HashSet<int> _queued = new HashSet<int>();
        private readonly List<UpdateEntry> _all = new List<UpdateEntry>();
        private readonly List<UpdateEntry> _roots = new List<UpdateEntry>();
        /// <summary>
        /// Snapshot of term values taken by EnterTemp and restored by RevertTemp.
        /// </summary>
        private readonly Progression _saved;

        /// <summary>Safety cap on fixpoint propagation steps.</summary>
        public int MaxSteps { get; set; }

        /// <summary>Cascade steps of the most recent Run()/SolveIncremental().</summary>
        public int LastStepCount { get; private set; }

        public MainUpdater(Progression pm)
        {
            if (pm == null)
                throw new ArgumentNullException("pm");
            Pm = pm;
            // engine-wide default; callers may raise it for big levels
            MaxSteps = 2000000;
            // From here on, every value change made through Set or CopyFrom queues its term; Clear
            // bypasses the callback, which ResetAll relies on.
            Pm.TermChanged = delegate(int t) { EnqueueTerm(t); };
            // The snapshot gets the same capacity because CopyFrom ignores tables of a different
            // length.
            _saved = new Progression(pm.Capacity);
        }

        public void AddEntry(UpdateEntry entry)
        {
            if (entry == null)
                return;
            // Every non-null entry lands in _all, so UpdateAll and the temp state sweeps reach it
            // even when Terms is null. Such an entry is neither indexed nor a root, so
            // SolveIncremental and Run never update it.
            _all.Add(entry);
            IEnumerable<int> terms = entry.Terms;
            if (terms == null)
                return;
            bool any = false;
            foreach (int t in terms)
            {
                // Negative ids are skipped; an entry whose terms are all negative, or which has
                // none, becomes a root.
                if (t < 0)
                    continue;
                any = true;
                List<UpdateEntry> list;
                if (!_byTerm.TryGetValue(t, out list))
                {
                    list = new List<UpdateEntry>(2);
                    _byTerm[t] = list;
                }
                // Contains keeps a term from listing the same entry twice, but adding the same
                // entry twice still puts it twice in _all.
                if (!list.Contains(entry))
                    list.Add(entry);
            }
            if (!any)
                _roots.Add(entry);
        }

        public void AddEntries(IEnumerable<UpdateEntry> entries)
        {
            if (entries == null)
                return;
            foreach (UpdateEntry e in entries)
                AddEntry(e);
        }

        public void EnqueueTerm(int termId)
        {
            if (termId < 0)
                return;
            // A term that is already waiting is not queued again, so several changes to it before
            // it is popped cost a single pass over its dependents.
            if (!_queued.Add(termId))
                return;
            _pending.Enqueue(termId);
        }

        /// <summary>
        /// GrantTerm and GrantTerms go through Set, so granted terms are queued and picked up by
        /// the next Run.
        /// </summary>
        public void GrantTerm(int termId, int value = 1) { Pm.Set(termId, value); }
        public void GrantTerms(IEnumerable<int> termIds)
        {
            if (termIds == null)
                return;
            foreach (int t in termIds)
                Pm.Set(t, 1);
        }

        /// <summary>Update every entry once against the current Pm.
        /// Call after granting root progress so rooted entries fire;
        /// then Run() to cascade.</summary>
        public void UpdateAll()
        {
            for (int i = 0; i < _all.Count; i++)
                _all[i].Update(Pm);
        }

        /// <summary>Pop queued terms and notify their dependents.
        /// Returns the number of terms processed.</summary>
        public int Run()
        {
            int steps = 0;
            // Updates may Set further terms, which the callback appends to this same queue, so the
            // loop runs until no term changes or the cap is hit. Terms left behind by the cap stay
            // queued for the next Run.
            while (_pending.Count > 0)
            {
                if (++steps > MaxSteps)
                    break;
                int t = _pending.Dequeue();
                // The id is removed from _queued before its dependents are notified, so a
                // dependent that changes this same term queues it again.
                _queued.Remove(t);
                List<UpdateEntry> list;
                if (!_byTerm.TryGetValue(t, out list) || list.Count == 0)
                    continue;
                // The count is read once, so entries appended to this list during the pass are not
                // visited in it.
                int n = list.Count;
                for (int i = 0; i < n; i++)
                    list[i].Update(Pm);
            }
            LastStepCount = steps;
            return steps;
        }

        /// <summary>Incremental re-solve: update the rooted entries once,
        /// then cascade.</summary>
        public int SolveIncremental()
        {
            // Roots have no term to trigger them, so they are updated directly; every other entry
            // is reached through terms already queued by the seeding Sets.
            for (int i = 0; i < _roots.Count; i++)
                _roots[i].Update(Pm);
            return Run();
        }

        /// <summary>Full solve from scratch (call on a fresh updater or after
        /// seeding start nodes directly into Pm): update all, cascade, done.</summary>
        public int Solve()
        {
            UpdateAll();
            return Run();
        }

        /// <summary>Reset the updater and its entries for a fresh attempt:
        /// clears term state and queue so every entry re-updates from term-empty.</summary>
        public void ResetAll()
        {
            // Pm.Clear does not fire TermChanged, so clearing queues nothing; the queue is emptied
            // separately just below.
            for (int i = 0; i < _all.Count; i++)
                _all[i].Reset();
            Pm.Clear();
            _pending.Clear();
            _queued.Clear();
            LastStepCount = 0;
        }

        // --- temp transaction around a probe ---
        public void EnterTemp()
        {
            // The snapshot is taken before Temp is set, so RevertTemp's CopyFrom restores Temp to
            // its value before the probe.
            _saved.CopyFrom(Pm);
            Pm.Temp = true;
        }

        public void CommitTemp()
        {
            // Committing keeps the probe's term values and turns entries marked Temporary into
            // Permanent; _saved is left untouched.
            for (int i = 0; i < _all.Count; i++)
            {
                UpdateEntry e = _all[i];
                if (e.State == TempState.Temporary)
                    e.State = TempState.Permanent;
            }
            Pm.Temp = false;
        }

        public void RevertTemp()
        {
            for (int i = 0; i < _all.Count; i++)
            {
                // Entries marked Temporary during the probe return to None before the term values
                // are rolled back.
                UpdateEntry e = _all[i];
                if (e.State == TempState.Temporary)
                    e.State = TempState.None;
            }
            Pm.Temp = false;
            // Suppress re-queueing across the restore; the queue is cleared afterwards.
            Action<int> savedCb = Pm.TermChanged;
            Pm.TermChanged = null;
            try
            {
                Pm.CopyFrom(_saved);
            }
            finally
            {
                Pm.TermChanged = savedCb;
            }
            // Terms queued by the probe but not yet run are dropped together with the rolled-back
            // values.
            _pending.Clear();
            _queued.Clear();
        }

        public IEnumerable<UpdateEntry> Entries { get { return _all; } }
        public int EntryCount { get { return _all.Count; } }
        public int RootCount { get { return _roots.Count; } }
    }
}
