/*
 * Turns a section's Terrain into sixteen chunk meshes laid out 4 x 4 over the same 1024-unit
 * square the terrain covers. The constructor builds one shared index buffer and the chunk meshes,
 * which stay hidden until MeshVisibility shows them. Update refreshes every chunk, or only those
 * near a point, by sampling the terrain's height, normal and colour at each vertex into scratch
 * arrays that are handed to the chunk's mesh. ReadjustPositions moves all chunks together, and
 * SetMaterial switches their material.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Render data of a section's terrain: a 4 x 4 grid of chunks of 32 x 32 cells. Updates fill CPU-side arrays only,
    /// so they may run on worker threads.
    /// </summary>
    public class TerrainGeometry
    {
        public static readonly Handle<Material> TerrainNormal = new Handle<Material>("mat_terrain");
        public static readonly Handle<Material> TerrainSnow = new Handle<Material>("mat_terrain_snow");

        private const int GRIDWIDTH = 4;
        private const int CHUNKWIDTH = 32;
        private const int CHUNKVERTWIDTH = CHUNKWIDTH + 1;
        /// <summary>
        /// Each chunk has 33 x 33 = 1089 vertices and 2048 triangles (6144 indices); 1089 fits in
        /// the ushort indices.
        /// </summary>
        private const int CHUNKVERTCOUNT = CHUNKVERTWIDTH * CHUNKVERTWIDTH;
        private const int CHUNKTRIANGLECOUNT = CHUNKWIDTH * CHUNKWIDTH * 2;
        private const int CHUNKINDEXCOUNT = CHUNKTRIANGLECOUNT * 3;
        private const float CELLSIZE = 8f;
        private const float CHUNKWIDTHF = CHUNKWIDTH * CELLSIZE;
        /// <summary>
        /// 4 * 256 / 2 = 512, the same half-width as the Terrain grid, so every vertex lands on a
        /// terrain sample.
        /// </summary>
        private const float SECTIONHALFWIDTH = GRIDWIDTH * CHUNKWIDTHF * 0.5f;

        private List<MeshEntity> m_meshes = new List<MeshEntity>(GRIDWIDTH * GRIDWIDTH);
        /// <summary>
        /// Scratch arrays shared by all chunks and refilled for each one, so only one Update may
        /// run on an instance at a time.
        /// </summary>
        private Vector3[] m_positions = new Vector3[CHUNKVERTCOUNT];
        private Vector3[] m_normals = new Vector3[CHUNKVERTCOUNT];
        private Color[] m_colors = new Color[CHUNKVERTCOUNT];

        public TerrainGeometry(BufferFactory bufferFactory)
        {
            // All chunks share the same topology, so one index buffer serves them all.
            IndexBuffer indexBuffer = bufferFactory.CreateIndexBuffer(CHUNKINDEXCOUNT);
            ushort[] index = new ushort[CHUNKINDEXCOUNT];
            int indexPos = 0;
            for (int j = 0; j < CHUNKWIDTH; ++j)
            {
                for (int i = 0; i < CHUNKWIDTH; ++i)
                {
                    ushort pos0 = (ushort)(i + CHUNKVERTWIDTH * j);
                    ushort pos1 = (ushort)(pos0 + 1);
                    ushort pos2 = (ushort)(pos0 + CHUNKVERTWIDTH);
                    ushort pos3 = (ushort)(pos2 + 1);
                    // Two triangles per cell, pos0 pos1 pos3 and pos3 pos2 pos0, both
                    // counterclockwise when seen from +Z.
                    index[indexPos++] = pos0;
                    index[indexPos++] = pos1;
                    index[indexPos++] = pos3;
                    index[indexPos++] = pos3;
                    index[indexPos++] = pos2;
                    index[indexPos++] = pos0;
                }
            }
            indexBuffer.SetData(index);

            for (int j = 0; j < GRIDWIDTH; ++j)
            {
                for (int i = 0; i < GRIDWIDTH; ++i)
                {
                    Mesh mesh = new Mesh(TerrainNormal);
                    mesh.PositionBuffer = bufferFactory.CreatePositionBuffer(CHUNKVERTCOUNT);
                    mesh.NormalBuffer = bufferFactory.CreateNormalBuffer(CHUNKVERTCOUNT);
                    mesh.ColorBuffer = bufferFactory.CreateColorBuffer(CHUNKVERTCOUNT);
                    mesh.IndexBuffer = indexBuffer;
                    mesh.FinalizeBinding();
                    mesh.PrimitiveCount = CHUNKTRIANGLECOUNT;

                    MeshEntity entity = new MeshEntity(mesh);
                    // Chunk centres run from -384 to 384 in steps of 256; radius 200 exceeds the
                    // roughly 181-unit half-diagonal of a 256-unit chunk.
                    entity.Bound.Center = new Vector3((i + 0.5f) * CHUNKWIDTHF - SECTIONHALFWIDTH, (j + 0.5f) * CHUNKWIDTHF - SECTIONHALFWIDTH, 0f);
                    entity.Bound.Radius = 200f;
                    // Hidden until MeshVisibility(true) is called.
                    entity.Visible = false;
                    m_meshes.Add(entity);
                }
            }
        }

        public List<MeshEntity> Meshes
        {
            get { return m_meshes; }
        }

        public void MeshVisibility(bool visible)
        {
            for (int k = 0; k < m_meshes.Count; k++)
            {
                m_meshes[k].Visible = visible;
            }
        }

        public void SetMaterial(Handle<Material> material)
        {
            for (int k = 0; k < m_meshes.Count; k++)
            {
                m_meshes[k].Mesh.Material = material;
            }
        }

        /// <summary>Places every chunk at the sector centre, given in player-local coordinates.</summary>
        public void ReadjustPositions(Vector3 offset)
        {
            for (int k = 0; k < m_meshes.Count; k++)
            {
                // Every chunk gets the same offset because its vertices already hold section-local
                // x and y.
                m_meshes[k].Spatial.Position = offset;
            }
        }

        public void Update(Terrain terrain)
        {
            for (int k = 0; k < m_meshes.Count; k++)
            {
                UpdateChunk(terrain, k);
            }
        }

        /// <summary>Refreshes the chunks that overlap a 64-unit square around pos (section-local).</summary>
        public void Update(Terrain terrain, Vector3 pos)
        {
            for (int k = 0; k < m_meshes.Count; k++)
            {
                Vector3 center = m_meshes[k].Bound.Center;
                // Overlap test against half a chunk plus 32: pos (130, 0) is within 160 of only
                // the centres (128, -128) and (128, 128), so two chunks refresh.
                if (System.Math.Abs(center.X - pos.X) < CHUNKWIDTHF * 0.5f + 32f &&
                    System.Math.Abs(center.Y - pos.Y) < CHUNKWIDTHF * 0.5f + 32f)
                {
                    UpdateChunk(terrain, k);
                }
            }
        }

        private void UpdateChunk(Terrain terrain, int chunk)
        {
            // The chunk index follows construction order, with column chunk % 4 and row chunk / 4:
            // chunk 5 starts at (-256, -256).
            float x0 = (chunk % GRIDWIDTH) * CHUNKWIDTHF - SECTIONHALFWIDTH;
            float y0 = (chunk / GRIDWIDTH) * CHUNKWIDTHF - SECTIONHALFWIDTH;
            for (int j = 0; j < CHUNKVERTWIDTH; ++j)
            {
                for (int i = 0; i < CHUNKVERTWIDTH; ++i)
                {
                    int v = i + j * CHUNKVERTWIDTH;
                    Vector3 p = new Vector3(x0 + i * CELLSIZE, y0 + j * CELLSIZE, 0f);
                    // A vertex on a shared chunk edge has the same coordinates in both chunks, so
                    // both compute identical height, normal and colour.
                    p.Z = terrain.GetSmoothHeight(p.X, p.Y);
                    m_positions[v] = p;
                    m_normals[v] = terrain.GetSmoothNormal(p);
                    m_colors[v] = new Color(terrain.GetSmoothColor(p));
                }
            }
            // The same three arrays are passed to every chunk's mesh, and the next UpdateChunk
            // call refills them.
            Mesh mesh = m_meshes[chunk].Mesh;
            mesh.Positions = m_positions;
            mesh.Normals = m_normals;
            mesh.Colors = m_colors;
        }
    }
}
