/*
 * Runs particle emitters and their particles; callers only enqueue requests, and everything else
 * happens inside Update. Each request is an Emitter record tagged with a Request kind. Update
 * swaps the request buffer under the lock and applies creates, removals and section shifts in
 * arrival order. It then advances the emitters, which release particles by rate and by movement,
 * and finally ages, moves and expires the particles. All random draws come from one generator used
 * only inside Update.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Emitters and their live particles, driven by ParticleType.Data. Create/Remove/ShiftPosition come from the main
    /// thread and are queued; Update (a worker thread) applies them in order, then emits, moves and expires particles.
    /// Positions are player-local.
    /// </summary>
    public class ParticleController
    {
        private class Emitter
        {
            public Handle<ParticleType> Handle;
            public ParticleType Type;
            public Spatial Attach;
            public Vector3 Position;
            public Vector3 LastOrigin;
            /// <summary>
            /// This frame's origin movement when Follow is set, added to each of its particles.
            /// </summary>
            public Vector3 Moved;
            public Quaternion Rotation;
            public float Scale;
            public Vector4 Tint;
            public float Age;
            public float Rate;
            /// <summary>
            /// Fractional particles owed; the whole part is released each update and the remainder
            /// carries over.
            /// </summary>
            public float ReleaseDebt;
            /// <summary>
            /// Count of this emitter's live particles, checked against ReleaseParticleMax.
            /// </summary>
            public int Live;
            public bool Started;

            /// <summary>
            /// Kind defaults to Create, the enum's first value, so the CreateParticle overloads
            /// leave it unset.
            /// </summary>
            public Request Kind;
        }

        private enum Request
        {
            Create,
            RemoveByAttach,
            RemoveByType,
            Shift,
        }

        private struct Particle
        {
            /// <summary>
            /// A particle keeps its emitter after the emitter expires by ReleaseLife, and reads its
            /// Type data and Moved through it.
            /// </summary>
            public Emitter Owner;
            public Vector3 Position;
            public Vector3 Velocity;
            public Vector2 Size;
            public float Rotation;
            public float RotationSpeed;
            public float Age;
            public float Life;
        }

        private ParticleManager m_manager;
        private readonly object m_lock = new object();
        /// <summary>
        /// Two lists are traded under the lock: callers add to one while Update drains the other
        /// without holding the lock.
        /// </summary>
        private List<Emitter> m_requests = new List<Emitter>();
        private List<Emitter> m_requestsWork = new List<Emitter>();
        private List<Emitter> m_emitters = new List<Emitter>();
        private List<Particle> m_particles = new List<Particle>();
        private MathUtil.SeedChain m_random = new MathUtil.SeedChain(977);

        public ParticleController(ParticleManager manager)
        {
            m_manager = manager;
        }

        public void CreateParticle(Handle<ParticleType> type, Vector3 pos, Quaternion rot, float scale, Vector4 tint)
        {
            Queue(new Emitter { Handle = type, Position = pos, Rotation = rot, Scale = scale, Tint = tint });
        }

        public void CreateParticle(Handle<ParticleType> type, Spatial attach, float scale, Vector4 tint)
        {
            Queue(new Emitter { Handle = type, Attach = attach, Rotation = Quaternion.Identity, Scale = scale, Tint = tint });
        }

        /// <summary>Attached at offset in the Spatial's frame; with a null Spatial, offset is the position.</summary>
        public void CreateParticle(Handle<ParticleType> type, Spatial attach, Vector3 offset, Quaternion rot)
        {
            Queue(new Emitter { Handle = type, Attach = attach, Position = offset, Rotation = rot, Scale = 1f, Tint = Vector4.One });
        }

        public void RemoveParticles(Spatial attach)
        {
            Queue(new Emitter { Attach = attach, Kind = Request.RemoveByAttach });
        }

        public void RemoveParticles(Handle<ParticleType> type)
        {
            Queue(new Emitter { Handle = type, Kind = Request.RemoveByType });
        }

        /// <summary>Moves everything by offset when the player changes section.</summary>
        public void ShiftPosition(Vector3 offset)
        {
            Queue(new Emitter { Position = offset, Kind = Request.Shift });
        }

        public void Update(RunTime runTime, bool Async)
        {
            lock (m_lock)
            {
                List<Emitter> swap = m_requests;
                m_requests = m_requestsWork;
                m_requestsWork = swap;
            }

            // Requests apply in arrival order, so a removal queued after a create in the same
            // frame removes that emitter.
            for (int i = 0; i < m_requestsWork.Count; i++)
            {
                Apply(m_requestsWork[i]);
            }
            // Cleared so this list is empty when it next becomes the queue.
            m_requestsWork.Clear();

            float dt = runTime.FrameTime;
            UpdateEmitters(dt);
            UpdateParticles(dt);
        }

        private void Queue(Emitter request)
        {
            lock (m_lock)
            {
                m_requests.Add(request);
            }
        }

        private void Apply(Emitter request)
        {
            if (request.Kind == Request.Shift)
            {
                // attached emitters move with their Spatial; everything else is moved here
                Vector3 offset = request.Position;
                foreach (Emitter emitter in m_emitters)
                {
                    // LastOrigin moves too, so the section change is not measured as movement next
                    // update, which would release a movement burst and carry Follow particles
                    // along.
                    emitter.LastOrigin += offset;
                    if (emitter.Attach == null)
                    {
                        emitter.Position += offset;
                    }
                }
                for (int i = 0; i < m_particles.Count; i++)
                {
                    Particle p = m_particles[i];
                    p.Position += offset;
                    m_particles[i] = p;
                }
            }
            else if (request.Kind == Request.Create)
            {
                // A handle the manager cannot resolve drops the request silently.
                request.Type = m_manager.Get(request.Handle);
                if (request.Type != null)
                {
                    m_emitters.Add(request);
                }
            }
            else
            {
                Predicate<Emitter> match = e => request.Kind == Request.RemoveByAttach ? e.Attach == request.Attach : e.Handle.Equals(request.Handle);
                m_emitters.RemoveAll(match);
                // Particles of the removed emitters are dropped with them.
                m_particles.RemoveAll(p => match(p.Owner));
            }
        }

        private void UpdateEmitters(float dt)
        {
            // Walking backward lets RemoveAt on an expired emitter skip nothing.
            for (int e = m_emitters.Count - 1; e >= 0; e--)
            {
                Emitter emitter = m_emitters[e];
                ParticleData data = emitter.Type.Data;
                Vector3 origin = Origin(emitter);
                Vector3 moved = origin - emitter.LastOrigin;
                emitter.LastOrigin = origin;

                // The first update only picks a rate and releases the initial burst; moved is
                // discarded that frame because LastOrigin started at zero, and Age does not
                // advance.
                if (!emitter.Started)
                {
                    emitter.Started = true;
                    emitter.Rate = MathUtil.Rand(ref m_random, data.ReleaseRateMin, data.ReleaseRateMax);
                    for (int i = 0; i < data.ReleaseInitial; i++)
                    {
                        Emit(emitter, data);
                    }
                    continue;
                }

                emitter.Moved = data.Follow ? moved : Vector3.Zero;
                // A negative ReleaseLife means the emitter never expires by age.
                if (data.ReleaseLife >= 0f && emitter.Age >= data.ReleaseLife)
                {
                    // its particles live on where they are
                    emitter.Moved = Vector3.Zero;
                    m_emitters.RemoveAt(e);
                    continue;
                }
                emitter.Age += dt;

                // Rate plus MovementEmission per unit of origin speed, with the 0.001 floor
                // guarding a zero dt: rate 2.5, dt 0.1, moving 0.5 this frame with
                // MovementEmission 2 gives (2.5 + 2 × 5) × 0.1 = 1.25, so one particle now and
                // 0.25 carried.
                emitter.ReleaseDebt += (emitter.Rate + data.MovementEmission * moved.Length() / Math.Max(dt, 0.001f)) * dt;
                while (emitter.ReleaseDebt >= 1f)
                {
                    emitter.ReleaseDebt -= 1f;
                    // ReleaseParticleMax of zero or less means no cap; at the cap the debt is
                    // still spent, so skipped particles are lost rather than delayed.
                    if (data.ReleaseParticleMax <= 0 || emitter.Live < data.ReleaseParticleMax)
                    {
                        Emit(emitter, data);
                    }
                }
            }
        }

        private void UpdateParticles(float dt)
        {
            int count = m_particles.Count;
            // Expired particles are swap-removed with the last entry; walking backward means that
            // entry was already updated this frame.
            for (int i = count - 1; i >= 0; i--)
            {
                Particle p = m_particles[i];
                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    // Frees a slot under the owner's ReleaseParticleMax.
                    p.Owner.Live--;
                    m_particles[i] = m_particles[m_particles.Count - 1];
                    m_particles.RemoveAt(m_particles.Count - 1);
                    continue;
                }
                ParticleData data = p.Owner.Type.Data;
                Vector3 turbulence = RandomVector() * data.Turbulence;
                p.Velocity += (data.Acceleration + turbulence) * dt;
                // Drag scales velocity by 1 - Drag·dt, floored at zero: drag 0.5 at dt 0.1 keeps
                // 95%.
                p.Velocity *= Math.Max(0f, 1f - data.Drag * dt);
                // Owner.Moved is zero unless the emitter follows, and is zeroed when it expires.
                p.Position += p.Velocity * dt + p.Owner.Moved;
                p.Size += new Vector2(data.GrowthRate * dt);
                p.Rotation += p.RotationSpeed * dt;
                m_particles[i] = p;
            }
        }

        private Vector3 Origin(Emitter emitter)
        {
            if (emitter.Attach == null)
            {
                return emitter.Position;
            }
            Transform world = emitter.Attach.World;
            // For attached emitters Position is an offset in the Spatial's frame, rotated into
            // world orientation here.
            return world.Position + Vector3.Transform(emitter.Position, world.Rotation);
        }

        private void Emit(Emitter emitter, ParticleData data)
        {
            // Attached emitters combine the Spatial's current world rotation with their own.
            Quaternion rotation = emitter.Attach == null ? emitter.Rotation : emitter.Attach.World.Rotation * emitter.Rotation;
            Vector3 spread = RandomVector();
            if (data.EmissionEdge)
            {
                // With EmissionEdge the random spread is normalised, so starts lie at
                // EmissionRadius instead of anywhere inside the cube.
                MathUtil.Normalize(ref spread);
            }
            // Offset, speed and size all scale with the emitter's Scale.
            Vector3 offset = (data.Offset + spread * data.EmissionRadius) * emitter.Scale;

            // AngleRandom jitters the base direction before renormalising, so larger values widen
            // the spray.
            Vector3 direction = data.Direction + RandomVector() * data.AngleRandom;
            MathUtil.Normalize(ref direction);
            float speed = MathUtil.Rand(ref m_random, data.SpeedMin, data.SpeedMax) * emitter.Scale;

            Particle p = new Particle();
            p.Owner = emitter;
            p.Position = Origin(emitter) + Vector3.Transform(offset, rotation);
            p.Velocity = Vector3.Transform(direction, rotation) * speed;
            float sizeX = MathUtil.Rand(ref m_random, data.SizeMin.X, data.SizeMax.X);
            // UniformScale reuses the X size for Y, keeping particles square.
            p.Size = new Vector2(sizeX, data.UniformScale ? sizeX : MathUtil.Rand(ref m_random, data.SizeMin.Y, data.SizeMax.Y)) * emitter.Scale;
            p.Rotation = MathUtil.Rand(ref m_random, data.RotationMin, data.RotationMax);
            p.RotationSpeed = MathUtil.Rand(ref m_random, data.RotationSpeedMin, data.RotationSpeedMax);
            p.Life = MathUtil.Rand(ref m_random, data.LifeTimeMin, data.LifeTimeMax);
            m_particles.Add(p);
            emitter.Live++;
        }

        /// <summary>A random point in the cube [-1, 1]^3.</summary>
        private Vector3 RandomVector()
        {
            return new Vector3(MathUtil.Rand(ref m_random, -1f, 1f), MathUtil.Rand(ref m_random, -1f, 1f), MathUtil.Rand(ref m_random, -1f, 1f));
        }
    }
}
