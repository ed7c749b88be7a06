/*
 * Names four ability groups: movement, combat, spell and music.
 */
namespace PharloomCore.Model
{
    public enum AbilityCategory
    {
        Movement,
        Combat,
        Spell,
        Music
    }
}
