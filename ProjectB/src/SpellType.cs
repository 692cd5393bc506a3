/*
 * Enumerates the spell types, numbered from zero in declaration order.
 */
namespace ProjectB
{
    public enum SpellType
    {
        Cannon,
        Bombard,
        SmallArms,
        Barrage,
        ReadyFire,
        Cannonade,
        BlindSide,
        TakeCover,
        TakeAim,
        Parley,
        Deception,
        BosunCall,
        HookShot,
        Taunt,
        WindReader,
        Farsight,
        Repair,
        Heal,
        Resist,
        /// <summary>
        /// MAX equals 19, the count of the entries above it, so it can size arrays or bound loops.
        /// </summary>
        MAX
    }
}
