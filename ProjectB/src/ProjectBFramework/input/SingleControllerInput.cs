// Keyboard stand-ins for the pad of PlayerIndex.One (MonoGame Keys; xdotool key names in brackets).
// A button counts as held when the pad button or any of its keys is down; sticks and triggers add up.
//
// | pad input                                        | keys                                             |
// |--------------------------------------------------|--------------------------------------------------|
// | A                                                | Enter [Return], Space [space]                    |
// | B                                                | Backspace [BackSpace]                            |
// | X / Y                                            | X / Y [x / y]                                    |
// | Start                                            | Escape [Escape], P [p]                           |
// | Select (pad Back)                                | Tab [Tab]                                        |
// | LeftShoulder / RightShoulder                     | Q / E [q / e]                                    |
// | TriggerL / TriggerR (1.0 while held)             | Z / C [z / c]                                    |
// | DPadUp / DPadDown / DPadLeft / DPadRight         | I / K / J / L [i / k / j / l]                    |
// | Left stick (AnalogL; Button.Up/Down/Left/Right)  | W / S / A / D [w / s / a / d]                    |
// | Right stick (AnalogR, camera look)               | NumPad8 / 2 / 4 / 6 [KP_8 / KP_2 / KP_4 / KP_6]  |
// | Button.KeyboardUp / Down / Left / Right          | arrow keys [Up / Down / Left / Right]            |
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    /// <summary>
    /// Reads the master gamepad (and the keyboard standing in for pad one) and tracks
    /// held, pushed, released and consumed presses per Button.
    /// </summary>
    public class SingleControllerInput
    {
        private const int ButtonCount = (int)Button.Count;

        /// <summary>
        /// Indexed by (int)Button, so the order must match the enum. 0 marks keyboard-only entries,
        /// which the Update loop skips.
        /// </summary>
        private static readonly Buttons[] PadButtons =
        {
            Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back,
            Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight,
            Buttons.LeftThumbstickUp, Buttons.LeftThumbstickDown, Buttons.LeftThumbstickLeft, Buttons.LeftThumbstickRight,
            0, 0, 0, 0,
            Buttons.LeftShoulder, Buttons.RightShoulder
        };

        /// <summary>
        /// Same order as Button. Any key in a row counts as that button.
        /// </summary>
        private static readonly Keys[][] ButtonKeys =
        {
            new Keys[] { Keys.Enter, Keys.Space }, new Keys[] { Keys.Back }, new Keys[] { Keys.X }, new Keys[] { Keys.Y },
            new Keys[] { Keys.Escape, Keys.P }, new Keys[] { Keys.Tab },
            new Keys[] { Keys.I }, new Keys[] { Keys.K }, new Keys[] { Keys.J }, new Keys[] { Keys.L },
            new Keys[] { Keys.W }, new Keys[] { Keys.S }, new Keys[] { Keys.A }, new Keys[] { Keys.D },
            new Keys[] { Keys.Up }, new Keys[] { Keys.Down }, new Keys[] { Keys.Left }, new Keys[] { Keys.Right },
            new Keys[] { Keys.Q }, new Keys[] { Keys.E }
        };

        /// <summary>
        /// Update and ResetState take this lock. Queries and Use methods don't.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly bool[] m_down = new bool[ButtonCount];
        private readonly bool[] m_pushed = new bool[ButtonCount];
        private readonly bool[] m_released = new bool[ButtonCount];
        // an unconsumed press: from the push until it is used or the button is released
        private readonly bool[] m_press = new bool[ButtonCount];
        // held through a reset or pause: counts as used until released
        private readonly bool[] m_blocked = new bool[ButtonCount];
        private readonly float[] m_heldTime = new float[ButtonCount];
        private readonly float[] m_sinceUsed = new float[ButtonCount];

        private PlayerIndex m_master = PlayerIndex.One;
        private bool m_padConnected;
        /// <summary>
        /// Counts down in Update and may go negative. Input is active again once it is at or below
        /// zero.
        /// </summary>
        private float m_pauseTime;
        private float m_frameTime;
        private float m_vibrateTime;
        private Vector2 m_analogL;
        private Vector2 m_analogR;
        private float m_triggerL;
        private float m_triggerR;

        public SingleControllerInput()
        {
            VibrateIntensity = 1f;
        }

        /// <summary>While paused every query returns false or zero.</summary>
        public bool Paused { get; set; }

        public float VibrateIntensity { get; set; }

        public bool InvertThirdPersonAxis { get; set; }

        public PlayerIndex Master
        {
            get { return m_master; }
        }

        /// <summary>The master pad is connected; the keyboard stands in for pad one.</summary>
        public bool MasterConnected
        {
            // Pad one counts as connected without a pad, because the keyboard stands in for it.
            get { return m_padConnected || m_master == PlayerIndex.One; }
        }

        private bool Active
        {
            get { return !Paused && m_pauseTime <= 0f; }
        }

        public void Update(RunTime runTime)
        {
            float dt = runTime.FrameTime;
            GamePadState pad = GamePad.GetState(m_master);
            // Keys only drive pad one. Another master gets an empty state, so the keyboard does
            // nothing.
            KeyboardState keys = m_master == PlayerIndex.One ? Keyboard.GetState() : new KeyboardState();

            lock (m_lock)
            {
                m_frameTime = dt;
                m_padConnected = pad.IsConnected;
                m_pauseTime -= dt;
                if (m_vibrateTime > 0f)
                {
                    m_vibrateTime -= dt;
                    // The motors are only stopped while the pad is connected.
                    if (m_vibrateTime <= 0f && m_padConnected)
                    {
                        GamePad.SetVibration(m_master, 0f, 0f);
                    }
                }

                for (int i = 0; i < ButtonCount; i++)
                {
                    bool down = (PadButtons[i] != 0 && pad.IsButtonDown(PadButtons[i])) || AnyDown(keys, ButtonKeys[i]);
                    // Edges compare with the previous frame's m_down, so m_down must only be
                    // written after this, below.
                    m_pushed[i] = down && !m_down[i];
                    m_released[i] = !down && m_down[i];
                    if (m_pushed[i])
                    {
                        m_press[i] = true;
                        m_heldTime[i] = 0f;
                    }
                    else if (down)
                    {
                        m_heldTime[i] += dt;
                    }
                    else
                    {
                        // A release clears both the unconsumed press and the block.
                        m_press[i] = false;
                        m_blocked[i] = false;
                        m_heldTime[i] = 0f;
                    }
                    m_down[i] = down;
                    m_sinceUsed[i] += dt;
                }

                // Stick and keys add, then are held to unit length: W+D gives (1,1), scaled to
                // about (0.707, 0.707).
                m_analogL = Clamp(pad.ThumbSticks.Left + KeyStick(keys, Keys.W, Keys.S, Keys.A, Keys.D));
                m_analogR = Clamp(pad.ThumbSticks.Right + KeyStick(keys, Keys.NumPad8, Keys.NumPad2, Keys.NumPad4, Keys.NumPad6));
                // A held key forces the trigger to full, whatever the pad reads.
                m_triggerL = keys.IsKeyDown(Keys.Z) ? 1f : pad.Triggers.Left;
                m_triggerR = keys.IsKeyDown(Keys.C) ? 1f : pad.Triggers.Right;
            }
        }

        private static bool AnyDown(KeyboardState keys, Keys[] list)
        {
            for (int k = 0; k < list.Length; k++)
            {
                if (keys.IsKeyDown(list[k]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Stick from four keys, Y up positive.</summary>
        private static Vector2 KeyStick(KeyboardState keys, Keys up, Keys down, Keys left, Keys right)
        {
            return new Vector2((keys.IsKeyDown(right) ? 1f : 0f) - (keys.IsKeyDown(left) ? 1f : 0f),
                (keys.IsKeyDown(up) ? 1f : 0f) - (keys.IsKeyDown(down) ? 1f : 0f));
        }

        private static Vector2 Clamp(Vector2 v)
        {
            float length = v.Length();
            // Keeps direction and only shortens vectors longer than 1.
            return length > 1f ? v / length : v;
        }

        /// <summary>Clears the edges and marks held buttons as used until released.</summary>
        public void ResetState()
        {
            lock (m_lock)
            {
                for (int i = 0; i < ButtonCount; i++)
                {
                    m_pushed[i] = false;
                    m_released[i] = false;
                    m_press[i] = false;
                    // Held buttons stay blocked until released, so a press made before the reset
                    // can't fire after it.
                    m_blocked[i] = m_down[i];
                }
            }
        }

        /// <summary>Blocks input for the given seconds and consumes held presses.</summary>
        public void Pause(float seconds)
        {
            ResetState();
            // Max keeps the longer of the remaining and the requested pause.
            m_pauseTime = Math.Max(m_pauseTime, seconds);
        }

        /// <summary>Start or A on any pad (or the keyboard) makes that pad the master.</summary>
        public bool PollForMasterController()
        {
            // Pads are checked One to Four and the first match wins. The keyboard is checked only
            // after all of them.
            for (PlayerIndex index = PlayerIndex.One; index <= PlayerIndex.Four; index++)
            {
                GamePadState pad = GamePad.GetState(index);
                if (pad.IsConnected && (pad.IsButtonDown(Buttons.Start) || pad.IsButtonDown(Buttons.A)))
                {
                    SetMaster(index);
                    return true;
                }
            }
            KeyboardState keys = Keyboard.GetState();
            if (AnyDown(keys, ButtonKeys[(int)Button.Start]) || AnyDown(keys, ButtonKeys[(int)Button.A]))
            {
                SetMaster(PlayerIndex.One);
                return true;
            }
            return false;
        }

        private void SetMaster(PlayerIndex index)
        {
            m_master = index;
            // Refreshes connection now rather than waiting for the next Update.
            m_padConnected = GamePad.GetState(index).IsConnected;
            ResetState();
        }

        public bool Held(Button button)
        {
            // Ignores m_blocked. Only the Use and Check calls honour it.
            return Active && m_down[(int)button];
        }

        public bool Pushed(Button button)
        {
            return Active && m_pushed[(int)button];
        }

        public bool Depressed(Button button)
        {
            return Active && m_released[(int)button];
        }

        /// <summary>Seconds the button has been down, 0 if up.</summary>
        public float TimeHeld(Button button)
        {
            return Held(button) ? m_heldTime[(int)button] : 0f;
        }

        /// <summary>Consumes the button's press: true once per press.</summary>
        public bool UseButtonPress(Button button)
        {
            int i = (int)button;
            // m_blocked needs no check: ResetState cleared m_press, and a new press needs a
            // release, which also clears the block.
            if (!Active || !m_press[i])
            {
                return false;
            }
            m_press[i] = false;
            m_sinceUsed[i] = 0f;
            return true;
        }

        /// <summary>
        /// Non-consuming. pressOnly: an unconsumed press exists; otherwise: the button
        /// was not used within timeBuffer seconds.
        /// </summary>
        public bool CheckUseButton(Button button, float timeBuffer, bool pressOnly)
        {
            int i = (int)button;
            if (!Active)
            {
                return false;
            }
            if (pressOnly)
            {
                return m_press[i];
            }
            // Doesn't require the button to be down. With timeBuffer 0 this is true whenever the
            // button is not blocked.
            return !m_blocked[i] && m_sinceUsed[i] >= timeBuffer;
        }

        /// <summary>Consumes the press, then repeats every repeatTime seconds while held.</summary>
        public bool UseButton(Button button, float repeatTime)
        {
            int i = (int)button;
            if (!Active || m_blocked[i])
            {
                return false;
            }
            // Fires on the press, then while held each time m_sinceUsed reaches repeatTime. With
            // 0.25, that is at the push, then about every 0.25 s.
            if (m_press[i] || (m_down[i] && m_sinceUsed[i] >= repeatTime))
            {
                m_press[i] = false;
                m_sinceUsed[i] = 0f;
                return true;
            }
            return false;
        }

        /// <summary>Left thumbstick, Y up positive.</summary>
        public Vector2 AnalogL
        {
            get { return Active ? m_analogL : Vector2.Zero; }
        }

        /// <summary>Right thumbstick, Y up positive.</summary>
        public Vector2 AnalogR
        {
            get { return Active ? m_analogR : Vector2.Zero; }
        }

        public float TriggerL
        {
            get { return Active ? m_triggerL : 0f; }
        }

        public float TriggerR
        {
            get { return Active ? m_triggerR : 0f; }
        }

        /// <summary>Right stick, Y flipped when the axis is inverted.</summary>
        public Vector2 LookThirdPerson
        {
            get
            {
                Vector2 look = AnalogR;
                if (InvertThirdPersonAxis)
                {
                    look.Y = -look.Y;
                }
                return look;
            }
        }

        public Vector2 LookThirdPersonDelta
        {
            // Scaled by the last Update's frame time: full right stick at 0.016 s gives (0.016,
            // 0).
            get { return LookThirdPerson * m_frameTime; }
        }

        public void Vibrate(float seconds, float left, float right)
        {
            // Without a connected pad nothing vibrates, even when the keyboard stands in for pad
            // one.
            if (!m_padConnected)
            {
                return;
            }
            float scale = VibrateIntensity;
            // Strength is scaled, then clamped: intensity 2 with 0.6 gives 1.
            GamePad.SetVibration(m_master, MathHelper.Clamp(left * scale, 0f, 1f), MathHelper.Clamp(right * scale, 0f, 1f));
            // The longest request decides when the motors stop, but the latest call's strengths
            // replace earlier ones.
            m_vibrateTime = Math.Max(m_vibrateTime, seconds);
        }

        public void VibrateButtonUse()
        {
            Vibrate(0.1f, 0.1f, 0.2f);
        }

        public void VibrateFailAction()
        {
            Vibrate(0.25f, 0.5f, 0.1f);
        }
    }
}
