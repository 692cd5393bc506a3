/*
 * Defines enemy kinds and single encounters with them. EncounterType entries sit in a fixed static
 * table. An Encounter refers to one entry by index and tracks its own flags, stamina and position.
 * Encounter.Random picks an index, starts the encounter unseen with 100 stamina, and derives
 * Difficulty from where that index sits in the table. Chasing, Alive and ET are worked out from
 * these fields on every read.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    struct EncounterType
    {
        public string Name;
        public string NameCapital;
        public string NameSingular;
        public string NameSingularCapital;
        public int Count;
        public bool Singular;
        public bool Stalker;
        public bool Humanoid;

        /// <summary>
        /// Only the first character is upper-cased, with invariant rules, so "wild dogs" gives
        /// "Wild dogs". Both name and singular must be non-empty, or chars[0] throws. Singular is
        /// true only when count is exactly 1.
        /// </summary>
        public EncounterType(string name, string singular, int count, bool stalker, bool humanoid)
        { 
            Name = name;
            char[] chars = name.ToCharArray();
            chars[0] = chars[0].ToString().ToUpperInvariant()[0];
            NameCapital = new string(chars);

            NameSingular = singular;
            chars = singular.ToCharArray();
            chars[0] = chars[0].ToString().ToUpperInvariant()[0];
            NameSingularCapital = new string(chars);

            Count = count;
            Singular = count == 1;
            Stalker = stalker;
            Humanoid = humanoid;
        }
    }

    struct Encounter
    {
        /// <summary>
        /// Order matters: Encounter stores a position in this table, and Difficulty is computed
        /// from that position.
        /// </summary>
        private static EncounterType[] EncounterEnemies = new EncounterType[]
        {
            new EncounterType("a raging boar", "the boar", 1, false, false),
            new EncounterType("wild dogs", "a wild dog", 4, true, false),
            new EncounterType("a wild cat", "the wild cat", 1, true, false),
            new EncounterType("a bear", "the bear", 1, false, false),
            new EncounterType("bandits", "a bandit", 2, true, true),
            new EncounterType("hunters", "a hunter", 2, true, true),
            new EncounterType("soldiers", "a soldier", 2, true, true)
        };

        public static Encounter Random
        {
            get
            {
                // Difficulty is the index divided by the table length. Bandits at index 4 of 7
                // give 4/7 ≈ 0.57, and the first entry gives 0.
                int enemy = MathUtil.Rand(0, EncounterEnemies.Length - 1);
                return new Encounter()
                {
                    // Have you encountered this enemy.
                    Engaged = false,
                    Sensed = false, // Have you noticed this enemy?
                    Seen = false, // Have you seen this enemy.
                    m_encounter = enemy, // Enemy type
                    m_stamina = 100,
                    m_position = 0,
                    Difficulty = MathUtil.Saturate(((float)enemy) / (float)EncounterEnemies.Length)
                };
            }
        }

        public bool Engaged;
        public bool Sensed;
        public bool Seen;
        public int m_encounter;
        public int m_stamina;
        public int m_position;
        public float Difficulty;

        public bool Chasing
        {
            get
            {
                // An enemy chases only if its type is a stalker and it has been seen.
                return this.Seen && this.ET.Stalker;
            }
        }

        public bool Alive
        {
            get
            {
                return this.m_stamina > 0;
            }
        }

        
        public EncounterType ET
        {
            get
            {
                // m_encounter must be a valid index into the static table.
                return EncounterEnemies[m_encounter];
            }
        }
    }
}
