using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace ProjectB
{
    /// <summary>
    /// Smooths a remotely driven object between network samples. UpdateExact takes each sample, and
    /// UpdatePredicted moves CurLocation and the current rotation toward it once per frame.
    /// </summary>
    public class InterpolatedTransform
    {
        private float m_curUpdateTime;
        private float m_smoothedUpdateTime;
        private float m_lastUpdateTime;

        private Quaternion m_lastRotation;
        private Quaternion m_nextRotation;
        private Quaternion m_currentRotation;

        private WorldLocation LastLocationPrev;

        public Quaternion LastRotation { get { return m_lastRotation; } }
        public Quaternion PredictedRotation { get { return m_currentRotation; } }

        public Vector3 Velocity;
        public Vector3 Accel;
        
        private WorldLocation LastLocation;
        public WorldLocation CurLocation;

        public InterpolatedTransform(Spatial initial, WorldLocation loc)
            : this(initial.Rotation, loc)
        {
        }

        public InterpolatedTransform(Quaternion rotation, WorldLocation loc)
        {
            m_curUpdateTime = 0.1f;
            m_smoothedUpdateTime = 0.1f;

            LastLocationPrev = loc;
            LastLocation = loc;
            CurLocation = loc;

            m_lastRotation = rotation;
            m_nextRotation = rotation;
            m_currentRotation = rotation;

            Velocity = Vector3.Zero;
        }

        #region Network transform reading
        public void ImportTransform(BinaryReader br)
        {
            // Read order must match ExportTransform: location, velocity, accel, then rotation
            // packed into one ulong.
            WorldLocation loc = new WorldLocation(br);

            HalfVector3 pos = new HalfVector3();
            pos.Import(br);

            HalfVector3 accel = new HalfVector3();
            accel.Import(br);

            // Half precision keeps only about three significant digits, so the received rotation
            // is close to unit length but not exact.
            HalfVector4 packedRotation = new HalfVector4();
            packedRotation.PackedValue = br.ReadUInt64();
            Vector4 rotVec = packedRotation.ToVector4();
            Quaternion rotation = new Quaternion(rotVec.X, rotVec.Y, rotVec.Z, rotVec.W);

            // local is false, so the object only snaps when the sample lands more than 25 units
            // away.
            UpdateExact(rotation, loc, pos.ToVector3(), accel.ToVector3(), false);
        }

        public void ExportTransform(BinaryWriter bw)
        {
            // Sends the last received location, not the smoothed CurLocation.
            LastLocation.Export(bw);

            HalfVector3 velocity = new HalfVector3(Velocity);
            velocity.Export(bw);

            HalfVector3 accel = new HalfVector3(Accel);
            accel.Export(bw);
            
            // Compress the rotational value
            Quaternion rotation = LastRotation;
            HalfVector4 packedRotation = new HalfVector4(new Vector4(rotation.X, rotation.Y, rotation.Z, rotation.W));
            bw.Write(packedRotation.PackedValue);
        }

        public void ImportTransformLocation(BinaryReader br)
        {
            WorldLocation loc = new WorldLocation(br);

            // Carries no velocity or accel, so prediction falls back to plain interpolation. The
            // rotation target stays unchanged.
            UpdateExact(LastRotation, loc, new Microsoft.Xna.Framework.Vector3(), new Microsoft.Xna.Framework.Vector3(), false);
        }

        public void ExportTransformLocation(BinaryWriter bw)
        {            
            LastLocation.Export(bw);
        }

        public void ImportTransformSector(BinaryReader br)
        {
            // Only the section survives; the position in the section becomes zero.
            WorldLocation loc = new WorldLocation((int)br.ReadByte(), new Microsoft.Xna.Framework.Vector3());

            UpdateExact(LastRotation, loc, new Microsoft.Xna.Framework.Vector3(), new Microsoft.Xna.Framework.Vector3(), false);
        }

        public void ExportTransformSector(BinaryWriter bw)
        {
            // The byte cast keeps only the low 8 bits, so section indexes above 255 don't
            // round-trip.
            bw.Write((byte)LastLocation.SectionIdx);
        }
        #endregion

        public void UpdatePredicted(RunTime runTime)
        {
            // Update our lerp time toward the goal
            float frametime = runTime.FrameTime;

            float timeSinceUpdate = m_curUpdateTime + frametime;
            m_curUpdateTime = timeSinceUpdate;

            // Get the percent time between updates.
            float updateInterval = m_lastUpdateTime;
            // Before the first UpdateExact, updateInterval is 0 and the division yields infinity
            // ahead of the clamp. Otherwise, with a previous gap of 0.1 s and 0.05 s elapsed,
            // ratio is 0.5. Values up to 2 carry on one full gap past the last sample.
            float ratio = MathUtil.Clamp(timeSinceUpdate / updateInterval, 0f, 2f);

            // Project our position forward to "now"
            // half becuase we are not predicting -into the future-
            // predicting the current time, running behind.
            WorldLocation predictedCur = LastLocationPrev;
            Vector3 lastUpdatePos = LastLocationPrev.RelativePositionWrap(LastLocation);
            predictedCur.PositionInSection += lastUpdatePos * ratio;
            
            // Extrapolates from the last sample with p + v*t + 0.5*a*t*t, using t since that
            // sample arrived.
            WorldLocation predictedFwd = LastLocation;

            // This is only "true" in the case of a few situations, particularly knock-back
            // where the server simulates ahead of the clients

            // Furthermore, this end result is better than somethign like dead reckoning
            // as it interpolates into short term future predictions, and corrects for
            // where the real velocity _should_ be think (applying after things)
            predictedFwd.PositionInSection += Velocity * timeSinceUpdate + 0.5f * Accel * timeSinceUpdate * timeSinceUpdate;
            
            // Now, this move to "now" using half, but we actually need to correct for the major overshoot
            // from the prediction, so project forwards again a little
            predictedCur.PositionInSection += predictedCur.RelativePositionWrap(predictedFwd) * 0.5f;
            
            // Try to smoothly approach over time, but overshoot should pull back to the proper places
            Vector3 diff = CurLocation.RelativePositionWrap(predictedFwd);

            // At 60 fps this closes about 3.3% of the remaining gap per frame. Frames longer than
            // 0.5 s push the factor past 1, past the target.
            float lerpRatio = frametime * 2f;
            Vector3 newPos = CurLocation.PositionInSection;
            // 100 is 10 units squared: farther than that, the object jumps straight to the
            // prediction.
            if (diff.LengthSquared() > 100)
            {
                // Apply full movement if we are far way
                newPos += diff;
            }
            else
            {
                // Try to keep visual in lock step with what the server knows
                newPos = newPos * (1 - lerpRatio) + (newPos + diff) * lerpRatio;
            }

            // An invalid result falls back to the section origin so it cannot spread to later
            // frames.
            if (!MathUtil.IsValid(newPos))
                newPos = new Vector3();
            
            CurLocation.PositionInSection = newPos;

            // Quaternions should be scaled to 1 unit to represent a clean rotation
            float angle = Quaternion.Dot(m_nextRotation, m_currentRotation);
            // For unit quaternions the dot is cos(half angle). Below 0.7 means more than about 91
            // degrees apart, or signs flipped, so the rotation snaps instead of blending.
            if (angle < 0.7f)
            {
                m_currentRotation = m_nextRotation;
            }
            else
            {
                Quaternion slerpTarget;
                // ratio may reach 2 here, which carries the blend past m_nextRotation.
                Quaternion.Lerp(ref m_lastRotation, ref m_nextRotation, ratio, out slerpTarget);

                // The small weight frametime*2 goes to m_currentRotation, so the result mostly
                // follows slerpTarget.
                Quaternion.Lerp(ref slerpTarget, ref m_currentRotation, frametime * 2f, out m_currentRotation);
            }

            if (!MathUtil.IsValid(m_currentRotation))
                m_currentRotation = Quaternion.Identity;
        }

        /// <summary>
        /// Call once per received sample. local forces an immediate snap to the sample.
        /// </summary>
        public void UpdateExact(Quaternion rot, WorldLocation loc, Vector3 velocity, Vector3 accel, bool local)
        {
            // Store off the last rotation so that we can interpolate toward the new
            // one over time
            m_lastRotation = m_currentRotation;

            // Save off the new rotation, the desination
            m_nextRotation = rot;

            // Puts CurLocation in its proper section before the wrapped distance test below.
            CurLocation.RecalculateSectionBasedUponPosition();

            // Figure out how long the last update took, smooth a bit
            float newSmoothTime = m_curUpdateTime * 0.5f + m_smoothedUpdateTime * 0.5f;

            // Save off the velocity to allow us to predict into the future
            // based upon the server update
            Accel = accel;
            // Both stay fixed until the next sample and drive the extrapolation in
            // UpdatePredicted.
            Velocity = velocity;

            // Update our time tracking data so that we know how to transition
            // toward the next position between the interval of packets
            LastLocationPrev = LastLocation;
            // Must run before LastLocation is overwritten, or the previous sample is lost.
            LastLocation = loc;
            // Records the gap that just ended; it has to be read before the reset below.
            m_lastUpdateTime = m_curUpdateTime;
            // Half the new gap plus half the old average: gap 0.2 s with average 0.1 s gives 0.15
            // s.
            m_smoothedUpdateTime = newSmoothTime;
            m_curUpdateTime = 0.00001f;

            // 25 units squared is 625.
            if (local || CurLocation.RelativePositionWrap(loc).LengthSquared() > 25f * 25f)
            {
                // Collapses the interpolation span so blending restarts from the new sample.
                LastLocationPrev = loc;
                CurLocation = loc;
                m_currentRotation = rot;
            }
        }
    }
}
