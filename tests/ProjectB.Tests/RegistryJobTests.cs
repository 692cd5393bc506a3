using System;
using System.Reflection;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>The captain's registry (GameOverlay): world map, captain sheet, redeploy, crew roster, command slots.</summary>
    [Collection("Game")]
    public class RegistryJobTests
    {
        private const string CaptainName = "Registrar";

        private readonly GameHarness m_harness;

        public RegistryJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        /// <summary>Presses the key until done (a hint of the sailing lesson may hold the controller for a moment).</summary>
        internal static void PressUntil(GameHarness harness, Func<bool> done, params Keys[] keys)
        {
            // At most 200 presses; the final assert reports a condition that was never reached.
            for (int i = 0; i < 200 && !done(); ++i)
            {
                harness.Press(keys);
            }
            Assert.True(done());
        }

        /// <summary>Types into the keyboard the game opened, as into the game window, and presses Enter.</summary>
        internal static void TypeIntoKeyboard(string text)
        {
            Assert.True(Guide.IsVisible);
            // Twenty backspaces clear whatever text the keyboard opened with, up to 20 characters.
            for (int i = 0; i < 20; ++i)
            {
                Guide.OnTextInput('\b', Keys.Back);
            }
            foreach (char c in text)
            {
                Guide.OnTextInput(c, Keys.None);
            }
            Guide.OnTextInput('\r', Keys.Enter);
        }

        /// <summary>The opening lines of the sailing lesson hold the controller for about three seconds.</summary>
        private static void LetTheLessonSpeak(GameHarness harness)
        {
            // Game time rather than wall time; 4 s is a second more than the lesson's hold.
            float end = harness.Game.RunTime.GameTime + 4f;
            harness.RunUntil(() => harness.Game.RunTime.GameTime > end);
        }

        /// <summary>A fresh profile first makes a captain in the menu: name (keyboard), then down to Create.</summary>
        internal static void EnsureCaptain(GameHarness harness)
        {
            harness.Start();
            GameManager game = harness.Game;
            // A captain already exists, made by an earlier test that shares the harness.
            if (!game.Profile.Default)
            {
                // Back out of whatever another test left open (menu, town, chat).
                PressUntil(harness, () => !game.Scenarios.MenuActive && !game.Scenarios.QuestActive &&
                    !game.Scenarios.ChatActive, Keys.Back);
                return;
            }
            LetTheLessonSpeak(harness);
            PressUntil(harness, () => Guide.IsVisible, Keys.Enter);
            TypeIntoKeyboard(CaptainName);
            // Four steps down from the name field reach Create.
            for (int i = 0; i < 4; ++i)
            {
                harness.Press(Keys.Down);
            }
            harness.Press(Keys.Enter);
            harness.RunUntil(() => !game.Scenarios.MenuActive);
            Assert.False(game.Profile.Default);
            LetTheLessonSpeak(harness);
        }

        internal static void OpenRegistry(GameHarness harness, GameOverlay.Mode mode)
        {
            ScenarioManager scenarios = harness.Game.Scenarios;
            // The first E opens the registry; further presses step through its modes until the
            // wanted one shows.
            PressUntil(harness, () => scenarios.OverlayActive, Keys.E);
            PressUntil(harness, () => scenarios.GameOverlay.CurrentMode == mode, Keys.E);
        }

        /// <summary>The lesson ends by abandoning ship in the ship registry.</summary>
        internal static void EnsureTutorialed(GameHarness harness)
        {
            EnsureCaptain(harness);
            GameManager game = harness.Game;
            if (!game.World.Player.Character.Tutorialed)
            {
                // Enter in the ship registry abandons ship, which ends the lesson.
                OpenRegistry(harness, GameOverlay.Mode.ShipCustom);
                PressUntil(harness, () => game.World.Player.Character.Tutorialed, Keys.Enter);
                harness.RunUntil(() => !game.Scenarios.OverlayActive);
            }
        }

        /// <summary>One step of a list: a key held for a single frame (held longer, lists repeat every 0.2 s).</summary>
        private void Tap(Keys key)
        {
            // The two idle frames release the key, so the next Tap counts as a new step and not a
            // repeat.
            m_harness.Hold(key, 1);
            m_harness.Frames(2);
        }

        private string OverlayText(string field)
        {
            // The field is private and looked up by name; renaming it breaks the test only when it
            // runs.
            object text = typeof(GameOverlay).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(m_harness.Game.Scenarios.GameOverlay);
            return ((ScreenText)text).Text.ToString();
        }

        [Fact]
        public void WorldMapNamesThePlaceOfTheShipAndClosesOnHeldBack()
        {
            EnsureCaptain(m_harness);
            GameManager game = m_harness.Game;
            OpenRegistry(m_harness, GameOverlay.Mode.MapView);
            // Two frames let the overlay fill its texts.
            m_harness.Frames(2);

            Assert.Equal(game.World.CurrentSector.GetName(), OverlayText("m_mapPlaceName"));

            // Held for 40 frames, because the map closes on a held Back.
            m_harness.Hold(Keys.Back, 40);
            m_harness.Frames(3);
            Assert.False(game.Scenarios.OverlayActive);
        }

        [Fact]
        public void CaptainSheetShowsTheCaptainAndScrollsTheLog()
        {
            EnsureCaptain(m_harness);
            GameManager game = m_harness.Game;
            OpenRegistry(m_harness, GameOverlay.Mode.CharacterCustom);
            // Down then Up scrolls the log and back; the sheet must stay open.
            m_harness.Press(Keys.Down);
            m_harness.Press(Keys.Up);

            Assert.Equal(game.World.Player.Character.Name, OverlayText("m_characterName"));
            Assert.True(game.Scenarios.OverlayActive);
        }

        [Fact]
        public void RedeployEndsTheLessonAndPutsTheShipInAFriendlyPort()
        {
            EnsureCaptain(m_harness);
            GameManager game = m_harness.Game;
            // no ship is redeployed in combat (30 s after the last hit taken, as from a town's guns)
            m_harness.RunUntil(() => !game.World.Player.InCombat);
            OpenRegistry(m_harness, GameOverlay.Mode.ShipCustom);
            // Enter redeploys and the overlay closing marks it done; the 10 frames let the ship
            // settle in port.
            PressUntil(m_harness, () => !game.Scenarios.OverlayActive, Keys.Enter);
            m_harness.Frames(10);

            Character captain = game.World.Player.Character;
            Assert.True(captain.Tutorialed);
            Assert.True(game.World.Player.Ship.Dockable(game.World));
        }

        [Fact]
        public void CrewRosterAssignsAPostAndRenamesASailor()
        {
            EnsureCaptain(m_harness);
            Character captain = m_harness.Game.World.Player.Character;
            OpenRegistry(m_harness, GameOverlay.Mode.CrewCustom);

            // The first mate's post, then the second sailor of the list.
            m_harness.Press(Keys.Left);
            m_harness.Press(Keys.Up);
            m_harness.Press(Keys.Up);
            m_harness.Press(Keys.Enter);
            // More presses than the list needs, so the cursor ends at the top wherever it started.
            for (int i = 0; i < 5; ++i)
            {
                m_harness.Press(Keys.Up);
            }
            // Tap moves exactly one row, onto sailor 1.
            Tap(Keys.Down);
            m_harness.Press(Keys.Enter);

            Assert.Equal(1, captain.HeroMemberID[(int)Character.CrewPositions.First]);
            // Sailor 1 holds this one post and no other.
            Assert.Single(captain.HeroMemberID, 1);

            // Back in the list: Activate twice opens the keyboard; 10 characters are kept, then all but letters
            // and digits are dropped.
            m_harness.Press(Keys.Right);
            m_harness.Press(Keys.Enter);
            m_harness.Press(Keys.Enter);
            // "Bo'sun Jimmy-Joe" is cut to 10 characters, "Bo'sun Jim", then loses the apostrophe
            // and the space: "BosunJim".
            TypeIntoKeyboard("Bo'sun Jimmy-Joe");
            m_harness.Frames(3);

            Assert.Equal("BosunJim", captain.CrewMembers[1].Name);
        }

        [Fact]
        public void CommandSlotTakesOnlyAKnownCommandAndIsCleared()
        {
            EnsureCaptain(m_harness);
            SpellCaster caster = m_harness.Game.World.Player.Character.SpellCaster;
            // The slot index the assertions read; it matches the right-hand slot picked below.
            int slot = (int)SpellDirections.Spell_Right;
            OpenRegistry(m_harness, GameOverlay.Mode.SpellCustom);

            // Pick the right-hand slot, empty it, and open the list of commands.
            m_harness.Press(Keys.Right);
            // J empties the selected slot.
            m_harness.Press(Keys.J);
            Assert.False(caster.SpellsActive[slot].Filled);
            m_harness.Press(Keys.Enter);

            // The second command is taken only if it is known (a new captain knows one).
            for (int i = 0; i < 10; ++i)
            {
                m_harness.Press(Keys.Up);
            }
            Tap(Keys.Down);
            m_harness.Press(Keys.Enter);
            // Filled exactly when the captain knows more than one command, so the check holds for
            // any captain.
            Assert.Equal(caster.SpellsKnown.Count > 1, caster.SpellsActive[slot].Filled);

            // The first one (Repair) is known.
            Tap(Keys.Up);
            m_harness.Press(Keys.Enter);
            Assert.True(caster.SpellsActive[slot].Filled);
            Assert.Equal(SpellType.Repair, caster.SpellsActive[slot].SpellType);

            // J clears the slot again, even when it is filled.
            m_harness.Press(Keys.J);
            Assert.False(caster.SpellsActive[slot].Filled);
        }
    }

    /// <summary>The crew rules the roster rests on.</summary>
    public class CrewRuleTests
    {
        [Fact]
        public void RosterHoldsAtMostFortySailors()
        {
            Character captain = new Character(Guild.Merchant, "Rules", Faction.Beta);
            // Seeds are tried one after another until the roster is full; passing the name list
            // keeps each name free.
            for (int seed = 0; captain.CrewCount < Character.MaxCrew; ++seed)
            {
                CrewMember sailor = CrewMember.GenerateRandom(seed, captain.CrewNames, 5, 5);
                captain.AddCrew(ref sailor);
            }
            // One sailor over the limit, which AddCrew must turn away.
            CrewMember extra = CrewMember.GenerateRandom(99, captain.CrewNames, 5, 5);
            captain.AddCrew(ref extra);

            Assert.Equal(Character.MaxCrew, captain.CrewCount);
            // The name list stays in step with the roster, so the rejected sailor's name was not
            // kept.
            Assert.Equal(Character.MaxCrew, captain.CrewNames.Count);
        }

        [Fact]
        public void ASailorHoldsOnePostAndOnlySailorsOnTheRosterCanHoldOne()
        {
            Character captain = new Character(Guild.Merchant, "Rules", Faction.Beta);
            int doctor = captain.HeroMemberID[(int)Character.CrewPositions.Doctor];

            // Moving the doctor to First leaves the Doctor post empty, because a sailor holds only
            // one post.
            Assert.True(captain.SetHero(Character.CrewPositions.First, doctor));
            Assert.Equal(doctor, captain.HeroMemberID[(int)Character.CrewPositions.First]);
            Assert.False(captain.HeroExists(Character.CrewPositions.Doctor));

            // CrewCount is one past the last sailor; neither it nor -1 is accepted, and a refusal
            // leaves the post as it was.
            Assert.False(captain.SetHero(Character.CrewPositions.Doctor, captain.CrewCount));
            Assert.False(captain.SetHero(Character.CrewPositions.Doctor, -1));
            Assert.False(captain.HeroExists(Character.CrewPositions.Doctor));
        }
    }
}
