/*
 * Runs one frame of water-surface updates over a rectangle of grid indices. Update copies shared
 * parameters into every job, splits the j range into one slice per job and runs each job's
 * CalculateVerts either on the ThreadPool or inline, then waits on the EventPool before returning.
 * CalculateVerts runs the WaterSystem steps for its slice in a fixed order: sort vertices first,
 * then patch updates, then heights, positions, colours and normals for updated vertices, and far
 * defaults for the rest. Each job owns its own vertex scratch arrays.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class WaterProcessor
    {
        public void Update(
            WaterSystem system,
            RunTime runTime,
            World world,
            SectionType type,
            WorldLocation center,
            bool threadingActive,
            Int32 minI,
            Int32 maxI,
            Int32 minJ,
            Int32 maxJ)
        {
            Int32 i;
            for (i = 0; i < JobCount; ++i)
            {
                WaterUpdateJob job = m_jobs[i];
                job.m_param_system = system;
                job.m_param_runTime = runTime;
                job.m_param_world = world;
                job.m_param_type = type;
                job.m_param_center = center;
                job.m_param_intensity = system.LastBeaufort;
            }

            // Each slice holds count / JobCount rows, and the upper bound is clamped to maxJ. With
            // JobCount 1 and j from 0 to 63, jSlice is 64, maxSliceJ of 64 is clamped to 63, and
            // the one job covers 0..63.
            Int32 jSlice = (maxJ - minJ + 1) / JobCount;

            Int32 currentJ = minJ;
            Int32 maxSliceJ = minJ + jSlice;

            for (i = 0; i < JobCount; ++i)
            {
                WaterUpdateJob job = m_jobs[i];

                if (maxSliceJ > maxJ)
                {
                    maxSliceJ = maxJ;
                }

                job.m_minI = minI;
                job.m_maxI = maxI;
                job.m_minJ = currentJ;
                job.m_maxJ = maxSliceJ;

                if (threadingActive)
                {
                    // The job's UpdateEvent is passed by reference to the pool before the work is
                    // queued, so the event is in place before CalculateVerts can run and signal
                    // it.
                    m_events.NextEventWait(ref job.UpdateEvent);
                    ThreadPool.QueueUserWorkItem(job.CalculateVerts);
                }
                else
                {
                    // Inline runs leave UpdateEvent null, so CalculateVerts signals nothing.
                    job.CalculateVerts(null);
                }

                currentJ = maxSliceJ + 1;
                maxSliceJ += jSlice;
            }

            m_events.Wait();
        }

        public const Int32 JobCount = 1;

        private EventPool m_events;
        private WaterUpdateJob[] m_jobs;

        public WaterProcessor()
        {
            m_events = new EventPool();
            m_jobs = new WaterUpdateJob[JobCount];

            for (Int32 i = 0; i < JobCount; ++i)
            {
                m_jobs[i] = new WaterUpdateJob();

                Int32 maxVertCount = WaterSystem.WATERVERTCOUNT;

                // Both scratch arrays are sized to the full vertex count, so a slice never
                // outgrows them.
                m_jobs[i].m_vertsToUpdate = new VertToUpdate[maxVertCount];
                m_jobs[i].m_vertsToDefault = new VertToUpdate[maxVertCount];
                m_jobs[i].UpdateEvent = null;
            }
        }

        /// <summary>
        /// Work item for one slice; Update fills its m_param_ fields and bounds before each run.
        /// </summary>
        public class WaterUpdateJob
        {
            public ManualResetEvent UpdateEvent;

            public Int32 m_minI;
            public Int32 m_maxI;
            public Int32 m_minJ;
            public Int32 m_maxJ;

            public WaterSystem m_param_system;
            public RunTime m_param_runTime;
            public World m_param_world;
            public SectionType m_param_type;
            public Single m_param_intensity;
            public WorldLocation m_param_center;
            public Vector2 m_param_harbor;

            public VertToUpdate[] m_vertsToUpdate;
            public VertToUpdate[] m_vertsToDefault;

            public void CalculateVerts(Object obj)
            {
                Int32 updateCount = 0;
                Int32 defaultCount = 0;

                // Splits the slice's vertices into those to update and those to reset to far
                // defaults, and returns how many entries of each array are filled. Later steps
                // read only that many entries.
                m_param_system.GenerateVertInfo(m_vertsToUpdate,
                                                m_vertsToDefault,
                                                m_minI,
                                                m_maxI,
                                                m_minJ,
                                                m_maxJ,
                                                out updateCount,
                                                out defaultCount);

                m_param_system.GenerateHarborIntensities(m_minI, m_maxI, m_minJ, m_maxJ);

                m_param_system.UpdateHeightPatch(m_param_runTime, m_minI, m_maxI, m_minJ, m_maxJ);
                m_param_system.UpdateFoamPatch(m_param_runTime, m_minI, m_maxI, m_minJ, m_maxJ);

                m_param_system.UpdateTerrainHeights(m_param_world, m_vertsToUpdate, updateCount);
                m_param_system.CalculateVertPositions(m_vertsToUpdate, updateCount);
                m_param_system.CalculateColors(m_vertsToUpdate, updateCount);
                m_param_system.CalculateVertUpdateNormals(m_vertsToUpdate, updateCount);
                m_param_system.SetFarDefaults(m_vertsToDefault, defaultCount);

                m_param_system.LastVertUpdateCount += updateCount;

                // The event is signalled last, after all the work and the counter update. The
                // field is cleared first, so the job holds no event going into its next run.
                if (UpdateEvent != null)
                {
                    ManualResetEvent temp = UpdateEvent;
                    UpdateEvent = null;
                    temp.Set();
                }
            }
        }
    }
}
