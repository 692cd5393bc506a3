using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Something the renderer draws: a scene node, a visibility flag and a local bounding sphere.
    /// </summary>
    public class RenderEntity
    {
        /// <summary>True while the reflection pass draws: LOD models and LOD effects are used.</summary>
        public static bool ForceLOD;

        public Spatial Spatial = new Spatial();
        public bool Visible = true;

        /// <summary>Bounding sphere in local space (a field: callers change Center and Radius in place).</summary>
        public BoundingSphere Bound;

        /// <summary>Bound moved by the Spatial's world transform, radius times its largest scale.</summary>
        public BoundingSphere WorldBounds
        {
            get
            {
                Transform world = Spatial.World;
                Vector3 scale = world.Scale;
                // The largest absolute axis scale keeps the sphere enclosing under non-uniform or
                // mirrored scale. Scale (1, -2, 3) with radius 1 gives radius 3.
                float maxScale = MathHelper.Max(MathHelper.Max(System.Math.Abs(scale.X), System.Math.Abs(scale.Y)), System.Math.Abs(scale.Z));
                // The local center is scaled, then rotated, then offset by the world position.
                Vector3 center = world.Position + Vector3.Transform(scale * Bound.Center, world.Rotation);
                return new BoundingSphere(center, Bound.Radius * maxScale);
            }
        }
    }
}
