/*
 * Models a rectangle lying in its local XY plane, with Width and Length as half-extents along
 * local X and Y, placed in the world by a rotation and a position. Each test turns a world point
 * into local coordinates by subtracting Position and applying the conjugate rotation, then
 * compares squared coordinates with squared extents. The Width, Length and Rotation setters
 * recompute the cached squares, inverse rotation and world-space Side and Forward axes, so these
 * stay consistent only when changed through the properties.
 */
using Microsoft.Xna.Framework;
using System;

namespace ProjectB
{
    public struct OrientedRectangle
    {
        public OrientedRectangle(float width, float length, Quaternion rot, Vector3 pos)
        {
            m_width = width;
            m_widthSq = width * width;
            m_lengthSq = length * length;
            m_length = length;
            m_rotation = rot;
            m_pos = pos;
            m_forward = Vector3.Transform(new Vector3(0, length, 0), rot);
            m_side = Vector3.Transform(new Vector3(width, 0, 0), rot);
            // The conjugate equals the inverse only for a unit quaternion, so rot should be
            // normalized.
            rot.Conjugate();
            m_rotationInv = rot;
        }

        public float Width
        {
            get { return m_width; }
            set
            {
                m_width = value;
                m_widthSq = value * value;
                Vector3 side = new Vector3(value, 0, 0);
                m_side = Vector3.Transform(side, m_rotation);
            }
        }

        public Vector3 Forward
        {
            get { return m_forward; }
        }

        public Vector3 Side
        {
            get { return m_side; }
        }

        public float Length
        {
            get { return m_length; }
            set
            {
                m_length = value;
                m_lengthSq = value * value;
                Vector3 forward = new Vector3(0, value, 0);
                m_forward = Vector3.Transform(forward, m_rotation);
            }
        }

        public Quaternion Rotation 
        {
            get { return m_rotation; }
            set
            {
                m_rotation = value;
                value.Conjugate();
                m_rotationInv = value;
                m_forward = Vector3.Transform(new Vector3(0, m_length, 0), m_rotation);
                m_side = Vector3.Transform(new Vector3(m_width, 0, 0), m_rotation);
            }
        }

        public Vector3 Position
        {
            get { return m_pos; }
            set
            {
                m_pos = value;
            }
        }

        // Intersects given position relative to rectangle being at the origin.
        public bool Intersects(Vector3 pos)
        {
            pos = pos - m_pos;
            pos = Vector3.Transform(pos, m_rotationInv);
            // The comparison is strict, so a point exactly on an edge counts as outside.
            return (pos.X * pos.X < m_widthSq && pos.Y * pos.Y < m_lengthSq);
        }

        public bool Intersects(Vector3 pos, float radius)
        {
            pos = pos - m_pos;
            pos = Vector3.Transform(pos, m_rotationInv);
            // Each half-extent grows by the radius, so the circle is tested against a larger box
            // whose corners are square, not rounded.
            var r1 = m_width + radius;
            var r2 = m_length + radius;
            return (pos.X * pos.X < r1 * r1 && pos.Y * pos.Y < r2 * r2);
        }

        public bool Intersects(Vector3 pos, float radius, out Vector3 forceOut)
        {
            return IntersectsAmount(ref pos, radius, out forceOut) > 0;
        }

        /// <summary>
        /// Returns the penetration depth along the axis of least overlap, and sets forceOut to that
        /// world axis, pointing from the centre toward the point's side. pos is left holding the
        /// point's local coordinates. Example: width 2, length 3, radius 1 and local point (2.5,
        /// -1) give dw = 3 - 2.5 = 0.5 and dl = 4 - 1 = 3, so forceOut follows Side and 0.5 is
        /// returned.
        /// </summary>
        public float IntersectsAmount(ref Vector3 pos, float radius, out Vector3 forceOut)
        {
            pos = pos - m_pos;
            pos = Vector3.Transform(pos, m_rotationInv);
            var x = pos.X;
            var y = pos.Y;
            var w = m_width + radius;
            var l = m_length + radius;
            var axisX = m_side;
            var axisY = m_forward;
            // Folding the point into the positive quadrant lets one overlap formula serve all four
            // sides, and flipping the axis keeps the push pointing outward.
            if (x < 0)
            {
                x = -x;
                axisX = -axisX;
            }
            if (y < 0)
            {
                y = -y;
                axisY = -axisY;
            }
            var dw = w - x;
            var dl = l - y;
            // min overlap
            var m = 0f;
            if (dw < dl)
            {
                forceOut = axisX;
                m = dw;
            }
            else
            {
                forceOut = axisY;
                m = dl;
            }
            MathUtil.Normalize(ref forceOut);
            // An overlap of exactly zero also returns 0, which Intersects treats as no hit.
            // forceOut is still set in that case.
            if (dw >= 0 && dl >= 0)
            {
                return m;
            }
            else
            {
                return 0;
            }
        }

        public bool Intersects(ref OrientedRectangle rect, out Vector3 forceOut)
        {
            var pos = rect.Position - m_pos;
            var side = Vector3.Transform(rect.Side, m_rotationInv);
            var forward = Vector3.Transform(rect.Forward, m_rotationInv);
            forceOut = Vector3.Zero;
            return false;
        }

        private float m_width;
        private float m_length;
        private float m_widthSq;
        private float m_lengthSq;

        private Vector3 m_forward;
        private Vector3 m_side;

        private Quaternion m_rotation;
        private Quaternion m_rotationInv;
        
        private Vector3 m_pos;
    }
}
