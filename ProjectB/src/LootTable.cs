/*
 * Holds prices and trade data for cargo. GetPrice scales an item's base price by a factor from
 * GetPricePercent, which grows with the grid distance between the location's section and the
 * item's preferred coordinates.
 */
namespace ProjectB
{
    public class LootTable
    {
        /// <summary>
        /// Indexed in PlayerItems order; the trailing 0 sits at the MAX index.
        /// </summary>
        public static int[] BasePrice = 
        {
            110,    // Ore
            100,    // Timber
            70,     // Crafts
            25,     // Texts 
            60,     // Alcohol
            50,     // Grain
            150,    // Fruit
            80,     // Spices
            1500,   // Cannons
            2000,   // Bombards
            1000,   // Armor
            0
        };

        /// <summary>
        /// Derived from BasePrice during static initialisation, which runs in textual order and so
        /// needs BasePrice declared above; e.g. Ore 110 × 2.0 = 220, and Texts 25 × 0.25 = 6.25
        /// truncated to 6.
        /// </summary>
        public static int[] BaseCapacity =
        {
            (int)(BasePrice[0] * 2.0),    // Ore
            (int)(BasePrice[1] * 1.5),    // Timber
            (int)(BasePrice[2] * 1.25),   // Crafts
            (int)(BasePrice[3] * 0.25),   // Texts 
            (int)(BasePrice[4] * 0.75),   // Alcohol
            (int)(BasePrice[5] * 1.00),   // Grain
            (int)(BasePrice[6] * 0.50),   // Fruit
            (int)(BasePrice[7] * 0.25),   // Spices
            250,   // Cannons
            500,  // Bombards
            100,  // Armor
            0
        };

        public static Loot[] NorthSouthSurplus = new Loot[]
        {
            Loot.Alcohol,
            Loot.Grain,
            Loot.Fruit,
            Loot.Spices,
            Loot.Spices,
            Loot.Fruit,
            Loot.Grain,
            Loot.Alcohol,
        };
        /// <summary>
        /// Indexed by (int)loot in GetPricePercent; the eight entries cover every Loot value below
        /// MAX.
        /// </summary>
        public static int[] NorthSouthPreferredLocation = new int[]
        {
            0,
            0,
            0,
            0,
            0,
            1,
            2,
            3,
        };
        public static Loot[] EastWestSurplus = new Loot[]
        {
            Loot.Ore,
            Loot.Lumber,
            Loot.Crafts,
            Loot.Texts,
            Loot.Texts,
            Loot.Crafts,
            Loot.Lumber,
            Loot.Ore,
        };
        public static int[] EastWestPreferredLocation = new int[]
        {
            0,
            1,
            2,
            3,
            0,
            0,
            0,
            0,
        };

        public static int GetBasePrice(Loot loot)
        {
            return BasePrice[(int)loot];
        }

        public static Loot RandomLoot()
        {
            return (Loot)MathUtil.Rand(0, 7);
        }

        public static int GetPrice(Loot loot, ref WorldLocation location)
        {
            float PricePercent = GetPricePercent(loot, ref location);
            int price = (int)(GetBasePrice(loot) * PricePercent);
            return price;
        }

        public static float GetPricePercent(Loot loot, ref WorldLocation location)
        {
            int northSouthCoord = NorthSouthPreferredLocation[(int)loot];
            int eastWestCoord = EastWestPreferredLocation[(int)loot];

            // Integer division halves the section index before the offset: SectionIdxI 2 gives |1
            // − 4| = 3.
            int mNorthSouthCoord = MathUtil.Abs(location.SectionIdxI / 2 - 4);
            int mEastWestCoord = MathUtil.Abs(location.SectionIdxJ / 2 - 4);

            int ewDist = MathUtil.Abs(mNorthSouthCoord - eastWestCoord);
            int nsDist = MathUtil.Abs(mEastWestCoord - northSouthCoord);

            // Example for Fruit at SectionIdxI 2 and SectionIdxJ 12: preferred coordinates 1 and
            // 0, location coordinates 3 and 2, distances 3 and 1, dist √10 ≈ 3.16 and percent ≈
            // 3.66, so GetPrice gives (int)(150 × 3.66) = 549.
            float dist = MathUtil.Sqrt(ewDist * ewDist + nsDist * nsDist);

            return dist + .5f;
        }
    }
}
