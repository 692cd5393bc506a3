using System;

namespace ProjectB
{
    /// <summary>
    /// Provides context for a remote network session packet so that the other classes can respond to the message appropriately
    /// </summary>
    public struct NetworkGamerData
    {
        /// <summary>
        /// This is a struct, so assignment copies every field. Changing a copy leaves the original
        /// untouched.
        /// </summary>
        public int Ping;
        public String GamerTag;
        public Boolean IsTalking;
        public Boolean IsHost;
        public Boolean IsLocal;
        public byte UserId;
    }
}
