using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// One GameManager for the whole test run, started as Program does, and driven a frame at a time.
    /// Keys are pressed through MonoGame's own keyboard state, so the game reads them as a player's.
    /// </summary>
    public sealed class GameHarness : IDisposable
    {
        /// <summary>
        /// This is MonoGame's private static list of pressed keys: a key added here reads as down
        /// at the next keyboard poll. If the field is absent, GetField returns null and this
        /// initializer throws.
        /// </summary>
        private static readonly List<Keys> KeyboardKeys = (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        public GameManager Game { get; private set; }
        public string SaveFolder { get; private set; }

        public GameHarness()
        {
            // A new folder per run means the game starts on a fresh profile, which
            // FirstStartDefault records.
            SaveFolder = Path.Combine(Path.GetTempPath(), "projectb-tests-" + Guid.NewGuid().ToString("N"));
            // Set before the GameManager is created, so the saves the tests look for land under
            // SaveFolder.
            Environment.SetEnvironmentVariable("PROJECTB_SAVE_DIR", SaveFolder);
            Game = new GameManager();
        }

        public void Frame()
        {
            Game.RunOneFrame();
        }

        public void RunUntil(Func<bool> done, int maxSeconds = 120)
        {
            // Wall-clock time, so a state that is never reached fails the test instead of hanging
            // the run.
            DateTime end = DateTime.Now.AddSeconds(maxSeconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Frame();
            }
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; ++i)
            {
                Frame();
            }
        }

        /// <summary>Holds the keys for a few frames, then lets go for a few.</summary>
        public void Press(params Keys[] keys)
        {
            // Three frames down, then three up, so the game sees both the press and the release
            // before the next key.
            KeyboardKeys.AddRange(keys);
            Frames(3);
            foreach (Keys key in keys)
            {
                KeyboardKeys.Remove(key);
            }
            Frames(3);
        }

        public void Hold(Keys key, int frames)
        {
            KeyboardKeys.Add(key);
            Frames(frames);
            KeyboardKeys.Remove(key);
        }

        /// <summary>Whether the profile was a fresh one when the game first started.</summary>
        public bool FirstStartDefault { get; private set; }

        /// <summary>Starts the game, presses Start, and waits until the world is playing (once).</summary>
        public void Start()
        {
            // Every test calls Start; only the first call plays the start-up.
            if (Game.Status == GameManager.GameStatus.Started)
            {
                return;
            }
            RunUntil(() => Game.Status == GameManager.GameStatus.UnconfirmedPlayerIndex);
            Press(Keys.Escape);
            RunUntil(() => Game.Status == GameManager.GameStatus.Started);
            // Read only at the first start: later tests add captains, and the profile stops being
            // the default one.
            FirstStartDefault = Game.Profile.Default;
        }

        public void Dispose()
        {
            // Exit comes before Dispose.
            Game.Exit();
            Game.Dispose();
        }
    }

    /// <summary>
    /// The tests that play share one game (MonoGame runs one game a process) and run one at a time, in any
    /// order: each test brings the game to the state it needs.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameHarness>
    {
    }
}
