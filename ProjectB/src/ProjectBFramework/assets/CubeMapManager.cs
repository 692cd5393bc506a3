/*
 * Loads cube maps through ContentManager and keeps them by handle ID in a concurrent map, so
 * lookups can run while the loader adds entries; a failed load just leaves the name absent.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Cube map textures by name; a name without built content gives null.
    /// </summary>
    public class CubeMapManager : AssetType
    {
        private ContentManager m_content;
        private ConcurrentDictionary<uint, TextureCube> m_cubes = new ConcurrentDictionary<uint, TextureCube>();

        public CubeMapManager(ContentManager content)
        {
            m_content = content;
        }

        public TextureCube Get(Handle<TextureCube> handle)
        {
            TextureCube cube;
            m_cubes.TryGetValue(handle.ID, out cube);
            return cube;
        }

        public void AssetLoad(string name)
        {
            try
            {
                m_cubes[new Handle<TextureCube>(name).ID] = m_content.Load<TextureCube>(name);
            }
            catch (ContentLoadException)
            {
            }
        }

        public void AssetReload(string name)
        {
            AssetUnload(name);
            // Also drop ContentManager's cached copy, so the next load reads the built file again
            // instead of returning the old texture.
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            TextureCube cube;
            m_cubes.TryRemove(new Handle<TextureCube>(name).ID, out cube);
        }

        public void AssetUnload()
        {
            // Forgets every cube map here; ContentManager's copies are not unloaded.
            m_cubes.Clear();
        }

        public string GetAssetTypeName()
        {
            return "cubemap";
        }
    }
}
