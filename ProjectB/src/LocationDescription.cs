/*
 * Builds a fixed catalogue of place phrases, each with an indefinite article and an ambient sound
 * name, all looked up by one number. The constructor fills four parallel lists in a fixed order:
 * human sites, explore sites, then forest, water and rock adjective-noun pairs. The getters take
 * the caller's number modulo the list size, so any non-negative int maps to some entry.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    class LocationDescription
    {
        /// <summary>
        /// Each adjective ends with a space so it joins its noun directly, as "mossy " + "fields"
        /// gives "mossy fields".
        /// </summary>
        private static string[] ForestDescriptions = new string[]{
            "dark ",
            "humid ",
            "flowering ",
            "aromatic ",
            "mossy ",
            "dried ",
            "bright green ",
            "dull brown "
        };

        private static string[] ForestPlaces = new string[]{
            "forestland",
            "fields",
            "brushland",
            "marshlands"
        };

        private static string[] RockDescriptions = new string[]{
            "rocky ",
            "slippery ",
            "foul smelling ",
            "steep ",
            "grey ",
            "shadowy ",
            "dusty ",
            "spiny ",
            "small ",
        };

        private static string[] RockPlaces = new string[]{
            "cavern",
            "hill",
            "crevase",
            "cliff",
            "valley"
        };

        private static string[] WaterDescriptions = new string[]{
            "icy ",
            "steaming ",
            "cool ",
            "murky ",
            "dried up ",
            "slimey ",
            "lively ",
            "bubbling ",
            "hidden "
        };

        private static string[] WaterPlaces = new string[]{
            "spring",
            "pond",
            "creek",
            "stream",
            "pool"
        };

        public static string[] HumanLocations = new string[]{
            "collapsing shed",
            "limestone ruin",
            "crumbling stone arch",
            "stale fire pit",
            "abandoned camp",
        };

        public static string[] ExploreLocations = new string[]{
            "fallen boulder",
            "thick spiny brush",
            "small field",
            "tall wilted grass",
        };
#pragma warning disable 649
        /// <summary>
        /// Kept in step by addPlace: the same index gives a place, its article, the two joined, and
        /// its sound. Only 131 of the 1000 reserved slots are filled.
        /// </summary>
        private List<string> m_places = new List<string>(1000);
        private List<string> m_placesArticle = new List<string>(1000);
        private List<string> m_placesArticleCombined = new List<string>(1000);
        private List<string> m_placesSound = new List<string>(1000); 
#pragma warning restore 649

        public int LocationCount
        {
            get
            {
                return m_places.Count;
            }
        }

        /// <summary>
        /// Adds 5 ruin phrases, 4 explore phrases, then 8×4 forest, 9×5 water and 9×5 rock
        /// combinations, 131 entries in all. This order fixes which index means which place, so
        /// reordering changes what every stored index refers to.
        /// </summary>
        public LocationDescription()
        {
            string humanDwel = "snd_ruins";
            for (int i = 0 ; i < HumanLocations.Length ; i++)
            {
                addPlace(HumanLocations[i], humanDwel);
            }

            string forestsnd = "snd_forest";
            for (int i = 0 ; i < ExploreLocations.Length ; i++)
            {
                addPlace(ExploreLocations[i], forestsnd);
            }

            for (int i = 0 ; i < ForestDescriptions.Length ; i++)
            {
                for (int j = 0 ; j < ForestPlaces.Length ; j++)
                {
                    addPlace(ForestDescriptions[i] + ForestPlaces[j], forestsnd);
                }
            }


            string watersnd = "snd_water_river";
            for (int i = 0 ; i < WaterDescriptions.Length ; i++)
            {
                for (int j = 0 ; j < WaterPlaces.Length ; j++)
                {
                    addPlace(WaterDescriptions[i] + WaterPlaces[j], watersnd);
                }
            }

            string rocksnd = "snd_canyon";
            for (int i = 0 ; i < RockDescriptions.Length ; i++)
            {
                for (int j = 0 ; j < RockPlaces.Length ; j++)
                {
                    addPlace(RockDescriptions[i] + RockPlaces[j], rocksnd);
                }
            }
        }

        /// <summary>
        /// Picks "an" only when the first character is lowercase a, e, i or o, so "abandoned camp"
        /// becomes "an abandoned camp" while "dark forestland" keeps "a". A leading u or a capital
        /// letter gets "a", and an empty place throws on place[0].
        /// </summary>
        private void addPlace(string place, string sound)
        {
            char startChar  = place[0];
            string art = startChar == 'a' ||
                        startChar == 'e' ||
                        startChar == 'i' ||
                        startChar == 'o' ? "an" : "a";

            m_places.Add(place);
            m_placesArticle.Add(art);
            m_placesArticleCombined.Add(art + " " + place);
            m_placesSound.Add(sound);
        }

        /// <summary>
        /// Indices wrap by the entry count: with 131 entries, 131 gives entry 0 and 140 gives entry
        /// 9. A negative type leaves a negative remainder, which the list indexer rejects.
        /// </summary>
        public string GetDescription(int type)
        {
            return m_places[type % m_places.Count];
        }

        /// <summary>
        /// Same wrapped index as GetDescription, with the stored article returned separately.
        /// </summary>
        public string GetDescription(int type, out string article)
        {
            int pos = type % m_places.Count;
            article = m_placesArticle[pos];
            return m_places[pos];
        }

        public string GetDescriptionWithArticle(int type)
        {
            int pos = type % m_places.Count;
            return m_placesArticleCombined[pos];
        }

        /// <summary>
        /// The sound is shared per group, so every water phrase gives "snd_water_river".
        /// </summary>
        public string GetSound(int type)
        {
            return m_placesSound[type % m_places.Count];
        }
    }
}
