/*
 * Holds what one visible world sector needs: its location, terrain and its geometry, tree and
 * shrub props, town and environment effects. SetSectorAndGenerateGeo moves the sector to a new
 * section. Water uses the default terrain and hides the mesh. Land either builds the geometry now
 * or flags it for a later UpdateTerrainGeo. SetSectorLocalPosition then moves the geometry,
 * environment and town relative to a local origin.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class WorldSector
    {
        public WorldLocation SectorPosition;

        public TerrainGeometry TerrainGeometry;
        public Terrain Terrain;

        public PropWorld Trees;
        public PropWorld Shrubs;

        public EnvironmentEffectSector Environment;

        public Town Town;

        public SectionType SectionType;

        public bool TerrainGeometryNeedsUpdate;
        public bool FoilageNeedsUpdate;

        public WorldSector(GameManager game)
        {
            this.SectorPosition = new WorldLocation();
            this.TerrainGeometry = new TerrainGeometry(game.Buffers);
            this.Terrain = null;

            this.Trees = new PropWorld(game);
            this.Shrubs = new PropWorld(game);

            this.Town = null;

            this.Environment = new EnvironmentEffectSector();
        }

        /// <summary>
        /// town must not be null here, since both branches call into it. For land sectors, terrain
        /// must not be null either.
        /// </summary>
        public void SetSectorAndGenerateGeo(bool fullUpdate, GameManager game, Terrain terrainDef, Terrain terrain, Town town, int sectorSeed, SectionType secType, WorldLocation location)
        {
            this.SectorPosition = location;
            this.SectionType = secType;

            bool waterSector = secType == SectionType.ClosedWater || secType == SectionType.OpenWater;

            this.Town = town;
            this.Terrain = waterSector ? terrainDef : terrain;
            
            this.Trees.Clear();
            this.Shrubs.Clear();

            if (waterSector)
            {
                this.TerrainGeometry.MeshVisibility(false);
                TerrainGeometryNeedsUpdate = false;
                town.Reset(WorldMap.FactionFromSection(secType), secType, game.World.Cloth);
            }
            else
            {
                // A full update computes any missing normals and colours and builds the mesh at
                // once. Otherwise the mesh is hidden and TerrainGeometryNeedsUpdate is set so the
                // caller can build it later.
                if (fullUpdate)
                {
                    if (!terrain.GeneratedNorms)
                        terrain.CalculateNormals();
                    if (!terrain.GeneratedColors)
                        terrain.CalculateColors();
                    this.UpdateTerrainGeo(game);
                }
                else
                {
                    this.TerrainGeometry.MeshVisibility(false);
                    TerrainGeometryNeedsUpdate = true;
                }
                town.ReaddFlags(game.World.Cloth);
            }

            FoilageNeedsUpdate = true;
            Environment.Restart(game.World);
        }

        public void UpdateTerrainGeo(GameManager game)
        {
            // Nothing happens until the terrain is generated and has both colours and normals. In
            // that case TerrainGeometryNeedsUpdate keeps its value, so a later call can try again.
            if (this.Terrain.Generated & this.Terrain.GeneratedColors & this.Terrain.GeneratedNorms)
            {
                MapEnvironment.MakeFoilage(Trees, Shrubs, Terrain, game.PropFactory);
                this.TerrainGeometry.Update(Terrain);
                
                float peakHeight = Terrain.PeakHeight;
                bool beachSector = false;
                if (!beachSector)
                    this.TerrainGeometry.SetMaterial(TerrainGeometry.TerrainNormal);
                else
                    this.TerrainGeometry.SetMaterial(TerrainGeometry.TerrainSnow);

                this.TerrainGeometry.MeshVisibility(true);
                TerrainGeometryNeedsUpdate = false;
            }
        }

        public void SetSectorLocalPosition(WorldLocation localLocation)
        {
            // One offset, from the local origin to this sector, is applied to the geometry,
            // environment and town, so the three stay lined up. Town must have been set by
            // SetSectorAndGenerateGeo first.
            Vector3 offset = localLocation.RelativeWorldSectionPositionWrap(this.SectorPosition);

            this.TerrainGeometry.ReadjustPositions(offset);
            this.Environment.Update(offset);
            this.Town.UpdateLocalLocation(offset);
        }

        public string GetName()
        {
            // Island sections get a name from their index and type, and all others get a sea name
            // from the index alone.
            if (WorldMap.IsIsland(SectionType))
                return SectorName.GetName(SectorPosition.SectionIdx, SectionType);
            return SectorName.SeaName(SectorPosition.SectionIdx);
        }

        public void Update(RunTime runTime, World world)
        {
            Environment.Update(runTime, world);
        }
    }
}
