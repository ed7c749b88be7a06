/*
 * Fills every open item slot from an item pool, round by round, so that the items placed keep
 * later slots reachable. TryPlace seeds the assignment with fixed placements. Each round it asks
 * the ReachabilityAnalyzer which open slots the current assignment reaches and records the first
 * round in which each slot appeared. It then grows a shuffled, difficulty-biased prefix of the
 * pool until holding that prefix would reach more slots. If no prefix does, TakeSlot spreads the
 * whole pool over the reachable slots; otherwise the prefix is trimmed to the items that matter
 * and placed by a budgeted backtracking search. The analyzer, the working assignment and the
 * slot-round map are shared by every step, and the Difficulty setter rewrites the biases used for
 * item order and slot choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 带物品池的球放置：按轮模拟可达性，每轮取当前可取的空槽。
    /// 若整池都能放进可取槽而不解锁更多槽，则一次放完；
    /// 否则挑出会解锁新槽的强迫物品，带预算回溯地放进可落槽。
    /// 固定槽由 FixedAssignments 预填，本类只填空槽。
    /// </summary>
    public class SpherePlacement
    {
        private readonly Region[] _regions;
        private readonly ReachabilityAnalyzer _analyzer;
        /// <summary>
        /// Quartile cut points of the known slot depths, written by FillDepths on every TryPlace;
        /// null when no slot has a usable depth.
        /// </summary>
        private int[] _depthCuts;
        private int _difficulty;
        private readonly List<int> _candidateBuf = new List<int>();

        /// <summary>候选槽排序的轮次偏好权重：值越大、越早记录的槽越早被取用
        /// （默认 0.05；各档 0.02/0.03/0.04/0.05）。</summary>
        public double DepthBias { get; set; } = 0.05;

        /// <summary>难度参数：把偏强物品在优先序中整体往后推，值越大越靠后（默认 0 = 无移位）。</summary>
        public double ProgressionChainPenalty { get; set; }

        /// <summary>难度参数：把偏强物品的目标球位往后挪（默认 0 = 无移位）。</summary>
        public double MajorTargetShift { get; set; }

        /// <summary>难度档：写入技巧等级与上述参数（0=休闲/1=标准/2=挑战/3=苦难）。</summary>
        public int Difficulty
        {
            get => _difficulty;
            set
            {
                // The tier is clamped to 0..3 before anything is derived from it, so -2 becomes 0
                // and 7 becomes 3.
                int d = value < 0 ? 0 : (value > 3 ? 3 : value);
                _difficulty = d;
                // 技巧等级 = 难度档 + 1，上限 3
                TechniqueTier = Math.Min(1 + d, 3);
                // Every tier overwrites all three bias values, so values set earlier through the
                // properties are lost whenever Difficulty is assigned; tiers 0 and 1 leave item
                // order and target rounds unshifted.
                switch (d)
                {
                    case 0:
                        DepthBias = 0.02; ProgressionChainPenalty = 0; MajorTargetShift = 0; break;
                    case 1:
                        DepthBias = 0.03; ProgressionChainPenalty = 0; MajorTargetShift = 0; break;
                    case 2:
                        DepthBias = 0.04; ProgressionChainPenalty = 0.3; MajorTargetShift = 0.15; break;
                    default:
                        DepthBias = 0.05; ProgressionChainPenalty = 0.5; MajorTargetShift = 0.35; break;
                }
            }
        }

        public SpherePlacement(Region[] regions, RoomGraph roomGraph = null, bool strictRoomGating = false,
            IEnumerable<Item> startingGrants = null)
        {
            _regions = regions;
            // The analyzer has to exist before Difficulty is assigned below, because that setter
            // writes TechniqueTier straight through to it.
            _analyzer = new ReachabilityAnalyzer(regions, roomGraph, strictRoomGating);
            if (startingGrants != null)
            {
                _analyzer.StartingGrants.AddRange(startingGrants);
            }

            // 默认休闲档
            Difficulty = 0;
        }

        /// <summary>门转移逻辑图，透传给可达性分析器。</summary>
        public DoorLogicGraph DoorGraph
        {
            get => _analyzer.DoorGraph;
            set => _analyzer.DoorGraph = value;
        }

        /// <summary>允许的技巧等级，透传给可达性分析器。</summary>
        public int TechniqueTier
        {
            get => _analyzer.AllowedTechniqueTier;
            set => _analyzer.AllowedTechniqueTier = value;
        }

        /// <summary>房间级精度：为真时按房间可达判定槽位，否则按区域。</summary>
        public bool RoomPrecision => _analyzer.RoomPrecision;

        /// <summary>房间图自带访问门开关。</summary>
        public bool StrictRoomGating => _analyzer.StrictRoomGating;

        /// <summary>可达性模式的范围标签（房间图：房间；否则区域）。</summary>
        private string ScopeLabel => RoomPrecision ? "可达房间" : "可达区域";

        /// <summary>空可取槽时报告的可达范围分母（房间级=房间数，区域级=区域数）。</summary>
        private int ScopeTotal => RoomPrecision
            ? (_analyzer.RoomGraph?.RoomCount ?? 0)
            : _regions.Length;

        /// <summary>最近一次 TryPlace 放置失败的具体原因（成功时为 null）。</summary>
        public string LastFailureReason { get; private set; }

        /// <summary>将所有非固定槽填满；固定槽按给定物品预填。</summary>
        public bool TryPlace(List<ItemSlot> slots, List<Item> pool,
            out Dictionary<ItemSlot, Item> assignment, bool fullRandomMode = false, Random rng = null)
        {
            LastFailureReason = null;
            if (slots == null || pool == null)
            {
                assignment = null;
                LastFailureReason = "槽位或物品池为空";
                return false;
            }

            if (rng == null) rng = new Random();

            // 计算每个槽的深度（RoomId 优先用 RoomGraph.DepthOf，否则回落区域深度）
            _analyzer.AllSlots = slots;
            // Only slots whose Depth is still negative get a depth here, so depths already set by
            // the caller or by an earlier call are kept.
            FillDepths(slots);

            // 访问门索引仅在 strictRoomGating && roomPrecision 时构建
            if (_analyzer.StrictRoomGating && _analyzer.RoomPrecision)
            {
                _analyzer.RoomGates = RoomGateIndex.Build(_analyzer.RoomGraph, slots);
            }

            var working = new Dictionary<ItemSlot, Item>();
            foreach (var pair in new FixedAssignments(_regions).All)
            {
                // A fixed item is keyed by the matching slot from the given list when one is
                // found, otherwise by its own slot object, so matched fixed slots are recognised
                // as filled below.
                working[PlacementSimulator.MatchFixedSlot(slots, pair.Key) ?? pair.Key] = pair.Value;
            }

            var open = new List<ItemSlot>();
            foreach (var s in slots)
            {
                // Only slots that are neither marked fixed nor prefilled are ever chosen for pool
                // items.
                if (!s.IsFixed && !working.ContainsKey(s)) open.Add(s);
            }

            // 未放置的物品池；强迫放置成功时从中移除
            var remaining = new List<Item>(pool);

            // 每个槽的放置轮次（供目标轮次偏好用）
            var slotSphere = new Dictionary<ItemSlot, int>();
            int sphere = 0;
            // 主循环上限为槽数 ×2+1
            int guard = slots.Count * 2 + 1;

            while (remaining.Count > 0)
            {
                sphere++;
                // The guard is decremented before it is tested, so with 10 slots it starts at 21,
                // rounds 1 to 21 run, and a 22nd round fails.
                if (--guard < 0)
                {
                    assignment = working;
                    LastFailureReason = $"轮数上限，剩余物品 {remaining.Count}";
                    return false;
                }

                // This is the state reached with only what is already placed; no extra items are
                // held.
                var state = _analyzer.Compute(working, fullRandomMode, null).State;
                var available = AvailableSlots(open, working, state, RoomPrecision);

                if (available.Count == 0)
                {
                    assignment = working;
                    LastFailureReason = $"无可取槽，剩余物品 {remaining.Count}，"
                        + $"{ScopeLabel} {ReachabilityCount(state)}/{ScopeTotal}";
                    return false;
                }

                // 本轮可取槽的轮次记录
                foreach (var s in available)
                {
                    // A slot keeps the first round in which it became reachable; later rounds
                    // never overwrite that value.
                    if (!slotSphere.ContainsKey(s)) slotSphere[s] = sphere;
                }

                var order = PriorityOrder(remaining, rng);

                // 按优先序逐个累加，直到累加集解锁出比当前更多的可取槽
                var forced = new List<Item>();
                bool exceeded = false;
                foreach (var item in order)
                {
                    forced.Add(item);
                    // The loop stops at the first prefix whose possession reaches strictly more
                    // open slots than now. For example, with 4 reachable slots, items are added
                    // until holding them yields 5 or more.
                    if (GrantCount(forced, working, open, fullRandomMode) > available.Count)
                    {
                        exceeded = true;
                        break;
                    }
                }

                if (!exceeded)
                {
                    // 整池都不会解锁新槽：须一次全部放进当前可取槽
                    if (remaining.Count > available.Count)
                    {
                        assignment = working;
                        LastFailureReason = working.Count == 0
                            ? $"起步槽位不足：起点可取 {available.Count}，池子 {remaining.Count}（全随机模式没拿到 SAP 实际发放的起始能力时就会出现）"
                            : $"收尾槽位不足：剩余 {remaining.Count} > 可取 {available.Count}";
                        return false;
                    }

                    foreach (var item in remaining)
                    {
                        // TakeSlot removes the chosen slot from available, so each item lands in a
                        // distinct slot.
                        var slot = TakeSlot(available, rng, item, slotSphere, sphere);
                        working[slot] = item;
                        open.Remove(slot);
                    }
                    remaining.Clear();
                    continue;
                }

                // 从后往前剔除对解锁无贡献的物品，只保留真正需要的强迫集
                var forcedOrder = new List<Item>();
                // The loop walks back from the last item and keeps forced[j] only if dropping it,
                // while keeping the items already kept, loses the gain. For example, with [A,B,C]
                // where C tips the count, C is kept at once; B is dropped if [A,C] still exceeds;
                // A is then tested against [C].
                for (int j = forced.Count - 1; j >= 0; j--)
                {
                    var test = new List<Item>(forced.Take(j));
                    test.AddRange(forcedOrder);
                    int n = GrantCount(test, working, open, fullRandomMode);
                    if (n < available.Count + 1) forcedOrder.Add(forced[j]);
                }
                forcedOrder.Reverse();
                // If every item looked removable, the last item added, the one that tipped the
                // count over, is kept so the round still forces progress.
                if (forcedOrder.Count == 0)
                {
                    forcedOrder.Add(forced[forced.Count - 1]);
                }

                // 强迫集持有时的可取槽
                var probed = new List<ItemSlot>();
                // Probe fills probed directly; a negative result sends the code to a full Compute
                // with the forced set held instead.
                if (_analyzer.ProbeAvailableCount(forcedOrder, open, working, probed) < 0)
                {
                    var forcedState = _analyzer.Compute(working, fullRandomMode, forcedOrder).State;
                    probed = AvailableSlots(open, working, forcedState, RoomPrecision);
                }
                var placeable = new List<ItemSlot>(probed);
                foreach (var s in placeable)
                {
                    // Slots reachable only with the forced set are tagged with the next round, one
                    // past the current one, unless they already have a round.
                    if (!slotSphere.ContainsKey(s)) slotSphere[s] = sphere + 1;
                }

                // On success the search has removed each placed forced item from remaining; the
                // rest of the pool waits for later rounds.
                bool placed = PlaceForced(forcedOrder, placeable,
                    working, open, remaining, rng, fullRandomMode, slotSphere, sphere + 1,
                    out Item stuck);
                if (!placed)
                {
                    assignment = working;
                    // The message separates three cases: no candidate slot at all, failure before
                    // anything was placed, and a search that found no order.
                    string cause = placeable.Count == 0
                        ? "没有候选槽"
                        : working.Count == 0
                            ? $"起步必需集无可行落序（起点可用槽 {available.Count}，待放 {remaining.Count}）"
                            : $"候选槽都被占满（可用槽 {placeable.Count}，待放 {remaining.Count}，必需集无可行落序）";
                    LastFailureReason = $"无槽可落：{stuck?.ToString() ?? "?"}（{cause}）";
                    return false;
                }
            }

            assignment = working;
            LastFailureReason = null;
            return true;
        }

        /// <summary>
        /// 强迫放置：以固定节点预算回溯，把强迫物品逐个放进可落槽；
        /// 放不下时经 out 参数交还受阻的物品。
        /// </summary>
        private bool PlaceForced(List<Item> forced, List<ItemSlot> placePool,
            Dictionary<ItemSlot, Item> working, List<ItemSlot> open, List<Item> unplaced,
            Random rng, bool fullRandomMode, Dictionary<ItemSlot, int> slotSphere, int maxSphere,
            out Item stuckItem)
        {
            stuckItem = null;
            if (forced.Count == 0) return true;

            // The budget of 200 is shared by the whole search. Each item tried and each slot tried
            // costs one, and running out fails the placement even when an order exists.
            _dfsBudget = 200;
            return PlaceForcedDfs(forced, placePool, working, open,
                unplaced, rng, fullRandomMode, slotSphere, maxSphere, ref stuckItem);
        }

        // 回溯搜索预算（节点数）
        private int _dfsBudget;

        /// <summary>
        /// 带预算回溯的强迫物品放置：每层从剩余强迫物品里挑一个，放进其余强迫物品持有时
        /// 可落的任一槽，再递归放其余物品；子树失败则撤销并换下一个槽或物品。
        /// </summary>
        private bool PlaceForcedDfs(List<Item> remaining, List<ItemSlot> placePool,
            Dictionary<ItemSlot, Item> working, List<ItemSlot> open, List<Item> unplaced,
            Random rng, bool fullRandomMode, Dictionary<ItemSlot, int> slotSphere, int maxSphere,
            ref Item stuckItem)
        {
            if (remaining.Count == 0) return true;

            // 物品顺序洗牌
            foreach (var item in Shuffled(rng, remaining))
            {
                if (--_dfsBudget < 0) return false;
                // 其余强迫物品持有时该物品可落的槽
                var others = new List<Item>();
                // Each item must land where it is reachable while holding only the other forced
                // items not yet placed, never itself. ReferenceEquals keeps equal-looking duplicate
                // items apart.
                foreach (var a in remaining) if (!ReferenceEquals(a, item)) others.Add(a);
                var usable = new List<ItemSlot>();
                // Probe fills usable from placePool directly. A negative result falls back to a
                // full Compute, intersected with placePool.
                if (_analyzer.ProbeAvailableCount(others, placePool, working, usable) < 0)
                {
                    var state = _analyzer.Compute(working, fullRandomMode, others).State;
                    var avail = AvailableSlots(open, working, state, RoomPrecision);
                    // 维持与 placePool 相同顺序的交集
                    usable = new List<ItemSlot>();
                    foreach (var s in placePool) if (avail.Contains(s)) usable.Add(s);
                }
                if (usable.Count == 0)
                {
                    // The item is recorded as stuck and the next item is tried, so stuckItem ends
                    // up as the last item that found no slot.
                    stuckItem = item;
                    continue;
                }
                // Candidates come nearest to the item's target round first, so preferred slots are
                // tried before the others.
                foreach (var slot in OrderedSlotCandidates(usable, rng, item, slotSphere, maxSphere))
                {
                    if (--_dfsBudget < 0) return false;
                    working[slot] = item;
                    // The slot leaves the shared placePool so deeper levels cannot reuse it. open
                    // still lists it, but AvailableSlots skips any slot already in working.
                    placePool.Remove(slot);
                    // 剩余强迫物品 = remaining 去掉当前物品
                    var rest = new List<Item>();
                    foreach (var r in remaining) if (!ReferenceEquals(r, item)) rest.Add(r);
                    if (PlaceForcedDfs(rest, placePool,
                        working, open, unplaced, rng, fullRandomMode, slotSphere, maxSphere, ref stuckItem))
                    {
                        // Items leave the caller's pool only on the success path, after every
                        // deeper item has landed.
                        unplaced.Remove(item);
                        return true;
                    }
                    // Undoing both the assignment and the pool removal restores the exact state
                    // for the next candidate slot.
                    working.Remove(slot);
                    placePool.Add(slot);
                }
            }
            // 该子树找不到对这些物品都可行的放置
            return false;
        }

        /// <summary>候选槽顺序：先洗牌，再按槽轮次与物品目标轮次的距离升序排列。</summary>
        private List<ItemSlot> OrderedSlotCandidates(List<ItemSlot> usable, Random rng, Item item,
            Dictionary<ItemSlot, int> slotSphere, int maxSphere)
        {
            int target = TargetSphere(item, maxSphere);
            // Shuffling before LINQ's stable OrderBy breaks ties at random. For example, with
            // target 2 and slot rounds 1, 2 and 3, the round-2 slot comes first and the other two
            // follow in shuffled order.
            return Shuffled(rng, usable)
                .OrderBy(s => Math.Abs(SphereOf(s, slotSphere, maxSphere) - target))
                .ToList();
        }

        /// <summary>
        /// 当前 state 下可取的槽：房间级精度时判 Slot.RoomId（房间可达），否则判 Slot.Region（区域级）；
        /// 再加访问门判定。
        /// </summary>
        public static List<ItemSlot> AvailableSlots(List<ItemSlot> open,
            IReadOnlyDictionary<ItemSlot, Item> working, PlayerState state, bool roomPrecision = false)
        {
            var result = new List<ItemSlot>();
            foreach (var slot in open)
            {
                // Already assigned slots are skipped here, which is what lets callers leave filled
                // slots in open.
                if (working.ContainsKey(slot)) continue;
                // The room test applies only with room precision on and a non-empty RoomId.
                // Otherwise the region decides, and a slot with no region is never available on
                // that path.
                if (roomPrecision && !string.IsNullOrEmpty(slot.RoomId))
                {
                    if (!state.ReachableRooms.Contains(slot.RoomId)) continue;
                }
                else
                {
                    if (slot.Region == null || !state.ReachableRegions.Contains(slot.Region)) continue;
                }
                // Even inside a reachable room or region, a slot behind an unmet access gate is
                // left out.
                if (slot.AccessGate != null && !GateEvaluator.Satisfied(slot.AccessGate, state)) continue;
                result.Add(slot);
            }
            return result;
        }

        /// <summary>当前 working 下额外持有 grants 时的可取槽数。</summary>
        private int GrantCount(List<Item> grants, Dictionary<ItemSlot, Item> working,
            List<ItemSlot> open, bool fullRandomMode)
        {
            // The probe is tried first; a negative result falls back to a full reachability
            // Compute with the grants held.
            int probed = _analyzer.ProbeAvailableCount(grants, open, working, null);
            if (probed >= 0) return probed;

            var state = _analyzer.Compute(working, fullRandomMode, grants).State;
            return AvailableSlots(open, working, state, RoomPrecision).Count;
        }

        /// <summary>
        /// 物品优先序：先洗牌；ProgressionChainPenalty > 0 时，偏强物品按随机量往后推后再按权重排序。
        /// </summary>
        private List<Item> PriorityOrder(List<Item> unplaced, Random rng)
        {
            var order = Shuffled(rng, unplaced);

            // 无后推时直接用洗牌序
            if (ProgressionChainPenalty <= 0)
                return order;

            int total = order.Count;
            // (物品, 调整后序位权重)
            var adjusted = new List<KeyValuePair<Item, double>>(total);
            for (int i = 0; i < total; i++)
            {
                // Base weight is the shuffled position as a fraction. For example, with 10 items,
                // a major item at index 2 with penalty 0.5 and a draw of 6 from Next(8) gets 0.2 +
                // 0.5*6/10 = 0.5, moving it behind positions 2 to 4.
                double w = (double)i / total;
                var it = order[i];
                if (IsMajorItem(it))
                    w += ProgressionChainPenalty * rng.Next(total - i) / total;
                adjusted.Add(new KeyValuePair<Item, double>(it, w));
            }

            // Ascending weight means lighter items are tried first when building the forced
            // prefix.
            adjusted.Sort((a, b) => a.Value.CompareTo(b.Value));
            var reordered = new List<Item>(total);
            foreach (var pair in adjusted) reordered.Add(pair.Key);
            return reordered;
        }

        // 可达范围计数：有可达房间时按房间计，否则按区域计
        private static int ReachabilityCount(PlayerState state)
        {
            // Rooms are counted whenever any room is reachable; otherwise the count falls back to
            // regions.
            return state.ReachableRooms.Count > 0 ? state.ReachableRooms.Count : state.ReachableRegions.Count;
        }

        /// <summary>
        /// 从槽池取一个槽：轮次不超过物品目标轮次的槽优先，其中轮次越大越优先（按 DepthBias 加权），
        /// 叠加随机量。
        /// </summary>
        private ItemSlot TakeSlot(List<ItemSlot> list, Random rng, Item item,
            Dictionary<ItemSlot, int> slotSphere, int maxSphere)
        {
            int target = TargetSphere(item, maxSphere);
            int best = 0;
            double bestVal = double.MaxValue;
            for (int i = 0; i < list.Count; i++)
            {
                // Each candidate gets a random score in [0,1). A slot past the target round gets
                // +1, so it loses to every slot within target. A slot within target gets
                // DepthBias*round taken off; for example, 0.05 at round 4 subtracts 0.2, favouring
                // later slots.
                int sphere = SphereOf(list[i], slotSphere, maxSphere);
                double u = rng.NextDouble();
                if (sphere > target)
                {
                    u += 1;
                }
                else
                {
                    u -= DepthBias * sphere;
                }
                if (u < bestVal)
                {
                    bestVal = u;
                    best = i;
                }
            }
            // The list must be non-empty; TryPlace only calls this after checking that there are
            // at least as many slots as items.
            var slot = list[best];
            list.RemoveAt(best);
            return slot;
        }

        /// <summary>偏强物品判定：Ability / Cold / Permission。</summary>
        private static bool IsMajorItem(Item item) =>
            item != null && (item.Kind == ItemKind.Ability || item.Kind == ItemKind.Cold ||
                             item.Kind == ItemKind.Permission);

        /// <summary>槽的放置轮次（未记录视为 maxSphere）。</summary>
        private static int SphereOf(ItemSlot slot, Dictionary<ItemSlot, int> slotSphere, int maxSphere) =>
            slotSphere != null && slotSphere.TryGetValue(slot, out int v) ? v : maxSphere;

        /// <summary>
        /// 物品的目标放置轮次：把 Priority 1~4 线性映射到 [0, maxSphere]（Priority 4 = maxSphere）；
        /// 偏强物品再按 MajorTargetShift 后移。只影响取槽偏好。
        /// </summary>
        private int TargetSphere(Item item, int maxSphere)
        {
            // With no usable round range, every item targets round 0.
            if (item == null || maxSphere <= 0) return 0;
            // Priority 1~4 线性映射到 [0, maxSphere]
            int p = item.Priority < 1 ? 1 : (item.Priority > 4 ? 4 : item.Priority);
            // Integer division maps Priority onto the range. For example, maxSphere 6 and Priority
            // 3 give 2*6/3 = 4; Priority 1 gives 0 and Priority 4 gives 6.
            int target = (p - 1) * maxSphere / 3;
            // 偏强物品目标轮次后移
            if (MajorTargetShift > 0 && IsMajorItem(item))
                target += (int)(MajorTargetShift * maxSphere);
            return target;
        }

        /// <summary>
        /// 填充槽深度：RoomId 非空时用 RoomGraph.DepthOf，否则查 RegionDepth；无法确定时用 int.MaxValue。
        /// 随后记录有效深度的四分位边界。
        /// </summary>
        private void FillDepths(List<ItemSlot> slots)
        {
            var graph = _analyzer.RoomGraph;
            var regionDepth = graph?.RegionDepth;
            foreach (var slot in slots)
            {
                // Null slots and slots that already have a non-negative depth are left untouched.
                if (slot == null || slot.Depth >= 0) continue;
                if (!string.IsNullOrEmpty(slot.RoomId))
                    slot.Depth = graph != null ? graph.DepthOf(slot.RoomId) : int.MaxValue;
                else if (slot.Region != null && regionDepth != null
                         && regionDepth.TryGetValue(slot.Region.Id, out int d))
                    slot.Depth = d;
                else slot.Depth = int.MaxValue;   // 无法确定深度用大值占位
            }

            // 有效深度的四分位边界
            var validDepths = new List<int>(slots.Count);
            foreach (var s in slots)
            {
                // Placeholder int.MaxValue depths are excluded so unknown slots do not skew the
                // cut points.
                if (s != null && s.Depth >= 0 && s.Depth < int.MaxValue)
                {
                    validDepths.Add(s.Depth);
                }
            }
            if (validDepths.Count > 0)
            {
                validDepths.Sort();
                int n = validDepths.Count;
                // Indices are the 1/4, 2/4 and 3/4 points of the sorted list. For example, n = 9
                // picks indices 2, 4 and 6; n = 1 picks index 0 three times.
                _depthCuts = new[]
                {
                    validDepths[(int)(1.0 * (n - 1) / 4)],
                    validDepths[(int)(2.0 * (n - 1) / 4)],
                    validDepths[(int)(3.0 * (n - 1) / 4)],
                };
            }
            else
            {
                _depthCuts = null;
            }
        }

        // 返回洗牌后的副本
        internal static List<T> Shuffled<T>(Random rng, List<T> src)
        {
            var list = new List<T>(src);
            Shuffle(rng, list);
            return list;
        }

        internal static void Shuffle<T>(Random rng, List<T> list)
        {
            // This is a Fisher–Yates shuffle: each position from the end swaps with a random index
            // at or before it, giving every order equal chance for a uniform generator.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int k = rng.Next(i + 1);
                var tmp = list[i]; list[i] = list[k]; list[k] = tmp;
            }
        }
    }
}
