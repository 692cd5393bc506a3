/*
 * Keeps particle types built from ParticleData content in a concurrent map keyed by Handle ID. Get
 * has no default entry, so an unloaded handle yields null, and callers must handle that.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    /// <summary>
    /// Particle types loaded from ParticleData content.
    /// </summary>
    public class ParticleManager : AssetType
    {
        private ContentManager m_content;
        private ConcurrentDictionary<uint, ParticleType> m_types = new ConcurrentDictionary<uint, ParticleType>();

        public ParticleManager(ContentManager content)
        {
            m_content = content;
        }

        public ParticleType Get(Handle<ParticleType> handle)
        {
            ParticleType type;
            m_types.TryGetValue(handle.ID, out type);
            return type;
        }

        public void AssetLoad(string name)
        {
            try
            {
                // The ParticleType constructor also turns the data's material name into a handle,
                // so that happens at load time.
                m_types[new Handle<ParticleType>(name).ID] = new ParticleType(m_content.Load<ParticleData>(name));
            }
            catch (ContentLoadException)
            {
                System.Console.WriteLine("ParticleManager: missing " + name);
            }
        }

        public void AssetReload(string name)
        {
            // Dropping both the entry and the ContentManager's cached asset makes the next load
            // read the content again. If that load fails, the type stays absent and Get returns
            // null.
            AssetUnload(name);
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            ParticleType type;
            m_types.TryRemove(new Handle<ParticleType>(name).ID, out type);
        }

        public void AssetUnload()
        {
            m_types.Clear();
        }

        public string GetAssetTypeName()
        {
            return "particle";
        }
    }
}
