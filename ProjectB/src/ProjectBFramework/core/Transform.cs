using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A world-space position, rotation and scale (see Spatial.World).
    /// </summary>
    public struct Transform
    {
        /// <summary>
        /// A plain value: changing a copy does not move the Spatial it was read from.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
    }
}
