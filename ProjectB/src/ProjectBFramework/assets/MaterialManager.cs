/*
 * Keeps materials built from MaterialData content in a concurrent map, keyed by the hash ID of
 * each name's Handle, so loads and lookups can run on different threads. AssetLoad builds and
 * stores a Material. AssetReload drops both the entry and the ContentManager's cached asset before
 * loading again. Get falls back to the mat_def entry when a handle is absent.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    /// <summary>
    /// Materials loaded from MaterialData content; unknown names fall back to mat_def.
    /// </summary>
    public class MaterialManager : AssetType
    {
        /// <summary>
        /// This fallback resolves only once an asset named mat_def has been loaded; until then Get
        /// returns null for unknown handles.
        /// </summary>
        private static readonly Handle<Material> Default = new Handle<Material>("mat_def");

        private ContentManager m_content;
        private ConcurrentDictionary<uint, Material> m_materials = new ConcurrentDictionary<uint, Material>();

        public MaterialManager(ContentManager content)
        {
            m_content = content;
        }

        public Material Get(Handle<Material> handle)
        {
            Material material;
            if (m_materials.TryGetValue(handle.ID, out material) || m_materials.TryGetValue(Default.ID, out material))
            {
                return material;
            }
            return null;
        }

        public void AssetLoad(string name)
        {
            try
            {
                // Names that differ only in case share one ID, so loading either overwrites the
                // same entry.
                m_materials[new Handle<Material>(name).ID] = new Material(m_content.Load<MaterialData>(name));
            }
            catch (ContentLoadException)
            {
                System.Console.WriteLine("MaterialManager: missing " + name);
            }
        }

        public void AssetReload(string name)
        {
            // Removing the entry first means a failed reload leaves no entry, so Get then serves
            // mat_def for this name.
            AssetUnload(name);
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            Material material;
            m_materials.TryRemove(new Handle<Material>(name).ID, out material);
        }

        public void AssetUnload()
        {
            m_materials.Clear();
        }

        public string GetAssetTypeName()
        {
            return "material";
        }
    }
}
