namespace ProjectB
{
    /// <summary>
    /// A particle emitter description (from ParticleData) and its material.
    /// </summary>
    public class ParticleType
    {
        public ParticleData Data;
        public Handle<Material> Material;

        public ParticleType(ParticleData data)
        {
            Data = data;
            // An unset material name gives the empty handle.
            Material = ProjectB.Material.ToHandle<Material>(data.Material);
        }
    }
}
