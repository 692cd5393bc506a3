/*
 * Loads sprite fonts through ContentManager into a concurrent map keyed by handle ID, and serves
 * lookups with a fallback so text can draw while fonts are still loading.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Sprite fonts by name; unknown names fall back to fnt_def.
    /// </summary>
    public class FontManager : AssetType
    {
        private static readonly Handle<SpriteFont> Default = new Handle<SpriteFont>("fnt_def");

        private ContentManager m_content;
        private ConcurrentDictionary<uint, SpriteFont> m_fonts = new ConcurrentDictionary<uint, SpriteFont>();

        public FontManager(ContentManager content)
        {
            m_content = content;
        }

        public SpriteFont Get(Handle<SpriteFont> handle)
        {
            SpriteFont font;
            // Falls back to fnt_def when the font isn't loaded, and returns null only while
            // fnt_def itself is missing too.
            if (m_fonts.TryGetValue(handle.ID, out font) || m_fonts.TryGetValue(Default.ID, out font))
            {
                return font;
            }
            return null;
        }

        public void AssetLoad(string name)
        {
            try
            {
                m_fonts[new Handle<SpriteFont>(name).ID] = m_content.Load<SpriteFont>(name);
            }
            catch (ContentLoadException)
            {
                // A missing font is only logged, so lookups of it keep returning the fallback.
                System.Console.WriteLine("FontManager: missing " + name);
            }
        }

        public void AssetReload(string name)
        {
            AssetUnload(name);
            // Drop ContentManager's cache so the reload reads the file again rather than returning
            // the cached font.
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            SpriteFont font;
            m_fonts.TryRemove(new Handle<SpriteFont>(name).ID, out font);
        }

        public void AssetUnload()
        {
            m_fonts.Clear();
        }

        public string GetAssetTypeName()
        {
            return "font";
        }
    }
}
