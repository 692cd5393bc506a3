/*
 * Picks names from fixed word lists using the shared MathUtil random generator. Ship names join a
 * random prefix and postfix. Crew nicknames come from a seeded pick; when a list of names in use
 * is given, the pick moves forward through the array, wrapping round, to the first name not taken.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public struct NameGenerator
    {
        private static string[] ShipPrefixes = new string[]
        {
            "Old",
            "Serene",
            "Stormy",
            "Wise",
            "Swift",
            "Salty",
            "Rainbow",
            "Golden",
            "Silver",
            "Green",
            "Grey",
            "Scaled",
            "Twin",
            "Sleeping",
            "Shimmering"
        };
        private static string[] ShipPostfixes = new string[]
        {
            "Lady",
            "Gentleman",
            "Nautilus",
            "Dragon",
            "Siren",
            "Fisher",
            "Stag",
            "Rook",
            "Guppy",
            "Light",
            "Shield",
            "Mast"
        };

        private static string[] DaysOfMonth = new string[]
        {
            "Ser",
            "Tro",
            "She",
            "Ber",
            "Root",
            "Sqi",
            "Wed",
            "Sed",
            "Finch",
            "She",
            "Her",
            "Gra",
            "Sna"
        };
        private static string[] CrewNickname = new string[]
        {
            "Mirm",
            "Naghi",
            "Imura",
            "Eroq",
            "Sammar",
            "Benje",
            "Benve",
            "Casyeh",
            "Alepre",
            "Knipe",
            "Honruse",
            "Sejit",
            "Brengu",
            "Blybe",
            "Dief",
            "Linish",
            "Akirita",
            "Ashev",
            "Yezti",
            "Lehana",
            "Norna",
            "Charcha",
            "Berley",
            "Rynar",
            "Monta",
            "Loieth",
            "Bothnom",
            "Tywal",
            "Carelis"
        };

        public static string GetShipName()
        {
            return GetName(ShipPrefixes, ShipPostfixes);
        }

        public static string GetCrewNickname(int seed, List<string> curNames)
        {
            return GetName(seed, CrewNickname, curNames);
        }

        /// <summary>
        /// Starts at a seeded position. When curNames is given, it checks names from there to the
        /// end, then from the start up to that position. If every name is taken it returns the last
        /// one checked: names[pos - 1], or the final entry when pos is 0. For example, pos 27 of
        /// the 29 crew names with "Tywal" in use returns "Carelis".
        /// </summary>
        public static string GetName(int seed, string[] names, List<string> curNames)
        {
            int count = names.Length;
            int pos = MathUtil.Rand(seed, 0, count - 1);
            // Keeps the index inside the array if the draw comes back at or past count.
            if (pos >= count)
            {
                pos = 0;
            }
            string name = names[pos];
            if (curNames == null)
            {
                return name;
            }

            for (int i = pos ; i < count ; i++)
            {
                name = names[i];
                if (IsUnique(name, curNames))
                {
                    return name;
                }
            }
            for (int i = 0 ; i < pos ; i++)
            {
                name = names[i];
                if (IsUnique(name, curNames))
                {
                    return name;
                }
            }
            return name;
        }

        /// <summary>
        /// Case-insensitive, culture-invariant linear scan, so "tywal" counts as taken when "Tywal"
        /// is listed. curNames must not be null.
        /// </summary>
        public static bool IsUnique(string name, List<string> curNames)
        {
            for (int i = 0 ; i < curNames.Count ; i++)
            {
                if (curNames[i].Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        public static string GetName(string[] prefix, string[] postfix)
        {
            int prefixC = prefix.Length;
            int postfixC = postfix.Length;
            // The float draw is scaled by the count and truncated. A draw of exactly 1.0 would
            // give the count itself, so it is reset to 0. Draws of 0.5 and 0.25 give prefix 7 of
            // 15 and postfix 3 of 12, "Golden Dragon".
            int prefixI = (int)(MathUtil.Rand(0.0f, 1.0f) * prefixC);
            if (prefixI >= prefixC)
            {
                prefixI = 0;
            }
            int postfixI = (int)(MathUtil.Rand(0.0f, 1.0f) * postfixC);
            if (postfixI >= postfixC)
            {
                postfixI = 0;
            }
            return prefix[prefixI] + " " + postfix[postfixI];
        }
    }
}
