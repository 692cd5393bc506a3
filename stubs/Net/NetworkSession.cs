// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net assembly (absent from MonoGame): sessions are kept
// in this process. Each NetworkSession object is one endpoint ("machine") with one local gamer; its events
// are queued and raised from its Update().
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class NetworkSession : IDisposable
    {
        // One hosted session, shared by all its endpoints.
        internal sealed class Shared
        {
            public NetworkSessionType Type;
            public int MaxGamers;
            public NetworkSessionProperties Properties;
            public readonly List<NetworkSession> Endpoints = new List<NetworkSession>();
            public byte HostId;
            public bool Playing;
            public bool AllowHostMigration;
            public bool AllowJoinInProgress;
        }

        private enum EventKind
        {
            Joined,
            Left,
            HostChanged,
            Ended,
        }

        private struct PendingEvent
        {
            public EventKind Kind;
            public NetworkGamer Gamer;
        }

        // Guards every session, endpoint and inbox of the process.
        private static readonly object m_lock = new object();
        private static readonly List<Shared> m_hosted = new List<Shared>();
        private static int m_nextId = 1;
        private static Shared m_invited;

        private readonly Shared m_shared;
        private readonly LocalNetworkGamer m_local;
        private readonly Dictionary<byte, NetworkGamer> m_known = new Dictionary<byte, NetworkGamer>();
        private readonly List<NetworkGamer> m_all = new List<NetworkGamer>();
        private readonly List<NetworkGamer> m_remote = new List<NetworkGamer>();
        private readonly Queue<KeyValuePair<byte, byte[]>> m_inbox = new Queue<KeyValuePair<byte, byte[]>>();
        private List<PendingEvent> m_events = new List<PendingEvent>();
        private byte m_hostId;
        private bool m_disposed;

        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<HostChangedEventArgs> HostChanged;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        // Attaches a new endpoint to the session; called under m_lock.
        private NetworkSession(Shared shared)
        {
            if (m_nextId > 254)
            {
                throw new InvalidOperationException("No gamer id left.");
            }
            m_shared = shared;
            m_local = new LocalNetworkGamer(this, (byte)m_nextId++, Gamer.SignedInGamers[0]);
            m_known[m_local.Id] = m_local;
            LocalGamers = new GamerCollection<LocalNetworkGamer>(new List<LocalNetworkGamer> { m_local });
            AllGamers = new GamerCollection<NetworkGamer>(m_all);
            RemoteGamers = new GamerCollection<NetworkGamer>(m_remote);
            if (shared.Endpoints.Count == 0)
            {
                shared.HostId = m_local.Id;
            }
            m_hostId = shared.HostId;
            foreach (NetworkSession other in shared.Endpoints)
            {
                NetworkGamer seen = new NetworkGamer(this, other.m_local.Id, other.m_local.Gamertag);
                m_known[seen.Id] = seen;
                Queue(EventKind.Joined, seen);
                NetworkGamer newcomer = new NetworkGamer(other, m_local.Id, m_local.Gamertag);
                other.m_known[newcomer.Id] = newcomer;
                other.Queue(EventKind.Joined, newcomer);
            }
            Queue(EventKind.Joined, m_local);
            shared.Endpoints.Add(this);
        }

        public GamerCollection<NetworkGamer> AllGamers { get; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; }

        public bool IsHost { get { return m_hostId == m_local.Id; } }
        public bool IsDisposed { get { return m_disposed; } }
        /// <summary>
        /// Both rates are always zero in this stub, whereas XNA reports the bandwidth the session
        /// actually uses.
        /// </summary>
        public int BytesPerSecondSent { get { return 0; } }
        public int BytesPerSecondReceived { get { return 0; } }
        internal byte HostId { get { return m_hostId; } }
        internal byte LocalId { get { return m_local.Id; } }

        public bool AllowHostMigration
        {
            get { return m_shared.AllowHostMigration; }
            set { m_shared.AllowHostMigration = value; }
        }

        public bool AllowJoinInProgress
        {
            get { return m_shared.AllowJoinInProgress; }
            set { m_shared.AllowJoinInProgress = value; }
        }

        /// <summary>Hosts a new session in this process.</summary>
        public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers,
            int privateGamerSlots, NetworkSessionProperties sessionProperties)
        {
            lock (m_lock)
            {
                // The maxLocalGamers and privateGamerSlots arguments are ignored, and each
                // endpoint holds exactly one local gamer with no reserved slots. XNA lets up to
                // four local gamers join from one machine and keeps private slots for invited
                // gamers.
                Shared shared = new Shared();
                shared.Type = sessionType;
                shared.MaxGamers = maxGamers;
                shared.Properties = null != sessionProperties ? sessionProperties.Copy() : new NetworkSessionProperties();
                NetworkSession session = new NetworkSession(shared);
                m_hosted.Add(shared);
                return session;
            }
        }

        /// <summary>Lists at once the joinable sessions of that type hosted in this process.</summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers,
            NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            List<AvailableNetworkSession> found = new List<AvailableNetworkSession>();
            lock (m_lock)
            {
                foreach (Shared shared in m_hosted)
                {
                    if (shared.Type == sessionType && shared.Endpoints.Count + maxLocalGamers <= shared.MaxGamers &&
                        (!shared.Playing || shared.AllowJoinInProgress) && shared.Properties.Matches(searchProperties))
                    {
                        string host = shared.Endpoints.Find(e => e.m_local.Id == shared.HostId).m_local.Gamertag;
                        found.Add(new AvailableNetworkSession(shared, host));
                    }
                }
            }
            // The search is finished before BeginFind returns, because it only looks at sessions
            // hosted in this process; in XNA the find runs asynchronously over the network.
            StandInAsyncResult result = new StandInAsyncResult(callback, asyncState);
            result.Complete(new AvailableNetworkSessionCollection(found), true);
            return result;
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result)
        {
            return (AvailableNetworkSessionCollection)((StandInAsyncResult)result).Wait();
        }

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            StandInAsyncResult result = new StandInAsyncResult(callback, asyncState);
            result.Complete(availableSession.m_shared, true);
            return result;
        }

        /// <summary>Joins the session; throws if it is full or has ended.</summary>
        public static NetworkSession EndJoin(IAsyncResult result)
        {
            return Join((Shared)((StandInAsyncResult)result).Wait());
        }

        /// <summary>Joins the session of the last accepted invite.</summary>
        public static NetworkSession JoinInvited(int maxLocalGamers)
        {
            Shared invited;
            lock (m_lock)
            {
                invited = m_invited;
            }
            if (null == invited)
            {
                throw new InvalidOperationException("No invite was accepted.");
            }
            return Join(invited);
        }

        /// <summary>Test hook: accepts an invite to the given session, raising InviteAccepted.</summary>
        public static void AcceptInvite(NetworkSession session)
        {
            lock (m_lock)
            {
                m_invited = session.m_shared;
            }
            EventHandler<InviteAcceptedEventArgs> handler = InviteAccepted;
            if (null != handler)
            {
                handler(null, new InviteAcceptedEventArgs(Gamer.SignedInGamers[0], false));
            }
        }

        private static NetworkSession Join(Shared shared)
        {
            lock (m_lock)
            {
                if (!m_hosted.Contains(shared) || shared.Endpoints.Count >= shared.MaxGamers ||
                    (shared.Playing && !shared.AllowJoinInProgress))
                {
                    // A full or ended session raises InvalidOperationException here, whereas XNA
                    // throws NetworkSessionJoinException carrying the reason.
                    throw new InvalidOperationException("The session is full or has ended.");
                }
                return new NetworkSession(shared);
            }
        }

        public void StartGame()
        {
            // This only marks the session as playing, which hides it from finds and refuses joins
            // unless AllowJoinInProgress is set; unlike XNA, it raises no GameStarted event.
            m_shared.Playing = true;
        }

        public NetworkGamer FindGamerById(byte gamerId)
        {
            lock (m_lock)
            {
                return m_all.Find(g => g.Id == gamerId);
            }
        }

        /// <summary>Raises the events queued for this endpoint, updating its gamer lists with them.</summary>
        public void Update()
        {
            List<PendingEvent> events;
            lock (m_lock)
            {
                if (m_disposed)
                {
                    throw new ObjectDisposedException("NetworkSession");
                }
                events = m_events;
                m_events = new List<PendingEvent>();
            }
            foreach (PendingEvent e in events)
            {
                lock (m_lock)
                {
                    if (m_disposed)
                    {
                        return;
                    }
                    switch (e.Kind)
                    {
                        case EventKind.Joined:
                            m_all.Add(e.Gamer);
                            if (e.Gamer != m_local)
                            {
                                m_remote.Add(e.Gamer);
                            }
                            break;
                        case EventKind.Left:
                            m_all.Remove(e.Gamer);
                            m_remote.Remove(e.Gamer);
                            break;
                        case EventKind.HostChanged:
                            m_hostId = e.Gamer.Id;
                            break;
                    }
                }
                switch (e.Kind)
                {
                    case EventKind.Joined:
                        GamerJoined?.Invoke(this, new GamerJoinedEventArgs(e.Gamer));
                        break;
                    case EventKind.Left:
                        GamerLeft?.Invoke(this, new GamerLeftEventArgs(e.Gamer));
                        break;
                    case EventKind.HostChanged:
                        HostChanged?.Invoke(this, new HostChangedEventArgs());
                        break;
                    case EventKind.Ended:
                        // HostEndedSession is the only end reason reported here; XNA can also
                        // report endings such as disconnection.
                        SessionEnded?.Invoke(this, new NetworkSessionEndedEventArgs(NetworkSessionEndReason.HostEndedSession));
                        break;
                }
            }
        }

        /// <summary>Leaves the session. A leaving host hands over to the longest-present gamer, or ends it.</summary>
        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return;
                }
                m_disposed = true;
                m_inbox.Clear();
                m_events.Clear();
                List<NetworkSession> others = m_shared.Endpoints;
                others.Remove(this);
                foreach (NetworkSession other in others)
                {
                    other.Queue(EventKind.Left, other.m_known[m_local.Id]);
                }
                if (m_shared.HostId == m_local.Id && m_shared.AllowHostMigration && others.Count > 0)
                {
                    m_shared.HostId = others[0].m_local.Id;
                    foreach (NetworkSession other in others)
                    {
                        other.Queue(EventKind.HostChanged, other.m_known[m_shared.HostId]);
                    }
                }
                else if (m_shared.HostId == m_local.Id || others.Count == 0)
                {
                    m_hosted.Remove(m_shared);
                    foreach (NetworkSession other in others)
                    {
                        other.Queue(EventKind.Ended, null);
                    }
                }
            }
        }

        internal bool IsDataAvailable
        {
            get
            {
                lock (m_lock)
                {
                    return m_inbox.Count > 0;
                }
            }
        }

        // Delivers a packet to every endpoint (recipient null) or to the recipient's; gone ones are skipped.
        internal void Send(byte senderId, byte[] packet, NetworkGamer recipient)
        {
            lock (m_lock)
            {
                if (m_disposed)
                {
                    return;
                }
                foreach (NetworkSession endpoint in m_shared.Endpoints)
                {
                    if (null == recipient || endpoint.m_local.Id == recipient.Id)
                    {
                        endpoint.m_inbox.Enqueue(new KeyValuePair<byte, byte[]>(senderId, packet));
                    }
                }
            }
        }

        internal int Receive(PacketReader reader, out NetworkGamer sender)
        {
            KeyValuePair<byte, byte[]> packet;
            lock (m_lock)
            {
                if (0 == m_inbox.Count)
                {
                    sender = null;
                    return 0;
                }
                packet = m_inbox.Dequeue();
                sender = m_known[packet.Key];
            }
            reader.Load(packet.Value);
            return packet.Value.Length;
        }

        private void Queue(EventKind kind, NetworkGamer gamer)
        {
            PendingEvent e;
            e.Kind = kind;
            e.Gamer = gamer;
            m_events.Add(e);
        }
    }
}
