/*
 * Builds per-guild bonus profiles. CreateClass picks a starting value for each of the four bonuses
 * by guild. CreateLevelingAmount then derives from those starts the per-level step that carries
 * each bonus up to 1.0.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public struct CharacterClass
    {
        public Guild CharClass;
        public int MaxLevel;

        const int DefaultMaxLevel = 20;
        /// <summary>
        /// OneOverTwenty matches DefaultMaxLevel only by value, so a class given a different
        /// MaxLevel still gets steps sized for twenty levels.
        /// </summary>
        const float OneOverTwenty = 0.05f;

        /// <summary>
        /// Each bonus is a pair: a starting value and the amount added per level, filled in
        /// together by CreateClass.
        /// </summary>
        public float ExploreBonusStart;
        public float ExplorerBonusLevel;

        public float TradeBonusStart;
        public float TradeBonusLevel;

        public float LootBonusStart;
        public float LootBonusLevel;

        public float ScienceBonusStart;
        public float ScienceBonusLevel;

        /// <summary>
        /// Returns a fully populated value. A guild not matched below falls back to the Scholar
        /// profile, while CharClass still records the requested guild.
        /// </summary>
        public static CharacterClass CreateClass(Guild charClass)
        {
            CharacterClass cClass = new CharacterClass();
            cClass.CharClass = charClass;
            cClass.MaxLevel = DefaultMaxLevel;
            switch (charClass)
            {
                case Guild.Scholar:
                    CreateDefaultScholar(ref cClass);
                    break;
                case Guild.Explorer:
                    CreateDefaultExplorer(ref cClass);
                    break;
                case Guild.Merchant:
                    CreateDefaultMerchant(ref cClass);
                    break;
                case Guild.Marauder:
                    CreateDefaultMarauder(ref cClass);
                    break;
                default:
                    CreateDefaultScholar(ref cClass);
                    break;
            }
            return cClass;
        }
        static void CreateDefaultScholar(ref CharacterClass cc)
        {
            cc.ExploreBonusStart = 0.6f;
            cc.TradeBonusStart = 0.5f;
            cc.LootBonusStart = 0.4f;
            cc.ScienceBonusStart = 0.7f;
            CreateLevelingAmount(ref cc);
        }

        static void CreateDefaultMerchant(ref CharacterClass cc)
        {
            cc.ExploreBonusStart = 0.6f;
            cc.TradeBonusStart = 0.7f;
            cc.LootBonusStart = 0.5f;
            cc.ScienceBonusStart = 0.4f;
            CreateLevelingAmount(ref cc);
        }

        static void CreateDefaultExplorer(ref CharacterClass cc)
        {
            cc.ExploreBonusStart = 0.7f;
            cc.TradeBonusStart = 0.5f;
            cc.LootBonusStart = 0.5f;
            cc.ScienceBonusStart = 0.5f;
            CreateLevelingAmount(ref cc);
        }

        static void CreateDefaultMarauder(ref CharacterClass cc)
        {
            cc.ExploreBonusStart = 0.6f;
            cc.TradeBonusStart = 0.5f;
            cc.LootBonusStart = 0.7f;
            cc.ScienceBonusStart = 0.4f;
            CreateLevelingAmount(ref cc);
        }

        /// <summary>
        /// Each step is (1 - start) / 20, so the start plus twenty steps equals 1.0. For a
        /// Scholar's science bonus, (1 - 0.7) * 0.05 = 0.015 per level. This must run after the
        /// starts are set, which each CreateDefault method does as its last call.
        /// </summary>
        static void CreateLevelingAmount(ref CharacterClass cc)
        {
            cc.ExplorerBonusLevel = (1.0f - cc.ExploreBonusStart) * OneOverTwenty;
            cc.TradeBonusLevel = (1.0f - cc.TradeBonusStart) * OneOverTwenty;
            cc.LootBonusLevel = (1.0f - cc.LootBonusStart) * OneOverTwenty;
            cc.ScienceBonusLevel = (1.0f - cc.ScienceBonusStart) * OneOverTwenty;
        }
    }

}
