// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net assembly (absent from MonoGame): enums, event
// arguments and the description of a session found by NetworkSession.BeginFind.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Net
{
    public enum NetworkSessionType
    {
        /// <summary>
        /// Only PlayerMatch exists here; XNA also defines the Local, SystemLink and Ranked session
        /// types.
        /// </summary>
        PlayerMatch,
    }

    [Flags]
    public enum SendDataOptions
    {
        None = 0,
        Reliable = 1,
        InOrder = 2,
        ReliableInOrder = Reliable | InOrder,
        Chat = 4,
    }

    public enum NetworkSessionEndReason
    {
        /// <summary>
        /// Only one reason is defined here; XNA also has reasons for a signed-out client, removal
        /// by the host and disconnection.
        /// </summary>
        HostEndedSession,
    }

    public class NetworkSessionProperties
    {
        private readonly int?[] m_values = new int?[8];

        public int? this[int index]
        {
            get { return m_values[index]; }
            set { m_values[index] = value; }
        }

        internal NetworkSessionProperties Copy()
        {
            NetworkSessionProperties copy = new NetworkSessionProperties();
            m_values.CopyTo(copy.m_values, 0);
            return copy;
        }

        // Every slot the search sets must hold the same value here.
        internal bool Matches(NetworkSessionProperties search)
        {
            for (int i = 0; search != null && i < m_values.Length; ++i)
            {
                if (search.m_values[i] != null && search.m_values[i] != m_values[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// XNA's QualityOfService also reports minimum round trip, upstream and downstream bandwidth
    /// and whether the measurement is available.
    /// </summary>
    public class QualityOfService
    {
        /// <summary>Zero: the session is in this process.</summary>
        public TimeSpan AverageRoundtripTime
        {
            get { return TimeSpan.Zero; }
        }
    }

    public class AvailableNetworkSession
    {
        internal readonly NetworkSession.Shared m_shared;

        internal AvailableNetworkSession(NetworkSession.Shared shared, string hostGamertag)
        {
            m_shared = shared;
            SessionProperties = shared.Properties.Copy();
            HostGamertag = hostGamertag;
        }

        public NetworkSessionProperties SessionProperties { get; }
        public string HostGamertag { get; }
        public QualityOfService QualityOfService { get; } = new QualityOfService();
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>, IDisposable
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions) : base(sessions)
        {
        }

        public void Dispose()
        {
        }
    }

    public class GamerJoinedEventArgs : EventArgs
    {
        internal GamerJoinedEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        internal GamerLeftEventArgs(NetworkGamer gamer)
        {
            Gamer = gamer;
        }

        public NetworkGamer Gamer { get; }
    }

    public class HostChangedEventArgs : EventArgs
    {
    }

    public class NetworkSessionEndedEventArgs : EventArgs
    {
        internal NetworkSessionEndedEventArgs(NetworkSessionEndReason endReason)
        {
            EndReason = endReason;
        }

        public NetworkSessionEndReason EndReason { get; }
    }
}
