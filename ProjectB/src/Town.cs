/*
 * Builds and runs one island settlement per world section. The constructor creates a fixed pool of
 * building slots with their props, and the generation pass lays out docks, hall, markets, houses
 * and fortress bunkers around TownPos and TownRot, filling slots in order and collecting bunkers
 * into TargetBuildings. Each frame UpdateAll lets bunkers fire on hostile players in the town's
 * section, while UpdateTown takes spells aimed at the town from the shared world queue, heals
 * buildings, knocks them out and tracks subjugation. Changes raise StateChangeEventReady and
 * TownSubjugatedEvent; NeedsExport checks these flags, Export and EventLootOut write and clear
 * them, and Import and EventLootIn read the same stream layouts back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class Town
    {
        /// <summary>
        /// Size of the Buildings slot array and the cap on TownSize, so GenerateBuilding returns
        /// null once every slot is used. The capital layout below fills 41 slots and the smaller
        /// layout fills 31.
        /// </summary>
        private const int MaxTownSize = 45;
        /// <summary>
        /// True once at least one building slot has been placed; Reset puts TownSize back to zero.
        /// </summary>
        public bool TownExists { get { return TownSize > 0; } }

        private static readonly string[] EmplacementNames = new string[] { "Emplacement", 
                                                                           "Emplacement", 
                                                                           "Emplacement",
                                                                           "Emplacement",
                                                                           "Emplacement",
                                                                           "Emplacement" };
        /// <summary>
        /// Added to Level to give each fortress its displayed level, indexed by the order in which
        /// the fortress joined TargetBuildings. The layouts below add two or four fortresses, so
        /// they reach only the first four entries.
        /// </summary>
        private static readonly int[] EmplacementLevelOffsets = new int[] { -1, 0, 1, 2, -2, 3};
        /// <summary>
        /// Keeps the section part of a spell target's InstanceID, so UpdateTown can compare it with
        /// SectionIDShifted.
        /// </summary>
        private static readonly int SectionIDMask = 0xFF00;
        private static readonly int BuildingIDMask = 0xFF00;
        public const float DockHeight = 3f;
        /// <summary>
        /// Fixed Z height given to flavor buildings placed through the height overload of
        /// GenerateBuilding.
        /// </summary>
        private const float FlavorHeight = 3f;
        /// <summary>
        /// Minimum seconds between damage particle bursts, timed with the per-town counter in
        /// UpdateLocalTown.
        /// </summary>
        private const float DamageParticleSeconds = 2f;

        /// <summary>
        /// AddFlags indexes this by (int)Faction, so the entry order has to follow the Faction
        /// enumeration values.
        /// </summary>
        public static readonly Handle<Material>[] FlagFactionMaterial = new Handle<Material>[]
        {
            new Handle<Material>("mat_flag_alpha"),
            new Handle<Material>("mat_flag_beta"),
            new Handle<Material>("mat_flag_black"),
        };
        /// <summary>
        /// Four orientations that RandRot and RandRotForward pick from by seeded index; RandRot
        /// also uses the last entry as its blend target.
        /// </summary>
        public static readonly Quaternion[] Rotations = new Quaternion[]
        {
            MathUtil.ForwardRot,
            MathUtil.RightRot,
            MathUtil.LeftRot,
            MathUtil.BackRot,
        };
        private static readonly Handle<ParticleType> DamageParticle = new Handle<ParticleType>("prt_dmg_ship");
        private static readonly Handle<ParticleType> DamageDeathParticle = new Handle<ParticleType>("prt_dmg_fire");

        public WorldLocation Location;
        public Faction Faction;
        public SectionType SecType;
        public Building[] Buildings;
        /// <summary>
        /// Number of slots in Buildings used so far. GenerateBuilding writes slot TownSize and then
        /// increments it, and GetBuilding and AddFlags only scan below it.
        /// </summary>
        public int TownSize;
        public string Name;
        public int TimesExplored;

        public ShipSpec ShipForSale;
        public Spatial ParentSectorSpatial = new Spatial();
        public bool Visited;

        public bool BaseTown;

        /// <summary>
        /// While Generated is true, GenerateBuilding only moves props and keeps each slot's kind,
        /// stats, model, scale and tint. Positioned copies the last position argument, and
        /// FlagsAdded keeps AddFlags and RemoveFlags from acting twice in a row.
        /// </summary>
        public bool Generated;
        public bool Positioned;
        public bool FlagsAdded;
        public int Seed;

        /// <summary>
        /// Level appears in fortress names, and LevelPct scales fire damage and hit chance in
        /// UpdateAll. GenerateAndPosition sets both from the distance to the world centre, with
        /// capitals fixed at 20 and 1.
        /// </summary>
        public int Level = 1;
        public float LevelPct = 1f;
        public float TrueLevelPct = 1f;

        /// <summary>
        /// Attackable fortress buildings, added by GenerateBuilding on the first generation pass.
        /// UpdateAll, UpdateTown, Export and Import all walk this list in the same order, so both
        /// ends of a stream need the same list.
        /// </summary>
        public List<Building> TargetBuildings = new List<Building>(10);
        /// <summary>
        /// TownSubjugated tells whether every target building is knocked out. TownSubjugatedEvent
        /// is raised on the update where that becomes true and is cleared by EventLootOut, and
        /// StateChangeEventReady holds UpdateTown's dirty flag until Export clears it.
        /// </summary>
        public bool TownSubjugated;
        public bool TownSubjugatedEvent;
        public bool StateChangeEventReady;

        /// <summary>
        /// Collision rectangles are rebuilt on every generation pass. DockableArea is also where
        /// loot is dropped and where flavor locations fall back to.
        /// </summary>
        public List<OrientedRectangle> Collision = new List<OrientedRectangle>(10);
        public OrientedRectangle DockableArea = new OrientedRectangle();
        /// <summary>
        /// Holds the prop of each building slot at the same index as Buildings, filled once in the
        /// constructor.
        /// </summary>
        public List<PropEntity> Props = new List<PropEntity>(MaxTownSize);

        // Trade
        public int[] Store = new int[(int)Loot.MAX];
        /// <summary>
        /// Location-based price per loot type, set in the constructor; GetPurchasePrice and
        /// GetTradeInPrice scale it by the matching Store stock.
        /// </summary>
        public int[] TradePrice = new int[(int)Loot.MAX];

        /// <summary>
        /// TownPos and TownRot anchor the layout: GenerateBuilding rotates each local offset by
        /// TownRot and adds TownPos. TownDir is local +Y turned by TownRot, and
        /// SetTownFlavorLocations uses it to push walk-to points forward.
        /// </summary>
        public Vector3 TownPos = Vector3.Zero;
        public Quaternion TownRot = Quaternion.Identity;
        public Vector3 TownDir = Vector3.UnitY;

        /// <summary>
        /// Section index shifted left by eight bits, set in the constructor and compared with a
        /// spell target's InstanceID masked by SectionIDMask.
        /// </summary>
        public int SectionIDShifted = 0;
        /// <summary>
        /// Game time at which the next heal tick is due; UpdateTown moves it forward by
        /// HealTickLenth each time a tick fires.
        /// </summary>
        private float m_healTickGameTime;
        /// <summary>
        /// One counter for the whole town, shared by all its buildings in UpdateLocalTown.
        /// </summary>
        private float m_timeSinceDamageParticles;

        /// <summary>
        /// IDs of actors that cast foe spells at the town or were fired on by it. A tagged actor
        /// counts as hostile to a neutral town, the town is in combat while any tag is held, and
        /// the tags decide who receives loot.
        /// </summary>
        public Tagger TargetTags = new Tagger();

        /// <summary>
        /// Filled by Import from the network stream, where only each spell's type is read; Export
        /// writes those types back out.
        /// </summary>
        public Deque<SpellEvent> SpellsActive = new Deque<SpellEvent>(20);
        public bool InCombat = false;

        public int MapDiscoveryCount = 0;

        /// <summary>
        /// Walk-to points in front of the hall, inn and market, set by SetTownFlavorLocations after
        /// each generation.
        /// </summary>
        public Vector3 TradeLocation = new Vector3();
        public Vector3 InnLocation = new Vector3();
        public Vector3 HallLocation = new Vector3();

        /// <summary>
        /// Creates every slot up front and parents each prop under ParentSectorSpatial, so
        /// generation only fills and places existing slots. Prices are fixed from the town location
        /// before the layout is generated with position false, and the first heal tick is scheduled
        /// one HealTickLenth after the current game time.
        /// </summary>
        public Town(GameManager game, Terrain terrain, int seed, WorldLocation location, string name, Faction faction, SectionType secType)
        {
            Location = location;
            this.Faction = faction;
            this.SecType = secType;
            this.Name = name;

            // For example, SectionIdx 3 gives 0x300 (768), so any spell whose target InstanceID is
            // 0x03xx is claimed by this town in UpdateTown.
            SectionIDShifted = Location.SectionIdx << 8;

            Buildings = new Building[MaxTownSize];
            for (int i = 0; i < MaxTownSize; i++)
            {
                // Buildings[i] and Props[i] are created together here, which keeps the two
                // collections paired for GenerateBuilding when it reads Props[TownSize].
                Buildings[i] = new Building(this, game.PropFactory, i);
                Buildings[i].Prop.Spatial.Parent = ParentSectorSpatial;
                Props.Add(Buildings[i].Prop);
            }

            for (int i = 0; i < (int)Loot.MAX; i++)
            {
                Store[i] = 0;
                // location is passed by ref, so the value LootTable sees is the parameter copy,
                // not the Location field.
                TradePrice[i] = LootTable.GetPrice((Loot)i, ref location);
            }

            GenerateShipPurchasable();

            Seed = seed;
            // Passing position false leaves Positioned false and skips flag creation; a later call
            // with position true runs placement again and adds flags.
            GenerateAndPosition(game.World.Cloth, game.PropFactory, faction, secType, seed, terrain, false);

            m_healTickGameTime = game.RunTime.GameTime + HealTickLenth;
        }

        /// <summary>
        /// Empties the town for a section that holds no settlement. RemoveFlags reads Active and
        /// SpecificBuilding, so it runs before Buildings[i].Reset(). Clearing Generated and
        /// Positioned makes the next GenerateAndPosition build the layout from scratch.
        /// </summary>
        public void Reset(Faction faction, SectionType secType, ClothSystem cloth)
        {
            this.Faction = faction;
            this.SecType = secType;
            RemoveFlags(cloth);
            TownSize = 0;

            for (int i = 0; i < MaxTownSize; i++)
            {
                Buildings[i].Reset();
            }
            Seed = 0;
            Generated = false;
            Positioned = false;
            TargetBuildings.Clear();
            Collision.Clear();
        }

        /// <summary>
        /// Every building prop is parented to this spatial, so moving it moves the whole town at
        /// once.
        /// </summary>
        public void UpdateLocalLocation(Vector3 localLocation)
        {
            ParentSectorSpatial.Position = localLocation;
        }

        /// <summary>
        /// Seconds of game time between heal ticks in UpdateTown.
        /// </summary>
        public const float HealTickLenth = 1f;
        /// <summary>
        /// Runs once per frame over all towns: towns that have fortresses process their spells and
        /// state, then every player instance is checked against the town of its own section. For
        /// each ready fortress it picks cannon or bombard, checks range and the ship's capsize
        /// state, rolls a hit, and either casts a damaging spell or plays a splash near the ship.
        /// Each shot tags the player and uses up the building's ShotReady window.
        /// </summary>
        public static void UpdateAll(RunTime runTime, GameManager game, World world, Town[] towns)
        {
            for (int townIdx = 0; townIdx < towns.Length; townIdx++)
            {
                Town town = towns[townIdx];
                // Sections without fortresses, such as non-town sections after Reset, skip the
                // spell, heal and knockout pass.
                if (town.TargetBuildings.Count > 0)
                {
                    town.UpdateTown(runTime, game, world);
                }
            }

            // Towns can still fire on players when the player doesn't have the town in their active cache.
            SpellEventHandler spellEvents = world.SpellEvents;
            List<PlayerInstance> playerIs = world.AllPlayerInstances;
            for (int pCount = playerIs.Count, pIdx = 0; pIdx < pCount; pIdx++)
            {
                PlayerInstance playerI = playerIs[pIdx];
                WorldLocation playerLocation = playerI.Location;
                int towSectIdx = playerLocation.SectionIdx;
                // The town is looked up by the player's section index, so the towns array has to
                // be indexed by section.
                Town town = towns[towSectIdx];
                if (town.IsFriendly(playerI) == false)
                {
                    for (int bCount = town.TargetBuildings.Count, bIdx = 0; bIdx < bCount; bIdx++)
                    {
                        Building building = town.TargetBuildings[bIdx];
                        // A building fires only when it is up, its weapons are enabled and its
                        // ShotReady window is open.
                        if (building.KnockedOut == false && building.DisabledWeapons == false && building.ShotReady)
                        {
                            // The weapon is picked by a coin flip for every shot, and it sets the
                            // range test, hit chance, spell type and muzzle effect.
                            NestType towNestType = MathUtil.Rand() ? NestType.Cannon : NestType.Bombard;
                            Vector3 distance = building.Location.RelativePositionWrap(playerI.Location);
                            float distanceLength = distance.Length();
                            // Shots go out only inside the weapon's range and while the ship's
                            // CapsizePercent is under 0.25.
                            if (SpellProcessor.InRange(towNestType, distanceLength) && playerI.Ship.CapsizePercent < 0.25f)
                            {
                                WorldLocation sourceLoc = building.Location;
                                MathUtil.Normalize(ref distance);
                                // Muzzle point in units of the prop's bound radius: 1.25 forward,
                                // 0.5 to a random side and 0.1 up. With radius 4 that is 5
                                // forward, 2 sideways and 0.4 up.
                                Vector3 offset = (building.Prop.Spatial.Forward * 1.25f + building.Prop.Spatial.Right * MathUtil.RandSign() * 0.5f + building.Prop.Spatial.Up * 0.1f) * building.Prop.Bound.Radius;
                                sourceLoc.PositionInSection += offset;

                                // With LevelPct between 0 and 1 this gives 0.5 to 1.5; capitals,
                                // with LevelPct 1, fire at 1.5 times the building's cannon scale.
                                float levelScaler = town.LevelPct * 1f + 0.5f;

                                Quaternion rot = MathUtil.CreateRotation(ref distance, Vector3.UnitZ);
                                float towDmg = building.DamageCannonScale * levelScaler;
                                float towHitChance = building.HitChance(towNestType);
                                float rangeHitChance = SpellProcessor.CalcHitChance(towNestType, distanceLength, playerI.BaseDodgePercent);
                                // The level term maps levelScaler 0.5..1.5 to 0.875..1.125. With
                                // LevelPct 0.5, levelScaler is 1.0 and the factor is exactly 1, so
                                // totalHit is the product of the building and range chances.
                                float totalHit = towHitChance * rangeHitChance * (levelScaler * 0.25f + 0.75f);
                                bool hit = MathUtil.Rand(0f, 1f) < totalHit;
                                if (towNestType == NestType.Cannon)
                                {
                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_BunkerCannon, ref sourceLoc, ref rot);
                                    if (hit)
                                    {
                                        // Only a hit casts a spell; damage reaches the player
                                        // through the world spell queue.
                                        spellEvents.CastSpell(SpellEvent.Spell(SpellType.Cannon, building.GlobalID, playerI.GlobalID, 0f, 0f, 0, towDmg));
                                    }
                                    else
                                    {
                                        // A miss only shows a splash, in a random horizontal
                                        // direction pushed out to the ship's bound radius plus 2
                                        // from the player's position.
                                        Vector3 missOffset = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f);
                                        MathUtil.Normalize(ref missOffset);
                                        missOffset *= playerI.Ship.ShipProp.Bound.Radius + 2f;
                                        WorldLocation location = playerI.Location;
                                        location.PositionInSection += missOffset;
                                        world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_WaterImpactCannon, ref location, ref rot);
                                    }
                                }
                                else
                                {
                                    // Same flow as the cannon branch, but with the howitzer muzzle
                                    // effect and a Bombard spell on a hit.
                                    world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_BunkerHowitzer, ref sourceLoc, ref rot);
                                    if (hit)
                                    {
                                        spellEvents.CastSpell(SpellEvent.Spell(SpellType.Bombard, building.GlobalID, playerI.GlobalID, 0f, 0f, 0, towDmg));
                                    }
                                    else
                                    {
                                        Vector3 missOffset = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f);
                                        MathUtil.Normalize(ref missOffset);
                                        missOffset *= playerI.Ship.ShipProp.Bound.Radius + 2f;
                                        WorldLocation location = playerI.Location;
                                        location.PositionInSection += missOffset;
                                        world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_WaterImpactCannon, ref location, ref rot);
                                    }
                                }

                                // Agrro them.
                                town.TargetTags.Add(playerI.GlobalID);
                                // Tagging the player makes them hostile to a neutral town and
                                // keeps the town in combat. Clearing ShotReady limits each
                                // building to one shot per open window.
                                building.ShotReady = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Neutral targets and same-faction targets are always friendly. A neutral town is friendly
        /// to other factions until they are tagged, and a faction town is hostile to the other
        /// faction no matter what the tags say.
        /// </summary>
        public bool IsFriendly(Targetable target)
        {
            return (target.Faction == Faction.Neutral ||
                    (target.Faction == this.Faction) ||
                    (this.Faction == Faction.Neutral && !TargetTags.IsTagged(target.GlobalID)));
        }

        /// <summary>
        /// Claims spells aimed at this town from the shared world queue, then for each fortress
        /// applies knockout with hysteresis, heals on the timed tick, runs the shot window timer
        /// and processes or drops its spells. When every fortress is down it raises the subjugation
        /// event, drops loot if the local player is tagged and plays the victory effect. Any change
        /// found sets StateChangeEventReady for Export.
        /// </summary>
        public void UpdateTown(RunTime runTime, GameManager game, World world)
        {
            bool isDirty = false;
            int bCount = TargetBuildings.Count;

            // Incoming Spells
            Deque<SpellEvent> spellEventQueue = world.SpellEvents.EventsInDeque;
            // The count is captured once, so each entry is popped exactly once; entries for other
            // towns are pushed back and keep their relative order for the next town.
            for (int spellI = spellEventQueue.Count, i = 0; i < spellI; i++)
            {
                SpellEvent spell = spellEventQueue.PopFront();
                // For example, target InstanceID 0x0305 masked with 0xFF00 gives 0x0300, which
                // matches a town whose SectionIDShifted is 0x300.
                int targetTownIDMasked = spell.TargetID.InstanceID & SectionIDMask;
                if (targetTownIDMasked == SectionIDShifted)
                {
                    // Casting a foe spell at the town tags the caster, which makes them hostile to
                    // a neutral town and eligible for loot.
                    if (world.SpellMan.Spell(spell.Type).Targets == TargetableGroup.Foe)
                    {
                        TargetTags.Add(spell.CastingID);
                    }

                    // A claimed spell goes to every target building whose ID matches; if none
                    // matches, the spell is still gone from the world queue.
                    for (int buildingI = 0; buildingI < bCount; buildingI++)
                    {
                        Building building = TargetBuildings[buildingI];
                        if (building.GlobalID.ID == spell.TargetID.ID)
                        {
                            building.SpellsActive.PushBack(spell);
                        }
                    }

                    isDirty = true;
                }
                else
                {
                    spellEventQueue.PushBack(spell);
                }
            }

            // Update Buildings
            bool doTick = false;
            // Heal ticks use game time rather than summed frame time, so at most one tick fires
            // per update, however long the frame.
            if (m_healTickGameTime < runTime.GameTime)
            {
                doTick = true;
                m_healTickGameTime = runTime.GameTime + HealTickLenth;
            }

            bool everyoneKnockedOut = true;
            for (int buildingI = 0; buildingI < bCount; buildingI++)
            {
                Building building = TargetBuildings[buildingI];
                // Knockout uses hysteresis: a building goes down when either health drops to 0.001
                // or below, and comes back only once both are above 0.25.
                if (building.HealthPercent <= 0.001f || building.HealthInfantryPercent <= 0.001f)
                {
                    if (building.KnockedOut == false)
                    {
                        isDirty = true;
                        building.KnockedOut = true;
                    }
                }
                else if (building.HealthPercent > 0.25f && building.HealthInfantryPercent > 0.25f && building.KnockedOut)
                {
                    isDirty = true;
                    building.KnockedOut = false;
                }

                if (doTick && building.HealthPercent < 1f)
                {
                    isDirty = true;
                    // 0.002 per one-second tick is 0.2% a second; a building at zero needs about
                    // 126 ticks to pass the 0.25 revive line.
                    building.HealthPercent += 0.002f;
                    building.HealthInfantryPercent += 0.002f;
                }

                // The window period is 4 seconds while infantry health is above 0.5 and 6 seconds
                // otherwise.
                float shootTime = building.HealthInfantryPercent > 0.5f ? 4f : 6f;
                if (building.m_lastShootTime < shootTime)
                {
                    building.m_lastShootTime += runTime.FrameTime;
                }
                else
                {
                    // When the timer reaches the period, ShotReady flips and the timer restarts,
                    // so readiness alternates between open and closed periods; UpdateAll closes an
                    // open window early when it fires.
                    building.ShotReady = !building.ShotReady;
                    building.m_lastShootTime = 0f;
                }

                if (building.KnockedOut == false)
                {
                    // The call comes before "|| isDirty", so short-circuiting never skips it and
                    // any change it reports makes the state dirty.
                    isDirty = SpellProcessor.ProcessIncomingSpells(runTime,
                                                             world,
                                                             game.Scenarios.SpellLog,
                                                             building,
                                                             building,
                                                             true) || isDirty;
                    SpellProcessor.UpdateStats(building.GlobalID, building, true);
                }
                else
                {
                    // A knocked-out building drops every spell aimed at it and keeps the others in
                    // order, so effects don't pile up while it is down.
                    Deque<SpellEvent> buildingSpellEvents = building.SpellsActive;
                    for (int dCount = building.SpellsActive.Count, idx = 0; idx < dCount; idx++)
                    {
                        SpellEvent spell = buildingSpellEvents.PopFront();
                        if (spell.TargetID.ID != building.GlobalID.ID)
                        {
                            buildingSpellEvents.PushBack(spell);
                        }
                    }
                }

                // If the list is empty the flag stays true and the town counts as subjugated;
                // UpdateAll calls this only for towns with fortresses.
                everyoneKnockedOut = everyoneKnockedOut && building.KnockedOut;
            }

            // Only the update that turns subjugation on raises the event, plays the effect and
            // drops loot; later updates see TownSubjugated already true.
            if (everyoneKnockedOut && TownSubjugated == false)
            {
                isDirty = true;
                TownSubjugatedEvent = true;

                // Hand out loot
                GlobalID playerId = world.Player.GlobalID;
                // Loot is created locally only when the local player is tagged; other clients get
                // their loot through EventLootOut and EventLootIn.
                bool playerIsTagged = TargetTags.IsTagged(playerId);
                if (playerIsTagged)
                {
                    // Create Loot
                    CreateLoot(world, this);
                }
                world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_TownVictory, ref Location, ref TownRot);

            }
            TownSubjugated = everyoneKnockedOut;

            // Set from this update's changes alone, so it reflects the most recent update.
            StateChangeEventReady = isDirty;

            TargetTags.Update(runTime);

            bool inCombat = TargetTags.Count > 0;

            // The bell plays only when the town enters combat, not on leaving it.
            if (inCombat != InCombat)
            {
                InCombat = inCombat;
                if (inCombat) world.EffectsNetHandler.CreateFX(EffectsNetworkHandler.FXC_BellBattle, ref Location, ref TownRot);
            }
        }

        /// <summary>
        /// Emits smoke on the damaged fortresses of the town in the local section, pacing bursts
        /// with the town's shared timer.
        /// </summary>
        public static void UpdateLocalTown(RunTime runTime, GameManager game, World world)
        {
            int LocalSectionIdx = world.WorldOffset.SectionIdx;
            Town town = world.Towns[LocalSectionIdx];

            for (int bCount = town.TargetBuildings.Count, i = 0; i < bCount; i++)
            {
                Building building = town.TargetBuildings[i];

                float healthPercent = MathUtil.Min(building.HealthInfantryPercent, building.HealthPercent);
                // Takes the weaker of the two healths and doubles its loss: a minimum of 0.7 gives
                // 0.6, and 0.5 or lower gives 1. The 0.1 threshold starts smoke below 0.95 health.
                float healthDiff = MathUtil.Saturate((1f - healthPercent) * 2f);
                if (healthDiff > 0.1f) // 10%
                {
                    // The timer is shared and grows once per damaged building per frame, so
                    // several damaged buildings reach the threshold sooner, and after a reset only
                    // one building emits in that frame.
                    if (town.m_timeSinceDamageParticles > DamageParticleSeconds)
                    {
                        Vector4 tint = new Vector4(1f, 1f, 1f, healthDiff);
                        // At exactly zero health a fire particle is added and the smoke alpha is
                        // halved.
                        if (healthPercent == 0f)
                        {
                            world.Particles.CreateParticle(DamageDeathParticle, building.Spatial, 1.5f, tint);
                            tint.W = tint.W * 0.5f;
                        }
                        world.Particles.CreateParticle(DamageParticle, building.Spatial, 1.5f, tint);
                        town.m_timeSinceDamageParticles = 0f;
                    }
                    else
                    {
                        town.m_timeSinceDamageParticles += runTime.FrameTime;
                    }
                }
            }
        }

        /// <summary>
        /// state is true if any town has a pending change or subjugation; loot is true only when a
        /// subjugation event is pending, which also counts as a state change.
        /// </summary>
        public static void NeedsExport(Town[] towns, out bool state, out bool loot)
        {
            state = false;
            loot = false;

            for (int count = towns.Length, townI = 0; townI < count; townI++)
            {
                Town town = towns[townI];
                if (town.TownSubjugatedEvent)
                {
                    state = true;
                    loot = true;
                    // Stopping early is enough, because both outputs are already at their
                    // strongest value.
                    break;
                }
                if (town.StateChangeEventReady)
                {
                    state = true;
                }
            }
        }

        /// <summary>
        /// Each loot type gets (1 + Level) times a random value up to its rarity percent. For
        /// example, Level 10, rarity 0.4 and a roll of 0.3 give (int)(11 × 0.3) = 3.
        /// </summary>
        public static void SetLoot(Town town, ref LootBox loot)
        {
            float townLevel = town.Level;
            WorldLocation location = town.Location;
            for (int i = 0; i < (int)Loot.MAX; i++)
            {
                float howRare = LootTable.GetPricePercent((Loot)i, ref location);
                loot.LootCount[i] = (int)((1f + townLevel) * MathUtil.Rand(0f, howRare));
            }
        }

        public static void CreateLoot(World world, Town town)
        {
            // Capitals add four more boxes to the random count.
            int lootboxCount = MathUtil.Rand(1, 4);
            if (town.BaseTown) lootboxCount += 4;
            WorldLocation baseLocation = town.Location;
            // TownRot applied to +Y is the town's forward direction, scaled to 5, so boxes spread
            // up to 5 units along it.
            Vector3 up = Vector3.Transform(Vector3.UnitY, town.TownRot) * 5f;
            // Boxes start at the dock area centre pushed out by its forward vector, then scatter
            // up to half its side vector either way.
            baseLocation.PositionInSection = town.DockableArea.Position + town.DockableArea.Forward;
            for (int i = 0; i < lootboxCount; i++)
            {
                LootBox lootBox = LootBox.DefaultLoot;
                SetLoot(town, ref lootBox);
                WorldLocation location = baseLocation;
                location.PositionInSection += town.DockableArea.Side * MathUtil.Rand(-0.5f, 0.5f) + up * MathUtil.Rand(-1f, 1f);
                lootBox.Location = location;
                world.LootMan.AddLootBox(lootBox);
            }
        }

        /// <summary>
        /// For each town with a pending subjugation it writes the town index, the tag count and
        /// each tag ID as Int32, then a fixed end marker that EventLootIn stops on.
        /// </summary>
        public static void EventLootOut(BinaryWriter bw, Town[] towns)
        {
            for (int count = towns.Length, townI = 0; townI < count; townI++)
            {
                Town town = towns[townI];
                if (town.TownSubjugatedEvent)
                {
                    bw.Write(townI);

                    int tagCount = town.TargetTags.Count;
                    bw.Write(tagCount);
                    for (int tagI = 0; tagI < tagCount; tagI++)
                    {
                        bw.Write(town.TargetTags.GetTag(tagI).ID);
                    }
                }
                // The event flag is cleared on every town, whether or not it was written.
                town.TownSubjugatedEvent = false;
            }

            bw.Write((int)16777215);
        }

        /// <summary>
        /// Reads entries until the end marker; the local player gets loot for a town whose tag list
        /// contains their ID.
        /// </summary>
        public static void EventLootIn(BinaryReader br, Town[] towns, World world)
        {
            GlobalID playerId = world.Player.GlobalID;

            for (int townI = br.ReadInt32(); townI != 16777215; townI = br.ReadInt32())
            {
                int tagCount = br.ReadInt32();
                // Find if we have a tag.
                bool playerIsTagged = false;
                for (int tagI = 0; tagI < tagCount; tagI++)
                {
                    int id = br.ReadInt32();
                    if (id == playerId.ID)
                    {
                        playerIsTagged = true;
                    }
                }
                // All tags are read before the range check, so an entry with a bad index is
                // skipped without misaligning the stream.
                if (playerIsTagged && townI >= 0 && townI < towns.Length)
                    CreateLoot(world, towns[townI]);
            }
        }

        /// <summary>
        /// For each town with a pending change it writes a ushort index, the subjugated flag, every
        /// target building's own data, a one-byte spell count and one byte per spell type, then a
        /// ushort end marker matched by Import.
        /// </summary>
        public static void Export(BinaryWriter bw, Town[] towns)
        {
            for (int count = towns.Length, townI = 0; townI < count; townI++)
            {
                Town town = towns[townI];
                if (town.StateChangeEventReady)
                {
                    bw.Write((ushort)townI);
                    bw.Write(town.TownSubjugated);

                    List<Building> buildings = town.TargetBuildings;
                    int bmax = buildings.Count;
                    for (int building = 0; building < bmax; building++)
                    {
                        buildings[building].Export(bw);
                    }

                    int sCount = town.SpellsActive.Count;
                    bw.Write((byte)sCount);
                    for (int i = 0; i < sCount; i++)
                    {
                        bw.Write((byte)town.SpellsActive[i].Type);
                    }
                }
                // Cleared on every town, so only changes since the last export are sent next time.
                town.StateChangeEventReady = false;
            }
            bw.Write((ushort)1337);
        }

        /// <summary>
        /// Reads the stream Export writes until its end marker. Building data is read once per
        /// local target building, so both sides need the same TargetBuildings count for the stream
        /// to stay aligned.
        /// </summary>
        public static void Import(BinaryReader br, Town[] towns)
        {

            int townIdx = (int)br.ReadUInt16();
            int count = 0;
            while (townIdx != 1337)
            {
                // An index past the array stops reading, and the rest of the stream is left
                // unread.
                if (townIdx >= towns.Length)
                {
                    break;
                }
                Town town = towns[townIdx];
                town.TownSubjugated = br.ReadBoolean();
                List<Building> buildings = town.TargetBuildings;
                int bmax = buildings.Count;
                for (int building = 0; building < bmax; building++)
                {
                    buildings[building].Import(br);
                }

                // Only the type is filled in; the other fields keep the values of a new
                // SpellEvent.
                SpellEvent spell = new SpellEvent();
                // The incoming list replaces the town's active spells instead of adding to them.
                town.SpellsActive.Clear();
                for (int i = br.ReadByte(), spellI = 0; spellI < i; spellI++)
                {
                    spell.Type = (SpellType)br.ReadByte();
                    town.SpellsActive.PushBack(spell);
                }
                townIdx = br.ReadUInt16();
                count++;
            }
        }

        /// <summary>
        /// Finds a shoreline start point: capitals search along the direction from the world centre
        /// to the section, and other sections search along the opposite direction.
        /// </summary>
        public static Vector3 StartPos(Terrain terrain, SectionType secType, WorldLocation loc)
        {
            bool capital = false;
            switch (secType)
            {
                case SectionType.Base1:             capital = true; break;
                case SectionType.Base2:             capital = true; break;
                case SectionType.BaseA:             capital = true; break;
                case SectionType.BaseB:             capital = true; break;
                case SectionType.OpenWater:                         break;
                case SectionType.ClosedWater:                       break;
                case SectionType.ConstIsland:                       break;
                case SectionType.GreatStorm:                        break;
                case SectionType.GeneratedIslandNeutral:            break;
                case SectionType.GeneratedIslandAlpha:              break;
                case SectionType.GeneratedIslandBeta:               break;
                case SectionType.GeneratedReef:                     break;
                case SectionType.GeneratedIslandDeserted:           break;
                case SectionType.GeneratedEncounter:                break;
            }

            Vector3 dir = WorldLocation.CenterOfTheWorld.RelativePositionWrap(loc);
            if (capital == false)
            {
                dir = -dir;
            }
            return StartPos(terrain, dir);
        }

        /// <summary>
        /// Starts at the section edge along dir and steps inward by 2% of the half width, up to 50
        /// steps, until the terrain is above zero. It then steps back outward by 0.2%, up to 10
        /// steps, until the point is no longer above zero. With half width 1000 the steps are 20
        /// and 2 units, and 50 steps can reach the section centre.
        /// </summary>
        public static Vector3 StartPos(Terrain terrain, Vector3 dir)
        {
            MathUtil.Normalize(ref dir);
            Vector3 start = dir * WorldLocation.SectionHalfWidth;
            float distanceChunk = WorldLocation.SectionHalfWidth * 0.02f;
            Vector3 bigPushForward = dir * distanceChunk;
            for (int i = 0; i < 50; i++)
            {
                terrain.GetSmoothHeight(start);
                if (terrain.GetSmoothHeight(start) > 0f)
                {
                    break;
                }
                else
                {
                    // Push us into the island, don't start on top of the water!
                    start -= bigPushForward;
                }
            }

            Vector3 smallPushBackward = dir * 0.1f * distanceChunk;
            for (int i = 0; i < 10; i++)
            {
                terrain.GetSmoothHeight(start);
                if (terrain.GetSmoothHeight(start) <= 0f)
                {
                    break;
                }
                else
                {
                    // Push us back toward the land edge.
                    start += smallPushBackward;
                }
            }

            return start;
        }

        /// <summary>
        /// Returns the nearest active placed building of the given kind, or null. The starting
        /// bound of 25,000,000 is a squared distance, so buildings 5000 or more units away are
        /// never chosen.
        /// </summary>
        public Building GetBuilding(Vector3 position, BuildingTypes type)
        {
            Building bestBuilding = null;
            float bestDist = 25 * 1000 * 1000;
            for (int i = 0; i < TownSize; i++)
            {
                Building building = Buildings[i];
                if (building.Active && building.BuildingKind == type)
                {
                    float distSquared = (building.Prop.Spatial.Position - position).LengthSquared();
                    if (distSquared < bestDist)
                    {
                        bestBuilding = building;
                        bestDist = distSquared;
                    }
                }
            }
            return bestBuilding;
        }
        /// <summary>
        /// Same nearest search as above, matching the specific building instead of the building
        /// kind.
        /// </summary>
        public Building GetBuilding(Vector3 position, SpecificBuildings type)
        {
            Building bestBuilding = null;
            float bestDist =  25 * 1000 * 1000;
            for (int i = 0; i < TownSize; i++)
            {
                Building building = Buildings[i];
                if (building.Active && building.SpecificBuilding == type)
                {
                    float distSquared = (building.Prop.Spatial.Position - position).LengthSquared();
                    if (distSquared < bestDist)
                    {
                        bestBuilding = building;
                        bestDist = distSquared;
                    }
                }
            }
            return bestBuilding;
        }

        /// <summary>
        /// Stock lowers the price by 1% per unit, clamped between 0.5 and 3 times, then rounds to
        /// nearest. Price 100 with stock 20 gives 0.8 and 80; stock 50 or more stays at 50; stock
        /// −150 gives 250.
        /// </summary>
        public int GetPurchasePrice(Loot item)
        {
            int stock = Store[(int)item];
            float scaler = -stock / 100f + 1;
            scaler = MathUtil.Clamp(scaler, 0.5f, 3f);
            return (int)(TradePrice[(int)item] * scaler + 0.5f);
        }

        /// <summary>
        /// Uses the same stock scaling and then takes 90% with truncation: price 100 and stock 20
        /// give (int)(100 × 0.8 × 0.9) = 72.
        /// </summary>
        public int GetTradeInPrice(Loot item)
        {
            int stock = Store[(int)item];
            float scaler = -stock / 100f + 1;
            scaler = MathUtil.Clamp(scaler, 0.5f, 3f);
            return (int)(TradePrice[(int)item] * scaler * 0.9f);
        }
        public int GetBasePrice(Loot item)
        {
            return LootTable.BasePrice[(int)item];
        }
        /// <summary>
        /// PlayerItems values index the same BasePrice table as Loot values.
        /// </summary>
        public int GetBasePrice(PlayerItems item)
        {
            return LootTable.BasePrice[(int)item];
        }

        /// <summary>
        /// Picks a seeded orientation and blends it up to 1% toward that orientation combined with
        /// Rotations[3], giving each building a slight seeded variation.
        /// </summary>
        public Quaternion RandRot(int seed)
        {
            int rotIdx = MathUtil.Rand(seed++, 0, 3);
            Quaternion rot = Quaternion.Lerp(Rotations[rotIdx],
                Rotations[rotIdx] * Rotations[3],
                MathUtil.Rand(seed++, 0f, 0.01f));
            return rot;
        }

        /// <summary>
        /// Same seeded index choice as RandRot, without the blend.
        /// </summary>
        public Quaternion RandRotForward(int seed)
        {
            int rotIdx = MathUtil.Rand(seed++, 0, 3);
            return Rotations[rotIdx];
        }

        /// <summary>
        /// Catamaran on the first coin flip, otherwise frigate on the second, otherwise galleon;
        /// the current ShipForSale is passed to CreateShip.
        /// </summary>
        public void GenerateShipPurchasable()
        {
            if (MathUtil.Rand())
                ShipForSale = ShipSpec.CreateShip(ShipClass.Catamaran, ShipForSale);
            else if (MathUtil.Rand())
                ShipForSale = ShipSpec.CreateShip(ShipClass.Frigate, ShipForSale);
            else
                ShipForSale = ShipSpec.CreateShip(ShipClass.Galleon, ShipForSale);
        }

        /// <summary>
        /// ShipForSale is null after a purchase until GenerateShipPurchasable runs again.
        /// </summary>
        public void BuyShip(Character character)
        {
            character.AddShip(ShipForSale);
            ShipForSale = null;
        }

        /// <summary>
        /// Puts the town at the shoreline start point. The horizontal direction from the section
        /// centre to that point becomes the facing, and the town is moved 5 units back along it.
        /// </summary>
        public void GeneratePosition(int seed, Terrain terrain)
        {
            Vector3 position = StartPos(terrain, SecType, Location);

            Vector3 up = position;
            up.Z = 0f;
            MathUtil.Normalize(ref up);
            Quaternion rotation = MathUtil.CreateRotation(ref up, Vector3.UnitZ);

            TownPos = position - up * 5f;
            TownRot = rotation;
            TownDir = Vector3.Transform(Vector3.UnitY, rotation);
        }

        /// <summary>
        /// Rotates the local offset and rotation by the town's, then sets a fixed Z instead of
        /// sampling terrain.
        /// </summary>
        public Building GenerateBuilding(PropFactory factory, BuildingTypes kind, SpecificBuildings building, Vector3 pos, Quaternion buildingRot, float height)
        {
            buildingRot = TownRot * buildingRot;
            pos = TownPos + Vector3.Transform(pos, TownRot);
            pos.Z = height;
            return GenerateBuilding(factory, kind, building, pos, buildingRot);
        }

        /// <summary>
        /// Like the height overload, but Z follows the terrain height, kept at zero or above.
        /// </summary>
        public Building GenerateBuilding(PropFactory factory, BuildingTypes kind, SpecificBuildings building, Vector3 pos, Quaternion buildingRot, Terrain terrain)
        {
            buildingRot = TownRot * buildingRot;
            pos = TownPos + Vector3.Transform(pos, TownRot);
            pos.Z = Math.Max(terrain.GetSmoothHeight(pos), 0f);
            return GenerateBuilding(factory, kind, building, pos, buildingRot);
        }

        /// <summary>
        /// Fills the next free slot, places its prop and returns the building, or null when all
        /// MaxTownSize slots are taken. The building's identity, stats, model, scale and tint are
        /// set only on the first generation pass; later passes only move the slot, so the same call
        /// order has to be repeated for each slot to keep its building.
        /// </summary>
        public Building GenerateBuilding(PropFactory factory, BuildingTypes kind, SpecificBuildings building, Vector3 pos, Quaternion rot)
        {
            // Alpha buildings lean warm and Beta buildings lean cool; other factions keep white.
            Vector4 factionTint = new Vector4(1.0f, 1.0f, 1.0f, 1.0f);
            if (this.Faction == Faction.Alpha)
            {
                factionTint = new Vector4(1.0f, 0.90f, 0.85f, 1.0f);
            }
            else if (this.Faction == Faction.Beta)
            {
                factionTint = new Vector4(0.85f, 0.90f, 1.0f, 1.0f);
            }

            if (TownSize < MaxTownSize)
            {
                int idx = TownSize;
                Building bldg = Buildings[idx];
                PropEntity prop = Props[idx];

                WorldLocation buildLoc = bldg.Location;
                buildLoc.PositionInSection = pos;
                bldg.BuildingLocation = buildLoc;

                prop.Visible = true;
                prop.Spatial.Position = pos;
                prop.Spatial.Rotation = rot;

                if (Generated == false)
                {
                    bldg.Active = true;
                    // Fortresses become attack targets and are named by join order. At Level 10
                    // the first gets offset −1 and "Emplacement Level 9", the second "Emplacement
                    // Level 10".
                    bool attackable = kind == BuildingTypes.Fortress;
                    if (attackable)
                    {
                        TargetBuildings.Add(bldg);
                        string name = EmplacementNames[TargetBuildings.Count - 1];
                        int buildingLevel = Level + EmplacementLevelOffsets[TargetBuildings.Count - 1];
                        name = name + " Level " + buildingLevel;
                        bldg.SetStats(name, 600f);
                    }
                    bldg.Attackable = attackable;
                    bldg.BuildingKind = kind;
                    bldg.SpecificBuilding = building;

                    // The prop model is picked by the SpecificBuilding value, so BuildingPropNames
                    // has to follow that enumeration's order.
                    factory.Swap(prop, Building.BuildingPropNames[(int)building]);

                    float heightMod = 1;
                    float floorMod = 1;
                    float depthMod = 1;
                    Vector4 tint = new Vector4(0.5f, 0.5f, 0.5f, 1f);
                    // Docks, dock details and the great hall keep unit scale and get the full
                    // faction tint on the grey base.
                    if (kind == BuildingTypes.Dock ||
                        kind == BuildingTypes.DockDetail ||
                        building == SpecificBuildings.GreatHall)
                    {
                        heightMod = 1;
                        floorMod = 1;
                        depthMod = 1;
                        tint = tint * factionTint;
                    }
                    else
                    {
                        // Regular building.
                        depthMod = MathUtil.Rand(0.95f, 1.05f);
                        heightMod = MathUtil.Rand(0.90f, 1.05f);
                        floorMod = MathUtil.Rand(0.90f, 1.05f);
                        // Bunkers replace the random scale with a fixed, larger one.
                        if (building == SpecificBuildings.Bunker)
                        {
                            heightMod = 2f;
                            floorMod = 2f;
                            depthMod = 1.5f;
                        }
                        tint = tint * new Vector4(MathUtil.Rand(0.95f, 1f), MathUtil.Rand(0.95f, 1f), MathUtil.Rand(0.95f, 1f), 1f);
                        // Blends toward the squared faction tint by a random amount; for Alpha the
                        // squared tint is (1, 0.81, 0.7225, 1).
                        tint = tint * Vector4.Lerp(Vector4.One, factionTint * factionTint, MathUtil.Rand(0f, 1f));
                    }
                    float scaleMod = 1f;
                    // Scale order is depth in X, floor in Y and height in Z.
                    prop.Spatial.Scale = new Vector3(depthMod * scaleMod, floorMod, heightMod);
                    prop.Tint = tint;
                }

                TownSize++;
                return bldg;
            }
            return null;
        }
        /// <summary>
        /// Clearing FlagsAdded first forces AddFlags to run.
        /// </summary>
        public void ReaddFlags(ClothSystem cloth)
        {
            FlagsAdded = false;
            RemoveFlags(cloth);
            AddFlags(cloth);
        }
        /// <summary>
        /// Scans all MaxTownSize slots, not only the first TownSize, so it still finds bunkers
        /// after TownSize changes.
        /// </summary>
        private void RemoveFlags(ClothSystem cloth)
        {
            if (FlagsAdded)
            {
                FlagsAdded = false;
                for (int i = 0; i < MaxTownSize; i++)
                {
                    if (Buildings[i].Active && Buildings[i].SpecificBuilding == SpecificBuildings.Bunker)
                    {
                        cloth.Remove(Buildings[i].Prop.Spatial);
                    }
                }
            }
        }
        /// <summary>
        /// Adds one faction flag to each active bunker. The cloth anchor starts 2.25 up, its
        /// expanded bounds start 0.75 higher, and both extend 2.5 along local Y.
        /// </summary>
        private void AddFlags(ClothSystem cloth)
        {
            if (FlagsAdded == false)
            {
                FlagsAdded = true;
                // Create Flags
                Vector3 min = Vector3.UnitZ * 2.25f;
                Vector3 expandedMin = min + Vector3.UnitZ * 0.75f;
                Vector3 max = min + Vector3.UnitY * 2.5f;
                Vector3 expandedMax = expandedMin + Vector3.UnitY * 2.5f;
                for (int i = 0; i < TownSize; i++)
                {
                    if (Buildings[i].Active && Buildings[i].SpecificBuilding == SpecificBuildings.Bunker)
                    {
                        PropEntity prop = Buildings[i].Prop;
                        Handle<Material> flagMat = FlagFactionMaterial[(int)this.Faction];
                        cloth.Add(prop.Spatial,
                                  ClothType.Flag,
                                  flagMat,
                                  expandedMin, expandedMax,
                                  min, max);
                    }
                }
            }
        }

        /// <summary>
        /// Scales a seeded roll in 0..1 by chance and picks Market above 0.5. So chance 2 gives a
        /// market when the roll is above 0.25, chance 1 above 0.5 and chance 0.75 above about
        /// 0.667.
        /// </summary>
        private SpecificBuildings RandomDowntown(int seed, float chance)
        {
            chance *= MathUtil.Rand(seed, 0f, 1f);
            if (chance > 0.5f)
            {
                return SpecificBuildings.Market;
            }
            else
            {
                return SpecificBuildings.Inn;
            }
        }

        /// <summary>
        /// Gap used around a building when laying out rows; docks, bunkers and any other kind get
        /// zero.
        /// </summary>
        private float Spacing(SpecificBuildings building)
        {
            float value = 0;
            switch (building)
            {
                case SpecificBuildings.GreatHall:                       value = 20f; break;
                case SpecificBuildings.Market:                          value = 10f; break;
                case SpecificBuildings.Inn:                             value = 8f; break;
                case SpecificBuildings.House:                           value = 6f; break;
                case SpecificBuildings.Dock_Capital:                                break;
                case SpecificBuildings.Dock_Capital_Detail:                         break;
                case SpecificBuildings.Dock_Traditional:                            break;
                case SpecificBuildings.Dock_Traditional_Detail:                     break;
                case SpecificBuildings.Bunker:                                      break;
                case SpecificBuildings.MAX:                                         break;
                default:                                                            break;
            }
            return value;
        }

        /// <summary>
        /// Lists the section types that carry a settlement; any other value, or one missing from
        /// the switch, counts as no town.
        /// </summary>
        public bool IsTown()
        {
            // am I  city or not?
            bool isTown = false;
            switch (SecType)
            {
                case SectionType.Base1:                 isTown = true; break;
                case SectionType.Base2:                 isTown = true; break;
                case SectionType.BaseA:                 isTown = true; break;
                case SectionType.BaseB:                 isTown = true; break;
                case SectionType.GeneratedIslandNeutral:isTown = true; break;
                case SectionType.GeneratedIslandAlpha:  isTown = true; break;
                case SectionType.GeneratedIslandBeta:   isTown = true; break;
                case SectionType.OpenWater:                            break;
                case SectionType.ClosedWater:                          break;
                case SectionType.ConstIsland:                          break;
                case SectionType.GeneratedReef:                        break;
                case SectionType.GeneratedIslandDeserted:              break;
                case SectionType.GeneratedEncounter:                   break;
            }
            return isTown;
        }

        /// <summary>
        /// Sets faction, type, capital status and level, then either builds the town layout or
        /// resets the town for sections without one. The layout runs again whenever the town is not
        /// both generated and positioned; once Generated is set, that rerun only moves the slots,
        /// in the same order. With position true it also rebuilds the flags.
        /// </summary>
        public void GenerateAndPosition(ClothSystem cloth,
                                        PropFactory factory,
                                        Faction faction,
                                        SectionType secType,
                                        int seed,
                                        Terrain terrain,
                                        bool position)
        {


            this.Faction = faction;
            this.SecType = secType;

            // am I  city or not?
            bool isTown = IsTown();

            BaseTown = SecType == SectionType.Base1 ||
                       SecType == SectionType.Base2 ||
                       SecType == SectionType.BaseA ||
                       SecType == SectionType.BaseB;

            if (BaseTown)
            {
                Level = 20; // full difficulty!
                LevelPct = 1f;
                TrueLevelPct = 0f; // they don't get bonus xp for capitals.
            }
            else
            {
                // Distance from the world centre in section units, less half a section, divided by
                // the world half length and clamped to 0..1.
                float distFromCenterPct = Location.RelativePositionInSectionUnitsWrap(WorldLocation.CenterOfTheWorld).Length() - 0.5f;
                distFromCenterPct = MathUtil.Saturate(distFromCenterPct / WorldLocation.WorldHalfLengthInSections);
                // The seed offset of −2..+1 is added after the clamp, so Level can leave 1..20.
                // For example, a fraction of 0.5 gives 10, and seed 7 adds 7 % 4 − 2 = +1 for
                // Level 11.
                Level = MathUtil.Clamp((int)(distFromCenterPct * 20f), 1, 20) + (seed % 4 - 2);
                LevelPct = distFromCenterPct;
                TrueLevelPct = distFromCenterPct;
            }
            

            if (isTown)
            {
                // Generate Town!
                if (Positioned == false || Generated == false)
                {
                    // Starting TownSize at zero makes GenerateBuilding reuse the slots from the
                    // first one in the same order.
                    TownSize = 0;
                    GenerateShipPurchasable();
                    // The layout uses the current TownPos and TownRot, so GeneratePosition has to
                    // have run for the town to sit at its shoreline spot.
                    GenerateAndPosition(factory, seed, 0, this.Faction, terrain, TownPos, TownRot);
                    Generated = true;
                    Positioned = position;
                }

                if (position)
                {
                    RemoveFlags(cloth);
                    AddFlags(cloth);
                }
                // Runs after the layout so GetBuilding sees the placed hall, inn and market.
                SetTownFlavorLocations();
            }
            else
            {
                Reset(faction, secType, cloth);
            }
        }

        /// <summary>
        /// Finds the hall, inn and market nearest the dock area and puts each walk-to point 10
        /// units forward of it, or at the dock area centre when the building is missing.
        /// </summary>
        private void SetTownFlavorLocations()
        {
            Vector3 position = DockableArea.Position;
            Building hall = GetBuilding(position, SpecificBuildings.GreatHall);
            if (hall != null)
            {
                HallLocation = hall.BuildingLocation.PositionInSection + TownDir * 10f;
            }
            else
            {
                HallLocation = position;
            }

            Building inn = GetBuilding(position, SpecificBuildings.Inn);
            if (inn != null)
            {
                InnLocation = inn.BuildingLocation.PositionInSection + TownDir * 10f;
            }
            else
            {
                InnLocation = position;
            }

            Building market = GetBuilding(position, SpecificBuildings.Market);
            if (market != null)
            {
                TradeLocation = market.BuildingLocation.PositionInSection + TownDir * 10f;
            }
            else
            {
                TradeLocation = position;
            }
        }

        /// <summary>
        /// Lays out the town in a fixed order: collision and dock area, docks, hall and first
        /// market row, front bunkers, then capital extras or the small-town row, then two rings of
        /// houses. Slot order follows call order, and the seeded counter advances in the same
        /// sequence, so repeating a seed gives the same layout.
        /// </summary>
        private void GenerateAndPosition(PropFactory factory,
                                         int seed,
                                         int devLevel, // 0 for none.
                                         Faction faction,
                                         Terrain terrain,
                                         Vector3 townPos,
                                         Quaternion townRot)
        {
            Collision.Clear();

            // Each seeded call takes the next counter value, keeping every pick in the layout
            // deterministic for a given seed.
            int i = seed + 1;// Seed + 1 so dev levels (and positions) aren't lock stepped!


            // Pick the Main Building 1st.
            Vector3 initialPos = townPos;

            SpecificBuildings dock = SpecificBuildings.Dock_Traditional;
            SpecificBuildings dockDetail = SpecificBuildings.Dock_Traditional_Detail;

            // Capitals get a wider and deeper front for the collision strip and dock area.
            float capitalWidth = BaseTown ? 53f * 2f : 40f * 2f;
            float capitalDepth = BaseTown ? 25f * 2f : 15f * 2f;


            // The dock area is centred 25 units forward of the anchor, sized from capitalDepth and
            // 45.
            DockableArea = new OrientedRectangle(capitalDepth, 45f, townRot, townPos + Vector3.Transform(new Vector3(0f, 25f, 0f), townRot));
            Collision.Add(new OrientedRectangle(capitalWidth, 14f, townRot, townPos));

            // Point 50 units ahead of the anchor where the bunker collision boxes sit.
            Vector3 bunkersForward = townPos + Vector3.Transform(new Vector3(0f, 50f, 0f), townRot);
            if (BaseTown)
            {
                dock = SpecificBuildings.Dock_Capital;
                dockDetail = SpecificBuildings.Dock_Capital_Detail;

                Vector3 toFortFar = Vector3.Transform(new Vector3(37f, 0f, 0f), townRot);
                Vector3 toFortClose = Vector3.Transform(new Vector3(35f, 0f, 0f), townRot);

                Collision.Add(new OrientedRectangle(5f, 50f, townRot, townPos));
                Collision.Add(new OrientedRectangle(4f, 50f, townRot, townPos + toFortFar));
                Collision.Add(new OrientedRectangle(4f, 50f, townRot, townPos - toFortFar));
                Collision.Add(new OrientedRectangle(9f, 2f, townRot, bunkersForward));
                Collision.Add(new OrientedRectangle(6f, 2f, townRot, bunkersForward + toFortClose));
                Collision.Add(new OrientedRectangle(6f, 2f, townRot, bunkersForward - toFortClose));
            }
            else
            {
                Vector3 toFortFar = Vector3.Transform(new Vector3(22f, 0f, 0f), townRot);
                Vector3 toFortClose = Vector3.Transform(new Vector3(18f, 0f, 0f), townRot);

                Collision.Add(new OrientedRectangle(4f, 50f, townRot, townPos + toFortFar));
                Collision.Add(new OrientedRectangle(4f, 50f, townRot, townPos - toFortFar));
                Collision.Add(new OrientedRectangle(5f, 2f, townRot, bunkersForward + toFortClose));
                Collision.Add(new OrientedRectangle(5f, 2f, townRot, bunkersForward - toFortClose));
            }

            // Both dock pieces go exactly at the anchor with the town's rotation, through the
            // overload that takes a world position.
            GenerateBuilding(factory, BuildingTypes.Dock, dock, initialPos, townRot);
            GenerateBuilding(factory, BuildingTypes.DockDetail, dockDetail, initialPos, townRot);

            // Start points of the market rows, in local units: X to the sides, negative Y inland.
            Vector3 townDirLeft  = new Vector3(-20f,  -5, 0f);
            Vector3 townDirRight = new Vector3(20f,   -5, 0f);
            Vector3 townUpRight  = new Vector3(-20f, -20, 0f);
            Vector3 townUpLeft   = new Vector3(20f,  -20, 0f);

            float housingDistance = BaseTown ? 70f : 50f;

            //
            // Town Hall on the Docks!
            //
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.GreatHall, new Vector3(0, -30, 0), Rotations[0], FlavorHeight);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Market, townDirLeft, RandRot(i++), FlavorHeight);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Market, townDirRight, RandRot(i++), FlavorHeight);

            // After each placement the row end moves outward by the building's gap, so the next
            // building starts clear of it: −20 becomes −30 after a market.
            townDirLeft.X = townDirLeft.X - Spacing(SpecificBuildings.Market);
            townDirRight.X = townDirRight.X + Spacing(SpecificBuildings.Market);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Market, townUpRight, RandRot(i++), FlavorHeight);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Market, townUpLeft, RandRot(i++), FlavorHeight);

            townUpRight.X = townUpRight.X - Spacing(SpecificBuildings.Market);
            townUpLeft.X = townUpLeft.X + Spacing(SpecificBuildings.Market);

            GenerateBuilding(factory, BuildingTypes.Flavor, RandomDowntown(i++, 2f), new Vector3(-5, -40, 0f), RandRot(i++), FlavorHeight);
            GenerateBuilding(factory, BuildingTypes.Flavor, RandomDowntown(i++, 2f), new Vector3(5, -40, 0f), RandRot(i++), FlavorHeight);


            float wallHeight = 4.5f;
            float bunkerForward = 10f;

            // Front bunkers sit 10 units forward at fixed height 4.5; they are the town's first
            // target buildings.
            GenerateBuilding(factory, BuildingTypes.Fortress, SpecificBuildings.Bunker, new Vector3(-9.5f, bunkerForward, 0f), Rotations[0], wallHeight);
            GenerateBuilding(factory, BuildingTypes.Fortress, SpecificBuildings.Bunker, new Vector3(9.5f, bunkerForward, 0f), Rotations[0], wallHeight);

            if (BaseTown)
            {
                // Capitals add an outer pair, which gives four targets and uses the first four
                // level offsets.
                GenerateBuilding(factory, BuildingTypes.Fortress, SpecificBuildings.Bunker, new Vector3(-46f, bunkerForward, 0f), Rotations[0], wallHeight);
                GenerateBuilding(factory, BuildingTypes.Fortress, SpecificBuildings.Bunker, new Vector3(46f, bunkerForward, 0f), Rotations[0], wallHeight);

                //
                // Upper Right West Town
                //
                SpecificBuildings marketL = RandomDowntown(i++, 1);
                SpecificBuildings marketR = RandomDowntown(i++, 1);

                // The gap is added before and after each placement. If marketL is a market, the
                // left row end moves from −30 to −40, the building sits at −40, and the next one
                // starts from −50.
                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, marketL, townDirLeft, RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, marketR, townDirRight, RandRot(i++), FlavorHeight);

                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                marketL = RandomDowntown(i++, 0.75f);
                marketR = RandomDowntown(i++, 0.75f);

                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, marketL, townDirLeft, RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, marketR, townDirRight, RandRot(i++), FlavorHeight);

                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                marketL = RandomDowntown(i++, 0.75f);
                marketR = RandomDowntown(i++, 0.75f);

                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, marketL, townDirLeft, RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, marketR, townDirRight, RandRot(i++), FlavorHeight);

                townDirLeft.X = townDirLeft.X - Spacing(marketL);
                townDirRight.X = townDirRight.X + Spacing(marketR);

                marketL = RandomDowntown(i++, 1);
                marketR = RandomDowntown(i++, 1);

                townUpRight.X = townUpRight.X - Spacing(marketL);
                townUpLeft.X = townUpLeft.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, marketL, townUpRight, RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, marketR, townUpLeft, RandRot(i++), FlavorHeight);

                townUpRight.X = townUpRight.X - Spacing(marketL);
                townUpLeft.X = townUpLeft.X + Spacing(marketR);

                marketL = RandomDowntown(i++, 0.75f);
                marketR = RandomDowntown(i++, 0.75f);

                townUpRight.X = townUpRight.X - Spacing(marketL);
                townUpLeft.X = townUpLeft.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, marketL, townUpRight, RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, marketR, townUpLeft, RandRot(i++), FlavorHeight);

                townUpRight.X = townUpRight.X - Spacing(marketL);
                townUpLeft.X = townUpLeft.X + Spacing(marketR);

                GenerateBuilding(factory, BuildingTypes.Flavor, RandomDowntown(i++, 2f), new Vector3(-15, -40, 0f), RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, RandomDowntown(i++, 2f), new Vector3(15, -40, 0f), RandRot(i++), FlavorHeight);

            }
            else
            {
                // Smaller towns place two inns and two houses at fixed spots instead of the
                // capital's extra rows.
                GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Inn, new Vector3(-30, -10, 0f), RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.Inn, new Vector3(30, -10, 0f), RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-45, -10, 0f), RandRot(i++), FlavorHeight);
                GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(45, -10, 0f), RandRot(i++), FlavorHeight);
            }

            //
            // Houses
            //
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.1f, -1.2f, 0f) * housingDistance, RandRot(i++), terrain);
            // First ring: eight houses on fixed offsets scaled by housingDistance, placed at
            // terrain height. With distance 50, (0.4, −1) lands at (20, −50).
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.1f, -1.2f, 0f) * housingDistance, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.4f, -1f, 0f) * housingDistance, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.4f, -1f, 0f) * housingDistance, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.7f, -0.7f, 0f) * housingDistance, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.7f, -0.7f, 0f) * housingDistance, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.9f, -0.4f, 0f) * housingDistance, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.9f, -0.4f, 0f) * housingDistance, RandRot(i++), terrain);


            // The second ring is pushed out by twice the house gap plus 10: 72 for small towns and
            // 92 for capitals.
            float housingOffset = housingDistance + Spacing(SpecificBuildings.House) * 2 + 10f;
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.1f, -1.2f, 0f) * housingOffset, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.1f, -1.2f, 0f) * housingOffset, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.4f, -1f, 0f) * housingOffset, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.4f, -1f, 0f) * housingOffset, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.7f, -0.7f, 0f) * housingOffset, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.7f, -0.7f, 0f) * housingOffset, RandRot(i++), terrain);

            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(0.9f, -0.4f, 0f) * housingOffset, RandRot(i++), terrain);
            GenerateBuilding(factory, BuildingTypes.Flavor, SpecificBuildings.House, new Vector3(-0.9f, -0.4f, 0f) * housingOffset, RandRot(i++), terrain);

        }
    }
}
