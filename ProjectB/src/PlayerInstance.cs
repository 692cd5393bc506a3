/*
 * Runs one player's ship in the world, either the local player or a copy mirrored from the
 * network, and drives its per-frame simulation, loot, events and network sync. Update first drains
 * incoming events, then follows the interpolated network transform for a remote instance or runs
 * healing, repair, spells and capsize handling for the local one, and finally places the messenger
 * bird props. Respawn and EventCapsized push PlayerEvents into an outgoing queue, written by
 * WriteEvents, and an incoming queue, drained by UpdateEvents. Pending changes are flagged on the
 * ship and here, combined by CurrentSyncFlag and written by WriteSync in a fixed section order
 * that ReadSync mirrors on the receiving side. Loot is split between the character bank and the
 * ship by item kind, and DropLoot turns a received or fallback loot box into world loot and
 * experience.
 */
using ProjectB.Graph;
using ProjectBFramework.IO;
using ProjectBFramework.Network;
using ProjectBFramework.Rendering;
using ProjectBFramework.Sound;
using ProjectBFramework.Text;
using ProjectBFramework.Util;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using System;
using System.Collections.Generic;
using System.IO;

namespace ProjectB
{
    /// <summary>
    /// Each instance is either the local player (LocalInstance true) or a copy driven by network
    /// data; most of Update branches on that flag.
    /// </summary>
    public class PlayerInstance : Targetable
    {
        /// <summary>
        /// Bit flags packed into the one byte that opens each sync block; each set bit means its
        /// section follows. All sets every bit, so a full sync also carries the Character section,
        /// which no other path in this class sets.
        /// </summary>
        public enum SyncFlag
        {
            Player      = 0x01,
            Spec        = 0x02,
            Ship        = 0x04,
            Loot        = 0x08,
            Character   = 0x10,
            Tagged      = 0x20,
            LootDrop    = 0x40,
            All         = 0xFF
        }

        /// <summary>
        /// Seconds after TriggerCombat during which the local Update keeps InCombat true.
        /// </summary>
        private const float MaxCombatTime           = 30f;      //seconds
        /// <summary>
        /// Seconds the messenger bird timer climbs back toward; also the starting TimeToNextMessage
        /// and the scale of the bird's height curve.
        /// </summary>
        private const float MaxBirdDistTimeVisisble = 15f;
        /// <summary>
        /// Precomputed reciprocal so the height factor is a multiply: a timer of 7.5 gives 0.5.
        /// </summary>
        private const float MaxBirdDistTimeVisisbleInv  = 1f / MaxBirdDistTimeVisisble;
        public float SendTransformTime      = 1000f;
        public int SendFullTicks            = 100000;
        /// <summary>
        /// Starts at -1, which no map index equals, so the first local Update sees a section change
        /// and requests a full transform.
        /// </summary>
        public int LastSector               = -1;               //last sector the local player was in for sync reasons
        public bool LocalInstance;
        /// <summary>
        /// Set by the local Update whenever the player's section index differs from LastSector.
        /// </summary>
        public bool SendFullTransform;
        public bool UpdatedNetworkThisFrame;
        public bool Synced;
        /// <summary>
        /// Only the full transform read sets this true; the medium and short reads set it false.
        /// </summary>
        public bool UpdatedVisible;             //has the player been visible and update from the net in the last tick?
        /// <summary>
        /// When set, CurrentSyncFlag reports All; WriteSync clears it after one write.
        /// </summary>
        public bool FullSyncNeeded;
        /// <summary>
        /// Remote instances read their predicted pose from this; the local instance writes its
        /// exact pose into it for export.
        /// </summary>
        public InterpolatedTransform NetShipTransform;

        /// <summary>
        /// Setting the tag also refreshes GamerTagShort with at most its first 8 characters, so
        /// "Player" stays whole and a 12-character tag is cut to 8.
        /// </summary>
        public string GamerTag 
        {
            get { return m_gamerTag; }
            set {
                m_gamerTag = value;
                GamerTagShort = value.Substring(0, MathUtil.Min(8, value.Length));
            }
        }
        private string m_gamerTag               = "Player";
        public string GamerTagShort;
        public ScreenText NameTag;

        /// <summary>
        /// Each setter below rebuilds the whole GlobalID, changing one part and copying the other
        /// two.
        /// </summary>
        private GlobalID m_globalID;            //Includes netowrkID and other flags.
        public byte NetworkID 
        {
            get { return (byte)m_globalID.NetworkID; }
            set { m_globalID = new GlobalID(value, m_globalID.Flag, m_globalID.InstanceID); }
        }

        /// <summary>
        /// True when the ID flag is Bot; setting false writes the Player flag.
        /// </summary>
        public bool BotInstance 
        {
            get { return (m_globalID.Flag == TargetableFlag.Bot); }
            set { m_globalID = new GlobalID(NetworkID, value ? TargetableFlag.Bot : TargetableFlag.Player, m_globalID.InstanceID); }
        }
        
        public int InstanceID 
        {
            get { return m_globalID.InstanceID; }
            set { m_globalID = new GlobalID(m_globalID.NetworkID, m_globalID.Flag, value); }
        }

        /// <summary>
        /// Added to the loot divisor and used in the victor XP divisor in DropLoot, so each repeat
        /// loot of this instance yields less.
        /// </summary>
        int m_timesLooted                       = 0;        //# of enemy ships looted (for dropped loot) (prevent spoofing the other player's loot)

        public GlobalID GlobalID { get { return m_globalID; } }
        public Ship Ship;
        public Character Character              = Character.Default;
        public bool SkipNextShipUpdate          = true;
        public PlayerTargeting Targeting;

        /// <summary>
        /// IDs newly tagged and waiting for the next Tagged sync section; WriteSync empties the
        /// list after writing it.
        /// </summary>
        public List<GlobalID> TagOut               = new List<GlobalID>(4);     //tags to send out
        /// <summary>
        /// AddTaggedInstance queues an ID into TagOut only when Add here returns true.
        /// </summary>
        public Tagger TargetTags                = new Tagger();

        public bool InCombat;
        /// <summary>
        /// Starts at MaxCombatTime so a fresh player is out of combat; TriggerCombat resets it to
        /// zero.
        /// </summary>
        float m_timeSinceCombat                 = MaxCombatTime;

        public bool MessageDeliveryActive;            //Is a bird delivering the message?
        /// <summary>
        /// Counts down while a delivery is active and back up toward MaxBirdDistTimeVisisble
        /// otherwise; it also sets the bird's distance and height.
        /// </summary>
        public float TimeToNextMessage          = MaxBirdDistTimeVisisble;       //time drone on the horizon will appear for next
        /// <summary>
        /// Game time of the last heal tick; Update advances it one tick at a time.
        /// </summary>
        public float m_healTickGameTime;
        public float m_repairTickGameTime;
        public bool LootDropExportReady;          //can initiate loot drop export in next sync flag
        public bool LootDropLocalReady;           //loot ready to be dropped locally.
        /// <summary>
        /// Staging box that Respawn fills from the ship's loot and places at the old location;
        /// exported in the LootDrop sync section.
        /// </summary>
        public LootBox LootDrop = LootBox.DefaultLoot;

        /// <summary>
        /// Soaring and flapping props of the messenger bird; while the bird is visible Update shows
        /// exactly one of them and puts both at the same point.
        /// </summary>
        public PropEntity BirdMessenger;
        public PropEntity BirdMessengerFlap;
        /// <summary>
        /// Time spent in the current wing pose, checked against half a second to switch to the
        /// flapping prop.
        /// </summary>
        public float m_timeSinceFlap;

        /// <summary>
        /// Incoming events are drained by UpdateEvents and outgoing ones by WriteEvents; local
        /// events go into both, so this machine handles them like received ones.
        /// </summary>
        Deque<PlayerEvent> m_eventsIn           = new Deque<PlayerEvent>(200);
        Deque<PlayerEvent> m_eventsOut          = new Deque<PlayerEvent>(200);
        /// <summary>
        /// True while at least one event waits to be written.
        /// </summary>
        public bool EventsReady                 { get { return m_eventsOut.Count > 0; } }

        /// <summary>
        /// Knocked out means the ship's state is CapSized.
        /// </summary>
        public bool KnockedOut                  { get { return (Ship.State == ShipState.CapSized); } }
        public WorldLocation Location
        {
            get { return Ship.Location; }
            set { Ship.Location = value; }
        }
        /// <summary>
        /// The setter copies position and rotation into the ship's existing spatial object instead
        /// of replacing it.
        /// </summary>
        public Spatial Spatial
        {
            get { return Ship.Spatial; }
            set {
                Ship.Spatial.Position = value.Position; 
                Ship.Spatial.Rotation = value.Rotation;
            }
        }
        public Faction Faction                  { get { return Character.Faction; } }
        public string Name                      { get { return Character.Name; } }

        /// <summary>
        /// Side health by index: 0 front, 1 right, 2 back, 3 left, the four sides Respawn refills
        /// to 1.
        /// </summary>
        public float HealthLeft                 { set { Ship.SideInstance[3].HealthPercent = value;  } get { return Ship.SideInstance[3].HealthPercent;  } }
        public float HealthRight                { set { Ship.SideInstance[1].HealthPercent = value;  } get { return Ship.SideInstance[1].HealthPercent; } }
        public float HealthFront                { set { Ship.SideInstance[0].HealthPercent = value;  } get { return Ship.SideInstance[0].HealthPercent; } }
        public float HealthBack                 { set { Ship.SideInstance[2].HealthPercent  = value;  } get { return Ship.SideInstance[2].HealthPercent;  } }
        public float BaseDodgePercent           { get { return Ship.Spec.BaseDodgeScalePercent;                     } }
        public Deque<SpellEvent> SpellsActive    { get { return Ship.SpellsActive; } }


        /// <summary>
        /// Ship must be built before NetShipTransform, since Spatial and Location read through
        /// Ship; the ship starts from the character's first ship entry.
        /// </summary>
        public PlayerInstance(GameManager game)
        {
            // Starts as network ID 0, instance 0, Player flag; the BotInstance setter below writes
            // the Player flag again.
            m_globalID      = new GlobalID(0, TargetableFlag.Player, 0);
            BotInstance     = false;
            LocalInstance   = false;
            Ship            = new Ship(game.PropFactory, this, Character.Ships[0]);
            Targeting       = new PlayerTargeting(game.PropFactory);
            NetShipTransform = new InterpolatedTransform(Spatial, Location);
            Vector2 nameTagScale = new Vector2(0.10f, 0.05f);
            NameTag = new ScreenText(Palette.Font, Vector2.Zero, nameTagScale);

            // Both bird props are created once here and reused; Update only moves them and toggles
            // their visibility.
            BirdMessenger       = game.PropFactory.Create(   new Handle<Prop>("prp_bird_soar") );
            BirdMessengerFlap   = game.PropFactory.Create(   new Handle<Prop>("prp_bird_flap") );
        }

        /// <summary>
        /// Should be called once the player is removed from the game world.
        /// </summary>
        /// <param name="world"></param>
        public void CleanUp(World world)
        {
            // Removes the ship's cloth and its eight splash and damage particle emitters from the
            // world's cloth and particle systems.
            world.Cloth.Remove(Ship.ShipProp.Spatial);
            var particles = world.Particles;
            particles.RemoveParticles(Ship.SplashSpatial);
            particles.RemoveParticles(Ship.SplashSpatialR);
            particles.RemoveParticles(Ship.SplashSpatialL);
            particles.RemoveParticles(Ship.SplashSpatialB);
            particles.RemoveParticles(Ship.DamageFrontSpatial);
            particles.RemoveParticles(Ship.DamageBackSpatial);
            particles.RemoveParticles(Ship.DamageLeftSpatial);
            particles.RemoveParticles(Ship.DamageRightSpatial);


        }

        /// <summary>
        /// Starts from the faction's home base and scans every revealed section owned by the same
        /// faction, keeping the smallest squared distance from the player to that section's origin.
        /// The starting best is the squared world diameter, so a revealed friendly section closer
        /// than that replaces the base; ties keep the lower index because the test is strict. With
        /// no revealed friendly section the base is returned.
        /// </summary>
        public WorldLocation FindNearestFriendlySector(WorldMap map)
        {
            WorldLocation playerLocation        = Location;
            List<SectionType> sections          = map.Map;
            bool[] revealed                     = map.Revealed;
            int mapCount                        = sections.Count;
            // Alpha uses Faction1Base; any other faction uses Faction2Base.
            int baseSection                     = (Faction == Faction.Alpha) ? map.Faction1Base : map.Faction2Base;
            WorldLocation nearestFriendly       = new WorldLocation(baseSection, Vector3.Zero);
            float distSquaredToBest             = WorldLocation.WorldDiameter * WorldLocation.WorldDiameter;
            for (int mapIdx = 0; mapIdx < mapCount; mapIdx++)
            {
                if (revealed[mapIdx] && WorldMap.FactionFromSection(sections[mapIdx]) == Faction)
                {
                    WorldLocation town          = new WorldLocation(mapIdx, Vector3.Zero); 
                    // Squared length avoids a square root; only the ordering matters.
                    float townDistSquared       = playerLocation.RelativePositionWrap(town).LengthSquared();
                    if (distSquaredToBest > townDistSquared)
                    {
                        distSquaredToBest           = townDistSquared;
                        nearestFriendly.SectionIdx  = mapIdx;
                    }
                }
            }
            return nearestFriendly;
        }

        public void SpawnAtNearestPort(GameManager game, World world)
        {
            WorldLocation nearestFriendly       = FindNearestFriendlySector(world.Map);
            // The section index doubles as the index into world.Towns.
            Town port                           = world.Towns[nearestFriendly.SectionIdx];
            SpawnAtPort(game, world, port);
        }

        /// <summary>
        /// Stops ship effects, picks a point in front of the town's first dock, respawns there
        /// facing along the dock's forward, seeds the network transform with the new pose and
        /// refreshes the local area. Without a dock the ship spawns at the town location facing +Y.
        /// </summary>
        public void SpawnAtPort(GameManager game, World world, Town town)
        {
            ShipEffects.StopEffects(world, Ship);
            WorldLocation destination           = town.Location;
            Vector3 forward                     = Vector3.UnitY;

            //Port Info
            for (int buildingidx = 0; buildingidx < town.TownSize; buildingidx++)
            {
                Building building = town.Buildings[buildingidx];
                if (building.BuildingKind == BuildingTypes.Dock)
                {
                    destination                 = building.BuildingLocation;
                    Vector3 portForward         = building.Spatial.Forward;
                    Vector3 portRight           = building.Spatial.Right;
                    Vector3 portLocation        = destination.PositionInSection;
                    portLocation.Z              = 0; //ignore the weirdness associated wiht Dock not at 0 height.

                    // Capital docks put the ship 25 to 28 units to a random side and 35 forward;
                    // other docks use a sideways offset of -8 to 8 and the same 35 forward.
                    if (building.SpecificBuilding == SpecificBuildings.Dock_Capital)
                        portLocation           += portRight * MathUtil.Rand(25, 28) * MathUtil.RandSign() + portForward * 35; // clear of the piers at 37 +-4 (Town.GenerateAndPosition)
                    else 
                        portLocation           += portRight * MathUtil.Rand(-8f, 8f) + portForward * 35;
                    destination.PositionInSection = portLocation;
                    forward                     = portForward;
                    MathUtil.Normalize(ref forward);
                    // Only the first dock in Buildings is used.
                    break;
                }
            }

            // Normalized again so the +Y fallback and any dock forward both reach Respawn as unit
            // vectors.
            MathUtil.Normalize(ref forward);
            Respawn(destination, forward);           
            // Seeds the network transform with the spawn pose so the next export starts from the
            // spawn point.
            NetShipTransform.UpdateExact(Ship.ShipProp.Spatial.Rotation, 
                Location, Ship.Velocity, Ship.Accel, true);

            world.UpdateLocalArea(game, true);
        }

        /// <summary>
        /// Sets the player's ship at the target location with the direction.
        /// Should only be called during deployment, and assumes the player is not moving.
        /// Velocity is internally zeroed.
        /// The forward vector is normalized for safety!
        /// </summary>
        public void Respawn(WorldLocation location, Vector3 forward)
        {
            // Flags a LootDrop sync section for the next WriteSync whether or not any loot was
            // exported.
            LootDropExportReady                 = true;

            // ExportLoot copies the ship's loot into LootDrop; a positive result marks the box for
            // placement on the next local Update.
            bool loot                           = Ship.ExportLoot(ref LootDrop) > 0;
            if (loot)
                LootDropLocalReady              = true;



            // Must run before Ship.Location is reassigned below, so the box lands where the ship
            // was, not at the spawn point.
            LootDrop.Location.PositionInSection = Location.PositionInSection;
            LootDrop.Location.SectionIdx        = Location.SectionIdx;
            // Clears the ship's loot now that LootDrop holds it.
            Ship.LootShipReset();

            // Read before the state reset: a capsized ship yields a Respawned event, any other
            // state a Deployed event.
            bool tryRespawn = (Ship.State == ShipState.CapSized);

            Ship.State      = ShipState.Normal;
            Ship.ResetMovement();
            // All four sides return to full health.
            for (int i = 0; i < 4; ++i)
                Ship.SideInstance[i].HealthPercent  = 1;
            Ship.Location                       = location;

            // Rotation built from the forward vector with +Z as the up axis.
            Quaternion rotation                 = MathUtil.CreateRotation(ref forward, Vector3.UnitZ);
                       
            Ship.DirectionIntended              = forward;
            // The logical spatial and the ship prop's spatial get the same pose so both agree
            // right after spawn.
            Ship.Spatial.Rotation               = rotation;
            Ship.Spatial.Position               = location.PositionInSection;
            Ship.ShipProp.Spatial.Rotation      = rotation;
            Ship.ShipProp.Spatial.Position      = location.PositionInSection;
            
            Ship.ShipProp.Visible               = false;
            Ship.ShipPropDetail.Visible         = false;
            

            Ship.UpdatePoints();
            SkipNextShipUpdate = true;

            if (tryRespawn)
            {
                // Each event goes to the out queue for the network and the in queue for local
                // handling.
                PlayerEvent e                       = new PlayerEvent(PlayerEvent.EventType.Respawned);
                m_eventsOut.PushBack(e);
                m_eventsIn.PushBack(e);
            }
            else
            {
                PlayerEvent e                       = new PlayerEvent(PlayerEvent.EventType.Deployed);
                m_eventsOut.PushBack(e);
                m_eventsIn.PushBack(e);
            }
        }

        /// <summary>
        /// Queues a Capsized event for sending and for local handling, like Respawn's events.
        /// </summary>
        public void EventCapsized()
        {
            PlayerEvent capsizeEvent                = new PlayerEvent(PlayerEvent.EventType.Capsized);
            m_eventsOut.PushBack(capsizeEvent);
            m_eventsIn.PushBack(capsizeEvent);
        }
        
        /// <summary>
        /// Only newly added tags are queued, so an ID already tagged is not sent again.
        /// </summary>
        public void AddTaggedInstance(GlobalID id)
        {
            if (TargetTags.Add(id))
                TagOut.Add(id);
        }

        /// <summary>
        /// Drains events first, then runs the remote or the local branch, then places the messenger
        /// bird for both kinds of instance.
        /// </summary>
        public void Update(GameManager game, RunTime runTime)
        {
            World world = game.World; //only longer when used multiple times inline
            UpdateEvents(runTime, game);

            if (!LocalInstance) //Should only be net players.
            {
            
                // Prediction advances before the predicted pose is read below.
                NetShipTransform.UpdatePredicted(runTime);

                if (Ship.State == ShipState.CapSized)
                {
                    // Remote capsize time accumulates each frame and resets to zero once the ship
                    // is no longer capsized.
                    Ship.TimeSinceCapsized += runTime.FrameTime;
                }
                else
                    Ship.TimeSinceCapsized = 0f;

                //rotate local spatials to match the data read from the network,
                //and update the locally simulated effects, and propagate location
                Quaternion rotation      = Quaternion.Lerp(Ship.Spatial.Rotation, NetShipTransform.PredictedRotation, runTime.FrameTime * 4f);
                Location                  = NetShipTransform.CurLocation;                        
                // ClothFold eases toward one tenth of the synced cloth fold value.
                const float clothFoldCap = 0.1f;
                float crossClothFold     = Ship.ClothFoldSync * clothFoldCap;    
                Ship.ClothFold           = MathUtil.Lerp(runTime.FrameTime, Ship.ClothFold, crossClothFold);
                Vector3 playerOffset;
                // Position is taken relative to the world offset's sector center rather than
                // stored as the absolute location.
                world.WorldOffset.RelativePositionToSectorCenterWrap(ref NetShipTransform.CurLocation, out playerOffset);
                Ship.Spatial.Position        = playerOffset;
                // The rotation above moves FrameTime*4 of the way to the predicted one each frame,
                // about 0.067 at 60 frames per second, so network corrections blend in instead of
                // snapping.
                Ship.Spatial.Rotation        = rotation;
                Ship.Velocity                = NetShipTransform.Velocity;
                Ship.Accel                   = NetShipTransform.Accel;
                // Cleared once this frame's network data is consumed; the Read transform methods
                // set it again.
                UpdatedNetworkThisFrame      = false;


                Ship.UpdatePoints();
            }
            else
            {
                //if we are in a new sector when the player is local, send full updates instead of local updates to catch
                //up 
                if (LastSector != Location.SectionIdx)
                {
                    LastSector          = Location.SectionIdx;
                    SendFullTransform   = true;
                }

                Synced              = true;

                // The field only advances while the sum stays under 30 seconds: at 29.99 with a
                // 0.02 frame the sum is 30.01, InCombat turns false and the field stops changing
                // until TriggerCombat.
                float timeSinceCombat   = m_timeSinceCombat + runTime.FrameTime;
                if (timeSinceCombat < MaxCombatTime)
                {
                    m_timeSinceCombat   = timeSinceCombat;
                    InCombat            = true; //Check to see if just recently been tagged (spell log)
                }
                else
                {        
                    InCombat = false;                           
                }

                // Loot staged by Respawn is placed into the world once, on the first local Update
                // after it.
                if (LootDropLocalReady)
                {
                    LootDropLocalReady      =  false;
                    world.LootMan.AddLootBox(LootDrop);
                }

                //World Update
                TargetTags.Update(runTime);

                // Spell results can request a ship sync; once set, SyncOut stays set until
                // WriteSync clears it.
                bool pop            = SpellProcessor.ProcessIncomingSpells(runTime, world, game.Scenarios.SpellLog, this, Ship, false);
                Ship.SyncOut        = Ship.SyncOut || pop;

                //NOTE: These will only be processed for LocalInstance rights now, secondary nodes may double this due to magnitude
                //of scale.
                if (Ship.State != ShipState.CapSized && Ship.State != ShipState.Disabled && Ship.State != ShipState.Exploring)
                {
                    //health rate in seconds
                    float healRate      = (Character.CrewMedicalBonus + Ship.HealScaleModifier);  //crew health rate               
                    // Rate is ticks per second, so a rate of 0.5 gives a 2 second tick. A zero
                    // rate makes the tick time float infinity, neither branch below fires and no
                    // healing happens.
                    float healTickTime  = 1f / healRate;
                    // On a due tick the stored time becomes GameTime minus the overshoot, which
                    // equals the old time plus one tick: with a 2 s tick, stored 10 and GameTime
                    // 12.5, it heals once and stores 12, so the leftover 0.5 s counts toward the
                    // next tick.
                    if (m_healTickGameTime + healTickTime < runTime.GameTime)
                    {
                        // Each heal tick restores 0.111111111, about one ninth, to the weakest
                        // side.
                        const float HealAmount  = 0.111111111f;
                        Ship.HealWeakest(HealAmount);
                        float healTimeOver      = runTime.GameTime - (m_healTickGameTime + healTickTime);
                        m_healTickGameTime      = runTime.GameTime - healTimeOver;
                    }
                    else if (m_healTickGameTime > runTime.GameTime + healTickTime)
                        m_healTickGameTime      = runTime.GameTime + healTickTime;

                    // Repair uses the same tick scheme with its own rate, timer and 0.1 amount.
                    float repairRate        = (Character.CrewEngineerBonus + Ship.RepairScaleModifier);  //crew repair rate               
                    float repairTickTime    = 1f / repairRate;
                    if (m_repairTickGameTime + repairTickTime < runTime.GameTime)
                    {
                        const float RepairAmount    = 0.1f;
                        Ship.RepairWeakest(RepairAmount);
                        float repairTimeOver        = runTime.GameTime - (m_repairTickGameTime + repairTickTime);
                        m_repairTickGameTime        = runTime.GameTime - repairTimeOver;
                    }
                    else if (m_repairTickGameTime > runTime.GameTime + repairTickTime)
                        m_repairTickGameTime        = runTime.GameTime + repairTickTime;

                }

                // Local movement runs after spells and healing and before the capsize check reads
                // CapsizePercent.
                Ship.UpdateLocal(runTime, world);

                if (Ship.CapsizePercent > 1) //disabled and finished sinking. time to reset respawn mechanics. kill spell module now reset.
                {
                    game.Scenarios.FadeIn(new Vector4(0, 0, 0, 1), false);
                    WorldUpdate.RespawnAtPort(game, world, null);
                }

                //after the ship has taken it's movements & spells into account, update the intended network
                //values, position, and velocity along with new valid correction time.

                //where something is moved from player to world space, and not as far as the player perspective is concerned, 
                //need to remove the world instance then re-add it with the new rendering information.
                //right now this only occurs with the players ship.
                NetShipTransform.UpdateExact(Ship.ShipProp.Spatial.Rotation, 
                    Location, Ship.Velocity, Ship.Accel, true);

                // Targeting refreshes after the final pose for this frame is known.
                Targeting.Update(world);
                // Marks fresh local data for this frame.
                UpdatedNetworkThisFrame = true;
            }

            //Message Bird Code & NAV Arrows
            WorldLocation worldLocation         = world.Player.Location;
            // For a remote player this is the offset from the local player to this ship.
            Vector3 birdDest                    = worldLocation.RelativePositionWrap(Location);
            
            if (LocalInstance)
            {
                // The local player's bird target is fixed at 100 units along both +Y and +Z from
                // its own position.
                const float PlayerBirdDist      = 100;
                birdDest                        = (Vector3.UnitY + Vector3.UnitZ) * PlayerBirdDist;
            }

            Vector3 birdDestNorm                = birdDest;
            MathUtil.Normalize(ref birdDestNorm);
            float birdDistLen                   = birdDest.Length();

            float timeToNextMessage             = TimeToNextMessage;
            // Starts from the current visibility of either bird prop.
            bool bird1IsVisible                 = BirdMessenger.Visible || BirdMessengerFlap.Visible;
            float dt                            = runTime.FrameTime;
            // While a delivery is active the timer counts down and the bird stays visible; when
            // the next step would reach zero or below, delivery ends but the bird still shows this
            // frame. Otherwise the timer climbs back to 15 seconds and the bird is hidden only
            // once it gets there.
            if (MessageDeliveryActive)
            {
                if (timeToNextMessage - dt > 0)
                    timeToNextMessage          -= dt;
                else
                    MessageDeliveryActive       = false;

                bird1IsVisible                  = true;
            }
            else
            {
                if (timeToNextMessage < MaxBirdDistTimeVisisble) //nav beacon timer
                    timeToNextMessage          += dt;
                else
                    bird1IsVisible              = false;
            }
            bool bird2IsVisible                 = false;

            float timeToNextFlap                = m_timeSinceFlap;
            if (bird1IsVisible)
            {
                timeToNextFlap                 += dt;
                // Above 0.5 s the flapping prop is shown; otherwise the timer is reset to a random
                // value from 0 to 0.1.
                if (timeToNextFlap > 0.5f)
                    bird2IsVisible              = true;
                else if (timeToNextFlap < 0.7f)
                    timeToNextFlap              = MathUtil.Rand(0f, 0.1f);

                BirdMessenger.Visible           = !bird2IsVisible;
                BirdMessengerFlap.Visible       = bird2IsVisible;
                m_timeSinceFlap                 = timeToNextFlap;
            }


            TimeToNextMessage                   = timeToNextMessage;          
            if (bird1IsVisible)
            {
                // Height factor: timer over 15, clamped to 0..1, squared, times 15. At 7.5 s this
                // gives 0.5, then 0.25, then 3.75, so navTimeDist is 7500 units.
                float birdHeight                = MathUtil.Saturate(timeToNextMessage * MaxBirdDistTimeVisisbleInv);
                birdHeight                      = birdHeight * birdHeight * MaxBirdDistTimeVisisble;
                float navTimeDist               = birdHeight * 2000;


                Vector3 navTimeArrow            = worldLocation.PositionInSection + birdDestNorm * navTimeDist;
                // The point is lifted to the world height plus 5 plus a quarter of the distance,
                // and 0.25 more while flapping.
                navTimeArrow.Z                 += world.GetWorldHeight(navTimeArrow) + 5 + navTimeDist * 0.25f;
                if (bird2IsVisible)
                    navTimeArrow.Z             += 0.25f;

                // Averaging with the bird's previous position moves it halfway to the target each
                // frame, smoothing its path.
                navTimeArrow                    = (navTimeArrow + BirdMessenger.Spatial.Position) * 0.5f;
                BirdMessenger.Spatial.Position  = navTimeArrow;
                BirdMessengerFlap.Spatial.Position = navTimeArrow; //interpolate between w/h navtimer
            }
            else
            {
                // Hidden case: both props sit at the raw destination, so the averaging above
                // starts from here when the bird next shows.
                Vector3 navArrow                = worldLocation.PositionInSection + birdDest;
                BirdMessenger.Spatial.Position  = navArrow;
                BirdMessengerFlap.Spatial.Position = navArrow;
            }

        }

        /// <summary>
        /// Restarts the 30 second combat window read by the local Update.
        /// </summary>
        public void TriggerCombat()
        {
            m_timeSinceCombat                       = 0f;
        }

    
        #region LOOT, it & things GC related

        /// <summary>
        /// Item kinds at or after Cannon belong to the character bank; earlier kinds belong to the
        /// ship.
        /// </summary>
        public bool LootValidChange(PlayerItems item, int change)
        {
            if (item >= PlayerItems.Cannon)
                return Character.LootValidChange(item, change);
            else
                return Ship.LootShipValidChange(item, change);
        }

        /// <summary>
        /// Simple wrapper for local files access to all the loot hybridized across the ship and character.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public int LootPlayer(PlayerItems item)
        {
            // Total count of an item across the character bank and the ship.
            return (Character.LootBank(item) + Ship.LootShip(item));
        }

        /// <summary>
        /// A change is applied only after the owning side approves it, routed by the same Cannon
        /// split.
        /// </summary>
        public void LootPlayer(PlayerItems item, int change)
        {
            if (LootValidChange(item, change))
            {
                if (item >= PlayerItems.Cannon)
                    Character.LootBank(item, change);
                else
                    Ship.LootShip(item, change);
            }
        }

        /// <summary>
        /// For each of the first eight item kinds, a positive count that the local player may take
        /// is added, grants experience equal to the count and logs one line: the message, or "You
        /// looted" when it is null, then the item name and the count in parentheses.
        /// </summary>
        public static void LootAdd(GameManager game, LootBox lootBox, string lootMsg)
        {
            var player  = game.World.Player;
            for (int i = 0; i < 8; ++i)
            {
                int lootcount = lootBox.LootCount[i];
                if (lootcount > 0 && player.LootValidChange((PlayerItems)i, lootcount))
                {
                    player.LootPlayer((PlayerItems)i, lootcount);
                    player.Character.AddExperience(lootcount, game.Scenarios.SpellLog, player, game.World.SpellMan);
                    if (lootMsg == null)
                        lootMsg       = "You looted";
                    game.Scenarios.SpellLog.SendMessage(lootMsg + " " + (PlayerItems)i + " (" + lootcount + ")", player, SpellLogFlag.Loot);        
                }
            }
        }

        /// <summary>
        /// Dumps this object's current loot to a lootbox. It may not be 
        /// used at all thus not wasting a lootdrop and potentially allowing 
        /// a killing player to loot this instance from afar. The loot box loaded in,
        /// is destroyed as a result of this. Simple check to make sure here that the
        /// player instance has been killed (dropped loot) or is the local player.
        /// </summary>
        public void DropLoot(GameManager game, ref LootBox lootDrop)
        {
            // Runs only when the local player has tagged this instance or this is the local
            // player's own instance; any other box is ignored.
            World world                         = game.World;
            bool isTagged                       = world.Player.TargetTags.IsTagged(GlobalID);
            bool self                           = (world.Player.GlobalID == GlobalID);
            if (isTagged || self)
            {
                            
                // Loot is divided by the tagger count (at least 1) plus earlier loots: 2 taggers
                // and one earlier loot give 3, so 10 of an item becomes 3 by integer division.
                int divisor         = MathUtil.Max(1, TargetTags.Count) + m_timesLooted;

                int bonusXP         = 0;            
                // Only item kinds below Cannon are divided; later kinds in the box stay as they
                // came.
                for (int i = 0; i < (int)PlayerItems.Cannon; ++i)
                {
                    int loot        = lootDrop.LootCount[i] / divisor;
                    // For another player's instance each item adds a random bonus bounded by
                    // CurrentLevel/6 + 1; for the own instance it stays zero, so the box below is
                    // added only for other players.
                    if (!self) bonusXP  += MathUtil.Rand(0, Character.CurrentLevel / 6 + 1);
                    lootDrop.LootCount[i] = loot;
                }


                //Don't bother dropping loot if no loot. just check if a tagged local player.
                if (bonusXP > 0 || !self)
                    world.LootMan.AddLootBox(lootDrop);

                // The ship's loot is reset whether or not a box was placed.
                Ship.LootShipReset();

                if (!self)
                {
                    // Victor XP shrinks with repeat loots: at level 10 the first loot gives 30,
                    // the second 15.
                    int victorXP            = (Character.CurrentLevel + 20) / (m_timesLooted + 1);
                    world.Player.Character.AddExperience(victorXP, game.Scenarios.SpellLog, world.Player, world.SpellMan);
                    game.Scenarios.SpellLog.SendMessage("You looted: "+Name+"("+GamerTag+")", world.Player, SpellLogFlag.Loot);
                    // Counted after the XP so the first loot uses divisor 1.
                    m_timesLooted++;
                }
            }
        }

        public void DropLootFallback(GameManager game)
        {
            // Builds a box from this instance's current ship loot at its location and passes it
            // through DropLoot.
            LootBox lootDrop        = LootBox.DefaultLoot;
            lootDrop.Location       = Location;
            Ship.ExportLoot(ref lootDrop);
            DropLoot(game, ref lootDrop);
        }
        #endregion


        /// <summary>
        /// Reads a byte count, then one type byte per event into the incoming queue; a read failure
        /// is swallowed, keeping any events read before it.
        /// </summary>
        public void ReadEvents(PacketReader pr)
        {
            try
            {
                int eventCount = pr.ReadByte();
                for (int i = 0; i < eventCount; ++i)
                {
                    PlayerEvent.EventType eventType = (PlayerEvent.EventType)pr.ReadByte();
                    PlayerEvent e = new PlayerEvent(eventType);
                    m_eventsIn.PushBack(e);
                }
            }
            catch { }
        }

        /// <summary>
        /// A player event is twofold after popping an event from the stream, the data needs to be updated on the machine it occurred on
        /// and it needs to be sent to other machines if they are aware of this player instance, and updating their state.
        /// At the beginning of this method, all the data on this machine is updated.
        /// The events in are handled locally. Events out are handled when they are written.
        /// </summary>
        /// <param name="pw"></param>
        public void WriteEvents(PacketWriter pw)
        {
            
            try
            {
                int events = m_eventsOut.Count;
                // The count goes out as one byte, then each event is popped, so a completed write
                // leaves the out queue empty.
                pw.Write((byte)events);
                for (int i = 0; i < events; ++i)
                {
                    PlayerEvent e = m_eventsOut.PopFront();
                    pw.Write((byte)e.Type);                   
                }
            }
            catch { }
        }

        public void UpdateEvents(RunTime runTime, GameManager game)
        {
            // Every incoming event is popped; each case, default included, breaks without further
            // work.
            while (m_eventsIn.Count > 0)
            {
                PlayerEvent incomingEvent = m_eventsIn.PopFront();
                switch (incomingEvent.Type)
                {
                    case PlayerEvent.EventType.Respawned:
                    case PlayerEvent.EventType.Deployed:
                    case PlayerEvent.EventType.Capsized:
                    default:

                        break;
                }
            }

            //All spells here are fetched from a network machine (other instances manually put the events here, local instance party is just a receiver)
            //if a spell was targeted at this player, put it in the SpellsActive queue.
            //if the spell was locally cast, and targeted at a remote player, put it in the SpellOut queue (making sure that it wasn't cast by the recipient)
            //if the spell was targeted at a remote party, execute it locally because it's not important enough to sync up and is just eyecandy. let it leave.
            if (LocalInstance)
            {
                // The shared incoming spell queue is processed here once per local Update.
                Deque<SpellEvent> newSpells     = game.World.SpellEvents.EventsInDeque;
                World world                     = game.World;
                WorldLocation worldPlayer       = world.WorldOffset;

                // 150 units, squared for comparison: spells cast from farther away play no sound.
                float sceneSquaredLimit         = 150f;
                sceneSquaredLimit              *= sceneSquaredLimit;
                // The count is taken before the loop, so spells pushed back stay queued for a
                // later frame rather than being seen again now.
                int spellCount                  = newSpells.Count;

                // With no network connection this machine counts as host.
                bool isHost                     = !world.Network.Connected || world.Network.LocalIsHost;

                for (int spellidx = 0; spellidx < spellCount; ++spellidx)
                {
                    SpellEvent spell            = newSpells.PopFront();
                    // Spells aimed at this exact player go to the ship's active spells.
                    if (spell.TargetID.ID == GlobalID.ID)
                    {            
                        SpellsActive.PushBack(spell); //Shouldn't have been put in network event out, but in here.
                    }
                    else if (spell.TargetID.NetworkID == GlobalID.NetworkID ||
                        (spell.TargetID.NetworkID == Building.NetworkID && isHost == true))
                    {
                        // Spells for another instance on the same network ID, or for buildings
                        // while hosting, go back to the end of the shared queue.
                        newSpells.PushBack(spell);
                    }
                    else
                    {
                        // Spells for other targets only play the spell's sound at the caster's
                        // position, and only when the caster is within 150 units.
                        Targetable target = world.GetInstance(spell.CastingID);
                        if (target != null)
                        {
                            Vector3 relPos  = worldPlayer.RelativePositionWrap(target.Location);
                            if (relPos.LengthSquared() < sceneSquaredLimit)
                                world.SpellMan.PlaySound(game.Sounds, spell.Type, relPos + worldPlayer.PositionInSection, 0.6f);
                        }
                    }

                  
                }
            }
        }

        /// <summary>
        /// Combines pending changes into one byte mask; FullSyncNeeded ORs in All, which sets every
        /// bit regardless of the others.
        /// </summary>
        public int CurrentSyncFlag()
        {
            int syncFlag = 0;
            if (Ship.SyncOut)
                syncFlag |= (int)SyncFlag.Ship;
            if (Ship.SyncOutLoot)
                syncFlag |= (int)SyncFlag.Loot;
            if (Ship.SyncOutSpec)
                syncFlag |= (int)SyncFlag.Spec;
            if (TagOut.Count > 0)
                syncFlag |= (int)SyncFlag.Tagged;
            if (LootDropExportReady)
                syncFlag |= (int)SyncFlag.LootDrop;
            if (FullSyncNeeded)
                syncFlag |= (int)SyncFlag.All;
            
            return syncFlag;
        }

        public void WriteSync(BinaryWriter bw)
        {
            // A zero mask writes nothing, not even the flag byte, yet every pending flag is
            // cleared either way.
            int syncFlag    = CurrentSyncFlag();
            if (syncFlag > 0)
                WriteSync(bw, (SyncFlag)syncFlag);
            Ship.SyncOutLoot    = false;
            Ship.SyncOutSpec    = false;
            Ship.SyncOut        = false;
            FullSyncNeeded      = false;
            LootDropExportReady = false;
        }

        /// <summary>
        /// Sections follow the flag byte in a fixed order: Character, Spec, Ship, Loot, LootDrop,
        /// Tagged, and ReadSync reads them in that same order. Any exception stops the write and is
        /// swallowed.
        /// </summary>
        private void WriteSync(BinaryWriter bw, SyncFlag flag)
        {
            try
            {
                bw.Write((byte)flag);
                if ((flag & SyncFlag.Character) > 0)
                {
                    Character.ExportNetwork(bw);
                }           
                if ((flag & SyncFlag.Spec) > 0)
                {
                    Ship.Spec.ExportNetwork(bw);
                }
                if ((flag & SyncFlag.Ship) > 0)
                {
                    Ship.ExportNetwork(bw);
                }
                if ((flag & SyncFlag.Loot) > 0)
                {
                    Ship.ExportLoot(bw);
                }
                if ((flag & SyncFlag.LootDrop) > 0)
                {
                    LootDrop.Export(bw);
                }
                if ((flag & SyncFlag.Tagged)  > 0)
                {
                    // Tagged section: an int count, then each ID as an int; TagOut is emptied once
                    // written.
                    int count = TagOut.Count;
                    bw.Write((int)count);
                    for (int i = 0; i < count; ++i)
                    {
                        bw.Write((int)TagOut[i].ID);
                    }
                    TagOut.Clear();
                }
            }
            catch { }
        }


        public void ReadSync(BinaryReader br, GameManager game)
        {
            try
            {
                int flag = br.ReadByte();

                if ((flag & (int)SyncFlag.Character) > 0)
                    Character.ImportNetwork(br);
               

                if ((flag & (int)SyncFlag.Spec) > 0)
                {
                    // After import, SetSpecs applies the spec to the ship's props and cloth.
                    Ship.Spec.ImportNetwork(br);
                    Ship.SetSpecs(game.PropFactory, Ship.Spec, game.World.Cloth);
                }

                if ((flag & (int)SyncFlag.Ship) > 0)
                    Ship.ImportNetwork(br);

                if ((flag & (int)SyncFlag.Loot) > 0)
                    Ship.ImportLoot(br);

                if ((flag & (int)SyncFlag.LootDrop) > 0)
                {
                    // A received loot drop is built from the stream and passed straight to
                    // DropLoot, which applies the tag and self checks.
                    LootBox lootBox = new LootBox(br);
                    DropLoot(game, ref lootBox);
                }
                if ((flag & (int)SyncFlag.Tagged) > 0)
                {
                    int count = br.ReadInt32();
                    for (int i = 0; i < count; ++i)
                    {
                        // Received tags go through AddTaggedInstance, so new ones are also queued
                        // in this instance's TagOut.
                        AddTaggedInstance(new GlobalID(br.ReadInt32()));
                    }
                }
            }
            catch { }
            
        }

        /// <summary>
        /// Full transform: the only read that sets UpdatedVisible true; every read marks network
        /// data as updated this frame.
        /// </summary>
        public void ReadPlayerTransform(BinaryReader br)
        {
            try
            {
                NetShipTransform.ImportTransform(br);
                UpdatedVisible          = true;
                UpdatedNetworkThisFrame = true;
            }
            catch { }
        }

        public void WritePlayerTransform(BinaryWriter bw)
        {
            try
            {
                NetShipTransform.ExportTransform(bw);
            }
            catch { }
        }

        /// <summary>
        /// Medium form goes through ImportTransformLocation and clears UpdatedVisible.
        /// </summary>
        public void ReadPlayerTransformMedium(BinaryReader br)
        {
            try
            {
                NetShipTransform.ImportTransformLocation(br);
                UpdatedVisible          = false;
                UpdatedNetworkThisFrame = true;
            }
            catch { }
        }

        public void WritePlayerTransformMedium(BinaryWriter bw)
        {
            try
            {
                NetShipTransform.ExportTransformLocation(bw);
            }
            catch { }
        }

        /// <summary>
        /// Short form goes through ImportTransformSector and clears UpdatedVisible; each Read
        /// variant must match the Write variant the sender used.
        /// </summary>
        public void ReadPlayerTransformShort(BinaryReader br)
        {
            try
            {
                NetShipTransform.ImportTransformSector(br);
                UpdatedVisible          = false;
                UpdatedNetworkThisFrame = true;
            }
            catch { }
        }

        public void WritePlayerTransformShort(BinaryWriter bw)
        {
            try
            {
                NetShipTransform.ExportTransformSector(bw);
            }
            catch { }
        }
    }

    /// <summary>
    /// An event travels over the network as a single type byte.
    /// </summary>
    public struct PlayerEvent
    {
        /// <summary>
        /// Values are cast to and from a byte in WriteEvents and ReadEvents, so their order is part
        /// of the wire format.
        /// </summary>
        public enum EventType
        {
            Sync,
            SetState,
            SetControlState,
            Respawned,
            Deployed,
            Capsized,
            LootEvent,
            NonCritcalTemp,
        }

        public EventType Type;

        public PlayerEvent(EventType e)
        {
            Type = e;
        }
    }
}
