/*
 * Turns loaded MaterialData into handles: each effect and texture name becomes a handle, or the
 * default handle when it is blank, and colour and shininess are copied as they are.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Effects, textures and colour a mesh is drawn with (from MaterialData).
    /// </summary>
    public class Material
    {
        public Handle<Effect> Effect;
        public Handle<Effect> LODEffect;
        public Handle<Effect> EffectShadow;
        public Handle<Effect> EffectGBuffer;
        public Handle<Texture2D> Basemap;
        public Handle<Texture2D> Lightmap;
        public Handle<Texture2D> ShaderMap1;
        public Handle<Texture2D> ShaderMap2;
        public Handle<Texture2D> ShaderMap3;
        public Handle<Texture2D> ShaderMap4;
        public Color Diffuse;
        public float Shininess;

        public Material(MaterialData data)
        {
            // Every effect and map field goes through ToHandle, so a slot left unset in the data
            // gets the default handle.
            Effect = ToHandle<Effect>(data.Effect);
            LODEffect = ToHandle<Effect>(data.LODEffect);
            EffectShadow = ToHandle<Effect>(data.EffectShadow);
            EffectGBuffer = ToHandle<Effect>(data.EffectGBuffer);
            Basemap = ToHandle<Texture2D>(data.Basemap);
            Lightmap = ToHandle<Texture2D>(data.Lightmap);
            ShaderMap1 = ToHandle<Texture2D>(data.ShaderMap1);
            ShaderMap2 = ToHandle<Texture2D>(data.ShaderMap2);
            ShaderMap3 = ToHandle<Texture2D>(data.ShaderMap3);
            ShaderMap4 = ToHandle<Texture2D>(data.ShaderMap4);
            Diffuse = data.Diffuse;
            Shininess = data.Shininess;
        }

        /// <summary>A handle for the name, or the empty handle for a null or empty name.</summary>
        public static Handle<T> ToHandle<T>(string name)
        {
            // Null and empty names never reach the name constructor.
            return string.IsNullOrEmpty(name) ? new Handle<T>() : new Handle<T>(name);
        }
    }
}
