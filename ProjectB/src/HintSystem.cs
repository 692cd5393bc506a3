/*
 * Runs a scripted sailing tutorial and shows its timed hint captions. Each frame, Update advances
 * a caption timer and fades the caption and its dark backing band. It then runs one step of a
 * state machine over HintsTutorial, which pushes text, checks the player's ship and overlay, and
 * moves on. Each step uses its entry in m_activatedTutorial as a done flag and advances only once
 * the current caption has timed out, so steps chain through PushText's timer. Export and Import
 * persist only the current step, and SwitchModeStart rewinds everything to the start.
 */
using Microsoft.Xna.Framework;
using System;
using System.IO;
using System.Linq;

namespace ProjectB
{
    public class HintSystem : Scenario
    {
        /// <summary>
        /// Caption shared by all steps; its builder's content also serves as the last shown text
        /// for PushText's change check.
        /// </summary>
        private ScreenText m_hintText;
        
        /// <summary>
        /// Caption duration set by the latest PushText, in the same units as runTime.FrameTime.
        /// </summary>
        private float m_textTime;
        /// <summary>
        /// Time elapsed since the latest PushText. It is reset to zero on every push, so pushing
        /// each frame keeps a caption alive indefinitely.
        /// </summary>
        private float m_textTimePassed;
        /// <summary>
        /// True while the caption timer runs; most steps wait for it to turn false before
        /// advancing.
        /// </summary>
        private bool m_textActive;

        private ScreenSprite m_spriteTop;
        private ScreenSprite m_spriteBottom;

        /// <summary>
        /// Played by PushTextWithFeedback only when the caption actually changes.
        /// </summary>
        Handle<string> m_nextTipSound;

        public bool HintsActive { get; set; }

        GameManager m_gameMan;
        private GameManager Game { get { return m_gameMan; } }

        /// <summary>
        /// Written at the end of every Update that gets past the guide check; only the tack steps
        /// can make it true.
        /// </summary>
        public bool ActivateWindNavigator;

        public HintSystem(GameManager game)
        {
            HintsActive = true;
            m_gameMan = game;

            m_hintText = new ScreenText(Palette.FontModern, new Vector2(0.5f, 0.85f), new Vector2(0.8f, 0.1f));
            m_hintText.Alignment = ScreenText.Justification.Center;

            m_spriteTop = new ScreenSprite(new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("tl_white"), new Vector2(0.5f, 0.0f), new Vector2(1f, 0.3f));
            m_spriteTop.Origin = new Vector2(0.5f, 0.5f);
            m_spriteTop.Tint = new Color(0f, 0f, 0f, 1f);

            // Full-width strip centred on the screen's lower edge. Update resizes and moves it
            // under the caption on each frame the caption is shown.
            m_spriteBottom = new ScreenSprite(new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("tl_white"), new Vector2(0.5f, 1.0f), new Vector2(1f, 0.3f));
            m_spriteBottom.Origin = new Vector2(0.5f, 0.5f);
            m_spriteBottom.Tint = new Color(0f, 0f, 0f, 1f);

            m_nextTipSound = game.Strings.Add("snd_tutorial_click");
        }

        /// <summary>
        /// Adds a click sound and a short vibration only when PushText reports new text. Steps that
        /// call this every frame to nag the player therefore give feedback once per message change,
        /// not once per frame.
        /// </summary>
        void PushTextWithFeedback(float time, string str)
        {
            if (PushText(time,str))
            {
                m_gameMan.Sounds.PlaySound(m_nextTipSound);
                m_gameMan.Controller.Vibrate(0.2f, 0.1f, 0.1f);
            }
            
        }
        /// <summary>
        /// Always restarts the timer, even for the same text. It returns true only when the text
        /// differs ignoring case, in which case the caption's builder is cleared and refilled.
        /// Example: pushing "The sea calls" twice returns true, then false, and the second call
        /// just extends the display.
        /// </summary>
        bool PushText(float time, string str)
        {
            m_textTime = time;
            m_textTimePassed = 0f;
            m_textActive = true;
            if (String.Compare(m_hintText.Text.ToString(), str, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                m_hintText.Text.Length = 0;
                m_hintText.Text.Append(str);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps run in declaration order because Update advances with ++. Inserting a value shifts
        /// all later steps and changes what saved step numbers from Export mean. MAX sizes the flag
        /// array.
        /// </summary>
        enum HintsTutorial
        {
            ActivateTutPre,
            ActivateTut,
            WindReadStory0,
            WindReadStory,
            WindReadStory2,
            WindReadStory3,
            WindReadStory4,
            WindReadStory5,
            Unfurl,
            SailSpeed,
            Turn,
            NavigatorExplain,
            TackExplain,
            TackExplain2,
            Tack,
            TackSpeed,
            Shorten,
            SeaAnchor,
            GameOverlay,
            Tab,
            TabToShip,
            Abandon,
            AbandonNow,
            Finished,
            MAX
        }

        HintsTutorial m_currentHintTutorial = HintsTutorial.ActivateTutPre;

        /// <summary>
        /// One done flag per step. Some steps clear their flag again when the player undoes the
        /// required action.
        /// </summary>
        bool[] m_activatedTutorial = new bool[(int)HintsTutorial.MAX];

        /// <summary>
        /// Starts true so a game entered at level 2 or above never triggers the one-time help-text
        /// switch-off in Update.
        /// </summary>
        public bool LevelHintsReached = true;

        public bool InTutorial
        {
            get
            {
                return m_currentHintTutorial != HintsTutorial.Finished;
            }
        }

        /// <summary>
        /// Restores only the step, not the flags, so the restored step starts again from its
        /// first-frame text. SwitchModeStart resets the step, so it must run before this for the
        /// import to stick.
        /// </summary>
        public void Import(BinaryReader br)
        {
            m_currentHintTutorial = (HintsTutorial)br.ReadInt32();
        }

        /// <summary>
        /// Writes the step as a 32-bit int for Import to read back.
        /// </summary>
        public void Export(BinaryWriter bw)
        {
            bw.Write((int)m_currentHintTutorial);
        }

        public override void Update(RunTime runTime)
        {
            bool hintsActive = HintsActive;
            HintsActive = hintsActive;
            // A character already marked tutorialed jumps straight to Finished. This also happens
            // on the frame after the player skips the lesson.
            if (Game.World.Player.Character.Tutorialed)
            {
                m_currentHintTutorial = HintsTutorial.Finished;
            }
            // Help text is switched off once, on the first update where the character is at level
            // 2 after being below it. Levels under 2 re-arm this, and higher levels disarm it.
            if (Game.World.Player.Character.CurrentLevel == 2 && !LevelHintsReached)
            {
                Game.GameSettings.ShowHelpText = false;
                LevelHintsReached = true;
            }
            else if(Game.World.Player.Character.CurrentLevel < 2)
            {
                LevelHintsReached = false;
            }else
            {
                LevelHintsReached = true;
            }

            // While the guide is shown nothing else runs: the caption timer stops, no step
            // advances and ActivateWindNavigator keeps its last value.
            if (Game.GuideIsVisible)
            {
                return;
            }
            if (m_textActive)
            {
                float newTime = m_textTimePassed + runTime.FrameTime;
                m_hintText.Scale = new Vector2(0.8f, 0.06f);
                if (newTime < m_textTime)
                {
                    // Alpha is the remaining time clamped to [0,1], so the caption fades only in
                    // its last second. Example: with 4 seconds set and 3.5 passed, alpha is 0.5,
                    // the band's alpha 0.25 and the text's 0.375.
                    float alpha = MathUtil.Saturate(m_textTime - m_textTimePassed);
                    m_hintText.Position = new Vector2(0.5f, 0.88f);
                    m_hintText.Scale = new Vector2(0.8f, 0.055f);

                    m_spriteBottom.Scale = new Vector2(1f, 0.08f);
                    // Places the band just above the caption's position, offset by 15% of the
                    // caption's height scale.
                    m_spriteBottom.Position = m_hintText.Position + m_hintText.Scale * new Vector2(0f, -0.15f);

                    m_spriteBottom.Tint = new Color(0f, 0f, 0f, alpha * 0.5f);
                    m_hintText.Tint = new Color(1f, 1f, 1f, alpha * 0.75f);

                    m_textTimePassed = newTime;

                    m_spriteBottom.Cull = false;
                }
                else
                {
                    // The timer is tested against the next frame's time, so the caption ends one
                    // frame before it would exceed its duration.
                    m_textActive = false;
                }
            }else
            {
                m_spriteBottom.Cull = true;
            }
            // Until the tutorial is complete, the band stays visible at half alpha even with no
            // caption, overriding the fade and the cull above.
            if (!Game.World.Player.Character.Tutorialed)
            {
                m_spriteBottom.Cull = false;
                m_spriteBottom.Tint = new Color(0, 0, 0, 0.5f);
            }
            
            m_hintText.Cull = !m_textActive;

            Ship playerShip = Game.World.Player.Ship;

            // Reset each frame; only the tack steps set it, so the navigator turns off as soon as
            // they end.
            bool activateNav = false;

            // Most steps follow one pattern: on the first frame, push a caption and set the step's
            // flag, then advance once the caption has timed out. Steps that need a player action
            // push a 1-second prompt every frame until the condition holds.
            switch (m_currentHintTutorial)
            {
                case HintsTutorial.ActivateTutPre:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        Game.Controller.Pause(2f);
                        // A single space makes this a blank-looking two-second wait while the game
                        // is paused.
                        PushText(2f, " ");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.ActivateTut:
                    // Waits while an overlay is open so the choice prompt is not shown behind it.
                    if (Game.Scenarios.OverlayActive)
                    {
                        break;
                    }
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        // The skip choice is offered only when the profile holds more than one
                        // character; otherwise the lesson starts straight away.
                        if (Game.Profile.CharData.Count > 1)
                        {

                            PushTextWithFeedback(1f, "Press A to begin sailing lesson" + " - B to skip sailing lesson");
                            
                            if (Game.Controller.Held(ActionIn.Activate))
                            {
                                m_activatedTutorial[(int)m_currentHintTutorial] = true;
                            }
                            if (Game.Controller.Held(ActionIn.Deactivate))
                            {

                                // Skipping marks the character tutorialed and respawns at a port;
                                // the next Update sees Tutorialed and jumps to Finished.
                                Game.World.Player.Character.Tutorialed = true;
                                WorldUpdate.RespawnAtPort(Game, Game.World, null);
                            }
                        
                        }
                        else
                        {
                            m_activatedTutorial[(int)m_currentHintTutorial] = true;
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory0:

                    // Help text is forced off on every frame of this step and turned back on at
                    // Unfurl, so it stays off through the story captions.
                    Game.GameSettings.ShowHelpText = false;
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        Game.Controller.Pause(1f);
                        // Blank three-second caption that acts as a pause before the story lines.
                        PushText(3f, "");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory:

                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushText(4f, "Waves drum at your sides");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory2:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushText(4f, "Winds flutter through fingers and hair");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory3:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushText(4f, "Your banner drifts and wanders");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory4:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushText(4f, "The sea calls");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.WindReadStory5:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushText(3f, "");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Unfurl:
                    Game.GameSettings.ShowHelpText = true;
                    // Below half sail, the prompt is renewed each frame. Between half and 0.9
                    // sail, the 4-second caption shows, and the flag is set only above 0.9.
                    if (playerShip.SetSpeedPercent < 0.5f)
                    {
                        PushTextWithFeedback(1f, "Unfurl your sail and catch the wind!  ( Up on Left-joystick )");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(4f, "Open it up!  Full sail!  ( Up on Left joystick )");
                        if (playerShip.SetSpeedPercent > 0.9f)
                        {
                            m_activatedTutorial[(int)m_currentHintTutorial] = true;
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.SailSpeed:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(8f, "Unfurling sail increases both running and turn speed");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Turn:
                    if (playerShip.SetSpeedPercent < 0.9f)
                    {
                        PushTextWithFeedback(1f, "Unfurl more sail!  We need speed!  ( up on the left-joystick )");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        if (!m_textActive)
                        {
                            PushTextWithFeedback(8f, "Turn your ship now!  ( left or right on L-joystick )");
                        }
                        // Squaring accepts either turn direction: an intensity magnitude above
                        // about 0.71 completes the step, so -0.8 gives 0.64 and passes.
                        if (playerShip.SetTurnIntensity * playerShip.SetTurnIntensity > 0.5f)
                        {
                            m_activatedTutorial[(int)m_currentHintTutorial] = true;
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.NavigatorExplain:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(7f, "Sailing with the wind at your aft is fast... But listen closely!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.TackExplain:
                    activateNav = true;
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(9f, "Sailing diagonally or perpendicular to the wind direction is faster!  'Tis true!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;

                case HintsTutorial.TackExplain2:
                    activateNav = true;
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(12f, "You can easily sail against the wind by sailing diagonally");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Tack:
                    activateNav = true;
                    // Speed is checked first, then the wind angle. Any WindTackPercent under 0.9
                    // clears the flag, so the player must hold the angle until the success caption
                    // runs out.
                    if (playerShip.SetSpeedPercent < 0.5f)
                    {
                        PushTextWithFeedback(1f, "Unfurl more sail!  We need more speed!  ( up on the left-joystick )");
                    }
                    else if (playerShip.WindTackPercent < 0.1f)
                    {
                        PushTextWithFeedback(1f, "Let's try sailing against the wind! Turn into it!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if (playerShip.WindTackPercent < 0.9f)
                    {
                        PushTextWithFeedback(1f, "Try sailing diagonally against the wind! Angle it more!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        // Success text is pushed only after the last 1-second prompt has lapsed,
                        // so the angle must be held at least that long before the flag is set.
                        if (!m_textActive)
                        {
                            PushTextWithFeedback(4f, "Excellent, steady now! Diagonally against the wind!");
                            if (playerShip.WindTackPercent >= 0.9f)
                            {
                                m_activatedTutorial[(int)m_currentHintTutorial] = true;
                            }
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.TackSpeed:
                    if (playerShip.SetSpeedPercent < 0.5f)
                    {
                        PushTextWithFeedback(1f, "Unfurl more sail!  We need more speed!  ( up on the left-joystick )");
                    }
                    else if (playerShip.WindTackPercent < 0.9f)
                    {
                        // The navigator is shown here only while the player is off angle.
                        activateNav = true;
                        PushTextWithFeedback(1f, "No! Diagonally against the wind!  45 degrees!");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(8f, "Excellent!  Sailing diagonally to wind will speed your travels greatly!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Shorten:
                    // Above half sail the prompt repeats; the flag is set only when the sail is
                    // all but fully shortened (0.001 or less).
                    if (playerShip.SetSpeedPercent > 0.5f)
                    {
                        PushTextWithFeedback(2f, "Now then!  Let's shorten sails!   (Down on left-joystick )");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(2f, "Keep shortening the sail!  Slow the ship down!");
                        if (playerShip.SetSpeedPercent <= 0.001f)
                        {
                            m_activatedTutorial[(int)m_currentHintTutorial] = true;
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.SeaAnchor:
                    if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(8f, "Your sea anchor will halt the ship when sails are fully shortened");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.GameOverlay:
                    // Closing the overlay clears the flag, so the player must reopen it and see
                    // the full caption before the step advances.
                    if (!Game.Scenarios.OverlayActive)
                    {
                        PushTextWithFeedback(1f, "Now then... Open the captain's registry  ( Click a shoulder button )");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(10f, "Here it is!  Your map, ship plan, commands, and crew roster!");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Tab:
                    if (!Game.Scenarios.OverlayActive)
                    {
                        PushTextWithFeedback(1f, "Open the captain's registry  ( Press a shoulder button) ");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(8f, "Tab and look at the other registries  ( shoulder buttons )");
                        // Either tab direction completes the step while the overlay is open.
                        if (Game.Controller.Held(ActionIn.TabLeft) || Game.Controller.Held(ActionIn.TabRight))
                        {
                            m_activatedTutorial[(int)m_currentHintTutorial] = true;
                        }
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.TabToShip:
                    if (!Game.Scenarios.OverlayActive)
                    {
                        PushTextWithFeedback(1f, "Open the registry!  ( shoulder buttons )");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if(Game.Scenarios.GameOverlay.CurrentMode != GameOverlay.Mode.ShipCustom)
                    {
                        PushTextWithFeedback(1f, "Tab to the \"ship registry\" when ready  ( shoulder buttons )");
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        // Pauses for two seconds as the ship plan caption appears.
                        Game.Controller.Pause(2f);
                        PushTextWithFeedback(6f, "This is your ship plan");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.Abandon:
                    if (!Game.Scenarios.OverlayActive)
                    {
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                        PushTextWithFeedback(1f, "Open the registry I said!  ( shoulder button )");
                    }
                    else if (Game.Scenarios.GameOverlay.CurrentMode != GameOverlay.Mode.ShipCustom)
                    {
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                        PushTextWithFeedback(1f, "Tab back to the ship registry!  ( shoulder button )");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        Game.Controller.Pause(5f);
                        // Uses PushText without feedback, so no click or vibration comes with this
                        // caption.
                        PushText(5f, "You can redeploy to a port here");
                        m_activatedTutorial[(int)m_currentHintTutorial] = true;
                    }
                    else if (!m_textActive)
                    {
                        m_currentHintTutorial++;
                    }
                    break;
                case HintsTutorial.AbandonNow:
                    // No branch here sets the flag or advances the step. It ends only when
                    // Tutorialed becomes true and the top of Update forces Finished.
                    if (!Game.Scenarios.OverlayActive || Game.Scenarios.GameOverlay.CurrentMode != GameOverlay.Mode.ShipCustom)
                    {
                        m_activatedTutorial[(int)m_currentHintTutorial] = false;
                        PushTextWithFeedback(1f, "When you're ready,  go to your \"ship registry\"  ( shoulder buttons )");
                    }
                    else if (!m_activatedTutorial[(int)m_currentHintTutorial])
                    {
                        PushTextWithFeedback(1f, "When you're ready to start your journey,  abandon your current ship.");
                    }
                    break;
                case HintsTutorial.Finished:
                    // Marks the character tutorialed on every frame in this state, which also
                    // keeps the step pinned at Finished.
                    Game.World.Player.Character.Tutorialed = true;
                    break;
            }
            // Published for other code; false on frames where no tack step asked for it.
            ActivateWindNavigator = activateNav;
        }

        public override void Draw(Renderer renderer, RunTime runTime)
        {
            // Each push is flushed separately, so the band is drawn before the caption and sits
            // under it.
            renderer.Push(m_spriteBottom);
            renderer.FlushSprites();

            renderer.Push(m_hintText);
            renderer.FlushSprites();

        }

        /// <summary>
        /// Rewinds to the first step with all flags cleared and hints on; any step loaded by Import
        /// before this is overwritten.
        /// </summary>
        public override void SwitchModeStart(RunTime runtime)
        {
            //Reset
            for (int i = 0; i < m_activatedTutorial.Length; i++)
            {
                m_activatedTutorial[i] = false;
            }
            HintsActive = true;
            m_currentHintTutorial = HintsTutorial.ActivateTutPre;
        }

        public override void SwitchModeEnd(RunTime runtime)
        {
        }
        
    }
}
