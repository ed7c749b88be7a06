/*
 * Names fourteen gate kinds: single requirements such as ability, permission, cold or item, plus
 * And and Or.
 */
namespace PharloomCore.Model
{
    public enum GateKind
    {
        Ability,
        Permission,
        AnyAbilityExcept,
        And,
        Or,
        Vertical,
        Horizontal,
        Cold,
        Item,
        Never,
        Room,
        Node,
        Event,
        Technique
    }
}
