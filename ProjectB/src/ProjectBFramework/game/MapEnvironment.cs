/*
 * Scatters tree props over one world section. It walks a 45-unit grid across the section's width,
 * centered on the origin, and jitters each point with a seeded random chain. Each point must pass
 * a chain of terrain tests: height range, grass tint, nearby flatness and surface normal. Points
 * that pass get a tree whose rotation, position and scale are set from the terrain around it. The
 * chain is passed by ref to every Rand call, so each value it yields depends on how many calls
 * came before it.
 */
using System;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class MapEnvironment
    {
        public static Handle<Prop> TreeGroup = new Handle<Prop>("prp_tree");
        public static Handle<Prop> ShrubGroup = new Handle<Prop>("prp_tree_brush");
        
        public static void MakeFoilage(PropWorld trees, PropWorld shrubs, Terrain terrain, PropFactory propFactory)
        {
            float foilageSpacing = 30f;
            float foilageJitter = foilageSpacing * 0.5f;
            float treeSpacing = 45f;

            Vector2 foilageGridStart = new Vector2(-WorldLocation.SectionWidth * 0.5f, -WorldLocation.SectionWidth * 0.5f);
            Vector2 foilageGridEnd = new Vector2(WorldLocation.SectionWidth * 0.5f, WorldLocation.SectionWidth * 0.5f);

            float noiseScale = 1f / (foilageGridStart.Length() + 1f);

            // Starting from seed 0, every run walks the same sequence. Jitter draws happen at
            // every grid point, but size and yaw draws happen only for accepted trees, so changing
            // any threshold shifts the random values at all later points.
            MathUtil.SeedChain chain = new MathUtil.SeedChain(0);
            bool offsetTrees = false;

            Vector3 pos = new Vector3();            
            for (pos.X = foilageGridStart.X; pos.X < foilageGridEnd.X; pos.X += treeSpacing)
            {
                float startY = foilageGridStart.Y;
                // On every other column, the Y walk starts one step later, so those columns skip
                // the first row.
                if (offsetTrees)
                    startY += treeSpacing;

                offsetTrees = !offsetTrees;

                for (pos.Y = startY; pos.Y < foilageGridEnd.Y; pos.Y += treeSpacing)
                {
                    Vector3 randPos = pos;
                    // foilageJitter is 15 and Rand spans -0.5 to 0.5, so each axis moves by up to
                    // ±7.5 units.
                    randPos.X += foilageJitter * MathUtil.Rand(ref chain, -0.5f, 0.5f);
                    randPos.Y += foilageJitter * MathUtil.Rand(ref chain, -0.5f, 0.5f);
                    
                    // Sample terrain for heights
                    randPos.Z = 0f;
                    float terrainHeight = terrain.GetSmoothHeight(randPos.X, randPos.Y);

                    // Height range fits the tree art
                    if (terrainHeight > 10f && terrainHeight < 50f)
                    {
                        randPos.Z = terrainHeight;

                        // Grass-covered
                        Vector4 terrainTint = terrain.GetSmoothColor(randPos);
                        // Alpha is zeroed so that only RGB counts in the dot product with the
                        // grass palette.
                        terrainTint.W = 0f;
                        float grassRatio = 0f;
                        Vector4.Dot(ref terrainTint, ref Terrain.TerrainPaletteGrass, out grassRatio);
                        if (grassRatio > 0.3f)
                        {
                            // Find the normal to the surface
                            Vector3 flatNormal = randPos;
                            // This is the horizontal direction from the section center to the
                            // point. sideVec, its cross with up, is the tangent at right angles to
                            // it.
                            flatNormal.Z = 0f;
                            MathUtil.Normalize(ref flatNormal);
                            Vector3 sideVec = Vector3.Cross(flatNormal, Vector3.UnitZ);
                            MathUtil.Normalize(ref sideVec);
                            // Evaluate some heights along that normal
                            float sideHeightP = terrain.GetSmoothHeight(randPos + sideVec * foilageJitter);
                            float sideHeightN = terrain.GetSmoothHeight(randPos - sideVec * foilageJitter);
                            float forwHeightP = terrain.GetSmoothHeight(randPos + flatNormal * foilageJitter);
                            float forwHeightN = terrain.GetSmoothHeight(randPos - flatNormal * foilageJitter);

                            float heightMin1 = MathUtil.Min(sideHeightN, sideHeightP);
                            float heightMin2 = MathUtil.Min(forwHeightP, forwHeightN);
                            // The prop is dropped to the lowest of the center and the four samples
                            // 15 units away, so the base doesn't float on a slope.
                            randPos.Z = MathUtil.Min(randPos.Z, MathUtil.Min(heightMin1, heightMin2));
                            
                            forwHeightP -= forwHeightN;
                            sideHeightP -= sideHeightN;
                            // Each difference is the rise across 30 units. For example, samples of
                            // 22 and 18 give 4, which is under 6, so the ground counts as flat.
                            bool flatGround = MathUtil.Abs(forwHeightP) < 6f && MathUtil.Abs(sideHeightP) < 6f;

                            // Slope is not too steep
                            if (randPos.Z > 10f && flatGround)
                            {
                                // Calculate normal vector at that position
                                Vector3 vertNormal = sideVec * foilageSpacing + new Vector3(0f, 0f, sideHeightP);
                                // Each axis vector spans foilageSpacing (30, which equals the 2×15
                                // sample span) horizontally and the measured rise vertically.
                                // Their cross is the surface normal. On level ground this is
                                // sideVec × flatNormal, which equals +Z.
                                MathUtil.Normalize(ref vertNormal);
                                Vector3 horiNormal = flatNormal * foilageSpacing + new Vector3(0f, 0f, forwHeightP);
                                MathUtil.Normalize(ref horiNormal);
                                Vector3 normal = Vector3.Cross(vertNormal, horiNormal);
                                MathUtil.Normalize(ref normal);

                                // Trees are more vertical than brush but must face up
                                if (normal.Z > 0.7f && randPos.Z > 15f)
                                {
                                    float treeSize = MathUtil.Rand(ref chain, 0.9f, 1f);
                                    PropEntity newTree = propFactory.Create(TreeGroup);
                                    // The yaw comes from Rand(-90, 90) passed straight through as
                                    // the angle. The tilt from the terrain normal is then
                                    // multiplied on top of it.
                                    Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathUtil.Rand(ref chain, -90f, 90f));
                                    rotation = MathUtil.CreateRotation(ref horiNormal, normal) * rotation;
                                    newTree.Spatial.Rotation = rotation;
                                    newTree.Spatial.Position = randPos;
                                    // Only the height varies, from 0.9 to 1 of full size.
                                    newTree.Spatial.Scale = new Vector3(1f, 1f, treeSize);
                                    newTree.Tint = new Vector4(0.5f, 0.5f, 0.5f, 1f);

                                    trees.Add(newTree);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
