/*
 * Builds the terrain and towns for every map section using four thread-pool workers and blocks
 * until all of them finish. The constructor splits the section indices into four back-to-back
 * ranges, and the last range takes the remainder. Each worker writes only its own indices into the
 * shared world terrain and town arrays. In each section it creates missing terrain, creates or
 * reuses a town, and then either places the town and reshapes the island or resets the town.
 * StartUpdate gives each chunk a pooled event before queuing it, then waits on the pool.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class WorldGenerationProcessor
    {
        public class WorldSectorChunk
        {
            private GameManager m_game;
            private World m_world;
            public ManualResetEvent ResetEvent;

            public int StartIdx;
            public int EndIdx;

            public WorldSectorChunk(GameManager game, World world)
            {
                m_world = world;
                m_game = game;
            }

            /// <summary>
            /// The object argument is unused. Each section's terrain or town is created only when
            /// its slot is null, so repeat runs reuse existing objects and rebuild their contents.
            /// </summary>
            public void StartUpdate(object obj)
            {
                World world = m_world;
                GameManager game = m_game;

                Terrain[] terrains = world.Terrains;
                Town[] towns = world.Towns;
                int[] seeds = world.Map.SectionSeed;
                List<SectionType> types = world.Map.Map;

                Terrain terrainDef = world.DefaultWaterTerrain;

                WorldLocation loc = new WorldLocation();


                for (int i = this.StartIdx; i < this.EndIdx; i++)
                {
                    SectionType sctype = types[i];
                    loc.SectionIdx = i;

                    int seed = seeds[i];
                    // Generate terrain shape
                    Terrain terrain = terrains[i];
                    if (terrain == null)
                    {
                        terrain = new Terrain();
                        terrain.GenerateIsland(loc.SectionPosInSectionUnits, seed);
                    }
                    terrains[i] = terrain;

                    Town town = towns[i];

                    if (town == null)
                        town = new Town(game, terrainDef, seed, loc, SectorName.GetName(i, sctype), WorldMap.FactionFromSection(sctype), sctype);
                    towns[i] = town;

                    town.SecType = sctype;

                    bool generateTown = town.IsTown();
                    if (generateTown)
                    {
                        // The island is reshaped around the town only once per terrain. The
                        // flatten radius is 200 for a base town and 150 otherwise, so later runs
                        // keep the earlier position.
                        if (!terrain.GeneratedTownModified)
                        {
                            town.GeneratePosition(seed, terrain);
                            Vector3 townUp = Vector3.Transform(Vector3.UnitY, town.TownRot);
                            terrain.IslandTownModify(loc.SectionPosInSectionUnits, seed, town.TownPos, townUp, town.BaseTown ? 200f : 150f, 2.5f);
                        }
                        town.GenerateAndPosition(game.World.Cloth, game.PropFactory, WorldMap.FactionFromSection(sctype), sctype, seed, terrain, false);
                    }
                    else
                    {
                        town.Reset(WorldMap.FactionFromSection(sctype), sctype, game.World.Cloth);
                    }
                }

                // The field is cleared before the event is signalled, so the waiting side never
                // sees a chunk still holding an event it has already set.
                if (this.ResetEvent != null)
                {
                    ManualResetEvent rv = ResetEvent;
                    ResetEvent = null;
                    rv.Set();
                }
            }
        }

        EventPool m_events;

        WorldSectorChunk m_chunkAlpha;
        WorldSectorChunk m_chunkBeta;
        WorldSectorChunk m_chunkGamma;
        WorldSectorChunk m_chunkDelta;

        public WorldGenerationProcessor(GameManager game, World world)
        {
            m_chunkAlpha = new WorldSectorChunk(game, world);
            m_chunkBeta = new WorldSectorChunk(game, world);
            m_chunkGamma = new WorldSectorChunk(game, world);
            m_chunkDelta = new WorldSectorChunk(game, world);

            m_events = new EventPool();
            
            // Each of the first three chunks gets count / 4 sections, and Delta runs to the end.
            // With 10 sections the split is 2, 2, 2 and 4, so no section is missed.
            int chunkCount = WorldMap.MapSectionCount / 4;

            m_chunkAlpha.StartIdx = 0;
            m_chunkAlpha.EndIdx = m_chunkAlpha.StartIdx + chunkCount;

            m_chunkBeta.StartIdx = m_chunkAlpha.EndIdx;
            m_chunkBeta.EndIdx = m_chunkBeta.StartIdx + chunkCount;

            m_chunkGamma.StartIdx = m_chunkBeta.EndIdx;
            m_chunkGamma.EndIdx = m_chunkGamma.StartIdx + chunkCount;

            m_chunkDelta.StartIdx = m_chunkGamma.EndIdx;
            m_chunkDelta.EndIdx = WorldMap.MapSectionCount;
        }

        public void StartUpdate()
        {
            // Each chunk's ResetEvent is passed by reference to the pool before its work item is
            // queued, because the worker reads that field when it finishes. m_events.Wait() then
            // keeps StartUpdate blocked until the work is done.
            m_events.NextEventWait(ref m_chunkAlpha.ResetEvent);
            ThreadPool.QueueUserWorkItem(m_chunkAlpha.StartUpdate);

            m_events.NextEventWait(ref m_chunkBeta.ResetEvent);
            ThreadPool.QueueUserWorkItem(m_chunkBeta.StartUpdate);

            m_events.NextEventWait(ref m_chunkGamma.ResetEvent);
            ThreadPool.QueueUserWorkItem(m_chunkGamma.StartUpdate);

            m_events.NextEventWait(ref m_chunkDelta.ResetEvent);
            ThreadPool.QueueUserWorkItem(m_chunkDelta.StartUpdate);
            
            m_events.Wait();
        }
    }
}
