using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// An instance of a Prop in the scene (made by PropFactory).
    /// </summary>
    public class PropEntity : RenderEntity
    {
        /// <summary>
        /// Null when neither the prop's handle nor prp_def is loaded.
        /// </summary>
        public Prop Prop;

        /// <summary>Colour multiplier; (0.5, 0.5, 0.5, 1) is neutral, W is the alpha.</summary>
        public Vector4 Tint = new Vector4(0.5f, 0.5f, 0.5f, 1f);
    }
}
