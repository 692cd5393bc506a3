/*
 * Plays the running game through a GameHarness shared by the Game collection, pressing keys and
 * stepping frames as a player would, and reads private game state through reflection. The game
 * keeps its profile, captain and scene from one test to the next, so each test first brings it to
 * a known state. NewCaptain creates a captain through the menu. NewSecondCaptain makes sure the
 * captain is not the profile's first, so the lesson offers a skip. AtSea skips the lesson and
 * clears menus, the nag and any sunk state. DeployAtEnemyTown puts a refitted ship at the weakest
 * enemy town.
 */
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// Group C of the jobs: at sea (sail, discover, broadsides, commands, capsize, town fights, the sailing
    /// lesson and the trial nag), played through the running game.
    /// </summary>
    [Collection("Game")]
    public class SeaJobTests
    {
        /// <summary>
        /// These flags reach the private instance fields of game classes that have no public
        /// accessor.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Unseeded, so each captain gets a different typed name from those made in earlier tests
        /// or runs.
        /// </summary>
        private static readonly Random NameRandom = new Random();

        /// <summary>
        /// Shared across the collection: state left by one test is seen by the next.
        /// </summary>
        private readonly GameHarness m_harness;

        public SeaJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        private GameManager Game
        {
            get { return m_harness.Game; }
        }

        private World World
        {
            get { return m_harness.Game.World; }
        }

        private GameWorld Scene
        {
            get
            {
                // ScenarioManager keeps its scenarios in a private list indexed by the Scene enum.
                // The game-world entry is cast to GameWorld, and the fields below are read from
                // that live scene.
                object scenes = typeof(ScenarioManager).GetField("m_scenarios", Private).GetValue(Game.Scenarios);
                return (GameWorld)((IList)scenes)[(int)ScenarioManager.Scene.GameWorld];
            }
        }

        /// <summary>The line the sailing lesson shows at the bottom of the screen ("" when none).</summary>
        private string Hint()
        {
            ScreenText text = (ScreenText)typeof(HintSystem).GetField("m_hintText", Private).GetValue(Game.Scenarios.Hints);
            // A culled text is hidden on screen, so it counts as no hint even when a string is
            // still set.
            return text.Cull ? "" : text.Text.ToString();
        }

        private bool NagShown
        {
            get { return (bool)typeof(GameWorld).GetField("m_demoNagOn", Private).GetValue(Scene); }
        }

        private float NagTimer
        {
            get { return (float)typeof(GameWorld).GetField("m_timePlayedNag", Private).GetValue(Scene); }
            // Setting the private play timer either restarts the countdown to the trial nag or
            // jumps it to just before the nag fires.
            set { typeof(GameWorld).GetField("m_timePlayedNag", Private).SetValue(Scene, value); }
        }

        private HudOverlay Hud
        {
            get { return (HudOverlay)typeof(GameWorld).GetField("m_hud", Private).GetValue(Scene); }
        }

        /// <summary>Creates a captain in the menu as a player does: name through the keyboard, then Create.</summary>
        private void NewCaptain()
        {
            m_harness.Start();
            m_harness.Frames(30);
            // A nag left from earlier play would take the input, so Back dismisses it first.
            if (NagShown)
            {
                m_harness.Press(Keys.Back);
            }
            // past the lesson's opening pauses, which hold every button
            m_harness.RunUntil(() => Hint().Trim().Length > 0 || World.Player.Character.Tutorialed, 60);
            // With a profile that already holds captains, these keys bring the menu up. A default
            // profile reaches the menu without them.
            if (!Game.Profile.Default)
            {
                m_harness.Press(Keys.Tab);
                m_harness.Frames(10);
                m_harness.Hold(Keys.Down, 1);
                m_harness.Frames(3);
                m_harness.Press(Keys.Enter);
                m_harness.Frames(10);
            }
            m_harness.RunUntil(() => Game.Scenarios.MenuActive, 30);
            m_harness.Press(Keys.Enter);
            // Enter on the menu must open the text-entry guide for the name.
            Assert.True(Guide.IsVisible);
            // Sixteen backspaces clear any name the guide offers before the new one is typed.
            for (int i = 0; i < 16; i++)
            {
                Guide.OnTextInput('\b', Keys.Back);
            }
            // "Sea" plus six random lowercase letters, for example "Seaqkzmtb".
            string name = "Sea";
            for (int i = 0; i < 6; i++)
            {
                name += (char)('a' + NameRandom.Next(26));
            }
            foreach (char c in name)
            {
                Guide.OnTextInput(c, Keys.None);
            }
            Guide.OnTextInput('\r', Keys.Enter);
            m_harness.Frames(5);
            // Presses the entry three steps below the name. The checks that follow confirm that
            // this created the captain and closed the menu.
            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Enter);
            m_harness.Frames(5);
            Assert.Equal(name, World.Player.Character.Name);
            Assert.False(Game.Scenarios.MenuActive);
        }

        /// <summary>A new captain while another exists: the lesson offers "Press A … B to skip".</summary>
        private void NewSecondCaptain()
        {
            m_harness.Start();
            // A default profile has no captain yet, so one is made first. The next captain is then
            // a second one, which the lesson lets skip.
            if (Game.Profile.Default)
            {
                NewCaptain();
            }
            // other tests make captains too: leave room for this one (a profile holds 8)
            while (Game.Profile.CharData.Count > 6)
            {
                // The last-loaded captain is never removed: index 1 goes when it sits at 0,
                // otherwise index 0 goes. Removal shifts later entries down, so
                // LastLoadedCharacter is recomputed from the current captain's position. With at
                // most 6 left, the new captain makes 7.
                Game.Profile.CharData.RemoveAt(Game.Profile.LastLoadedCharacter == 0 ? 1 : 0);
                Game.Profile.LastLoadedCharacter = Game.Profile.CharData.IndexOf(World.Player.Character);
            }
            NewCaptain();
            m_harness.RunUntil(() => Hint().StartsWith("Press A"), 60);
        }

        /// <summary>A captain past the lesson, at sea, in control of the ship (nag dismissed).</summary>
        private void AtSea()
        {
            m_harness.Start();
            // An unfinished lesson means the captain is still in it, so a fresh second captain is
            // made and skips it with Back.
            if (Game.Profile.Default || !World.Player.Character.Tutorialed)
            {
                NewSecondCaptain();
                m_harness.Press(Keys.Back);
                m_harness.Frames(30);
            }
            // Holding Back for 30 frames closes whatever menu, overlay, quest or chat sits on the
            // scene.
            if (Game.Scenarios.MenuActive || Game.Scenarios.OverlayActive || Game.Scenarios.QuestActive || Game.Scenarios.ChatActive)
            {
                m_harness.Hold(Keys.Back, 30);
                m_harness.Frames(10);
            }
            if (NagShown)
            {
                m_harness.Press(Keys.Back);
            }
            // Restarting the nag countdown gives the test its full play time before the trial nag
            // takes input.
            NagTimer = 0f;
            // An earlier fight may have left the ship capsized. Respawning with no town given
            // restores it.
            if (World.Player.Ship.State != ShipState.Normal)
            {
                WorldUpdate.RespawnAtPort(Game, World, null);
                m_harness.Frames(10);
            }
            Assert.True(World.Player.Character.Tutorialed);
            Assert.Equal(ShipState.Normal, World.Player.Ship.State);
        }

        /// <summary>Deploys at the enemy town with the fewest guns, as the shipyard's Deploy does.</summary>
        private Town DeployAtEnemyTown()
        {
            AtSea();
            Town enemy = null;
            // Among existing, unsubjugated, foreign, non-neutral towns, the one with the fewest
            // target buildings is kept, with ties going to the first found.
            foreach (Town town in World.Towns)
            {
                if (town.TownExists && town.TargetBuildings.Count > 0 && !town.TownSubjugated &&
                    town.Faction != Faction.Neutral && town.Faction != World.Player.Character.Faction &&
                    (enemy == null || town.TargetBuildings.Count < enemy.TargetBuildings.Count))
                {
                    enemy = town;
                }
            }
            // a sound ship, whatever an earlier fight left of it (as the shipyard's Deploy fits it anew)
            World.Player.Ship.SetSpecs(Game.PropFactory, World.Player.Ship.Spec, World.Cloth);
            WorldUpdate.RespawnAtPort(Game, World, enemy);
            m_harness.Frames(10);
            // Confirms the respawn moved the ship into the chosen town's section.
            Assert.Equal(enemy.Location.SectionIdx, World.Player.Location.SectionIdx);
            return enemy;
        }

        /// <summary>
        /// Fires both broadsides until a shot tells on the town; hits are by chance, so if the town's guns sink
        /// the ship first it is deployed there again.
        /// </summary>
        private void FireUntilHit(Town town)
        {
            float health = TownHealth(town);
            m_harness.RunUntil(() =>
            {
                // A sunk ship cannot fire, so it is deployed at an enemy town again before the
                // next volley.
                if (World.Player.Ship.State != ShipState.Normal)
                {
                    DeployAtEnemyTown();
                }
                // Z and C are held five frames each for the two broadsides. Any fall in the summed
                // building health counts as a hit.
                m_harness.Hold(Keys.Z, 5);
                m_harness.Hold(Keys.C, 5);
                return TownHealth(town) < health;
            }, 120);
        }

        private int LootBoxes
        {
            get { return ((IList)typeof(LootBoxManager).GetField("m_lootBoxes", Private).GetValue(World.LootMan)).Count; }
        }

        private float LowestSide(Ship ship)
        {
            // Starts at full (1), so the result is the weakest side's fraction. A result of 0
            // means some side is destroyed.
            float lowest = 1f;
            foreach (ShipSideStats side in ship.SideInstance)
            {
                lowest = Math.Min(lowest, side.HealthPercent);
            }
            return lowest;
        }

        private float TownHealth(Town town)
        {
            // A sum of fractions, so a partial hit on any one building lowers it. For example,
            // buildings at 1, 1 and 0.9 give 2.9.
            float sum = 0f;
            foreach (Building building in town.TargetBuildings)
            {
                sum += building.HealthPercent;
            }
            return sum;
        }

        private bool Logbook(string start)
        {
            foreach (ScreenText line in Game.Scenarios.SpellLog.Text)
            {
                if (line.Text.ToString().StartsWith(start))
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void UnfurledSailMovesTheShipAndTheStickTurnsIt()
        {
            AtSea();
            // Respawning gives a fresh start position for the distance check.
            WorldUpdate.RespawnAtPort(Game, World, null);
            m_harness.Frames(10);
            Ship ship = World.Player.Ship;
            Vector3 start = World.Player.Location.PositionInSection;

            // Holding W must raise the sail past 30 percent, and 200 further frames must move the
            // ship more than 2 units.
            m_harness.Hold(Keys.W, 120);
            Assert.True(ship.SetSpeedPercent > 0.3f);
            m_harness.Frames(200);
            Vector3 heading = ship.Spatial.Forward;
            Assert.True((World.Player.Location.PositionInSection - start).Length() > 2f);

            // Holding A turns the ship. A dot product under 0.99 with the old heading means a turn
            // of more than about 8 degrees.
            m_harness.Hold(Keys.A, 400);
            Assert.True(Vector3.Dot(heading, ship.Spatial.Forward) < 0.99f);

            // Holding S must take the sail all the way back to zero.
            m_harness.Hold(Keys.S, 400);
            Assert.Equal(0f, ship.SetSpeedPercent);
        }

        [Fact]
        public void ReachingAnUnexploredPortLogsItGivesExperienceAndShowsItsName()
        {
            AtSea();
            Town port = null;
            foreach (Town town in World.Towns)
            {
                // The last friendly town found in an unexplored section is taken. The test needs
                // at least one such town to be left.
                if (town.TownExists && town.Faction == World.Player.Character.Faction && !World.Map.Explored[town.Location.SectionIdx])
                {
                    port = town;
                }
            }
            int xp = World.Player.Character.Experience;

            WorldUpdate.RespawnAtPort(Game, World, port);
            m_harness.RunUntil(() => World.Map.Explored[port.Location.SectionIdx]);

            Assert.True(World.Player.Character.Experience > xp);
            // The logbook line and the HUD plate both carry the sector's name.
            Assert.True(Logbook("You discovered " + World.CurrentSector.GetName() + "!"));
            Assert.Equal(World.CurrentSector.GetName(), Hud.m_areaDeclare.Text.ToString());
            // the plate stands over the dock: turn the camera until it is in view, then it is where the dock is
            m_harness.RunUntil(() =>
            {
                m_harness.Hold(Keys.NumPad4, 5);
                return !Hud.m_areaDeclare.Cull;
            }, 60);
            OrientedRectangle dock = World.CurrentSector.Town.DockableArea;
            // The plate is expected one unit back from the dock along its forward direction and 20
            // units up.
            Vector3 plate = dock.Position - dock.Forward;
            plate.Z = 20f;
            // BoundingFrustum.Matrix is the camera's view and projection combined, so it is passed
            // as the projection with identity view and world. The HUD position is a fraction of
            // the screen, so it is scaled to 1280x720 pixels and may differ from the projection by
            // 5 pixels.
            Vector3 screen = new Viewport(0, 0, 1280, 720).Project(plate, World.WorldCamera.BoundingFrustum.Matrix, Matrix.Identity, Matrix.Identity);
            Assert.InRange(Hud.m_areaDeclare.Position.X * 1280f, screen.X - 5f, screen.X + 5f);
            Assert.InRange(Hud.m_areaDeclare.Position.Y * 720f, screen.Y - 5f, screen.Y + 5f);
        }

        [Fact]
        public void BroadsidesFireOnAnEnemyTownInRange()
        {
            Town town = DeployAtEnemyTown();
            float health = TownHealth(town);

            FireUntilHit(town);

            Assert.True(TownHealth(town) < health);
        }

        // The Target button picks a foe and the Untarget button lets it go
        [Fact]
        public void TargetButtonPicksAForeignBuilding()
        {
            DeployAtEnemyTown();
            PlayerTargeting targeting = World.Player.Targeting;

            // Y holds target while NumPad4 turns the camera to bring a building into view. The
            // wait also ends if the ship sinks, and the assertion then fails.
            m_harness.RunUntil(() =>
            {
                m_harness.Hold(Keys.Y, 20);
                m_harness.Hold(Keys.NumPad4, 10);
                return targeting.Foe != null || World.Player.Ship.State != ShipState.Normal;
            }, 120);
            Assert.NotNull(targeting.Foe);
            // Picking a target must not open an overlay.
            Assert.False(Game.Scenarios.OverlayActive);

            // Holding X lets the target go.
            m_harness.Hold(Keys.X, 5);
            Assert.Null(targeting.Foe);
        }

        // An empty slot (all but one for a new captain) is passed over
        [Fact]
        public void CommandFromTheWheelRepairsAndAnEmptySlotIsSkipped()
        {
            AtSea();
            SpellCaster caster = World.Player.Character.SpellCaster;
            m_harness.Frames(90);

            // I, K and J press wheel directions onto empty slots. Only L reaches the repair.
            foreach (Keys dpad in new[] { Keys.I, Keys.K, Keys.J })
            {
                m_harness.Hold(dpad, 5);
                m_harness.Frames(5);
            }
            m_harness.Hold(Keys.L, 5);
            m_harness.Frames(5);

            // The first active command is Repair, now cooling down, and the logbook names the
            // captain as the one who repaired.
            Assert.Equal(SpellType.Repair, caster.SpellsActive[0].SpellType);
            Assert.False(caster.SpellsActive[0].Ready);
            Assert.True(Logbook(World.Player.Character.Name + " repaired"));
        }

        [Fact]
        public void SunkShipRespawnsRepairedAtAFriendlyPort()
        {
            DeployAtEnemyTown();
            Ship ship = World.Player.Ship;

            // Waiting idle at the enemy town lets its guns sink the ship. At that point a side
            // must be at zero.
            m_harness.RunUntil(() => ship.State == ShipState.CapSized, 180);
            Assert.Equal(0f, LowestSide(ship));

            m_harness.RunUntil(() => ship.State == ShipState.Normal, 300);
            m_harness.Frames(5);
            // World.Towns is indexed by section here, so the town of the respawn section must
            // share the captain's faction.
            Assert.Equal(World.Player.Character.Faction, World.Towns[World.Player.Location.SectionIdx].Faction);
            Assert.Equal(1f, LowestSide(ship));
        }

        // A hit tags the captain; once every gun is knocked out the town yields its loot
        [Fact]
        public void KnockingOutEveryGunSubjugatesTheTownAndFreesLoot()
        {
            Town town = DeployAtEnemyTown();
            FireUntilHit(town);
            // The hit must have put the player's ID on the town's tag list.
            Assert.True(town.TargetTags.IsTagged(World.Player.GlobalID));
            int loot = LootBoxes;

            // Every building is set to zero directly instead of being shot down, which would be
            // slow and left to chance.
            foreach (Building building in town.TargetBuildings)
            {
                building.HealthPercent = 0f;
            }
            m_harness.Frames(5);

            Assert.True(town.TownSubjugated);
            Assert.True(LootBoxes > loot);
        }

        [Fact]
        public void SailingLessonTeachesTheSailInTheLessonWaters()
        {
            NewSecondCaptain();
            NagTimer = 0f;
            // Enter takes the lesson, where Back would skip it.
            m_harness.Press(Keys.Enter);

            m_harness.RunUntil(() => Hint().StartsWith("Unfurl your sail"), 120);
            // The lesson is expected to be held in section 120.
            Assert.Equal(120, World.Player.Location.SectionIdx);
            Assert.False(World.Player.Character.Tutorialed);
        }

        [Fact]
        public void SkippingTheLessonSendsTheCaptainToAFriendlyPort()
        {
            NewSecondCaptain();
            Assert.False(World.Player.Character.Tutorialed);

            m_harness.Press(Keys.Back);
            m_harness.Frames(5);

            Assert.True(World.Player.Character.Tutorialed);
            // Skipping the lesson leaves the ship able to dock at once.
            Assert.True(World.Player.Ship.Dockable(World));
        }

        [Fact]
        public void TrialNagComesAfter240SecondsAndTheStoreOpensNothing()
        {
            AtSea();
            Assert.True(Guide.IsTrialMode);
            // The countdown is set two short of 240 and must not fire within five frames, but must
            // show within 30.
            NagTimer = 238f;
            m_harness.Frames(5);
            Assert.False(NagShown);

            m_harness.RunUntil(() => NagShown, 30);
            float sail = World.Player.Ship.SetSpeedPercent;
            // While the nag is up, holding W must leave the sail unchanged.
            m_harness.Hold(Keys.W, 60);
            Assert.Equal(sail, World.Player.Ship.SetSpeedPercent);

            // Enter on the nag leaves it up, since the store opens nothing.
            m_harness.Press(Keys.Enter);
            Assert.True(NagShown);

            m_harness.Press(Keys.Back);
            Assert.False(NagShown);
            // Dismissing the nag restarts its countdown from about zero.
            Assert.True(NagTimer < 1f);
        }
    }
}
