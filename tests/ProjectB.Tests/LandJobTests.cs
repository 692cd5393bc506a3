/*
 * Drives the shared game through its harness to go ashore on the home island and to take flotsam
 * aboard. AtTheShore reaches the sea through TownJobTests.AtSea, probes positions until the ship
 * can beach, and respawns it there. GoAshore presses S from that spot and reads the explore
 * screen's fields by reflection, through TownJobTests.Field and the local Public helper. Leave
 * presses Back until the overlay closes, so the next test in the "Game" collection finds the ship
 * sailing normally. TakesFlotsamAboard puts a loot box under the ship, takes its grain, and then
 * removes that grain from the ship again.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>Going ashore on an island, and taking flotsam aboard (QuestOverlay).</summary>
    [Collection("Game")]
    public class LandJobTests : IDisposable
    {
        /// <summary>
        /// Shared by every class in the "Game" collection, so any state a test leaves behind
        /// carries into the next one.
        /// </summary>
        private readonly GameHarness m_harness;

        public LandJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so every test here ends with the Guide's trial
            // mode set to true.
            Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode = true;
        }

        private GameManager Game
        {
            get { return m_harness.Game; }
        }

        /// <summary>Sails the ship to the home island's shore, away from the dock: the first spot where it may beach.</summary>
        private void AtTheShore()
        {
            TownJobTests.AtSea(m_harness);
            World world = Game.World;
            PlayerInstance player = world.Player;
            WorldLocation start = player.Location;
            // Probes rings from radius 480 down to 110 in steps of 10, with 72 points 5 degrees
            // apart on each ring, and keeps the first beachable one, so outer rings win. The
            // points are section coordinates, not offsets from the ship; step 18 at radius 480 is
            // (0, 480, 0).
            for (float radius = 480f; radius > 100f; radius -= 10f)
            {
                for (int step = 0; step < 72; ++step)
                {
                    float angle = step * MathHelper.TwoPi / 72f;
                    WorldLocation spot = new WorldLocation(start.SectionIdx,
                        new Vector3((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius, 0f));
                    // The ship is moved only so that Beachable tests this spot.
                    player.Location = spot;
                    if (player.Ship.Beachable(world))
                    {
                        // The probe's move is undone first, and Respawn then places the ship at
                        // the found spot facing +Y. Beachable is checked again after five frames.
                        player.Location = start;
                        player.Respawn(spot, Vector3.UnitY);
                        m_harness.Frames(5);
                        Assert.True(player.Ship.Beachable(world));
                        return;
                    }
                }
            }
            // Puts the ship back before failing, so later tests do not start from the last probed
            // point.
            player.Location = start;
            Assert.Fail("no shore to beach on");
        }

        /// <summary>Goes ashore from the shore: the island's explore screen opens with moves to choose.</summary>
        private object GoAshore()
        {
            AtTheShore();
            // Up to three tries. When S does not open the quest overlay, Back is pressed before
            // the next S.
            for (int i = 0; i < 3 && !Game.Scenarios.QuestOverlayActive; ++i)
            {
                m_harness.Press(Keys.S);
                if (!Game.Scenarios.QuestOverlayActive)
                {
                    m_harness.Press(Keys.Back);
                }
            }
            Assert.Equal(ShipState.Exploring, Game.World.Player.Ship.State);
            // The explore island must offer at least one move, which shows the screen is ready for
            // input.
            object island = TownJobTests.Field(Game.Scenarios.QuestOverlay, "m_exploreIsland");
            Assert.NotEmpty(Public<System.Collections.ICollection>(island, "m_allowableMoves"));
            return island;
        }

        private static T Public<T>(object owner, string name)
        {
            // Type.GetField with no binding flags finds only public fields, and a missing name
            // leaves null, which fails on GetValue. The cast must match the field's type exactly,
            // because a boxed int unboxes only to int.
            return (T)owner.GetType().GetField(name).GetValue(owner);
        }

        /// <summary>Backs out of the island to the ship.</summary>
        private void Leave()
        {
            // Waits 70 frames before each Back, for at most 30 presses, and then requires normal
            // sailing.
            for (int i = 0; i < 30 && Game.Scenarios.QuestOverlayActive; ++i)
            {
                m_harness.Frames(70);
                m_harness.Press(Keys.Back);
            }
            Assert.False(Game.Scenarios.QuestOverlayActive);
            Assert.Equal(ShipState.Normal, Game.World.Player.Ship.State);
        }

        [Fact]
        public void ExploresAnIsland()
        {
            object island = GoAshore();
            Town town = Game.World.CurrentSector.Town;
            int explored = town.TimesExplored;

            // Presses Enter every 20 frames, at most 12 times, and stops once the town's explore
            // count rises or the overlay closes.
            for (int i = 0; i < 12 && town.TimesExplored == explored && Game.Scenarios.QuestOverlayActive; ++i)
            {
                m_harness.Frames(20);
                m_harness.Press(Keys.Enter);
            }

            Assert.True(Public<int>(island, "CurrentLogLineCount") > 0);
            Assert.True(town.TimesExplored > explored);
            Leave();
        }

        [Fact]
        public void CrewTravellingSwiftlyAshoreIsNotHurt()
        {
            object island = GoAshore();
            Character captain = Game.World.Player.Character;
            Character.CrewPositions[] posts = Public<Character.CrewPositions[]>(island, "CrewOrder");
            // Puts crew members 0 to 3 into the first four posts of the island's crew order. A
            // smaller crew fills fewer posts.
            for (int i = 0; i < 4 && i < captain.CrewCount; ++i)
            {
                captain.SetHero(posts[i], i);
            }

            bool swift = false;
            // Presses Enter up to 60 times and scans only the filled log lines. When "You travel
            // swiftly." appears, no crew health change may be negative, and the loop ends.
            for (int i = 0; i < 60 && !swift && Game.Scenarios.QuestOverlayActive; ++i)
            {
                m_harness.Frames(20);
                m_harness.Press(Keys.Enter);
                System.Text.StringBuilder[] lines = Public<System.Text.StringBuilder[]>(island, "LogLines");
                for (int line = 0; line < Public<int>(island, "CurrentLogLineCount"); ++line)
                {
                    swift |= lines[line].ToString() == "You travel swiftly.";
                }
                if (swift)
                {
                    Assert.All(Public<int[]>(island, "CrewHealthDelta"), delta => Assert.True(delta >= 0));
                }
            }
            Assert.True(swift);
            Leave();
        }

        [Fact]
        public void TakesFlotsamAboard()
        {
            TownJobTests.AtSea(m_harness);
            PlayerInstance player = Game.World.Player;
            int grain = player.LootPlayer(PlayerItems.Grain);
            LootBox flotsam = LootBox.DefaultLoot;
            // A fresh count array holds only three grain, and the box is placed at the ship's own
            // position, so CanLoot must hold.
            flotsam.LootCount = new int[LootBox.NumLootTypes];
            flotsam.LootCount[(int)Loot.Grain] = 3;
            flotsam.Location = player.Location;
            Game.World.LootMan.AddLootBox(flotsam);
            Assert.True(player.Ship.CanLoot(Game.World));

            // Same retry as going ashore: Back and a second S if the first S opens no quest
            // overlay.
            m_harness.Press(Keys.S);
            if (!Game.Scenarios.QuestOverlayActive)
            {
                m_harness.Press(Keys.Back);
                m_harness.Press(Keys.S);
            }
            Assert.Equal(ShipState.Looting, player.Ship.State);
            m_harness.Press(Keys.Enter);

            // Enter takes the box: grain rises by exactly 3, and the overlay closes.
            Assert.Equal(grain + 3, player.LootPlayer(PlayerItems.Grain));
            Assert.False(Game.Scenarios.QuestOverlayActive);
            // Takes the three grain back out, so later tests in the collection see the starting
            // cargo.
            player.Ship.LootShip(PlayerItems.Grain, -3);
        }
    }
}
