using Microsoft.Xna.Framework.Audio;

namespace ProjectB
{
    /// <summary>
    /// Keeps track of one playing sound (e.g. the music) started through SoundManager.PlaySound.
    /// </summary>
    public class CueHandle
    {
        /// <summary>
        /// Set by SoundManager.Play when this handle is passed in, and only after the sound has
        /// started playing.
        /// </summary>
        internal SoundEffectInstance Instance;

        /// <summary>The playing instance, or null once it has stopped.</summary>
        public SoundEffectInstance Cue
        {
            get
            {
                // Read once so the null, disposed and state checks all test the same instance that
                // is returned.
                SoundEffectInstance instance = Instance;
                if (instance == null || instance.IsDisposed || instance.State == SoundState.Stopped)
                {
                    return null;
                }
                return instance;
            }
        }
    }
}
