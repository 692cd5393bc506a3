/*
 * Defines each ship class's configuration: its gameplay stats, nest layout, sail and flag anchor
 * points, UI textures, hull extents, and the rigid-body data derived from those extents.
 * CreateShip picks a class builder. The builder sets stats, allocates the per-nest arrays at that
 * class's NestCount, and calls the class's Common method to fill positions and hull extents.
 * SetDefaultNest then assigns a starting loadout, and SetExtentsData turns the extents into hull
 * sample points, masses, centre of mass and an inertia tensor. RefreshSpecs reruns only the
 * Common, loadout and derivation steps on an existing spec. Export/Import and their network
 * variants serialize the class, name and loadout, and rebuild everything else from the class on
 * read.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.IO;

namespace ProjectB
{
    /// <summary>
    /// One instance describes one ship. The static tables below are shared by all ships, while
    /// every other field is filled per instance by CreateShip or RefreshSpecs.
    /// </summary>
    public class ShipSpec
    {
        /// <summary>
        /// Equals the largest NestCount set by the builders in this class, the galleon's 8.
        /// </summary>
        public const int MaxNests = 8;

        /// <summary>
        /// Indexes the six hull sample points, one left/right pair each at front, middle and back.
        /// MAX is the count (6) and sizes every Hull* array below.
        /// </summary>
        public enum ShipPoints
        {
            FRONTLEFT,
            FRONTRIGHT,
            MIDLEFT,
            MIDRIGHT,
            BACKLEFT,
            BACKRIGHT,
            MAX
        }

        /** @stat Max Velocity The maximum speed (in meters/second) that the ship is able to travel. */
        public float BaseMaxVelocity;
        /** @stat Acceleration Speed How long it takes for the ship to reach maximum velocity. */
        public float BaseAccelSpeed;
        /** @stat Turning Speed The rate at which the ship is able to rotate. */
        public float BaseTurnSpeed;
        /** @stat Armor The percentage damage reduction of incoming shots. */
        public float[] BaseArmor = new float[(int)TargetSide.Count];
        /** @stat Health The total damage points the ship is able to absorb before sinking. */
        public float[] BaseHealth = new float[(int)TargetSide.Count];
        /** @stat Dodge The starting "Dodge skill" percentage. Dodge skill scales up with player upgrades and decreases with crew morale. */
        public float BaseDodgeScalePercent;
        /** @stat Crew Size The maximum number of crew the player may have. Can also be increased with player upgrades. */
        public int BaseCrewCapacity;
        /** @stat Ship Mass How much the ship weighs. Lower mass allows it to accelerate faster. */
        public float Heftiness = 1.0f;
        /// <summary>
        /// Number of nests. Each builder sizes NestPositions, NestDirections, NestTypes, NestSides
        /// and CrewMemberID to this value, and the default-loadout loops use it as their bound.
        /// </summary>
        public int NestCount;
        /// <summary>
        /// Filled by AddNest with ship-local positions; X is lateral, Y runs fore and aft, Z is
        /// height.
        /// </summary>
        public Vector3[] NestPositions;
        /// <summary>
        /// Stored already normalized by AddNest, so the tilt set by each Common method's Y
        /// component changes only the direction, not the length.
        /// </summary>
        public Vector3[] NestDirections;
        /// <summary>
        /// Side each nest's direction faces, parallel by index to NestPositions.
        /// </summary>
        public TargetSide[] NestSides;
        public Handle<Texture2D> ShipIcon;
        public Handle<Texture2D> OverlayShip;
        public Vector2 OverlayOffset;
        public Vector2 OverlayScale;
        /// <summary>
        /// Each sail takes four consecutive entries in SailPositions, so that array has length
        /// SailCount * 4.
        /// </summary>
        public int SailCount;
        public Vector3[] SailPositions;
        /// <summary>
        /// Each flag takes four consecutive entries in FlagPositions, so that array has length
        /// FlagCount * 4.
        /// </summary>
        public int FlagCount;
        public Vector3[] FlagPositions;
        /// <summary>
        /// Base value that SetExtentsData scales per hull point into HullOffsets: front pair 1x,
        /// middle pair 0.75x, back pair 0.5x.
        /// </summary>
        public float HullOffset;
        /// <summary>
        /// Lateral distance of the middle hull points from the centreline (X). Front and back
        /// widths play the same role for the front and back pairs.
        /// </summary>
        public float ExtentsWidthSide;
        public float ExtentsWidthFront;
        public float ExtentsWidthBack;
        /// <summary>
        /// Fore and aft distances along Y. SetExtentsData places the front and back hull points at
        /// 0.75 of these values.
        /// </summary>
        public float ExtentsLengthFront;
        public float ExtentsLengthBack;
        /// <summary>
        /// Height along Z. It scales every hull volume and raises the two point masses used per
        /// hull point in the inertia tensor.
        /// </summary>
        public float ExtentsUp;
        /// <summary>
        /// Derived in SetExtentsData from the length and width extents; catamarans use a different
        /// weighting from the other classes.
        /// </summary>
        public float HullCrossSectionArea;
        /** @stat Ship Mass How much the ship weighs. Lower mass allows it to accelerate faster. */
        public float TotalMass;
        /// <summary>
        /// The seven arrays below are indexed by ShipPoints and are fully rewritten on every
        /// SetExtentsData call.
        /// </summary>
        public Vector3[] HullPositions = new Vector3[(int)ShipPoints.MAX];
        public Vector3[] HullCOMs = new Vector3[(int)ShipPoints.MAX];
        public Vector3[] HullDirections = new Vector3[(int)ShipPoints.MAX];
        public Vector3[] HullNormals = new Vector3[(int)ShipPoints.MAX];
        public float[] HullVolume = new float[(int)ShipPoints.MAX];
        public float[] HullMass = new float[(int)ShipPoints.MAX];
        public float[] HullOffsets = new float[(int)ShipPoints.MAX];
        /// <summary>
        /// Mass-weighted mean of HullPositions, computed in SetExtentsData.
        /// </summary>
        public Vector3 HullCenterOfMass = Vector3.Zero;
        /// <summary>
        /// A 3x3 inertia tensor in the upper-left of a 4x4 matrix, with 1 in the last diagonal
        /// slot. This lets Matrix.Invert yield the 3x3 inverse in the same block.
        /// </summary>
        public Matrix InertiaTensor = Matrix.Identity;
        public Matrix InertiaTensorInv = Matrix.Identity;
        public Vector3 PropOffset;
        /// <summary>
        /// Written by Import before CreateShip runs, and overwritten by whichever builder
        /// CreateShip calls.
        /// </summary>
        public ShipClass Class;
        public string Name;
        /// <summary>
        /// Parallel by index to CrewMemberID and to the nest arrays. Only these two loadout arrays
        /// are serialized.
        /// </summary>
        public NestType[] NestTypes;
        /// <summary>
        /// Set to each nest's own index by the default-loadout methods, and replaced by saved
        /// values on Import.
        /// </summary>
        public int[] CrewMemberID;
        public Handle<Prop> ShipModel;
        public Handle<Prop> ShipModelDetail;
        public static float[] BaseFireTime =
            new float[] { 2.0f, 4.0f, 6f, 1.0f, 1.0f };

        // Order: CAT, FRI, GAL, GALT, ATAK, NANB
        public static int[] ShipPrices =
            new int[] { 52600, 52600, 200609, 200609, 612000, 612000 };

        /// <summary>
        /// Follows the same six-class order as the ShipPrices comment above.
        /// </summary>
        public static int[] ShipCargoCapacity =
            new int[] { 4000, 4000, 8000, 8000, 16000, 16000 };

        /// <summary>
        /// CreateShip calls this for every spec it builds, so Import's generated name is
        /// immediately replaced by the saved one.
        /// </summary>
        static private string RandomName()
        {
            return NameGenerator.GetShipName();
        }

        /// <summary>
        /// Written as the first Int32 of the Export stream; Import reads it as the first field.
        /// </summary>
        private const int CurrentVersion = 0;

        /// <summary>
        /// Only CreateShip constructs a spec this way, so outside code obtains specs through
        /// CreateShip, CreateDefault or the reader constructor, each of which runs a full build.
        /// </summary>
        private ShipSpec() { }

        /// <summary>
        /// Import rebuilds the spec from the saved class before applying the saved name and
        /// loadout.
        /// </summary>
        public ShipSpec(System.IO.BinaryReader br)
        {
            Import(br);
        }

        /// <summary>
        /// Stream layout, in order: Int32 version, Int32 class, then the name as a BinaryWriter
        /// length-prefixed string. Next come an Int32 nest count followed by that many Int32 nest
        /// types, and an Int32 crew count followed by that many Int32 IDs. Import reads the fields
        /// in exactly this order.
        /// </summary>
        public void Export(System.IO.BinaryWriter bw)
        {
            try
            {
                bw.Write(CurrentVersion);
                bw.Write((Int32)Class);
                bw.Write(Name);
                // The explicit count lets the reader consume every stored entry even when its
                // rebuilt NestTypes has a different length.
                bw.Write(NestTypes.Length);
                for (int i = 0; i < NestTypes.Length; i++)
                {
                    bw.Write((Int32)NestTypes[i]);
                }
                bw.Write(CrewMemberID.Length);
                for (int i = 0; i < CrewMemberID.Length; i++)
                {
                    bw.Write((Int32)CrewMemberID[i]);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the Export layout into this instance. CreateShip first resets every class-derived
        /// field, including a fresh name and default loadout; the saved name and loadout are then
        /// laid over it. If the stream holds fewer entries than the class has nests, the rest keep
        /// their defaults (InfantryNest, crew ID = index).
        /// </summary>
        public void Import(System.IO.BinaryReader br)
        {
            try
            {
                // Read so the stream advances past the version field before the class is read.
                int ver = br.ReadInt32();
                Class = (ShipClass)br.ReadInt32();
                // Must precede the loops and the name read, because CreateShip allocates NestTypes
                // and CrewMemberID at the class's NestCount and also assigns a random Name.
                CreateShip(Class, this);
                Name = br.ReadString();
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int value = br.ReadInt32();
                    // Entries past the array length are still read but dropped, which keeps the
                    // stream aligned. For example, 6 saved types into a 4-nest catamaran reads all
                    // 6 values and stores the first 4.
                    if (i < NestTypes.Length)
                    {
                        NestTypes[i] = (NestType)value;
                    }
                }
                count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int value = br.ReadInt32();
                    // Same guard as for nest types: surplus IDs are consumed but not stored.
                    if (i < CrewMemberID.Length)
                    {
                        CrewMemberID[i] = value;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same layout as Export minus the leading version and the crew ID block. It must be paired
        /// with ImportNetwork, not Import.
        /// </summary>
        public void ExportNetwork(System.IO.BinaryWriter bw)
        {
            try
            {
                bw.Write((Int32)Class);
                bw.Write(Name);
                bw.Write(NestTypes.Length);
                for (int i = 0; i < NestTypes.Length; i++)
                {
                    bw.Write((Int32)NestTypes[i]);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the ExportNetwork layout. CrewMemberID keeps the values CreateShip assigned (each
        /// nest's own index), because no crew data is sent.
        /// </summary>
        public void ImportNetwork(System.IO.BinaryReader br)
        {
            try
            {
                Class = (ShipClass)br.ReadInt32();
                // Must precede reading NestTypes, since CreateShip reallocates that array for the
                // class.
                CreateShip(Class, this);
                Name = br.ReadString();
                int count = br.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    int value = br.ReadInt32();
                    if (i < NestTypes.Length)
                    {
                        NestTypes[i] = (NestType)value;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds into the given spec or a new one when it is null, and returns that same object.
        /// The name is set first, the class builder fills stats and layout, and the loadout and
        /// derived hull data are computed last from what the builder set.
        /// </summary>
        public static ShipSpec CreateShip(ShipClass shipType, ShipSpec ship)
        {
            if (ship == null)
            {
                ship = new ShipSpec();
            }

            // Assigned before the builder runs; Import overwrites it afterwards with the saved
            // name.
            ship.Name = RandomName();
            switch (shipType)
            {
                case ShipClass.Catamaran:
                    CreateCatamaran(ship);
                    break;
                case ShipClass.Frigate:
                    CreateFrigate(ship);
                    break;
                case ShipClass.Galleon:
                    CreateGalleon(ship);
                    break;
                case ShipClass.Galiot:
                    break;
                case ShipClass.Atakebune:
                    break;
                case ShipClass.Nanban:
                    break;
                default:
                    // An unrecognised class value falls back to the catamaran builder, which also
                    // sets Class to Catamaran.
                    CreateCatamaran(ship);
                    break;
            }

            // Replaces any loadout present on a reused spec with InfantryNest in every nest.
            SetDefaultNest(ref ship);

            // Reads the extents the builder just set, so it has to run after the switch.
            SetExtentsData(ref ship);
            return ship;
        }

        /// <summary>
        /// Reapplies the class's Common data to an existing spec without reallocating the nest
        /// arrays or changing stats and name. Those arrays must already exist at the class's
        /// NestCount. The call also resets the loadout to the default and recomputes all hull data.
        /// </summary>
        public static ShipSpec RefreshSpecs(ShipSpec ship)
        {
            switch (ship.Class)
            {
                case ShipClass.Catamaran:
                    CatamaranCommon(ship);
                    break;
                case ShipClass.Frigate:
                    FrigateCommon(ship);
                    break;
                case ShipClass.Galleon:
                    GalleonCommon(ship);
                    break;
                // Other classes get no layout refresh, only the default loadout and recomputed
                // hull data from their current extents.
                default:
                    break;
            }
            SetDefaultNest(ref ship);

            SetExtentsData(ref ship);
            return ship;
        }

        /// <summary>
        /// A catamaran has NestCount 4, so this yields InfantryNest at indices 0 and 1, Cannon at 2
        /// and 3, and crew IDs 0 to 3.
        /// </summary>
        public static ShipSpec CreateDefault()
        {
            ShipSpec chibi = CreateShip(ShipClass.Catamaran, null);
            SetDefaultNestCannon(ref chibi);
            return chibi;
        }

        /// <summary>
        /// Splits nests by integer division: the lower half gets InfantryNest and the rest get
        /// Cannon. With an odd count such as 5, half is 2, giving 2 infantry and 3 cannon. Crew IDs
        /// equal the nest index.
        /// </summary>
        static private void SetDefaultNestCannon(ref ShipSpec ship)
        {
            int half = (ship.NestCount / 2);

            for (int i = 0; i < half; i++)
            {
                ship.NestTypes[i] = NestType.InfantryNest;
                ship.CrewMemberID[i] = i;
            }

            for (int i = half; i < ship.NestCount; i++)
            {
                ship.NestTypes[i] = NestType.Cannon;
                ship.CrewMemberID[i] = i;
            }
        }

        /// <summary>
        /// Sets every nest to InfantryNest with crew ID equal to its index. NestTypes and
        /// CrewMemberID must hold at least NestCount entries.
        /// </summary>
        static private void SetDefaultNest(ref ShipSpec ship)
        {
            for (int i = 0; i < ship.NestCount; i++)
            {
                ship.NestTypes[i] = NestType.InfantryNest;
                ship.CrewMemberID[i] = i;
            }
        }

        /// <summary>
        /// Derives all per-hull-point data and the rigid-body values from the extents. The order
        /// matters: positions and volumes first, then masses, then the centre of mass from masses
        /// and positions, then the inertia tensor about that centre, then its inverse.
        /// </summary>
        static private void SetExtentsData(ref ShipSpec ship)
        {
            if (ship.Class == ShipClass.Catamaran)
            {
                // Catamaran: ((3.25 + 3.0) * 4 + 1.8 + 2.0) * 1.5 = 43.2.
                ship.HullCrossSectionArea = ((ship.ExtentsLengthFront + ship.ExtentsLengthBack) * 4 + ship.ExtentsWidthFront + ship.ExtentsWidthBack) * 1.5f;
            }
            else
            {
                // Frigate, for example: ((5.25 + 5.6) * 2 + 1.0 * 2 + 1.25 * 2) * 1.5 = 39.3.
                ship.HullCrossSectionArea = ((ship.ExtentsLengthFront + ship.ExtentsLengthBack) * 2 + (ship.ExtentsWidthFront * 2) + (ship.ExtentsWidthBack * 2)) * 1.5f;

            }

            float y = ship.ExtentsUp;
            float lf = ship.ExtentsLengthFront;
            float lb = ship.ExtentsLengthBack;

            // Calculate points position and normal
            Vector3 offsetForward = lf * Vector3.UnitY * 0.75f;
            // Front and back points sit at 0.75 of their length extent. For the frigate that gives
            // Y = 3.9375 at the front and -4.2 at the back.
            Vector3 offsetBackward = -lb * Vector3.UnitY * 0.75f;
            Vector3 x = Vector3.UnitX;
            Vector3 nx = -Vector3.UnitX;
            // Left points use -X and right points +X, so each pair is a mirror image across the
            // centreline; the centre-of-mass sum below relies on this to cancel X.
            ship.HullPositions[(int)ShipPoints.FRONTLEFT] = offsetForward + nx * ship.ExtentsWidthFront;
            ship.HullPositions[(int)ShipPoints.FRONTRIGHT] = offsetForward + x * ship.ExtentsWidthFront;
            ship.HullPositions[(int)ShipPoints.MIDLEFT] = nx * ship.ExtentsWidthSide;
            ship.HullPositions[(int)ShipPoints.MIDRIGHT] = x * ship.ExtentsWidthSide;
            ship.HullPositions[(int)ShipPoints.BACKLEFT] = offsetBackward + nx * ship.ExtentsWidthBack;
            ship.HullPositions[(int)ShipPoints.BACKRIGHT] = offsetBackward + x * ship.ExtentsWidthBack;

            // Hull COMs are the vertices of a 1/2-scaled down pentagon (so it's the center of the external face on each hull section)
            ship.HullCOMs[(int)ShipPoints.FRONTLEFT] = offsetForward * (2.0f / 3.0f) + nx * (ship.ExtentsWidthFront + ship.ExtentsWidthSide) * 0.5f * 0.5f;
            // For the frigate front-right this gives (0.6875, 2.625, 0): X = (1.0 + 1.75) * 0.25
            // and Y = 3.9375 * 2/3.
            ship.HullCOMs[(int)ShipPoints.FRONTRIGHT] = offsetForward * (2.0f / 3.0f) + x * (ship.ExtentsWidthFront + ship.ExtentsWidthSide) * 0.5f * 0.5f;
            ship.HullCOMs[(int)ShipPoints.MIDLEFT] = nx * ship.ExtentsWidthSide * 0.5f;
            ship.HullCOMs[(int)ShipPoints.MIDRIGHT] = x * ship.ExtentsWidthSide * 0.5f;
            ship.HullCOMs[(int)ShipPoints.BACKLEFT] = offsetBackward * (2.0f / 3.0f) + nx * (ship.ExtentsWidthBack + ship.ExtentsWidthSide) * 0.5f * 0.5f;
            ship.HullCOMs[(int)ShipPoints.BACKRIGHT] = offsetBackward * (2.0f / 3.0f) + x * (ship.ExtentsWidthBack + ship.ExtentsWidthSide) * 0.5f * 0.5f;

            // Each pair shares one normal mirrored in X. All six point outward and down (negative
            // Z); front normals lean forward in Y, middle ones have no Y, and back ones lean aft.
            Vector3 middleNormal = new Vector3(-1.0f, 0.75f, -1.0f);
            MathUtil.Normalize(ref middleNormal);
            ship.HullNormals[(int)ShipPoints.FRONTLEFT] = middleNormal;
            // Vector3 is a struct, so the array already holds a copy and flipping X here changes
            // only the value stored next.
            middleNormal.X = -middleNormal.X;
            ship.HullNormals[(int)ShipPoints.FRONTRIGHT] = middleNormal;

            middleNormal = new Vector3(-1.0f, 0, -1.0f);
            MathUtil.Normalize(ref middleNormal);
            ship.HullNormals[(int)ShipPoints.MIDLEFT] = middleNormal;
            middleNormal.X = -middleNormal.X;
            ship.HullNormals[(int)ShipPoints.MIDRIGHT] = middleNormal;

            middleNormal = new Vector3(-1.0f, -1.0f, -1.0f);
            MathUtil.Normalize(ref middleNormal);
            ship.HullNormals[(int)ShipPoints.BACKLEFT] = middleNormal;
            middleNormal.X = -middleNormal.X;
            ship.HullNormals[(int)ShipPoints.BACKRIGHT] = middleNormal;


            // Front volume = (front width + side width + 2 * front length) * height / 1.5. For the
            // frigate: (1.0 + 1.75 + 10.5) * 1.5 / 1.5 = 13.25.
            ship.HullVolume[(int)ShipPoints.FRONTLEFT] = (ship.ExtentsWidthFront + ship.ExtentsWidthSide + (lf * 2)) * y * (1.0f / 1.5f);
            ship.HullVolume[(int)ShipPoints.FRONTRIGHT] = ship.HullVolume[(int)ShipPoints.FRONTLEFT];
            ship.HullVolume[(int)ShipPoints.BACKLEFT] = (ship.ExtentsWidthBack + ship.ExtentsWidthSide + (lb * 2)) * y * (1.0f / 1.5f);
            ship.HullVolume[(int)ShipPoints.BACKRIGHT] = ship.HullVolume[(int)ShipPoints.BACKLEFT];
            // The middle pair takes the mean of front and back. For the frigate, back is 14.2, so
            // middle is (13.25 + 14.2) / 2 = 13.725.
            ship.HullVolume[(int)ShipPoints.MIDLEFT] = (ship.HullVolume[(int)ShipPoints.FRONTLEFT] + ship.HullVolume[(int)ShipPoints.BACKLEFT]) * 0.5f;
            ship.HullVolume[(int)ShipPoints.MIDRIGHT] = ship.HullVolume[(int)ShipPoints.MIDLEFT];

            // A single density applies to every hull point. Frigate masses: 9275 front, 9607.5
            // middle, 9940 back.
            float linearDensity = 700;
            ship.HullMass[(int)ShipPoints.FRONTLEFT] = ship.HullVolume[(int)ShipPoints.FRONTLEFT] * linearDensity;
            ship.HullMass[(int)ShipPoints.FRONTRIGHT] = ship.HullMass[(int)ShipPoints.FRONTLEFT];
            ship.HullMass[(int)ShipPoints.MIDLEFT] = ship.HullVolume[(int)ShipPoints.MIDLEFT] * linearDensity;
            ship.HullMass[(int)ShipPoints.MIDRIGHT] = ship.HullMass[(int)ShipPoints.MIDLEFT];
            ship.HullMass[(int)ShipPoints.BACKLEFT] = ship.HullVolume[(int)ShipPoints.BACKLEFT] * linearDensity;
            ship.HullMass[(int)ShipPoints.BACKRIGHT] = ship.HullMass[(int)ShipPoints.BACKLEFT];

            // The front pair takes the full HullOffset, tapering to half at the back. For the
            // frigate (-1.0): -1.0, -0.75, -0.5.
            ship.HullOffsets[(int)ShipPoints.FRONTLEFT] = ship.HullOffset;
            ship.HullOffsets[(int)ShipPoints.FRONTRIGHT] = ship.HullOffset;
            ship.HullOffsets[(int)ShipPoints.MIDLEFT] = ship.HullOffset * 0.75f;
            ship.HullOffsets[(int)ShipPoints.MIDRIGHT] = ship.HullOffset * 0.75f;
            ship.HullOffsets[(int)ShipPoints.BACKLEFT] = ship.HullOffset * 0.5f;
            ship.HullOffsets[(int)ShipPoints.BACKRIGHT] = ship.HullOffset * 0.5f;

            // Compute combined COM
            float totalMass = 0;
            for (int i = 0; i < (int)ShipPoints.MAX; i++)
            {
                totalMass += ship.HullMass[i];
            }
            // Only TotalMass carries the 1.25 factor. The average below divides by the unscaled
            // sum, so the centre of mass remains a true weighted mean. Frigate: six masses sum to
            // 57645, so TotalMass is 72056.25.
            ship.TotalMass = totalMass * 1.25f;

            Vector3 comSum = Vector3.Zero;
            for (int i = 0; i < (int)ShipPoints.MAX; i++)
            {
                Vector3 comOffset = ship.HullPositions[i] * ship.HullMass[i];
                comSum += comOffset;
            }
            // Positions, not HullCOMs, are averaged. The frigate's X cancels by symmetry and Z is
            // 0, giving Y = 2 * (9275 * 3.9375 - 9940 * 4.2) / 57645, about -0.181. If all extents
            // were zero, totalMass would be 0 and this division would give NaN components.
            Vector3 combinedCOM = comSum / totalMass;

            // Compute Inertia tensor
            Vector3 col0 = Vector3.Zero;
            Vector3 col1 = Vector3.Zero;
            Vector3 col2 = Vector3.Zero;

            Vector3 extentsTop = (Vector3.UnitZ * ship.ExtentsUp);
            Vector3 extentsTopHalf = (Vector3.UnitZ * ship.ExtentsUp * 0.5f);
            for (int i = 0; i < (int)ShipPoints.MAX; i++)
            {
                // Each hull point's mass is split equally between two point masses, raised by the
                // full and half ExtentsUp along Z. This spreads the hull's mass vertically.
                float Mp = ship.HullMass[i] * 0.5f;
                // Lever arms are measured from the combined centre of mass, so the tensor is about
                // that point.
                Vector3 p = ship.HullPositions[i] - combinedCOM;

                Vector3 pTop = p + extentsTop;

                // Center hull mass distribution
                Vector3 hInput0 = pTop;
                // Diagonal entries add mass times the squared distance from each axis, e.g. (z*z +
                // y*y) for the X axis. The off-diagonal entries accumulate the coordinate products
                // exactly as written.
                col0 += new Vector3(hInput0.Z * hInput0.Z + hInput0.Y * hInput0.Y, hInput0.X * hInput0.Y, hInput0.X * hInput0.Z) * Mp;
                col1 += new Vector3(hInput0.Y * hInput0.X, hInput0.X * hInput0.X + hInput0.Z * hInput0.Z, hInput0.Y * hInput0.Z) * Mp;
                col2 += new Vector3(hInput0.Z * hInput0.X, hInput0.Z * hInput0.Y, hInput0.X * hInput0.X + hInput0.Y * hInput0.Y) * Mp;

                Vector3 pTopHalf = p + extentsTopHalf;

                // Center hull mass distribution
                Vector3 hInput1 = pTopHalf;
                col0 += new Vector3(hInput1.Z * hInput1.Z + hInput1.Y * hInput1.Y, hInput1.X * hInput1.Y, hInput1.X * hInput1.Z) * Mp;
                col1 += new Vector3(hInput1.Y * hInput1.X, hInput1.X * hInput1.X + hInput1.Z * hInput1.Z, hInput1.Y * hInput1.Z) * Mp;
                col2 += new Vector3(hInput1.Z * hInput1.X, hInput1.Z * hInput1.Y, hInput1.X * hInput1.X + hInput1.Y * hInput1.Y) * Mp;
            }

            ship.HullCenterOfMass = combinedCOM;

            // Rows are the accumulated column vectors. Since the tensor is built from symmetric
            // products, rows and columns hold the same values.
            ship.InertiaTensor = new Matrix(
                    col0.X, col0.Y, col0.Z, 0.0f,
                    col1.X, col1.Y, col1.Z, 0.0f,
                    col2.X, col2.Y, col2.Z, 0.0f,
                    0.0f, 0.0f, 0.0f, 1.0f
                );

            // Because the fourth row and column hold only the 1 on the diagonal, the inverse keeps
            // that block structure, and its upper-left 3x3 is the tensor's inverse.
            ship.InertiaTensorInv = Matrix.Invert(ship.InertiaTensor);
        }

        /// <summary>
        /// Sets catamaran stats, then allocates all five per-nest arrays at NestCount 4 before
        /// CatamaranCommon runs, since AddNest writes into them. New arrays replace any old ones,
        /// so a reused spec loses its previous loadout here.
        /// </summary>
        static private ShipSpec CreateCatamaran(ShipSpec ship)
        {
            ship.Class = ShipClass.Catamaran;
            ship.ShipModel = new Handle<Prop>("prp_boat_catamaran");
            ship.ShipModelDetail = new Handle<Prop>("prp_boat_catamaran_detail");
            ship.BaseMaxVelocity = 15.0f;
            ship.BaseAccelSpeed = 1.0f;
            ship.BaseTurnSpeed = 0.5f;
            ship.BaseArmor[(int)TargetSide.Left] = 0.2f;
            ship.BaseArmor[(int)TargetSide.Right] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Bow] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Stern] = 0.1f;

            ship.BaseHealth[(int)TargetSide.Left] = 250;
            ship.BaseHealth[(int)TargetSide.Right] = 250;
            ship.BaseHealth[(int)TargetSide.Bow] = 250;
            ship.BaseHealth[(int)TargetSide.Stern] = 250;
            ship.BaseDodgeScalePercent = 0.5f;
            ship.NestCount = 4;
            ship.NestPositions = new Vector3[ship.NestCount];
            ship.NestDirections = new Vector3[ship.NestCount];
            ship.NestTypes = new NestType[ship.NestCount];
            ship.NestSides = new TargetSide[ship.NestCount];
            ship.CrewMemberID = new int[ship.NestCount];
            CatamaranCommon(ship);
            return ship;
        }

        /// <summary>
        /// Fills the catamaran's nest positions, UI textures, sail and flag anchors, and hull
        /// extents. RefreshSpecs also calls it on an existing spec, so it must not resize the nest
        /// arrays.
        /// </summary>
        private static void CatamaranCommon(ShipSpec ship)
        {
            // Catamaran nest positions
            int count = 0;
            // Starting at 0 with pre-increment afterwards fills indices 0, 1, 2 and 3, one per
            // allocated nest.
            ship.AddNest(count, new Vector3(-1.1f, -0.1f, 1.25f), new Vector3(-1, 0, 0), TargetSide.Left);
            ship.AddNest(++count, new Vector3(1.25f, -0.1f, 1.25f), new Vector3(1, 0, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-1.1f, -1.3f, 1.25f), new Vector3(-1, 0, 0), TargetSide.Left);
            ship.AddNest(++count, new Vector3(1.25f, -1.3f, 1.25f), new Vector3(1, 0, 0), TargetSide.Right);

            // UI Data
            ship.ShipIcon = new Handle<Texture2D>("ui_ship_catamaran");
            ship.OverlayShip = new Handle<Texture2D>("ui_ship_catamaran");
            ship.OverlayOffset = Vector2.Zero;
            ship.OverlayScale = new Vector2(1.5f, 1.5f);

            // Sail Position Data
            ship.SailCount = 2;
            // Two sails times four points gives exactly the eight entries written below.
            ship.SailPositions = new Vector3[ship.SailCount * 4];
            int curr = 0;
            ship.SailPositions[curr++] = new Vector3(-1.2f, 0.8f, 4.9f);
            ship.SailPositions[curr++] = new Vector3(1.7f, 0.9f, 4.9f);
            ship.SailPositions[curr++] = new Vector3(-1.4f, 2.0f, 2.4f);
            ship.SailPositions[curr++] = new Vector3(1.9f, 2.0f, 2.4f);
            ship.SailPositions[curr++] = new Vector3(0.25f, 0.7f, 5.0f);
            ship.SailPositions[curr++] = new Vector3(0.25f, 0.7f, 5.0f);
            ship.SailPositions[curr++] = new Vector3(0.25f, 0.9f, 3.5f);
            ship.SailPositions[curr++] = new Vector3(0.25f, -2.25f, 2.7f);

            // Flag Position Data
            ship.FlagCount = 1;
            ship.FlagPositions = new Vector3[ship.FlagCount * 4];

            // Added to each of the four flag corners, shifting the whole flag without changing its
            // shape.
            Vector3 offset = new Vector3(0.3f, 0.45f, -0.10f);

            ship.FlagPositions[0] = new Vector3(0.0f, 0.25f, 5.75f) + offset;
            ship.FlagPositions[1] = new Vector3(0.0f, 2.75f, 5.75f) + offset;
            ship.FlagPositions[2] = new Vector3(0.0f, 0.25f, 5.00f) + offset;
            ship.FlagPositions[3] = new Vector3(0.0f, 2.75f, 5.00f) + offset;

            // Hull Data
            ship.ExtentsWidthSide = 2.2f;
            ship.ExtentsWidthFront = 1.8f;
            ship.ExtentsWidthBack = 2.0f;
            ship.ExtentsLengthFront = 3.25f;
            ship.ExtentsLengthBack = 3.0f;
            ship.ExtentsUp = 1.0f;
            ship.HullOffset = -1.0f;
            ship.Heftiness = 0.5f;
            ship.PropOffset = new Vector3(0, 0, -0.5f);
        }

        /// <summary>
        /// Same order as the catamaran builder: stats, then per-nest arrays at NestCount 6, then
        /// FrigateCommon.
        /// </summary>
        static private ShipSpec CreateFrigate(ShipSpec ship)
        {
            ship.Class = ShipClass.Frigate;
            ship.ShipModel = new Handle<Prop>("prp_boat_frigate");
            ship.ShipModelDetail = new Handle<Prop>("prp_boat_frigate_detail");
            ship.BaseMaxVelocity = 15.0f;
            ship.BaseAccelSpeed = 1.0f;
            ship.BaseTurnSpeed = 0.45f;
            ship.BaseArmor[(int)TargetSide.Left] = 0.2f;
            ship.BaseArmor[(int)TargetSide.Right] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Bow] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Stern] = 0.1f;

            ship.BaseHealth[(int)TargetSide.Left] = 300;
            ship.BaseHealth[(int)TargetSide.Right] = 375;
            ship.BaseHealth[(int)TargetSide.Bow] = 375;
            ship.BaseHealth[(int)TargetSide.Stern] = 300;
            ship.BaseDodgeScalePercent = 0.75f;
            ship.NestCount = 6;
            ship.NestPositions = new Vector3[ship.NestCount];
            ship.NestDirections = new Vector3[ship.NestCount];
            ship.NestTypes = new NestType[ship.NestCount];
            ship.NestSides = new TargetSide[ship.NestCount];
            ship.CrewMemberID = new int[ship.NestCount];
            FrigateCommon(ship);

            return ship;
        }

        /// <summary>
        /// Fills six nests as mirrored pairs from bow to stern, plus UI, sail, flag and hull data.
        /// The three insets widen slightly toward the stern: 1.2, 1.5 and 1.55.
        /// </summary>
        private static void FrigateCommon(ShipSpec ship)
        {
            // Frigate nest positions
            int count = 0;
            float up = 0.775f;
            // Top right bow cannon
            float cWO = 1.45f; // Cannon Width Offset
            float cWI = cWO - 0.25f; // Cannon Width Inset
            // Bow nests aim slightly forward (Y 0.25), middle nests less so (0.1), and stern nests
            // slightly aft (-0.05). AddNest normalizes each direction.
            ship.AddNest(count, new Vector3(cWI, 2.85f, up), new Vector3(1, 0.25f, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-cWI, 2.85f, up), new Vector3(-1, 0.25f, 0), TargetSide.Left);

            // Middle right cannons
            float cWIM = cWO + 0.05f; // Cannon Width Inset Middle
            ship.AddNest(++count, new Vector3(cWIM, 0.535f, up), new Vector3(1, 0.1f, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-cWIM, 0.535f, up), new Vector3(-1, 0.1f, 0), TargetSide.Left);

            // Bottom sail cannons
            float cWIB = cWO + 0.1f; // Cannon Width Inset Bottom
            ship.AddNest(++count, new Vector3(cWIB, -2.1f, up), new Vector3(1, -0.05f, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-cWIB, -2.1f, up), new Vector3(-1, -0.05f, 0), TargetSide.Left);

            // UI Data
            ship.ShipIcon = new Handle<Texture2D>("ui_ship_frigate");
            ship.OverlayShip = new Handle<Texture2D>("ui_ship_frigate");
            ship.OverlayOffset = Vector2.Zero;
            ship.OverlayScale = new Vector2(1.0f);

            // Sail Position Data
            ship.SailCount = 5;
            // Five sails times four points gives the twenty entries written below.
            ship.SailPositions = new Vector3[ship.SailCount * 4];
            int curr = 0;
            ship.SailPositions[curr++] = new Vector3(-0.75f, 4.6f, 7.5f);
            ship.SailPositions[curr++] = new Vector3(0.75f, 4.6f, 7.5f);
            ship.SailPositions[curr++] = new Vector3(-1.25f, 4.5f, 6.0f);
            ship.SailPositions[curr++] = new Vector3(1.25f, 4.5f, 6.0f);
            ship.SailPositions[curr++] = new Vector3(-1.25f, 4.6f, 5.1f);
            ship.SailPositions[curr++] = new Vector3(1.25f, 4.6f, 5.1f);
            ship.SailPositions[curr++] = new Vector3(-1.5f, 4.6f, 2.85f);
            ship.SailPositions[curr++] = new Vector3(1.5f, 4.6f, 2.85f);
            ship.SailPositions[curr++] = new Vector3(-0.75f, 0.1f, 8.65f);
            ship.SailPositions[curr++] = new Vector3(0.75f, 0.1f, 8.65f);
            ship.SailPositions[curr++] = new Vector3(-1.25f, 0.1f, 7.1f);
            ship.SailPositions[curr++] = new Vector3(1.25f, 0.1f, 7.1f);
            ship.SailPositions[curr++] = new Vector3(-1.25f, 0.15f, 6.15f);
            ship.SailPositions[curr++] = new Vector3(1.25f, 0.15f, 6.15f);
            ship.SailPositions[curr++] = new Vector3(-1.5f, 0.0f, 3.0f);
            ship.SailPositions[curr++] = new Vector3(1.5f, 0.0f, 3.0f);
            ship.SailPositions[curr++] = new Vector3(0.25f, -4.0f, 4.0f);
            ship.SailPositions[curr++] = new Vector3(0.25f, -5.0f, 5.5f);
            ship.SailPositions[curr++] = new Vector3(-0.25f, -2.0f, 3.0f);
            ship.SailPositions[curr++] = new Vector3(0.25f, -4.0f, 3.0f);

            // Flag Position Data
            ship.FlagCount = 1;
            ship.FlagPositions = new Vector3[ship.FlagCount * 4];
            ship.FlagPositions[0] = new Vector3(0.00f, -0f, 9.5f);
            ship.FlagPositions[1] = new Vector3(0.00f, 2.5f, 9.5f);
            ship.FlagPositions[2] = new Vector3(0.00f, -0f, 8.5f);
            ship.FlagPositions[3] = new Vector3(0.00f, 2.5f, 8.5f);

            // Hull Data
            ship.ExtentsWidthSide = 1.75f;
            ship.ExtentsWidthFront = 1.0f;
            ship.ExtentsWidthBack = 1.25f;
            ship.ExtentsLengthFront = 5.25f;
            ship.ExtentsLengthBack = 5.6f;
            ship.ExtentsUp = 1.5f;
            ship.HullOffset = -1.0f;
            ship.PropOffset = new Vector3(0, 0, 0);
            ship.Heftiness = 0.9f;
        }

        /// <summary>
        /// Same order as the other builders, with NestCount 8, which equals MaxNests.
        /// </summary>
        static private ShipSpec CreateGalleon(ShipSpec ship)
        {
            ship.Class = ShipClass.Galleon;
            ship.ShipModel = new Handle<Prop>("prp_boat_galleon");
            ship.ShipModelDetail = new Handle<Prop>("prp_boat_galleon_detail");
            ship.BaseMaxVelocity = 15.0f;
            ship.BaseAccelSpeed = 1.0f;
            ship.BaseTurnSpeed = 0.4f;
            ship.BaseArmor[(int)TargetSide.Left] = 0.2f;
            ship.BaseArmor[(int)TargetSide.Right] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Bow] = 0.1f;
            ship.BaseArmor[(int)TargetSide.Stern] = 0.1f;

            ship.BaseHealth[(int)TargetSide.Left] = 375;
            ship.BaseHealth[(int)TargetSide.Right] = 500;
            ship.BaseHealth[(int)TargetSide.Bow] = 500;
            ship.BaseHealth[(int)TargetSide.Stern] = 375;
            ship.BaseDodgeScalePercent = 1.0f;
            ship.NestCount = 8;
            ship.NestPositions = new Vector3[ship.NestCount];
            ship.NestDirections = new Vector3[ship.NestCount];
            ship.NestTypes = new NestType[ship.NestCount];
            ship.NestSides = new TargetSide[ship.NestCount];
            ship.CrewMemberID = new int[ship.NestCount];
            GalleonCommon(ship);

            return ship;
        }

        /// <summary>
        /// Fills eight nests as four mirrored rows from Y 3.5 down to -3.75, plus UI, sail, flag
        /// and hull data. Only the first and last rows tilt, forward and aft respectively.
        /// </summary>
        private static void GalleonCommon(ShipSpec ship)
        {
            // Galleon nest positions
            int count = 0;
            float width = 1.845f;
            float ship_y = 3.5f; // First row

            ship.AddNest(count, new Vector3(width, ship_y, 1.25f), new Vector3(1, 0.25f, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-width, ship_y, 1.25f), new Vector3(-1, 0.25f, 0), TargetSide.Left);

            width = 2.0f;
            ship_y = 1.25f; // Second row

            ship.AddNest(++count, new Vector3(width, ship_y, 1.25f), new Vector3(1, 0, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-width, ship_y, 1.25f), new Vector3(-1, 0, 0), TargetSide.Left);

            width = 1.995f;
            ship_y = -1.25f; // Third row

            ship.AddNest(++count, new Vector3(width, ship_y, 1.25f), new Vector3(1, 0, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-width, ship_y, 1.25f), new Vector3(-1, 0, 0), TargetSide.Left);

            width = 1.745f;
            ship_y = -3.75f; // Fourth row

            ship.AddNest(++count, new Vector3(width, ship_y, 1.25f), new Vector3(1, -0.1f, 0), TargetSide.Right);
            ship.AddNest(++count, new Vector3(-width, ship_y, 1.25f), new Vector3(-1, -0.1f, 0), TargetSide.Left);

            // UI Data
            ship.ShipIcon = new Handle<Texture2D>("ui_ship_frigate");
            ship.OverlayShip = new Handle<Texture2D>("ui_ship_frigate");
            ship.OverlayOffset = Vector2.Zero;
            ship.OverlayScale = new Vector2(0.75f);

            // Sail Position Data
            ship.SailCount = 6;
            // Six sails times four points gives the twenty-four entries written below.
            ship.SailPositions = new Vector3[ship.SailCount * 4];
            int curr = 0;
            ship.SailPositions[curr++] = new Vector3(-2.5f, 4.5f, 8f);
            ship.SailPositions[curr++] = new Vector3(2.5f, 4.5f, 8f);
            ship.SailPositions[curr++] = new Vector3(-3.0f, 4.5f, 4f);
            ship.SailPositions[curr++] = new Vector3(3.0f, 4.5f, 4f);
            ship.SailPositions[curr++] = new Vector3(-1.5f, 4.4f, 11.5f);
            ship.SailPositions[curr++] = new Vector3(1.5f, 4.4f, 11.5f);
            ship.SailPositions[curr++] = new Vector3(-2.25f, 4.5f, 9f);
            ship.SailPositions[curr++] = new Vector3(2.25f, 4.5f, 9f);
            ship.SailPositions[curr++] = new Vector3(-2.5f, -0.5f, 8.5f);
            ship.SailPositions[curr++] = new Vector3(2.5f, -0.5f, 8.5f);
            ship.SailPositions[curr++] = new Vector3(-3.0f, -0.5f, 3.8f);
            ship.SailPositions[curr++] = new Vector3(3.0f, -0.5f, 3.8f);
            ship.SailPositions[curr++] = new Vector3(-1.5f, -0.6f, 12.5f);
            ship.SailPositions[curr++] = new Vector3(1.5f, -0.6f, 12.5f);
            ship.SailPositions[curr++] = new Vector3(-2.5f, -0.5f, 9.5f);
            ship.SailPositions[curr++] = new Vector3(2.5f, -0.5f, 9.5f);
            ship.SailPositions[curr++] = new Vector3(-0.0f, 11.5f, 5.75f);
            ship.SailPositions[curr++] = new Vector3(0.0f, 4.5f, 8f);
            ship.SailPositions[curr++] = new Vector3(-0.0f, 11.5f, 5.75f);
            ship.SailPositions[curr++] = new Vector3(-0.5f, 7.5f, 4f);
            ship.SailPositions[curr++] = new Vector3(+0.3f, -4.5f, 4.75f);
            ship.SailPositions[curr++] = new Vector3(-0.5f, -9.5f, 9.75f);
            ship.SailPositions[curr++] = new Vector3(-0.5f, -4.5f, 4.5f);
            ship.SailPositions[curr++] = new Vector3(-2.0f, -9.5f, 5.0f);

            // Flag Position Data
            ship.FlagCount = 1;
            ship.FlagPositions = new Vector3[ship.FlagCount * 4];
            ship.FlagPositions[0] = new Vector3(0.00f, -1f, 13.75f);
            ship.FlagPositions[1] = new Vector3(0.00f, 2.5f, 13.75f);
            ship.FlagPositions[2] = new Vector3(0.00f, -1f, 12.75f);
            ship.FlagPositions[3] = new Vector3(0.00f, 2.5f, 12.75f);

            // Hull Data
            ship.ExtentsWidthSide = 2.25f;
            ship.ExtentsWidthFront = 1.25f;
            ship.ExtentsWidthBack = 1.5f;
            ship.ExtentsLengthFront = 5.75f;
            ship.ExtentsLengthBack = 7.5f;
            ship.ExtentsUp = 2.0f;
            ship.HullOffset = -1.5f;
            ship.PropOffset = new Vector3(0, 0, 0);
            ship.Heftiness = 1.0f;
        }

        /// <summary>
        /// With Conditional("DEBUG"), calls to this method are removed from builds that do not
        /// define the DEBUG symbol.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void VerifyData()
        {
        }

        /// <summary>
        /// Writes one nest's position, normalized direction and side at index idx. NestTypes and
        /// CrewMemberID are left to the default-loadout methods. An idx at or beyond the arrays'
        /// length throws IndexOutOfRangeException.
        /// </summary>
        private void AddNest(int idx, Vector3 pos, Vector3 dir, TargetSide side)
        {
            NestPositions[idx] = pos;
            // The direction is passed by value, so normalizing it here affects only the stored
            // copy.
            MathUtil.Normalize(ref dir);
            NestDirections[idx] = dir;
            NestSides[idx] = side;
        }
    }
}
