/*
 * Turns one PropData record into typed handles for its model, LOD model, material and particle,
 * and keeps the name as given.
 */
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// A placeable object: model, LOD model, material and optional particle (from PropData).
    /// </summary>
    public class Prop
    {
        public string Name;
        public Handle<Model> Model;
        public Handle<Model> LODModel;
        public Handle<Material> Material;
        public Handle<ParticleType> Particle;

        public Prop(PropData data)
        {
            Name = data.Name;
            // All four handles come from the same generic ToHandle call, which differs only in its
            // type argument.
            Model = ProjectB.Material.ToHandle<Model>(data.Model);
            LODModel = ProjectB.Material.ToHandle<Model>(data.LODModel);
            Material = ProjectB.Material.ToHandle<Material>(data.Material);
            Particle = ProjectB.Material.ToHandle<ParticleType>(data.Particle);
        }
    }
}
