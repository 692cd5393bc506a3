/*
 * Simulates a small flock of decorative birds that follow the player and picks which bird model is
 * drawn each frame. Every bird owns two pooled props, a soaring one and a flapping one, made once
 * in the constructor. Update moves the first few birds, with the count set by whether the current
 * sector has a town. Each bird steers toward a random target, is respawned near the player when it
 * strays too far, and adds whichever of its two props matches its wing phase to BirdEnts. The
 * frame also tracks the nearest bird so a flapping sound can be played from it now and then.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProjectB
{
    public class Birds
    {

        /// <summary>
        /// Per-bird state: a physics state, a target, and two timers that roll over. Stride sets
        /// the wing phase and Retarget sets when a new target is chosen.
        /// </summary>
        class Bird
        {
            public enum BirdTypes
            {
                Cormorant,
                Gull,
                Thrush
            }

            public BirdTypes BirdType;
            public Vector3 Accel;
            public Vector3 Velocity;
            public Vector3 RandAccelOff;
            public WorldLocation Position;
            public WorldLocation Target;

            public float Stride;
            public float StrideTime;

            public float Retarget;
            public float RetargetTime;

            /// <summary>
            /// Velocity starts as a random vector with each axis in -10 to 10. RetargetTime is 0,
            /// so the first Update that has a positive frame time picks a target at once.
            /// </summary>
            public Bird(float stride)
            {
                this.BirdType = BirdTypes.Gull;
                this.Accel = default(Vector3);
                this.RandAccelOff = default(Vector3);
                this.Velocity = new Vector3(MathUtil.Rand(-10f, 10f), MathUtil.Rand(-10f, 10f), MathUtil.Rand(-10f, 10f));
                this.Position = default(WorldLocation);
                this.Target = default(WorldLocation);

                this.Stride = stride;
                this.StrideTime = 1f;

                this.Retarget = 0f;
                this.RetargetTime = 0f;
            }
        }

        const int MAXBIRDS = 24;

        /// <summary>
        /// Bird i uses props BirdSoarEnts[i] and BirdFlapEnts[i], so all three collections must
        /// stay the same length and order.
        /// </summary>
        Bird[] BirdArr = new Bird[MAXBIRDS];

        /// <summary>
        /// Rebuilt on every Update call with one prop per active bird: the flap prop during the
        /// wing beat, otherwise the soar prop.
        /// </summary>
        public List<PropEntity> BirdEnts = new List<PropEntity>(MAXBIRDS);

        public List<PropEntity> BirdSoarEnts = new List<PropEntity>(MAXBIRDS);
        public List<PropEntity> BirdFlapEnts = new List<PropEntity>(MAXBIRDS);

        public Handle<Prop> BirdPropSoar = new Handle<Prop>("prp_bird_soar");
        public Handle<Prop> BirdPropFlap = new Handle<Prop>("prp_bird_flap");

        float m_timeSinceSquawk = 0f;
        float m_squawkTime = 10f;
        Handle<string> m_squawk = new Handle<string>("snd_bird_flapping");

        /// <summary>
        /// Starting strides step by 0.05 per bird (0, 0.05 … 1.15 for 24 birds), so the wing beats
        /// are staggered rather than all in step.
        /// </summary>
        public Birds(StringManager strings, PropFactory props)
        {
            float stride = 0f;
            for (int i = 0; i < MAXBIRDS; i++)
            {
                this.BirdArr[i] = new Bird(stride);
                stride += .05f;

                this.BirdSoarEnts.Add(props.Create(BirdPropSoar));
                this.BirdFlapEnts.Add(props.Create(BirdPropFlap));
            }

            m_squawkTime += MathUtil.Rand(5f, 30f);
        }

        /// <summary>
        /// Birds whose index is at or above the active count are not moved this frame and get no
        /// entry in BirdEnts.
        /// </summary>
        public void Update(RunTime runTime, GameManager game, World world)
        {
            Town t = world.CurrentSector.Town;
            bool isTown = t.TownSize > 0;
            float elapsed = runTime.FrameTime;
            Vector3 wind = world.EnvironmentSystem.Wind;

            // range is 225 and squawkRange is 202.5. closestLength is 225² = 50625, which is
            // compared against squared distances so no square root is needed.
            float range = 300f * .75f;
            float squawkRange = range * .9f;

            float closestLength = range * range;

            WorldLocation playerLoc = world.Player.Location;

            // Outside a town 4 birds are active, a base town uses all 24, and any other town uses
            // 12.
            int count = 4;

            if (isTown)
            {
                if (t.BaseTown)
                    count = MAXBIRDS;
                else
                    count = MAXBIRDS / 2;
            }

            Spatial closeBird = null;
            // 90000 is 300², so only birds within 300 units of the player can become the sound
            // source.
            float squawkClose = 90000f;
            bool isCloseSquawk = false;

            this.BirdEnts.Clear();
            for (int i = 0; i < count; i++)
            {
                PropEntity bpSoar = this.BirdSoarEnts[i];
                PropEntity bpFlap = this.BirdFlapEnts[i];

                Bird bird = this.BirdArr[i];

                bool teleport = false;
                // The distance is measured from the bird's position before this frame's move. The
                // squawk check below uses the same squared length.
                Vector3 dir = bird.Position.PositionInSection - playerLoc.PositionInSection;
                float len = dir.LengthSquared();
                if (len > closestLength)
                    teleport = true;

                float retarget = bird.Retarget + elapsed;
                // Subtracting RetargetTime keeps the leftover time, so the timer does not drift. A
                // teleport forces a new target whatever the timer says.
                if (retarget > bird.RetargetTime || teleport)
                {
                    retarget -= bird.RetargetTime;
                    bird.RetargetTime = MathUtil.Rand(30f, 60f);
                    Vector3 from = default(Vector3);
                    float rand = MathUtil.Rand(0f, 1f);
                    Vector3 to = default(Vector3);
                    // Outside a town, the target is 225 units from the player in a random
                    // horizontal direction at height 30. A teleported bird reappears 202.5 units
                    // out along that same direction.
                    if (!isTown)
                    {
                        Vector3 near = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f);
                        MathUtil.Normalize(ref near);
                        to = playerLoc.PositionInSection + near * range;
                        to.Z = 30f;
                        from = playerLoc.PositionInSection + near * squawkRange;
                        from.Z = 30f;
                    }
                    else
                    {
                        // About 5% of retargets: the target is at water level along the dock's
                        // forward axis. The bird spawns 202.5 units from the player on the side
                        // opposite the target, so it crosses past the player.
                        if (rand > 0.95f)
                        {
                            to = t.DockableArea.Position + (t.DockableArea.Forward * MathUtil.Rand(-0.75f, 0f) * MathUtil.Rand(-1f,1f));
                            to.Z = 0f;
                            Vector3 near = playerLoc.PositionInSection - to;
                            MathUtil.Normalize(ref near);
                            from = playerLoc.PositionInSection + near * squawkRange;
                            from.Z = MathUtil.Rand(5f, 20f);
                        }
                        else if (rand > 0.5f)
                        {
                            to = t.DockableArea.Position + (t.DockableArea.Forward * MathUtil.Rand(-0.5f, 0.5f)) + (t.DockableArea.Side * MathUtil.Rand(-1f, 1f));
                            to.Z = MathUtil.Rand(15f, 30f);
                            from = playerLoc.PositionInSection + new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f) * squawkRange;
                            from.Z = MathUtil.Rand(5f, 20f);
                        }
                        else if (rand > 0.25f)
                        {
                            to = world.Player.Spatial.Position;
                            to.Z = MathUtil.Rand(15f, 30f);
                            from = playerLoc.PositionInSection + new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f) * squawkRange;
                            from.Z = MathUtil.Rand(15f, 30f);
                        }
                        else
                        {
                            to = playerLoc.PositionInSection + new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), 0f) * 300;
                            to.Z = MathUtil.Rand(30f, 30f);
                            Vector3 near = playerLoc.PositionInSection - to;
                            MathUtil.Normalize(ref near);
                            from = playerLoc.PositionInSection + near * squawkRange;
                            from.Z = MathUtil.Rand(5f, 20f);
                        }
                    }

                    bird.Target.PositionInSection = to;
                    // Only a teleport moves the bird. Otherwise it keeps its position and just
                    // flies toward the new target.
                    if (teleport)
                    {
                        bird.Position.PositionInSection = from;
                        float scl = MathUtil.Rand(0.5f, 1f);
                        Vector3 bscl = new Vector3(1f);
                        Vector4 tint = new Vector4(0f,0f,0f,1f);
                        // scl falls in 0.5–1. Values above 0.6 give scale 0.65 with a grey tint.
                        // The rest (0.5–0.6) get scale 0.4 with a brown tint. Both props get the
                        // same values, so switching between them does not show.
                        if (scl > 0.6f)
                        {
                            bscl = new Vector3(0.65f);
                            tint = new Vector4(0.5f, 0.5f, 0.5f, 1f);
                        }
                        else if (scl > 0.3f)
                        {
                            bscl = new Vector3(0.4f);
                            tint = new Vector4(0.25f, 0.15f, 0.05f, 1f);
                        }
                        bpSoar.Spatial.Scale = bscl;
                        bpFlap.Spatial.Scale = bscl;
                        bpSoar.Tint = tint;
                        bpFlap.Tint = tint;
                    }
                }
                bird.Retarget = retarget;

                Vector3 randAccelOff = bird.RandAccelOff;
                Vector3 forward = bpSoar.Spatial.Forward;
                Vector3 up = bpSoar.Spatial.Up;

                // A nose-up bird (forward.Z > 0) runs its stride clock up to 5 times faster, so it
                // flaps more while climbing.
                float stride = bird.Stride + elapsed;
                if (forward.Z > 0f)
                    stride += elapsed * 4f * forward.Z;
                if (stride > bird.StrideTime)
                {
                    stride -= bird.StrideTime;
                    // The next stride lasts 0.3 to 3.3 seconds. Because it is the product of two
                    // random values, short strides are more likely. A fresh random acceleration
                    // offset comes with each stride.
                    bird.StrideTime = 0.3f + MathUtil.Rand(0f, 3f) * MathUtil.Rand(0f, 1f);
                    randAccelOff = new Vector3(MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f), MathUtil.Rand(-1f, 1f));
                }
                bird.RandAccelOff = randAccelOff;

                // The bird counts as flapping only for the first 0.1 seconds after its stride
                // rolls over.
                bool isFlapping = stride < 0.1f;

                bird.Stride = stride;
                // The bird with the smallest squared distance this frame becomes the sound source.
                // Its flapping state decides whether the sound may play.
                if (len < squawkClose)
                {
                    closeBird = bpSoar.Spatial;
                    squawkClose = len;
                    isCloseSquawk = isFlapping;
                }

                Vector3 right = bpSoar.Spatial.Right;
                Quaternion rotation = bpSoar.Spatial.Rotation;

                Vector3 direction = bird.Position.RelativePositionWrap(bird.Target);
                Vector3 newDir = direction;
                MathUtil.Normalize(ref newDir);
                
                Vector3 accel = default(Vector3);

                float RDOT = Vector3.Dot(right, newDir);
                float DTL = MathUtil.Saturate(RDOT);
                float DTR = MathUtil.Saturate(-RDOT);

                if (Vector3.Dot(forward, newDir) < 0)
                {
                    if (RDOT > 0)
                    {
                        DTL = 1.0f;
                        DTR = 0.0f;
                    }
                    else
                    {
                        DTR = 1.0f;
                        DTL = 0.0f;
                    }
                }
                        
                DTL *= elapsed * 0.25f;
                DTR *= elapsed * 0.25f;

                float DZ = Vector3.Dot(bpSoar.Spatial.Up, newDir);
                float UD = MathUtil.Saturate(DZ);
                float DD = MathUtil.Saturate(-DZ);

                // The climb is capped: a heading steeper than Z 0.5 is flattened and renormalised,
                // so the bird never points straight up at a high target.
                if (newDir.Z > 0.5f)
                {
                    newDir.Z = 0.5f;
                    MathUtil.Normalize(ref newDir);
                }

                // Crossing with world up gives a sideways axis, and crossing back gives an up
                // vector at right angles to the heading. Together they form the level orientation
                // the rotation eases toward, at elapsed * 0.1 per frame.
                Vector3 bon = Vector3.Cross(newDir, Vector3.UnitZ);
                Vector3 tan = Vector3.Cross(bon, newDir);

                Quaternion stabiliser = MathUtil.CreateRotation(ref newDir, tan);

                rotation = Quaternion.Lerp(rotation, stabiliser, elapsed * 0.1f);
                rotation.Normalize();

                float length = direction.LengthSquared();
                // Within 20 units of the target (400 squared), the push back grows linearly with
                // closeness. At 10 units, length 100 gives nl = 0.75. The same factor advances the
                // retarget timer, so a bird that has arrived picks a new target sooner.
                if (length < 20f * 20f)
                {
                    float nl = (20f * 20f - length) * (1f / (400f));
                    accel -= (nl * newDir) * 0.1f;
                    bird.Retarget += bird.RetargetTime * elapsed * nl;
                }

                Vector3 up2 = Vector3.Transform(Vector3.UnitY, rotation);

                accel += up2 * 2f + (randAccelOff * 0.2f);

                if (isFlapping)
                {
                    accel += up2 * 5f;
                    accel += up * 10f;
                }
                else
                    accel += wind * 0.05f;

                // Acceleration is smoothed toward the new value at three times the frame time,
                // which damps sudden jumps from the random offsets.
                accel = Vector3.Lerp(bird.Accel, accel, elapsed * 3f);
                bird.Accel = accel;

                // Velocity decays by the frame time and gains acceleration. Its direction is then
                // pulled slightly toward the current facing, and its speed is clamped to 4–20. A
                // speed of 25 becomes 20, and 2 becomes 4.
                Vector3 velp = (bird.Velocity * (1f - elapsed)) + (accel * elapsed);
                Vector3 velpn = velp;
                MathUtil.Normalize(ref velpn);
                velpn = velpn * (1f - elapsed) + forward * elapsed;
                MathUtil.Normalize(ref velpn);
                velp = velpn * MathUtil.Clamp(velp.Length(), 4f, 20f);

                bird.Velocity = velp;

                Vector3 pos = bird.Position.PositionInSection + velp* elapsed;
                bird.Position.PositionInSection = pos;
                Vector3 boidPos = bird.Position.PositionInSection;

                bpSoar.Spatial.Position = boidPos;
                bpSoar.Spatial.Rotation = rotation;

                bpFlap.Spatial.Position = boidPos;
                bpFlap.Spatial.Rotation = rotation;

                this.BirdEnts.Add(isFlapping ? bpFlap : bpSoar);
            }

            // The sound needs more than 60 seconds since the last one and a flapping nearest bird.
            // Otherwise the timer keeps counting, so the sound fires on the first frame both
            // conditions hold.
            float st = m_timeSinceSquawk + elapsed;
            if (st > 60f && closeBird != null)
            {
                if (isCloseSquawk)
                {
                    st = 0f;
                    game.Sounds.PlaySound(m_squawk, 0, false, closeBird);
                }
            }
            m_timeSinceSquawk = st;
        }
    }
}
