/*
 * Identifies the abilities that gates can require, from movement and silk skills to crests,
 * melodies and progression markers. The ability gates built by PointConditionLoader and
 * RegionsData refer to these values, and the Shellwood gate excludes nine of them.
 */
namespace PharloomCore.Model
{
    public enum AbilityId
    {
        NeedleThrow,
        Dash,
        DoubleJump,
        Brolly,
        SuperJump,
        Walljump,
        HarpoonDash,
        SilkCharge,
        ThreadSphere,
        SilkBomb,
        SilkBossNeedle,
        ChargeSlash,
        Parry,
        Needolin,
        EvaHeal,
        NeedolinMemory,
        Teleport,
        SilkDash,
        AttackUp,
        AttackLeft,
        AttackRight,
        Heal,
        Swim,
        ShamanCrest,
        ArchitectChargeSlash,
        MelodyConductor,
        MelodyLibrarian,
        MelodyArchitect,
        SilkHeart,
        Journal,
        CrestBeast,
        CrestWitch,
        CrestArchitect,
        CrestReaper,
        CrestWanderer,
        CrestHunter,
        LedgeGrab,
        ActThree
    }
}
