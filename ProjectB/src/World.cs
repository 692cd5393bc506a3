/*
 * Keeps the game world's live state: a 3x3 window of WorldSector objects around WorldOffset, the
 * map, towns and terrain per map section, the local player, remote players and bots, and the
 * particle, water, cloth, sound and spell systems. The constructor builds these systems and loads
 * the profile's character. InitializeWorld then generates the map, places the player and
 * force-builds all nine sectors. As the player crosses sections, RotateWorld shifts sectors within
 * the window. Later calls to UpdateLocalArea, UpdateSectorTerrainVis and UpdateSectorTerrainGeo
 * each rebuild at most one sector step per call. The height and normal queries resolve a position
 * against the window through GetSector.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class World
    {
        /// <summary>
        /// The window is stored row by row as i + j * 3, so index 4 (i = 1, j = 1) is the centre
        /// slot, the sector holding WorldOffset's section.
        /// </summary>
        public WorldSector CurrentSector { get { return Sectors[4]; } }
        public const int SectorLocalWidthCount = 3;
        public const int SectorLocalCount = SectorLocalWidthCount * SectorLocalWidthCount;
        public ProfileData Profile;
        public bool Generated;
        public WaterSystem Sea;
        public WaterGeometry SeaGeometry;

        public WorldLocation WorldOffset;
        public WorldLocation WorldOffsetOld;
        WorldGenerationProcessor WorldSectorProcessor;

        /// <summary>
        /// Slot order is i + j * SectorLocalWidthCount, where i and j run 0..2 and stand for
        /// section offsets -1..+1 around WorldOffset.
        /// </summary>
        public WorldSector[] Sectors = new WorldSector[SectorLocalCount];
        /// <summary>
        /// Scratch copy used by RotateSectors so that the slots can be permuted without overwriting
        /// entries that have not yet been moved.
        /// </summary>
        public WorldSector[] HeapSectors = new WorldSector[SectorLocalCount];

        /// <summary>
        /// Indexed by a map section index (WorldLocation.SectionIdx), not by window slot, so these
        /// arrays cover the whole map.
        /// </summary>
        public Town[] Towns = new Town[WorldMap.MapSectionCount];
        public Terrain[] Terrains = new Terrain[WorldMap.MapSectionCount];
        public Terrain DefaultWaterTerrain = new Terrain();
        public const int ExtraPlayers = 16;
        public const int BotCount = 0;
        /// <summary>
        /// With BotCount at 0 this is 16, which sizes AllPlayerInstances up front.
        /// </summary>
        public const int MaxInstances = ExtraPlayers + BotCount;
        public LootBoxManager LootMan;
        public PlayerInstance Player;
        public ParticleController Particles;
        public ParticlePropEmitter ParticleEmitter;
        public ParticleGeometry ParticleGeo;
        public EffectsNetworkHandler EffectsNetHandler;
        public ParticleController EnvironmentParticles;
        public ParticleGeometry EnvironmentParticleGeo;
        public ClothSystem Cloth;
        public float TimeScale = 1.0f;
        public NetworkHandler Network;
        public Camera WorldCamera = new Camera();
        public WorldMap Map = new WorldMap();
        /// <summary>
        /// For non-negative sums, the modulo and +1 keep the seed in 1..254. Example: day 10 of the
        /// year with a random part of 3 gives (3 + 80) % 254 + 1 = 84.
        /// </summary>
        public int WorldSeed = (MathUtil.Rand(0, 15) +
            DateTime.Today.DayOfYear * 8) % 254 + 1;
        public List<PlayerInstance> AllLocalInstances = new List<PlayerInstance>(1);
        public List<PlayerInstance> Players = new List<PlayerInstance>(ExtraPlayers);
        public List<PlayerInstance> Bots = new List<PlayerInstance>(BotCount);
        public List<PlayerInstance> AllPlayerInstances = new List<PlayerInstance>(MaxInstances);
        public List<Targetable> AllLocalTargetables = new List<Targetable>(500);
        public EnvironmentSystem EnvironmentSystem;
        public RunTime EnvRunTime = new RunTime();
        public EnvironmentSystem[] EnvironmentSystemArr = new EnvironmentSystem[4];
        public Vector3[] EnvironmentSystemArrOffsets = new Vector3[4];
        public SpellManager SpellMan;
        public SpellEventHandler SpellEvents;
        public DOFParameters DOF = new DOFParameters();
        public GameManager Game;
        public Vector3 JumpOffset = Vector3.Zero;
        public WorldUpdate.SystemsUpdater SystemsUpdate;
        public Birds Birds;
        public SoundWorld SoundWorld;
        public long TutorialRunTimeOffset = 0;
        /// <summary>
        /// Setup order matters. Cloth and Player must exist before SetProfileCharacter, because
        /// that call passes Cloth to the ship specs. WorldOffset can only be read from the player
        /// after the character and ship have been applied.
        /// </summary>
        public World(GameManager game, ProfileData profile)
        {
            Game = game;
            Profile = profile;

            // initialize world section processor
            WorldSectorProcessor = new WorldGenerationProcessor(game, this);

            for (int i = 0; i < SectorLocalCount; i++)
            {
                // Each slot gets an empty sector here; its section and geometry are assigned later
                // by UpdateLocalArea.
                Sectors[i] = new WorldSector(game);
            }

            //generate the game objects
            LootMan = new LootBoxManager(game.PropFactory);
            Particles = new ParticleController(game.Particles);
            ParticleEmitter = new ParticlePropEmitter(game.Particles, game.Props, Particles);
            ParticleGeo = new ParticleGeometry(game.Buffers);
            EffectsNetHandler = new EffectsNetworkHandler(Particles, game, this);
            EnvironmentParticles = new ParticleController(game.Particles);
            EnvironmentParticleGeo = new ParticleGeometry(game.Buffers);
            TimeScale = 1.0f;
            Network = new NetworkHandler(game);
            EnvironmentSystem = new EnvironmentSystem(game);

            for(int i = 0; i < EnvironmentSystemArr.Length; i++)
                EnvironmentSystemArr[i] = new EnvironmentSystem(game);

            // Four unit offsets, one per entry of EnvironmentSystemArr: -X, +X, -Y and +Y.
            EnvironmentSystemArrOffsets[0] = new Vector3(-1, 0, 0);
            EnvironmentSystemArrOffsets[1] = new Vector3(1, 0, 0);
            EnvironmentSystemArrOffsets[2] = new Vector3(0, -1, 0);
            EnvironmentSystemArrOffsets[3] = new Vector3(0, 1, 0);
            Birds = new Birds(game.Strings, game.PropFactory);
            SoundWorld = new SoundWorld(game);
            
            this.Sea = new WaterSystem(game);
            this.SeaGeometry = new WaterGeometry(game.Buffers);
            this.Cloth = new ClothSystem(game.Buffers);

            SpellMan = new SpellManager(game);
            SpellEvents = new SpellEventHandler(200);

            // initialize gameplay entities
            Player = new PlayerInstance(game);
            Player.LocalInstance = true;
            Player.GamerTag = game.ProfileGamerTag;
            
            // spawn is false because the map and towns are not generated yet; InitializeWorld does
            // the spawning later.
            SetProfileCharacter(game.PropFactory, Profile.LastLoadedCharacter, false);
            WorldOffset = Player.Location;
            WorldOffsetOld = WorldOffset;
            AllLocalInstances.Add(Player);

            // BotCount is 0, so this loop and every other bot loop in the class runs no
            // iterations.
            for (int i = 0; i < BotCount; i++)
            {
                var bot = new PlayerInstance(game);
                string nick = NameGenerator.GetCrewNickname(i, null);
                bot.InstanceID = i;
                bot.GamerTag = "Bot" + nick;
                bot.Character.Name = nick;
                bot.BotInstance = true;
                bot.Character.Faction = Faction.Neutral;
                bot.LocalInstance = true;
                // Each bot randomly gets a Fish-class or Bomb-class ship.
                bot.Ship.SetSpecs(game.PropFactory, ShipSpec.CreateShip(MathUtil.Rand() ? ShipClass.Fish : ShipClass.Bomb, null), this.Cloth);
                Bots.Add(bot);
            }

            SystemsUpdate = new WorldUpdate.SystemsUpdater(game, this);
        }

        public void SetBotsLocal(bool local)
        {
            for (int i = 0; i < BotCount; i++)
            {
                Bots[i].LocalInstance = local;
            }
        }

        public void SetProfileCharacter(PropFactory propFactory, int index)
        {
           SetProfileCharacter(propFactory, index, true);
        }
        /// <summary>
        /// With spawn set to false, this only swaps the character, its ship and the discovery
        /// state. With spawn set to true, it also moves the world to a friendly section and
        /// respawns the player there.
        /// </summary>
        public void SetProfileCharacter(PropFactory propFactory, int index, bool spawn)
        {
            // Only indexes past the end are clamped, to the last character. CharData must be
            // non-empty and the index must be non-negative, or the lookup below throws.
            if (index >= Profile.CharData.Count)
                index = Profile.CharData.Count - 1;

            //find profile
            Profile.LastLoadedCharacter = index;
            Player.Character = Profile.CharData[index];
            int shipIdx = Player.Character.LastShipUsed;
            // A stored ship index past the end of the character's ship list falls back to the
            // first ship.
            if (shipIdx >= Player.Character.Ships.Count)
                shipIdx = 0;
            Player.Ship.SetSpecs(propFactory, Player.Character.Ships[shipIdx], this.Cloth);

            // initialize discovery
            this.Map.InitDiscovery(Player.Faction);

            // if spawn into world
            if (spawn)
            {
                //reset locations
                this.WorldOffset = Player.FindNearestFriendlySector(Map);
                // The ship is placed before UpdateLocalArea so that the rebuilt window and the
                // port spawn both use the new section.
                Player.Ship.Location = WorldOffset;

                //update the world directly
                this.UpdateLocalArea(Game, true);

                //spawn player directly
                Player.SpawnAtPort(Game, Game.World,
                    this.Towns[this.WorldOffset.SectionIdx]);

                // Spawning can move the player, so the offset is read back afterwards. Setting
                // WorldOffsetOld to the same value leaves no movement delta between the old and
                // new spawn points.
                WorldOffset = Player.Location;
                WorldOffsetOld = WorldOffset;
            }
        }

        /// <summary>
        /// Searches the remote players first and then the local Player, so an ID in use by either
        /// counts as taken.
        /// </summary>
        public bool PlayerExists(byte networkID)
        {
            int c = Players.Count;
            for (int i = 0; i < c; i++)
                if (Players[i].NetworkID == networkID)
                    return true;
            return (Player.NetworkID == networkID);
        }
        /// <summary>
        /// New remote instances are always non-local and are registered in both Players and
        /// AllPlayerInstances.
        /// </summary>
        public void CreatePlayer(GameManager game, string gamerTag, byte networkID,
            out PlayerInstance player)
        {
            player = new PlayerInstance(game);
            player.LocalInstance = false;
            player.NetworkID = networkID;
            player.GamerTag = gamerTag;
            Players.Add(player);
            AllPlayerInstances.Add(player);
        }
        
        public void RemoveAllPlayers(World world)
        {
            int c = Players.Count;
            for (int i = 0; i < c; i++)
                Players[i].CleanUp(world);
            Players.Clear();
        }

        /// <summary>
        /// Only the first player with a matching network ID drops loot.
        /// </summary>
        public void DropLoot(GameManager game, int networkID)
        {
            int c = Players.Count;
            for (int i = 0; i < c; i++)
                if (Players[i].NetworkID == networkID)
                {
                    Players[i].DropLootFallback(game);
                    break;
                }
        }

        /// <summary>
        /// Stops at the first match, so the RemoveAt cannot shift the list under a loop that is
        /// still running.
        /// </summary>
        public void RemovePlayer(World world, int networkID)
        {
            int removeCount = 0;
            int c = Players.Count;
            for (int i = 0; i < c; i++)
                if (Players[i].NetworkID == networkID)
                {
                    Players[i].CleanUp(world);
                    Players.RemoveAt(i);
                    removeCount++;
                    break;
                }
        }
        
        /// <summary>
        /// Must run before anything reads Map, Terrains or Towns for a section. The deep-sea
        /// fallback terrain is generated only once, guarded by its Generated flag, around a default
        /// WorldLocation.
        /// </summary>
        public void GenerateWorldAndMap(GameManager game)
        {
            this.Map.GenerateMap(WorldSeed);
            // initialize discovery map
            this.Map.InitDiscovery(Player.Faction);
            WorldLocation center = new WorldLocation();
            if(!DefaultWaterTerrain.Generated)
                DefaultWaterTerrain.GenerateDeepSea(
                    center.SectionPosInSectionUnits, 0);
            WorldSectorProcessor.StartUpdate();
        }
        
        /// <summary>
        /// Map generation has to come first, because FindNearestFriendlySector reads the map. The
        /// forced UpdateLocalArea has to come before SpawnAtPort, so that the sector and town for
        /// WorldOffset exist when the player is placed.
        /// </summary>
        public void InitializeWorld(GameManager game)
        {
            GenerateWorldAndMap(game);
            WorldOffset = Player.FindNearestFriendlySector(Map);
            WorldCamera.Position = WorldOffset.PositionInSection;
            // The camera starts at the spawn position, looking along +Y with +Z as up.
            WorldCamera.LookAt(WorldCamera.Position + Vector3.UnitY, Vector3.UnitZ);

            var town = this.Map.Map[CurrentSector.SectorPosition.SectionIdx];

            //set the player's location
            Player.Ship.Location = WorldOffset;

            //update the world directly
            this.UpdateLocalArea(Game, true);

            //spawn player directly
            Player.SpawnAtPort(game, game.World,  
                this.Towns[this.WorldOffset.SectionIdx]);

            //spawn bots directly
            for (int i = 0; i < BotCount; i++)
            {
                Bots[i].SpawnAtPort(game, game.World, 
                    this.Towns[this.WorldOffset.SectionIdx]);
            }

            Generated = true;
            // Forces a collection once generation is finished, so the garbage from building the
            // world is cleared at load time.
            GC.Collect();
        }

        /// <summary>
        /// Permutes the window so that the slot at (x, y) moves to ((x + moveX) % 3, (y + moveY) %
        /// 3). Negative moves are first wrapped into 0..2. Example: moveX = -1 becomes 2. Old
        /// column 1 goes to 0, old column 2 becomes the new centre column, and old column 0 is
        /// recycled into column 2 for regeneration.
        /// </summary>
        public void RotateSectors(int moveX, int moveY)
        {
            while (moveX < 0) moveX = 3 + moveX;
            while (moveY < 0) moveY = 3 + moveY;
            for (int i = 0; i < 9; i++)
                HeapSectors[i] = Sectors[i];

            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                {
                    int nx = x + moveX;
                    int ny = y + moveY;
                    nx = nx % 3;
                    ny = ny % 3;
                    int it = nx + ny * 3;
                    int io = x + y * 3;
                    Sectors[it] = HeapSectors[io];
                }
        }

        /// <summary>
        /// delta is the old centre sector's section minus the new WorldOffset section. When the
        /// player moves one section toward +I, deltaX is -1, which shifts the window as in the
        /// RotateSectors example.
        /// </summary>
        public void RotateWorld(GameManager game)
        {
            int deltaX = CurrentSector.SectorPosition.SectionIdxI - WorldOffset.SectionIdxI;
            // A difference of +15 is treated as a step of -1, and -15 as a step of +1. Any other
            // value is passed through unchanged.
            if (deltaX == 15)
                deltaX = -1;
            else if (deltaX == -15)
                deltaX = 1;

            int deltaY = CurrentSector.SectorPosition.SectionIdxJ - WorldOffset.SectionIdxJ;
            if (deltaY == 15)
                deltaY = -1;
            else if (deltaY == -15)
                deltaY = 1;

            RotateSectors(deltaX, deltaY);
            
            //Update the new sectors
            int centerOffset = 1;
            int sectorsChanged = 0;
            
            for (int j = 0; j < SectorLocalWidthCount; j++)
            {
                for (int i = 0; i < SectorLocalWidthCount; i++)
                {
                    //figure our info
                    WorldLocation tmpSector = new WorldLocation();
                    int sectionI = WorldOffset.SectionIdxI + i - centerOffset;
                    int sectionJ = WorldOffset.SectionIdxJ + j - centerOffset;
                    tmpSector.SectionIdxI = sectionI;
                    tmpSector.SectionIdxJ = sectionJ;
                    //get current sector and check its section and update
                    int sectorIdx = i + j * SectorLocalWidthCount;
                    // Every slot is re-anchored to the new offset. Slots whose stored section no
                    // longer matches the one they now cover are left for UpdateLocalArea to
                    // regenerate.
                    Sectors[sectorIdx].SetSectorLocalPosition(WorldOffset);
                    if (Sectors[sectorIdx].SectorPosition.SectionIdx != tmpSector.SectionIdx)
                    {
                        sectorsChanged++;
                    }
                }
            }
        }

        /// <summary>
        /// Regenerates at most one stale sector in this call, then updates all nine sectors.
        /// </summary>
        public void UpdateSector(GameManager game)
        {
            UpdateLocalArea(game, false);
            for (int j = 0; j < SectorLocalWidthCount; j++)
            {
                for (int i = 0; i < SectorLocalWidthCount; i++)
                {
                    int sectorIdx = i + j * SectorLocalWidthCount;
                    Sectors[sectorIdx].Update(game.RunTime, this);
                }
            }
        }
        /// <summary>
        /// Slot (i, j) should hold the section at WorldOffset plus (i - 1, j - 1). A slot is
        /// rebuilt when its stored section differs or when force is set. A forced call rebuilds all
        /// nine slots. A normal call returns after the first rebuild, so each call costs at most
        /// one sector.
        /// </summary>
        public void UpdateLocalArea(GameManager game, bool force)
        {
            int centerOffset = 1;

            for (int j = 0; j < SectorLocalWidthCount; j++)
            {
                for (int i = 0; i < SectorLocalWidthCount; i++)
                {
                    //figure our info
                    WorldLocation tmpSector = new WorldLocation();
                    int sectionI = WorldOffset.SectionIdxI + i - centerOffset;
                    int sectionJ = WorldOffset.SectionIdxJ + j - centerOffset;
                    tmpSector.SectionIdxI = sectionI;
                    tmpSector.SectionIdxJ = sectionJ;
                    
                    int sectorIdx = i + j * SectorLocalWidthCount;
                    int sectionIdx = tmpSector.SectionIdx;
                    {
                        //get current sector and check its section and update
                        WorldSector sector = Sectors[sectorIdx];
                        if (sector.SectorPosition.SectionIdx != sectionIdx || force)
                        {
                            // Terrains, Towns, SectionSeed and Map are all looked up by the
                            // section index the slot should hold, not by slot index.
                            sector.SetSectorAndGenerateGeo(force, game, DefaultWaterTerrain, Terrains[sectionIdx],
                                Towns[sectionIdx], Map.SectionSeed[sectionIdx], Map.Map[sectionIdx], tmpSector);
                            sector.SetSectorLocalPosition(WorldOffset);
                            if(!force)
                                return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advances terrain shading one step per call for the first sector flagged for a geometry
        /// update: normals first, then colors on a later call. A sector that already has both is
        /// skipped, so the search moves on to the next slot.
        /// </summary>
        public void UpdateSectorTerrainVis()
        {
            int centerOffset = 1;

            for(int j = 0; j < SectorLocalWidthCount; j++)
            {
                for (int i = 0; i < SectorLocalWidthCount; i++)
                {
                    //figure our info
                    WorldLocation tmpSector = new WorldLocation();
                    int sectionI = WorldOffset.SectionIdxI + i - centerOffset;
                    int sectionJ = WorldOffset.SectionIdxJ + j - centerOffset;
                    tmpSector.SectionIdxI = sectionI;
                    tmpSector.SectionIdxJ = sectionJ;
                    
                    int sectorIdx = i + j * SectorLocalWidthCount;
                    
                    {
                        //get current sector and check its section and update
                        WorldSector sector = Sectors[sectorIdx];
                        if (sector.TerrainGeometryNeedsUpdate)
                        {
                            Terrain t = sector.Terrain;
                            if (!t.GeneratedNorms)
                            {
                                t.CalculateNormals();
                                return;
                            }
                            else if (!t.GeneratedColors)
                            {
                                t.CalculateColors();
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the terrain geometry of the first flagged sector only. Further flagged sectors
        /// wait for later calls.
        /// </summary>
        public void UpdateSectorTerrainGeo()
        {
            int centerOffset = 1;

            for (int j = 0; j < SectorLocalWidthCount; j++)
            {
                for (int i = 0; i < SectorLocalWidthCount; i++)
                {
                    //figure our info
                    WorldLocation tmpSector = new WorldLocation();
                    int sectionI = WorldOffset.SectionIdxI + i - centerOffset;
                    int sectionJ = WorldOffset.SectionIdxJ + j - centerOffset;
                    tmpSector.SectionIdxI = sectionI;
                    tmpSector.SectionIdxJ = sectionJ;

                    int sectorIdx = i + j * SectorLocalWidthCount;

                    {
                        //get current sector and check its section and update
                        WorldSector sector = Sectors[sectorIdx];
                        if (sector.TerrainGeometryNeedsUpdate)
                        {
                            sector.UpdateTerrainGeo(Game);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves a position relative to the current offset into a section, then finds that
        /// section in the window.
        /// </summary>
        public WorldSector GetRelativeSector(Vector3 position)
        {
            WorldLocation location = WorldOffset;
            location.UpdateRelativePosAndSection(position);
            return GetSector(location);
        }

        public WorldSector GetSector(WorldLocation location)
        {
            WorldSector sector;
            GetSector(location, out sector);
            return sector;
        }
        public bool GetSector(WorldLocation location, out WorldSector sector)
        {
            int x = 0;
            int y = 0;

            //determine offset by determinin x,y offset from Sectors 0 and 8
            WorldSector a = Sectors[0];
            WorldSector b = Sectors[8];
            if (location.SectionIdxI == a.SectorPosition.SectionIdxI)
            {
                x = 0;
            }
            else if (location.SectionIdxI == b.SectorPosition.SectionIdxI)
            {
                x = 2;
            }
            else
            {
                x = 1;
            }
            if (location.SectionIdxJ == a.SectorPosition.SectionIdxJ)
            {
                y = 0;
            }
            else if (location.SectionIdxJ == b.SectorPosition.SectionIdxJ)
            {
                y = 2;
            }
            else
            {
                y = 1;
            }

            //return the section
            sector = this.Sectors[x + (y * 3)];
            // Example: a section two steps away matches neither corner, so it maps to column 1.
            // That slot's SectionIdx differs from the request, so the method returns false.
            return sector.SectorPosition.SectionIdx == location.SectionIdx;
        }

        public float GetWorldHeight(Vector3 position)
        {
            return GetWorldHeight(ref position, false);
        }
        /// <summary>
        /// Returns the higher of sea and terrain height. When the section is outside the window,
        /// terrain counts as 0, so the sea height decides unless it is below 0.
        /// </summary>
        public float GetWorldHeight(ref Vector3 position, bool local)
        {
            WorldLocation relLoc = WorldOffset;
            // The sea lookup takes the position as is, inside the current section. Only the
            // terrain lookup re-resolves which section the position falls in.
            relLoc.PositionInSection = position; 

            //get sea altitude
            float seaAltitude = Sea.GetSmoothHeight(this, ref relLoc, local);

            WorldLocation relSec = WorldOffset;
            relSec.UpdateRelativePosAndSection(position);

            WorldSector sec;
            bool found = GetSector(relSec, out sec);

            float terrainAltitude = 0;
            if(found)
                terrainAltitude = (GetSector(relSec)).Terrain.GetSmoothHeight(relSec.PositionInSection);

            return MathUtil.Max(seaAltitude, terrainAltitude);
        }
        
        public float GetSeaHeight(ref Vector3 position)
        {
            return GetSeaHeight(ref position, false);
        }
        public float GetSeaHeight(ref Vector3 position, bool local)
        {
            WorldLocation relLoc = WorldOffset;
            relLoc.PositionInSection = position;

            //get sea altitude
            float seaAltitude = Sea.GetSmoothHeight(this, ref relLoc, local);

            return seaAltitude;
        }

        /// <summary>
        /// Unlike GetWorldHeight, a position outside the window reports -20 here instead of 0.
        /// </summary>
        public float GetTerrainHeight(Vector3 position)
        {
            WorldLocation relSec = WorldOffset;
            relSec.UpdateRelativePosAndSection(position);

            WorldSector sec;
            bool found = GetSector(relSec, out sec);

            float terrainAltitude = -20;
            if (found)
                terrainAltitude = (GetSector(relSec)).Terrain.GetSmoothHeight(relSec.PositionInSection);

            return terrainAltitude;
        }

        /// <summary>
        /// Falls back to straight up (+Z) when the position is outside the window.
        /// </summary>
        public Vector3 GetTerrainNormal(Vector3 position)
        {
            WorldLocation relSec = WorldOffset;
            relSec.UpdateRelativePosAndSection(position);

            WorldSector sec;
            bool found = GetSector(relSec, out sec);

            if (found)
                return (GetSector(relSec)).Terrain.GetSmoothNormal(relSec.PositionInSection);
            else
                return Vector3.UnitZ;
        }

        /// <summary>
        /// Uses the surface that is on top. The sea normal is used where the sea is higher than the
        /// terrain, or when no sector covers the position. Otherwise the terrain normal is used.
        /// </summary>
        public Vector3 GetWorldNormal(Vector3 position)
        {
            WorldLocation relLoc = WorldOffset;
            relLoc.PositionInSection = position;

            //get sea altitude
            float seaAltitude = Sea.GetSmoothHeight(this, ref relLoc, false);

            WorldLocation relSec = WorldOffset;
            relSec.UpdateRelativePosAndSection(position);

            //get world normal
            Vector3 normal = new Vector3(0, 0, 1);
            WorldSector sec;
            bool found = GetSector(relSec, out sec);
            if (found)
            {
                //get world height
                float terrainAltitude = (GetSector(relSec)).Terrain.GetSmoothHeight(relSec.PositionInSection);
                if(seaAltitude > terrainAltitude)
                    normal = Sea.GetComputedNormal(this, ref relLoc);
                else
                    normal = (GetSector(relSec)).Terrain.GetSmoothNormal(relSec.PositionInSection);
            }
            else
                normal = Sea.GetComputedNormal(this, ref relLoc);
            
            return normal;
        }

        /// <summary>
        /// Linear search over all registered instances. Returns null when no instance has the ID,
        /// and the first match when several do.
        /// </summary>
        public PlayerInstance GetPlayerInstance(byte netID)
        {
            int c = this.AllPlayerInstances.Count;
            for (int i = 0; i < c; i++)
            {
                if(this.AllPlayerInstances[i].NetworkID == netID)
                    return this.AllPlayerInstances[i];
            }
            return null;
        }

        public PlayerInstance GetPlayerInstance(GlobalID userID)
        {
            int c = this.AllPlayerInstances.Count;
            for (int i = 0; i < c; i++)
            {
                if (this.AllPlayerInstances[i].GlobalID == userID)
                    return this.AllPlayerInstances[i];
            }
            return null;
        }

        /// <summary>
        /// Searches the local targetables by global ID and returns null when none matches.
        /// </summary>
        public Targetable GetInstance(GlobalID userID)
        {
            int c = this.AllLocalTargetables.Count;
            for (int i = 0; i < c; i++)
            {
                if (this.AllLocalTargetables[i].GlobalID == userID)
                    return this.AllLocalTargetables[i];
            }
            return null;
        }

        /// <summary>
        /// Every bot receives the same network ID.
        /// </summary>
        public void SetBotNetID(byte networkID)
        {
            //set to a network ID
            for (int i = 0; i < BotCount; i++)
            {
                var bot = Bots[i];
                bot.NetworkID = networkID;
            }
        }
    }
}
