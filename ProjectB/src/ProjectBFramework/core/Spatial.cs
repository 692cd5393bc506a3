/*
 * Holds a node's local position, rotation and scale, and derives world values by walking the
 * parent chain on every read. Nothing is cached, so a change to any ancestor shows at once. World
 * composes full transforms, while Forward, Right and Up use a rotation-only walk. The parent chain
 * must end in a node without a parent, or the walk recurses without end.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Scene node: local position/rotation/scale relative to an optional parent. Z up, +Y forward, +X right.
    /// </summary>
    public class Spatial
    {
        private Vector3 m_position;
        private Quaternion m_rotation = Quaternion.Identity;
        private Vector3 m_scale = Vector3.One;
        private Spatial m_parent;

        public Vector3 Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        public Quaternion Rotation
        {
            get { return m_rotation; }
            set { m_rotation = value; }
        }

        public Vector3 Scale
        {
            get { return m_scale; }
            set { m_scale = value; }
        }

        public Spatial Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        /// <summary>World transform, composed up the parent chain.</summary>
        public Transform World
        {
            get
            {
                Transform t;
                if (m_parent == null)
                {
                    t.Position = m_position;
                    t.Rotation = m_rotation;
                    t.Scale = m_scale;
                    return t;
                }
                Transform p = m_parent.World;
                // The child offset is scaled by the parent scale, rotated by the parent rotation,
                // then moved by the parent position. For example, a parent at (1,0,0) with scale 2
                // and no rotation puts a child at local (0,1,0) at world (1,2,0).
                t.Position = p.Position + Vector3.Transform(p.Scale * m_position, p.Rotation);
                // In this product the child's local rotation applies first and the parent's
                // rotation second.
                t.Rotation = p.Rotation * m_rotation;
                t.Scale = p.Scale * m_scale;
                return t;
            }
        }

        private Quaternion WorldRotation
        {
            get { return m_parent == null ? m_rotation : m_parent.WorldRotation * m_rotation; }
        }

        /// <summary>World +Y.</summary>
        public Vector3 Forward
        {
            get { return Vector3.Transform(Vector3.UnitY, WorldRotation); }
        }

        /// <summary>World +X.</summary>
        public Vector3 Right
        {
            get { return Vector3.Transform(Vector3.UnitX, WorldRotation); }
        }

        /// <summary>World +Z.</summary>
        public Vector3 Up
        {
            get { return Vector3.Transform(Vector3.UnitZ, WorldRotation); }
        }
    }
}
