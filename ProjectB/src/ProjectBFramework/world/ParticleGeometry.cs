using System.Collections.Generic;

namespace ProjectB
{
    /// <summary>
    /// Render data of a ParticleController's particles. The renderer stand-in draws no meshes, so no geometry is built.
    /// </summary>
    public class ParticleGeometry
    {
        private List<MeshEntity> m_meshes = new List<MeshEntity>();

        /// <summary>
        /// The buffer factory is not kept, and no buffers are created.
        /// </summary>
        public ParticleGeometry(BufferFactory bufferFactory)
        {
        }

        public List<MeshEntity> Meshes
        {
            get { return m_meshes; }
        }

        /// <summary>
        /// The body is empty, so Meshes always stays the same empty list.
        /// </summary>
        public void Update(RunTime runTime, Camera camera, ParticleController particles, bool Async)
        {
        }
    }
}
