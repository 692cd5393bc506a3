/*
 * Manages a fixed pool of 597 Cloth objects that are created up front, handed out by Add and
 * released by parent through Remove. Each Update refreshes every active cloth's camera score and
 * smoothed velocity, then sorts the pool so the nearest cloths in front of the camera come first.
 * It then splits the sorted list among three ClothProcessor instances, which run either on the
 * thread pool or inline. After calling m_events.Wait it collects, into MeshEntities, the mesh
 * entities of active cloths among the first 298 sorted entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;

namespace ProjectB {
    public class ClothSystem {
        public const int MaxCloth = 597;
        public const int MaxClothsFullUpdate = 12;
        public const int MaxClothsToUpdate = 24;
        
        private const int MaxVisible = 298;
        private const int MaxClothProcessors = 3;

        private const float MaxWind = 15;
        private const float MaxWindInv = 1.0f/MaxWind;

        private List<Cloth> m_cloths;
        public List<MeshEntity> MeshEntities;
        ClothDistComparer m_clothCompararer;
        
        public int LastUpdateProcessTime = 0;

        private ClothProcessor[] m_clothProcessors;
        private EventPool m_events;

        public ClothSystem(BufferFactory bufferFactory) 
        {
            m_cloths = new List<Cloth>(MaxCloth);
            MeshEntities = new List<MeshEntity>(MaxVisible);
            m_clothCompararer = new ClothDistComparer();
            
            // Every cloth is built here, each with its own buffers, so Add only reuses existing
            // objects.
            for (int mi = 0; mi < MaxCloth; ++mi)
            {
                m_cloths.Add(new Cloth(ClothType.Sail, new Handle<Material>(), bufferFactory));
            }

            m_clothProcessors = new ClothProcessor[MaxClothProcessors];
            for (int i = 0; i < MaxClothProcessors; ++i)
            {
                m_clothProcessors[i] = new ClothProcessor();
            }
            m_events = new EventPool();
            LastUpdateProcessTime = 0;
        }

        // Returns the index of the newly added mast, or returns -1 if failed.
        public int Add(Spatial parent, ClothType type, Handle<Material> material, Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, Vector3 bottomRight)
        {
            // Takes the first cloth whose parent is null. If no earlier slot is free, the last
            // cloth is restarted whatever its state. The returned value is a position in m_cloths,
            // and Update re-sorts that list every frame.
            for (int mi = 0; mi < MaxCloth; ++mi)
            {
                Cloth m = m_cloths[mi];
                if (m.ParentSpatial == null || mi == (MaxCloth - 1))
                {
                    m.Start(parent, type, material, topLeft, topRight, bottomLeft, bottomRight);
                    return mi;
                }
            }
            return -1;
        }

        public void Remove(Spatial parent)
        {
            for (int mi = 0; mi < MaxCloth; ++mi)
            {
                Cloth m = m_cloths[mi];
                // Releases every cloth of this parent, since one parent can own several. Clearing
                // the parent also clears the mesh entity's parent.
                if (m.Active && Object.ReferenceEquals(m.ParentSpatial, parent))
                {
                    m.ParentSpatial = null;
                    m.MeshEnt.Visible = false;
                }
            }
        }

        public void SetFold(Spatial parent, float fold)
        {
            for (int mi = 0; mi < MaxCloth; ++mi)
            {
                Cloth m = m_cloths[mi];
                if (m.Active && Object.ReferenceEquals(m.ParentSpatial, parent))
                {
                    m.Fold = fold;
                }
            }
        }

        public void Update(RunTime runTime, Spatial worldView, Vector3 wind, float windVariable, bool activateThreading)
        {
            m_clothCompararer.WorldPosition = worldView.Position;
            m_clothCompararer.WorldDirection = worldView.Forward;

            float minStillLimit = 25 * 25; // squared distance

            // update the camera distance
            int clothCount = m_cloths.Count;
            int activeCount = 0;
            for (int n = 0; n < clothCount; ++n)
            {
                Cloth mast = m_cloths[n];
                if (mast.Active)
                {
                    mast.CalculateCameraDistance(worldView.Position, worldView.Forward);

                    Vector3 pos = mast.ParentSpatial.Position;
                    Vector3 toLastPos = pos - mast.LastPosition;
                    // A move of 25 units or more since the last frame is treated as a jump and
                    // leaves the velocity unchanged. Otherwise the displacement becomes a speed,
                    // with 0.01 added so a zero frame time cannot divide by zero, and is blended
                    // in slowly. For example, moving 2 units with FrameTime 0.04 gives 2/0.05 = 40
                    // units per second, blended with weight 0.01.
                    if (toLastPos.LengthSquared() < minStillLimit)
                    {
                        Vector3 otherMaxVelocity = toLastPos / (runTime.FrameTime + 0.01f);
                        mast.LastVelocity = Vector3.Lerp(mast.LastVelocity, (otherMaxVelocity), runTime.FrameTime * 0.25f);
                    }
                    mast.LastPosition = pos;
                    activeCount++;
                }
            }

            // The sort uses Cloth.CompareTo, so entries with MaxDist scores, including every
            // inactive cloth, end up at the back.
            m_cloths.Sort();

            // Wind length is clamped to 15 and scaled to 0..1, then remapped to 0.25..1. A wind of
            // length 6 gives 0.4 and then 0.55.
            float windStrength = MathUtil.Min(wind.Length(), MaxWind) * MaxWindInv;
            windStrength = 0.75f * windStrength + 0.25f;
            Vector3 windNorm = wind;
            MathUtil.Normalize(ref windNorm);

            // All processors share one list and interleave over it: processor n handles indices n,
            // n+3, n+6 and so on, up to clothCount.
            for (int n = 0; n < MaxClothProcessors; ++n)
            {
                ClothProcessor processor = m_clothProcessors[n];

                processor.Cloths                 = m_cloths;
                processor.StartIdx               = n;
                processor.EndIdx                 = clothCount;
                processor.Step                   = MaxClothProcessors;

                processor.RunTime                = runTime;

                processor.WindNorm               = windNorm;
                processor.WindStrength           = windStrength;
                processor.WindVariable           = 0.5f;
                
                processor.MaxClothsFullUpdate   = MaxClothsFullUpdate;
                processor.MaxClothsToUpdate     = MaxClothsToUpdate;
                processor.MaxVisible            = MaxVisible;

                if (activateThreading)
                {
                    // Each queued processor takes its event from the pool before it is queued, and
                    // m_events.Wait is called only after all three have been started.
                    m_events.NextEventWait(ref processor.UpdateEvent);
                    ThreadPool.QueueUserWorkItem(processor.Update);
                }
                else
                {
                    processor.Update(null);
                }
            }
            
            m_events.Wait();

            MeshEntities.Clear();
            // Only the first MaxVisible sorted entries are checked, so which cloths are drawn
            // depends on the sort above.
            for (int n = 0; n < MaxVisible; ++n)
            {
                if (m_cloths[n].Active)
                {
                    MeshEntities.Add(m_cloths[n].MeshEnt);
                }
            }
        }
    }
}
