/*
 * Plays start-up and the main menu through simulated key taps on the shared game. Every test first
 * calls OpenMenu or EnsureCaptains, which create captains with unused names until the profile is
 * no longer the default and holds enough of them. Choose moves the cursor to a row from the top of
 * the list, and Create fills in the New Captain form. SettleLesson deals with a new captain's
 * sailing lesson before the next key. What the next start would see is checked by loading the
 * saved profile from disk into fresh objects.
 */
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// Start-up and the main menu played through the keys: Tab opens the menu, the arrow keys move,
    /// Enter is A, Backspace is B, and the Guide keyboard takes the typed name.
    /// </summary>
    [Collection("Game")]
    public class MenuJobTests
    {
        // Rows of the main menu's list.
        private const int Options = 0;
        private const int NewCaptain = 1;
        private const int LoadCaptain = 2;
        private const int DeleteCaptain = 3;
        private const int About = 4;
        private const int Quit = 5;

        /// <summary>
        /// EnsureCaptains takes the first name no captain has. Once all five are used, First throws
        /// InvalidOperationException.
        /// </summary>
        private static readonly string[] FreeNames = { "Anchorite", "Bosun", "Corsair", "Drifter", "Ensign" };

        private readonly GameHarness m_harness;

        public MenuJobTests(GameHarness harness)
        {
            m_harness = harness;
        }

        private GameManager Game
        {
            get { return m_harness.Game; }
        }

        private bool MenuOpen
        {
            get { return Game.Scenarios.MenuActive; }
        }

        /// <summary>One key down for one frame, then up.</summary>
        private void Tap(Keys key)
        {
            // Two more frames run after the one-frame hold, so the key is seen released before the
            // next tap.
            m_harness.Hold(key, 1);
            m_harness.Frames(2);
        }

        private void Tap(Keys key, int times)
        {
            for (int i = 0; i < times; i++)
            {
                Tap(key);
            }
        }

        private void Wait(float seconds)
        {
            float end = Game.RunTime.GameTime + seconds;
            // Runs frames until the game clock has moved forward by the given number of seconds.
            m_harness.RunUntil(() => Game.RunTime.GameTime >= end, 60);
        }

        /// <summary>Replaces the Guide keyboard's text with the given one and presses Enter.</summary>
        private void Type(string text)
        {
            Assert.True(Guide.IsVisible);
            // Twenty backspaces clear up to twenty characters left in the field. Carriage return
            // with Enter then submits the text.
            for (int i = 0; i < 20; i++)
            {
                Guide.OnTextInput('\b', Keys.Back);
            }
            foreach (char c in text)
            {
                Guide.OnTextInput(c, Keys.None);
            }
            Guide.OnTextInput('\r', Keys.Enter);
            m_harness.Frames(2);
        }

        /// <summary>Closes the menu and opens it again with Tab: the list, or New Captain on a fresh profile.</summary>
        private void ReopenMenu()
        {
            Game.Scenarios.DeactivateMenu(Game.RunTime);
            float end = Game.RunTime.GameTime + 5f;
            // Taps Tab until the menu opens, for at most 5 seconds of game time.
            while (!MenuOpen && Game.RunTime.GameTime < end)
            {
                Tap(Keys.Tab);
            }
            Assert.True(MenuOpen);
        }

        /// <summary>Moves to a row of the list (or of a captain list) and presses Enter.</summary>
        private void Choose(int row)
        {
            // Eight Ups reach the top of a list of up to nine rows, provided Up stops at the first
            // row. For example, Choose(DeleteCaptain) is 8 Ups, 3 Downs and Enter.
            Tap(Keys.Up, 8);
            Tap(Keys.Down, row);
            Tap(Keys.Enter);
        }

        /// <summary>In New Captain: names the captain, then Create.</summary>
        private void Create(string name)
        {
            // Enter opens the keyboard on the name field, and three Downs then reach Create.
            Tap(Keys.Enter);
            Type(name);
            Tap(Keys.Down, 3);
            Tap(Keys.Enter);
        }

        /// <summary>
        /// The sailing lesson of a new captain holds the pad for its first seconds; with more than one captain it
        /// asks "Press A to begin sailing lesson - B to skip sailing lesson": B skips it.
        /// </summary>
        private void SettleLesson()
        {
            if (!Game.World.Player.Character.Tutorialed)
            {
                Wait(4f);
                if (Game.Profile.CharData.Count > 1)
                {
                    // Back answers the skip prompt, which appears only when the profile holds more
                    // than one captain.
                    Tap(Keys.Back);
                }
            }
        }

        private void EnsureCaptains(int count)
        {
            m_harness.Start();
            SettleLesson();
            // On a default profile the reopened menu is already at New Captain, so Choose is
            // skipped there.
            while (Game.Profile.Default || Game.Profile.CharData.Count < count)
            {
                ReopenMenu();
                if (!Game.Profile.Default)
                {
                    Choose(NewCaptain);
                }
                Create(FreeNames.First(n => Game.Profile.CharData.All(c => c.Name != n)));
                Assert.False(MenuOpen);
                SettleLesson();
            }
        }

        /// <summary>The main menu at its list, with a captain of one's own.</summary>
        private void OpenMenu()
        {
            EnsureCaptains(1);
            ReopenMenu();
        }

        private int CurrentCaptain
        {
            // Index of the captain at sea in the profile's list, or -1 if IndexOf does not find
            // it.
            get { return Game.Profile.CharData.IndexOf(Game.World.Player.Character); }
        }

        private (GameSettings, ProfileData) LoadSavedProfile()
        {
            GameSettings settings = new GameSettings();
            ProfileData profile = new ProfileData();
            // Fresh objects filled only from the file, so the checks see what is on disk, not what
            // is in memory.
            profile.SetDefault();
            Assert.True(Game.GameSaves.LoadProfile(settings, profile));
            return (settings, profile);
        }

        [Fact]
        public void WorldIsGeneratedWithNamedTownsAndTheCapitalsAtFullStrength()
        {
            m_harness.Start();
            World world = Game.World;

            Assert.True(world.Generated);
            for (int i = 0; i < WorldMap.MapSectionCount; i++)
            {
                SectionType type = world.Map.Map[i];
                // Each map section's town carries the name SectorName gives for its index and
                // type, and it exists exactly when IsTown says so.
                Assert.Equal(SectorName.GetName(i, type), world.Towns[i].Name);
                Assert.Equal(world.Towns[i].IsTown(), world.Towns[i].TownExists);
            }
            Town alpha = world.Towns[world.Map.Faction1Base];
            Town beta = world.Towns[world.Map.Faction2Base];
            Assert.Equal((SectionType.Base1, Faction.Alpha, 20), (alpha.SecType, alpha.Faction, alpha.Level));
            Assert.Equal((SectionType.BaseA, Faction.Beta, 20), (beta.SecType, beta.Faction, beta.Level));
        }

        [Fact]
        public void StartClaimsPadOneAndTheSavedProfileHoldsTheCaptainAtSea()
        {
            OpenMenu();
            Tap(Keys.Back);
            Assert.False(MenuOpen);

            Assert.Equal(PlayerIndex.One, Game.Controller.Master);
            // After the menu closes, the profile file must be in Player1's container under the
            // harness save folder.
            Assert.True(File.Exists(Path.Combine(m_harness.SaveFolder, "OH_Profile", "Player1", "profile.sav")));
            // what the next start loads
            (GameSettings _, ProfileData saved) = LoadSavedProfile();
            Assert.False(saved.Default);
            Assert.Equal(Game.Profile.CharData.Select(c => c.Name), saved.CharData.Select(c => c.Name));
            Assert.Equal(CurrentCaptain, saved.LastLoadedCharacter);
            // The ship at sea is built from the captain's first ship.
            Assert.Same(Game.World.Player.Character.Ships[0], Game.World.Player.Ship.Spec);
        }

        [Fact]
        public void OptionsChangedInTheMenuAreSavedWhenItCloses()
        {
            OpenMenu();
            GameSettings settings = Game.GameSettings;
            // One 0.05 step up, clamped to 1. At 0.98 the expected volume is 1.0.
            float volume = MathHelper.Clamp(settings.SoundVolume + 0.05f, 0f, 1f);
            bool locked = settings.CameraForwardLock;
            bool inverted = settings.InvertController;

            // In the options list, Right on the top row raises the volume, and Enter five rows
            // down and Right on the next row flip the two toggles checked below. Two Backs then
            // leave the options and the menu.
            Choose(Options);
            Tap(Keys.Up, 8);
            Tap(Keys.Right);
            Tap(Keys.Down, 5);
            Tap(Keys.Enter);
            Tap(Keys.Down);
            Tap(Keys.Right);
            Tap(Keys.Back);
            Tap(Keys.Back);

            Assert.False(MenuOpen);
            // Compared to 3 decimal places, both in the settings and in the sound system.
            Assert.Equal(volume, settings.SoundVolume, 3);
            Assert.Equal(volume, Game.Sounds.VolumeEffects, 3);
            Assert.Equal(!locked, settings.CameraForwardLock);
            Assert.Equal(!inverted, settings.InvertController);
            (GameSettings saved, ProfileData _) = LoadSavedProfile();
            Assert.Equal((settings.SoundVolume, !locked, !inverted), (saved.SoundVolume, saved.CameraForwardLock, saved.InvertController));
        }

        [Fact]
        public void NewCaptainSetsSailWithTheNameAndGuildChosen()
        {
            OpenMenu();
            int count = Game.Profile.CharData.Count;

            Choose(NewCaptain);
            // Enter opens the keyboard. Two Downs reach the guild row, three Lefts and one Right
            // pick the guild asserted below, and one more Down reaches Create.
            Tap(Keys.Enter);
            Type("Blackwater");
            Tap(Keys.Down, 2);
            Tap(Keys.Left, 3);
            Tap(Keys.Right);
            Tap(Keys.Down);
            Tap(Keys.Enter);

            Assert.False(MenuOpen);
            Assert.Equal(count + 1, Game.Profile.CharData.Count);
            Character captain = Game.World.Player.Character;
            Assert.Same(Game.Profile.CharData[count], captain);
            Assert.Equal("Blackwater", captain.Name);
            Assert.Equal(Guild.Explorer, captain.CharClass.CharClass);
            Assert.NotEqual(Faction.Neutral, captain.Faction);
            Assert.Equal(200, captain.Credit);
        }

        [Fact]
        public void CaptainNameNeedsThreeLettersAndMustNotBeTaken()
        {
            OpenMenu();
            int count = Game.Profile.CharData.Count;
            // Upper-cased, so the refusal below shows the taken-name check ignores case.
            string taken = Game.World.Player.Character.Name.ToUpperInvariant();

            Choose(NewCaptain);
            Create("Al");
            Assert.True(MenuOpen);
            // Create leaves the cursor on Create, and three Ups bring it back to the name row.
            Tap(Keys.Up, 3);
            Create(taken);
            Assert.True(MenuOpen);
            Assert.Equal(count, Game.Profile.CharData.Count);

            // the keyboard keeps 16 characters, of which only the letters
            Tap(Keys.Up, 3);
            // Sixteen characters are kept, "Mad-Jack 2 Rackh", and dropping the hyphen, spaces and
            // digit leaves "MadJackRackh".
            Create("Mad-Jack 2 Rackhamsson");
            Assert.False(MenuOpen);
            Assert.Equal("MadJackRackh", Game.World.Player.Character.Name);
        }

        [Fact]
        public void LoadCaptainDeploysTheChosenCaptain()
        {
            EnsureCaptains(2);
            OpenMenu();
            // Whichever of the first two captains is not at sea.
            int target = CurrentCaptain == 0 ? 1 : 0;
            Character captain = Game.Profile.CharData[target];

            Choose(LoadCaptain);
            // The second Choose picks the captain's row, and the Enter after it answers the step
            // that follows.
            Choose(target);
            Tap(Keys.Enter);

            Assert.False(MenuOpen);
            Assert.Same(captain, Game.World.Player.Character);
            Assert.Equal(target, Game.Profile.LastLoadedCharacter);
            Assert.Same(captain.Ships[captain.LastShipUsed], Game.World.Player.Ship.Spec);
        }

        [Fact]
        public void DeleteCaptainForgetsAnotherCaptainButNotTheOneAtSea()
        {
            OpenMenu();
            // A second captain is made so that one captain can be deleted while the other is at
            // sea.
            Choose(NewCaptain);
            Create("Castaway");
            SettleLesson();
            ReopenMenu();
            Character current = Game.World.Player.Character;
            Character doomed = Game.Profile.CharData[0];
            int count = Game.Profile.CharData.Count;

            Choose(DeleteCaptain);
            // Deleting the captain at sea is refused, so the count stays the same. The new captain
            // is last, which makes row 0 another captain.
            Choose(CurrentCaptain);
            Tap(Keys.Enter);
            Assert.Equal(count, Game.Profile.CharData.Count);
            Choose(0);
            Tap(Keys.Enter);

            Assert.Equal(count - 1, Game.Profile.CharData.Count);
            Assert.DoesNotContain(doomed, Game.Profile.CharData);
            Assert.Same(current, Game.World.Player.Character);
            // the next start deploys the captain at sea
            Assert.Equal(CurrentCaptain, Game.Profile.LastLoadedCharacter);
        }

        [Fact]
        public void AboutShowsUntilBIsPressed()
        {
            OpenMenu();

            Choose(About);
            Assert.True(MenuOpen);
            Tap(Keys.Back);
            // The first Back leaves the About screen but keeps the menu open. The second Back
            // closes the menu.
            Assert.True(MenuOpen);
            Tap(Keys.Back);

            Assert.False(MenuOpen);
        }

        /// <summary>Quit's A saves and exits, which would end the shared game: only its B is played here.</summary>
        [Fact]
        public void QuitAsksFirstAndBKeepsTheGameRunning()
        {
            OpenMenu();

            Choose(Quit);
            // Five frames let the confirm prompt come up before Back answers it.
            m_harness.Frames(5);
            Assert.True(MenuOpen);
            Tap(Keys.Back);
            Assert.True(MenuOpen);
            Tap(Keys.Back);

            Assert.False(MenuOpen);
            Assert.Equal(GameManager.GameStatus.Started, Game.Status);
        }
    }
}
