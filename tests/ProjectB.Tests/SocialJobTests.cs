/*
 * Drives the running game through the shared harness to check online play. The game hosts a
 * session from home waters, and a second session in the same process finds and joins it. Packets
 * sent from that peer then move the remote ship, deliver chat and feed the event log. Each test
 * first calls EnsureOnline, then JoinPeer, which waits until the game lists the peer's gamer Id as
 * a player. Send frames every packet as a type byte followed by a payload. Every test that joins
 * disposes the peer, so the next test's search finds only the game's own session.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The online session the game hosts by itself, a second peer in the same process (through the stand-in's
    /// sessions), chat and the event log.
    /// </summary>
    [Collection("Game")]
    public class SocialJobTests
    {
        /// <summary>
        /// Shared by every class in the "Game" collection, so game state carries over between tests
        /// and each test sets up what it needs.
        /// </summary>
        private readonly GameHarness m_harness;

        public SocialJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        private GameManager Game
        {
            get { return m_harness.Game; }
        }

        /// <summary>Once the lesson is over and the ship is in home waters, the game hosts (or joins) a session.</summary>
        private void EnsureOnline()
        {
            RegistryJobTests.EnsureTutorialed(m_harness);
            // Blocks until the game reports a connection, bounded by the limit 60; the game
            // connects only once the lesson is done.
            m_harness.RunUntil(() => Game.World.Network.Connected, 60);
        }

        /// <summary>A second machine: finds the game's session and joins it; the game then shows its ship.</summary>
        private NetworkSession JoinPeer(out PlayerInstance remote)
        {
            // Begin and End are called back to back, so the search completes synchronously; it
            // looks for player-match sessions with one local gamer.
            AvailableNetworkSessionCollection found = NetworkSession.EndFind(
                NetworkSession.BeginFind(NetworkSessionType.PlayerMatch, 1, null, null, null));
            // Exactly one session must be found: the game's own. A session left open by an earlier
            // peer would break this.
            Assert.Equal(1, found.Count);
            NetworkSession peer = NetworkSession.EndJoin(NetworkSession.BeginJoin(found[0], null, null));
            // Pumps the peer's session once before its local gamer's Id is read.
            peer.Update();
            byte id = peer.LocalGamers[0].Id;
            // The game identifies remote players by this network Id byte, so the test waits until
            // a player carrying it exists.
            m_harness.RunUntil(() => Game.World.Players.Any(p => p.NetworkID == id), 30);
            remote = Game.World.Players.First(p => p.NetworkID == id);
            return peer;
        }

        /// <summary>
        /// Packet layout: one byte of UpdateType, then whatever the callback writes. The game reads
        /// the type byte first to choose a handler. Reliable in-order delivery keeps a packet from
        /// being dropped or overtaken by a later one.
        /// </summary>
        private static void Send(NetworkSession peer, NetworkHandler.UpdateType type, Action<PacketWriter> write)
        {
            PacketWriter writer = new PacketWriter();
            writer.Write((byte)type);
            write(writer);
            peer.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
        }

        private static bool Shows(System.Collections.Generic.List<ScreenText> lines, string text)
        {
            // Culled lines are not drawn, so only on-screen text counts; Contains also matches a
            // line holding more than the searched text.
            return lines.Any(t => !t.Cull && t.Text.ToString().Contains(text));
        }

        [Fact]
        public void HostsASessionByItselfInHomeWaters()
        {
            RegistryJobTests.EnsureTutorialed(m_harness);
            // Closing the current session and respawning at the faction's capital means
            // EnsureOnline must set up a fresh connection from home waters.
            Game.World.Network.CloseSession();
            WorldMap map = Game.World.Map;
            // Alpha captains use Faction1Base; any other faction uses Faction2Base.
            int capital = Game.World.Player.Character.Faction == Faction.Alpha ? map.Faction1Base : map.Faction2Base;
            WorldUpdate.RespawnAtPort(Game, Game.World, Game.World.Towns[capital]);
            EnsureOnline();

            SectionType home = Game.World.CurrentSector.SectionType;
            Assert.Contains(home, new[] { SectionType.ClosedWater, SectionType.ConstIsland, SectionType.Base1,
                SectionType.Base2, SectionType.BaseA, SectionType.BaseB });
            // The game opened a new session itself rather than joining one.
            Assert.True(Game.World.Network.LocalIsHost);
        }

        [Fact]
        public void APeerJoinsAppearsMovesAndLeaves()
        {
            EnsureOnline();
            PlayerInstance remote;
            NetworkSession peer = JoinPeer(out remote);
            byte id = peer.LocalGamers[0].Id;
            Assert.True(Game.World.Network.ConnectedWithPlayers);

            WorldLocation target = Game.World.Player.Location;
            // Moves the target 40 units along X and 25 along Y from the host's own position, so
            // the remote ship has to be seen moving.
            target.PositionInSection += new Vector3(40f, 25f, 0f);
            Send(peer, NetworkHandler.UpdateType.PlayerTransform, w =>
            {
                // Field order must match what the PlayerTransform handler reads: a location, two
                // zero half vectors, then the packed half vector (0, 0, 0, 1).
                target.Export(w);
                new HalfVector3(Vector3.Zero).Export(w);
                new HalfVector3(Vector3.Zero).Export(w);
                w.Write(new HalfVector4(0f, 0f, 0f, 1f).PackedValue);
            });
            // RelativePositionWrap measures across section wraparound; within 1 unit counts as
            // arrived.
            m_harness.RunUntil(() => remote.Location.RelativePositionWrap(target).Length() < 1f, 30);

            // Disposing the peer leaves the session. The game must then drop that player yet stay
            // connected, hosting alone.
            peer.Dispose();
            m_harness.RunUntil(() => !Game.World.Players.Any(p => p.NetworkID == id), 30);
            Assert.True(Game.World.Network.Connected);
        }

        [Fact]
        public void ChatLinesGoOutToThePeerAndComeBack()
        {
            EnsureOnline();
            PlayerInstance remote;
            NetworkSession peer = JoinPeer(out remote);
            try
            {
                // Chat opens on Start; Activate opens the keyboard; the line is sent on Enter.
                RegistryJobTests.PressUntil(m_harness, () => Game.Scenarios.ChatActive, Keys.P);
                RegistryJobTests.PressUntil(m_harness, () => Microsoft.Xna.Framework.GamerServices.Guide.IsVisible, Keys.Enter);
                RegistryJobTests.TypeIntoKeyboard("Ahoy there");
                // Gives the game a few frames to post the typed line to the chat panel and send it
                // to the peer.
                m_harness.Frames(5);
                Assert.True(Shows(Game.Scenarios.Chat.Text, "Ahoy there"));
                // the writer's name ends at the centre line, left of where the line begins
                ScreenText line = Game.Scenarios.Chat.Text.First(t => !t.Cull && t.Text.ToString() == "Ahoy there");
                ScreenText name = Game.Scenarios.Chat.Text.First(t => !t.Cull && t.Text.ToString() == Game.World.Player.Character.Name + ":");
                Assert.True(name.Right && !line.Right && name.WorldPosition.X < line.WorldPosition.X);

                PacketReader reader = new PacketReader();
                string heard = null;
                // Drains the peer's queue, skipping packets of other types such as transforms. If
                // the queue empties before a Chat packet arrives, heard stays null and the
                // assertion below fails.
                while (heard == null && peer.LocalGamers[0].IsDataAvailable)
                {
                    NetworkGamer sender;
                    peer.LocalGamers[0].ReceiveData(reader, out sender);
                    if (reader.ReadByte() == (byte)NetworkHandler.UpdateType.Chat)
                    {
                        // After the type byte, the rest of a Chat packet is a ChatEvent.
                        heard = new ChatEvent(reader).Message;
                    }
                }
                Assert.Equal("Ahoy there", heard);

                // The peer's bird, sent from right beside the ship, lands at once.
                ChatEvent reply = new ChatEvent();
                reply.ChatType = ChatType.AllNear;
                // Placing the sender's location at the host's own position keeps it within AllNear
                // range.
                reply.Location = Game.World.Player.Location;
                reply.Sender = remote.GlobalID;
                reply.Message = "Fair winds";
                reply.Date = Game.RunTime.HostTime;
                Send(peer, NetworkHandler.UpdateType.Chat, w => reply.Export(w));
                m_harness.RunUntil(() => Shows(Game.Scenarios.Chat.Text, "Fair winds"), 30);

                // Back closes chat, so later tests don't start with the chat panel taking input.
                RegistryJobTests.PressUntil(m_harness, () => !Game.Scenarios.ChatActive, Keys.Back);
            }
            finally
            {
                peer.Dispose();
            }
        }

        [Fact]
        public void EventLogShowsLinesFromNearbyPeersOnly()
        {
            EnsureOnline();
            PlayerInstance remote;
            NetworkSession peer = JoinPeer(out remote);
            try
            {
                SpellMessageEvent near = new SpellMessageEvent();
                near.ID = remote.GlobalID;
                near.Flag = SpellLogFlag.Spell;
                near.Message = "Barrage hits the Registrar";
                near.Date = DateTime.Now;
                // The host's world offset places the near entry right at the host.
                near.Location = Game.World.WorldOffset;
                SpellMessageEvent far = near;
                far.Message = "Barrage hits someone far away";
                // The far entry differs only in its message and a 300-unit shift along X.
                far.Location.PositionInSection += new Vector3(300f, 0f, 0f);
                Send(peer, NetworkHandler.UpdateType.SpellLog, w =>
                {
                    // A SpellLog packet carries an int count followed by that many events.
                    w.Write(2);
                    near.Export(w);
                    far.Export(w);
                });
                m_harness.RunUntil(() => Shows(Game.Scenarios.SpellLog.Text, near.Message), 30);
                // Both entries arrived in the same packet, so once the near line shows, the far
                // one has been handled and filtered out.
                Assert.False(Shows(Game.Scenarios.SpellLog.Text, far.Message));
            }
            finally
            {
                peer.Dispose();
            }
        }
    }
}
