namespace ProjectB
{
    /// <summary>
    /// Emits the particles of props that name a particle type. The game builds one and never uses it.
    /// </summary>
    public class ParticlePropEmitter
    {
        /// <summary>
        /// None of the arguments are stored, so construction has no effect.
        /// </summary>
        public ParticlePropEmitter(ParticleManager particles, PropManager props, ParticleController controller)
        {
        }
    }
}
