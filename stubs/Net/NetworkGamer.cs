// Stands in for XNA 4.0's Microsoft.Xna.Framework.Net assembly (absent from MonoGame): a gamer as one
// endpoint (NetworkSession) sees it, and that endpoint's own local gamer.
using System;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkGamer : Gamer
    {
        internal readonly NetworkSession m_session;

        internal NetworkGamer(NetworkSession session, byte id, string gamertag)
        {
            m_session = session;
            Id = id;
            Gamertag = gamertag;
        }

        public byte Id { get; }
        public bool IsHost { get { return m_session.HostId == Id; } }
        public bool IsLocal { get { return m_session.LocalId == Id; } }
        public bool IsTalking { get { return false; } }
        public TimeSpan RoundtripTime { get { return TimeSpan.Zero; } }
    }

    public sealed class LocalNetworkGamer : NetworkGamer
    {
        internal LocalNetworkGamer(NetworkSession session, byte id, SignedInGamer signedInGamer)
            : base(session, id, signedInGamer.Gamertag)
        {
            SignedInGamer = signedInGamer;
        }

        public SignedInGamer SignedInGamer { get; }

        public bool IsDataAvailable
        {
            get { return m_session.IsDataAvailable; }
        }

        /// <summary>Sends to every gamer of the session, this one included, and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            m_session.Send(Id, data.TakePacket(), null);
        }

        /// <summary>Sends to one gamer and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
        {
            m_session.Send(Id, data.TakePacket(), recipient);
        }

        /// <summary>Puts the oldest packet into the reader; returns its size.</summary>
        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            return m_session.Receive(data, out sender);
        }

        public void EnableSendVoice(NetworkGamer remoteGamer, bool enable)
        {
        }
    }
}
