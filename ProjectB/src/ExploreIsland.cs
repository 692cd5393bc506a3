/*
 * Runs one island-exploration mission as a turn-based, text-driven state machine. Each
 * UpdateExplore call does three things in order. It applies the player's chosen move to
 * m_curState, using ChangeLocation to move along a line of sites. It then resolves the resulting
 * state: travel hazards, resting, research, or a fight or negotiation with the single roaming
 * encounter. Last, it rebuilds m_allowableMoves, the options for the next call. Narrative text is
 * staged through PushLogLine and moved into the LogLines history by FlushLogLines at the end of
 * every update. CrewOrder and CrewHealthDelta are parallel four-slot arrays shared by every crew
 * loop. A call with MoveSelect.Start must come first to reset the mission.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    class ExploreIsland
    {
        /// <summary>
        /// Phases of the mission. UpdateExplore first moves between these from the player's move,
        /// then writes text and options for whichever phase it ends up in. An encounter reaching
        /// the party can force EncounterDiscover or EncounterAttack regardless of the move.
        /// </summary>
        public enum ExploreState
        {
            Travel,
            Clearing, // Clearing presents options to move out in a certain direction
            Discovery, // Gives the player a special experience and finds a special item or two
            Resting, // restores crew
            EncounterDiscover, // A beast has found the group before the group knows about it
            EncounterAttack, // Attack, has the beast found you
            Defeated, // Out of moves, must retreat now
            MissionEnded,
            MAX,
        };

        /// <summary>
        /// Choices the player can make. A move that does not match a case of the current phase is
        /// ignored and leaves the phase unchanged. Start is never treated as a transition; it only
        /// triggers the reset in UpdateExplore.
        /// </summary>
        public enum MoveSelect
        {
            Start,
            Explore,
            Investigate,
            Rest,
            Flee,
            Return,
            Continue,
            Attack,
            Negotiate,
            Tame,
            MAX,
        };

        /// <summary>
        /// Size of both log buffer arrays. PushLogLine indexes LogLinesCurrent by the running
        /// count, and FlushLogLines pushes one more line itself, so a single update can stage at
        /// most LogLinesCount - 1 lines.
        /// </summary>
        const int LogLinesCount = 16;
        /// <summary>
        /// One option offered to the player after an update; Move is what must be passed back to
        /// UpdateExplore to choose it.
        /// </summary>
        public struct AllowableMove
        {
            public MoveSelect Move;
            public string MoveName;
            public string Description;

            /// <summary>
            /// MoveName comes from the enum's name, so MoveSelect.Flee gives "Flee", while
            /// Description carries the action text such as "Sneak away!".
            /// </summary>
            public AllowableMove(MoveSelect move, string desc)
            {
                MoveName = move.ToString();
                Move = move; Description = desc;
            }
        }

        /// <summary>
        /// Direction of the last location change, set by ChangeLocation and read by the Travel
        /// phase to pick its narration and to end the mission when Leaving.
        /// </summary>
        public enum TravelState
        {
            Exploring,
            Returning,
            Fleeing,
            Leaving,
            MAX,
        };

        ExploreState m_curState = ExploreState.Travel;
        /// <summary>
        /// Rebuilt on every UpdateExplore: cleared before the transition step and refilled by the
        /// branch for the resulting phase.
        /// </summary>
        public List<AllowableMove> m_allowableMoves = new List<AllowableMove>(10);

        /// <summary>
        /// Swaps the crew member at pos with the one directly ahead of it, and swaps
        /// CrewHealthDelta along with it so each delta stays with its member. Slot order matters in
        /// combat: front slots hit more often, and back slots dodge more. For example, with the
        /// default order, pos 2 gives Navigator, Engineer, First, Doctor. Values of pos of 4 or
        /// more are ignored.
        /// </summary>
        public void MoveUpCrew(int pos)
        {
            if (pos >= 4)
            {
                return;
            }
            //head doesn't move up
            int swapPos = pos - 1;
            // A swapPos below zero means pos was 0 (or negative), which has no slot ahead, so
            // nothing is swapped.
            if (swapPos >= 0)
            {
                //Order
                Character.CrewPositions tmp = CrewOrder[swapPos];
                CrewOrder[swapPos] = CrewOrder[pos];
                CrewOrder[pos] = tmp;
                //Delta
                int tmpD = CrewHealthDelta[swapPos];
                CrewHealthDelta[swapPos] = CrewHealthDelta[pos];
                CrewHealthDelta[pos] = tmpD;
            }
        }

        /// <summary>
        /// Set when the player picks Tame or Negotiate, and cleared after each EncounterAttack
        /// exchange and whenever a new encounter is generated. Each exchange therefore needs its
        /// own choice.
        /// </summary>
        bool m_negotiate;
        /// <summary>
        /// Peace attempts made during the current engagement. It picks the dialogue line, and
        /// Negotiate or Tame is offered only while it is 3 or less, giving at most four attempts.
        /// It resets to 0 when an engagement starts or a new encounter is generated.
        /// </summary>
        int m_negotiateTimes;
        TravelState m_travelState = TravelState.Exploring;
        /// <summary>
        /// Number of lines added by the most recent update, including the blank separator that
        /// FlushLogLines stages. It is zeroed partway through UpdateExplore and set again by
        /// FlushLogLines.
        /// </summary>
        public int CurrentLogLineCount;

        /// <summary>
        /// Log history. After a flush, the newest update's lines sit at the front in the order they
        /// were pushed, followed by older updates.
        /// </summary>
        public StringBuilder[] LogLines = new StringBuilder[LogLinesCount];
        /// <summary>
        /// Staging buffers for the update in progress. Buffers move between this array and LogLines
        /// during a flush, so none are allocated after construction.
        /// </summary>
        StringBuilder[] LogLinesCurrent = new StringBuilder[LogLinesCount];

        /// <summary>
        /// Lines staged so far in this update; FlushLogLines resets it to zero.
        /// </summary>
        int LogLineCount;
        /// <summary>
        /// Depth into the island. Index 0 is the landing shore, and Explore is offered only while
        /// this is below MaxExploreDepth.
        /// </summary>
        int m_locationIdx = 0;
        LocationDescription m_locationDescriptions = new LocationDescription();
        /// <summary>
        /// The single roaming threat. It is replaced at Start and again whenever it stops being
        /// alive or drifts out of range at the end of an update.
        /// </summary>
        Encounter m_encounter = new Encounter();

        /// <summary>
        /// One site per depth, grown lazily by CurrentLocation, so returning to a depth finds the
        /// same site and its research state.
        /// </summary>
        List<SiteLocation> m_locations = new List<SiteLocation>(100);

        /// <summary>
        /// Items gathered this mission. They are added to the world's loot manager when the party
        /// leaves with anything, and discarded on Start or defeat.
        /// </summary>
        LootBox m_loot = LootBox.DefaultLoot;

        /// <summary>
        /// Health change applied to each CrewOrder slot in the current update. It is zeroed before
        /// the phase is resolved, and used afterwards to work out each member's health step before
        /// the change.
        /// </summary>
        public int[] CrewHealthDelta = new int[4] { 0, 0, 0, 0 };
        public Character.CrewPositions[] CrewOrder = new Character.CrewPositions[4]
        {
            Character.CrewPositions.Navigator,
            Character.CrewPositions.First,
            Character.CrewPositions.Engineer,
            Character.CrewPositions.Doctor
        };
        /// <summary>
        /// Set by Start from the island's distance and the character's level. It is kept between
        /// 0.1 and 1, and weights hazards, encounters and experience.
        /// </summary>
        float Difficulty = .5f;
        /// <summary>
        /// Set by Start between 1 and the class's MaxLevel, and used to scale item counts and
        /// encounter experience.
        /// </summary>
        float Level = 1;
        /// <summary>
        /// Exhaustion and success values from the latest update. They are only stored here, for
        /// other code to read.
        /// </summary>
        public float LastExhaustion;
        public float LastSuccessPercent;

        /// <summary>
        /// Depth at which Explore stops being offered; ExploreDepth divides by it.
        /// </summary>
        const int MaxExploreDepth = 10;

        /// <summary>
        /// Label for each threshold in HealthStepsAmount, at the same index.
        /// </summary>
        static string[] HealthSteps = new string[] { "incapacitated", "in danger", "exhausted", "rested" };
        /// <summary>
        /// Upper bounds used by GetHealthStep, in ascending order. For example, health 30 passes 0
        /// and 15, stops at 45 and maps to "exhausted".
        /// </summary>
        static int[] HealthStepsAmount = new int[4] { 0, 15, 45, 100 };

        /// <summary>
        /// Hazard names, one of which is picked at random for the log when travel injures the crew.
        /// </summary>
        public static string[] ExploreTrap = new string[]
        {
            "a snake pit",
            "ravenous ant paths",
            "swarming wasps",
            "thorny brush",
            "slippery boulders",
            "crumbling footholds",
            "acrid puddles",
            "sulfur pools",
            "razor obsidian",
        };
        /// <summary>
        /// Registers the splash sound once so PlaySoundLeave can reuse the handle. It also gives
        /// both log arrays sixteen distinct buffers with room for 100 characters each, which are
        /// recycled from then on rather than reallocated.
        /// </summary>
        public ExploreIsland(StringManager strings)
        {
            m_boatSplash = strings.Add("snd_splash_thud");
            for (int i = 0; i < LogLines.Length; i++)
            {
                LogLines[i] = new StringBuilder(100);
                LogLinesCurrent[i] = new StringBuilder(100);
            }
        }

        /// <summary>
        /// Hands out the next staging buffer. Buffers come back from FlushLogLines already emptied,
        /// so callers just Append.
        /// </summary>
        private StringBuilder PushLogLine()
        {
            LogLineCount++;
            return LogLinesCurrent[LogLineCount - 1];
        }
        private void FlushLogLines()
        {
            PushLogLine();//hack to keep "Return" from being added every time
            for (int i = LogLineCount - 1; i >= 0; --i)
            {
                //Take oldest line to new location
                StringBuilder oldest = LogLines[LogLinesCount - 1];
                //Shift everything down
                for (int s = LogLinesCount - 1; s > 0; --s)
                {
                    LogLines[s] = LogLines[s - 1];
                }
                //Put oldest line at the beginning
                LogLines[0] = LogLinesCurrent[i];
                //Recycle the old line as the new current
                oldest.Length = 0;
                LogLinesCurrent[i] = oldest;
            }
            // The count includes the blank separator line, so it is one more than the lines the
            // phase pushed.
            CurrentLogLineCount = LogLineCount;
            LogLineCount = 0;
        }
        public bool MissionEnded
        {
            get
            {
                return m_curState == ExploreState.MissionEnded;
            }
        }
        /// <summary>
        /// True when the encounter is on the party's site or on a neighbouring one.
        /// </summary>
        public bool Danger()
        {
            return MathUtil.Abs(m_locationIdx - m_encounter.m_position) <= 1;
        }
        /// <summary>
        /// True only while the party stands on the encounter's site, it is alive, and an engagement
        /// has started.
        /// </summary>
        public bool EnemyActive
        {
            get
            {
                return m_locationIdx == m_encounter.m_position && m_encounter.Alive && m_encounter.Engaged;
            }
        }
        public string EnemyName
        {
            get
            {
                return m_encounter.ET.Name;
            }
        }
        public int EnemyHealth
        {
            get
            {
                return m_encounter.m_stamina;
            }
        }
        public string EnemyType
        {
            get
            {
                if (m_encounter.ET.Humanoid)
                {
                    return "Human";
                }
                return "Creature";
            }
        }
        /// <summary>
        /// Explorations at which exhaustion reaches 1; the float copy and its inverse avoid a
        /// division on each call.
        /// </summary>
        static int TimesExploreMaxInt = 50;
        static float TimesExploreMax = (float)TimesExploreMaxInt;
        static float TimesExploreMaxInv = 1.0f / TimesExploreMax;
        /// <summary>
        /// Exhaustion is (TimesExplored / 50) squared, and it jumps straight to 1 once it passes
        /// 0.95. Examples: 25 explorations give 0.25, 49 give about 0.96 and therefore 1, and 60
        /// give 1.44 and therefore 1. Zero explorations give 0.
        /// </summary>
        static float ExploreExhaustion(Town town)
        {
            int timesExplored = town.TimesExplored;
            float t = (float)timesExplored * TimesExploreMaxInv;
            //Quadratic approach
            t *= t;
            if (t > 0.95f)
            {
                t = 1.0f;
            }
            return t;
        }
        /// <summary>
        /// Success is the unexhausted fraction times the crew's exploration bonus, floored to 0
        /// below 0.01 and capped at 0.95. For example, exhaustion 0.25 with bonus 0.8 gives 0.6,
        /// while full exhaustion gives 0.
        /// </summary>
        static float ExploreSuccess(Character character, Town town)
        {
            float result = (1.0f - ExploreExhaustion(town)) * character.CrewExplorationBonus;
            if (result < 0.01f)
            {
                result = 0.0f;
            }
            else if (result > 0.95f)
            {
                result = 0.95f;
            }
            return result;
        }
        /// <summary>
        /// Fraction of the maximum depth reached, for example depth 3 gives 0.3.
        /// </summary>
        public float ExploreDepth
        {
            get
            {
                return (float)m_locationIdx / (float)MaxExploreDepth;
            }
        }
        /// <summary>
        /// Creates a random encounter and places it ahead of curPos by an offset from
        /// MathUtil.Rand(2, 5), so it never starts on the party's site.
        /// </summary>
        static Encounter GenerateEncounter(int curPos)
        {
            Encounter result = Encounter.Random;
            result.m_position = MathUtil.Rand(2, 5) + curPos;
            return result;
        }

        /// <summary>
        /// Returns the index of the first threshold at or above health, so 0 maps to 0, 15 to 1, 45
        /// to 2 and 100 to 3. Values above 100 find no threshold and also return 0.
        /// </summary>
        public int GetHealthStep(int health)
        {
            for (int i = 0; i < HealthStepsAmount.Length; i++)
            {
                if (health <= HealthStepsAmount[i])
                {
                    return i;
                }
            }
            return 0;
        }
        /// <summary>
        /// Plays the current site's soundscape at a point 5 units in front of the camera, dropped
        /// to the terrain height. Sites without a soundscape stay silent. Reading CurrentLocation
        /// may create the site.
        /// </summary>
        private void PlaySoundScape(GameManager game, float volume)
        {
            string scape = CurrentLocation.SoundScape;
            if (scape != null)
            {
                Vector3 pos = game.World.WorldCamera.Position + game.World.WorldCamera.Direction * 5.0f;
                pos.Z = game.World.GetTerrainHeight(pos);
                game.Sounds.PlaySound(scape, game.Sounds.VOLUME_2D, true, pos, volume);
            }
        }
        Handle<string> m_boatSplash;
        /// <summary>
        /// Plays the stored splash handle at the camera itself.
        /// </summary>
        private void PlaySoundLeave(GameManager game, float volume)
        {
            Vector3 pos = game.World.WorldCamera.Position;
            game.Sounds.PlaySound(m_boatSplash, game.Sounds.VOLUME_2D, false, pos, volume);
        }
        /// <summary>
        /// Plays a named sound one unit in front of the camera.
        /// </summary>
        private void PlaySoundAtEnv(GameManager game, string sound, float volume)
        {
            Vector3 pos = game.World.WorldCamera.Position + game.World.WorldCamera.Direction;
            game.Sounds.PlaySound(sound, game.Sounds.VOLUME_2D, false, pos, volume);
        }
        /// <summary>
        /// Resets the mission when UpdateExplore receives MoveSelect.Start: travel state, sites,
        /// loot and log history. It then derives Level and Difficulty, and places the first site
        /// and a fresh encounter ahead of the shore.
        /// </summary>
        private void Start(Character character, Town town)
        {
            m_curState = ExploreState.Travel;
            m_travelState = TravelState.Exploring;

            m_locations.Clear();
            m_loot = LootBox.DefaultLoot;
            for (int i = 0; i < LogLines.Length; i++)
            {
                LogLines[i].Length = 0;
            }

            // Distance from the world's centre decides how advanced the island is. For example, an
            // island 5.5 sections out in a world 10 sections from centre to edge gives progress
            // (5.5 - 0.5) / 10 = 0.5.
            Vector3 context = town.Location.RelativePositionInSectionUnitsWrap(WorldLocation.CenterOfTheWorld);
            float progress = context.Length() - 0.5f;
            progress /= WorldLocation.WorldHalfLengthInSections;
            progress = MathUtil.Saturate(progress);

            // Level scales progress to the class's level range. Progress 0.5 with MaxLevel 10
            // gives Level 5, and anything that works out below 1 is raised to 1.
            Level = MathUtil.Clamp(progress * (float)character.CharClass.MaxLevel, 1, (float)character.CharClass.MaxLevel);
            float characterRatio = (float)character.CurrentLevel / (float)character.CharClass.MaxLevel;

            // Difficulty rises when the island is further along than the character. For example,
            // progress 0.6 with a level 3 character out of 10 gives (0.6 - 0.3) * 0.5 + 0.5 =
            // 0.65. An outclassed island bottoms out at 0.1.
            Difficulty = MathUtil.Clamp((progress - characterRatio) * 0.5f + 0.5f, 0.1f, 1f);

            m_locationIdx = 0;
            m_locations.Add(SiteLocation.Random);
            m_encounter = GenerateEncounter(m_locationIdx);
        }

        /// <summary>
        /// Reading appends random sites until m_locationIdx exists, so every depth gets a site on
        /// first visit and keeps it afterwards. Writing assumes the getter has already created the
        /// entry.
        /// </summary>
        SiteLocation CurrentLocation
        {
            get
            {
                for (int i = m_locations.Count; i <= m_locationIdx; i++)
                {
                    m_locations.Add(SiteLocation.Random);
                }
                return m_locations[m_locationIdx];
            }
            set
            {
                m_locations[m_locationIdx] = value;
            }
        }
        /// <summary>
        /// Puts the mission into Travel and moves the party one step. Returning or Fleeing from the
        /// shore becomes Leaving, and Leaving sends the party straight to index 0 from any depth,
        /// which is how a defeated party reaches the ship in one move.
        /// </summary>
        void ChangeLocation(TravelState travel)
        {
            //Separate change location and change travel -- they are linked
            //Cause we want the random move to get handled, and then we want to start
            //attempting to tell the player where they are going.
            m_curState = ExploreState.Travel;
            switch (travel)
            {
                case TravelState.Exploring:
                    ++m_locationIdx;
                    break;
                case TravelState.Returning:
                    {
                        if (m_locationIdx == 0)
                        {
                            travel = TravelState.Leaving;
                        }
                        else --m_locationIdx;
                        break;
                    }
                case TravelState.Fleeing:
                    {
                        if (m_locationIdx == 0)
                        {
                            travel = TravelState.Leaving;
                        }
                        else --m_locationIdx;
                        break;
                    }
                case TravelState.Leaving:
                    m_locationIdx = 0;
                    break;
            }
            m_travelState = travel;
        }
        /// <summary>
        /// Humanoids respond to diplomacy, while beasts use the average of exploration and
        /// diplomacy. Every 1.0 of skill above 0.75 adds 0.2 on top of the base 0.05. For example,
        /// skill 1.25 gives 0.1 + 0.05 = 0.15, and skill 0.75 gives 0.05.
        /// </summary>
        public float NegotiationChance(Character character)
        {
            float negotiationSkill;
            if (m_encounter.ET.Humanoid)
            {
                negotiationSkill = character.CrewDiplomacyBonus;
            }
            else
            {
                negotiationSkill = (character.CrewExplorationBonus + character.CrewDiplomacyBonus) * 0.5f;
            }
            return MathUtil.Saturate((negotiationSkill - 0.75f) * 0.2f) + 0.05f;
        }
        /// <summary>
        /// Advances the mission by one player action. The order is: optional reset; exhaustion
        /// bookkeeping; encounter movement and danger check; the crew-alive check; the transition
        /// chosen by the move; resolution of the resulting phase; health-step messages; encounter
        /// sensing; encounter replacement; and finally the log flush.
        /// </summary>
        public void UpdateExplore(GameManager game, Character character, Town town, MoveSelect move)
        {
            if (move == MoveSelect.Start)
            {
                Start(character, town);
            }
            LastExhaustion = ExploreExhaustion(town);
            float successRate = ExploreSuccess(character, town);
            LastSuccessPercent = successRate;

            // Leaving the encounter's site ends the engagement, so stepping back onto it later
            // starts a new one and resets m_negotiateTimes.
            if (m_locationIdx != m_encounter.m_position)
            {
                m_encounter.Engaged = false;
            }

            // The encounter's own difficulty counts for a quarter and the island's for three
            // quarters. For example, 0.4 and 0.6 give 0.1 + 0.45 = 0.55.
            float encounterDifficulty = m_encounter.Difficulty * 0.25f + Difficulty * 0.75f;
            //Possibly move the encounter.
            if (m_encounter.Alive && m_encounter.m_position != m_locationIdx)
            {
                // Chance of the encounter stepping one site toward the party this update. With
                // 0.55 it is 0.11 normally and 0.585 when chasing. The clamp limits the step to
                // one site in either direction.
                float t = 0.2f * encounterDifficulty;
                if (m_encounter.Chasing)
                {
                    t = 0.7f * encounterDifficulty + 0.2f;
                }
                if (MathUtil.Rand(0f, 1f) < t)
                {
                    m_encounter.m_position += MathUtil.Clamp(m_locationIdx - m_encounter.m_position, -1, 1);
                }
            }
            // Evaluated after the move, so an encounter that just stepped onto the party strikes
            // in this same update. An encounter that is already engaged is excluded, so an ongoing
            // fight follows the player's moves instead.
            bool encounterDanger = (m_locationIdx == m_encounter.m_position && m_encounter.Alive && !m_encounter.Engaged);

            //Determine if there are crew left
            bool crewLeft = false;
            // The party can act if any existing crew member in the four slots is still conscious.
            for (int i = 0; i < 4; i++)
            {
                Character.CrewPositions pos = CrewOrder[i];
                if (character.HeroExists(pos))
                {
                    CrewMember cm = character.GetHero(pos);
                    if (!cm.KnockedOut)
                    {
                        crewLeft = true;
                        break;
                    }
                }
            }

            if (!crewLeft)
            {
                // Without conscious crew the mission is forced into Defeated, except while already
                // travelling back to leave. That exception lets the walk to the ship finish.
                if (m_curState != ExploreState.Travel || m_travelState != TravelState.Leaving)
                {
                    m_curState = ExploreState.Defeated;
                }
            }

            m_allowableMoves.Clear();
            // An arriving encounter overrides the player's move. If the party had sensed it, they
            // get EncounterDiscover and a choice. Otherwise it becomes EncounterAttack with Sensed
            // false, which plays as an ambush where only the enemy strikes.
            if (m_curState != ExploreState.Defeated && encounterDanger)
            {
                if (m_encounter.Sensed)
                {
                    m_curState = ExploreState.EncounterDiscover;
                }
                else
                {
                    m_curState = ExploreState.EncounterAttack;
                }
            }
            else
            {
                // After a Start the state is already Travel while Exploring at index 0, so the
                // move is not applied and the landing text is produced instead.
                if (move != MoveSelect.Start)
                {
                    switch (m_curState)
                    {
                        case ExploreState.Defeated:
                            {
                                // Return from Defeated sends the party straight to the shore in
                                // the Leaving state. On the next update the crew check no longer
                                // forces Defeated, so Continue can end the mission.
                                if (move == MoveSelect.Return)
                                {
                                    ChangeLocation(TravelState.Leaving);
                                }
                                break;
                            }
                        case ExploreState.Travel:
                            {
                                // Continue while Leaving ends the mission. Otherwise it arrives in
                                // the clearing of the site just travelled to.
                                if (move == MoveSelect.Continue)
                                {
                                    if (m_travelState == TravelState.Leaving)
                                    {
                                        m_curState = ExploreState.MissionEnded;
                                    }
                                    else
                                    {
                                        PlaySoundAtEnv(game, "snd_footsteps_woods", 1.0f);
                                        m_curState = ExploreState.Clearing;
                                    }
                                }
                                break;
                            }
                        case ExploreState.Clearing:
                            {
                                //Options: Explore -> m_locationIdx++
                                //Options: Investigate -> EventPopup
                                //Options: Rest -> Recover
                                //Options: Return ->m_locationIdx--
                                if (move == MoveSelect.Explore)
                                {
                                    ChangeLocation(TravelState.Exploring);
                                }
                                else if (move == MoveSelect.Investigate)
                                {
                                    m_curState = ExploreState.Discovery;
                                }
                                else if (move == MoveSelect.Rest)
                                {
                                    m_curState = ExploreState.Resting;
                                }
                                else if (move == MoveSelect.Return)
                                {
                                    ChangeLocation(TravelState.Returning);
                                }
                                break;
                            }

                        // Resting and Discovery both last one update, and Continue returns to the
                        // clearing.
                        case ExploreState.Resting:
                        case ExploreState.Discovery:
                            {
                                if (move == MoveSelect.Continue)
                                {
                                    m_curState = ExploreState.Clearing;
                                }
                                break;
                            }
                        case ExploreState.EncounterDiscover:
                            {
                                // All three engage the encounter in EncounterAttack; Tame and
                                // Negotiate only differ in that m_negotiate makes the exchange a
                                // peace attempt.
                                if (move == MoveSelect.Attack || move == MoveSelect.Tame || move == MoveSelect.Negotiate)
                                {
                                    m_negotiate = (move == MoveSelect.Tame || move == MoveSelect.Negotiate);
                                    m_curState = ExploreState.EncounterAttack;
                                }
                                else if (move == MoveSelect.Flee)
                                {
                                    // Fleeing before the fight starts zeroes the encounter's
                                    // stamina, the same value the fight and negotiation reduce.
                                    m_encounter.m_stamina = 0;
                                    ChangeLocation(TravelState.Fleeing);
                                }
                                break;
                            }
                        case ExploreState.EncounterAttack:
                            {
                                if (move == MoveSelect.Attack || move == MoveSelect.Tame || move == MoveSelect.Negotiate)
                                {
                                    m_negotiate = (move == MoveSelect.Tame || move == MoveSelect.Negotiate);
                                    m_curState = ExploreState.EncounterAttack;
                                }
                                else if (move == MoveSelect.Continue)
                                {
                                    m_curState = ExploreState.Clearing;
                                }
                                else if (move == MoveSelect.Flee)
                                {
                                    // A chasing encounter keeps its stamina when the party flees,
                                    // so it can follow; any other encounter has its stamina
                                    // zeroed.
                                    if (!m_encounter.Chasing)
                                    {
                                        m_encounter.m_stamina = 0;
                                    }
                                    ChangeLocation(TravelState.Fleeing);
                                }

                                break;
                            }
                    }
                }
            }
            // The count and the deltas are cleared before the phase is resolved. Only the phase
            // that changes health sets deltas, and the health-step check below reads them.
            CurrentLogLineCount = 0;
            for (int i = 0; i < 4; i++)
            {
                CrewHealthDelta[i] = 0;
            }
            StringBuilder line;
            switch (m_curState)
            {
                case ExploreState.Travel:
                    {
                        //Lose equipment
                        bool hasNavigator = character.HeroExists(Character.CrewPositions.Navigator);
                        string navboi = "";
                        if (hasNavigator)
                        {
                            CrewMember navigator = character.GetHero(Character.CrewPositions.Navigator);
                            hasNavigator = !navigator.KnockedOut;
                            if (hasNavigator)
                            {
                                navboi = navigator.Name;
                            }
                        }
                        // A crew that explores well and a gentler island both lower the hazard
                        // chance. For example, exploration bonus 0.8 and Difficulty 0.6 give 0.4 +
                        // 0.2 = 0.6, so a hazard strikes when the roll exceeds 0.6.
                        float expBonus = 0.5f * character.CrewExplorationBonus + 0.5f * (1.0f - Difficulty);
                        float loseEquipment = MathUtil.Rand(0.0f, 1.0f);
                        bool effectsActive = (loseEquipment > expBonus);

                        line = PushLogLine();

                        switch (m_travelState)
                        {
                            case TravelState.Exploring:
                                {
                                    // Landing on the shore never triggers hazards, and the landing
                                    // text is chosen by bands of expBonus.
                                    if (m_locationIdx == 0)
                                    {
                                        PlaySoundLeave(game, 1.5f);
                                        effectsActive = false;
                                        if (expBonus < 0.2f)
                                        {
                                            line.Append("You stride ashore.");
                                            line = PushLogLine();
                                            line.Append("Everyone is relaxed");

                                        }
                                        else if (expBonus < 0.4f)
                                        {
                                            line.Append("You push ashore.");
                                            line = PushLogLine();
                                            line.Append("Everyone is prepared.");
                                        }
                                        else if (expBonus < 0.6f)
                                        {
                                            line.Append("You land ashore.");
                                            line = PushLogLine();
                                            line.Append("Everyone is alert.");
                                        }
                                        else if (expBonus < 0.8f)
                                        {
                                            line.Append("You cautiously land ashore.");
                                            line = PushLogLine();
                                            line.Append("Everyone is alert.");
                                        }
                                        else
                                        {
                                            line.Append("You cautiously drift ashore.");
                                            line = PushLogLine();
                                            line.Append("Shivers run down your spine.");
                                        }
                                    }
                                    else if (hasNavigator)
                                    {
                                        line.Append(navboi);
                                        line.Append(" guides your group.");
                                    }
                                    else
                                    {
                                        line.Append("You travel aimlessly.");
                                    }
                                    break;
                                }
                            case TravelState.Returning:
                                {
                                    if (hasNavigator)
                                    {
                                        line.Append(navboi);
                                        line.Append(" guides your group back.");
                                    }
                                    else
                                    {
                                        line.Append("You slowly retrace your path.");
                                    }
                                    break;
                                }
                            case TravelState.Fleeing:
                                {
                                    if (hasNavigator)
                                    {
                                        line.Append(navboi);
                                        line.Append(" directs your group.");
                                    }
                                    else
                                    {
                                        line.Append("You retreat with no one to guide you.");
                                    }
                                    break;
                                }
                            case TravelState.Leaving:
                                {
                                    // The walk back to the ship never triggers hazards. Any loot
                                    // found is placed in the world at the current world offset.
                                    effectsActive = false;
                                    PlaySoundLeave(game, 1.5f);

                                    if (m_loot.IsEmpty)
                                    {
                                        line.Append("You head to the ship.");
                                    }
                                    else
                                    {
                                        line.Append("You head to the ship.");
                                        line = PushLogLine();
                                        line.Append("You have brought back new items.");
                                        m_loot.Location = game.World.WorldOffset;
                                        game.World.LootMan.AddLootBox(m_loot);
                                    }

                                    break;
                                }
                        }

                        // Repeated exploration of the town raises both damage and healing. For
                        // example, 10 explorations give 2.
                        int exploringY = (int)(town.TimesExplored * 0.25f);

                        PlaySoundAtEnv(game, "snd_footsteps_woods", 0.8f);
                        if (effectsActive)
                        {
                            // Maximum damage grows with expBonus and exploringY. For example,
                            // expBonus 0.6 and exploringY 2 give 1 + 12 + 2 = 15. Each member
                            // avoids the hazard when the roll is no more than a quarter of their
                            // Exploration. Deltas store the change ChangeHealth reports.
                            int minDamage = 1;
                            int maxDamage = (int)(minDamage + 20.0f * expBonus + exploringY);
                            int totalDamage = 0;
                            for (int i = 0; i < 4; i++)
                            {
                                Character.CrewPositions pos = CrewOrder[i];
                                if (character.HeroExists(pos))
                                {
                                    CrewMember cm = character.GetHero(pos);
                                    bool trueEffect = (MathUtil.Rand(0.0f, 1.0f) > (0.25f * cm.Exploration));
                                    if (trueEffect)
                                    {
                                        int randomDamage = -MathUtil.Rand(minDamage, maxDamage);
                                        float damageDone = cm.ChangeHealth(randomDamage);
                                        CrewHealthDelta[i] = (int)damageDone;
                                        totalDamage += MathUtil.Abs((int)damageDone);
                                    }
                                }
                            }


                            line = PushLogLine();
                            string terrainTrap = ExploreTrap[MathUtil.Rand(0, ExploreTrap.Length - 1)];
                            line.Append("You stumble on ");
                            line.Append(terrainTrap);
                            line.Append(".");
                        }
                        else if (m_locationIdx != 0)
                        {
                            // Safe travel away from the shore heals instead, using Dodge for the
                            // skip chance. For example, expBonus 0.6 and exploringY 2 give a
                            // maximum heal of (int)5.4 = 5.
                            int healTotal = 0;
                            int minHeal = 1;
                            int maxHeal = (int)(minHeal + 4.0f * expBonus + exploringY);
                            for (int i = 0; i < 4; i++)
                            {
                                Character.CrewPositions pos = CrewOrder[i];
                                if (character.HeroExists(pos))
                                {
                                    CrewMember cm = character.GetHero(pos);
                                    bool trueEffect = (MathUtil.Rand(0.0f, 1.0f) > (0.25f * cm.Dodge));
                                    if (trueEffect)
                                    {
                                        int randomHeal = MathUtil.Rand(minHeal, maxHeal);
                                        float healthDone = cm.ChangeHealth(randomHeal);
                                        CrewHealthDelta[i] = (int)healthDone;
                                        healTotal += MathUtil.Abs((int)healthDone);
                                    }
                                }
                            }
                            line = PushLogLine();
                            line.Append("You travel swiftly.");
                        }
                        // Every move that is not on the shore counts toward the current sector
                        // town's exploration total, which drives exhaustion.
                        if (m_locationIdx != 0)
                        {
                            game.World.CurrentSector.Town.TimesExplored++;
                        }

                        if (m_travelState == TravelState.Leaving && m_locationIdx == 0)
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Continue, "Set sail."));
                        }
                        else
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Continue, "Keep moving."));
                        }
                        break;
                    }
                // Explore and Investigate depend on conscious crew, depth and remaining research,
                // while Rest and Return are offered every time. Return from the shore leads to
                // Leaving.
                case ExploreState.Clearing:
                    {
                        PlaySoundScape(game, 1.0f);

                        line = PushLogLine();

                        line.Append("You are near ");
                        line.Append(CurrentLocation.DescriptionWithArticle);
                        line.Append(".");
                        if (crewLeft)
                        {
                            if (m_locationIdx < MaxExploreDepth)
                            {
                                m_allowableMoves.Add(new AllowableMove(MoveSelect.Explore, "Explore new areas."));
                            }
                            // Discovery sets ResearchAvailable to -1 once a site has nothing left,
                            // which removes this option for that site.
                            if (CurrentLocation.ResearchAvailable >= 0)
                            {
                                m_allowableMoves.Add(new AllowableMove(MoveSelect.Investigate, "Research surroundings."));
                            }
                        }
                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Rest, "Rest and heal."));
                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Return, "Head to previous area."));
                        break;
                    }
                case ExploreState.Discovery:
                    {
                        // The narrator is the doctor when one exists and is conscious. The
                        // engineer is used only when no doctor exists at all, not when the doctor
                        // is knocked out.
                        string doctorsName = "";
                        bool hasDoctor = false;
                        if (character.HeroExists(Character.CrewPositions.Doctor))
                        {
                            CrewMember doctor = character.GetHero(Character.CrewPositions.Doctor);
                            if (!doctor.KnockedOut)
                            {
                                doctorsName = doctor.Name;
                                hasDoctor = true;
                            }
                        }
                        else if (character.HeroExists(Character.CrewPositions.Engineer))
                        {
                            CrewMember eboi = character.GetHero(Character.CrewPositions.Engineer);
                            if (!eboi.KnockedOut)
                            {
                                doctorsName = eboi.Name;
                                hasDoctor = true;
                            }
                        }
                        PlaySoundScape(game, 0.5f);

                        SiteLocation currentLocation = CurrentLocation;

                        // The survey line appears only on the first visit to each site's research.
                        if (!currentLocation.InvestigatedArea)
                        {
                            line = PushLogLine();
                            line.Append("You survey the ");
                            line.Append(CurrentLocation.Description);
                            line.Append(".");
                            currentLocation.InvestigatedArea = true;
                        }

                        if (currentLocation.ResearchAvailable > 0)
                        {
                            game.World.CurrentSector.Town.TimesExplored++;
                            // Each research attempt counts as exploration. It succeeds with
                            // probability half the engineer bonus, for example 0.4 with a bonus of
                            // 0.8.
                            bool foundSomething = (MathUtil.Rand(0.0f, 1.0f) < 0.5f * character.CrewEngineerBonus);
                            if (foundSomething)
                            {
                                currentLocation.ResearchAvailable--;
                                // A success consumes one unit of research and grants experience
                                // from 50 to 100 scaled by Difficulty, for example 25 to 50 at
                                // 0.5. One success in roughly twenty is a hidden cache.
                                bool foundExpChest = (MathUtil.Rand(0.0f, 1.0f) > 0.95f);
                                int experience = (int)(MathUtil.Rand(50.0f, 100.0f) * Difficulty);
                                character.AddExperience(experience, game.Scenarios.SpellLog, game.World.Player, game.World.SpellMan);
                                if (foundExpChest)
                                {
                                    line = PushLogLine();
                                    line.Append("You discover a hidden cache.");
                                    // Two random item types, each with a count up to 1 + Level.
                                    // When both rolls pick the same type, both counts go into that
                                    // one slot and the text uses the singular.
                                    PlayerItems firstItem = (PlayerItems)MathUtil.Rand(0, 7);
                                    PlayerItems secondItem = (PlayerItems)MathUtil.Rand(0, 7);
                                    int firstCount = MathUtil.Rand(1, 1 + (int)Level);
                                    int secondCount = MathUtil.Rand(1, 1 + (int)Level);

                                    line = PushLogLine();
                                    line.Append(firstItem);
                                    if (firstItem != secondItem)
                                    {
                                        line.Append(" and ");
                                        line.Append(secondItem);
                                        line.Append(" were found inside.");
                                    }
                                    else
                                    {
                                        line.Append(" was found inside.");
                                    }
                                    m_loot.LootCount[(int)firstItem] += firstCount;
                                    m_loot.LootCount[(int)secondItem] += secondCount;
                                }
                                else
                                {
                                    line = PushLogLine();
                                    if (hasDoctor)
                                    {
                                        line.Append(doctorsName);
                                        line.Append(" discovers ");
                                        line.Append(CurrentLocation.Discovery);
                                        line.Append(".");
                                    }
                                    else
                                    {
                                        line.Append("You discover ");
                                        line.Append(CurrentLocation.Discovery);
                                        line.Append(".");
                                    }

                                    // Texts scale more slowly with Level. For example, Level 8
                                    // gives MathUtil.Rand(1, 3).
                                    m_loot.LootCount[(int)PlayerItems.Texts] += MathUtil.Rand(1, 1 + (int)(Level * 0.25f));
                                    PlaySoundAtEnv(game, "snd_write", 1.0f);
                                    line = PushLogLine();
                                    line.Append("You create texts on the findings.");
                                }
                            }
                            else
                            {
                                line = PushLogLine();
                                PlaySoundAtEnv(game, "snd_footsteps_woods", 1.0f);
                                if (hasDoctor)
                                {
                                    line.Append(doctorsName);
                                    line.Append(" needs more time to research.");
                                }
                                else
                                {
                                    line.Append("You need more time to research.");
                                }
                            }
                        }
                        else
                        {
                            // No research left marks the site exhausted so the clearing stops
                            // offering Investigate.
                            currentLocation.ResearchAvailable = -1;
                            line = PushLogLine();
                            if (hasDoctor)
                            {
                                line.Append(doctorsName);
                                line.Append(" does not find much.");
                            }
                            else
                            {
                                line.Append("You don't find much.");
                            }
                        }
                        // The edited copy is written back through the setter so the site keeps its
                        // InvestigatedArea and ResearchAvailable values.
                        CurrentLocation = currentLocation;
                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Continue, "Regroup."));
                        break;
                    }
                case ExploreState.Resting:
                    {
                        // Resting counts as exploration.
                        game.World.CurrentSector.Town.TimesExplored++;

                        PlaySoundAtEnv(game, "snd_campfire", 1.0f);

                        float healBonus = character.CrewMedicalBonus;

                        int rested = 0;
                        // Every existing member heals, including knocked-out ones. The range is 5
                        // up to 5 + HealFactor * 15 * medical bonus, for example 5 to 20 with both
                        // factors at 1. rested adds up the healing actually reported, so a fully
                        // healthy crew gives 0.
                        for (int i = 0; i < 4; i++)
                        {
                            Character.CrewPositions pos = CrewOrder[i];
                            if (character.HeroExists(pos))
                            {
                                CrewMember cm = character.GetHero(pos);
                                int min = 5;
                                int max = min + (int)(cm.HealFactor * 15.0f * healBonus);
                                int heal = MathUtil.Rand(min, max);
                                float healDone = cm.ChangeHealth(heal);
                                CrewHealthDelta[i] = (int)healDone;
                                rested += (int)healDone;
                            }
                        }
                        bool hasDoctor = character.HeroExists(Character.CrewPositions.Doctor);
                        string healerName = "";
                        if (hasDoctor)
                        {
                            CrewMember doctor = character.GetHero(Character.CrewPositions.Doctor);
                            hasDoctor = !doctor.KnockedOut;
                            if (hasDoctor)
                                healerName = doctor.Name;
                        }

                        line = PushLogLine();
                        // Text follows the total healed: nothing, up to 10, or up to 20. Above
                        // that, it names the conscious doctor if there is one.
                        if (rested == 0)
                        {
                            line.Append("The group restlessly waits.");
                        }
                        else if (rested <= 10)
                        {
                            line.Append("The group takes a break.");
                        }
                        else if (rested <= 20)
                        {
                            line.Append("The group feels refreshed.");
                        }
                        else if (hasDoctor)
                        {
                            line.Append("The group rests while ");
                            line.Append(healerName);
                            line.Append(" triages.");
                        }
                        else
                        {
                            line.Append("The group rests with no aid.");
                        }

                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Continue, "Regroup."));
                        break;
                    }
                case ExploreState.EncounterDiscover:
                    {
                        // The first update of an engagement resets the peace-attempt counter.
                        if (!m_encounter.Engaged)
                        {
                            m_encounter.Engaged = true;
                            m_negotiateTimes = 0;
                        }

                        line = PushLogLine();
                        // Seen marks an encounter the party has already fought. It changes the
                        // text from a first meeting to being found again.
                        if (m_encounter.Seen)
                        {
                            line.Append(m_encounter.ET.NameCapital);
                            if (m_encounter.ET.Singular)
                            {
                                line.Append(" has ");
                            }
                            else
                            {
                                line.Append(" have ");
                            }
                            line.Append("found you!");
                            if (!m_encounter.ET.Humanoid)
                            {
                                PlaySoundAtEnv(game, "snd_beast", 1.0f);
                            }
                            else
                            {
                                PlaySoundAtEnv(game, "snd_attack_trigger", 1.0f);
                            }
                        }
                        else
                        {
                            line.Append("You have encountered ");
                            line.Append(m_encounter.ET.Name);
                            line.Append("!");
                            if (!m_encounter.ET.Humanoid)
                            {
                                PlaySoundAtEnv(game, "snd_beast", 1.0f);
                            }
                            else
                            {
                                PlaySoundAtEnv(game, "snd_attack_trigger", 1.0f);
                            }
                        }
                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Attack, "Defend yourself!"));
                        if (m_encounter.ET.Humanoid)
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Negotiate, "Attempt peace."));
                        }
                        else
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Tame, "Subdue beast."));
                        }
                        m_allowableMoves.Add(new AllowableMove(MoveSelect.Flee, "Sneak away!"));

                        // Marking it sensed means that choosing Attack leads to a full exchange in
                        // which the crew also strikes.
                        m_encounter.Sensed = true;
                        break;
                    }
                case ExploreState.EncounterAttack:
                    {
                        if (!m_encounter.Engaged)
                        {
                            m_encounter.Engaged = true;
                            m_negotiateTimes = 0;
                        }

                        bool negotiationSucceeded = false;
                        if (m_encounter.Alive)
                        {
                            if (m_negotiate)
                            {
                                // A peace attempt counts as exploration and wears down the
                                // encounter by 5 stamina before the roll.
                                game.World.CurrentSector.Town.TimesExplored++;
                                m_encounter.m_stamina -= 5;

                                if (m_encounter.ET.Humanoid)
                                {
                                    line = PushLogLine();
                                    switch (m_negotiateTimes)
                                    {
                                        case 0: line.Append("\"Hello friends.\""); break;
                                        case 1: line.Append("\"This isn't worth it.\""); break;
                                        case 2: line.Append("\"We can still make ammends.\""); break;
                                        default: line.Append("\"You're going to regret this.\""); break;
                                    }
                                }
                                else
                                {
                                    line = PushLogLine();
                                    switch (m_negotiateTimes)
                                    {
                                        case 0: line.Append("\"You stand defiantly.\""); break;
                                        case 1: line.Append("\"You act nonchalant.\""); break;
                                        case 2: line.Append("\"You kneel lower.\""); break;
                                        default: line.Append("\"You murmur softly.\""); break;
                                    }
                                }
                                // The roll shrinks as the encounter weakens. For example,
                                // encounterDifficulty 0.55, stamina 80 and chance 0.15 succeed
                                // when the random value is at most about 0.34. An encounter with
                                // no stamina left after the cost counts as a success.
                                float negotiationSkill = NegotiationChance(character);
                                float roll = MathUtil.Rand(0.0f, 1.0f) * encounterDifficulty * (m_encounter.m_stamina / 100.0f);
                                negotiationSucceeded = (roll <= negotiationSkill || !m_encounter.Alive);

                                if (!negotiationSucceeded)
                                {
                                    if (m_encounter.ET.Humanoid)
                                    {
                                        line = PushLogLine();
                                        if (m_encounter.ET.Singular)
                                        {
                                            if (MathUtil.Rand())
                                            {
                                                line.Append("You receive a devestating scowl.");
                                            }
                                            else
                                            {
                                                line.Append("You see a confused look.");
                                            }
                                        }
                                        else
                                        {
                                            if (MathUtil.Rand())
                                            {
                                                line.Append("You receive devestating scowls.");
                                            }
                                            else
                                            {
                                                line.Append("They look a bit confused.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        line = PushLogLine();
                                        if (m_encounter.ET.Singular)
                                        {
                                            if (MathUtil.Rand())
                                            {
                                                line.Append("It continues to prowl.");
                                            }
                                            else
                                            {
                                                line.Append("It remains aggressive.");
                                            }
                                        }
                                        else
                                        {
                                            if (MathUtil.Rand())
                                            {
                                                line.Append("They continue to prowl around.");
                                            }
                                            else
                                            {
                                                line.Append("They remain aggressive.");
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (m_encounter.ET.Humanoid)
                                    {
                                        line = PushLogLine();
                                        line.Append("A convincing statement was made.");
                                        line = PushLogLine();
                                        if (m_encounter.ET.Singular)
                                        {
                                            line.Append("You've persuaded them to part ways.");
                                        }
                                        else
                                        {
                                            line.Append("You part ways.");
                                        }
                                    }
                                    else
                                    {
                                        line = PushLogLine();
                                        if (m_encounter.ET.Singular)
                                        {
                                            line.Append("It turns around and ignores you.");
                                        }
                                        else
                                        {
                                            line.Append("They gruff and run off.");
                                        }
                                    }

                                    // Successful negotiation zeroes stamina, ending the encounter
                                    // without a fight.
                                    m_encounter.m_stamina = 0;
                                }
                                m_negotiateTimes++;
                            }

                            // A failed peace attempt still runs the exchange, so the enemy can
                            // strike; only the crew's damage is skipped further down.
                            if (!negotiationSucceeded)
                            {
                                float crewBonus = character.CrewBattleBonus;
                                int crewDamage = 0;
                                int enemyDamage = 0;
                                string enemyHero = "You";
                                bool prolificBlow = false;
                                int totalCrewDamage = 0;
                                string crewHero = "You";
                                int crewPos = -1;
                                bool prolificStrike = false;
                                // Each slot further back adds 0.25 to the dodge factor and removes
                                // 0.25 from the hit factor. With encounterDifficulty 0.55, the
                                // dodge factor runs 0.225, 0.475, 0.725, 0.975 and the hit factor
                                // runs 1, 0.75, 0.5, 0.25. Both step after every slot, even an
                                // empty one, so they depend on position rather than on who is
                                // present.
                                float targetRatio = 0.25f;
                                float evenCrewChance = 0.5f - 0.5f * encounterDifficulty;
                                float criticalHit = 1.0f;
                                // find crew fighting back and do damage
                                for (int i = 0; i < 4; i++)
                                {
                                    Character.CrewPositions pos = CrewOrder[i];
                                    if (character.HeroExists(pos))
                                    {
                                        CrewMember cm = character.GetHero(pos);
                                        if (!cm.KnockedOut)
                                        {
                                            if (m_encounter.Sensed)
                                            {
                                                //Attempt attack
                                                bool hit = (MathUtil.Rand(0.0f, 1.0f) < 0.9f * cm.Accuracy * criticalHit);
                                                hit = hit && (MathUtil.Rand(0.0f, 1.0f) < 0.5f * cm.HealthPercent + 0.5f);
                                                if (hit)
                                                {
                                                    // One in ten hits is prolific and adds a full
                                                    // attackMax. Only the single largest hit in the crew
                                                    // is kept, together with who made it; the hits are
                                                    // not added up.
                                                    int attackMax = 1 + (int)(cm.Damage * 15.0f);
                                                    int attack = MathUtil.Rand(1, attackMax);
                                                    //Check for prolific strike
                                                    bool prolific = (MathUtil.Rand(0.0f, 1.0f) > 0.90f);
                                                    if (prolific)
                                                    {
                                                        attack += attackMax;
                                                    }
                                                    if(attack > totalCrewDamage)
                                                    {
                                                        totalCrewDamage = attack;
                                                        crewHero = cm.Name;
                                                        prolificStrike = prolific;
                                                    }
                                                }
                                            }
                                            //Receive attacks
                                            float health = m_encounter.m_stamina / 100.0f;
                                            // The enemy hits a member when the roll beats their
                                            // dodge, and a weakened enemy is less likely to land a
                                            // hit. Damage is up to 1 + 15 * (1 - crewBonus * 0.5),
                                            // for example 8 with crewBonus 1. Only the largest
                                            // enemy hit is kept, with the slot it targets.
                                            float dodge = MathUtil.Saturate(evenCrewChance * cm.Dodge) + 0.01f;
                                            bool miss = (MathUtil.Rand(0.0f, 1.0f) > dodge);
                                            miss = miss && (MathUtil.Rand(0.0f, 1.0f) < 0.5f * health + 0.5f);
                                            if (miss)
                                            {
                                                int defenseMax = 1 + (int)(15.0f * (1.0f - crewBonus * 0.5f));
                                                int defense = MathUtil.Rand(1, defenseMax);
                                                //Check for prolific strike
                                                bool prolific = (MathUtil.Rand(0.0f, 1.0f) > 0.90f);
                                                if (prolific)
                                                {
                                                    defense += defenseMax;
                                                }
                                                if (defense > enemyDamage)
                                                {
                                                    enemyDamage = defense;
                                                    prolificBlow = prolific;
                                                    crewPos = i;
                                                }
                                            }
                                        }
                                    }
                                    evenCrewChance += targetRatio;
                                    criticalHit -= targetRatio;
                                }
                                // The single kept enemy hit is applied here, whether the crew
                                // attacked, negotiated or was ambushed.
                                if (crewPos >= 0)
                                {
                                    Character.CrewPositions pos = CrewOrder[crewPos];
                                    CrewMember cm = character.GetHero(pos);

                                    float damageDone = cm.ChangeHealth(-enemyDamage);
                                    CrewHealthDelta[crewPos] = (int)damageDone;
                                    enemyHero = cm.Name;
                                    crewDamage += MathUtil.Abs((int)damageDone);
                                }

                                // In an ambush only the enemy's blow is reported, because the crew
                                // did not attack.
                                if (!m_encounter.Sensed)
                                {
                                    if (!m_encounter.ET.Humanoid)
                                    {
                                        PlaySoundAtEnv(game, "snd_beast", 1.0f);
                                    }
                                    else
                                    {
                                        PlaySoundAtEnv(game, "snd_attack_trigger", 1.0f);
                                    }
                                    line = PushLogLine();
                                    line.Append("You have been ambushed!");
                                    line = PushLogLine();
                                    line.Append(m_encounter.ET.NameCapital);
                                    if (crewDamage > 0)
                                    {
                                        if (prolificBlow)
                                        {
                                            line.Append(" critically ");
                                        }
                                        line.Append(" strike");
                                        if (m_encounter.ET.Singular)
                                        {
                                            line.Append("s");
                                        }
                                        line.Append(" ");
                                        line.Append(enemyHero);
                                        line.Append(" (");
                                        line.Append(crewDamage);
                                        line.Append(").");
                                    }
                                    else
                                    {
                                        line.Append(" misses.");
                                    }
                                }
                                else
                                {
                                    PlaySoundAtEnv(game, "snd_swords", 1.0f);
                                    if (!m_negotiate)
                                    {
                                        game.World.CurrentSector.Town.TimesExplored++;
                                        //Only attack during normal attack
                                        line = PushLogLine();
                                        if (totalCrewDamage > 0)
                                        {
                                            line.Append(crewHero);
                                            if (prolificStrike)
                                            {
                                                line.Append(" critically ");
                                            }
                                            line.Append(" strikes ");
                                            line.Append(m_encounter.ET.NameSingular);
                                            line.Append(" (");
                                            line.Append(totalCrewDamage);
                                            line.Append(").");
                                            // Only the crew's best single strike is taken from the
                                            // encounter's stamina.
                                            m_encounter.m_stamina -= totalCrewDamage;
                                        }
                                        else
                                        {
                                            line.Append(m_encounter.ET.NameSingularCapital);
                                            line.Append(" dodges your attacks.");
                                        }
                                    }
                                    if (!m_encounter.Alive)
                                    {
                                        line = PushLogLine();
                                        line.Append(m_encounter.ET.NameCapital);
                                        line.Append(" flee");
                                        if (m_encounter.ET.Singular)
                                        {
                                            line.Append("s");
                                        }
                                        line.Append("!");

                                        // Experience scales with Level and the blended difficulty.
                                        // For example, Level 5 and 0.55 give (50 + 50) * 0.65 =
                                        // 65. A humanoid beaten in a fight also drops one random
                                        // item type.
                                        int exp = (int)((Level * 10 + 50) * (encounterDifficulty + 0.1f));
                                        if (m_negotiate)
                                        {
                                            exp = exp / 2 + 25;
                                        }
                                        character.AddExperience(exp, game.Scenarios.SpellLog, game.World.Player, game.World.SpellMan);
                                        if (m_encounter.ET.Humanoid && !m_negotiate)
                                        {
                                            int itemNum = MathUtil.Rand(0, 7);
                                            int itemCount = MathUtil.Rand(1, 1 + (int)Level);
                                            PlayerItems lostItem = (PlayerItems)itemNum;
                                            line = PushLogLine();
                                            line.Append(lostItem);
                                            line.Append(" was left behind.");
                                            m_loot.LootCount[itemNum] += itemCount;
                                        }
                                    }
                                    else
                                    {
                                        //Enemy attacks
                                        line = PushLogLine();
                                        if (enemyDamage > 0)
                                        {
                                            line.Append(m_encounter.ET.NameSingularCapital);
                                            line.Append(" strikes ");
                                            line.Append(enemyHero);
                                            line.Append(" (");
                                            line.Append(enemyDamage);
                                            line.Append(").");
                                        }
                                        else
                                        {
                                            line.Append(m_encounter.ET.NameSingularCapital);
                                            if (MathUtil.Rand())
                                                line.Append(" misses.");
                                            else if (MathUtil.Rand())
                                                line.Append(" stumbles.");
                                            else
                                                line.Append(" whiffs.");
                                        }
                                    }
                                }
                            }
                        }
                        // Cleared after every exchange so the next exchange is a plain attack
                        // unless the player picks a peace move again.
                        m_negotiate = false;

                        if (m_encounter.Alive)
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Attack, "Defend yourself!"));
                            // Peace moves stay available for four attempts per engagement.
                            if (m_negotiateTimes <= 3)
                            {
                                if (m_encounter.ET.Humanoid)
                                {
                                    m_allowableMoves.Add(new AllowableMove(MoveSelect.Negotiate, "Attempt peace."));
                                }
                                else
                                {
                                    m_allowableMoves.Add(new AllowableMove(MoveSelect.Tame, "Subdue beast."));
                                }
                            }
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Flee, "Run back to safety!"));
                        }
                        else
                        {
                            m_allowableMoves.Add(new AllowableMove(MoveSelect.Continue, "Regroup."));
                        }

                        // Setting both flags means a later meeting with this encounter opens with
                        // EncounterDiscover and the "found you" wording.
                        m_encounter.Sensed = true;
                        m_encounter.Seen = true;
                        break;
                    }
                // Defeat discards everything gathered this mission and offers only the Return that
                // sends the party to the ship.
                case ExploreState.Defeated:
                    string returnToShip = "Head back to ship.";
                    m_allowableMoves.Add(new AllowableMove(MoveSelect.Return, returnToShip));
                    line = PushLogLine();
                    line.Append("You are too exhausted to continue.");
                    line = PushLogLine();
                    line.Append("You drop your loot and retreat.");
                    //lose loot
                    m_loot = LootBox.DefaultLoot;
                    break;
                // No transition handles MissionEnded, so the mission stays here; MissionEnded
                // reports it.
                case ExploreState.MissionEnded:
                    string returnToShipCont = "Head back to ship.";
                    m_allowableMoves.Add(new AllowableMove(MoveSelect.Return, returnToShipCont));
                    line = PushLogLine();
                    line.Append("You are too exhausted to continue.");
                    break;
            }
            CrewMember recentlyDamaged = null;
            for (int i = 0; i < 4; i++)
            {
                Character.CrewPositions pos = CrewOrder[i];
                if (character.HeroExists(pos))
                {
                    CrewMember cm = character.GetHero(pos);
                    // The previous step is rebuilt from the health before this update's change.
                    // For example, health 40 after a delta of -10 was 50, which is step 3, and is
                    // now step 2, so the log reports "exhausted". Only a drop in step is reported.
                    int currentStep = GetHealthStep((int)cm.Health);
                    int previousStep = GetHealthStep((int)cm.Health - CrewHealthDelta[i]);
                    if (currentStep < previousStep)
                    {
                        line = PushLogLine();
                        line.Append(cm.Name);
                        line.Append(" is ");
                        line.Append(HealthSteps[currentStep]);
                        line.Append(".");
                    }

                    if (recentlyDamaged == null || recentlyDamaged.HealthPercent > cm.HealthPercent)
                    {
                        float hp = cm.HealthPercent;
                    }
                }
            }
            if (recentlyDamaged != null)
            {
                if (recentlyDamaged.HealthPercent < 0.1f)
                {
                    line = PushLogLine();
                    line.Append(recentlyDamaged.Name);
                    line.Append(" is in danger.");
                }
                else if (recentlyDamaged.HealthPercent < 0.25f)
                {
                    line = PushLogLine();
                    line.Append(recentlyDamaged.Name);
                    line.Append(" is exhausted.");
                }
                else if (recentlyDamaged.HealthPercent < 0.5f)
                {
                    line = PushLogLine();
                    line.Append(recentlyDamaged.Name);
                    line.Append(" is tired.");
                }
            }
            if (m_encounter.Alive)
            {
                // Sensing is rolled only when the encounter is exactly one site away. It decides
                // whether its arrival becomes a warned EncounterDiscover or an ambush. An
                // encounter further away clears the flag, and one on the same site leaves it
                // unchanged.
                int encounterDist = MathUtil.Abs(m_encounter.m_position - m_locationIdx);
                if (encounterDist == 1)
                {
                    bool senseDanger = m_encounter.Sensed;
                    if (senseDanger)
                    {
                        //Already engaged, maintain engagement more likely
                        senseDanger = (MathUtil.Rand(0.0f, 1.0f) < 0.5f * (1.0f - encounterDifficulty) * character.CrewExplorationBonus + 0.5f);
                    }
                    else
                    {
                        //not engaged yet, engage more less likely
                        senseDanger = (MathUtil.Rand(0.0f, 1.0f) < 0.45f * (1.0f - encounterDifficulty) * character.CrewExplorationBonus + 0.05f);
                    }
                    if (senseDanger)
                    {
                        line = PushLogLine();
                        if (m_encounter.Chasing)
                        {
                            line.Append("You are being hunted.");
                        }
                        else
                        {
                            line.Append("You sense danger.");
                        }
                    }
                    m_encounter.Sensed = senseDanger;
                }
                else if (encounterDist > 1)
                {
                    m_encounter.Sensed = false;
                }
            }

            //If you run away, cant know if exploration will continue
            if (!m_encounter.Alive || ((m_encounter.m_position - m_locationIdx) > 4) || ((m_encounter.m_position - m_locationIdx) < -2))
            {
                int experience = (int)(200 * Difficulty);
                character.AddExperience(experience, game.Scenarios.SpellLog, game.World.Player, game.World.SpellMan);
                m_encounter = GenerateEncounter(m_locationIdx);
                m_negotiateTimes = 0;
                m_negotiate = false;
            }
            // Flushing last sends every line staged in this update, including the health and
            // danger messages, into LogLines together.
            FlushLogLines();
        }
    }
}
