/*
 * Checks that a profile saved through SaveFileManager loads back unchanged, that loading with no
 * saved profile leaves a default profile as it was, and that a spell event survives a trip through
 * a network packet. The two profile tests get a storage device from OpenDevice, each for a
 * different player. Bytes turns settings plus profile into a byte array, so two states can be
 * compared whole. The packet test needs no device: the sender writes its queued events into a
 * packet, and the receiver reads that packet back within one session.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The profile saved by SaveFileManager and loaded back, and a spell event sent in a packet.
    /// Each test uses its own player's container in the harness's save folder, not the game's own profile.
    /// </summary>
    [Collection("Game")]
    public class ProfileAndPacketTests
    {
        private readonly GameHarness m_harness;

        public ProfileAndPacketTests(GameHarness harness)
        {
            m_harness = harness;
        }

        /// <summary>
        /// The harness is started before the selector is requested. RunUntil then calls Update on
        /// each step until Active turns false, with 10 passed as its bound. DeviceOK must be true
        /// afterwards, or the save and load calls that follow would have no device.
        /// </summary>
        private SaveFileManager OpenDevice(PlayerIndex player)
        {
            m_harness.Start();
            SaveFileManager saves = new SaveFileManager();
            Assert.True(saves.RequestSelector(m_harness.Game, player));
            m_harness.RunUntil(() =>
            {
                saves.Update();
                return !saves.Active();
            }, 10);
            Assert.True(saves.DeviceOK);
            return saves;
        }

        /// <summary>
        /// Comparing these arrays catches any serialized field that the explicit asserts below do
        /// not name.
        /// </summary>
        private static byte[] Bytes(GameSettings settings, ProfileData profile)
        {
            MemoryStream stream = new MemoryStream();
            SaveFileManager.WriteProfileStream(new BinaryWriter(stream), settings, profile);
            return stream.ToArray();
        }

        [Fact]
        public void ProfileWithACaptainIsSavedAndLoadedBackEqual()
        {
            SaveFileManager saves = OpenDevice(PlayerIndex.Two);
            GameSettings settings = new GameSettings { MusicVolume = 0.2f, InvertController = true, ShowHelpText = false,
                ShowMessages = false, FlipSpellAndActionKeys = true, SpellCasterUI = SpellCasterUIType.Pro };
            ProfileData profile = new ProfileData();
            profile.SetDefault();
            Character captain = new Character(Guild.Merchant, "Captain Ada", Faction.Beta);
            captain.Credit = 1234;
            captain.LootBank(PlayerItems.Cannon, 2);
            captain.AddShip(ShipSpec.CreateShip(ShipClass.Frigate, null));
            captain.SpellCaster.LearnSpell(SpellType.Heal);
            captain.Tutorialed = true;
            profile.CharData.Add(captain);
            // The captain is read back at index 1, so this test relies on the default profile
            // already holding one entry before it. LastLoadedCharacter points at the captain.
            profile.LastLoadedCharacter = 1;
            profile.Default = false;

            Assert.True(saves.SaveProfile(settings, profile));
            GameSettings loadedSettings = new GameSettings();
            ProfileData loaded = new ProfileData();
            // The target is reset to defaults first, so a false Default after loading shows that
            // the load overwrote it.
            loaded.SetDefault();
            Assert.True(saves.LoadProfile(loadedSettings, loaded));

            Character back = loaded.CharData[1];
            Assert.False(loaded.Default);
            Assert.Equal(1, loaded.LastLoadedCharacter);
            Assert.Equal("Captain Ada", back.Name);
            Assert.Equal(Guild.Merchant, back.CharClass.CharClass);
            Assert.Equal(1234, back.Credit);
            Assert.Equal(2, back.LootBank(PlayerItems.Cannon));
            // Ships are matched by class joined to name, in order, so a reordered or renamed ship
            // fails.
            Assert.Equal(captain.Ships.Select(s => s.Class + s.Name), back.Ships.Select(s => s.Class + s.Name));
            Assert.Equal(captain.CrewNames, back.CrewNames);
            Assert.Contains(SpellType.Heal, back.SpellCaster.SpellsKnown);
            Assert.Equal(0.2f, loadedSettings.MusicVolume);
            Assert.False(loadedSettings.ShowMessages);
            Assert.True(loadedSettings.FlipSpellAndActionKeys);
            Assert.Equal(SpellCasterUIType.Pro, loadedSettings.SpellCasterUI);
            // Both states go through the same writer, so equal arrays mean every written field
            // round-tripped.
            Assert.Equal(Bytes(settings, profile), Bytes(loadedSettings, loaded));
        }

        [Fact]
        public void NoProfileFileYetLoadsNothingAndLeavesTheDefault()
        {
            SaveFileManager saves = OpenDevice(PlayerIndex.Three);
            GameSettings settings = new GameSettings();
            ProfileData profile = new ProfileData();
            profile.SetDefault();
            byte[] before = Bytes(settings, profile);

            // No profile has been saved for player Three in these tests, so the load is expected
            // to fail. The byte comparison then shows the failed load changed nothing.
            Assert.False(saves.LoadProfile(settings, profile));

            Assert.True(profile.Default);
            Assert.Equal(before, Bytes(settings, profile));
        }

        [Fact]
        public void SpellEventSentInAPacketIsReadBackEqual()
        {
            SpellEventHandler sender = new SpellEventHandler(8);
            SpellEventHandler receiver = new SpellEventHandler(8);
            SpellEvent cast = SpellEvent.Spell(SpellType.Cannonade, new GlobalID(0x10203), new GlobalID(0x40506), 0.5f, 1.5f, 3, 0.75f);
            sender.CastSpell(cast);
            PacketWriter writer = new PacketWriter();
            PacketReader reader = new PacketReader();

            // A player match with one local gamer. The test relies on data sent to the session
            // arriving back at that same gamer, so one machine acts as both ends.
            using (NetworkSession session = NetworkSession.Create(NetworkSessionType.PlayerMatch, 1, 2, 0, null))
            {
                sender.WriteEvents(writer);
                session.LocalGamers[0].SendData(writer, SendDataOptions.ReliableInOrder);
                NetworkGamer from;
                session.LocalGamers[0].ReceiveData(reader, out from);
                receiver.ReadEvents(reader);
            }

            // False here shows that WriteEvents drained the sender's outgoing queue.
            Assert.False(sender.SpellsOutReady);
            // Exactly one event must arrive, so a duplicated or dropped event fails before the
            // fields are compared one by one.
            Assert.Equal(1, receiver.EventsInDeque.Count);
            SpellEvent read = receiver.EventsInDeque[0];
            Assert.Equal(cast.CastingID.ID, read.CastingID.ID);
            Assert.Equal(cast.TargetID.ID, read.TargetID.ID);
            Assert.Equal(cast.Type, read.Type);
            Assert.Equal(cast.Repeat, read.Repeat);
            Assert.Equal(cast.Period, read.Period);
            Assert.Equal(cast.Intensity, read.Intensity);
        }
    }
}
