// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices assembly (absent from MonoGame): gamers,
// their profile, privileges and presence. One local gamer is signed in from the start.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        private static readonly SignedInGamerCollection m_signedInGamers =
            new SignedInGamerCollection(new List<SignedInGamer> { new SignedInGamer() });

        /// <summary>The gamers signed in on this machine: always the one default gamer.</summary>
        public static SignedInGamerCollection SignedInGamers
        {
            get { return m_signedInGamers; }
        }

        /// <summary>Settable, so that a test can give a second endpoint its own name.</summary>
        public string Gamertag { get; set; }

        public GamerProfile GetProfile()
        {
            return new GamerProfile();
        }
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(IList<T> gamers) : base(gamers)
        {
        }
    }

    public class SignedInGamerCollection : GamerCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers) : base(gamers)
        {
        }
    }

    public class SignedInGamer : Gamer
    {
        internal SignedInGamer()
        {
            Gamertag = "Player";
        }

        public PlayerIndex PlayerIndex { get; set; } = PlayerIndex.One;
        public bool IsSignedInToLive { get; set; } = true;
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
        public GamerPresence Presence { get; } = new GamerPresence();
    }

    public class GamerPrivileges
    {
        public bool AllowOnlineSessions { get; set; } = true;
        public bool AllowPurchaseContent { get; set; } = true;
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
    }

    /// <summary>The game casts its own numbers to it; no member is named.</summary>
    public enum GamerPresenceMode
    {
    }

    public class GamerProfile
    {
        /// <summary>No picture: the caller's Texture2D.FromStream(null) throws and is caught.</summary>
        public Stream GetGamerPicture()
        {
            return null;
        }
    }

    public class InviteAcceptedEventArgs : EventArgs
    {
        internal InviteAcceptedEventArgs(SignedInGamer gamer, bool isCurrentSession)
        {
            Gamer = gamer;
            IsCurrentSession = isCurrentSession;
        }

        public SignedInGamer Gamer { get; }
        public bool IsCurrentSession { get; }
    }
}
