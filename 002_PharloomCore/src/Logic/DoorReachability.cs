/*
 * Works out which rooms, nodes, checks and regions a player can reach for a slot-to-item
 * assignment on a DoorLogicGraph. Compute normally reuses a per-thread DoorSolver, rebuilt only
 * when the graph, the slot list instance or the technique tier changes. When the assignment names
 * a slot that is not in the list, it falls back to ComputeLegacy, which builds a fresh term table
 * and solver on every call. Both paths finish with RollUpRegions. ProbeAvailableCount reads the
 * same per-thread cache, so it answers only after Compute has built a solver for that graph and
 * tier on the calling thread.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Data;
using PharloomCore.Logic;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 入口 logic 图的可达性求解：给定 slot→item 赋值与逻辑图，
    /// 输出可达房间 / check / 阻挡 slot 的 ReachabilityResult。
    /// </summary>
    public static class DoorReachability
    {
        /// <summary>
        /// Default tier limit for Compute and ComputeLegacy.
        /// </summary>
        public const int MaxTechniqueTier = 3;

        /// <summary>
        /// Incremented on each cache rebuild. It is static, not per-thread, so it sums rebuilds
        /// across threads.
        /// </summary>
        public static int SolverBuilds { get; private set; }

        /// <summary>
        /// The cache fields are ThreadStatic, so each thread keeps its own solver and key; all four
        /// are written together in Compute.
        /// </summary>
        [System.ThreadStatic] private static DoorSolver _cache;
        [System.ThreadStatic] private static DoorLogicGraph _cacheGraph;
        [System.ThreadStatic] private static System.Collections.Generic.List<ItemSlot> _cacheSlots;
        [System.ThreadStatic] private static int _cacheTier;

        /// <summary>图/槽/等级不变时复用 DoorSolver。
        /// assignment 含不在 allSlots 里的槽时走一次性求解，不改缓存。</summary>
        /// <param name="allowedTechniqueTier">允许的技能等级上限。</param>
        public static ReachabilityResult Compute(IReadOnlyDictionary<ItemSlot, Item> assignment,
            List<ItemSlot> allSlots, DoorLogicGraph graph, Region[] regions, bool fullRandomMode,
            IReadOnlyList<Item> grants = null, int allowedTechniqueTier = MaxTechniqueTier)
        {
            // A missing or empty graph yields a room-mode result holding only starting abilities,
            // with no rooms or regions.
            if (graph == null || graph.IsEmpty)
                return new ReachabilityResult { RoomMode = true, State = PlayerState.WithStartingAbilities(fullRandomMode) };
            // 赋值含不在 allSlots 里的槽 → 走一次性求解
            if (assignment != null && allSlots != null)
            {
                bool foreign = false;
                foreach (var kv in assignment)
                {
                    // Membership is tested by reference through ContainsSlot, so an equal but
                    // distinct slot object counts as foreign. The scan costs assignment size times
                    // slot count.
                    if (!ContainsSlot(allSlots, kv.Key)) { foreign = true; break; }
                }
                // The one-off path leaves the cached solver and its key untouched.
                if (foreign) return ComputeLegacy(assignment, allSlots, graph, regions, fullRandomMode, grants, allowedTechniqueTier);
            }
            // The graph and slot list are compared by reference, so passing a new list holding the
            // same slots forces a rebuild. A null assignment or slot list skips the foreign check
            // above and comes straight here.
            if (_cache == null || _cacheTier != allowedTechniqueTier || !ReferenceEquals(_cacheGraph, graph) || !ReferenceEquals(_cacheSlots, allSlots) || _cacheTier != allowedTechniqueTier)
            {
                _cache = new DoorSolver(graph, allSlots, allowedTechniqueTier);
                _cacheGraph = graph;
                _cacheSlots = allSlots;
                _cacheTier = allowedTechniqueTier;
                SolverBuilds++;
            }
            // Region roll-up runs on every result, whether the solver was reused or rebuilt.
            var result = _cache.Compute(assignment, fullRandomMode, grants);
            RollUpRegions(result, graph, regions);
            return result;
        }

        /// <summary>
        /// 区域汇总：区域 id 作为房间（区域汇总节点所在的房间）可达即到达该区域；
        /// 图里有该区域的节点却未达则记为未达区域。
        /// </summary>
        private static void RollUpRegions(ReachabilityResult r, DoorLogicGraph graph, Region[] regions)
        {
            if (regions == null) return;
            foreach (var reg in regions)
            {
                // Example: region Moss counts as reached when room Moss is reachable. Otherwise it
                // is listed as unreached only if the graph has nodes in a room named Moss, and a
                // region with neither appears in neither list.
                if (r.State.ReachableRooms.Contains(reg.Id)) r.ReachedRegionIds.Add(reg.Id);
                else if (graph.RoomNodes.ContainsKey(reg.Id)) r.UnreachedRegionIds.Add(reg.Id);
            }
        }

        /// <summary>临时加入 grants 后 open 中可摆的槽数；缓存的求解器不可用时返回 -1。</summary>
        public static int ProbeAvailableCount(DoorLogicGraph graph, List<ItemSlot> allSlots, int tier,
            IReadOnlyList<Item> grants, List<ItemSlot> open,
            IReadOnlyDictionary<ItemSlot, Item> working,
            List<ItemSlot> collectInto = null)
        {
            // -1 means there is no usable cache: none was built on this thread, the graph or tier
            // differs, or there is no base state yet. The slot list is not compared here.
            if (graph == null || graph.IsEmpty || _cache == null) return -1;
            if (!ReferenceEquals(_cacheGraph, graph) || _cacheTier != tier) return -1;
            if (!_cache.HasBaseState) return -1;
            // Counting runs inside the callback given to WithTempGrants. Open is scanned in order,
            // and each available slot is appended to collectInto, which is not cleared first.
            return _cache.WithTempGrants(grants, () =>
            {
                int n = 0;
                for (int i = 0; i < open.Count; i++)
                {
                    var s = open[i];
                    if (_cache.IsAvailable(s, working))
                    {
                        n++;
                        collectInto?.Add(s);
                    }
                }
                return n;
            });
        }

        private static bool ContainsSlot(List<ItemSlot> slots, ItemSlot slot)
        {
            // Uses reference equality, not Equals.
            for (int i = 0; i < slots.Count; i++) if (ReferenceEquals(slots[i], slot)) return true;
            return false;
        }

        private static ReachabilityResult ComputeLegacy(IReadOnlyDictionary<ItemSlot, Item> assignment,
            List<ItemSlot> allSlots, DoorLogicGraph graph, Region[] regions, bool fullRandomMode,
            IReadOnlyList<Item> grants = null, int allowedTechniqueTier = MaxTechniqueTier)
        {
            var r = new ReachabilityResult { RoomMode = true };
            var state = PlayerState.WithStartingAbilities(fullRandomMode);
            state.AllowedTechniqueTier = allowedTechniqueTier;
            r.State = state;
            if (graph == null || graph.IsEmpty) return r;

            // The table is seeded with every ability, every permission and the cold state, so the
            // IdOf lookups in step 5 find them even when no gate mentions them.
            var table = new TermTable();
            foreach (AbilityId a in Enum.GetValues(typeof(AbilityId))) table.GetOrAdd(GateTerms.OfAbility(a));
            foreach (var p in PermissionsData.All.Values) table.GetOrAdd(GateTerms.OfPermission(p.Id));
            table.GetOrAdd("state:cold");

            // These sets compare Ordinal, unlike the case-insensitive room names gathered while
            // the graph was loaded.
            var nodeSet = new HashSet<string>(StringComparer.Ordinal);
            var roomSet = new HashSet<string>(StringComparer.Ordinal);
            var mentionedTerms = new HashSet<int>();

            // 1) 枚举 + 收集术语
            foreach (var kv in graph.Nodes)
            {
                nodeSet.Add(kv.Key);
                GateTerms.Collect(kv.Value, table, mentionedTerms);
                if (!graph.NodeRoom.TryGetValue(kv.Key, out var nr)) nr = DoorLogicGraph.RoomOfNode(kv.Key);
                if (!string.IsNullOrEmpty(nr)) roomSet.Add(nr);
            }
            foreach (var d in graph.Doors.Values)
            {
                GateTerms.Collect(d.Gate, table, mentionedTerms);
                // Door endpoints join the node set. Only From gets a term here; ToPort gets one in
                // the node-set loop below.
                if (!string.IsNullOrEmpty(d.From)) { nodeSet.Add(d.From); table.GetOrAdd(GateTerms.OfNode(d.From)); }
                if (!string.IsNullOrEmpty(d.ToPort)) nodeSet.Add(d.ToPort);
                if (!string.IsNullOrEmpty(d.ToRoom)) roomSet.Add(d.ToRoom);
            }
            foreach (var ev in graph.Events.Values)
            {
                GateTerms.Collect(ev.Gate, table, mentionedTerms);
                nodeSet.Add(ev.Key);   // 事件也作为节点
                if (!string.IsNullOrEmpty(ev.Node)) table.GetOrAdd(GateTerms.OfNode(ev.Node));
                // Event and check rooms come from their Node, not from their key.
                var er = DoorLogicGraph.RoomOfNode(ev.Node);
                if (!string.IsNullOrEmpty(er)) roomSet.Add(er);
            }
            foreach (var ch in graph.Checks.Values)
            {
                GateTerms.Collect(ch.Gate, table, mentionedTerms);
                if (!string.IsNullOrEmpty(ch.Node)) table.GetOrAdd(GateTerms.OfNode(ch.Node));
                var cr = DoorLogicGraph.RoomOfNode(ch.Node);
                if (!string.IsNullOrEmpty(cr)) roomSet.Add(cr);
            }
            if (!string.IsNullOrEmpty(graph.StartRoom)) roomSet.Add(graph.StartRoom);

            // 赋值中的槽：Access gate 也参与术语表
            if (assignment != null)
                foreach (var kv in assignment)
                {
                    GateTerms.Collect(kv.Key.AccessGate, table, mentionedTerms);
                    // A slot's room is its RoomId, otherwise its region's id.
                    var rid = !string.IsNullOrEmpty(kv.Key.RoomId) ? kv.Key.RoomId : (kv.Key.Region != null ? kv.Key.Region.Id : null);
                    if (!string.IsNullOrEmpty(rid)) roomSet.Add(rid);
                }

            foreach (var rid in roomSet) table.GetOrAdd(GateTerms.OfRoom(rid));
            foreach (var nid in nodeSet) table.GetOrAdd(GateTerms.OfNode(nid));

            // Progression is sized from table.Count at this point, after every room and node term
            // has been registered.
            var prog = new Progression(table.Count);
            var updater = new MainUpdater(prog);

            // 2) 初始事实
            foreach (var sn in graph.StartNodes) GateTerms.MarkNode(prog, table, graph, sn);
            // Start nodes and the start room are marked before any constraint is added; starting
            // abilities get value 1, and grants are applied as items.
            if (!string.IsNullOrEmpty(graph.StartRoom)) GateTerms.MarkRoom(prog, table, graph, graph.StartRoom);
            foreach (var a in state.Abilities) prog.Set(table.GetOrAdd(GateTerms.OfAbility(a)), 1);
            if (grants != null) foreach (var it in grants) GateTerms.ApplyItem(prog, table, it);

            // 3) 约束
            foreach (var kv in graph.Nodes) updater.AddEntry(new NodeEntry(graph, table, kv.Key, kv.Value, allowedTechniqueTier));
            foreach (var d in graph.Doors.Values) updater.AddEntry(new DoorEntry(graph, table, d, allowedTechniqueTier));
            foreach (var e in graph.Events.Values) updater.AddEntry(new EventEntry(graph, table, e, allowedTechniqueTier));
            foreach (var c in graph.Checks.Values) updater.AddEntry(new CheckEntry(graph, table, c, allowedTechniqueTier));
            // One shared set is handed to every SlotEntry.
            var legacyBaked = new HashSet<ItemSlot>();
            if (assignment != null)
                foreach (var kv in assignment)
                    updater.AddEntry(new SlotEntry(graph, table, kv.Key, kv.Value, legacyBaked, allowedTechniqueTier));

            // 4) 求解
            updater.Solve();
            // The solver's step count is reported on the result.
            r.StepCount = updater.LastStepCount;

            // 5) 回填玩家状态（含按名称前缀找回的 term）
            foreach (var nid in nodeSet)
                if (prog.Has(table.IdOf(GateTerms.OfNode(nid)))) state.ReachedNodes.Add(nid);
            // Besides nodeSet, any node: term that ended true and has no :: in its name is also
            // reported, so node terms created while collecting gates are not lost.
            foreach (var t in table.All)
                if (t != null && t.Name != null && t.Name.StartsWith("node:", StringComparison.Ordinal)
                    && t.Name.IndexOf("::", StringComparison.Ordinal) < 0 && prog.Has(t.Id))
                    state.ReachedNodes.Add(t.Name.Substring("node:".Length));
            foreach (var rid in roomSet)
                if (prog.Has(table.IdOf(GateTerms.OfRoom(rid)))) state.ReachableRooms.Add(rid);
            // Rooms are recovered the same way from room: terms, without the :: exclusion.
            foreach (var t in table.All)
                if (t != null && t.Name != null && t.Name.StartsWith("room:", StringComparison.Ordinal)
                    && prog.Has(t.Id)) state.ReachableRooms.Add(t.Name.Substring("room:".Length));
            foreach (AbilityId a in Enum.GetValues(typeof(AbilityId)))
                if (prog.Has(table.IdOf(GateTerms.OfAbility(a)))) state.Abilities.Add(a);
            foreach (var p in PermissionsData.All.Values)
                if (prog.Has(table.IdOf(GateTerms.OfPermission(p.Id)))) state.Permissions.Add(p.Id);
            if (prog.Has(table.IdOf("state:cold"))) state.HasColdResistance = true;
            // Owned items come only from item: terms that ended true.
            foreach (var t in table.All)
                if (t != null && t.Name != null && t.Name.StartsWith("item:", StringComparison.Ordinal) && prog.Has(t.Id))
                    state.OwnedItems.Add(t.Name.Substring("item:".Length));

            RollUpRegions(r, graph, regions);
            // Room lists are sorted ordinally. Unreached rooms are limited to rooms that own nodes
            // in the graph, so a room known only from a door target or a slot is never listed as
            // unreached.
            foreach (var rid in state.ReachableRooms) r.ReachedRoomIds.Add(rid);
            r.ReachedRoomIds.Sort(StringComparer.Ordinal);
            foreach (var rid in graph.RoomNodes.Keys)
                if (!state.ReachableRooms.Contains(rid)) r.UnreachedRoomIds.Add(rid);
            r.UnreachedRoomIds.Sort(StringComparer.Ordinal);

            // 6) check：位置可达 AND gate 满足；比较 term 视角与状态视角
            foreach (var ch in graph.Checks.Values)
            {
                // termView tests the check against solver terms, while stateView tests it against
                // the back-filled PlayerState through GateEvaluator. In stateView a null node
                // counts as reached, and a #room node counts when its room is reachable, e.g.
                // Hall#room with room Hall reachable.
                var termView = DoorEntries.NodeReached(ch.Node, prog, table)
                               && GateTerms.Satisfied(ch.Gate, prog, table, allowedTechniqueTier);
                var stateView = (ch.Node == null || state.ReachedNodes.Contains(ch.Node)
                                 || (ch.Node.EndsWith("#room", StringComparison.Ordinal) && state.ReachableRooms.Contains(DoorLogicGraph.RoomOfNode(ch.Node))))
                                && (ch.Gate == null || GateEvaluator.Satisfied(ch.Gate, state));
                // CheckTermTrue counts checks that are true by terms. Disagreements are logged as
                // term-only or state-only, and only the first 8 are kept.
                if (termView) r.CheckTermTrue++;
                if (termView != stateView && r.CheckMismatch.Count < 8)
                    r.CheckMismatch.Add("[" + (termView ? "term-only" : "state-only") + "] " + ch.Key + " | node=" + ch.Node + " | gate=" + (ch.Gate == null ? "null" : ch.Gate.Kind.ToString()));
            }

            // 7) 房间可达但 access gate 未满足的 slot 记为阻挡
            if (assignment != null)
                foreach (var kv in assignment)
                {
                    var slot = kv.Key;
                    // A slot without an access gate is never reported as blocked.
                    if (slot.AccessGate == null) continue;
                    var rid = !string.IsNullOrEmpty(slot.RoomId) ? slot.RoomId : (slot.Region != null ? slot.Region.Id : null);
                    // A slot is reported only when its room (RoomId first) is reachable and its
                    // access gate fails. Slots without a room or in unreached rooms are not
                    // listed. The id falls back to SourceKey, then "?".
                    if (rid != null && state.ReachableRooms.Contains(rid)
                        && !GateEvaluator.Satisfied(slot.AccessGate, state))
                        r.BlockedSlotIds.Add(slot.Id ?? slot.SourceKey ?? "?");
                }

            return r;
        }

        /// <summary>check 的 node 是否达成（`#room` 节点看所在房间是否可达）。</summary>
        private static bool CheckNodeReached(string node, PlayerState state)
        {
            // Example: Hall#room is reached even when it is not in ReachedNodes, as long as room
            // Hall is reachable; any other node name not in ReachedNodes returns false.
            if (state.ReachedNodes.Contains(node)) return true;
            if (!node.EndsWith("#room", StringComparison.Ordinal)) return false;
            var room = DoorLogicGraph.RoomOfNode(node);
            return room != null && state.ReachableRooms.Contains(room);
        }

        /// <summary>标记节点到达：同时标记其房间，并在图中有 `room#room` 节点时一并标记。</summary>
        private static void MarkNode(string node, PlayerState state, DoorLogicGraph graph)
        {
            // Example: Hall#a adds Hall#a and room Hall, plus Hall#room when the graph has that
            // node. A node with no room prefix, such as #a, adds only itself.
            if (string.IsNullOrEmpty(node)) return;
            state.ReachedNodes.Add(node);
            var room = DoorLogicGraph.RoomOfNode(node);
            if (room == null) return;
            state.ReachableRooms.Add(room);
            var synth = room + "#room";
            if (graph.Nodes.ContainsKey(synth)) state.ReachedNodes.Add(synth);
        }
    }
}
