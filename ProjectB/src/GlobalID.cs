/*
 * Packs a network number, a targetable flag and an instance number into one int, and compares
 * GlobalID values by that int alone.
 */
namespace ProjectB
{
    public struct GlobalID
    {
        private const int InstanceShift = 16;
        private int m_globalID;
        public int NetworkID { get { return (m_globalID & 0xFF); } }
        /// <summary>
        /// The flag is masked in place and not shifted, so TargetableFlag values are expected to
        /// already sit in bits 8 to 15.
        /// </summary>
        public TargetableFlag Flag { get { return (TargetableFlag)(m_globalID & 0xFF00); } }
        public int InstanceID { get { return (m_globalID >> InstanceShift); } }
        public int ID { get { return m_globalID; } }

        public GlobalID(int networkID, TargetableFlag flag, int instanceID) 
        {
            // The parts are ORed without masking, so networkID must fit 0..255 and the flag must
            // stay within 0xFF00; e.g. (3, 0x0100, 2) packs to 0x20103, giving back NetworkID 3
            // and InstanceID 2.
            m_globalID = ((int)flag) | networkID | (instanceID << InstanceShift);
        }

        public GlobalID(int id) 
        {
            m_globalID = id;
        }

        public override int GetHashCode() 
        {
            return this.ID;
        }

        public override bool Equals(object other) 
        {
            // Matches any object whose GetHashCode returns this ID, not only GlobalID values; a
            // null argument throws.
            return other.GetHashCode() == this.ID;
        }

        public static bool operator ==(GlobalID a, GlobalID b) 
        {
            return a.ID == b.ID;
        }

        public static bool operator !=(GlobalID a, GlobalID b) 
        {
            return a.ID != b.ID;
        }
    }
}
