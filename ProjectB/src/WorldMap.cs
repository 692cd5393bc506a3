/*
 * Holds the world as a flat row-major list of section types, with per-section seeds and discovery
 * flags. GenerateMap re-parses both layouts and scatters island candidates into MapPrebuilt
 * quadrant by quadrant with a fixed seed. It then copies at most one candidate of each island type
 * per quadrant into Map, using a seed derived from the world seed, and records where the Base1 and
 * BaseA sections lie. InitDiscovery reads Map and those base indices, so it belongs after
 * generation.
 */
using System.Collections.Generic;
using System.Linq;

namespace ProjectB
{
    public class WorldMap
    {
        /// <summary>
        /// Integer division truncates QuadrantWidth, so the width must be a multiple of 4 for the 4
        /// x 4 quadrants to tile the map.
        /// </summary>
        public static int MapSectionWidth = WorldLocation.WorldLengthInSections;
        public static int MapSectionCount = MapSectionWidth * MapSectionWidth;
        public static int QuadrantWidth = MapSectionWidth / 4;

        // WorldSeed must change to get a new Map from this
        public int WorldSeed;
        public bool Generated;

        /// <summary>
        /// Both lists are parsed up front so a map exists before GenerateMap runs; MapPrebuilt is
        /// the candidate map that generation writes islands into.
        /// </summary>
        public List<SectionType> Map = WorldMapLayoutParser.ParseWorldMapLayout(WorldMapLayoutParser.WorldMapLayout);
        public List<SectionType> MapPrebuilt = WorldMapLayoutParser.ParseWorldMapLayout(WorldMapLayoutParser.WorldMapPrebuiltLayout);

        /// <summary>
        /// Section indices of the Base1 and BaseA cells, filled in at the end of GenerateMap and 0
        /// until then.
        /// </summary>
        public int Faction1Base = 0;
        public int Faction2Base = 0;

        public int[] SectionSeed = new int[MapSectionCount];

        // Discovery
        public bool[] Revealed = new bool[MapSectionCount];
        public bool[] Explored = new bool[MapSectionCount];

        /// <summary>
        /// Runs while WorldSeed is still 0, so each section's first seed equals its own index.
        /// </summary>
        public WorldMap()
        {
            for (int i = 0; i < MapSectionCount; ++i)
            {
                SectionSeed[i] = i + WorldSeed * 0xFF; // 255
            }
        }

        /// <summary>
        /// Reveals every ConstIsland, Base1, BaseA and ClosedWater section and hides the rest, then
        /// reveals and explores the caller's base: Alpha uses Faction1Base and any other faction
        /// Faction2Base. Explored is not cleared here.
        /// </summary>
        public void InitDiscovery(Faction faction)
        {
            for (int i = 0; i < MapSectionCount; ++i)
            {
                bool isMySection = Map[i] == SectionType.ConstIsland;
                isMySection = isMySection || Map[i] == SectionType.Base1;
                isMySection = isMySection || Map[i] == SectionType.BaseA;
                isMySection = isMySection || Map[i] == SectionType.ClosedWater;

                Revealed[i] = isMySection;
            }

            int main = (faction == Faction.Alpha) ? Faction1Base : Faction2Base;
            Revealed[main] = true;
            Explored[main] = true;
        }

        public void GenerateMap(int worldSeed)
        {
            // Repeating a seed does nothing; because WorldSeed starts at 0, a first call with seed
            // 0 also returns here without generating.
            if (WorldSeed == worldSeed)
            {
                return;
            }

            // need to reset the discovery if the world changes
            WorldSeed = worldSeed;
            for (int i = 0; i < MapSectionCount; ++i)
            {
                Revealed[i] = false;
                Explored[i] = false;
            }

            // Re-parsing discards islands written by an earlier generation.
            Map = WorldMapLayoutParser.ParseWorldMapLayout(WorldMapLayoutParser.WorldMapLayout);
            MapPrebuilt = WorldMapLayoutParser.ParseWorldMapLayout(WorldMapLayoutParser.WorldMapPrebuiltLayout);

            const int seedConst = 0xFF; // 255

            int seedVal = 1;
            int seedVal2 = 1;

            // set the random seed for each
            for (int i = 0; i < MapSectionCount; ++i)
            {
                // With seedVal2 fixed at 1, a section's seed is its index plus 255 (section 10
                // gets 265), unless it is a base, which gets one of the fixed seeds below.
                SectionSeed[i] = i + seedVal2 * seedConst;

                if (Map[i] == SectionType.Base1)
                {
                    SectionSeed[i] = 345626563;
                }
                else if (Map[i] == SectionType.BaseA)
                {
                    SectionSeed[i] = 356675678;
                }
                else if (Map[i] == SectionType.Base2)
                {
                    SectionSeed[i] = 76556762;
                }
                else if (Map[i] == SectionType.BaseB)
                {
                    SectionSeed[i] = 476677645;
                }
            }

            // now generate islands
            for (int j = 0; j < MapSectionWidth; j += 4)
            {
                // Steps 4 sections to each quadrant's top-left corner, which matches QuadrantWidth
                // on a 16-wide map; i is the column and j the row.
                for (int i = 0; i < MapSectionWidth; i += 4)
                {
                    // Seeded with the fixed seedVal, so candidate positions do not depend on the
                    // world seed.
                    GenerateQuadrant(MapPrebuilt, seedVal, i, j);

                    // make Each part more random
                    GenerateQuadrant(MapPrebuilt, seedVal, i, j);
                    // Each repeat draws the same start offsets, finds those cells already filled,
                    // and places another island of each type at the next open-water cell in scan
                    // order.
                    GenerateQuadrant(MapPrebuilt, seedVal, i, j);
                    GenerateQuadrant(MapPrebuilt, seedVal, i, j);

                    // Only this step uses WorldSeed: it picks which prebuilt candidates become
                    // active in Map.
                    ActivateQuadrantFromPrebuilt(Map, MapPrebuilt, WorldSeed, i, j);
                }
            }


            // If several cells hold the same base type, the last one in index order wins.
            for (int i = 0; i < MapSectionCount; ++i)
            {
                if (Map[i] == SectionType.Base1)
                {
                    Faction1Base = i;
                }
                else if (Map[i] == SectionType.BaseA)
                {
                    Faction2Base = i;
                }

            }
        }

        /// <summary>
        /// The seed is the quadrant's corner index plus seedVal * 255; corner (4, 8) on a 16-wide
        /// map gives 4 + 128 = 132. The chain then draws one start offset per island type in a
        /// fixed order.
        /// </summary>
        public static void GenerateQuadrant(List<SectionType> map, int seedVal, int i, int j)
        {
            int quadIdx = i + j * MapSectionWidth;
            int seedVal2 = quadIdx + seedVal * 0xFF;
            MathUtil.SeedChain sc = new MathUtil.SeedChain(seedVal2);
            int islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            // set island spawn loc
            SetTypeOnQuad(map, quadIdx, islandStartIdx, SectionType.GeneratedIslandAlpha);

            // randomize each for for four types of islands
            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            SetTypeOnQuad(map, quadIdx, islandStartIdx, SectionType.GeneratedIslandBeta);

            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            SetTypeOnQuad(map, quadIdx, islandStartIdx, SectionType.GeneratedIslandNeutral);

            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            SetTypeOnQuad(map, quadIdx, islandStartIdx, SectionType.GeneratedIslandDeserted);
        }

        /// <summary>
        /// Tries every offset of the quadrant once, starting at islandStartIdx and wrapping with
        /// the modulo, and fills the first OpenWater cell; returns false with no change when no
        /// open water is left.
        /// </summary>
        public static bool SetTypeOnQuad(List<SectionType> map, int quadIdx, int islandStartIdx, SectionType islandType)
        {
            int size = QuadrantWidth * QuadrantWidth;
            for (int i = 0; i < size; ++i)
            {
                int indx = MathUtil.SubIdx(MapSectionWidth, quadIdx, QuadrantWidth, (islandStartIdx + i) % size);
                if (map[indx] == SectionType.OpenWater)
                {
                    map[indx] = islandType;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same draw order as GenerateQuadrant, but seeded from the world seed and applied to the
        /// live map.
        /// </summary>
        public static void ActivateQuadrantFromPrebuilt(List<SectionType> map, List<SectionType> prebuilt, int seedVal, int i, int j)
        {
            int quadIdx = i + j * MapSectionWidth;
            int seedVal2 = quadIdx + seedVal * 0xFF;
            MathUtil.SeedChain sc = new MathUtil.SeedChain(seedVal2);
            int islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            // set island spawn loc
            ActiveTypeOnPrebuiltQuad(map, prebuilt, quadIdx, islandStartIdx, SectionType.GeneratedIslandAlpha);

            // randomize each for for four types of islands
            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            ActiveTypeOnPrebuiltQuad(map, prebuilt, quadIdx, islandStartIdx, SectionType.GeneratedIslandBeta);

            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            ActiveTypeOnPrebuiltQuad(map, prebuilt, quadIdx, islandStartIdx, SectionType.GeneratedIslandNeutral);

            islandStartIdx = MathUtil.Rand(ref sc, 0, QuadrantWidth * QuadrantWidth - 1);
            ActiveTypeOnPrebuiltQuad(map, prebuilt, quadIdx, islandStartIdx, SectionType.GeneratedIslandDeserted);
        }

        /// <summary>
        /// Copies only a prebuilt cell of exactly islandType, found from the start offset, into
        /// map; false means the quadrant holds no candidate of that type.
        /// </summary>
        public static bool ActiveTypeOnPrebuiltQuad(List<SectionType> map, List<SectionType> prebuilt, int quadIdx, int islandStartIdx, SectionType islandType)
        {
            int size = QuadrantWidth * QuadrantWidth;
            for (int i = 0; i < size; ++i)
            {
                int indx = MathUtil.SubIdx(MapSectionWidth, quadIdx, QuadrantWidth, (islandStartIdx + i) % size);
                if (prebuilt[indx] == islandType)
                {
                    map[indx] = islandType;
                    return true;
                }
            }
            return false;
        }

        public SectionType GetSectionType(int i, int j)
        {
            int index = i + j * MapSectionWidth;
            return Map[index];
        }

        /// <summary>
        /// Every type except the two water types counts, bases and GreatStorm included.
        /// </summary>
        public static bool IsIsland(SectionType type)
        {
            return type != SectionType.OpenWater && type != SectionType.ClosedWater;
        }

        /// <summary>
        /// Base1, Base2 and GeneratedIslandAlpha give Alpha; BaseA, BaseB and GeneratedIslandBeta
        /// give Beta; all other types, GreatStorm included, give Neutral.
        /// </summary>
        public static Faction FactionFromSection(SectionType type)
        {
            Faction ret = Faction.Neutral;
            switch (type)
            {
                case SectionType.Base1:
                    ret = Faction.Alpha;
                    break;
                case SectionType.Base2:
                    ret = Faction.Alpha;
                    break;
                case SectionType.BaseA:
                    ret = Faction.Beta;
                    break;
                case SectionType.BaseB:
                    ret = Faction.Beta;
                    break;
                case SectionType.GeneratedIslandAlpha:
                    ret = Faction.Alpha;
                    break;
                case SectionType.GeneratedIslandBeta:
                    ret = Faction.Beta;
                    break;
                case SectionType.OpenWater:
                case SectionType.ClosedWater:
                case SectionType.ConstIsland:
                case SectionType.GeneratedReef:
                case SectionType.GeneratedIslandDeserted:
                case SectionType.GeneratedEncounter:
                default:
                    break;
            }
            return ret;
        }
    }
}
