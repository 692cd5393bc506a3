/*
 * Represents one explorable site as small indices into shared tables: a phrase in a single static
 * LocationDescription and an entry in ExploreDiscoveries. Random rolls both indices and a research
 * amount, and the string properties resolve the indices on every read.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    struct SiteLocation
    {
        /// <summary>
        /// Built once for the type and shared by every SiteLocation, so all sites index the same
        /// 131-entry catalogue.
        /// </summary>
        static private LocationDescription m_locDescSys = new LocationDescription();

        public static string[] ExploreDiscoveries = new string[]{
            "a new flower",
            "a new fruit",
            "a new tree",
            "a new bird",
            "a new rodent",
            "a new reptile",
            "earthenware",
            "scrolls"
        };

        public static SiteLocation Random
        {
            get
            {
                return new SiteLocation()
                {
                    InvestigatedArea = false,
                    ResearchAvailable = MathUtil.Rand(0, 5),
                    m_locDesc = MathUtil.Rand(0, m_locDescSys.LocationCount - 1),
                    m_discovery = MathUtil.Rand(0, ExploreDiscoveries.Length - 1)
                };
            }
        }

        public bool InvestigatedArea;

        public int ResearchAvailable;
        public int m_locDesc;
        public int m_discovery;

        public string Description
        {
            get
            {
                return m_locDescSys.GetDescription(m_locDesc);
            }
        }


        /// <summary>
        /// Gives the same value as Sound.
        /// </summary>
        public string SoundScape
        {
            get
            {
                return m_locDescSys.GetSound(m_locDesc);
            }
        }


        public string DescriptionWithArticle
        {
            get
            {
                return m_locDescSys.GetDescriptionWithArticle(m_locDesc);
            }
        }

        public string Sound
        {
            get
            {
                return m_locDescSys.GetSound(m_locDesc);
            }
        }

        public string Discovery
        {
            get
            {
                // Unlike the location lookups this index does not wrap, so m_discovery must lie
                // within ExploreDiscoveries.
                return ExploreDiscoveries[m_discovery];
            }
        }
    }
}
