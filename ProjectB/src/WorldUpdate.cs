/*
 * Advances the game world by one frame and runs its heavier subsystems on three worker threads.
 * Update syncs the environment clock to the frame timing and pins the player and weather while the
 * tutorial flag is unset. It rebases particles and sea when the world offset enters a new section,
 * then rebuilds the per-frame player and targetable lists and updates players, loot, ship effects,
 * towns, birds and the environment systems. SystemsUpdater runs alternating phases on three
 * background threads, a systems phase and then a geometry phase. Each start call first waits for
 * the other phase to finish, so the two start calls must alternate.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using System.Threading;

namespace ProjectB
{
    public class WorldUpdate
    {
        /// <summary>
        /// The order of steps matters. The environment clock is synced before the sea animation
        /// reads it, and the section rebase happens before UpdateSector. WorldOffsetOld is
        /// overwritten only after the section comparison, and the lists are rebuilt before players
        /// and effects use them.
        /// </summary>
        public static void Update(GameManager game, World world, bool controlling, RunTime runTime)
        {
            Cupid.Update(game);

            // Copies this frame's timing into the world's own environment clock, which then gets
            // its sync time set below.
            world.EnvRunTime.FrameTime = runTime.FrameTime;
            world.EnvRunTime.RealFrameTime = runTime.RealFrameTime;
            world.EnvRunTime.ScaledGameTime = runTime.ScaledGameTime;
            world.EnvRunTime.GameTime = runTime.GameTime;
            world.EnvRunTime.GameTicks = runTime.GameTicks;
            // Until the tutorial flag is set, weather is forced and the player is held in section
            // 120. The environment clock is pinned to a fixed tick value. Only the X/Y part of the
            // in-section position is checked against 80% of the section half width.
            if (world.Player.Character.Tutorialed == false)
            {
                world.EnvironmentSystem.OverrideWeather = true;

                WorldLocation playerLoc = world.Player.Location;
                playerLoc.SectionIdx = 120;
                float movingRange = WorldLocation.SectionHalfWidth * 0.8f;
                Vector3 movingPos = playerLoc.PositionInSection;
                movingPos.Z = 0;
                float movingDist = movingPos.Length();
                if (movingDist > movingRange)
                {
                    // The player is sent to the opposite side of the centre at 80% of the
                    // distance, not clamped to the edge. With range 80, a position at (90, 0)
                    // becomes (-72, 0).
                    movingPos = -movingPos * 0.80f;
                }
                // Z is restored so the bounding above affects only X and Y.
                movingPos.Z = playerLoc.PositionInSection.Z;
                playerLoc.PositionInSection = movingPos;

                world.EnvironmentSystem.OverrideWeatherValues(1.0f, 0, 0, 0);

                world.Player.Location = playerLoc;

                world.EnvRunTime.SetSyncTime(18000000000L);
            }
            else
            {
                // Outside the tutorial the environment clock follows the host time ticks.
                world.EnvRunTime.SetSyncTime(runTime.HostTime.Ticks);
                world.EnvironmentSystem.OverrideWeather = false;
            }
            // Runs after SetSyncTime so the sync uses the value chosen in the branch above.
            world.EnvRunTime.UpdateSync(world.EnvRunTime.FrameTime, true);

            RunTime envRunTime = world.EnvRunTime;
            // While animating, the target sea shader time scale is |speed|×100+2 clamped to [2,
            // 12.1], with the sign kept. For example, 0.05 gives 7 and -0.2 gives 22, which clamps
            // to -12.1. Four times the frame time is passed to MathUtil.Lerp along with the
            // current scale and this target.
            if (envRunTime.Animating)
            {
                float animatingSpeed = (float)envRunTime.AnimatingSpeed;
                float animatingSpeedAbs = MathUtil.Abs(animatingSpeed);
                float animatingSpeedSign = MathUtil.Sign(animatingSpeed);
                animatingSpeed = animatingSpeedSign * MathUtil.Clamp(animatingSpeedAbs * 100 + 2, 2, 12.1f);
                world.SeaGeometry.ShaderAnimateTimeScale = MathUtil.Lerp(runTime.FrameTime * 4, world.SeaGeometry.ShaderAnimateTimeScale, animatingSpeed);
            }
            else
            {
                // When not animating, the scale is steered toward 1 the same way.
                world.SeaGeometry.ShaderAnimateTimeScale = MathUtil.Lerp(runTime.FrameTime * 4, world.SeaGeometry.ShaderAnimateTimeScale, 1);
            }

            // Crossing into a new section rotates the world and shifts both particle sets by the
            // wrapped offset between the old and new sections. That offset is stored in JumpOffset
            // for the rest of this frame.
            world.WorldOffset.RecalculateSectionBasedUponPosition();
            if (world.WorldOffset.SectionIdx != world.WorldOffsetOld.SectionIdx)
            {
                world.RotateWorld(game);

                Vector3 posRelToOld = world.WorldOffset.RelativeWorldSectionPositionWrap(world.WorldOffsetOld);
                world.Particles.ShiftPosition(posRelToOld);
                world.EnvironmentParticles.ShiftPosition(posRelToOld);

                world.JumpOffset = posRelToOld;
                world.SeaGeometry.ReadjustPositions(posRelToOld);
            }
            else
            {
                // With no crossing, JumpOffset and the sea adjustment are zeroed so last frame's
                // jump isn't applied again.
                world.JumpOffset = Vector3.Zero;
                world.SeaGeometry.ReadjustPositions(Vector3.Zero);
            }
            world.UpdateSector(game);

            // Saved only after the comparison and UpdateSector, so the next frame compares against
            // this frame's section.
            world.WorldOffsetOld = world.WorldOffset;

            // The lists are owned by the world and refilled every frame. The local list holds only
            // the player. The full list holds the player first, then remote players, then bots.
            List<PlayerInstance> allLocalInstances = world.AllLocalInstances;
            allLocalInstances.Clear();
            allLocalInstances.Add(world.Player);

            List<PlayerInstance> allPlayerInstances = world.AllPlayerInstances;
            allPlayerInstances.Clear();
            allPlayerInstances.Add(world.Player);
            for (int i = 0; i < world.Players.Count; i++)
            {
                allPlayerInstances.Add(world.Players[i]);
            }
            for (int i = 0; i < world.Bots.Count; i++)
            {
                allPlayerInstances.Add(world.Bots[i]);
            }

            // Targetables are every player instance, then the current sector town's
            // TargetBuildings, then active, attackable buildings from nearby towns.
            List<Targetable> targetable = world.AllLocalTargetables;
            targetable.Clear();
            for (int i = 0, iSize = allPlayerInstances.Count; i < iSize; ++i)
            {
                targetable.Add(allPlayerInstances[i]);
            }
            List<Building> buildings = world.CurrentSector.Town.TargetBuildings;
            for (int i = 0, iSize = buildings.Count; i < iSize; ++i)
            {
                targetable.Add(buildings[i]);
            }
            // Only the first World.SectorLocalCount sectors are scanned. Sectors with no town are
            // skipped, and only the first TownSize buildings of each town are checked.
            for (int s = 0; s < World.SectorLocalCount; ++s)
            {
                Town town = world.Sectors[s].Town;
                if (town != null)
                {
                    for (int i = 0; i < town.TownSize; ++i)
                    {
                        if (town.Buildings[i].Active && town.Buildings[i].Attackable)
                        {
                            targetable.Add(town.Buildings[i]);
                        }
                    }
                }
            }

            WorldLocation playerLocation = world.Player.Location;
            // Squared so it can be compared with LengthSquared without a square root. Voice is
            // enabled for remote players within 150 units of the local player.
            float visibilityReq = 150 * 150;
            int playerCount = world.Players.Count;
            NetworkHandler networkHandler = world.Network;
            for (int i = 0; i < playerCount; i++)
            {
                PlayerInstance player = world.Players[i];
                NetworkGamer gamer = networkHandler.GetGamer(player.NetworkID);
                // A remote player with no matching network gamer is removed. Others are updated,
                // their ship prop is refreshed and voice is toggled by distance.
                if (gamer != null)
                {
                    player.Update(game, runTime);
                    player.Ship.UpdateProp(world.WorldOffset, world, player.UpdatedVisible);
                    float distFromPlayer = playerLocation.RelativePositionWrap(player.Location).LengthSquared();
                    bool enableVoice = distFromPlayer < visibilityReq;
                    networkHandler.EnableVoice(gamer, enableVoice);
                }
                else
                {
                    world.RemovePlayer(world, player.NetworkID);
                }
            }

            // The local player is flagged and updated after all remote players.
            world.Player.UpdatedNetworkThisFrame = true;
            world.Player.Update(game, runTime);

            world.LootMan.Update(runTime, game.PropFactory, world);

            // Ship effects run only for instances within 250 units, measured from WorldOffset
            // rather than from the player location. This list was built before the removals above,
            // so a player removed this frame is still included.
            int instanceCount = allPlayerInstances.Count;
            float shipVisibilityReq = 250 * 250;
            for (int i = 0; i < instanceCount; i++)
            {
                PlayerInstance instance = allPlayerInstances[i];

                float distFromPlayer = world.WorldOffset.RelativePositionWrap(instance.Location).LengthSquared();

                if (distFromPlayer < shipVisibilityReq)
                {
                    ShipEffects.Update(runTime, world, game.Sounds, instance.Ship, instance.LocalInstance);
                }
            }

            // All towns are updated only when offline or hosting. The local town update below runs
            // in every case.
            if (world.Network.Connected == false || world.Network.LocalIsHost)
            {
                Town.UpdateAll(runTime, game, world, world.Towns);
            }

            Town.UpdateLocalTown(runTime, game, world);
            
            world.Birds.Update(runTime, game, world);

            // The terrain under the camera decides whether the environment particles get the dirt
            // flag.
            Vector3 pos = world.WorldCamera.Spatial.Position;
            Terrain.TerrainPalette terrObj = world.CurrentSector.Terrain.GetTerrain(pos);
            bool terrInDirt = terrObj == Terrain.TerrainPalette.Dirt;
            float yPos = world.CurrentSector.Terrain.GetSmoothHeight(pos);
            Vector3 toNormal = world.CurrentSector.Terrain.GetSmoothNormal(pos);
            Vector3 up = Vector3.Transform(Vector3.UnitY,
                world.WorldCamera.Spatial.World.Rotation);
            world.EnvironmentSystem.Update(envRunTime, world.WorldOffset);
            world.EnvironmentSystem.UpdateParticles(runTime, world.Particles, world.WorldCamera.Spatial, terrInDirt, isIndoors: false);

            // Each extra environment system is updated at a location shifted by SectionWidth times
            // its offset entry. The section is then recalculated, so an offset of (1, 0, 0) lands
            // one section along X.
            for (int i = 0; i < world.EnvironmentSystemArr.Length; ++i)
            {
                WorldLocation secWorldLoc = world.WorldOffset;
                secWorldLoc.PositionInSection += WorldLocation.SectionWidth * 
                    world.EnvironmentSystemArrOffsets[i];
                secWorldLoc.RecalculateSectionBasedUponPosition();

                world.EnvironmentSystemArr[i].Update(envRunTime, secWorldLoc);
            }

            world.EffectsNetHandler.Update(runTime);
        }
        /// <summary>
        /// Spawns at the given town, or at the nearest port when town is null. It then saves the
        /// profile, plays the splash and thud sounds and fades in from opaque black. Finally it
        /// forces a full garbage collection.
        /// </summary>
        public static void RespawnAtPort(GameManager game, World world, Town town)
        {
            PlayerInstance player = world.Player;
            if (town != null)
            {
                player.SpawnAtPort(game, world, town);
            }
            else
            {
                player.SpawnAtNearestPort(game, world);
            }
            game.SaveProfile();
            game.Sounds.PlaySound("snd_boat_splash", 0, false, player.Spatial);
            game.Sounds.PlaySound("snd_boat_thud", 0, false, player.Spatial);

            game.Scenarios.FadeIn(new Vector4(0, 0, 0, 1), false);

            GC.Collect();
        }

        /// <summary>
        /// Starts the systems phase. This is ignored unless the previous call was a geometry start.
        /// </summary>
        public static void UpdateSystemsStart(GameManager game, RunTime runTime, World world)
        {
            world.SystemsUpdate.StartUpdate(runTime);
        }

        /// <summary>
        /// Starts the geometry phase. This is ignored unless the previous call was a systems start.
        /// </summary>
        public static void UpdateGeometryStart(GameManager game, RunTime runTime, World world)
        {
            world.SystemsUpdate.StartGeometryUpdate(runTime);
        }

        /// <summary>
        /// Owns three background workers. Each worker loops forever, waiting on its phase-1 handle
        /// and then its phase-2 handle. It does its job only when its completion event field is
        /// non-null.
        /// </summary>
        public class SystemsUpdater
        {
            private GameManager m_game;
            private RunTime m_runTime;
            private World m_world;

            private Thread m_threadAlpha;
            private Thread m_threadBeta;
            private Thread m_threadGamma;

            /// <summary>
            /// A non-null completion event marks pending work for that worker. The worker copies
            /// the event, nulls the field and then signals it, in that order. If it signalled
            /// first, the main thread could join and assign the next phase's event before the
            /// worker cleared the field, and that job would be lost.
            /// </summary>
            private ManualResetEvent m_eventAlpha;
            private ManualResetEvent m_eventBeta;
            private ManualResetEvent m_eventGamma;

            /// <summary>
            /// Completion events for the systems phase come from m_events1 and for the geometry
            /// phase from m_events2. Each join waits on its own pool.
            /// </summary>
            private EventPool m_events1;
            private EventPool m_events2;

            /// <summary>
            /// AutoResetEvent releases a single wait per Set, so each Set wakes its worker for
            /// exactly one phase.
            /// </summary>
            private EventWaitHandle m_wait1Alpha;
            private EventWaitHandle m_wait1Beta;
            private EventWaitHandle m_wait1Gamma;

            private EventWaitHandle m_wait2Alpha;
            private EventWaitHandle m_wait2Beta;
            private EventWaitHandle m_wait2Gamma;

            /// <summary>
            /// True means the next accepted call is StartUpdate. False means the next accepted call
            /// is StartGeometryUpdate.
            /// </summary>
            private bool SystemUpdatePhase;

            /// <summary>
            /// The workers start at the end of the constructor, after every handle they wait on
            /// exists. They run as background threads, so they don't keep the process alive.
            /// </summary>
            public SystemsUpdater(GameManager game, World world)
            {
                m_world = world;
                m_game = game;

                m_threadAlpha = new Thread(ThreadAlpha);
                m_threadBeta = new Thread(ThreadBeta);
                m_threadGamma = new Thread(ThreadGamma);

                m_eventAlpha = m_eventBeta = m_eventGamma = null;

                m_wait1Alpha = new AutoResetEvent(false);
                m_wait1Beta = new AutoResetEvent(false);
                m_wait1Gamma = new AutoResetEvent(false);

                m_wait2Alpha = new AutoResetEvent(false);
                m_wait2Beta = new AutoResetEvent(false);
                m_wait2Gamma = new AutoResetEvent(false);

                m_events1 = new EventPool();
                m_events2 = new EventPool();

                SystemUpdatePhase = true;

                m_threadAlpha.IsBackground = true;
                m_threadBeta.IsBackground = true;
                m_threadGamma.IsBackground = true;
                m_threadAlpha.Start();
                m_threadBeta.Start();
                m_threadGamma.Start();
            }

            /// <summary>
            /// m_runTime is replaced on every call, even when the phase flag causes the rest to be
            /// skipped.
            /// </summary>
            public void StartUpdate(RunTime runTime)
            {
                m_runTime = runTime;

                if (SystemUpdatePhase)
                {
                    // Waits for the geometry phase before handing out new work, so the two phases
                    // never run at the same time.
                    GeometryUpdateJoin();

                    // Each worker's field gets an event from m_events1 before its handle is set.
                    // The worker therefore sees pending work when it wakes.
                    m_events1.NextEventWait(ref m_eventAlpha);
                    m_events1.NextEventWait(ref m_eventBeta);
                    m_events1.NextEventWait(ref m_eventGamma);

                    m_wait1Alpha.Set();
                    m_wait1Beta.Set();
                    m_wait1Gamma.Set();

                    SystemUpdatePhase = false;
                }
            }

            public void SystemsUpdateJoin()
            {
                m_events1.Wait();
            }

            public void StartGeometryUpdate(RunTime runTime)
            {
                m_runTime = runTime;

                if (SystemUpdatePhase == false)
                {
                    // Waits for the systems phase before starting geometry work.
                    SystemsUpdateJoin();

                    m_events2.NextEventWait(ref m_eventAlpha);
                    m_events2.NextEventWait(ref m_eventBeta);
                    m_events2.NextEventWait(ref m_eventGamma);

                    m_wait2Alpha.Set();
                    m_wait2Beta.Set();
                    m_wait2Gamma.Set();

                    SystemUpdatePhase = true;
                }
            }
            
            public void GeometryUpdateJoin()
            {
                m_events2.Wait();
            }

            /// <summary>
            /// In the systems phase this worker updates the sea for the current section type. In
            /// the geometry phase it updates all sea geometry. A wake with a null event skips the
            /// work and moves on to the next wait.
            /// </summary>
            public void ThreadAlpha()
            {
                Thread thisThread = Thread.CurrentThread;

                while (true)
                {
                    m_wait1Alpha.WaitOne();
                    if (m_eventAlpha != null)
                    {
                        SectionType sectionType = m_world.Map.Map[m_world.CurrentSector.SectorPosition.SectionIdx];

                        m_world.Sea.Update(m_runTime, m_world, m_runTime.GameTicks, sectionType, m_world.WorldOffset, updateAll: false, activateThreading: false);

                        ManualResetEvent toSignal = m_eventAlpha;
                        m_eventAlpha = null;
                        toSignal.Set();
                    }

                    m_wait2Alpha.WaitOne();
                    if (m_eventAlpha != null)
                    {
                        SectionType sectionType = m_world.Map.Map[m_world.CurrentSector.SectorPosition.SectionIdx];
                        m_world.SeaGeometry.UpdateAll(m_runTime, m_game.AssetDB, m_world, m_world.Sea, activateThreading: false);

                        ManualResetEvent toSignal = m_eventAlpha;
                        m_eventAlpha = null;
                        toSignal.Set();
                    }
                }
            }
            /// <summary>
            /// In the systems phase this worker updates particles. In the geometry phase it updates
            /// particle geometry and then cloth, using the environment wind and a factor of 0.25.
            /// </summary>
            public void ThreadBeta()
            {
                Thread thisThread = Thread.CurrentThread;

                while (true)
                {
                    m_wait1Beta.WaitOne();
                    if (m_eventBeta != null)
                    {
                        m_world.Particles.Update(m_runTime, Async: false);

                        ManualResetEvent toSignal = m_eventBeta;
                        m_eventBeta = null;
                        toSignal.Set();
                    }

                    m_wait2Beta.WaitOne();
                    if (m_eventBeta != null)
                    {
                        m_world.ParticleGeo.Update(m_runTime, m_world.WorldCamera, m_world.Particles, Async: false);
                        m_world.Cloth.Update(m_runTime, m_world.WorldCamera.Spatial,
                            m_world.EnvironmentSystem.Wind, 0.25f, activateThreading: false);

                        ManualResetEvent toSignal = m_eventBeta;
                        m_eventBeta = null;
                        toSignal.Set();
                    }
                }
            }
            /// <summary>
            /// In the systems phase this worker updates environment particles and sector terrain
            /// visibility. In the geometry phase it updates their geometry and the sector terrain
            /// geometry.
            /// </summary>
            public void ThreadGamma()
            {
                Thread thisThread = Thread.CurrentThread;

                while (true)
                {
                    m_wait1Gamma.WaitOne();
                    if (m_eventGamma != null)
                    {
                        m_world.EnvironmentParticles.Update(m_runTime, Async: false);
                        m_world.UpdateSectorTerrainVis();

                        ManualResetEvent toSignal = m_eventGamma;
                        m_eventGamma = null;
                        toSignal.Set();
                    }

                    m_wait2Gamma.WaitOne();
                    if (m_eventGamma != null)
                    {
                        m_world.EnvironmentParticleGeo.Update(m_runTime, m_world.WorldCamera, m_world.EnvironmentParticles, Async: false);
                        m_world.UpdateSectorTerrainGeo();

                        ManualResetEvent toSignal = m_eventGamma;
                        m_eventGamma = null;
                        toSignal.Set();
                    }
                }
            }
        }
    }
}
