/*
 * Bridges Gate trees and a TermTable-indexed Progression. Every atomic condition becomes a string
 * term (prefix plus raw id) with an integer id. Collect registers the terms a gate can depend on.
 * ApplyItem, MarkNode and MarkRoom set fact terms to 1. Satisfied reads those terms back,
 * expanding composite kinds such as Vertical and Horizontal into their ability terms. Satisfied
 * only looks ids up with IdOf and never registers, so a name that was never added through GetOrAdd
 * passes -1 to Progression.Has.
 */
using System;
using System.Collections.Generic;
using PharloomCore.Model;
using PharloomCore.Data;

namespace PharloomCore.Logic {
    /// <summary>
    /// Gate ↔ 项（term）互转 + 基于项图的可满足性判断。
    ///
    /// 命名前缀：
    /// <code>
    /// ability:Dash        — 能力项
    /// perm:Dash_L         — 特定侧许可（子约束用）
    /// item:DreamSeal      — 收集物项
    /// state:cold          — 状态项
    /// room:stillstone_01   — 进入场景项
    /// node:stillstone_01#wall : top  — 到达图节点
    /// </code>
    ///
    /// 可满足性（<see cref="Satisfied(Gate,Progression,TermTable,int)"/>）按语义细节展开 Gate：
    /// Horizontal 等价 "SuperJump | HarpoonDash | Dash | Brolly | SilkCharge"（L3 只认 SuperJump | HarpoonDash），
    /// Vertical(L3) == SuperJump。
    /// </summary>
    public static class GateTerms {
        /// <summary>
        /// A term name is the prefix followed by the raw id, for example PermissionPrefix +
        /// "Dash_L" gives "perm:Dash_L". Collect, Satisfied and the Mark methods must build names
        /// the same way for their ids to meet.
        /// </summary>
        public const string AbilityPrefix    = "ability:";
        public const string PermissionPrefix = "perm:";
        public const string ItemPrefix       = "item:";
        public const string RoomPrefix       = "room:";
        public const string NodePrefix       = "node:";
        public const string ColdTerm         = "state:cold";

        // ---- 命名构造 ----------------------------------------------------

        public static string OfAbility(AbilityId id)     { return AbilityPrefix + id.ToString(); }
        public static string OfPermission(string id)       { return PermissionPrefix + id; }
        public static string OfItem(string name)           { return ItemPrefix + name; }
        public static string OfRoom(string room)           { return RoomPrefix + room; }
        public static string OfNode(string node)           { return NodePrefix + node; }

        /// <summary>单能力的 permission id 列表：Dash/HarpoonDash/Brolly/Walljump 拆成 _L/_R，其他能力不返回任何项。</summary>
        public static IEnumerable<string> SplitPermissionIds(AbilityId ability) {
            switch (ability) {
                // Yields lazily. Only these four abilities have side-specific ids, and any other
                // ability yields an empty sequence.
                case AbilityId.Dash:            yield return "Dash_L";        yield return "Dash_R";         break;
                case AbilityId.HarpoonDash:     yield return "HarpoonDash_L"; yield return "HarpoonDash_R";  break;
                case AbilityId.Brolly:          yield return "Brolly_L";      yield return "Brolly_R";       break;
                case AbilityId.Walljump:        yield return "Walljump_L";    yield return "Walljump_R";     break;
            }
        }

        // ---- 收集项 ------------------------------------------------------

        /// <summary>
        /// 把 Gate 枚举成 TermTable term 并 GetOrAdd，写入 into。
        /// 约定：Vertical(n) → 所有垂直能力；state:cold 不自动加，由调用者自行追加。
        /// </summary>
        public static void Collect(Gate gate, TermTable table, ISet<int> into) {
            // Registration happens only when into is non-null. GetOrAdd sits inside the into !=
            // null check, so a null set leaves the table untouched as well.
            if (gate == null) return;
            switch (gate.Kind) {
                case GateKind.Ability:
                    if (into != null) into.Add(table.GetOrAdd(OfAbility(gate.Ability)));
                    break;
                case GateKind.Permission:
                    if (!string.IsNullOrEmpty(gate.PermissionId) && into != null)
                        into.Add(table.GetOrAdd(OfPermission(gate.PermissionId)));
                    break;
                case GateKind.Item:
                    if (!string.IsNullOrEmpty(gate.ItemName) && into != null)
                        into.Add(table.GetOrAdd(OfItem(gate.ItemName)));
                    break;
                case GateKind.Room:
                    if (!string.IsNullOrEmpty(gate.NodeId) && into != null)
                        into.Add(table.GetOrAdd(OfRoom(gate.NodeId)));
                    break;
                case GateKind.Node:
                case GateKind.Event:
                    // Node/Event gate：收精确 node term；裸 room 节点（无「#/@」）再收 room term
                    if (!string.IsNullOrEmpty(gate.NodeId)) {
                        if (into != null) into.Add(table.GetOrAdd(OfNode(gate.NodeId)));
                        // A bare node id with neither '#' nor '@' registers both "node:<id>" and
                        // "room:<id>". This matches Satisfied's Node case, which accepts either
                        // term.
                        if (gate.NodeId.IndexOf('#') < 0 && gate.NodeId.IndexOf('@') < 0
                            && into != null) {
                            into.Add(table.GetOrAdd(OfRoom(gate.NodeId)));
                        }
                    }
                    break;
                case GateKind.Cold:
                    // Cold gates do register state:cold here.
                    if (into != null) into.Add(table.GetOrAdd(ColdTerm));
                    break;
                case GateKind.AnyAbilityExcept:
                    // 不论排除哪些，全部能力项都收入
                    foreach (AbilityId a in Enum.GetValues(typeof(AbilityId))) {
                        if (into != null) into.Add(table.GetOrAdd(OfAbility(a)));
                    }
                    break;
                case GateKind.Vertical:
                    // All three vertical abilities are registered whatever the level, since the
                    // union covers every level Satisfied checks.
                    foreach (AbilityId a in VerticalAbilities) {
                        if (into != null) into.Add(table.GetOrAdd(OfAbility(a)));
                    }
                    break;
                case GateKind.Horizontal:
                    foreach (AbilityId a in HorizontalAbilities) {
                        if (into != null) into.Add(table.GetOrAdd(OfAbility(a)));
                    }
                    break;
                // Recurses into both And and Or children. Technique gates have no case and add no
                // terms.
                case GateKind.And:
                case GateKind.Or:
                    if (gate.Children != null) {
                        foreach (var ch in gate.Children) Collect(ch, table, into);
                    }
                    break;
                case GateKind.Never:
                    break;
            }
        }

        /// <summary>
        /// The union of abilities any Vertical level can use. Collect relies on it, while Satisfied
        /// names the per-level subsets itself.
        /// </summary>
        public static readonly AbilityId[] VerticalAbilities = new AbilityId[] {
            AbilityId.SuperJump, AbilityId.Walljump, AbilityId.DoubleJump
        };
        public static readonly AbilityId[] HorizontalAbilities = new AbilityId[] {
            AbilityId.SuperJump, AbilityId.HarpoonDash, AbilityId.Dash, AbilityId.Brolly, AbilityId.SilkCharge
        };

        // ---- 可满足性 ----------------------------------------------------

        /// <summary>
        /// 用项图判断某 gate 当前是否满足。按游戏语义逐 Kind 展开，
        /// node/room 看对应的 node/room 项。
        /// </summary>
        public static bool Satisfied(Gate gate, Progression pm, TermTable table, int techniqueTier) {
            // A null gate counts as satisfied, unlike a gate with no usable id, which fails.
            if (gate == null) return true;
            switch (gate.Kind) {
                case GateKind.Ability:
                    return pm.Has(table.IdOf(OfAbility(gate.Ability)));
                case GateKind.Permission:
                    return !string.IsNullOrEmpty(gate.PermissionId)
                        && pm.Has(table.IdOf(OfPermission(gate.PermissionId)));
                case GateKind.And:
                    // A null child list makes And true and Or false, matching the empty-loop
                    // results.
                    if (gate.Children == null) return true;
                    foreach (var ch in gate.Children) {
                        if (!Satisfied(ch, pm, table, techniqueTier)) return false;
                    }
                    return true;
                case GateKind.Or:
                    if (gate.Children == null) return false;
                    foreach (var ch in gate.Children) {
                        if (Satisfied(ch, pm, table, techniqueTier)) return true;
                    }
                    return false;
                case GateKind.AnyAbilityExcept:
                    foreach (AbilityId a in Enum.GetValues(typeof(AbilityId))) {
                        // Excluded abilities are skipped. A null exclusion list means every
                        // ability counts.
                        if (gate.ExcludedCategoriesOrIds != null
                            && gate.ExcludedCategoriesOrIds.Contains(a)) continue;
                        if (pm.Has(table.IdOf(OfAbility(a)))) return true;
                    }
                    return false;
                case GateKind.Vertical:
                    // Level 3 and above needs SuperJump. Level 2 also accepts Walljump. Levels 1,
                    // 0 and below accept any of the three vertical abilities.
                    if (gate.Level >= 3) return pm.Has(table.IdOf(OfAbility(AbilityId.SuperJump)));
                    if (gate.Level == 2)
                        return pm.Has(table.IdOf(OfAbility(AbilityId.SuperJump)))
                            || pm.Has(table.IdOf(OfAbility(AbilityId.Walljump)));
                    return pm.Has(table.IdOf(OfAbility(AbilityId.SuperJump)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.Walljump)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.DoubleJump)));
                case GateKind.Horizontal:
                    // Level 3 and above accepts SuperJump or HarpoonDash. Lower levels also accept
                    // Dash, Brolly and SilkCharge.
                    if (gate.Level >= 3)
                        return pm.Has(table.IdOf(OfAbility(AbilityId.SuperJump)))
                            || pm.Has(table.IdOf(OfAbility(AbilityId.HarpoonDash)));
                    return pm.Has(table.IdOf(OfAbility(AbilityId.SuperJump)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.HarpoonDash)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.Dash)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.Brolly)))
                        || pm.Has(table.IdOf(OfAbility(AbilityId.SilkCharge)));
                case GateKind.Cold:
                    return pm.Has(table.IdOf(ColdTerm));
                case GateKind.Item:
                    return !string.IsNullOrEmpty(gate.ItemName)
                        && pm.Has(table.IdOf(OfItem(gate.ItemName)));
                case GateKind.Room:
                    // 进入场景本身即真值；项图里用 room:<scene> 项表达
                    return !string.IsNullOrEmpty(gate.NodeId)
                        && pm.Has(table.IdOf(OfRoom(gate.NodeId)));
                case GateKind.Node:
                    // 节点 gate：精确 node term，或遗留裸 room 节点（无「#/@」）的 room term 都算已标记
                    if (string.IsNullOrEmpty(gate.NodeId)) return false;
                    // For "stillstone_01#wall:top" only the exact node term counts. For a bare
                    // "stillstone_01", the room term set by MarkRoom or MarkNode is enough.
                    if (pm.Has(table.IdOf(OfNode(gate.NodeId)))) return true;
                    return gate.NodeId.IndexOf('#') < 0 && gate.NodeId.IndexOf('@') < 0
                        && pm.Has(table.IdOf(OfRoom(gate.NodeId)));
                case GateKind.Event:
                    // Event gates need the exact node term and have no room fallback.
                    return !string.IsNullOrEmpty(gate.NodeId)
                        && pm.Has(table.IdOf(OfNode(gate.NodeId)));
                case GateKind.Technique:
                    // The tier comes from the argument, not from Progression. A Technique gate of
                    // level 2 passes with techniqueTier 2 or higher.
                    return techniqueTier >= gate.TechniqueLevel;
                case GateKind.Never:
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 把一个 Item 应用到进度图：除对应 Gate 的 term 外，能力项自动连带其绑定的全部 permission 项。
        /// </summary>
        public static void ApplyItem(Progression pm, TermTable table, Item item) {
            // Each term is set to 1, so applying the same item twice leaves the same state.
            if (item == null) return;
            switch (item.Kind) {
                case ItemKind.Ability:
                    pm.Set(table.GetOrAdd(OfAbility(item.AbilityId)), 1);
                    // Scans the whole PermissionsData table. Granting an ability sets "perm:<Id>"
                    // for each entry whose BoundAbility equals it, so Permission gates for that
                    // ability pass too.
                    foreach (var perm in PermissionsData.All.Values) {
                        if (perm.BoundAbility == item.AbilityId) {
                            pm.Set(table.GetOrAdd(OfPermission(perm.Id)), 1);
                        }
                    }
                    break;
                case ItemKind.Permission:
                    // Both the side-specific permission term and the ability term are set, so a
                    // Permission item also satisfies plain Ability gates for item.AbilityId.
                    pm.Set(table.GetOrAdd(OfPermission(item.PermissionId)), 1);
                    // 特定侧 permission 同时点亮对应的顶层 ability 项
                    pm.Set(table.GetOrAdd(OfAbility(item.AbilityId)), 1);
                    break;
                case ItemKind.NamedItem:
                case ItemKind.Virtual:
                    // A named or virtual item with an empty name sets nothing.
                    if (!string.IsNullOrEmpty(item.ItemName))
                        pm.Set(table.GetOrAdd(OfItem(item.ItemName)), 1);
                    break;
                case ItemKind.Cold:
                    pm.Set(table.GetOrAdd(ColdTerm), 1);
                    break;
            }
        }

        /// <summary>到达节点：node term + 所属 room term（能解析出房间时）。</summary>
        public static void MarkNode(Progression pm, TermTable table, DoorLogicGraph graph, string node) {
            if (string.IsNullOrEmpty(node)) return;
            // The node term is set even when RoomOfNode returns null. In that case the method
            // stops before touching any room terms.
            pm.Set(table.GetOrAdd(OfNode(node)), 1);
            string room = DoorLogicGraph.RoomOfNode(node);
            if (room == null) return;
            // When RoomOfNode yields a room R, "room:R" is set, and so is "node:R#room" if the
            // graph has that node. This way Room gates and gates on the room's locked root pass
            // after reaching any node inside R.
            pm.Set(table.GetOrAdd(OfRoom(room)), 1);
            // 图里有房间 locked-root `<Scene>#room` 时一并标记
            if (graph != null && graph.Nodes.ContainsKey(room + "#room"))
                pm.Set(table.GetOrAdd(OfNode(room + "#room")), 1);
        }

        /// <summary>把场景事实写入 room term（进入场景即真值）；同步标 locked-root（进场=锁已过），
        /// term 名空间 `<Scene>#room`。</summary>
        public static void MarkRoom(Progression pm, TermTable table, DoorLogicGraph graph, string room) {
            // Sets only room-level terms. No specific node term inside the room is marked, and a
            // null graph skips the "#room" node.
            if (string.IsNullOrEmpty(room)) return;
            pm.Set(table.GetOrAdd(OfRoom(room)), 1);
            if (graph != null && graph.Nodes.ContainsKey(room + "#room"))
                pm.Set(table.GetOrAdd(OfNode(room + "#room")), 1);
        }
    }
}
