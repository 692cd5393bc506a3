/*
 * Builds and queries the height field of one section. GenerateIsland or GenerateDeepSea fills the
 * heights and splat colours, and IslandTownModify may then carve a town site. CalculateNormals and
 * CalculateColors derive per-sample normals and sand, grass and dirt weights from the heights. The
 * Generated flags record which stages match the current heights; each height change clears the
 * normal and colour flags, so those must be recomputed before they are relied on. The query
 * methods locate a point in the grid and interpolate bilinearly, and fall back to height-based
 * estimates while normals or colours are stale. LockAndColor paints and pins splat cells that
 * CalculateColors then skips.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Height field of one section: 129 x 129 samples, 8 units apart, in section-local centred coordinates
    /// (x and y in [-512, 512], Z up, sea level 0). Generated once, then read concurrently by several threads.
    /// </summary>
    public class Terrain
    {
        public enum TerrainPalette
        {
            Sand,
            Grass,
            Dirt,
        }

        /// <summary>Splat weight of grass (a mutable field: it is passed by ref).</summary>
        public static Vector4 TerrainPaletteGrass = new Vector4(0, 1, 0, 0);

        /// <summary>
        /// 128 cells plus one, so the samples span 128 * 8 = 1024 units, from -HalfWidth to
        /// +HalfWidth.
        /// </summary>
        private const int GridWidth = 129;
        private const float CellSize = 8f;
        private const float CellInv = 1f / CellSize;
        private const float HalfWidth = 512f;
        /// <summary>
        /// DeepBorder leaves a 64-unit flat rim inside the 512 half-width. The widest possible
        /// coast (300 * 1.17 = 351) plus ShelfWidth reaches 447, just inside that border.
        /// </summary>
        private const float SeaFloor = -48f;
        private const float ShelfWidth = 96f;
        private const float DeepBorder = 448f;

        /// <summary>
        /// Stage flags: Generated is set after either generator, and GeneratedNorms and
        /// GeneratedColors are set when the derived arrays match the current heights.
        /// </summary>
        public bool Generated;
        public bool GeneratedNorms;
        public bool GeneratedColors;
        public bool GeneratedTownModified;
        /// <summary>
        /// Highest sample; it is never below SeaFloor because UpdatePeak starts from it.
        /// </summary>
        public float PeakHeight;

        private TerrainData m_data;
        /// <summary>
        /// Null until CalculateNormals or GenerateDeepSea runs; volatile so that a reader sees the
        /// array a writer has published.
        /// </summary>
        private volatile Vector3[] m_normals;
        /// <summary>
        /// Null until the first LockAndColor; cells marked true keep their colour through
        /// CalculateColors.
        /// </summary>
        private bool[] m_locked;

        public void GenerateIsland(Vector3 sectionPos, int seed)
        {
            Allocate();
            // Each draw advances the chain passed by ref, so the order of these lines decides
            // which value each parameter receives.
            MathUtil.SeedChain chain = new MathUtil.SeedChain(seed);
            float radius = MathUtil.Rand(ref chain, 240f, 300f);
            float lobeAmp = MathUtil.Rand(ref chain, 0.1f, 0.17f);
            int lobes = MathUtil.Rand(ref chain, 2, 3);
            float lobePhase = MathUtil.Rand(ref chain, 0f, MathUtil.TwoPi);
            float lowland = MathUtil.Rand(ref chain, 22f, 32f);
            // mountain is the height above the lowland, so the centre reaches the raw draw: with
            // lowland 25 and a draw of 80, mountain is 55 and d = 0 gives 25 + 55 = 80 before
            // noise.
            float mountain = MathUtil.Rand(ref chain, 40f, 110f) - lowland;
            float mountainWidth = MathUtil.Rand(ref chain, 0.35f, 0.55f);
            // Section origin in world units, so the noise below is sampled at world coordinates
            // rather than section-local ones.
            Vector2 world = new Vector2(sectionPos.X, sectionPos.Y) * WorldLocation.SectionWidth;

            float[] heights = m_data.Heights;
            for (int j = 0; j < GridWidth; j++)
            {
                for (int i = 0; i < GridWidth; i++)
                {
                    float x = i * CellSize - HalfWidth;
                    float y = j * CellSize - HalfWidth;
                    float r = (float)Math.Sqrt(x * x + y * y);
                    // The coast radius varies with angle by lobes bumps of relative size lobeAmp;
                    // for example, radius 270 with lobeAmp 0.1 gives a coast between 243 and 297.
                    float coast = radius * (1f + lobeAmp * (float)Math.Sin(lobes * Math.Atan2(y, x) + lobePhase));
                    float h;
                    if (r > DeepBorder)
                    {
                        h = SeaFloor;
                    }
                    else if (r >= coast)
                    {
                        // Shelf: depth runs from the coastline toward SeaFloor across ShelfWidth
                        // units seaward of the coast.
                        h = SeaFloor * MathUtil.SmoothStep((r - coast) / ShelfWidth);
                    }
                    else
                    {
                        // gentle lowland plus a central mountain; the noise scales with the height so the land stays above 0
                        float d = r / coast;
                        // m falls from 1 at the centre to 0 at d = mountainWidth, confining the
                        // mountain to the inner part. Both terms reach 0 at d = 1, where the land
                        // meets the shelf.
                        float m = MathUtil.Saturate(1f - d * d / (mountainWidth * mountainWidth));
                        h = lowland * (1f - d * d) + mountain * m * m;
                        float n = MathUtil.PerlinTile(world.X + x, world.Y + y, 1f / 128f)
                            + 0.5f * MathUtil.PerlinTile(world.X + x, world.Y + y, 1f / 48f);
                        h *= 1f + 0.15f * n;
                    }
                    // Index layout used throughout: i runs along x, j along y, and sample k = i +
                    // j * GridWidth.
                    heights[i + j * GridWidth] = h;
                }
            }

            // Heights changed, so normals and colours are marked stale; GeneratedTownModified is
            // cleared because the new heights carry no town site.
            UpdatePeak();
            Generated = true;
            GeneratedNorms = false;
            GeneratedColors = false;
            GeneratedTownModified = false;
        }

        /// <summary>The flat sea floor shared by every water sector.</summary>
        public void GenerateDeepSea(Vector3 sectionPos, int seed)
        {
            Allocate();
            // A fresh array is filled completely before it is assigned to m_normals, so a reader
            // sees either the old array or the finished one.
            Vector3[] normals = new Vector3[GridWidth * GridWidth];
            // Full sand weight in X, and W = 1 for unshaded, per the splat layout of
            // CalculateColors.
            Color sand = new Color(255, 0, 0, 255);
            for (int k = 0; k < normals.Length; k++)
            {
                m_data.Heights[k] = SeaFloor;
                m_data.Colors[k] = sand;
                normals[k] = Vector3.UnitZ;
            }
            m_normals = normals;
            PeakHeight = SeaFloor;
            Generated = true;
            // Normals and colours are already final here, so both flags are set and no
            // recalculation is needed.
            GeneratedNorms = true;
            GeneratedColors = true;
        }

        /// <summary>
        /// Flattens the town site: inland of townPos to the plateau height, seaward down to a navigable basin.
        /// townDir is the horizontal seaward direction.
        /// </summary>
        public void IslandTownModify(Vector3 sectionPos, int seed, Vector3 townPos, Vector3 townDir, float radius, float height)
        {
            // Needs heights from an earlier generator; only samples within radius of townPos
            // change.
            float[] heights = m_data.Heights;
            for (int j = 0; j < GridWidth; j++)
            {
                for (int i = 0; i < GridWidth; i++)
                {
                    float dx = i * CellSize - HalfWidth - townPos.X;
                    float dy = j * CellSize - HalfWidth - townPos.Y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist >= radius)
                    {
                        continue;
                    }
                    // flat over the inner half; the plateau reaches a cell diagonal seaward so no cell inland straddles the basin
                    float w = MathUtil.SmoothStep(MathUtil.Saturate(2f * (1f - dist / radius)));
                    int k = i + j * GridWidth;
                    float h = heights[k];
                    // Distance along townDir picks the side. Up to 12 units seaward (more than the
                    // 8 * 1.414 ≈ 11.3 diagonal) takes the plateau height; beyond that the basin
                    // only lowers a cell to -8 and never raises it. The 12 is in world units only
                    // when townDir's XY has unit length.
                    float target = dx * townDir.X + dy * townDir.Y <= 1.5f * CellSize ? height : Math.Min(h, -8f);
                    // w is SmoothStep(1) throughout the inner half and eases to 0 at radius; at
                    // dist = 0.75 * radius the value passed to SmoothStep is 0.5.
                    heights[k] = MathHelper.Lerp(h, target, w);
                }
            }

            // Flattening can lower the peak, so it is recomputed, and normals and colours become
            // stale.
            UpdatePeak();
            GeneratedTownModified = true;
            GeneratedNorms = false;
            GeneratedColors = false;
        }

        public void CalculateNormals()
        {
            // Reuses the existing array after the first call and allocates one only when none
            // exists.
            Vector3[] normals = m_normals ?? new Vector3[GridWidth * GridWidth];
            float[] h = m_data.Heights;
            for (int j = 0; j < GridWidth; j++)
            {
                // Neighbour rows and columns are clamped at the border, so edge samples take the
                // difference against themselves on one side.
                int j0 = Math.Max(j - 1, 0) * GridWidth;
                int j1 = Math.Min(j + 1, GridWidth - 1) * GridWidth;
                for (int i = 0; i < GridWidth; i++)
                {
                    int i0 = Math.Max(i - 1, 0);
                    int i1 = Math.Min(i + 1, GridWidth - 1);
                    int row = j * GridWidth;
                    // Central differences: the normal is the cross product of the x and y tangents
                    // taken across two cells. Flat ground gives (0, 0, 16), which is UnitZ; a rise
                    // of 16 over the two cells in x gives (-16, 0, 16), a 45 degree slope.
                    Vector3 n = new Vector3(h[i0 + row] - h[i1 + row], h[i + j0] - h[i + j1], 2f * CellSize);
                    n.Normalize();
                    normals[i + row] = n;
                }
            }
            // Assigning the volatile field publishes the finished array to other threads.
            m_normals = normals;
            GeneratedNorms = true;
        }

        /// <summary>Splat weights: X sand, Y grass, Z dirt/rock, W shade (1 = unshaded).</summary>
        public void CalculateColors()
        {
            // The slope weights need normals that match the current heights.
            if (!GeneratedNorms)
            {
                CalculateNormals();
            }
            float[] heights = m_data.Heights;
            Vector3[] normals = m_normals;
            for (int k = 0; k < heights.Length; k++)
            {
                if (m_locked != null && m_locked[k])
                {
                    continue;
                }
                float h = heights[k];
                // Sand is full at or below height 4 and gone from 8 upward: h = 6 gives 0.5.
                float sand = MathUtil.Saturate((8f - h) * 0.25f);
                // Rock takes the larger of steepness and altitude. Normal Z of 0.8 or less is full
                // rock and 0.85 gives none; height 60 starts it and 70 completes it.
                float rock = Math.Max(MathUtil.Saturate((0.85f - normals[k].Z) * 20f), MathUtil.Saturate((h - 60f) * 0.1f));
                // The three material weights sum to 1 (sand 0.5 with rock 0.2 gives 0.5, 0.4, 0.1)
                // and are stored as bytes. W is reset to 1, so only locked cells keep the shade
                // set by LockAndColor.
                m_data.Colors[k] = new Color(sand, (1f - sand) * (1f - rock), (1f - sand) * rock, 1f);
            }
            GeneratedColors = true;
        }

        public float GetSmoothHeight(Vector3 p)
        {
            return GetSmoothHeight(p.X, p.Y);
        }

        public float GetSmoothHeight(float x, float y)
        {
            int k;
            float tx, ty;
            // Bilinear interpolation between the four samples of the cell; points outside the
            // section take border heights because Locate clamps them.
            Locate(x, y, out k, out tx, out ty);
            float[] h = m_data.Heights;
            float a = h[k] + (h[k + 1] - h[k]) * tx;
            float b = h[k + GridWidth] + (h[k + GridWidth + 1] - h[k + GridWidth]) * tx;
            return a + (b - a) * ty;
        }

        /// <summary>Unit normal, Z up; from the heights while normals are not calculated.</summary>
        public Vector3 GetSmoothNormal(Vector3 p)
        {
            // Read once into a local, so a concurrent CalculateNormals or GenerateDeepSea that
            // swaps the array cannot mix two arrays within one lookup.
            Vector3[] normals = m_normals;
            Vector3 n;
            if (GeneratedNorms && normals != null)
            {
                int k;
                float tx, ty;
                Locate(p.X, p.Y, out k, out tx, out ty);
                Vector3 a = Vector3.Lerp(normals[k], normals[k + 1], tx);
                Vector3 b = Vector3.Lerp(normals[k + GridWidth], normals[k + GridWidth + 1], tx);
                n = Vector3.Lerp(a, b, ty);
            }
            else
            {
                // Same central difference as CalculateNormals, taken one cell on either side of p
                // on the interpolated surface.
                n = new Vector3(GetSmoothHeight(p.X - CellSize, p.Y) - GetSmoothHeight(p.X + CellSize, p.Y),
                    GetSmoothHeight(p.X, p.Y - CellSize) - GetSmoothHeight(p.X, p.Y + CellSize), 2f * CellSize);
            }
            // Interpolated unit vectors are shorter than 1 between samples, so both branches
            // renormalise.
            MathUtil.Normalize(ref n);
            return n;
        }

        public Vector4 GetSmoothColor(Vector3 p)
        {
            int k;
            float tx, ty;
            Locate(p.X, p.Y, out k, out tx, out ty);
            Color[] c = m_data.Colors;
            Vector4 a = Vector4.Lerp(c[k].ToVector4(), c[k + 1].ToVector4(), tx);
            Vector4 b = Vector4.Lerp(c[k + GridWidth].ToVector4(), c[k + GridWidth + 1].ToVector4(), tx);
            return Vector4.Lerp(a, b, ty);
        }

        public TerrainPalette GetTerrain(Vector3 p)
        {
            // With colours available, the largest weight wins; ties go to sand, then to grass.
            if (GeneratedColors)
            {
                Vector4 c = GetSmoothColor(p);
                if (c.X >= c.Y && c.X >= c.Z)
                {
                    return TerrainPalette.Sand;
                }
                return c.Y >= c.Z ? TerrainPalette.Grass : TerrainPalette.Dirt;
            }
            // Without colours, the thresholds follow CalculateColors: below 4 the sand weight
            // would be full, and above 60 or with normal Z under 0.8 it is rock, reported as Dirt.
            float h = GetSmoothHeight(p);
            if (h < 4f)
            {
                return TerrainPalette.Sand;
            }
            return h > 60f || GetSmoothNormal(p).Z < 0.8f ? TerrainPalette.Dirt : TerrainPalette.Grass;
        }

        /// <summary>result = pos on the ground; result may be the same variable as pos.</summary>
        public void ClampToTerrain(ref Vector3 pos, ref Vector3 result)
        {
            // Copying pos first keeps the result correct when result and pos are the same
            // variable.
            Vector3 p = pos;
            p.Z = GetSmoothHeight(p.X, p.Y);
            result = p;
        }

        /// <summary>
        /// Shades and tints the splat map inside radius (inner) and on an edgeWidth-cell rim (edge); a zero XYZ keeps the
        /// material. The cells are locked so CalculateColors leaves them.
        /// </summary>
        public void LockAndColor(float x, float y, float radius, int edgeWidth, ref Vector4 edge, ref Vector4 inner)
        {
            if (m_locked == null)
            {
                m_locked = new bool[GridWidth * GridWidth];
            }
            // outer adds the rim, and the index box is built around it. For x = 0, radius 20 and
            // edgeWidth 2, outer is 36 and the box covers columns 59 to 69; the distance test then
            // drops corners such as column 59, which lies 40 units away.
            float outer = radius + edgeWidth * CellSize;
            int i0 = Math.Max((int)((x - outer + HalfWidth) * CellInv), 0);
            int i1 = Math.Min((int)((x + outer + HalfWidth) * CellInv) + 1, GridWidth - 1);
            int j0 = Math.Max((int)((y - outer + HalfWidth) * CellInv), 0);
            int j1 = Math.Min((int)((y + outer + HalfWidth) * CellInv) + 1, GridWidth - 1);
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    float dx = i * CellSize - HalfWidth - x;
                    float dy = j * CellSize - HalfWidth - y;
                    float dist = (float)Math.Sqrt(dx * dx + dy * dy);
                    if (dist > outer)
                    {
                        continue;
                    }
                    Vector4 tint = dist <= radius ? inner : edge;
                    int k = i + j * GridWidth;
                    Vector4 c = m_data.Colors[k].ToVector4();
                    // A zero tint XYZ leaves the material unchanged; otherwise the material moves
                    // halfway toward the tint.
                    if (tint.X != 0f || tint.Y != 0f || tint.Z != 0f)
                    {
                        c = new Vector4(Vector3.Lerp(new Vector3(c.X, c.Y, c.Z), new Vector3(tint.X, tint.Y, tint.Z), 0.5f), c.W);
                    }
                    // Shade multiplies, so repeated calls compound: W 0.5 applied twice leaves
                    // 0.25.
                    c.W *= tint.W;
                    // new Color(Vector4) clamps each channel to [0, 1] and stores it as a byte.
                    m_data.Colors[k] = new Color(c);
                    m_locked[k] = true;
                }
            }
        }

        private void Allocate()
        {
            // The arrays are kept across regenerations; both generators overwrite every height.
            if (m_data.Heights == null)
            {
                m_data.Heights = new float[GridWidth * GridWidth];
                m_data.Colors = new Color[GridWidth * GridWidth];
            }
        }

        private void UpdatePeak()
        {
            float peak = SeaFloor;
            float[] heights = m_data.Heights;
            for (int k = 0; k < heights.Length; k++)
            {
                peak = Math.Max(peak, heights[k]);
            }
            PeakHeight = peak;
        }

        /// <summary>Lower-left sample index of the cell holding (x, y), clamped to the grid, and the fractions within it.</summary>
        private static void Locate(float x, float y, out int k, out float tx, out float ty)
        {
            // Clamping before truncation keeps the cell inside the grid, and capping at GridWidth
            // - 2 keeps k + 1 and k + GridWidth + 1 valid. So x = 512 gives cell 127 with tx = 1,
            // and x = -508 gives cell 0 with tx = 0.5.
            float fx = MathUtil.Clamp((x + HalfWidth) * CellInv, 0f, GridWidth - 1);
            float fy = MathUtil.Clamp((y + HalfWidth) * CellInv, 0f, GridWidth - 1);
            int i = Math.Min((int)fx, GridWidth - 2);
            int j = Math.Min((int)fy, GridWidth - 2);
            tx = fx - i;
            ty = fy - j;
            k = i + j * GridWidth;
        }
    }
}
