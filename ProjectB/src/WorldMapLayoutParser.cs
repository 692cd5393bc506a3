/*
 * Converts between the text layout of the world map and a flat list of section types, one symbol
 * per section read row by row. ParseWorldMapLayout strips spaces and adds one entry per recognised
 * symbol. ToString writes a list back out grouped in fours, sixteen per row, with blank lines
 * every four rows. WorldMap parses both built-in layouts at start-up and again each time it
 * generates a map.
 */
using System;
using System.Collections.Generic;

namespace ProjectB
{
    public class WorldMapLayoutParser
    {
        /// <summary>
        /// Shared by parsing and printing, so changing a symbol changes both directions.
        /// </summary>
        public const char CharOpenWater = '~';
        public const char CharClosedWater = '-';
        public const char CharConstIsland = '@';
        public const char CharBase1 = '1';
        public const char CharBase2 = '2';
        public const char CharBaseA = 'A';
        public const char CharBaseB = 'B';
        public const char CharIslandNeutral = 'n';
        public const char CharIslandAlpha = 'a';
        public const char CharIslandBeta = 'b';
        public const char CharReef = 'r';
        public const char CharDeserted = 'd';
        public const char CharEncounter = 'e';
        public const char CharGreatStorm = 'G';

        /// <summary>
        /// Each row is 16 sections in groups of four, with a blank line between bands of four rows;
        /// the spacing is only for reading, because parsing removes it.
        /// </summary>
        public static string WorldMapLayout =
@"~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ 2 G
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ - -  - ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ - A  - - ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ - -  1 - ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ -  - - ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
G B ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~";

        /// <summary>
        /// Matches WorldMapLayout except for the two 'd' cells, which are deserted-island
        /// candidates that generation can copy into the live map.
        /// </summary>
        public static string WorldMapPrebuiltLayout =
@"~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ 2 G
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ - -  - d ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ - A  - - ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ - -  1 - ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ d -  - - ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~

~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~
G B ~ ~  ~ ~ ~ ~  ~ ~ ~ ~  ~ ~ ~ ~";

        /// <summary>
        /// A separator is chosen before each symbol: at count 0 and every 64th two newlines, every
        /// 16th one newline, every 4th a space. The output therefore starts with blank lines and
        /// has a single space between groups, and types without a case print as open water.
        /// </summary>
        public static string ToString(List<SectionType> map)
        {
            string ret = "";
            int count = 0;
            foreach (SectionType type in map)
            {
                if (count % 64 == 0)
                {
                    ret += "\n\n";
                }
                else if (count % 16 == 0)
                {
                    ret += "\n";
                }
                else if (count % 4 == 0)
                {
                    ret += " ";
                }

                char add = ' ';
                switch (type)
                {
                    case SectionType.OpenWater:
                    default:
                        add = CharOpenWater;
                        break;
                    case SectionType.ClosedWater:
                        add = CharClosedWater;
                        break;
                    case SectionType.ConstIsland:
                        add = CharConstIsland;
                        break;
                    case SectionType.Base1:
                        add = CharBase1;
                        break;
                    case SectionType.Base2:
                        add = CharBase2;
                        break;
                    case SectionType.BaseA:
                        add = CharBaseA;
                        break;
                    case SectionType.BaseB:
                        add = CharBaseB;
                        break;
                    case SectionType.GreatStorm:
                        add = CharGreatStorm;
                        break;
                    case SectionType.GeneratedIslandNeutral:
                        add = CharIslandNeutral;
                        break;
                    case SectionType.GeneratedIslandAlpha:
                        add = CharIslandAlpha;
                        break;
                    case SectionType.GeneratedIslandBeta:
                        add = CharIslandBeta;
                        break;
                    case SectionType.GeneratedReef:
                        add = CharReef;
                        break;
                    case SectionType.GeneratedIslandDeserted:
                        add = CharDeserted;
                        break;
                    case SectionType.GeneratedEncounter:
                        add = CharEncounter;
                        break;
                }

                ret += add;
                ++count;
            }

            return ret;
        }

        /// <summary>
        /// Splits on '\n' and removes spaces, so group spacing and blank lines add nothing. A
        /// character without a branch, such as a trailing '\r' or the n, a, b, r and e symbols, is
        /// skipped, so the list can be shorter than the text's cell count.
        /// </summary>
        public static List<SectionType> ParseWorldMapLayout(string str)
        {
            List<SectionType> ret = new List<SectionType>();
            string[] split = str.Split(new char[] { '\n' });
            foreach (var line in split)
            {
                string trimmedLine = line.Replace(" ", string.Empty);
                foreach (char c in trimmedLine)
                {
                    if (c == CharOpenWater)
                    {
                        ret.Add(SectionType.OpenWater);
                    }
                    else if (c == CharClosedWater)
                    {
                        ret.Add(SectionType.ClosedWater);
                    }
                    else if (c == CharBase1)
                    {
                        ret.Add(SectionType.Base1);
                    }
                    else if (c == CharBase2)
                    {
                        ret.Add(SectionType.Base2);
                    }
                    else if (c == CharBaseA)
                    {
                        ret.Add(SectionType.BaseA);
                    }
                    else if (c == CharBaseB)
                    {
                        ret.Add(SectionType.BaseB);
                    }
                    else if (c == CharConstIsland)
                    {
                        ret.Add(SectionType.ConstIsland);
                    }
                    else if (c == CharDeserted)
                    {
                        ret.Add(SectionType.GeneratedIslandDeserted);
                    }
                    else if (c == CharGreatStorm)
                    {
                        ret.Add(SectionType.GreatStorm);
                    }
                }
            }
            return ret;
        }
    }
}
