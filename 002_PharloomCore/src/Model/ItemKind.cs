/*
 * Names five item kinds: ability, permission, named item, cold, virtual.
 */
namespace PharloomCore.Model
{
    public enum ItemKind
    {
        Ability,
        Permission,
        NamedItem,
        Cold,
        Virtual
    }
}
