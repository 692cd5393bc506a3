/*
 * Declares the game's shared enumerations; several end in MAX, which equals the count of the
 * values before it and can size arrays indexed by the enum.
 */
namespace ProjectB
{
    public enum BuildingTypes
    {
        Flavor,
        Dock,
        DockDetail,
        Emplacement,
        Fortress,
        Ship,
    }

    public enum ChatType
    {
        AllNear,
        FactionNear,
        MAX,
    }

    public enum ClothType
    {
        Flag,
        Sail,
    }

    public enum Faction
    {
        Alpha,
        Beta,
        Neutral,
    }

    public enum Guild
    {
        Scholar,
        Explorer,
        Merchant,
        Marauder,
        MAX,
    }

    public enum Loot
    {
        Ore,
        Lumber,
        Crafts,
        Texts,
        Alcohol,
        Grain,
        Fruit,
        Spices,
        MAX,
    }

    public enum NestType
    {
        InfantryNest,
        Cannon,
        Bombard,
        Armor,
        MAX,
    }

    /// <summary>
    /// The first eight values match Loot in order, so a Loot cast to int indexes the same rows;
    /// LootTable.BasePrice lists prices in this order, with a trailing 0 at MAX's index.
    /// </summary>
    public enum PlayerItems
    {
        Ore,
        Lumber,
        Crafts,
        Texts,
        Alcohol,
        Grain,
        Fruit,
        Spices,
        Cannon,
        Bombard,
        Armor,
        MAX,
    }

    /// <summary>
    /// Cupid starts matchmaking only in ClosedWater through BaseB.
    /// </summary>
    public enum SectionType
    {
        OpenWater,
        ClosedWater,
        ConstIsland,
        Base1,
        Base2,
        BaseA,
        BaseB,
        GreatStorm,
        GeneratedIslandNeutral,
        GeneratedIslandAlpha,
        GeneratedIslandBeta,
        GeneratedReef,
        GeneratedIslandDeserted,
        GeneratedEncounter,
    }

    public enum ShipClass
    {
        Catamaran,
        Galiot,
        Frigate,
        Atakebune,
        Galleon,
        Nanban,
        Dinghy, Catapult, Fish, Bomb,
    }

    public enum ShipStance
    {
        SteadyStance,
        SailStance,
        MAX,
    }

    public enum ShipState
    {
        Normal,
        Docked,
        Exploring,
        Looting,
        CapSized,
        Disabled,
        /// <summary>
        /// Idle and Flight alias Normal's value 0, so they cannot be told apart from Normal at
        /// runtime and cannot be separate case labels in one switch.
        /// </summary>
        Idle = Normal, Flight = Normal,
    }

    public enum SpecificBuildings
    {
        Dock_Capital,
        Dock_Capital_Detail,
        Dock_Traditional,
        Dock_Traditional_Detail,
        GreatHall,
        Market,
        Inn,
        House,
        Bunker,
        MAX,
    }

    /// <summary>
    /// Eight directions running clockwise from up, one per 45-degree step.
    /// </summary>
    public enum SpellDirections
    {
        Spell_Up,
        Spell_UpRight,
        Spell_Right,
        Spell_DownRight,
        Spell_Down,
        Spell_DownLeft,
        Spell_Left,
        Spell_UpLeft,
    }

    public enum SpellLogFlag
    {
        ERROR,
        Spell,
        SpellLearned,
        Experience,
        Trade,
        Loot,
        Discovered,
    }
}
