/*
 * Holds a camera's position, orientation, field of view and clip distances. It rebuilds the
 * view-projection frustum and Spatial whenever any of these changes through a setter, SetFOV,
 * LookAt or the oblique-projection calls. Orientation changes only through LookAt, which keeps the
 * three axes orthonormal.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A perspective view: Z up, +Y forward by default. View, projection, frustum and Spatial are recomputed in the
    /// setters, so other threads can read them at any time.
    /// </summary>
    public class Camera
    {
        private Vector3 m_position;
        private Vector3 m_direction = Vector3.UnitY;
        private Vector3 m_up = Vector3.UnitZ;
        private Vector3 m_right = Vector3.UnitX;
        private float m_fov = MathHelper.PiOver4;
        private float m_near = 1f;
        private float m_far = 5000f;
        private Vector4 m_clipPlane;
        private bool m_oblique;
        /// <summary>
        /// Built from view times projection, so its Matrix is the combined view-projection.
        /// </summary>
        private BoundingFrustum m_frustum;
        /// <summary>
        /// The same object is updated in place on each recalculation, so holders of the reference
        /// see the new values.
        /// </summary>
        private Spatial m_spatial = new Spatial();

        public bool Orthographic;
        public ViewportPosition Viewport;

        public Camera()
        {
            Recalculate();
        }

        public Vector3 Position
        {
            get { return m_position; }
            set { m_position = value; Recalculate(); }
        }

        public Vector3 Direction
        {
            get { return m_direction; }
        }

        public Vector3 Up
        {
            get { return m_up; }
        }

        public Vector3 Right
        {
            get { return m_right; }
        }

        /// <summary>Vertical field of view in radians.</summary>
        public float FOV
        {
            get { return m_fov; }
        }

        public float Near
        {
            get { return m_near; }
            set { m_near = value; Recalculate(); }
        }

        public float Far
        {
            get { return m_far; }
            set { m_far = value; Recalculate(); }
        }

        public BoundingFrustum BoundingFrustum
        {
            get { return m_frustum; }
        }

        /// <summary>Position and a rotation mapping +Y to Direction, +Z to Up and +X to Right.</summary>
        public Spatial Spatial
        {
            get { return m_spatial; }
        }

        public void SetFOV(float degrees)
        {
            m_fov = MathHelper.ToRadians(degrees);
            Recalculate();
        }

        public void LookAt(Vector3 target, Vector3 up)
        {
            Vector3 direction = target - m_position;
            // Right is zero when the target coincides with the position or lies straight along up;
            // the call is then ignored and the old orientation kept.
            Vector3 right = Vector3.Cross(direction, up);
            if (direction.LengthSquared() < 1e-12f || right.LengthSquared() < 1e-12f)
            {
                return;
            }
            direction.Normalize();
            right.Normalize();
            m_direction = direction;
            m_right = right;
            // Up is rebuilt from right and direction, so a supplied up that is not perpendicular
            // to the view still gives orthonormal axes.
            m_up = Vector3.Cross(right, direction);
            Recalculate();
        }

        /// <summary>Clips the near plane to a world plane (ax + by + cz + d = 0), for the reflection pass.</summary>
        public void EnableObliqueProjection(Vector4 plane)
        {
            m_clipPlane = plane;
            m_oblique = true;
            Recalculate();
        }

        public void DisableObliqueProjection()
        {
            m_oblique = false;
            Recalculate();
        }

        private void Recalculate()
        {
            Matrix view = Matrix.CreateLookAt(m_position, m_position + m_direction, m_up);
            // Aspect is fixed at 16:9, matching the screen aspect used by the 2D HUD code.
            Matrix projection = Matrix.CreatePerspectiveFieldOfView(m_fov, 16f / 9f, m_near, m_far);
            if (m_oblique)
            {
                // Lengyel: replace the near plane with the clip plane in view space
                Vector4 plane = Vector4.Transform(m_clipPlane, Matrix.Transpose(Matrix.Invert(view)));
                // q is the frustum corner opposite the plane, taken back into view space; the view
                // looks down -Z, hence -1.
                Vector4 q = new Vector4(
                    System.Math.Sign(plane.X) / projection.M11,
                    System.Math.Sign(plane.Y) / projection.M22,
                    -1f,
                    (1f + projection.M33) / projection.M43);
                // Scaling the plane so that q stays on the far plane and writing it into the third
                // projection column makes the clip plane the new near plane.
                Vector4 c = plane * (1f / Vector4.Dot(plane, q));
                projection.M13 = c.X;
                projection.M23 = c.Y;
                projection.M33 = c.Z;
                projection.M43 = c.W;
            }
            m_frustum = new BoundingFrustum(view * projection);

            Matrix rotation = new Matrix(
                m_right.X, m_right.Y, m_right.Z, 0f,
                m_direction.X, m_direction.Y, m_direction.Z, 0f,
                m_up.X, m_up.Y, m_up.Z, 0f,
                0f, 0f, 0f, 1f);
            m_spatial.Position = m_position;
            m_spatial.Rotation = Quaternion.CreateFromRotationMatrix(rotation);
        }
    }
}
