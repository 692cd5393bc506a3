/*
 * Animates sail and flag meshes on a 9 by 9 vertex grid. Update walks a strided slice of a shared
 * cloth list and rebuilds positions and normals for each active cloth from its four anchor points,
 * the wind and its last velocity. Sails go through UpdateCloth and every other type goes through
 * UpdateFlagCloth. Both write into this processor's scratch arrays, which are reused for each
 * cloth in turn, then assign them to the cloth's mesh. When the work ends, Update clears
 * UpdateEvent and sets it if one was attached, so a caller can wait on it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Threading;

namespace ProjectB
{

    public class ClothProcessor
    {
        /// <summary>
        /// Shared cloth list; this processor only visits the entries at StartIdx, StartIdx + Step,
        /// and so on, below EndIdx.
        /// </summary>
        public List<Cloth> Cloths;
        public int StartIdx;
        public int EndIdx;
        /// <summary>
        /// Stride between visited indices; it must be at least 1, or neither loop in Update
        /// advances.
        /// </summary>
        public int Step;
        /// <summary>
        /// Supplies GameTime, which drives every time-based sine term in both update methods.
        /// </summary>
        public RunTime RunTime;
        /// <summary>
        /// World-space wind direction; each update rotates it into the cloth parent's local frame
        /// before use.
        /// </summary>
        public Vector3 WindNorm;
        /// <summary>
        /// Scales the sail noise frequency; for flags it also scales the flutter frequency and the
        /// wind share of the blended flow.
        /// </summary>
        public float WindStrength;
        public float WindVariable;
        /// <summary>
        /// Optional completion signal: Update clears it to null and then sets it, so a fresh, unset
        /// event must be attached before each run that needs waiting on.
        /// </summary>
        public ManualResetEvent UpdateEvent;
        /// <summary>
        /// Cap on how many active cloths the first pass of Update rebuilds; active cloths past the
        /// cap are rebuilt only when their ForceUpdate flag is set.
        /// </summary>
        public int MaxClothsFullUpdate;
        public int MaxClothsToUpdate;
        public int MaxVisible;


        // Temp heaps
        private Vector3[] m_tempPositions;
        private Vector3[] m_tempNorms;
        /// <summary>
        /// One sideways flutter offset per grid column, filled by UpdateFlagCloth before it builds
        /// positions.
        /// </summary>
        private Vector3[] m_tempOffsets;


        /// <summary>
        /// Allocates this instance's scratch arrays once, so rebuilding a cloth does not allocate.
        /// </summary>
        public ClothProcessor()
        {
            // Both update methods index positions and normals 0 to 80 and offsets 0 to 8, so
            // CHUNKVERTCOUNT must be at least 81 and CHUNKVERTWIDTH at least 9.
            m_tempPositions = new Vector3[Cloth.CHUNKVERTCOUNT];
            m_tempNorms = new Vector3[Cloth.CHUNKVERTCOUNT];
            m_tempOffsets = new Vector3[Cloth.CHUNKVERTWIDTH];
            UpdateEvent = null;
        }

        /// <summary>
        /// The object parameter is never read; it gives the method the shape of a WaitCallback
        /// delegate.
        /// </summary>
        public void Update(object obj)
        {
            int cloth_idx = this.StartIdx;
            int num_cloths__updated = 0;

            // First pass: rebuild active cloths in stride order until the cap is reached or the
            // slice ends. Example: StartIdx 1, Step 4, EndIdx 20, cap 2 and all cloths active
            // visits 1 and 5 and leaves cloth_idx at 9.
            while (num_cloths__updated < MaxClothsFullUpdate && cloth_idx < this.EndIdx)
            {
                Cloth cloth = this.Cloths[cloth_idx];
                // Inactive cloths are skipped and do not count toward the cap.
                if (cloth.Active)
                {
                    // Only the Sail type takes the sail path; any other type is animated as a
                    // flag.
                    if (cloth.Type == ClothType.Sail)
                    {
                        UpdateCloth(cloth, this.RunTime, this.WindNorm, this.WindStrength, this.WindVariable, this.m_tempPositions, this.m_tempNorms);
                    }
                    else
                    {
                        UpdateFlagCloth(cloth, this.RunTime, this.WindNorm, this.WindStrength, this.WindVariable, this.m_tempPositions, this.m_tempNorms, this.m_tempOffsets);
                    }
                    // ForceUpdate is left as it is for cloths rebuilt in this pass.
                    num_cloths__updated++;
                }
                cloth_idx += this.Step;
            }

            // Forced updates should be done, NO MATTER WHAT!
            for (int i = cloth_idx; i < EndIdx; i += Step)
            {
                // The second pass resumes where the first stopped, so no cloth is rebuilt twice,
                // and it does nothing when the first pass already reached EndIdx.
                Cloth cloth = Cloths[i];
                if (cloth.Active && cloth.ForceUpdate)
                {
                    if (cloth.Type == ClothType.Sail)
                    {
                        UpdateCloth(cloth, RunTime, WindNorm, WindStrength, WindVariable, m_tempPositions, m_tempNorms);
                    }
                    else
                    {
                        UpdateFlagCloth(cloth, RunTime, WindNorm, WindStrength, WindVariable, m_tempPositions, m_tempNorms, m_tempOffsets);
                    }
                    cloth.ForceUpdate = false;
                }
            }

            // Since this is the last bit code on the thread, we can just signal as we leave
            if (this.UpdateEvent != null)
            {
                // The event is copied and the field cleared before Set, so an event attached after
                // a waiter wakes is not cleared by this run.
                ManualResetEvent resetEvent = this.UpdateEvent;

                // Mark as completed
                this.UpdateEvent = null;
                resetEvent.Set();
            }
        }

        /// <summary>
        /// Builds the sail in the parent's local frame. Anchors 0 and 1 bound the first row and
        /// anchors 2 and 3 the last. Each vertex is its bilinear point on that quad, pushed by
        /// three offsets: a billow along the normal, a sideways ripple along yDir and a pull along
        /// local -Z. Their strengths come from the wind, the time noise and Fold. Normals are then
        /// taken by finite differences over the finished positions.
        /// </summary>
        public static void UpdateCloth(Cloth cloth, RunTime runTime, Vector3 windNorm, float windStrength, float windVariable, Vector3[] positionheap, Vector3[] normHeap)
        {
            Vector3 worldPos = cloth.ParentSpatial.Position;
            Quaternion quat = cloth.ParentSpatial.Rotation;
            // For a unit rotation the conjugate is the inverse, so transforming by quatInv brings
            // world-space wind and velocity into the parent's local frame.
            Quaternion quatInv = quat;
            quatInv.Conjugate();

            float size = 0.125f;
            // Example: A0 (0,1,0), A1 (1,1,0), A2 (0,0,0) and A3 (1,0,0) give xDir (0,1,0), yDir
            // (1,0,0) and a normal of (0,0,-1).
            Vector3 xDir = (cloth.AnchorPoints[0] + cloth.AnchorPoints[1] -
                cloth.AnchorPoints[2] - cloth.AnchorPoints[3]) * 0.5f;
            Vector3 yDir = (cloth.AnchorPoints[1] + cloth.AnchorPoints[3] -
                cloth.AnchorPoints[0] - cloth.AnchorPoints[2]) * 0.5f;
            Vector3 normal = Vector3.Cross(xDir, yDir);
            MathUtil.Normalize(ref normal);
            Vector3 center = (cloth.AnchorPoints[0] + cloth.AnchorPoints[1] +
                cloth.AnchorPoints[2] + cloth.AnchorPoints[3]) * 0.25f;

            // Calculate some wind stuff
            Vector3 wind = windNorm;
            Vector3 inVelocity = cloth.LastVelocity;

            Vector3.Transform(ref wind, ref quatInv, out wind);
            Vector3.Transform(ref inVelocity, ref quatInv, out inVelocity);

            Vector3 velNorm = inVelocity;
            MathUtil.Normalize(ref velNorm);
            // Angle between plane normals
            float diff_a = MathUtil.Saturate(Vector3.Dot(inVelocity, normal));
            // For unit vectors this maps the wind-normal dot product from -1..1 to 0..1. Wind
            // along the normal gives full power and wind against it gives none.
            float diff_b = MathUtil.Saturate(Vector3.Dot(wind, normal) * 0.5f + 0.5f);
            // Positive only when the wind blows against the normal, and then it speeds up the
            // noise below.
            float diff_c = MathUtil.Saturate(-Vector3.Dot(wind, normal));

            // Add some noise
            float cos_diff = MathUtil.FastSin((runTime.GameTime * (windStrength + diff_c)) * 2f +
                cloth.InitialWindOffset);
            // If FastSin stays within -1..1, this noise factor lies in 0.5..1.
            cos_diff = (cos_diff * 0.25f) + 0.75f;

            // Bit of folding
            float foldFactor = cloth.Fold;
            // Fold 1 gives ff_1 = 1, Fold 2 gives 1/3 and Fold 3 gives 1/6; a Fold of 0 or -1
            // divides by zero. ff_1 also sets windLenSinPhase, for example 1 at Fold 1 and about
            // 0.67 at Fold 2.
            float ff_1 = 1f / (foldFactor * (foldFactor + 1f) * 0.5f);
            // ff_2 is 0 for any Fold up to 1. For Fold 2 or more it is 1 minus a quarter of the
            // noise, 0.75 to 0.875, and it blends the row parameter toward a triangle wave.
            float ff_2 = MathUtil.Saturate(MathUtil.Saturate(foldFactor - 1f) - cos_diff * 0.25f);
            float ff_3 = 1f - ff_2;

            // Compact the power into less area
            float windLenSinPhase = ff_1 * 0.5f + 0.5f;

            // Get length along the y
            float len = (cloth.AnchorPoints[0] - cloth.AnchorPoints[2]).Length();
            // len is the length of edge A0-A2, across the rows; three quarters of it scales every
            // offset, so the displacement grows with sail size.
            float len_mul = len * 0.75f;

            // Power of wind on this segment
            float power = 0.5f * cos_diff * diff_b * windLenSinPhase;
            // While every factor is at most 1, power is at most 0.5. power_phase then stays in
            // 0.25..0.625 and power_inv in 0.375..0.75, so stronger wind moves displacement from
            // the -Z pull to the billow.
            float power_phase = power * 0.75f + 0.25f;
            float power_inv = 1f - power_phase;

            // Normal is wrt to edges, so no need to transform
            Vector3 newOffsetTy = (normal * len_mul * power_phase + wind * 0.25f * (cos_diff + 1f)) * 0.9f;
            // This sideways term along yDir changes sign as power_phase crosses 0.5 and vanishes
            // when the noise factor reaches 1.
            Vector3 newOffsetTx = yDir * len_mul * (power_phase - 0.5f) * (1f - cos_diff) * 0.2f;

            // Direction of the force pushing outwards
            Vector3 newOffsetTz = new Vector3(0, 0, -1) + normal * 0.5f * windLenSinPhase;
            // Local -Z tilted by half the normal, normalized, then scaled by len_mul * power_inv.
            MathUtil.Normalize(ref newOffsetTz);

            newOffsetTz *= len_mul * power_inv;

            // Get vert positions
            float x_phase = 0f;

            // Some temporary heaps
            for (int j = 0; j < 9; j++)
            {
                // Rows j and columns i are stored row-major at i + j*9. The phases step by 0.125,
                // an exact binary fraction, so the nine samples land exactly on 0 through 1.
                int toffset = j * 9;
                float y_phase = 0f;

                // Slow "wave" effect by moving start vert arround a 
                // bit, do a triangle wave, 0,0,1,1,0,0,1,1
                float speedup1 = (x_phase > 0.5f ? (x_phase - 0.5f) * 2f : x_phase * 2f);
                // With ff_2 at 0, speedup1 equals x_phase. The triangle wave alone gives 0.5 at
                // x_phase 0.25, 1 at 0.5 and 0.25 at 0.625.
                speedup1 = (x_phase * ff_3 + speedup1 * (ff_2));

                // Use this for correction on new pos Y
                float folding1 = (speedup1 - 0.5f) * 2f;
                // This is 0 when speedup1 is 0 or 1 and 1 at 0.5. At Fold 1 the first and last
                // rows get no offset and stay on their anchor edges.
                float folding1_force = 1f - folding1 * folding1;
                // At Fold 2 the last row only reaches a third of the way toward edge A2-A3, which
                // folds the sail up.
                float zDiv = x_phase * ff_1;
                float zDiv_force = 1f - zDiv;

                for (int i = 0; i < 9; i++)
                {
                    // Interpolate along the anchor lines to get the initial position
                    float ln = 1f - y_phase;
                    Vector3 alongX1 = cloth.AnchorPoints[0] * ln + cloth.AnchorPoints[1] * y_phase;
                    Vector3 alongX2 = cloth.AnchorPoints[2] * ln + cloth.AnchorPoints[3] * y_phase;

                    // Lerps between the two edge points by zDiv, one component at a time.
                    Vector3 beginVec = new Vector3(
                        (alongX1.X * zDiv_force + alongX2.X * zDiv),
                        (alongX1.Y * zDiv_force + alongX2.Y * zDiv),
                        (alongX1.Z * zDiv_force + alongX2.Z * zDiv));

                    // Create a folding mul factor for Y -- fake wave effect
                    float smallZoneYFold = (y_phase - 0.5f) * 2f;
                    // After the remap below, folding2 is 0.5 at the outer columns and 1 at the
                    // middle column, so the billow is strongest mid-span.
                    float folding2 = 1f - smallZoneYFold * smallZoneYFold;

                    // Normalize around -1 to 1
                    folding2 = folding2 * 0.5f + 0.5f;

                    // Index the Y axis
                    int yIndexer = i + toffset;

                    // Get final position by adding the two stretch offset vectors
                    float phase = speedup1 * speedup1;

                    // Centre vertex at Fold 1: both phases are 0.5, which gives folding1_force 1,
                    // smallZoneYFold 0, folding2 1 and phase 0.25. It therefore sits at beginVec +
                    // newOffsetTy + 0.25 * newOffsetTz.
                    positionheap[yIndexer] = beginVec +
                        new Vector3(
                            (newOffsetTy.X + newOffsetTx.X * smallZoneYFold) * folding2 * folding1_force +
                                newOffsetTz.X * phase * (1f + smallZoneYFold * smallZoneYFold) * folding1_force,
                            (newOffsetTy.Y + newOffsetTx.Y * smallZoneYFold) * folding2 * folding1_force +
                                newOffsetTz.Y * phase * (1f + smallZoneYFold * smallZoneYFold) * folding1_force,
                            (newOffsetTy.Z + newOffsetTx.Z * smallZoneYFold) * folding2 * folding1_force +
                                newOffsetTz.Z * phase * (1f + smallZoneYFold * smallZoneYFold) * folding1_force);

                    // Increase Y offset by quad size
                    y_phase += size;
                }

                // Increase x offset by quad size
                x_phase += size;
            }

            // X-direction
            for (int i = 1; i < 8; i++)
            {
                // In these loops i is the row and j the column. Interior normals cross the central
                // differences (left minus right) and (previous row minus next row).
                int offset1 = i * 9;
                for (int j = 1; j < 8; j++)
                {
                    // Calculate normals x = in-direction
                    int idx = j + offset1;
                    Vector3 pos1 = positionheap[idx - (9)];
                    Vector3 pos2 = positionheap[idx + (9)];
                    Vector3 pos3 = positionheap[idx - (1)];
                    Vector3 pos4 = positionheap[idx + (1)];

                    pos3.X -= pos4.X;
                    pos3.Y -= pos4.Y;
                    pos3.Z -= pos4.Z;
                    pos1.X -= pos2.X;
                    pos1.Y -= pos2.Y;
                    pos1.Z -= pos2.Z;

                    Vector3 dir;
                    Vector3.Cross(ref pos3, ref pos1, out dir);
                    MathUtil.Normalize(ref dir);

                    normHeap[idx] = dir;
                }
            }

            // First strip
            for (int i = 1; i < 8; i++)
            {
                int offset1 = i * 9;
                // Column 0 has no left neighbour, so it uses the one-sided difference right minus
                // self. That vector points the opposite way, so the cross operands are swapped to
                // keep normals on the interior's side.
                Vector3 pos1 = positionheap[offset1 - (9)];
                Vector3 pos2 = positionheap[offset1 + (9)];
                Vector3 pos3 = positionheap[offset1 + 1];
                Vector3 pos4 = positionheap[offset1];
                pos3.X -= pos4.X;
                pos3.Y -= pos4.Y;
                pos3.Z -= pos4.Z;
                pos1.X -= pos2.X;
                pos1.Y -= pos2.Y;
                pos1.Z -= pos2.Z;

                Vector3 dir;
                Vector3.Cross(ref pos1, ref pos3, out dir);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Last strip
            for (int i = 1; i < 8; i++)
            {
                // (i + 1) * 9 - 1 is column 8 of row i, for example 17 for row 1. Here left minus
                // self points the interior's way, so the operand order is unchanged.
                int offset1 = (i + 1) * 9 - 1;
                Vector3 pos1 = positionheap[offset1 - (9)];
                Vector3 pos2 = positionheap[offset1 + (9)];
                Vector3 pos3 = positionheap[offset1 - (1)];
                Vector3 pos4 = positionheap[offset1];
                pos3.X -= pos4.X;
                pos3.Y -= pos4.Y;
                pos3.Z -= pos4.Z;
                pos1.X -= pos2.X;
                pos1.Y -= pos2.Y;
                pos1.Z -= pos2.Z;

                Vector3 dir;
                Vector3.Cross(ref pos3, ref pos1, out dir);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // First strip
            for (int i = 0; i < 8 + 1; i++)
            {
                // Row 0, corners included: next row minus self reverses the row difference, hence
                // the swapped cross. At the corners the column difference is one-sided (self minus
                // right, or left minus self).
                int offset1 = i;
                Vector3 pos1 = positionheap[offset1 + 9];
                Vector3 pos2 = positionheap[offset1];

                Vector3 pos3;
                Vector3 pos4;
                if (i == 0)
                {
                    pos3 = pos2;
                    pos4 = positionheap[offset1 + (1)];
                }
                else if (i == 8)
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = pos2;
                }
                else
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = positionheap[offset1 + (1)];
                }
                pos3.X -= pos4.X;
                pos3.Y -= pos4.Y;
                pos3.Z -= pos4.Z;
                pos1.X -= pos2.X;
                pos1.Y -= pos2.Y;
                pos1.Z -= pos2.Z;

                Vector3 dir;
                Vector3.Cross(ref pos1, ref pos3, out dir);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Last strip
            for (int i = 0; i < 8 + 1; i++)
            {
                // Row 8 starts at 72 = 8 * 9. Together the five loops write each of the 81 normals
                // exactly once: 49 interior, 7 + 7 side columns and 9 + 9 end rows.
                int offset1 = i + 72;
                Vector3 pos1 = positionheap[offset1 - 9];
                Vector3 pos2 = positionheap[offset1];

                Vector3 pos3;
                Vector3 pos4;
                if (i == 0)
                {
                    pos3 = pos2;
                    pos4 = positionheap[offset1 + (1)];
                }
                else if (i == 8)
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = pos2;
                }
                else
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = positionheap[offset1 + (1)];
                }
                pos3.X -= pos4.X;
                pos3.Y -= pos4.Y;
                pos3.Z -= pos4.Z;
                pos1.X -= pos2.X;
                pos1.Y -= pos2.Y;
                pos1.Z -= pos2.Z;

                Vector3 dir;
                Vector3.Cross(ref pos3, ref pos1, out dir);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Update the mesh
            cloth.MeshEnt.Mesh.Positions = positionheap;
            // Both arrays are assigned only after every position and normal has been written.
            cloth.MeshEnt.Mesh.Normals = normHeap;
        }

        /// <summary>
        /// Builds a flag that streams out from the pole edge: row 0 grows from A0 and row 8 from
        /// A2. Each column steps outward along a direction blended from the wind, the reversed
        /// velocity and world -Z, plus a sideways travelling wave. A1 and A3 only supply the
        /// lengths lenX and lenY. Normals and the mesh hand-off follow UpdateCloth's scheme.
        /// </summary>
        public static void UpdateFlagCloth(Cloth cloth, RunTime runTime, Vector3 windNorm, float windSpeed, float windVariable, Vector3[] positionheap, Vector3[] normHeap, Vector3[] tempOffsets)
        {
            Vector3 worldPos = cloth.ParentSpatial.Position;
            Quaternion quat = cloth.ParentSpatial.Rotation;
            Quaternion quatInv = quat;
            quatInv.Conjugate();
            
            float size = 0.125f;

            Vector3 wind = windNorm;
            Vector3 inVelocity = cloth.LastVelocity;
            Vector3 yForward = new Vector3(0, 0, -1);

            Vector3.Transform(ref wind, ref quatInv, out wind);
            Vector3.Transform(ref inVelocity, ref quatInv, out inVelocity);
            // World -Z expressed in the parent's local frame; the flag leans toward it more as the
            // flow weakens.
            Vector3.Transform(ref yForward, ref quatInv, out yForward);
            MathUtil.Normalize(ref yForward);

            // Normalize and invert velocity
            float flagSpeed = inVelocity.Length() * 0.1f;
            inVelocity = -inVelocity;
            Vector3 velNorm = inVelocity;
            MathUtil.Normalize(ref velNorm);

            // Add some noise
            float noise = MathUtil.FastSin((runTime.GameTime * windSpeed) * 3f +
                cloth.InitialWindOffset + 3f) * 0.25f + 0.75f;

            // Get cloth length
            float lenX = (cloth.AnchorPoints[0] - cloth.AnchorPoints[1]).Length();
            float lenY = (cloth.AnchorPoints[2] - cloth.AnchorPoints[3]).Length();

            // Calculate amount of wind and velocity
            float wview = MathUtil.FastSin(runTime.GameTime * windSpeed +
                cloth.InitialWindOffset + 2f) * 0.25f + 0.5f;
            // If FastSin stays within -1..1, noise lies in 0.5..1 and wview in 0.25..0.75. pow_wvg
            // then lies in 0.125..0.75, so both wind and motion always contribute.
            float pow_wvg = noise * wview;
            float pow_wvg_inv = 1f - pow_wvg;
            // Example: noise 1 and wview 0.5 give pow_wvg 0.5, so half of wind times windSpeed is
            // added to half of velNorm times flagSpeed.
            Vector3 windVelocity = wind * pow_wvg * windSpeed + velNorm * pow_wvg_inv * flagSpeed;

            Vector3 windVelocityNorm = windVelocity;
            MathUtil.Normalize(ref windVelocityNorm);

            // Correct normal against the z-axis
            float additionalVariation = MathUtil.FastSin(runTime.GameTime * windSpeed +
                cloth.InitialWindOffset + 1f) * 0.25f + 0.5f;
            float gravExitFac = MathUtil.Saturate(windVelocity.Length()) * additionalVariation;
            // Under the same range gravExitFac is at most 0.75, so phaseCorrection runs from 0.125
            // in strong flow up to 0.5 when windVelocity is zero.
            float phaseCorrection = (1f - gravExitFac) * 0.5f;

            // 90 degree inverse vector
            Vector3 wind90Inv = new Vector3(-windVelocityNorm.Y, windVelocityNorm.X, windVelocityNorm.Z);

            // Wind offset
            float offset = lenX * 0.1f;
            // The wave phase advances faster as the wind speed and the flag's own speed grow.
            float start_phase = runTime.GameTime * (windSpeed + flagSpeed);
            float phase_speed = lenX * 0.25f;
            float offset_hold = 0f;

            // Temporary offset heap -- used in multiple places
            for (int i = 0; i < 9; i++)
            {
                // wind90Inv turns the flow's XY part 90 degrees about Z, for example (1,0,0) to
                // (0,1,0). Amplitude is lenX * 0.1 * offset_hold, so column 0 never moves sideways
                // and column 8 gets the full amount. Each column is phase_speed ahead of the one
                // before it.
                tempOffsets[i] = wind90Inv * MathUtil.FastSin(start_phase + cloth.InitialWindOffset) * offset * offset_hold;
                start_phase += phase_speed;
                offset_hold += size;
            }

            // Get vert positions
            float x_phase = 0f;

            // Generate base positions
            for (int j = 0; j < 9; j++)
            {
                int toffset = j * 9;
                float y_phase = 0f;
                float playOffset1 = 1f - MathUtil.Abs((x_phase - 0.5f) * 2.0f);

                for (int i = 0; i < 9; i++)
                {
                        // Bit that flutters around

                    float playOffset = i == 0 ? 0f : 1f;
                    // Column 0 takes the pure flow direction, while the other columns lean toward
                    // yForward. The A0 edge leans by phaseCorrection and the A2 edge by its
                    // square, for example 0.5 versus 0.25.
                    Vector3 startOffset1 = Vector3.Lerp(windVelocityNorm, yForward,
                        playOffset * phaseCorrection);
                    startOffset1 += tempOffsets[i] ;
                    // The lean and the sideways offset can nearly cancel. Below a squared length
                    // of 0.0001 the raw wind direction is used instead of normalizing.
                    if (startOffset1.LengthSquared() > 0.0001f)
                        MathUtil.Normalize(ref startOffset1);
                    else
                        startOffset1 = wind;

                    Vector3 startOffset2 = Vector3.Lerp(windVelocityNorm, yForward,
                        playOffset * phaseCorrection * phaseCorrection);
                    startOffset2 += tempOffsets[i];
                    MathUtil.Normalize(ref startOffset2);

                    // Each vertex lies lenX * y_phase (or lenY * y_phase) from its anchor along
                    // its own column direction, not chained from the previous vertex.
                    Vector3 anchor1 = cloth.AnchorPoints[0] + startOffset1 * (lenX * y_phase);
                    Vector3 anchor2 = cloth.AnchorPoints[2] + startOffset2 * (lenY * y_phase);

                    // Rows between the two edges are lerped by x_phase, so row 0 is pure anchor1
                    // and row 8 pure anchor2.
                    Vector3 anchorFinal = Vector3.Lerp(anchor1, anchor2, x_phase);

                    float wrap = 1f - MathUtil.Abs((y_phase - 0.5f) * 2.0f);
                    float wrap2 = MathUtil.Sqrt(wrap * playOffset1);

                    float exitFac = 1f - x_phase;
                    exitFac *= exitFac;

                    int posIdx = i + toffset;
                    // Stored row-major at i + j*9, the same layout as the sail grid, so the normal
                    // loops below can match UpdateCloth's.
                    positionheap[posIdx] = anchorFinal;

                    // Increase Y offset by quad size
                    y_phase += size;
                }

                // Increase x offset by quad size
                x_phase += size;
            }

            // Last grid index, used to pick the one-sided corner differences below.
            int maxIdx = 9 - 1;

            // X-direction
            for (int i = 1; i < maxIdx; i++)
            {
                // Same normal scheme as UpdateCloth, written with vector operators: central
                // differences inside and one-sided differences on the border, with cross operands
                // ordered to keep one facing.
                int offset1 = i * 9;
                for (int j = 1; j < maxIdx; j++)
                {
                    // Calculate normals x = in-direction
                    int idx = j + offset1;
                    Vector3 pos1 = positionheap[idx - (9)];
                    Vector3 pos2 = positionheap[idx + (9)];
                    Vector3 pos3 = positionheap[idx - (1)];
                    Vector3 pos4 = positionheap[idx + (1)];

                    Vector3 dir = Vector3.Cross(pos3 - pos4, pos1 - pos2);
                    MathUtil.Normalize(ref dir);

                    normHeap[idx] = dir;
                }
            }

            // First strip
            for (int i = 1; i < maxIdx; i++)
            {
                // Column 0: right minus self reverses the column difference, so the operands are
                // swapped.
                int offset1 = i * 9;

                Vector3 pos1 = positionheap[offset1 - (9)];
                Vector3 pos2 = positionheap[offset1 + (9)];
                Vector3 pos3 = positionheap[offset1 + 1];
                Vector3 pos4 = positionheap[offset1];

                Vector3 dir = Vector3.Cross(pos1 - pos2, pos3 - pos4);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Last strip
            for (int i = 1; i < maxIdx; i++)
            {
                // Column 8 of row i; left minus self already matches the interior direction.
                int offset1 = (i + 1) * 9 - 1;
                Vector3 pos1 = positionheap[offset1 - (9)];
                Vector3 pos2 = positionheap[offset1 + (9)];
                Vector3 pos3 = positionheap[offset1 - (1)];
                Vector3 pos4 = positionheap[offset1];

                Vector3 dir = Vector3.Cross(pos3 - pos4, pos1 - pos2);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // First strip
            for (int i = 0; i < 9; i++)
            {
                // Row 0, corners included: next row minus self reverses the row difference.
                int offset1 = i;
                Vector3 pos1 = positionheap[offset1 + 9];
                Vector3 pos2 = positionheap[offset1];
                Vector3 pos3;
                Vector3 pos4;
                if (i == 0)
                {
                    pos3 = pos2;
                    pos4 = positionheap[offset1 + (1)];
                }
                else if (i == maxIdx)
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = pos2;
                }
                else
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = positionheap[offset1 + (1)];
                }

                Vector3 dir = Vector3.Cross(pos1 - pos2, pos3 - pos4);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Last strip
            for (int i = 0; i < 9; i++)
            {
                // Row 8 from index 72; previous row minus self matches the interior order.
                int offset1 = i + 72;
                Vector3 pos1 = positionheap[offset1 - 9];
                Vector3 pos2 = positionheap[offset1];

                Vector3 pos3;
                Vector3 pos4;
                if (i == 0)
                {
                    pos3 = pos2;
                    pos4 = positionheap[offset1 + (1)];
                }
                else if (i == maxIdx)
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = pos2;
                }
                else
                {
                    pos3 = positionheap[offset1 - (1)];
                    pos4 = positionheap[offset1 + (1)];
                }

                Vector3 dir = Vector3.Cross(pos3 - pos4, pos1 - pos2);
                MathUtil.Normalize(ref dir);

                normHeap[offset1] = dir;
            }

            // Update the mesh
            cloth.MeshEnt.Mesh.Positions = positionheap;
            // Both arrays are assigned only after all 81 positions and normals are filled.
            cloth.MeshEnt.Mesh.Normals = normHeap;
        }
    }
}
