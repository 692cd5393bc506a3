// Stands in for the renderer's GPU effects (.fx files cannot be compiled here): one value-keeping Shader per effect name.
using System.Collections.Concurrent;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Shaders by effect name; unknown names share one Shader.
    /// </summary>
    public class ShaderManager : AssetType
    {
        private ContentManager m_content;
        private ConcurrentDictionary<uint, Shader> m_shaders = new ConcurrentDictionary<uint, Shader>();
        private Shader m_unknown = new Shader();

        public ShaderManager(ContentManager content)
        {
            m_content = content;
        }

        public Shader Get(Handle<Effect> handle)
        {
            Shader shader;
            return m_shaders.TryGetValue(handle.ID, out shader) ? shader : m_unknown;
        }

        public void AssetLoad(string name)
        {
            m_shaders[new Handle<Effect>(name).ID] = new Shader();
        }

        public void AssetReload(string name)
        {
            AssetLoad(name);
        }

        public void AssetUnload(string name)
        {
            Shader shader;
            m_shaders.TryRemove(new Handle<Effect>(name).ID, out shader);
        }

        public void AssetUnload()
        {
            m_shaders.Clear();
        }

        public string GetAssetTypeName()
        {
            return "shader";
        }
    }
}
