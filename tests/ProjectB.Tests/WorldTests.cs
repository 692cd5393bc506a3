/*
 * Checks the world the running game builds and basic play in it. One test regenerates the world
 * with another seed and then with the host's seed again; comparing per-section Snapshot strings
 * shows that generation depends on the seed alone. The other tests reach a captain at sea through
 * AtSea. They then steer by holding keys for spans of game time, respawn at ports to check town
 * guns and mooring, and cast a spell. HoldGame puts a key into the keyboard's private key list for
 * the span, and WaitGame runs frames until game time has passed the span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace ProjectB.Tests
{
    /// <summary>The world as the running game creates it: generation, sailing, town guns, spells, the town plateau.</summary>
    [Collection("Game")]
    public class WorldTests
    {
        /// <summary>
        /// Height that town flavor buildings at Z 3 must stand on, compared to one decimal place.
        /// </summary>
        private const float Plateau = 2.5f;

        private readonly GameHarness m_harness;

        public WorldTests(GameHarness harness)
        {
            m_harness = harness;
        }

        [Fact]
        public void JoiningRegeneratesTheSameWorldForTheSameSeed()
        {
            m_harness.Start();
            GameManager game = m_harness.Game;
            World world = game.World;
            int hostSeed = world.WorldSeed;
            List<string> generated = Snapshot(world);

            Assert.Contains(SectionType.Base1, world.Map.Map);
            Assert.Contains(SectionType.BaseA, world.Map.Map);
            Assert.Equal(16, world.Map.Map.Count(t => t == SectionType.GeneratedIslandAlpha));
            Assert.Equal(16, world.Map.Map.Count(t => t == SectionType.GeneratedIslandBeta));
            Assert.Equal("Ehji", world.Towns[world.Map.Faction1Base].Name);
            // Every town section needs at least two target buildings and a town centre above sea
            // level, at smooth height over 0.
            Assert.All(Enumerable.Range(0, WorldMap.MapSectionCount).Where(i => world.Towns[i].IsTown()),
                i => Assert.True(world.Towns[i].TargetBuildings.Count >= 2 && world.Terrains[i].GetSmoothHeight(Vector3.Zero) > 0f));

            // a session with another seed, then one with the host's seed again (NetworkHandler.JoinSession)
            world.WorldSeed = hostSeed % 254 + 1;
            // hostSeed % 254 + 1 never equals hostSeed: 10 gives 11, 254 gives 1, 300 gives 47.
            world.GenerateWorldAndMap(game);
            Assert.NotEqual(generated, Snapshot(world));
            world.WorldSeed = hostSeed;
            world.GenerateWorldAndMap(game);

            Assert.Equal(generated, Snapshot(world));
        }

        [Fact]
        public void TownsStandOnTheFlattenedPlateau()
        {
            m_harness.Start();
            World world = m_harness.Game.World;

            for (int i = 0; i < WorldMap.MapSectionCount; i++)
            {
                Town town = world.Towns[i];
                if (!town.IsTown())
                {
                    continue;
                }
                for (int b = 0; b < town.TownSize; b++)
                {
                    Vector3 pos = town.Buildings[b].BuildingLocation.PositionInSection;
                    // Only flavor buildings placed at Z 3 are checked against the plateau height.
                    if (town.Buildings[b].BuildingKind == BuildingTypes.Flavor && pos.Z == 3f)
                    {
                        Assert.Equal(Plateau, world.Terrains[i].GetSmoothHeight(pos), 1);
                    }
                }
            }
        }

        [Fact]
        public void ShipSailsTurnsWithItsRudderAndIsStoppedByLand()
        {
            AtSea();
            GameManager game = m_harness.Game;
            World world = game.World;
            Ship ship = world.Player.Ship;
            Guide.IsTrialMode = false;
            try
            {
                // open water off the home island's far side from its town, bow to the island
                Town town = world.Towns[world.Player.Location.SectionIdx];
                Terrain terrain = world.Terrains[town.Location.SectionIdx];
                Vector3 bow = town.TownDir; // seaward at the town, so landward from the far side
                WorldLocation start = town.Location;
                // Starts 440 units from the section centre, on the side opposite the town's
                // seaward direction, facing inland.
                start.PositionInSection = -bow * 440f;
                world.Player.Respawn(start, bow);
                m_harness.Frames(5);

                Vector3 from = world.Player.Location.PositionInSection;
                // Two seconds of W, then eight of coasting; the ship must have made more than 5
                // units along its bow.
                HoldGame(Keys.W, 2f);
                WaitGame(8f);
                Vector3 moved = world.Player.Location.PositionInSection - from;
                Assert.True(Vector3.Dot(moved, bow) > 5f, "sailed " + moved);

                Vector3 heading = ship.Spatial.Forward;
                HoldGame(Keys.D, 3f);
                Vector3 turned = ship.Spatial.Forward;
                // A negative Z of the cross product means the heading turned clockwise seen from
                // above, a right turn; A then turns back.
                Assert.True(Vector3.Cross(heading, turned).Z < -0.05f, "turned right " + heading + " -> " + turned);
                HoldGame(Keys.A, 3f);

                HoldGame(Keys.W, 4f);
                WaitGame(90f);
                Vector3 end = world.Player.Location.PositionInSection;
                // After long sailing toward the island the ship must be within 400 units of the
                // centre. Five seconds later it must not have pressed more than 3 units further
                // in, and the terrain under it must stay below 1, so it sits at the shore.
                Assert.True(end.Length() < 400f, "reached the island " + end);
                WaitGame(5f);
                Vector3 later = world.Player.Location.PositionInSection;
                Assert.True(later.Length() > end.Length() - 3f && terrain.GetSmoothHeight(later) < 1f,
                    "stopped at the shore " + end + " -> " + later + " h " + terrain.GetSmoothHeight(later));
            }
            finally
            {
                // Trial mode is restored even on failure, since later tests expect it.
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void TownGunsFireAtAnEnemyInRangeAndNotAtAFriend()
        {
            AtSea();
            GameManager game = m_harness.Game;
            World world = game.World;
            PlayerInstance player = world.Player;
            // The enemy is the first town of a faction that is neither neutral nor the player's.
            Town enemy = world.Towns.First(t => t.IsTown() && t.Faction != Faction.Neutral && t.Faction != player.Faction);
            Town friend = world.Towns.First(t => t.IsTown() && t.Faction == player.Faction);

            player.SpawnAtPort(game, world, friend);
            // Twelve seconds beside a friendly town must pass without its guns tagging the player.
            WaitGame(12f);
            Assert.False(friend.TargetTags.IsTagged(player.GlobalID));

            player.SpawnAtPort(game, world, enemy);
            m_harness.RunUntil(() => enemy.TargetTags.IsTagged(player.GlobalID), 60);
            Assert.True(enemy.InCombat || enemy.TargetTags.Count > 0);

            // A null town respawns at the nearest friendly port, out of the enemy's range for
            // later tests.
            WorldUpdate.RespawnAtPort(game, world, null);
        }

        /// <summary>A ship respawned at its capital is moored clear of the piers, so the town doesn't wear it down.</summary>
        [Fact]
        public void ShipRespawnedAtTheCapitalLiesClearOfItsPiers()
        {
            AtSea();
            GameManager game = m_harness.Game;
            World world = game.World;
            Town capital = world.Towns.First(t => t.IsTown() && t.BaseTown && t.Faction == world.Player.Faction);
            Ship ship = world.Player.Ship;

            // Twelve respawns of 40 frames each; the ship must feel no collision force on any
            // frame.
            for (int i = 0; i < 12; ++i)
            {
                WorldUpdate.RespawnAtPort(game, world, capital);
                for (int frame = 0; frame < 40; ++frame)
                {
                    m_harness.Frame();
                    Assert.Equal(0f, ship.CollisionForce.Length());
                }
            }
        }

        [Fact]
        public void SpellCastByTheShipReachesItsTargetAndIsLogged()
        {
            AtSea();
            GameManager game = m_harness.Game;
            World world = game.World;
            SpellCaster caster = world.Player.Character.SpellCaster;
            Assert.Equal(SpellType.Repair, caster.SpellsActive[(int)SpellDirections.Spell_Up].SpellType);
            // The spell's flavor report must not be in the log before the cast and must appear
            // after it.
            string report = world.SpellMan.Spell(SpellType.Repair).FlavorReport;
            Func<bool> logged = () => game.Scenarios.SpellLog.Text.Any(t => t.Text.ToString().Contains(report));
            Assert.False(logged());

            // Two seconds of game time pass before the key press.
            WaitGame(2f);
            m_harness.Press(Keys.L); // SpellSelectUp: the pad's DPadRight as GameControls has it

            m_harness.RunUntil(logged, 30);
        }

        /// <summary>A captain of one's own at sea, no menu open, the sailing lesson done.</summary>
        private void AtSea()
        {
            m_harness.Start();
            GameManager game = m_harness.Game;
            if (game.Profile.Default)
            {
                // New Captain; the sailing lesson's story pauses the controller now and then: repeat until each step takes
                while (!Guide.IsVisible)
                {
                    m_harness.Press(Keys.Enter);
                    WaitGame(0.5f);
                }
                foreach (char c in "Tester")
                {
                    Guide.OnTextInput(c, Keys.None);
                }
                Guide.OnTextInput('\r', Keys.Enter);
                while (game.Profile.Default)
                {
                    m_harness.Press(Keys.Down);
                    m_harness.Press(Keys.Down);
                    m_harness.Press(Keys.Down);
                    m_harness.Press(Keys.Enter);
                    WaitGame(0.5f);
                }
            }
            if (!game.World.Player.Character.Tutorialed)
            {
                // what skipping the lesson does (HintSystem, B)
                game.World.Player.Character.Tutorialed = true;
                WorldUpdate.RespawnAtPort(game, game.World, null);
            }
            // No menu may be left open, since key presses in the tests go to the ship.
            Assert.False(game.Scenarios.MenuActive);
            m_harness.Frames(2);
        }

        private void HoldGame(Keys key, float seconds)
        {
            // The key counts as held while it stays in the keyboard's private key list, so
            // removing it releases it after the span.
            List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            keys.Add(key);
            WaitGame(seconds);
            keys.Remove(key);
        }

        private void WaitGame(float seconds)
        {
            // Runs frames with no limit until the game clock has moved on by the given seconds.
            float end = m_harness.Game.RunTime.GameTime + seconds;
            m_harness.RunUntil(() => m_harness.Game.RunTime.GameTime >= end);
        }

        private static List<string> Snapshot(World world)
        {
            List<string> sections = new List<string>();
            for (int i = 0; i < WorldMap.MapSectionCount; i++)
            {
                Town town = world.Towns[i];
                Terrain terrain = world.Terrains[i];
                string section = world.Map.Map[i] + " " + town.Name + " " + town.Faction;
                if (town.IsTown())
                {
                    // Height is sampled 30 units back from the town position against its seaward
                    // direction, so inland terrain is part of the snapshot too.
                    section += " " + town.TownPos + " " + town.TownSize + " " + terrain.GetSmoothHeight(town.TownPos - town.TownDir * 30f);
                }
                sections.Add(section);
            }
            return sections;
        }
    }
}
