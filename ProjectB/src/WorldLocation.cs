/*
 * Represents a point in a wrapping world of WorldLengthInSections by WorldLengthInSections square
 * sections, each SectionWidth units wide, as a pair of section indices plus an offset from that
 * section's center. Indices pass through MathUtil.Cycle, and every index change recomputes the
 * cached section center, so indices should only change through the constructors and properties.
 * Movement replaces the in-section offset and then calls RecalculateSectionBasedUponPosition,
 * which carries whole sections into the indices. The relative-position methods fold section
 * differences across the world seam, and the curvature helpers bend flat coordinates down onto a
 * circle whose circumference equals the world length.
 */
using Microsoft.Xna.Framework;
using ProjectBFramework;
using System.IO;


namespace ProjectB
{
    /// <summary>
    /// struct for handling the position within the world. Don't add any methods to this if possible.
    /// </summary>
    public struct WorldLocation
    {
        #region static values

        // modify these if you're modifying how large the world is.
        public static int WorldLengthInSections = 16;
        /// <summary>
        /// Static initializers run once in textual order, so these derived values reflect
        /// WorldLengthInSections only at type initialization, and later assignments to it do not
        /// update them. With 16 sections this value is 8.
        /// </summary>
        public static int WorldHalfLengthInSections = WorldLengthInSections/2;
        
        // values to avoid unneccessary casting
        public static float WorldLengthInSectionsF = WorldLengthInSections;
        public static float WorldHalfLengthInSectionsF = WorldHalfLengthInSections;

        // values to avoid unneccessary division.
        public static float WorldLengthInSectionsInv = 1f/WorldLengthInSectionsF;

        // Width of the section, if you are increasing this you'll need to do major changes to make sure shaders don't break.
        // I recommend that you finish the game before trying to add more space.
        public static float SectionWidth = 1024f;
        
        // values to avoid unneccessary division.
        public static float SectionHalfWidth = SectionWidth * .5f;
        public static float SectionWidthInv = 1f/SectionWidth;
        public static float SectionHalfWidthInv = 1f/SectionHalfWidth;


        /// <summary>
        /// 16 sections * 1024 gives 16384 units, so WorldRadius is 16384 / 2π, about 2607.6.
        /// </summary>
        public static float WorldCircumference = WorldLengthInSections*SectionWidth;
        public static float WorldHalfCircumference = WorldCircumference*.5f;

        public static float WorldRadius = WorldCircumference/MathHelper.TwoPi;
        public static float WorldDiameter = WorldRadius*2;

        /// <summary>
        /// Converts an arc length along the surface into the angle it spans on that circle.
        /// </summary>
        public static float CircumferenceToRadians = MathHelper.TwoPi/WorldCircumference;

        /// <summary>
        /// Section (7,7) has its center at (-0.5, 0.5) in section units. Adding (512, -512) / 1024
        /// = (0.5, -0.5) gives a WorldPosInSectionUnits of zero and a WorldPosUnit of (0.5, 0.5).
        /// </summary>
        public static readonly WorldLocation CenterOfTheWorld = new WorldLocation( 
            7, 
            7, new Vector3(SectionHalfWidth, -SectionHalfWidth, 0));
        #endregion

        private int m_sectionIdxI;
        private int m_sectionIdxJ;
        /// <summary>
        /// Cached center of the current section in section units. It must be recomputed whenever
        /// either index changes.
        /// </summary>
        private Vector3 m_sectionPosInSectionUnits;
        private Vector3 m_positionInSection;

        public WorldLocation(BinaryReader br)
        {
            // Zeroing the whole struct first lets the constructor call instance members, which C#
            // forbids until every field is assigned.
            this = new WorldLocation();

            Import(br);
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        public WorldLocation(ref WorldLocation loc)
        {
            this = new WorldLocation();

            m_sectionIdxI = loc.SectionIdxI;
            m_sectionIdxJ = loc.m_sectionIdxJ;
            m_positionInSection = loc.m_positionInSection;
            m_sectionPosInSectionUnits = loc.m_sectionPosInSectionUnits;
        }

        /// <summary>
        /// Constructor that defines the position of the sector in world and the position within the sector.
        /// </summary>
        public WorldLocation(int i, int j, Vector3 posInSection)
        {
            m_sectionIdxI = MathUtil.Cycle(i, 0, WorldLengthInSections - 1);
            m_sectionIdxJ = MathUtil.Cycle(j, 0, WorldLengthInSections - 1);

            m_sectionPosInSectionUnits = CalculateSectionPositionInSectionUnits(m_sectionIdxI, m_sectionIdxJ);

            m_positionInSection = posInSection;
        }

        /// <summary>
        /// Constructor that defines the position of the sector in world and the position within the sector.
        /// </summary>
        public WorldLocation(int idx, Vector3 posInSection)
        {
            // Splits a flat index into column and row: 37 gives I = 5 and J = 2. Negative indices
            // become 0.
            int idx2 = (idx < 0 ? 0 : idx);// ensures you don't block next or prev section idx by -1 or + width
            m_sectionIdxI = MathUtil.Cycle(idx2 % WorldLengthInSections, 0, WorldLengthInSections - 1);
            m_sectionIdxJ = MathUtil.Cycle(idx2 / WorldLengthInSections, 0, WorldLengthInSections - 1);

            m_sectionPosInSectionUnits = CalculateSectionPositionInSectionUnits(m_sectionIdxI, m_sectionIdxJ);

            m_positionInSection = posInSection;
        }

        /// <summary>
        /// Reads the section as one byte and then the offset through HalfVector3. This order must
        /// match Export.
        /// </summary>
        public void Import(BinaryReader br)
        {
            SectionIdx = br.ReadByte();
            HalfVector3 hv3 = new HalfVector3();
            hv3.Import(br);
            PositionInSection = hv3.ToVector3();
        }

        public void Export(BinaryWriter bw)
        {
            // One byte holds indices 0..255, which covers exactly 16 * 16 sections.
            bw.Write((byte)SectionIdx);
            HalfVector3 hv3 = new HalfVector3(PositionInSection);
            hv3.Export(bw);
        }


        #region section manipulation

        public int SectionIdxI
        {
            set
            {
                // This setter refreshes the cached center, which is why movement code changes
                // indices through the properties rather than the fields.
                m_sectionIdxI = MathUtil.Cycle(value, 0, WorldLengthInSections - 1);
                m_sectionPosInSectionUnits = CalculateSectionPositionInSectionUnits(SectionIdxI, SectionIdxJ);
            }
            get
            {
                return m_sectionIdxI;
            }
        }
        
        public int SectionIdxJ
        {
            set
            {
                m_sectionIdxJ = MathUtil.Cycle(value, 0, WorldLengthInSections - 1);
                m_sectionPosInSectionUnits = CalculateSectionPositionInSectionUnits(SectionIdxI, SectionIdxJ);
            }
            get
            {
                return m_sectionIdxJ;
            }
        }

        public int SectionIdx
        {
            set
            {
                int idx = (value < 0 ? 0 : value);// ensures you don't block next or prev section idx by -1 or + width

                // Each nested setter recomputes the center, and the last line recomputes it again
                // once both indices are set.
                SectionIdxJ = (idx / WorldLengthInSections);// idxJ is flipped so as to be opengl compatible; integer division will cycle this
                SectionIdxI = (idx % WorldLengthInSections);// integer division will cycle this

                m_sectionPosInSectionUnits = CalculateSectionPositionInSectionUnits(SectionIdxI, SectionIdxJ);
            }
            get
            {
                // Row-major flat index and the inverse of the setter: I = 5 and J = 2 give 37.
                return SectionIdxI + SectionIdxJ * WorldLengthInSections;// idxJ is flipped so as to be opengl compatible
            }
        }

        public Vector3 PositionInSection
        {
            set
            {
                m_positionInSection = value;                
            }
            get
            {
                return m_positionInSection;
            }
        }
        #endregion

        #region update

        public bool RecalculateSectionBasedUponPosition()
        {
            Vector3 pos = PositionInSection;
            bool retVal = false;

            while(pos.X > SectionHalfWidth)
            {
                pos.X -= SectionWidth;
                SectionIdxI += 1;
                retVal = true;
            }
            while (pos.X < -SectionHalfWidth)
            {
                pos.X += SectionWidth;
                SectionIdxI -= 1;
                retVal = true;
            }
            while (pos.Y > SectionHalfWidth)
            {
                pos.Y -= SectionWidth;
                // Positive Y moves to a lower J because rows grow downward, which matches the Y
                // sign in CalculateSectionPositionInSectionUnits.
                SectionIdxJ -= 1;
                retVal = true;
            }
            while (pos.Y < -SectionHalfWidth)
            {
                pos.Y += SectionWidth;
                SectionIdxJ += 1;
                retVal = true;
            }
            PositionInSection = pos;

            return retVal;
        }

        // UpdateWorldLocation uses the current int section and the relative position to determine whether or not the section itself should change.
        public bool UpdateRelativePosAndSection(ref Vector3 relativePos)
        {
            // The argument replaces the offset outright; it is not added to the current one.
            PositionInSection = relativePos;
            return RecalculateSectionBasedUponPosition();
        }

        // UpdateWorldLocation uses the current int section and the relative position to determine whether or not the section itself should change.
        public bool UpdateRelativePosAndSection(Vector3 relativePos)
        {
            return UpdateRelativePosAndSection(ref relativePos);
        }
        #endregion

        #region position info
        
        public Vector3 SectionPosInSectionUnits
        {
            get{ return m_sectionPosInSectionUnits; }
        }

        public Vector3 RelativePosUnit
        {
            // Offset in section widths, about -0.5..0.5 once recalculated.
            get{ return PositionInSection * SectionWidthInv; }
        }

        public Vector3 WorldPosInSectionUnits
        {
            // Continuous position in section units, spanning about -8..8 with 16 sections.
            get { return m_sectionPosInSectionUnits + PositionInSection * SectionWidthInv; }
        }

        public Vector3 WorldPosUnitAtOrigin
        {
            get
            {
                // Dividing by the section count gives about -0.5..0.5, centred on the middle of
                // the world.
                return WorldPosInSectionUnits * WorldLengthInSectionsInv;
            }
        }
        public Vector3 WorldPosUnit
        {
            get
            {
                // Shifting by half moves the range to about 0..1, with CenterOfTheWorld at (0.5,
                // 0.5).
                return (WorldPosInSectionUnits * WorldLengthInSectionsInv) + new Vector3(0.5f, 0.5f, 0f);
            }
        }

        /// <summary>
        /// Center of section (x, y) relative to the middle of the world, with Y falling as y rises.
        /// Section (0,0) gives (-7.5, 7.5, 0) and section (15,15) gives (7.5, -7.5, 0).
        /// </summary>
        public static Vector3 CalculateSectionPositionInSectionUnits(int x, int y)
        {
            return new Vector3(x - WorldHalfLengthInSections, WorldHalfLengthInSections - y, 0)+new Vector3(0.5f, -0.5f, 0);
        }
        #endregion

        #region world position information
        
        /// <summary>
        /// Takes the difference of the two section centers and folds it once into
        /// ±WorldHalfLengthInSectionsF, so the shorter way round the seam is used. From I = 0
        /// (center -7.5) to I = 15 (center 7.5), the raw difference of 15 exceeds 8 and becomes -1.
        /// A difference of exactly 8 is left as it is.
        /// </summary>
        public Vector3 RelativePositionInSectionUnitsWrap(WorldLocation location)
        {
            Vector3 relPos = location.SectionPosInSectionUnits - SectionPosInSectionUnits;
            if (relPos.X > WorldHalfLengthInSectionsF)
            {
                relPos.X -= WorldLengthInSectionsF;
            }
            else if (relPos.X < -WorldHalfLengthInSectionsF)
            {
                relPos.X += WorldLengthInSectionsF;
            }
            if (relPos.Y > WorldHalfLengthInSectionsF)
            {
                relPos.Y -= WorldLengthInSectionsF;
            }
            else if (relPos.Y < -WorldHalfLengthInSectionsF)
            {
                relPos.Y += WorldLengthInSectionsF;
            }
            return relPos;
        }
        
        public Vector3 RelativePositionWrap(WorldLocation location)
        {
            Vector3 relPos = RelativePositionInSectionUnitsWrap(location);
            // Adding the difference of the in-section offsets makes the result the full vector
            // from this location to the other, in world units.
            Vector3 launchUnitOffset = location.PositionInSection - PositionInSection;
            relPos = relPos * SectionWidth + launchUnitOffset;
            return relPos;
        }

        public void RelativePositionWrap(ref WorldLocation location, out Vector3 pos)
        {
            Vector3 relPos = RelativePositionInSectionUnitsWrap(location);
            Vector3 launchUnitOffset = location.PositionInSection - PositionInSection;
            pos = relPos * SectionWidth + launchUnitOffset;
        }

        public void RelativePositionToSectorCenterWrap(ref WorldLocation location, out Vector3 pos)
        {
            Vector3 relPos = RelativePositionInSectionUnitsWrap(location);
            // Leaves out this location's own offset, so the vector starts at the center of this
            // section.
            Vector3 launchUnitOffset = location.PositionInSection;
            pos = relPos * SectionWidth + launchUnitOffset;
        }

        public Vector3 RelativeWorldSectionPositionWrap(WorldLocation location)
        {
            // Uses only the section centers, scaled to world units; the in-section offsets are
            // ignored.
            Vector3 relPos = RelativePositionInSectionUnitsWrap(location);
            relPos *= SectionWidth;
            return relPos;
        }


        #endregion

        #region curvature
        /// <summary>
        /// Treats the XY distance from the origin as an arc length on a circle of WorldRadius and
        /// bends the point down onto that circle, keeping its XY direction. At 4096 units, a
        /// quarter of 16384, the angle is π/2, so the height becomes -WorldRadius and the
        /// horizontal distance becomes WorldRadius + Z. The returned rotation is always identity.
        /// </summary>
        public static void PositionWithCurvature(Vector3 pos, out Vector3 curvePos, out Quaternion rot)
        {
            Vector3 hpos = new Vector3() { X = pos.X, Y = pos.Y, Z = 0 };
            float dist = hpos.Length();
            float angle = dist * CircumferenceToRadians;
            float sin = MathUtil.Sin(angle);
            float cos = MathUtil.Cos(angle);
            float cms = cos - 1;
            float abssin = MathUtil.Abs(sin);

            // WorldRadius * (cos - 1) is how far the surface falls below the flat plane at this
            // angle, and the point's own Z is scaled by cos.
            float nz = WorldRadius * cms + pos.Z * cos;// normalizes back to where it was 
            // Horizontal distance of the bent point. The absolute sine keeps it along the original
            // direction past half the circumference.
            float nhypot = (WorldRadius + pos.Z) * abssin;

            MathUtil.Normalize(ref hpos);

            pos = hpos * nhypot;
            pos.Z = nz;

            curvePos = pos;
            rot = Quaternion.Identity;
        }

        public static Vector3 PositionWithCurvature(Vector3 pos)
        {
            Vector3 hpos = new Vector3() { X = pos.X, Y = pos.Y, Z = 0 };
            float dist = hpos.Length();
            // Same bend with the angle doubled, so the surface curves twice as fast. At 4096 units
            // the angle is π, which gives a horizontal distance of 0 and a height of -2 *
            // WorldRadius - Z.
            float angle = dist * CircumferenceToRadians * 2;
            float sin = MathUtil.Sin(angle);
            float cos = MathUtil.Cos(angle);
            float cms = cos - 1;
            float abssin = MathUtil.Abs(sin);

            float nz = WorldRadius * cms + pos.Z * cos;// normalizes back to where it was 
            float nhypot = (WorldRadius + pos.Z) * abssin;

            MathUtil.Normalize(ref hpos);

            pos = hpos * nhypot;
            pos.Z = nz;

            return pos;
        }

        #endregion
        
    }
}
