using System.Collections.Generic;

namespace ProjectB
{
    /// <summary>
    /// Registers names (sounds, props) so a Handle&lt;string&gt; can be turned back into its name.
    /// </summary>
    public class StringManager
    {
        private Dictionary<uint, string> m_strings = new Dictionary<uint, string>();

        public Handle<string> Add(string name)
        {
            Handle<string> handle = new Handle<string>(name);
            // Add and Get lock the same dictionary so names can be registered from several
            // threads. A later Add for the same ID replaces the name.
            lock (m_strings)
            {
                m_strings[handle.ID] = name;
            }
            return handle;
        }

        /// <summary>The registered name, else the handle's own name.</summary>
        public string Get(Handle<string> handle)
        {
            string name;
            lock (m_strings)
            {
                if (m_strings.TryGetValue(handle.ID, out name))
                {
                    return name;
                }
            }
            // This is null for a handle built from a bare ID that was never registered.
            return handle.Name;
        }
    }
}
