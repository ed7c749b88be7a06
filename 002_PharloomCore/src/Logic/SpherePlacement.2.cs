/*
 * Places a pool of items into slots so that each placed item is reachable when its turn comes. It
 * starts from the fixed assignments, then each round asks ReachabilityAnalyzer which open slots
 * are reachable. It finds a small set of unplaced items whose grant makes more slots reachable,
 * and puts those items into slots that stay reachable without their own grant. Once no remaining
 * item can widen reach, the rest are scattered into the slots already reachable. AvailableSlots,
 * which filters by room or region reach and by access gate, is the single measure used for both
 * progress and placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Data;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 单调扩张放置：从固定分配出发，每轮挑出能扩张可达槽的物品，落入当前可达的槽，
    /// 直到物品池放空。
    /// </summary>
    public class SpherePlacement
    {
        private readonly Region[] _regions;
        private readonly ReachabilityAnalyzer _analyzer;

        /// <summary>可选传入房间图（可为 null）。</summary>
        public SpherePlacement(Region[] regions, RoomGraph roomGraph = null)
        {
            _regions = regions;
            // The analyzer holds the room graph and decides RoomPrecision; this class only reads
            // it back.
            _analyzer = new ReachabilityAnalyzer(regions, roomGraph);
        }

        // 判定粒度来自分析器。
        public bool RoomPrecision => _analyzer.RoomPrecision;
        private string ScopeLabel => RoomPrecision ? "可达房间" : "可达区域";
        /// <summary>
        /// With room precision but no graph, the total shown in a failure message is 0.
        /// </summary>
        private int ScopeTotal => RoomPrecision ? (_analyzer.RoomGraph?.RoomCount ?? 0) : _regions.Length;

        /// <summary>失败时写入原因；成功时为 null。</summary>
        public string LastFailureReason { get; private set; }

        /// <summary>尝试无断点放置。</summary>
        public bool TryPlace(List<ItemSlot> slots, List<Item> pool,
                             out Dictionary<ItemSlot, Item> assignment,
                             bool fullRandomMode = false, Random rng = null)
        {
            LastFailureReason = null;
            // Null inputs return a null assignment. Every later failure instead returns the partly
            // filled working map.
            if (slots == null || pool == null) { assignment = null; LastFailureReason = "槽位或物品池为空"; return false; }
            // An unseeded Random gives different results between calls; pass a seeded one for
            // repeatable placement.
            if (rng == null) rng = new Random();

            _analyzer.AllSlots = slots;
            var working = new Dictionary<ItemSlot, Item>();
            // MatchFixedSlot swaps a fixed key for the matching instance in slots, so later
            // ContainsKey checks line up. If nothing matches, the key itself is used and its item
            // still counts as placed.
            foreach (var kv in new FixedAssignments(_regions).All)
                working[PlacementSimulator.MatchFixedSlot(slots, kv.Key) ?? kv.Key] = kv.Value;

            var open = new List<ItemSlot>();
            // Fixed slots never receive pool items, and slots already filled by fixed assignments
            // are left out too.
            foreach (var s in slots)
                if (!s.IsFixed && !working.ContainsKey(s)) open.Add(s);
            var unplaced = new List<Item>(pool);
            // 轮数上限，防止无法推进时死循环。
            var maxIters = slots.Count * 2 + 1;

            while (unplaced.Count > 0)
            {
                // Decrements before testing: with 10 slots maxIters starts at 21, so 21 rounds can
                // run and the 22nd fails.
                if (--maxIters < 0)
                {
                    assignment = working;
                    LastFailureReason = "轮数上限，剩余物品 " + unplaced.Count;
                    return false;
                }

                var st = _analyzer.Compute(working, fullRandomMode);       // 当前已授权集合下的可达面
                var baseSet = AvailableSlots(open, working, st.State, RoomPrecision);
                // With no reachable open slot, nothing can be placed, so the run fails before any
                // grant search.
                if (baseSet.Count == 0)
                { assignment = working; LastFailureReason = "无可取槽，剩余物品 " + unplaced.Count + "，" + ScopeLabel + " " + ReachabilityCount(st.State) + "/" + ScopeTotal; return false; }

                // 按优先级累积授予物，直到可达槽比现在多
                var priOrder = PriorityOrder(unplaced, rng);
                var grants = new List<Item>();
                var expanded = false;
                // Takes the shortest prefix of the priority order whose combined grant makes more
                // slots available. Each step recomputes reachability from scratch.
                foreach (var item in priOrder)
                {
                    grants.Add(item);
                    if (GrantCount(grants, working, open, fullRandomMode) > baseSet.Count)
                    { expanded = true; break; }
                }

                // Fill phase. For example, 5 unplaced items and 3 reachable slots fail, while 3
                // items and 5 slots fill three random slots and finish.
                if (!expanded)
                {
                    // 剩余物品已无法扩张：槽不够则失败。
                    if (unplaced.Count > baseSet.Count)
                    {
                        assignment = working;
                        LastFailureReason = "收尾槽位不足：剩余 " + unplaced.Count + " > 可取 " + baseSet.Count;
                        return false;
                    }
                    // 否则剩余物品随机落进当前可达槽。
                    foreach (var item in unplaced)
                    {
                        var s = TakeSlot(baseSet, rng);
                        working[s] = item;
                        open.Remove(s);
                    }
                    unplaced.Clear();
                    break;
                }

                // 从后往前裁剪出扩张所需的最小授予集
                var minimal = new List<Item>();
                // Walks the prefix from its end. grants[i] is kept only if the earlier prefix plus
                // the grants already kept no longer expands reach. With [A,B,C]: i=2 tests [A,B],
                // which did not expand, so C is kept. i=1 tests [A,C]; if that expands, B is
                // dropped. i=0 tests [C]; if that alone does not expand, A is kept, giving [C,A],
                // which is then reversed to [A,C].
                for (var i = grants.Count - 1; i >= 0; i--)
                {
                    var without = new List<Item>(grants.Take(i));
                    without.AddRange(minimal);
                    if (GrantCount(without, working, open, fullRandomMode) < baseSet.Count + 1)
                        minimal.Add(grants[i]);
                }
                minimal.Reverse();
                if (minimal.Count == 0) minimal.Add(grants[grants.Count - 1]); // 安全兜底

                // 授予 minimal 后的可达槽，新增槽优先，其后是原可达槽。
                var simState = _analyzer.Compute(working, fullRandomMode, minimal).State;
                var simOpen = AvailableSlots(open, working, simState, RoomPrecision);
                var baseSet2 = new HashSet<ItemSlot>(baseSet);
                var newOnly = simOpen.Where(s => !baseSet2.Contains(s)).ToList();
                // Candidates are the slots the grant newly opens, or, if it opens none, every slot
                // reachable after the grant; the previously reachable slots are added after them.
                var newSet = newOnly.Count > 0 ? newOnly : new List<ItemSlot>(simOpen);
                foreach (var b in baseSet)
                    if (!newSet.Contains(b)) newSet.Add(b);
                Shuffle(rng, minimal);
                foreach (var grant in minimal)
                {
                    // 每个授予物须落在不依赖自身授权的槽上
                    var rest = new List<Item>();
                    // Grants placed earlier in this loop are already in working, so only siblings
                    // that are still unplaced go into rest.
                    foreach (var g in minimal) if (!ReferenceEquals(g, grant) && unplaced.Contains(g)) rest.Add(g);
                    // Reachability is computed with every other grant not yet placed but not this
                    // one, so the item is never put behind a lock that only it can open.
                    var restSt = _analyzer.Compute(working, fullRandomMode, rest).State;
                    var restOpen = AvailableSlots(open, working, restSt, RoomPrecision);
                    var feasible = new List<ItemSlot>();
                    // A slot qualifies only if it is a candidate and is also reachable without
                    // this grant.
                    foreach (var s in newSet) if (restOpen.Contains(s)) feasible.Add(s);
                    if (feasible.Count == 0)
                    { assignment = working; LastFailureReason = "自锁无可落点：" + grant + "（其候选槽均需自身授权）"; return false; }
                    // The slot leaves newSet so the next grant cannot take it. It stays in open,
                    // but AvailableSlots skips it because working now holds it.
                    var slot = TakeSlot(feasible, rng);
                    working[slot] = grant;
                    unplaced.Remove(grant);
                    newSet.Remove(slot);
                }
            }

            assignment = working;
            LastFailureReason = null;
            return true;
        }

        /// <summary>可放物品的槽集：未占 + 所在房间可达（房间精度且有房间）或所在区域可达 + 门控已满足。</summary>
        public static List<ItemSlot> AvailableSlots(List<ItemSlot> open,
            IReadOnlyDictionary<ItemSlot, Item> working, PlayerState state, bool roomPrecision = false)
        {
            var result = new List<ItemSlot>();
            foreach (var s in open)
            {
                // Needed because the expanding branch fills slots without removing them from open.
                if (working.ContainsKey(s)) continue;
                // Slots with no room id fall back to the region test even under room precision. A
                // slot that reaches the region test with a null region is never available.
                if (roomPrecision && !string.IsNullOrEmpty(s.RoomId))
                {
                    if (!state.ReachableRooms.Contains(s.RoomId)) continue;
                }
                else
                {
                    if (s.Region == null || !state.ReachableRegions.Contains(s.Region)) continue;
                }
                // A null gate always passes; otherwise the gate is checked against the same state
                // that gave the reach.
                if (s.AccessGate == null || GateEvaluator.Satisfied(s.AccessGate, state))
                    result.Add(s);
            }
            return result;
        }

        /// <summary>授予候选集后可落子的槽数。</summary>
        private int GrantCount(List<Item> grants, Dictionary<ItemSlot, Item> working,
                               List<ItemSlot> open, bool fullRandomMode)
        {
            // The candidates are passed to Compute as a separate list rather than written into
            // working.
            var st = _analyzer.Compute(working, fullRandomMode, grants).State;
            return AvailableSlots(open, working, st, RoomPrecision).Count;
        }

        /// <summary>物品优先级分桶升序 + 桶内洗牌。</summary>
        private static List<Item> PriorityOrder(List<Item> unplaced, Random rng)
        {
            // SortedList iterates keys in ascending order, so lower Priority values come first.
            // For example, priorities 2, 0, 2 give the 0 item first, then both 2 items in random
            // order.
            var buckets = new SortedList<int, List<Item>>();
            foreach (var it in unplaced)
            {
                if (!buckets.TryGetValue(it.Priority, out var lst))
                    buckets[it.Priority] = lst = new List<Item>();
                lst.Add(it);
            }
            var result = new List<Item>();
            foreach (var bucket in buckets)
                result.AddRange(Shuffled(rng, bucket.Value));
            return result;
        }

        private static int ReachabilityCount(PlayerState state)
            => state.ReachableRooms.Count > 0 ? state.ReachableRooms.Count : state.ReachableRegions.Count;
        private static ItemSlot TakeSlot(List<ItemSlot> list, Random rng)
        {
            // Removes the chosen slot from the list it was drawn from. Callers pass only non-empty
            // lists, because rng.Next(0) returns 0 and indexing an empty list would throw.
            var i = rng.Next(list.Count);
            var s = list[i]; list.RemoveAt(i); return s;
        }

        internal static List<T> Shuffled<T>(Random rng, List<T> src)
        {
            // Copies first, so the caller's list keeps its order.
            var list = new List<T>(src);
            Shuffle(rng, list);
            return list;
        }
        internal static void Shuffle<T>(Random rng, List<T> list)
        {
            // Fisher–Yates in place: each position from the end swaps with a random index at or
            // before it, so every order is equally likely given a uniform rng.
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                var t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }
    }
}
