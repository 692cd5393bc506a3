/*
 * Holds one instance of each asset manager, set by the loading thread and read from others, and
 * forwards typed handle lookups to the matching manager. Each manager field is volatile, so a
 * reader sees the reference as soon as Set stores it. Every Set except the one for strings also
 * records the manager in a list, which GetAssetList copies for the asset loader.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// The asset managers, and lookup of assets by handle. Managers are set on the loading thread, so every
    /// getter returns null until its manager is set.
    /// </summary>
    public class AssetDB
    {
        private volatile StringManager m_strings;
        private volatile ShaderManager m_shaders;
        private volatile TextureManager m_textures;
        private volatile CubeMapManager m_cubeMaps;
        private volatile FontManager m_fonts;
        private volatile MaterialManager m_materials;
        private volatile ParticleManager m_particles;
        private volatile ModelManager m_models;
        private volatile PropManager m_props;
        /// <summary>
        /// A plain list in Set order; calling Set twice for one kind replaces the field but lists
        /// both managers.
        /// </summary>
        private List<AssetType> m_assetTypes = new List<AssetType>();

        public StringManager Strings
        {
            get { return m_strings; }
        }

        public ShaderManager Shaders
        {
            get { return m_shaders; }
        }

        public TextureManager Textures
        {
            get { return m_textures; }
        }

        public FontManager Fonts
        {
            get { return m_fonts; }
        }

        public MaterialManager Materials
        {
            get { return m_materials; }
        }

        public ParticleManager Particles
        {
            get { return m_particles; }
        }

        public ModelManager Models
        {
            get { return m_models; }
        }

        public PropManager Props
        {
            get { return m_props; }
        }

        /// <summary>
        /// Strings are not added to the asset list, so nothing loads them through GetAssetList.
        /// </summary>
        public void Set(StringManager strings)
        {
            m_strings = strings;
        }

        public void Set(ShaderManager shaders)
        {
            m_shaders = shaders;
            m_assetTypes.Add(shaders);
        }

        public void Set(TextureManager textures)
        {
            m_textures = textures;
            m_assetTypes.Add(textures);
        }

        /// <summary>
        /// The cube-map manager has no property; it is reached only through Get and the asset list.
        /// </summary>
        public void Set(CubeMapManager cubeMaps)
        {
            m_cubeMaps = cubeMaps;
            m_assetTypes.Add(cubeMaps);
        }

        public void Set(FontManager fonts)
        {
            m_fonts = fonts;
            m_assetTypes.Add(fonts);
        }

        public void Set(MaterialManager materials)
        {
            m_materials = materials;
            m_assetTypes.Add(materials);
        }

        public void Set(ParticleManager particles)
        {
            m_particles = particles;
            m_assetTypes.Add(particles);
        }

        public void Set(ModelManager models)
        {
            m_models = models;
            m_assetTypes.Add(models);
        }

        public void Set(PropManager props)
        {
            m_props = props;
            m_assetTypes.Add(props);
        }

        /// <summary>The managers that load from asset lists, in the order they were set.</summary>
        public List<AssetType> GetAssetList()
        {
            // Returns a copy, so callers can iterate or change it without affecting later Set
            // calls.
            return new List<AssetType>(m_assetTypes);
        }

        public Shader Get(Handle<Effect> handle)
        {
            // Copy the volatile field once so the null check and the call use the same manager
            // even if Set runs in between.
            ShaderManager shaders = m_shaders;
            return shaders == null ? null : shaders.Get(handle);
        }

        /// <summary>The texture, else tb_def once it is loaded.</summary>
        public Texture2D Get(Handle<Texture2D> handle)
        {
            TextureManager textures = m_textures;
            return textures == null ? null : textures.Get(handle);
        }

        public TextureCube Get(Handle<TextureCube> handle)
        {
            CubeMapManager cubeMaps = m_cubeMaps;
            return cubeMaps == null ? null : cubeMaps.Get(handle);
        }

        public SpriteFont Get(Handle<SpriteFont> handle)
        {
            FontManager fonts = m_fonts;
            return fonts == null ? null : fonts.Get(handle);
        }

        public Material Get(Handle<Material> handle)
        {
            MaterialManager materials = m_materials;
            return materials == null ? null : materials.Get(handle);
        }

        public Prop Get(Handle<Prop> handle)
        {
            PropManager props = m_props;
            return props == null ? null : props.Get(handle);
        }

        public ParticleType Get(Handle<ParticleType> handle)
        {
            ParticleManager particles = m_particles;
            return particles == null ? null : particles.Get(handle);
        }
    }
}
