/*
 * Keeps props built from PropData content in a concurrent map keyed by Handle ID. After each
 * successful load it registers the name with the StringManager, so the handle can be turned back
 * into text. Get falls back to the prp_def entry and returns null only if that entry is also
 * absent.
 */
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;

namespace ProjectB
{
    /// <summary>
    /// Props loaded from PropData content; unknown or empty handles fall back to prp_def.
    /// </summary>
    public class PropManager : AssetType
    {
        private static readonly Handle<Prop> Default = new Handle<Prop>("prp_def");

        private StringManager m_strings;
        private ContentManager m_content;
        private ConcurrentDictionary<uint, Prop> m_props = new ConcurrentDictionary<uint, Prop>();

        public PropManager(StringManager strings, ContentManager content)
        {
            m_strings = strings;
            m_content = content;
        }

        public Prop Get(Handle<Prop> handle)
        {
            Prop prop;
            if (m_props.TryGetValue(handle.ID, out prop) || m_props.TryGetValue(Default.ID, out prop))
            {
                return prop;
            }
            return null;
        }

        public void AssetLoad(string name)
        {
            try
            {
                // If Load throws, the catch skips both this store and the name registration below.
                m_props[new Handle<Prop>(name).ID] = new Prop(m_content.Load<PropData>(name));
                // Unloading never removes the name from the StringManager, so the name stays
                // resolvable after the prop is gone.
                m_strings.Add(name);
            }
            catch (ContentLoadException)
            {
                System.Console.WriteLine("PropManager: missing " + name);
            }
        }

        public void AssetReload(string name)
        {
            // A failed reload leaves no entry, so Get then serves prp_def for this handle.
            AssetUnload(name);
            m_content.UnloadAsset(name);
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            Prop prop;
            m_props.TryRemove(new Handle<Prop>(name).ID, out prop);
        }

        public void AssetUnload()
        {
            m_props.Clear();
        }

        public string GetAssetTypeName()
        {
            return "prop";
        }
    }
}
