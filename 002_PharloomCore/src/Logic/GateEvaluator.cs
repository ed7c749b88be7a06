/*
 * Evaluates a Gate tree directly against a PlayerState by recursing through And/Or children and
 * testing each leaf against the player's abilities, permissions, items, reached nodes, reachable
 * rooms and technique tier. Vertical and Horizontal leaves go through VerticalSatisfied and
 * HorizontalSatisfied, which map a level to the set of abilities that can clear it.
 */
using System;
using PharloomCore.Model;

namespace PharloomCore.Logic {

    /// <summary>
    /// Apply the intra-category hierarchy rules of the logic:
    ///
    ///   Vertical : L1 = SuperJump | Walljump | DoubleJump
    ///              L2 = SuperJump | Walljump
    ///              L3 = SuperJump
    ///   Horizontal: L1/L2 = SuperJump | HarpoonDash | Dash | Brolly | SilkCharge
    ///              L3+ = SuperJump | HarpoonDash
    ///   Cold      : satisfied iff HasColdResistance
    ///
    /// And/Or gates are evaluated recursively.
    /// </summary>
    public static class GateEvaluator {
        public static bool Satisfied(Gate gate, PlayerState state) {
            switch (gate.Kind) {
                case GateKind.Ability:
                    // Leaves are answered entirely by PlayerState queries. This class keeps no
                    // state of its own.
                    return state.HasAbility(gate.Ability);

                case GateKind.Permission:
                    return state.HasPermission(gate.PermissionId);

                case GateKind.And:
                    // Short-circuits on the first failing child. An And with no children is
                    // satisfied.
                    foreach (var child in gate.Children) if (!Satisfied(child, state)) return false;
                    return true;

                case GateKind.Or:
                    // Short-circuits on the first passing child. An Or with no children is never
                    // satisfied.
                    foreach (var child in gate.Children) if (Satisfied(child, state)) return true;
                    return false;

                case GateKind.AnyAbilityExcept:
                    // True as soon as the player owns one ability that is not in the exclusion
                    // list. A player with no abilities fails.
                    foreach (AbilityId ability in state.Abilities)
                        if (!gate.ExcludedCategoriesOrIds.Contains(ability)) return true;
                    return false;

                case GateKind.Vertical:
                    return VerticalSatisfied(gate.Level, state);

                case GateKind.Horizontal:
                    return HorizontalSatisfied(gate.Level, state);

                case GateKind.Cold:
                    return state.HasColdResistance;

                case GateKind.Item:
                    return state.OwnsItem(gate.ItemName);

                case GateKind.Never:
                    return false;

                case GateKind.Room:
                    // Room gates depend only on ReachableRooms. If that set is null, every Room
                    // gate fails.
                    return gate.NodeId != null && state.ReachableRooms != null
                        && state.ReachableRooms.Contains(gate.NodeId);

                case GateKind.Node:
                    // 节点 gate：精确节点已标记，或遗留裸 room 节点（无「#/@」）房间已标记
                    if (gate.NodeId == null) return false;
                    // A bare id such as "stillstone_01", with neither '#' nor '@', also passes
                    // when that room is reachable. Ids like "x#y" or "x@y" need an exact entry in
                    // ReachedNodes.
                    return state.ReachedNodes.Contains(gate.NodeId)
                        || (gate.NodeId.IndexOf('#') < 0 && gate.NodeId.IndexOf('@') < 0
                            && state.ReachableRooms != null
                            && state.ReachableRooms.Contains(gate.NodeId));

                case GateKind.Event:
                    return gate.NodeId != null && state.ReachedNodes.Contains(gate.NodeId);

                case GateKind.Technique:
                    // Passes when the player's allowed tier is at least the gate's level, so a
                    // tier of 2 clears levels 0 to 2.
                    return state.AllowedTechniqueTier >= gate.TechniqueLevel;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Levels 2 and 3 have their own cases. Every other level, including 1, 0, negatives and 4
        /// or above, takes the widest set of three abilities.
        /// </summary>
        public static bool VerticalSatisfied(int level, PlayerState state) {
            switch (level) {
                case 2: return state.HasAbility(AbilityId.SuperJump) || state.HasAbility(AbilityId.Walljump);
                case 3: return state.HasAbility(AbilityId.SuperJump);
                default: return state.HasAbility(AbilityId.SuperJump)
                                || state.HasAbility(AbilityId.Walljump)
                                || state.HasAbility(AbilityId.DoubleJump);
            }
        }

        public static bool HorizontalSatisfied(int level, PlayerState state) {
            // Level 3 and above narrows to two abilities. Any lower level, including 0 or
            // negative, accepts any of the five.
            if (level >= 3) return state.HasAbility(AbilityId.SuperJump) || state.HasAbility(AbilityId.HarpoonDash);
            return state.HasAbility(AbilityId.SuperJump) || state.HasAbility(AbilityId.HarpoonDash)
                || state.HasAbility(AbilityId.Dash) || state.HasAbility(AbilityId.Brolly)
                || state.HasAbility(AbilityId.SilkCharge);
        }
    }
}
