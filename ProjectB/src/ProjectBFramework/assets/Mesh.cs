/*
 * Holds indexed geometry for one material as a separate vertex buffer per stream, plus CPU copies
 * of positions, normals, colours and tangents. Each setter copies the given array and raises a
 * volatile dirty flag. Commit later clears each raised flag and uploads the copy to the matching
 * buffer, so uploads happen on whichever thread calls Commit. FinalizeBinding must run after the
 * buffer fields are assigned, because it snapshots the non-null ones at that moment into Bindings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Indexed geometry with one vertex buffer per stream (made through BufferFactory).
    /// The array setters may run on worker threads: they copy to CPU arrays, and Commit uploads them on the render thread.
    /// </summary>
    public class Mesh
    {
        public VertexBuffer PositionBuffer;
        public VertexBuffer NormalBuffer;
        public VertexBuffer ColorBuffer;
        public VertexBuffer TangentBuffer;
        public VertexBuffer TexCoordBuffer;
        public IndexBuffer IndexBuffer;
        public int PrimitiveCount;
        public Handle<Material> Material;

        private VertexBufferBinding[] m_bindings;
        private Vector3[] m_positions;
        private Vector3[] m_normals;
        private Color[] m_colors;
        private Vector3[] m_tangents;
        private volatile bool m_positionsDirty;
        private volatile bool m_normalsDirty;
        private volatile bool m_colorsDirty;
        private volatile bool m_tangentsDirty;

        public Mesh(Handle<Material> material)
        {
            Material = material;
        }

        /// <summary>The streams that are set, bound together (built by FinalizeBinding).</summary>
        public VertexBufferBinding[] Bindings
        {
            get { return m_bindings; }
        }

        public Vector3[] Positions
        {
            // Copying decouples the caller's array from the later upload. Setting again before
            // Commit replaces the copy, so only the newest array is uploaded.
            set { m_positions = Copy(value); m_positionsDirty = true; }
        }

        public Vector3[] Normals
        {
            set { m_normals = Copy(value); m_normalsDirty = true; }
        }

        public Color[] Colors
        {
            set { m_colors = Copy(value); m_colorsDirty = true; }
        }

        public Vector3[] Tangents
        {
            set { m_tangents = Copy(value); m_tangentsDirty = true; }
        }

        public void FinalizeBinding()
        {
            List<VertexBufferBinding> bindings = new List<VertexBufferBinding>(5);
            // This array order is the binding slot order: position, normal, colour, tangent,
            // texcoord. A null stream is skipped, so the streams after it move down one slot.
            foreach (VertexBuffer buffer in new VertexBuffer[] { PositionBuffer, NormalBuffer, ColorBuffer, TangentBuffer, TexCoordBuffer })
            {
                if (buffer != null)
                {
                    bindings.Add(new VertexBufferBinding(buffer));
                }
            }
            m_bindings = bindings.ToArray();
        }

        /// <summary>Uploads the arrays set since the last call. Render thread only.</summary>
        public void Commit()
        {
            if (m_positionsDirty)
            {
                // The flag is cleared before the upload, so data set by a setter during the upload
                // is not lost: it goes out no later than the next Commit.
                m_positionsDirty = false;
                Upload(PositionBuffer, m_positions);
            }
            if (m_normalsDirty)
            {
                m_normalsDirty = false;
                Upload(NormalBuffer, m_normals);
            }
            if (m_colorsDirty)
            {
                m_colorsDirty = false;
                Upload(ColorBuffer, m_colors);
            }
            if (m_tangentsDirty)
            {
                m_tangentsDirty = false;
                Upload(TangentBuffer, m_tangents);
            }
        }

        private static T[] Copy<T>(T[] source)
        {
            T[] target = new T[source.Length];
            Array.Copy(source, target, source.Length);
            return target;
        }

        private static void Upload<T>(VertexBuffer buffer, T[] data) where T : struct
        {
            if (buffer != null && data != null)
            {
                // Writes at most as many elements as the buffer holds. For example, 120 positions
                // into a 100-vertex buffer uploads the first 100, and a shorter array updates only
                // the leading vertices.
                buffer.SetData(data, 0, Math.Min(data.Length, buffer.VertexCount));
            }
        }
    }
}
