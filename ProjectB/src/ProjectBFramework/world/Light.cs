using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A light. The game gives only huge ranges, so it acts as the sun or moon: Position is a direction from the camera.
    /// </summary>
    public class Light
    {
        public Vector3 Position;
        public Color Hue = Color.White;
        public float Intensity = 1f;

        public Light(Vector3 position, float range)
        {
            Position = position;
        }

        /// <summary>Position.xyz and Intensity, as the shaders take them.</summary>
        public Vector4 LightValues
        {
            // W carries Intensity rather than a homogeneous 1.
            get { return new Vector4(Position, Intensity); }
        }
    }
}
