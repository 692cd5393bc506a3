/*
 * Holds a player character's identity, level, experience, credit, item counts, ship specs, crew
 * roster and hero slots, and derives skill bonuses from them. The constructor builds a starting
 * state of one default ship spec whose nests are filled with newly generated crew, and hero slots
 * that point at crew indexes 0 to 3. Crew are identified by their index in CrewMembers, and both
 * HeroMemberID and ShipSpec.CrewMemberID store those indexes, with -1 for an empty entry, so they
 * have to stay in step with the list. Export and Import carry the full state in one fixed field
 * order, while ExportNetwork and ImportNetwork carry only class, level, faction and name. All four
 * swallow exceptions, so a failed read or write leaves the state partly updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ProjectB
{
    /// <summary>
    /// This is the player's name, guild and progress.
    /// </summary>
    public class Character
    {
        /// <summary>
        /// Written as the first int of the saved record by Export, and read back first by Import to
        /// keep the stream aligned.
        /// </summary>
        private const int CurrentVersion = 0;

        /// <summary>
        /// Caps CrewMembers and CrewNames in AddCrew; further members are dropped without notice.
        /// </summary>
        public const int MaxCrew = 40;
        /// <summary>
        /// Caps Ships in AddShip, including ships read back by Import.
        /// </summary>
        public const int MaxShips = 8;
        public const int MaxHero = 4;
        /// <summary>
        /// One quarter, used by the bonus getters to average the four hero slots; an empty slot
        /// counts as zero in that average.
        /// </summary>
        public const float MaxHeroInv = 0.25f;

        /// <summary>
        /// Names the hero slots, used as indexes into HeroMemberID. MAX is the slot count that
        /// sizes that array and bounds every slot loop, so new positions must go before it.
        /// </summary>
        public enum CrewPositions : int
        {
            First = 0,
            Navigator,
            Doctor,
            Engineer,
            MAX,
        }

        public Character(Guild cClass, string name, Faction faction)
        {
            CharClass = CharacterClass.CreateClass(cClass);            
            Name = name;
            Created = DateTime.Now;
            Faction = faction;
            // Writes the backing field directly, so the Credit clamp is not applied here.
            m_bankedCredit = 200;

            CurrentLevel = 1;

            // One count per PlayerItems value, indexed by casting the enum, so every PlayerItems
            // value used must be below 11.
            m_lootBank = new int[11];

            Ships = new List<ShipSpec>(MaxShips);
            CrewMembers = new List<CrewMember>(MaxCrew);
            CrewNames = new List<string>(MaxCrew);
            SpellCaster = new SpellCaster(cClass);

            ShipSpec spec = ShipSpec.CreateDefault();
            Ships.Add(spec);

            // The first ship's nest count decides how many starting crew are generated.
            int nestCount = Ships[0].NestCount;

            // Clock ticks truncated to int; the seed is bumped after each member so each one is
            // generated from a different seed.
            int seed = (int)DateTime.Now.Ticks;
            //add crew
            for (int i = 0; i < nestCount; i++)
            {
                // Nest i gets crew index i, which matches because AddCrew appends to an empty list
                // in the same order.
                spec.CrewMemberID[i] = i;
                // The running name list is passed in along with the seed.
                CrewMember c = CrewMember.GenerateRandom(seed, CrewNames, 5, 5);
                AddCrew(ref c);
                seed++;
            }

            LastShipUsed = 0;

            // Hero slots start at crew indexes 0 to 3. If the default ship has fewer than four
            // nests, the extra slots point past the list and HeroExists reports them as empty.
            HeroMemberID = new int[(int)CrewPositions.MAX];
            for (int i = 0; i < (int)CrewPositions.MAX; i++)
            {
                HeroMemberID[i] = i;
            }
        }

        /// <summary>
        /// Compact form for the network. Class, level and faction are each cast to one byte, so
        /// values above 255 lose their high bits. ImportNetwork reads the same four fields in the
        /// same order.
        /// </summary>
        public void ExportNetwork(BinaryWriter bw)
        {
            try
            {
				bw.Write((byte)CharClass.CharClass);
				bw.Write((byte)CurrentLevel);
				bw.Write((byte)Faction);
                bw.Write(Name);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces only class, level, faction and name; ships, crew, credit and spells are left as
        /// they were. CharClass is rebuilt as a new instance from the guild byte.
        /// </summary>
        public void ImportNetwork(BinaryReader br)
        {
            try
            {
				CharClass = CharacterClass.CreateClass((Guild)br.ReadByte());

                CurrentLevel = br.ReadByte();

				Faction = (Faction)br.ReadByte();

                Name = br.ReadString();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each read constructs a new Character with freshly generated crew, so two reads never
        /// return the same object.
        /// </summary>
        public static Character Default
        {
            get
            {
                Character c = new Character(Guild.Scholar, "NamelessOne", Faction.Alpha);
                return c;
            }
        }

        /// <summary>
        /// Ships past MaxShips are ignored without any signal to the caller.
        /// </summary>
        public void AddShip(ShipSpec spec)
        {
            if (Ships.Count < MaxShips)
            {
                Ships.Add(spec);
            }
        }

        /// <summary>
        /// Adds the member and its name together, so CrewMembers and CrewNames keep the same count
        /// and the same index for each member.
        /// </summary>
        public void AddCrew(ref CrewMember crew)
        {
            if (CrewMembers.Count < MaxCrew)
            {
                CrewMembers.Add(crew);
                CrewNames.Add(crew.Name);
            }
        }

        /// <summary>
        /// Does nothing and returns false when idx is not a valid crew index. Otherwise any slot
        /// already holding idx is cleared to -1, so one member fills at most one slot, and the
        /// target slot's previous occupant is simply overwritten. Example: slots {0,1,2,3} and
        /// SetHero(Doctor, 0) give {-1,1,0,3}.
        /// </summary>
        public bool SetHero(CrewPositions position, int idx)
        {
            if (CrewMemberExists(idx))
            {
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
					{
						if (HeroMemberID[i] == idx)
							{
								HeroMemberID[i] = -1;
							}
					}
                HeroMemberID[(int)position] = idx;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Linear scan of the four slots. A slot cleared to -1 makes IsHero(-1) return true.
        /// </summary>
        public bool IsHero(int crewIdx)
        {
            for (int i = 0; i < (int)CrewPositions.MAX; i++)
            {
                if (HeroMemberID[i] == crewIdx)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An index at or past the count falls back to member 0, which needs at least one member in
        /// the list.
        /// </summary>
        public CrewMember GetCrew(int crew)
        {
            if (CrewMembers.Count > crew)
            {
                return CrewMembers[crew];
            }
            //NOTE: this should return something, just in case something happens in the Nest
            return CrewMembers[0];
        }

        public int CrewCount { get { return CrewMembers.Count; } }

        /// <summary>
        /// Valid indexes run from 0 to CrewCount - 1, so -1 from a cleared slot or nest reads as
        /// absent.
        /// </summary>
        public bool CrewMemberExists(int crew)
        {
            return ((crew < CrewCount) && (crew >= 0));
        }

        /// <summary>
        /// False both for a cleared slot (-1) and for an index left past the end of the list.
        /// </summary>
        public bool HeroExists(CrewPositions position)
        {
            return CrewMemberExists(HeroMemberID[(int)position]);
        }

        /// <summary>
        /// Does no check of its own; the callers in this class test HeroExists first.
        /// </summary>
        public CrewMember GetHero(CrewPositions position)
        {
            return GetCrew(HeroMemberID[(int)position]);
        }

        /// <summary>
        /// Sets the crew member's nest position.  It first searches for the crew member and clears them out if found.
        /// </summary>
        /// <param name="nestPos"></param>
        /// <param name="crew"></param>
        public void SetCrewNestPos(ShipSpec spec, int nestPos, int crew)
        {
            // Only the upper bound of nestPos is checked. Any nest already holding this crew index
            // is cleared to -1, so a member sits in at most one nest of this spec, and the target
            // nest's previous occupant is overwritten rather than moved. Example: nests {0,1,2}
            // and SetCrewNestPos(spec, 2, 0) give {-1,1,0}.
            if (spec.NestCount > nestPos)
            {
                for (int i = 0; i < spec.NestCount; i++)
                {
                    if (spec.CrewMemberID[i] == crew)
                    {
                        spec.CrewMemberID[i] = -1;
                    }
                }
                spec.CrewMemberID[nestPos] = crew;
            }
        }

        /// <summary>
        /// This will check if Credit is greater then cost and then deduct that amount if true.
        /// </summary>
        /// <param name="cost"></param>
        /// <returns>If fails returns false</returns>
        public bool DeductIfValid(int cost)
        {
            // A cost equal to the credit passes and leaves 0. The subtraction goes through the
            // Credit setter, so the result is clamped.
            if (Credit >= cost)
            {
                Credit -= cost;
                return true;
            }
            return false;
        }

        /// <summary>
        /// This will check if the player has enough Credit for a given cost.
        /// </summary>
        /// <param name="cost"></param>
        /// <returns></returns>
        public bool CreditValid(int cost)
        {
            return (Credit >= cost);
        }

        /// <summary>
        /// The result must stay strictly above zero. With a bank of 1 and a change of -1 the result
        /// is 0, so this returns false.
        /// </summary>
        public bool LootValidChange(PlayerItems item, int change)
        {
            if (m_lootBank[(int)item] + change > 0)
            {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Reads one count by casting the item to an index into the 11-slot bank.
        /// </summary>
        public int LootBank(PlayerItems item)
        {
            return m_lootBank[(int)item];
        }

        /// <summary>
        /// Adds change with no bounds check, so a count can go negative if the caller skips
        /// LootValidChange.
        /// </summary>
        public void LootBank(PlayerItems item, int change)
        {
            m_lootBank[(int)item] += change;
        }

        /// <summary>
        /// This will take into account AI and Player.  It will keep the Crew members in the current Ship up to date
        /// </summary>
        public void AddExperience(int experience, SpellLog log, PlayerInstance player, SpellManager spells)
        {
            // Ignores zero and negative amounts. Gains at most one level per call, and carries the
            // excess over. Example: with a threshold of 100 and Experience 90, a gain of 20 makes
            // 110, so the level rises and Experience becomes 10. A total of exactly 100 does not
            // level up. At max level experience keeps building. The message is sent only when no
            // level is gained and a log is given.
            if (experience > 0)
            {
                int newExperience = Experience + experience;
                int levelUp = GameValues.NextLevelExperience(CurrentLevel);
                if (newExperience > levelUp && CurrentLevel < CharClass.MaxLevel)
                {
                    newExperience -= levelUp;
                    CurrentLevel++;
                }
                else if (log != null)
                {
                    string addedExp = "You gained " + experience + " skill.";
                    log.SendMessage(addedExp, player, SpellLogFlag.Experience);
                }
                Experience = newExperience;

                // player is dereferenced here even when log is null.
                Ship ship = player.Ship;
                int nestCount = ship.NestCount;
                for (int i = 0; i < nestCount; i++)
                {
                    CrewMember crew = ship.GetCrew(i);
                    if (crew != null)
                    {
                        int crewId = ship.GetCrewID(i);
                        // Heroes are skipped here and paid in the next loop, so a hero aboard the
                        // ship is credited once, and heroes not aboard are still credited.
                        if (!IsHero(crewId))
                        {
                            crew.AddExperience(experience);
                        }
                    }
                }
                // Every filled hero slot gains the same amount, whether or not that hero sits in a
                // nest of this ship.
                for (CrewPositions i = CrewPositions.First; i < CrewPositions.MAX; i++)
                {
                    if (HeroExists(i))
                    {
                        CrewMember crew = GetHero(i);
                        crew.AddExperience(experience);
                    }
                }
            }
        }

        /// <summary>
        /// Counts non-hero crew in this ship's nests plus every filled hero slot, with the same
        /// split as AddExperience, so a hero aboard is counted once and heroes elsewhere are
        /// counted too.
        /// </summary>
        public int ShipCrewCount(PlayerInstance player)
        {
            Ship ship = player.Ship;
            int nestCount = ship.NestCount;
            int count = 0;
            for (int i = 0; i < nestCount; i++)
            {
                CrewMember crew = ship.GetCrew(i);
                if (crew != null)
                {
                    int crewId = ship.GetCrewID(i);
                    if (!IsHero(crewId))
                    {
                        count++;
                    }
                }
            }
            for (CrewPositions i = CrewPositions.First; i < CrewPositions.MAX; i++)
            {
                if (HeroExists(i))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Same split as AddExperience: non-hero crew on this ship, then each filled hero slot
        /// once, whether aboard or not.
        /// </summary>
        public void AddShipCrewMorale(int morale, Ship ship)
        {
            //refresh the Crew
            int nestCount = ship.NestCount;
            for (int i = 0; i < nestCount; i++)
            {
                CrewMember crew = ship.GetCrew(i);
                if (crew != null)
                {
                    int crewId = ship.GetCrewID(i);
                    if (!IsHero(crewId))
                    {
                        crew.Morale += morale;
                    }                    
                }
            }
            for (CrewPositions i = CrewPositions.First; i < CrewPositions.MAX; i++)
            {
                if (HeroExists(i))
                {
                    CrewMember crew = GetHero(i);
                    crew.Morale += morale;
                }
            }
        }

        /// <summary>
        /// Same split as AddShipCrewMorale, but applies health through ChangeHealth.
        /// </summary>
        public void AddShipCrewHealth(int health, Ship ship)
        {
            //refresh the Crew
            int nestCount = ship.NestCount;
            for (int i = 0; i < nestCount; i++)
            {
                CrewMember crew = ship.GetCrew(i);
                if (crew != null)
                {
                    int crewId = ship.GetCrewID(i);
                    if (!IsHero(crewId))
                    {
                        crew.ChangeHealth(health);
                    }
                }
            }
            for (CrewPositions i = CrewPositions.First; i < CrewPositions.MAX; i++)
            {
                if (HeroExists(i))
                {
                    CrewMember crew = GetHero(i);
                    crew.ChangeHealth(health);
                }
            }
        }

        public int SpellsReadyToLearn
        {
            get
            {
                // One spell per level minus those already known, kept between 0 and the number
                // still unknown. Example: level 5 with 3 known and 1 unknown gives 2, clamped to
                // 1.
                return MathUtil.Clamp((CurrentLevel - SpellCaster.SpellsKnown.Count), 0, SpellCaster.SpellsUnknown.Count);
            }
        }

        /// <summary>
        /// Refunds one item for the nest's current type, then takes one for the new type if the
        /// bank has any. Choosing the type the nest already has refunds and retakes, for a net
        /// change of zero.
        /// </summary>
        public void SetNestType(ShipSpec spec, NestType nestType, int nestPos)
        {
            //add back the cost to factory
            NestType prevType = spec.NestTypes[nestPos];
            switch (prevType)
            {
                case NestType.Cannon:
                    LootBank(PlayerItems.Cannon, 1);
                    break;
                case NestType.Bombard:
                    LootBank(PlayerItems.Bombard, 1);
                    break;
                case NestType.Armor:
                    LootBank(PlayerItems.Armor, 1);
                    break;
                default:
                    break;
            }
            // The nest drops to infantry before the new type is checked, so if the bank is empty
            // the nest stays infantry instead of keeping the type that was just refunded. Types
            // with no case below also end up as infantry.
            spec.NestTypes[nestPos] = NestType.InfantryNest;

            //check if enough items can be taken out
            switch (nestType)
            {
                case NestType.InfantryNest:
                    spec.NestTypes[nestPos] = NestType.InfantryNest;
                    break;

                case NestType.Cannon:
                    if (LootBank(PlayerItems.Cannon) > 0)
                    {
                        LootBank(PlayerItems.Cannon, -1);
                        spec.NestTypes[nestPos] = NestType.Cannon;
                    }
                    break;

                case NestType.Bombard:
                    if (LootBank(PlayerItems.Bombard) > 0)
                    {
                        LootBank(PlayerItems.Bombard, -1);
                        spec.NestTypes[nestPos] = NestType.Bombard;
                    }
                    break;

                case NestType.Armor:
                    if (LootBank(PlayerItems.Armor) > 0)
                    {
                        LootBank(PlayerItems.Armor, -1);
                        spec.NestTypes[nestPos] = NestType.Armor;
                    }
                    break;
            }
        }

        //write out the character description
        public void Export(BinaryWriter bw)
        {
            // Import reads these fields back in exactly this order, so a field added here must be
            // added at the same point there.
            try
            {
				//Note: When loading a file you can't read in the string first, because you don't know how long the string is.
				bw.Write(CurrentVersion);

                bw.Write(Name);

                bw.Write(Created.Ticks);

                bw.Write((int)Faction);

                bw.Write((int)CharClass.CharClass);

                bw.Write(CurrentLevel);

                bw.Write(Experience);

                bw.Write(m_bankedCredit);

                // The bank is written with its length first so Import knows how many values to
                // read.
                bw.Write(m_lootBank.Length);
                for (int i = 0; i < m_lootBank.Length; i++)
                {
                    bw.Write(m_lootBank[i]);
                }

                bw.Write(LastShipUsed);

                // Each ship writes its own record; Import rebuilds each one through the ShipSpec
                // constructor that takes a reader.
                bw.Write(Ships.Count);
                for (int i = 0; i < Ships.Count; i++)
                {
                    Ships[i].Export(bw);
                }

                bw.Write(CrewMembers.Count);
                for (int i = 0; i < CrewMembers.Count; i++)
                {
                    CrewMembers[i].Export(bw);
                }

                // The hero slots are also written with their length first, for the same reason as
                // the loot bank.
                bw.Write(HeroMemberID.Length);
                for (int i = 0; i < HeroMemberID.Length; i++)
                {
                    bw.Write(HeroMemberID[i]);
                }

                SpellCaster.Export(bw);

                bw.Write(Tutorialed);
            }
            catch
            {
            }
        }

        //read the character description
        public void Import(BinaryReader br)
        {
            //NOTE: When loading a file you can't read in the string first, because you don't know how long the string is.
            try
            {
                // The version is read only to move the stream past it.
                int version = br.ReadInt32();
                
                Name = br.ReadString();

                // Restored from the tick count that Export wrote.
                Created = new DateTime(br.ReadInt64());

                this.Faction = (Faction)br.ReadInt32();

                CharClass = CharacterClass.CreateClass((Guild)br.ReadInt32());

                CurrentLevel = br.ReadInt32();

                Experience = br.ReadInt32();

                m_bankedCredit = br.ReadInt32();

                // Values past the 11 slots are still read, so the stream stays aligned for the
                // fields that follow, and are then dropped.
                int itemCount = br.ReadInt32();
                for (int i = 0; i < itemCount; i++)
                {
                    int amount = br.ReadInt32();
                    if (i < m_lootBank.Length)
                    {
                        m_lootBank[i] = amount;
                    }
                }

                // Stored as read, without checking it against the ship list.
                LastShipUsed = br.ReadInt32();

                // Each ship record is read before AddShip applies its cap, so records past
                // MaxShips are consumed and then dropped.
                Ships.Clear();
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    AddShip(new ShipSpec(br));
                }

                // Both lists are cleared together and rebuilt through AddCrew, which keeps names
                // and members paired. This also replaces the random crew the constructor made.
                CrewMembers.Clear();
                CrewNames.Clear();
                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    CrewMember c = new CrewMember(br);
                    AddCrew(ref c);
                }

                // The existing four-slot array is reused; extra saved values are read and ignored,
                // and fewer leave the remaining slots as they were.
                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int heroId = br.ReadInt32();
                    if (i < HeroMemberID.Length)
                    {
                        HeroMemberID[i] = heroId;
                    }
                }

                // Spells follow the hero slots, matching the Export order.
                SpellCaster.Import(br);

                Tutorialed = br.ReadBoolean();
            }
            catch
            {
            }
        }

        public CharacterClass CharClass; //this is the Captain's Class

        private int m_currentLevel = 1;
        /// <summary>
        /// Set the level through this property so CurrentLevelF keeps the same value.
        /// </summary>
        public int CurrentLevel
        {
            get { return m_currentLevel; }
            set 
            { 
                m_currentLevel = value;
                CurrentLevelF = m_currentLevel;
            }
        }

        public string Name;

        public Faction Faction;

        //time when Character is first created
        public DateTime Created;

        public int Experience;
        /// <summary>
        /// A float copy of the level that the captain bonus getters multiply by.
        /// </summary>
        public float CurrentLevelF; //used in Calculations for bonus levels

        /// <summary>
        /// Each captain bonus is a start value plus a per-level rate times the level. Example:
        /// start 0.1, rate 0.02 and level 5 give 0.2.
        /// </summary>
        public float CaptainExploreBonus { get { return CharClass.ExploreBonusStart + CharClass.ExplorerBonusLevel * CurrentLevelF; } }

        public float CaptainTradeBonus{ get { return CharClass.TradeBonusStart + CharClass.TradeBonusLevel * CurrentLevelF; } }

        public float CaptainLootBonus { get { return CharClass.LootBonusStart + CharClass.LootBonusLevel * CurrentLevelF; } }

        public float CaptainScienceBonus { get { return CharClass.ScienceBonusStart + CharClass.ScienceBonusLevel * CurrentLevelF; } }

        /// <summary>
        /// The First hero's skill is weighted by (1 + HealthPercent) / 2, so at zero health it
        /// still gives half. Every filled slot, First included, adds skill times health, averaged
        /// over four. Example: only First filled, Diplomacy 0.4, HealthPercent 1 and
        /// CaptainTradeBonus 0.2 give captain 0.4, crew 0.1 and a result of (0.2 + 0.1) * 0.5 + 0.4
        /// = 0.55.
        /// </summary>
        public float CrewDiplomacyBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.First))
                {
                    CrewMember hero = GetHero(CrewPositions.First);
                    captainBonus = hero.Diplomacy * (1.0f + hero.HealthPercent) * 0.5f;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Diplomacy * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainTradeBonus + crewBonus) * 0.5f + captainBonus; //0.5f split bonus between captain and crew bonuses
            }
        }

        /// <summary>
        /// Uses the Doctor slot at full skill times health, without the half weighting, and pairs
        /// the crew average with CaptainScienceBonus.
        /// </summary>
        public float CrewMedicalBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.Doctor))
                {
                    CrewMember hero = GetHero(CrewPositions.Doctor);
                    captainBonus = hero.Medicine * hero.HealthPercent;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Medicine * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainScienceBonus + crewBonus) * 0.5f + captainBonus; //0.5f split bonus between captain and crew bonuses
            }
        }

        /// <summary>
        /// Same shape as CrewMedicalBonus, but uses the Engineer slot and Engineering skill.
        /// </summary>
        public float CrewEngineerBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.Engineer))
                {
                    CrewMember crew = GetHero(CrewPositions.Engineer);
                    captainBonus = crew.Engineering * crew.HealthPercent;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Engineering * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainScienceBonus + crewBonus) * 0.5f + captainBonus; //0.5f split bonus between captain and crew bonuses
            }
        }

        /// <summary>
        /// Same shape as CrewDiplomacyBonus, using Damage and pairing it with CaptainLootBonus.
        /// </summary>
        public float CrewBattleBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.First))
                {
                    CrewMember hero = GetHero(CrewPositions.First);
                    captainBonus = hero.Damage * (1.0f + hero.HealthPercent) * 0.5f;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Damage * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainLootBonus + crewBonus) * 0.5f + captainBonus; //0.5f split bonus between captain and crew bonuses
            }
        }
        /// <summary>
        /// Same shape as CrewBattleBonus, using Loot skill and CaptainLootBonus.
        /// </summary>
        public float CrewLootBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.First))
                {
                    CrewMember hero = GetHero(CrewPositions.First);
                    captainBonus = hero.Loot * (1.0f + hero.HealthPercent) * 0.5f;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Loot * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainLootBonus + crewBonus) * 0.5f + captainBonus; //0.5f split bonus between captain and crew bonuses
            }
        }

        /// <summary>
        /// Weighted differently from the others: captain and crew parts are scaled by a quarter,
        /// the Navigator term by a half. Example: Exploration 0.4 at HealthPercent 1 as the only
        /// hero, with CaptainExploreBonus 0.2, gives (0.2 + 0.1) * 0.25 + 0.4 * 0.5 = 0.275.
        /// </summary>
        public float CrewExplorationBonus
        {
            get
            {
                float captainBonus = 0.0f;
                if (HeroExists(CrewPositions.Navigator))
                {
                    CrewMember hero = GetHero(CrewPositions.Navigator);
                    captainBonus = hero.Exploration * (1.0f + hero.HealthPercent) * 0.5f;
                }
                float crewBonus = 0.0f;
                for (int i = 0; i < (int)CrewPositions.MAX; i++)
                {
                    CrewPositions heroId = (CrewPositions)i;
                    if (HeroExists(heroId))
                    {
                        CrewMember hero = GetHero(heroId);
                        crewBonus += hero.Exploration * hero.HealthPercent;
                    }
                }
                crewBonus *= MaxHeroInv;
                return (CaptainExploreBonus + crewBonus) * MaxHeroInv + captainBonus * 0.5f; //.25f need to split both the Crew and Hero together
            }
        }

        /// <summary>
        /// Read and written directly by the constructor, Export and Import, which bypass the clamp
        /// in Credit.
        /// </summary>
        private int m_bankedCredit;
        public int Credit
        {
            get { return m_bankedCredit; }
            // Every write through the property is held between 0 and one billion.
            set { m_bankedCredit = MathUtil.Clamp(value, 0, 1000000000); }
        }

        /// <summary>
        /// Item counts indexed by the PlayerItems value; reached through the LootBank overloads.
        /// </summary>
        private int[] m_lootBank;

        /// <summary>
        /// Set to 0 for the single starting ship, and saved and loaded as it stands.
        /// </summary>
        public int LastShipUsed;

        public List<ShipSpec> Ships; //store the localy cached versions

        /// <summary>
        /// Parallel to CrewNames, with one name per member at the same index.
        /// </summary>
        public List<CrewMember> CrewMembers;
        public List<string> CrewNames;

        //store the ids to CrewMembers
        public int[] HeroMemberID;

        //this should be done, once you learn to play. No point to force the player to do it again and again
        public bool Tutorialed;

        /// <summary>
        /// Built from the guild in the constructor; Export and Import hand the stream to it at
        /// their matching points.
        /// </summary>
        public SpellCaster SpellCaster;
    }
}
