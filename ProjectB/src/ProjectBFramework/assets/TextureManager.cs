/*
 * Keeps 2D textures in a concurrent map keyed by Handle ID. The map is filled either from content
 * through AssetLoad or with run-time textures through Add. Get falls back to the tb_def entry.
 * There are two removal paths: Unload disposes the texture it removes, while AssetUnload and
 * AssetReload only drop map entries and leave the texture objects undisposed.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// 2D textures by name; unknown names fall back to tb_def.
    /// </summary>
    public class TextureManager : AssetType
    {
        private static readonly Handle<Texture2D> Default = new Handle<Texture2D>("tb_def");

        private ContentManager m_content;
        private ConcurrentDictionary<uint, Texture2D> m_textures = new ConcurrentDictionary<uint, Texture2D>();

        public TextureManager(ContentManager content)
        {
            m_content = content;
        }

        public Texture2D Get(Handle<Texture2D> handle)
        {
            Texture2D texture;
            if (m_textures.TryGetValue(handle.ID, out texture) || m_textures.TryGetValue(Default.ID, out texture))
            {
                return texture;
            }
            return null;
        }

        public bool IsLoaded(Handle<Texture2D> handle)
        {
            // Checks only the exact ID, with no tb_def fallback, unlike Get.
            return m_textures.ContainsKey(handle.ID);
        }

        /// <summary>Adds a texture made at run time (gamer pictures).</summary>
        public void Add(string name, Texture2D texture)
        {
            // Overwrites any texture already stored under the same ID without disposing it; names
            // that differ only in case share an ID.
            m_textures[new Handle<Texture2D>(name).ID] = texture;
        }

        /// <summary>Removes and disposes a texture added at run time.</summary>
        public void Unload(Handle<Texture2D> handle)
        {
            Texture2D texture;
            // Disposes only a texture that was actually present; a handle with no entry does
            // nothing.
            if (m_textures.TryRemove(handle.ID, out texture))
            {
                texture.Dispose();
            }
        }

        public void AssetLoad(string name)
        {
            try
            {
                m_textures[new Handle<Texture2D>(name).ID] = m_content.Load<Texture2D>(name);
            }
            catch (ContentLoadException)
            {
                System.Console.WriteLine("TextureManager: missing " + name);
            }
        }

        public void AssetReload(string name)
        {
            AssetUnload(name);
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            Texture2D texture;
            m_textures.TryRemove(new Handle<Texture2D>(name).ID, out texture);
        }

        public void AssetUnload()
        {
            // Clears entries only; textures added with Add are not disposed here.
            m_textures.Clear();
        }

        public string GetAssetTypeName()
        {
            return "texture";
        }
    }
}
