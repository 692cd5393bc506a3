using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// One font in three sizes (8, 16 and 32 pixels); the renderer picks the nearest.
    /// </summary>
    public class FontGroup
    {
        private Handle<SpriteFont> m_small;
        private Handle<SpriteFont> m_medium;
        private Handle<SpriteFont> m_large;

        /// <summary>
        /// The same handle is used for all three sizes.
        /// </summary>
        public FontGroup(Handle<SpriteFont> font)
            : this(font, font, font)
        {
        }

        public FontGroup(Handle<SpriteFont> small, Handle<SpriteFont> medium, Handle<SpriteFont> large)
        {
            m_small = small;
            m_medium = medium;
            m_large = large;
        }

        /// <summary>The font whose size is nearest to the given line height in pixels.</summary>
        public Handle<SpriteFont> Pick(float pixelHeight)
        {
            // The thresholds sit midway between sizes: 12 between 8 and 16, 24 between 16 and 32.
            // For example, 20 gives medium and 24 gives large.
            if (pixelHeight < 12)
            {
                return m_small;
            }
            return pixelHeight < 24 ? m_medium : m_large;
        }
    }
}
