/*
 * Models one crew member: five integer stats, clamped health and morale, and the derived skill
 * values that combine them. GenerateRandom builds a member from a seed, AddExperience turns every
 * 50 experience into a random stat point, and the skill getters mix two stats with morale. Export
 * and Import write and read the same fixed field order, led by a version number.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectB
{
    // CrewMember - Information about a member of the crew
    public class CrewMember
    {
        private const int CurrentVersion = 0;
        public static readonly float MaxHealth = 100.0f;

        /// <summary>
        /// MAX is the count of real skills, and BestSkill and WorstSkill loop up to it.
        /// </summary>
        public enum Skills { Exploration = 0, Diplomacy, Combat, Medicine, Engineering, MAX };
        /// <summary>
        /// LAST aliases Guile, so loops use &lt;= LAST to reach all five stats.
        /// </summary>
        public enum Stats { Ferocity = 0, Intelligence, Agility, Serenity, Guile, LAST = Guile };

        public int Seed = 0;
        public string Name = "BADDATA";
        public int Experience = 0;
        /// <summary>
        /// Export and Import use this field directly, so those paths skip the clamp in the Health
        /// setter.
        /// </summary>
        public float m_health = 100.0f; //not a property; pretty fucking speedy
        private float m_morale = 0.0f;
        public int Ferocity = 10;         // battles
        public int Intelligence = 10;     // explore
        public int Agility = 10;          // loot
        public int Serenity = 10;         // medical
        public int Guile = 10;            // diplomacy/negotiation
        public bool KnockedOutFlag = false;


        // health ---
        public float Health
        {
            get { return m_health; }

            set { m_health = MathUtil.Clamp(value, 0, MaxHealth); }
        }
        public float HealthPercent { get { return Health * 0.01f; } }
        /// <summary>
        /// The getter also updates state: on a change it rewrites KnockedOutFlag, and on entering
        /// the knocked-out state it docks 10 morale.
        /// </summary>
        public bool KnockedOut {
            get
            {
                // A member goes down only at 0 health, but stays down until health reaches 25.
                // Healed from 0 to 20, they are still out. At 25 they recover.
                bool knockedOutNow = (KnockedOutFlag && Health < 25.0f) || Health <= 0.0f;
                if (KnockedOutFlag != knockedOutNow)
                {
                    if(knockedOutNow)
                        Morale -= 10.0f;
                    KnockedOutFlag = knockedOutNow;
                }
                return knockedOutNow;
            }
        }

        // stats & skills ---
        public int Level { get { return Ferocity + Intelligence + Agility + Serenity + Guile; } }
        /// <summary>
        /// With two stats averaged, all at 10 this gives 0.55, and at 100 it gives 1.0.
        /// </summary>
        public float HealFactor
        {
            get
            {
                // The same pattern holds for every skill: the average of two stats × 0.005, plus a
                // base.
                return ((float)Serenity * 0.5f + Ferocity * 0.5f) * 0.01f * 0.5f + 0.5f;
            }
        }
        /// <summary>
        /// Stats at 10 give 0.775, and stats at 100 give 1.0.
        /// </summary>
        public float Accuracy
        {
            get
            {
                return ((float)Agility * 0.5f + Serenity * 0.5f) * 0.01f * 0.25f + 0.75f;
            }
        }

        /// <summary>
        /// Maps each skill to one property getter. A value outside the five cases returns 0.
        /// </summary>
        public float GetSkill(Skills skill)
        {
            float skillvalue = 0.0f;

            switch (skill)
            {
                case Skills.Exploration:
                    skillvalue = Exploration;
                    break;
                case Skills.Diplomacy:
                    skillvalue = Diplomacy;
                    break;
                case Skills.Combat:
                    skillvalue = Loot;
                    break;
                case Skills.Medicine:
                    skillvalue = Medicine;
                    break;
                case Skills.Engineering:
                    skillvalue = Engineering;
                    break;
            }

            return skillvalue;
        }

        // explore ship improvements (0-1)
        public float Exploration
        {
            get
            {
                // Base 0.3, up to 0.5 from stats and up to 0.2 from morale. Stats at 10 with
                // morale 0 give 0.35.
                return ((float)Intelligence * 0.5f + Ferocity * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // negotiation improvements (0-1)
        public float Diplomacy
        {
            get
            {
                return ((float)Guile * 0.5f + Intelligence * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // tangible loot improvements (0-1)
        public float Loot
        {
            get
            {
                return ((float)Guile * 0.5f + Ferocity * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // damage & to-hit (0-1)
        public float Damage
        {
            get
            {
                return ((float)Ferocity * 0.5f + Agility * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // damage escape (0-1)
        public float Dodge
        {
            get
            {
                return ((float)Guile * 0.5f + Agility * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // health generation (0-1)
        public float Medicine
        {
            get
            {
                return ((float)Intelligence * 0.5f + Serenity * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // healof & build (0-1)
        public float Engineering
        {
            get
            {
                return ((float)Intelligence * 0.5f + Ferocity * 0.5f) * 0.01f * 0.5f + 0.3f + Morale * 0.01f * 0.2f;
            }
        }

        // moral ---
        public float Morale
        {
            get{
                return m_morale;
            }
            // All writes through this setter are clamped to 0–100, including the −10 from
            // KnockedOut.
            set{
                m_morale = MathUtil.Clamp(value, 0.0f, 100.0f);
            }
        }

        // ctor ---
        public CrewMember()
        {
            // Defaults every stat to 10 and sets Health to full through its clamping property.
            Seed = 0;
            Name = "BADDATA";
            Experience = 0;

            Ferocity = 10;
            Intelligence = 10;
            Agility = 10;
            Serenity = 10;
            Guile = 10;

            Morale = 0.0f; // no bonus
            Health = MaxHealth;
        }

        /// <summary>
        /// Runs the default constructor first, so a stream that fails to read still leaves valid
        /// defaults.
        /// </summary>
        public CrewMember(BinaryReader br)
            : this()
        {
            Health = MaxHealth;
            Import(br);
        }

        // library ---

        public static CrewMember GenerateRandom(int seed, List<string> crewNames, int minLevel, int variation)
        {
            // All five stats start at minLevel, then each gets a random bonus between 0 and
            // variation.
            CrewMember crewMember = new CrewMember();

            crewMember.Seed = seed;
            crewMember.Name = NameGenerator.GetCrewNickname(seed, crewNames);
            crewMember.Experience = 0;
            crewMember.Ferocity = minLevel;
            crewMember.Intelligence = minLevel;
            crewMember.Agility = minLevel;
            crewMember.Serenity = minLevel;
            crewMember.Guile = minLevel;

            // Uses seed + i for each stat, so each stat draws with a different seed argument.
            for (int i = 0; i <= (int)Stats.LAST; i++)
            {
                int points = MathUtil.Rand(seed + i, 0, variation);
                crewMember.AddStat((Stats)i, points);
            }

            crewMember.Health = CrewMember.MaxHealth;
            // Morale comes from the two-argument Rand overload, which takes no seed argument.
            crewMember.Morale = MathUtil.Rand(0.5f, 25.0f);
            return crewMember;
        }

        /// <summary>
        /// Adding the two seeds makes the result the same whichever order the members are passed.
        /// The random value is scaled by 0.01.
        /// </summary>
        public static float Compatibility(ref CrewMember a, ref CrewMember b)
        {
            return MathUtil.Rand((a.Seed + b.Seed) * 111, 0.0f, 100.0f) * 0.01f;
        }

        // methods ---
        public void AddStat(Stats attrib, int points)
        {
            // Each stat is clamped to 0–100 after the change, so negative points cannot push it
            // below 0.
            switch (attrib)
            {
                case Stats.Ferocity: Ferocity = MathUtil.Clamp(Ferocity + points, 0, 100); break;
                case Stats.Intelligence: Intelligence = MathUtil.Clamp(Intelligence + points, 0, 100); break;
                case Stats.Agility: Agility = MathUtil.Clamp(Agility + points, 0, 100); break;
                case Stats.Serenity: Serenity = MathUtil.Clamp(Serenity + points, 0, 100); break;
                case Stats.Guile: Guile = MathUtil.Clamp(Guile + points, 0, 100); break;
            }
        }

        /// <summary>
        /// Uses a strict comparison, so when skills tie, the one earliest in the enum wins.
        /// </summary>
        public Skills BestSkill()
        {
            Skills bestSkill = Skills.Diplomacy;
            float bestValue = 0;
            for (int i = 0; i < (int)Skills.MAX; i++)
            {
                float value = GetSkill((Skills)i);
                // Because the starting best value is 0, the first skill above 0 replaces the
                // Diplomacy default.
                if (bestValue < value)
                {
                    bestSkill = (Skills)i;
                    bestValue = value;
                }
            }
            return bestSkill;
        }

        /// <summary>
        /// Uses a strict comparison as well, so the earliest minimum wins. It starts at 100 so any
        /// real skill value replaces the default.
        /// </summary>
        public Skills WorstSkill()
        {
            Skills worstSkill = Skills.Diplomacy;
            float worstValue = 100.0f;
            for (int i = 0; i < (int)Skills.MAX; i++)
            {
                float value = GetSkill((Skills)i);
                if (worstValue > value)
                {
                    worstSkill = (Skills)i;
                    worstValue = value;
                }
            }
            return worstSkill;
        }

        /// <summary>
        /// Gives the same sum as Level. AddExperience uses it to stop stat growth.
        /// </summary>
        int SkillLevel()
        {
            int sum = Ferocity;
            sum += Intelligence;
            sum += Agility;
            sum += Serenity;
            sum += Guile;

            return sum;
        }

        /// <summary>
        /// Each 50-point boundary crossed grants one stat point. From 40 experience, adding 75
        /// reaches 115 and crosses 50 and 100, so two points are granted, and morale rises by 0.75.
        /// </summary>
        public void AddExperience(int exp)
        {
            int previous = Experience / 50;
            int sum = exp + Experience;
            int current = sum / 50;
            int diff = current - previous;
            // Points are granted only while the stat total is under 400. Past that, the loop still
            // counts down but adds nothing.
            while (diff > 0)
            {
                int level = SkillLevel();
                if (level < 400)
                {
                    int stat = MathUtil.Rand(0, (int)Stats.LAST);
                    AddStat((CrewMember.Stats)stat, 1);
                }
                diff--;
            }
            // Negative experience grants no stats but still lowers morale and Experience.
            Morale += ((float)exp) / 100.0f;

            Experience = sum;
        }

        /// <summary>
        /// Forwards to the float version.
        /// </summary>
        public float ChangeHealth(int amount)
        {
            return ChangeHealth((float)amount);
        }

        /// <summary>
        /// Returns the change actually applied after clamping. Health 90 plus 20 becomes 100 and
        /// returns 10. Health 5 minus 20 becomes 0 and returns −5.
        /// </summary>
        public float ChangeHealth(float amount)
        {
            float newHealth = Health + amount;
            newHealth = MathUtil.Clamp(newHealth, 0.0f, MaxHealth);

            // Computed before Health is assigned, so it compares the new value with the old one.
            float overage = newHealth - Health;

            Health = newHealth;

            return overage;
        }

        // export
        // requires: br to be opened in sequential order
        public void Export(BinaryWriter bw)
        {
            try
            {
                // The version number goes first, and Import reads it back first.
                bw.Write((Int32)CurrentVersion);
                bw.Write(Seed);
                bw.Write(Name);
                bw.Write(Experience);
                bw.Write(m_health);
                bw.Write(m_morale);
                bw.Write(Ferocity);
                bw.Write(Intelligence);
                bw.Write(Agility);
                bw.Write(Serenity);
                bw.Write(Guile);
            }
            catch
            {
            }
        }

        // import
        // requires: br to be opened in sequential order
        public void Import(BinaryReader br)
        {
            try
            {
                // Reads the version to advance the stream. The value is not used to pick a layout.
                br.ReadInt32();
                Seed = br.ReadInt32();
                Name = br.ReadString();
                Experience = br.ReadInt32();
                m_health = br.ReadSingle();
                m_morale = br.ReadSingle();
                Ferocity = br.ReadInt32();
                Intelligence = br.ReadInt32();
                Agility = br.ReadInt32();
                Serenity = br.ReadInt32();
                Guile = br.ReadInt32();
            }
            catch
            {
            }
        }

    }
}
