/*
 * Each Cloth is a reusable grid mesh of 8 by 8 quads (9 by 9 vertices) that is attached to a
 * parent Spatial and stretched between four anchor corners. The constructor builds the fixed
 * index, color, texture coordinate and tangent data once, and allocates position and normal
 * buffers without filling them. Start binds the cloth to a parent and sets its bound, material,
 * anchors and per-row tangents, then raises ForceUpdate. A cloth counts as active only while its
 * weakly held parent can still be reached. CalculateCameraDistance stores an integer score that
 * CompareTo reads, so sorting a list of cloths puts the nearest ones in front of the camera first.
 */
namespace ProjectB {
    using System;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework;

    public class Cloth : IComparable<Cloth>
    {
        public bool Active
        {
            // The parent is held through a WeakReference, so a cloth also becomes inactive once
            // its parent is garbage collected, not only after null is assigned.
            get { return ParentSpatial != null; }
        }

        public Spatial ParentSpatial
        {
            get {
                return (Spatial)m_parentSpatial.Target;
            }
            set {
                m_parentSpatial.Target = value;
                // Keeps the mesh entity's transform parented to the same Spatial, so assigning
                // null also detaches the mesh.
                MeshEnt.Spatial.Parent = value;
            }
        }

        public const int MaxAnchors = 4;

        public const int CHUNKWIDTH           = 8;
        public const int CHUNKWIDTHH          = 4;
        public const int CHUNKVERTWIDTH       = 9;
        public const int CHUNKVERTCOUNT       = 81;
        public const int CHUNKTRIANGLECOUNT   = 128;
        public const int CHUNKINDEXCOUNT      = 384;
        public const int CHUNKTRIANGLELODCOUNT = 96;
        public const int CHUNKINDEXLODCOUNT   = 288;
        public const float CHUNKWIDTHF        = 8;
        public const float CHUNKWIDTHFINV     = 0.125f;
        public const float CHUNKWIDTHHF       = 4;

        public ClothType Type;
        public MeshEntity MeshEnt;
        public bool ForceUpdate = false;
        private WeakReference m_parentSpatial = new WeakReference(null);
        public Vector3 LastPosition = new Vector3();
        public Vector3 LastVelocity = new Vector3();

        /// <summary>
        /// Score given to inactive cloths and to cloths that fail the in-front test, so CompareTo
        /// sorts them after scored ones.
        /// </summary>
        public const int MaxDist = 2000000000;

        public float Fold = 1;
        public float FoldRand = 1;

        public Vector3[] AnchorPoints = new Vector3[MaxAnchors];

        public int m_cameraDistance = MaxDist;
        public float InitialWindOffset = MathUtil.Rand(0, MathUtil.TwoPi);

        public Cloth(ClothType clothType, Handle<Material> mat, BufferFactory bufferFactory)
        {
            Type        = clothType;

            Mesh mesh   = new Mesh(mat);
            
            MeshEnt = new MeshEntity(mesh);

            // Unit-square corners that serve until Start supplies the real anchors.
            AnchorPoints[0] = new Vector3(-1, 0, 1);
            AnchorPoints[1] = new Vector3(1,  0, 1);
            AnchorPoints[2] = new Vector3(-1, 0, -1);
            AnchorPoints[3] = new Vector3(1,  0, -1);

            {
                IndexBuffer indexBuffer     = bufferFactory.CreateIndexBuffer(CHUNKINDEXCOUNT);
                UInt16[] indices = new UInt16[CHUNKINDEXCOUNT];

                int index = 0;
                // Each of the 64 quads emits two triangles, giving 128 triangles and 384 indices,
                // and vertex rows lie CHUNKVERTWIDTH apart. For x=0, y=0 the corners are 0, 1, 9
                // and 10, emitted as 0,9,10 and 10,1,0. The largest index is 80, so the UInt16
                // cast cannot overflow.
                for (int y = 0; y < CHUNKWIDTH; ++y)
                {
                    for (int x = 0; x < CHUNKWIDTH; ++x)
                    {
                        int x1 = x;
                        int x2 = x + 1;
                        int y1 = CHUNKVERTWIDTH * (y + 0);
                        int y2 = CHUNKVERTWIDTH * (y + 1);
                        UInt16 idx0 = (UInt16)(x1 + y1);
                        UInt16 idx1 = (UInt16)(x2 + y1);
                        UInt16 idx2 = (UInt16)(x1 + y2);
                        UInt16 idx3 = (UInt16)(x2 + y2);

                        indices[index++] = idx0;
                        indices[index++] = idx2;
                        indices[index++] = idx3;

                        indices[index++] = idx3;
                        indices[index++] = idx1;
                        indices[index++] = idx0;
                    }
                }
                indexBuffer.SetData<UInt16>(indices);

                VertexBuffer colorBuffer        = bufferFactory.CreateColorBuffer(CHUNKVERTCOUNT);
                Color[] colors = new Color[CHUNKVERTCOUNT];
                for (int i = 0; i < CHUNKVERTCOUNT; ++i)
                {
                    colors[i] = new Color(1, 1, 1, 1);
                }
                colorBuffer.SetData<Color>(colors);

                VertexBuffer texCoordBuffer     = bufferFactory.CreateTexCoordBuffer(CHUNKVERTCOUNT);
                Vector2[] texCoords = new Vector2[CHUNKVERTCOUNT];
                float v = 0;
                float V = CHUNKWIDTHFINV;
                // Row i gets v = i/8 and column j gets u = j/8, so both coordinates run from 0 to
                // 1 in steps of 0.125 across the 9 vertices.
                for (int i = 0; i < CHUNKVERTWIDTH; ++i)
                {
                    float u = 0;
                    float U = CHUNKWIDTHFINV;
                    int k = i * CHUNKVERTWIDTH;
                    for (int j = 0; j < CHUNKVERTWIDTH; ++j)
                    {
                        texCoords[j + k] = new Vector2(u, v);
                        u += U;
                    }
                    v += V;
                }
                texCoordBuffer.SetData<Vector2>(texCoords);

                VertexBuffer tangentBuffer      = bufferFactory.CreateTangentBuffer(CHUNKVERTCOUNT);
                Vector3[] tangents              = new Vector3[CHUNKVERTCOUNT];
                for (int i = 0; i < CHUNKVERTCOUNT; ++i)
                {
                    tangents[i] = new Vector3(1, 0, 0);
                }
                tangentBuffer.SetData<Vector3>(tangents);

                // The position and normal buffers are only allocated here; nothing in this
                // constructor writes their contents.
                mesh.PositionBuffer     = bufferFactory.CreatePositionBuffer(CHUNKVERTCOUNT);
                mesh.ColorBuffer        = colorBuffer;
                mesh.NormalBuffer       = bufferFactory.CreateNormalBuffer(CHUNKVERTCOUNT);
                mesh.TangentBuffer      = tangentBuffer;
                mesh.TexCoordBuffer     = texCoordBuffer;
                mesh.IndexBuffer        = indexBuffer;

                mesh.FinalizeBinding();
            }
            
        }

        public void Start(Spatial parent, ClothType type, Handle<Material> mat, Vector3 topLeft, Vector3 topRight, Vector3 bottomLeft, Vector3 bottomRight)
        {
            Type = type;
            ParentSpatial = parent;

            // A sail's bound is centred on the average of the four corners, with a radius of half
            // the topLeft-bottomRight diagonal plus 1. A flag's bound is centred on that
            // diagonal's midpoint, with the whole diagonal plus 1 as radius. For a diagonal of
            // length 10 the radius is 6 for a sail and 11 for a flag.
            Vector3 center = (topLeft + topRight + bottomLeft + bottomRight) * 0.25f;
            float radius = (topLeft - bottomRight).Length() * 0.5f + 1;
            if (type == ClothType.Flag)
            {
                center = (topLeft + bottomRight) * 0.5f;
                radius = (topLeft - bottomRight).Length() + 1;
            }
            MeshEnt.Visible = true;
            MeshEnt.Bound = new BoundingSphere(center, radius);
            MeshEnt.Mesh.Material = mat;
            AnchorPoints[0] = topLeft;
            AnchorPoints[1] = topRight;
            AnchorPoints[2] = bottomLeft;
            AnchorPoints[3] = bottomRight;
            
            // e1 is the top edge direction and e2 the bottom edge direction. Vertex row v gets a
            // tangent lerped from e1 at row 0 to e2 at row 8 (dv = v/8), and every vertex in that
            // row shares it.
            Vector3 e1 = AnchorPoints[1] - AnchorPoints[0];
            MathUtil.Normalize(ref e1);
            Vector3 e2 = AnchorPoints[3] - AnchorPoints[2];
            MathUtil.Normalize(ref e2);

            float du = CHUNKWIDTHFINV;
            float dv = 0;

            for (int v = 0; v < CHUNKVERTWIDTH; ++v)
            {
                int j = v * CHUNKVERTWIDTH;
                for (int u = 0; u < CHUNKVERTWIDTH; ++u)
                {
                    TempTangents[u + j] = Vector3.Lerp(e1, e2, dv);
                }
                dv += du;
            }

            // TempTangents is one static array shared by every Cloth, and each Start call
            // overwrites it.
            MeshEnt.Mesh.Tangents = TempTangents;

            ForceUpdate = true;
        }

        /// <summary>
        /// Orders by ascending score, so the nearest cloths in front come first and MaxDist scores
        /// come last.
        /// </summary>
        public int CompareTo(Cloth other)
        {
            return m_cameraDistance - other.m_cameraDistance;
        }

        public void CalculateCameraDistance(Vector3 worldPos, Vector3 worldDir)
        {
            int cameraDistance = MaxDist;
            if (Active)
            {
                // The parent position is pushed 20 units along the view direction before the front
                // test. With a unit-length direction, a cloth up to 20 units behind the camera
                // along the view axis still scores. The score is the squared length of this
                // shifted vector times 100, so a length of 10 gives 10000.
                Vector3 toPos = ParentSpatial.Position + (worldDir * 20.0f) - worldPos;
                float dist;
                Vector3.Dot(ref worldDir, ref toPos, out dist);
                if (dist > 0) cameraDistance = (int)(toPos.LengthSquared() * 100);
            }
            m_cameraDistance = cameraDistance;
        }

        /// <summary>
        /// Scratch tangent array with one entry per vertex, filled by Start.
        /// </summary>
        static private Vector3[] TempTangents = new Vector3[Cloth.CHUNKVERTCOUNT];
    }
}
