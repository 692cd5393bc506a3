/*
 * Sets out what anything that can be targeted must provide: identity, faction, name, location,
 * separate health for each side, a base dodge chance and a queue of active spell events.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public enum TargetableFlag
    {
        /// <summary>
        /// Each value is one distinct bit, from 256 up to 4096, so values can be combined with
        /// bitwise OR.
        /// </summary>
        Undefined = 1 << 8,
        Player = 1 << 9,
        Bot = 1 << 10,
        Building = 1 << 11,
        Encounter = 1 << 12,
    }

    public enum TargetableGroup
    {
        Self,
        Allies,
        Foe,
    }
    
    public interface Targetable
    {
        GlobalID GlobalID { get; }
        Faction Faction { get; }

        string Name { get; }
        WorldLocation Location { get; }
        Spatial Spatial { get; }

        bool KnockedOut { get; }
        float HealthLeft { get; set; }
        float HealthRight { get; set; }
        float HealthFront { get; set; }
        float HealthBack { get; set; }
        float BaseDodgePercent { get; }

        Deque<SpellEvent> SpellsActive { get; }
    }
}
