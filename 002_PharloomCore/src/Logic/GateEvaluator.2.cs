/*
 * Decides whether a gate is open for a given player state. Composite And/Or gates recurse through
 * Satisfied over their children. Vertical and horizontal gates map a numeric level to a set of
 * movement abilities, any one of which is enough. Never, and any kind not handled here, always
 * evaluate to false.
 */
using PharloomCore.Model;

namespace PharloomCore.Logic
{
    /// <summary>
    /// 门槛求值：给定玩家状态，判断一个门槛是否满足。
    /// 纯逻辑，无游戏依赖。
    /// </summary>
    public static class GateEvaluator
    {
        public static bool Satisfied(Gate gate, PlayerState state)
        {
            switch (gate.Kind)
            {
            case GateKind.Ability:
                return state.HasAbility(gate.Ability);
            case GateKind.Permission:
                return state.HasPermission(gate.PermissionId);

            // An And gate with no children is satisfied, because the loop finds nothing that
            // fails.
            case GateKind.And:
                foreach (Gate child in gate.Children)
                {
                    if (!Satisfied(child, state))
                        return false;
                }
                return true;

            // An Or gate with no children is not satisfied.
            case GateKind.Or:
                foreach (Gate child in gate.Children)
                {
                    if (Satisfied(child, state))
                        return true;
                }
                return false;

            // Fails when the player has no abilities, or when every ability they hold is in the
            // excluded set.
            case GateKind.AnyAbilityExcept:
                // 任一不在排除集合中的能力即满足
                foreach (AbilityId a in state.Abilities)
                {
                    if (!gate.ExcludedCategoriesOrIds.Contains(a))
                        return true;
                }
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

            // Unrecognised kinds count as closed, the same as Never.
            default:
                return false;
            }
        }

        /// <summary>
        /// Level 2 accepts SuperJump or Walljump, and level 3 accepts SuperJump only. Every other
        /// level, including 0, 1 and anything above 3, also accepts DoubleJump. So level 1 is
        /// looser than level 2, but so is level 4.
        /// </summary>
        public static bool VerticalSatisfied(int level, PlayerState state)
        {
            switch (level)
            {
            case 2: return state.HasAbility(AbilityId.SuperJump)
                        || state.HasAbility(AbilityId.Walljump);
            case 3: return state.HasAbility(AbilityId.SuperJump);
            default: return state.HasAbility(AbilityId.SuperJump)
                        || state.HasAbility(AbilityId.Walljump)
                        || state.HasAbility(AbilityId.DoubleJump);
            }
        }

        public static bool HorizontalSatisfied(int level, PlayerState state)
        {
            // Levels 3 and up accept only SuperJump or HarpoonDash. Any lower level also accepts
            // Dash, Brolly or SilkDash; for example, a player with only Dash passes level 2 but
            // fails level 3.
            if (level >= 3)
            {
                return state.HasAbility(AbilityId.SuperJump) || state.HasAbility(AbilityId.HarpoonDash);
            }
            else {
                return state.HasAbility(AbilityId.SuperJump) || state.HasAbility(AbilityId.HarpoonDash) || state.HasAbility(AbilityId.Dash) || state.HasAbility(AbilityId.Brolly) || state.HasAbility(AbilityId.SilkDash);}
        }
    }
}
