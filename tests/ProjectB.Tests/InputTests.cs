/*
 * Drives its own GameControls, not the game's, one frame at a time. Each Frame replaces the key
 * list of MonoGame's Keyboard, reached by reflection, then advances a RunTime by 0.05 s and
 * updates the controls, so held times and repeat delays follow from counted frames. The tests
 * cover the key-to-pad mapping, the named actions, push, hold and release edges, combos, one-shot
 * use against scroll repeat, and pause. Dispose empties the key list so that no key stays down for
 * the game or for the next test in the shared collection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace ProjectB.Tests
{
    /// <summary>
    /// The input rules of GameControls over SingleControllerInput, fed through MonoGame's keyboard (the stand-in
    /// for pad one). In the game's collection only because the keyboard state is shared with the game.
    /// </summary>
    [Collection("Game")]
    public class InputTests : IDisposable
    {
        /// <summary>
        /// One frame is 0.05 s, so a press held over two frames reports a HeldTime of 0.05.
        /// </summary>
        private const float FrameTime = 0.05f;

        /// <summary>
        /// This is the same static list GameHarness fills, so clearing it here also lifts any key
        /// the harness left down.
        /// </summary>
        private static readonly List<Keys> KeyboardKeys = (List<Keys>)typeof(Keyboard)
            .GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        private readonly GameControls m_controls = new GameControls();
        private readonly RunTime m_runTime = new RunTime();

        /// <summary>One frame with exactly these keys down.</summary>
        private void Frame(params Keys[] down)
        {
            // Clearing first makes each frame hold exactly the given keys; keys from the last
            // frame count as released.
            KeyboardKeys.Clear();
            KeyboardKeys.AddRange(down);
            // The clock is advanced before the controls read it, so this frame's held time
            // includes this frame's step.
            m_runTime.Update(FrameTime);
            m_controls.Update(m_runTime);
        }

        public void Dispose()
        {
            KeyboardKeys.Clear();
        }

        [Fact]
        public void KeysStandInForThePadButtonsSticksAndTriggers()
        {
            // W and D together give a diagonal of about 0.7071 on each axis, which is 1/√2, so the
            // left stick vector has length 1, not 1.414. NumPad4 pushes the right stick fully
            // left. Z fills the left trigger and leaves the right one at 0. W drives the pad's Up
            // but not Button.KeyboardUp.
            Frame(Keys.Space, Keys.W, Keys.D, Keys.Z, Keys.NumPad4);

            Assert.True(m_controls.MasterConnected);
            Assert.True(m_controls.Held(Button.A));
            Assert.True(m_controls.Held(Button.Up) && m_controls.Held(Button.Right));
            Assert.False(m_controls.Held(Button.KeyboardUp));
            Assert.Equal(0.7071f, m_controls.AnalogL.X, 3);
            Assert.Equal(0.7071f, m_controls.AnalogL.Y, 3);
            Assert.Equal(-1f, m_controls.AnalogR.X);
            Assert.Equal((1f, 0f), (m_controls.TriggerL, m_controls.TriggerR));
        }

        [Fact]
        public void ControlsAreTheOnesTheGameNames()
        {
            // "Press A" / "B to skip", the registry on "a shoulder button", menus' Up moves up
            (Keys, ActionIn)[] named =
            {
                (Keys.Enter, ActionIn.Activate), (Keys.Back, ActionIn.Deactivate),
                (Keys.Q, ActionIn.GameOverlay), (Keys.E, ActionIn.GameOverlay),
                (Keys.Q, ActionIn.TabLeft), (Keys.E, ActionIn.TabRight),
                (Keys.Up, ActionIn.SelectUp), (Keys.W, ActionIn.SelectUp), (Keys.Down, ActionIn.SelectDown),
                (Keys.Tab, ActionIn.Menu)
            };
            // Each key is pressed alone in its own frame; Q and E are each expected to hold two
            // actions at once.
            foreach ((Keys key, ActionIn action) in named)
            {
                Frame(key);
                Assert.True(m_controls.Held(action), key + " " + action);
            }
            // These are the negative cases: Up must not also give SelectDown, and Enter must not
            // give GameOverlay.
            Frame(Keys.Up);
            Assert.False(m_controls.Held(ActionIn.SelectDown));
            Frame(Keys.Enter);
            Assert.False(m_controls.Held(ActionIn.GameOverlay));
        }

        [Fact]
        public void ButtonIsPushedOnItsFirstFrameHeldWhileDownAndReleasedOnce()
        {
            Frame(Keys.Enter);
            Assert.True(m_controls.Pushed(ActionIn.Activate) && m_controls.Held(ActionIn.Activate));
            Frame(Keys.Enter);
            Assert.False(m_controls.Pushed(ActionIn.Activate));
            // The push frame counts as zero held time and the second frame adds one step: 0 + 0.05
            // = 0.05.
            Assert.Equal(FrameTime, m_controls.HeldTime(ActionIn.Activate), 4);
            Frame();
            // Release shows as Depressed only on the first frame without the key; the frame after
            // that reports nothing.
            Assert.True(m_controls.Depressed(ActionIn.Activate));
            Assert.False(m_controls.Held(ActionIn.Activate));
            Frame();
            Assert.False(m_controls.Depressed(ActionIn.Activate));
        }

        [Fact]
        public void ComboIsHeldOnlyWithAllItsButtonsAndPushedOrReleasedByAnyOfThem()
        {
            // Escape alone does not trigger the DebugOverlay combo; only Escape with Tab holds and
            // pushes it.
            Frame(Keys.Escape);
            Assert.False(m_controls.Held(ActionIn.DebugOverlay) || m_controls.Pushed(ActionIn.DebugOverlay));
            Frame(Keys.Escape, Keys.Tab);
            Assert.True(m_controls.Held(ActionIn.DebugOverlay) && m_controls.Pushed(ActionIn.DebugOverlay));
            Frame(Keys.Escape, Keys.Tab);
            Assert.False(m_controls.Pushed(ActionIn.DebugOverlay));
            // Letting go of Tab alone releases the combo even though Escape is still down.
            Frame(Keys.Escape);
            Assert.True(m_controls.Depressed(ActionIn.DebugOverlay));
            Frame();
            Assert.False(m_controls.Depressed(ActionIn.DebugOverlay));
        }

        [Fact]
        public void PressIsUsedOnceAndScrollRepeatsWhileHeld()
        {
            Frame(Keys.Down);
            // Use consumes the push: a second call in the same frame returns false.
            Assert.True(m_controls.Use(ActionIn.SelectDown));
            Assert.False(m_controls.Use(ActionIn.SelectDown));
            Frame(Keys.Down);
            // At 0.05 s of held time the repeat has not started yet.
            Assert.False(m_controls.Scroll(ActionIn.SelectDown));
            for (int i = 0; i < 4; i++)
            {
                Frame(Keys.Down);
            }
            // After four more frames the held time is 0.25 s, and by then a repeat is due; a
            // second Scroll call in the same frame gives false, so each repeat is handed out once.
            Assert.True(m_controls.Scroll(ActionIn.SelectDown));
            Assert.False(m_controls.Scroll(ActionIn.SelectDown));
        }

        [Fact]
        public void PauseBlocksInputAndAPressHeldThroughItStaysUsedUntilReleased()
        {
            Frame(Keys.Enter);
            // A pause of 0.075 s (1.5 frames) blocks input at once, within the current frame, and
            // is still active after one 0.05 s step.
            m_controls.Pause(FrameTime * 1.5f);
            Assert.False(m_controls.Held(ActionIn.Activate));
            Frame(Keys.Enter);
            Assert.False(m_controls.Held(ActionIn.Activate));
            for (int i = 0; i < 5; i++)
            {
                Frame(Keys.Enter);
            }
            Assert.True(m_controls.Held(ActionIn.Activate));
            // Enter was held through the pause, so once the pause ends it reads as held but gives
            // neither a Use nor a Scroll repeat.
            Assert.False(m_controls.Use(ActionIn.Activate) || m_controls.Scroll(ActionIn.Activate));
            Frame();
            Frame(Keys.Enter);
            // One frame with the key up clears the used state, so the next press gives a fresh
            // Use.
            Assert.True(m_controls.Use(ActionIn.Activate));
        }
    }
}
