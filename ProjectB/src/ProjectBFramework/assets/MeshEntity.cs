namespace ProjectB
{
    /// <summary>
    /// An instance of a Mesh in the scene (water, terrain, cloth, particles).
    /// </summary>
    public class MeshEntity : RenderEntity
    {
        /// <summary>
        /// The Mesh is held by reference, so several entities can share one.
        /// </summary>
        public Mesh Mesh;

        /// <summary>Draw in the alpha pass.</summary>
        public bool ForceAlpha;

        public MeshEntity(Mesh mesh)
        {
            Mesh = mesh;
        }
    }
}
