/*
 * Identifies an asset by a 32-bit FNV hash of its lower-cased name, so names that differ only in
 * case compare equal. Equality, hashing and both operators use the ID alone. The stored name
 * serves only Name and ToString, and two names with equal hashes count as the same handle.
 */
using System;

namespace ProjectB
{
    /// <summary>
    /// Named asset reference; identified by the FNV hash of the lower-cased name.
    /// </summary>
    public struct Handle<T> : IEquatable<Handle<T>>
    {
        private readonly uint m_id;
        private readonly string m_name;

        public Handle(string name)
        {
            m_name = name;
            // ToLowerInvariant is called on the name, so a null name throws here. The default
            // struct value has ID 0 and a null name.
            m_id = MathUtil.FNV(name.ToLowerInvariant());
        }

        public Handle(uint id)
        {
            m_name = null;
            m_id = id;
        }

        public uint ID
        {
            get { return m_id; }
        }

        /// <summary>Original name (null for handles rebuilt from an ID).</summary>
        public string Name
        {
            get { return m_name; }
        }

        public bool Equals(Handle<T> other)
        {
            return m_id == other.m_id;
        }

        public override bool Equals(object obj)
        {
            return obj is Handle<T> && Equals((Handle<T>)obj);
        }

        public override int GetHashCode()
        {
            return (int)m_id;
        }

        public static bool operator ==(Handle<T> a, Handle<T> b)
        {
            return a.m_id == b.m_id;
        }

        public static bool operator !=(Handle<T> a, Handle<T> b)
        {
            return a.m_id != b.m_id;
        }

        public override string ToString()
        {
            // A handle without a name prints its ID as eight upper-case hex digits; for example,
            // ID 255 prints 000000FF.
            return m_name ?? m_id.ToString("X8");
        }
    }
}
