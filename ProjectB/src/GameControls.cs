/*
 * Maps actions, indexed by the integer value of ActionIn, onto gamepad and keyboard buttons, and
 * answers per-frame input queries about them using inherited per-button tests. SetButtons builds
 * the default table, and both the constructor and ResetButtons install it into the public
 * ActionButtonSettings field. Each query looks up the action's entry, which is a list of
 * alternative combos, and applies one rule: a combo matches when every button in it passes the
 * per-button test, and the action matches when any combo does. The queries differ in which
 * per-button test they use, whether they stop at the first matching combo, and, for HeldTime, in
 * combining held durations rather than booleans. PadDirectional bypasses the table and reads the
 * four directions directly.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Input class that maps gamepad buttons to actions.
    /// </summary>
    public class GameControls : SingleControllerInput
    {
        /// <summary>
        /// Default time required for a scroll action.
        /// </summary>
        public const float DefaultScrollTime = 0.2f;

        /// <summary>
        /// The button combos required for each action.
        /// </summary>
        public Button[][][] ActionButtonSettings = null;

        /// <summary>
        /// Constructor.
        /// </summary>
        public GameControls()
        {
            // Each instance gets its own freshly built table, so editing one instance's
            // ActionButtonSettings does not affect another.
            ActionButtonSettings = SetButtons();
        }

        /// <summary>
        /// Reset the actions to their default values.
        /// </summary>
        public void ResetButtons()
        {
            // Replaces the whole table with a new default one, discarding any combos a caller
            // changed or swapped in through the public field.
            ActionButtonSettings = SetButtons();
        }

        /// <summary>
        /// Set the default values.
        /// </summary>
        /// <returns></returns>
        private static Button[][][] SetButtons()
        {
            // The outer index is the action's integer value, 0 to 36 here. The middle array lists
            // alternative combos, any one of which triggers the action, and the inner array lists
            // buttons that must all pass together. For example, entry 1 fires on either shoulder
            // alone, and entry 32 fires on any one of four single directions. Entry 28 instead
            // needs both buttons of one pair, such as Up with Left, and entry 36 needs Start and
            // Select together.
            Button[][][] buttonSettings =
            {
                // 0
                new Button[][]
                {
                    new Button[] { Button.Select }
                },
                // 1
                new Button[][]
                {
                    new Button[] { Button.LeftShoulder },
                    new Button[] { Button.RightShoulder }
                },
                // 2
                new Button[][]
                {
                    new Button[] { Button.Start }
                },
                // 3
                new Button[][]
                {
                    new Button[] { Button.Down }
                },
                // 4
                new Button[][]
                {
                    new Button[] { Button.X }
                },
                // 5
                new Button[][]
                {
                    new Button[] { Button.Start }
                },
                // 6
                new Button[][]
                {
                    new Button[] { Button.A }
                },
                // 7
                new Button[][]
                {
                    new Button[] { Button.B }
                },
                // 8
                new Button[][]
                {
                    new Button[] { Button.DPadLeft }
                },
                // 9
                new Button[][]
                {
                    new Button[] { Button.DPadRight }
                },
                // 10
                new Button[][]
                {
                    new Button[] { Button.X }
                },
                // 11
                new Button[][]
                {
                    new Button[] { Button.Y }
                },
                // 12
                new Button[][]
                {
                    new Button[] { Button.DPadRight }
                },
                // 13
                new Button[][]
                {
                    new Button[] { Button.DPadUp }
                },
                // 14
                new Button[][]
                {
                    new Button[] { Button.DPadDown }
                },
                // 15
                new Button[][]
                {
                    new Button[] { Button.DPadLeft }
                },
                // 16
                new Button[][]
                {
                    new Button[] { Button.DPadUp },
                    new Button[] { Button.DPadDown },
                    new Button[] { Button.DPadLeft },
                    new Button[] { Button.DPadRight }
                },
                // 17
                new Button[][]
                {
                    new Button[] { Button.LeftShoulder }
                },
                // 18
                new Button[][]
                {
                    new Button[] { Button.Y }
                },
                // 19
                new Button[][]
                {
                    new Button[] { Button.X }
                },
                // 20
                new Button[][]
                {
                    new Button[] { Button.LeftShoulder },
                    new Button[] { Button.X }
                },
                // 21
                new Button[][]
                {
                    new Button[] { Button.RightShoulder },
                    new Button[] { Button.Y }
                },
                // 22
                new Button[][]
                {
                    new Button[] { Button.RightShoulder },
                    new Button[] { Button.LeftShoulder }
                },
                // 23
                new Button[][]
                {
                    new Button[] { Button.DPadUp },
                    new Button[] { Button.DPadLeft },
                    new Button[] { Button.DPadRight }
                },
                // 24
                new Button[][]
                {
                    new Button[] { Button.KeyboardUp },
                    new Button[] { Button.Up }
                },
                // 25
                new Button[][]
                {
                    new Button[] { Button.KeyboardDown },
                    new Button[] { Button.Down }
                },
                // 26
                new Button[][]
                {
                    new Button[] { Button.KeyboardRight },
                    new Button[] { Button.Right }
                },
                // 27
                new Button[][]
                {
                    new Button[] { Button.KeyboardLeft },
                    new Button[] { Button.Left }
                },
                // 28
                new Button[][]
                {
                    new Button[] { Button.KeyboardUp, Button.KeyboardLeft },
                    new Button[] { Button.Up, Button.Left }
                },
                // 29
                new Button[][]
                {
                    new Button[] { Button.KeyboardUp, Button.KeyboardRight },
                    new Button[] { Button.Up, Button.Right }
                },
                // 30
                new Button[][]
                {
                    new Button[] { Button.KeyboardDown, Button.KeyboardLeft },
                    new Button[] { Button.Down, Button.Left }
                },
                // 31
                new Button[][]
                {
                    new Button[] { Button.KeyboardDown, Button.KeyboardRight },
                    new Button[] { Button.Down, Button.Right }
                },
                // 32
                new Button[][]
                {
                    new Button[] { Button.KeyboardUp },
                    new Button[] { Button.KeyboardLeft },
                    new Button[] { Button.Up },
                    new Button[] { Button.Left }
                },
                // 33
                new Button[][]
                {
                    new Button[] { Button.KeyboardUp },
                    new Button[] { Button.KeyboardRight },
                    new Button[] { Button.Up },
                    new Button[] { Button.Right }
                },
                // 34
                new Button[][]
                {
                    new Button[] { Button.KeyboardDown },
                    new Button[] { Button.KeyboardLeft },
                    new Button[] { Button.Down },
                    new Button[] { Button.Left }
                },
                // 35
                new Button[][]
                {
                    new Button[] { Button.KeyboardDown },
                    new Button[] { Button.KeyboardRight },
                    new Button[] { Button.Down },
                    new Button[] { Button.Right }
                },
                // 36
                new Button[][]
                {
                    new Button[] { Button.Start, Button.Select }
                }
            };

            // Turns any null slot into an empty combo list, so every query sees Length 0 and
            // reports no input, the same result as its own null check.
            for (int s = 0; s < buttonSettings.Length; s++)
            {
                if (buttonSettings[s] == null)
                    buttonSettings[s] = new Button[0][];
            }

            return buttonSettings;
        }

        /// <summary>
        /// Checks if a key event was used by another action.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool Use(ActionIn actionType)
        {
            // The enum value is used directly as an array index, so it must lie within the table's
            // length (37 entries by default), or the lookup throws IndexOutOfRangeException.
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            // An action with no combos never fires. The same guard is repeated at the top of every
            // query below.
            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            bool anyUsed = false;

            // Neither loop breaks early, so every button of every combo gets its UseButtonPress
            // call even after the result is already decided; adding a break would leave the later
            // buttons uncalled.
            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allUsed = true;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // One failing button fails the combo. An empty combo leaves allUsed true and
                    // so counts as used.
                    if (!UseButtonPress(buttons[s]))
                        allUsed = false;
                }

                if (allUsed)
                    anyUsed = true;
            }

            return anyUsed;
        }

        /// <summary>
        /// Checks if a key event was used by another action. Non-consuming.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool CheckUse(ActionIn actionType)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            bool anyUsed = false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allUsed = true;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // This uses the same any-combo, all-buttons rule as Use, but each button goes
                    // through CheckUseButton with a zero time and the flag set to true, instead of
                    // through UseButtonPress.
                    if (!CheckUseButton(buttons[s], 0.0f, true))
                        allUsed = false;
                }

                if (allUsed)
                    anyUsed = true;
            }

            return anyUsed;
        }

        /// <summary>
        /// Checks if key event is still active or not used recently and also increases
        /// the repeat delay.
        /// Key events are used for press type buttons.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool Scroll(ActionIn actionType)
        {
            // Delegates with DefaultScrollTime, which is 0.2f.
            return Scroll(actionType, DefaultScrollTime);
        }

        /// <summary>
        /// Same as scroll but takes a custom action time
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public bool Scroll(ActionIn actionType, float time)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            bool anyUsed = false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allUsed = true;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // This has the same structure as Use, with UseButton receiving the caller's
                    // time for every button. Like Use, it visits every button without stopping
                    // early.
                    if (!UseButton(buttons[s], time))
                        allUsed = false;
                }

                if (allUsed)
                    anyUsed = true;
            }

            return anyUsed;
        }

        /// <summary>
        /// Checks if a action combo is held and not already used. Non-consuming.
        /// </summary>
        /// <param name="actionType"></param>
        /// <param name="timeBuffer"></param>
        /// <returns></returns>
        public bool HeldNotUsed(ActionIn actionType, float timeBuffer)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allHeld = true;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // A button qualifies only if it is held and CheckUseButton passes with the
                    // caller's buffer and the flag set to false. The || skips the CheckUseButton
                    // call for a button that is not held.
                    if (!Held(buttons[s]) ||
                        !CheckUseButton(buttons[s], timeBuffer, false))
                        allHeld = false;
                }

                // Returns on the first combo whose buttons all qualify, so later combos are not
                // examined.
                if (allHeld)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a key combo is held for an action.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool Held(ActionIn actionType)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allHeld = true;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // This calls the Button overload of Held, not this ActionIn overload, so there
                    // is no recursion.
                    if (!Held(buttons[s]))
                        allHeld = false;
                }

                // With entry 32, holding only Left satisfies its fourth single-button combo and
                // returns true here. An empty combo would also return true, since allHeld is never
                // cleared for it.
                if (allHeld)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Get how long (mimimum) the action buttons are held the longest.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public float HeldTime(ActionIn actionType)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return 0;

            float maxHeld = 0;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allHeld = true;

                // Starts at -1 as a not-yet-set marker, so the first button's time is always
                // taken.
                float heldTime = -1;

                // Within a combo, the shortest held time wins, because the combo has been fully
                // held only that long. For example, Up held for 1.5 and Left held for 0.4 gives
                // 0.4 for that combo.
                for (int s = 0; s < buttons.Length; s++)
                {
                    // Keep the soonest release time
                    if (heldTime < 0 || heldTime > TimeHeld(buttons[s]))
                        heldTime = TimeHeld(buttons[s]);
                }

                // Across combos, the longest time wins, starting from 0. If another combo gives
                // 0.9, the result is 0.9 rather than 0.4. An empty combo keeps -1 and never raises
                // the result.
                if (allHeld && maxHeld < heldTime)
                    maxHeld = heldTime;
            }

            return maxHeld;
        }

        /// <summary>
        /// Checks if a key combo for an action is pushed.
        /// A key combo is considered pushed if all of the inputs are still being held 
        /// and one is pressed.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool Pushed(ActionIn actionType)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allHeld = true;

                int pushedCount = 0;

                for (int s = 0; s < buttons.Length; s++)
                {
                    // Both the press state and the hold state are read for every button, so the
                    // combo is judged as a whole.
                    bool pressed = Pushed(buttons[s]);
                    bool held = Held(buttons[s]);

                    if (!held)
                        allHeld = false;

                    if (pressed)
                        pushedCount++;
                }

                // Every button must be held and at least one must be pushed. With Up held from an
                // earlier frame and Left both pushed and held now, the combo {Up, Left} fires;
                // holding both from earlier frames does not. An empty combo never fires here,
                // because pushedCount stays 0.
                if (allHeld && pushedCount >= 1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a key combo for an action is release.
        /// A key combo is considered released if all of the inputs are released or held
        /// and one is released.
        /// </summary>
        /// <param name="actionType"></param>
        /// <returns></returns>
        public bool Depressed(ActionIn actionType)
        {
            Button[][] buttonCombos = ActionButtonSettings[(int)actionType];

            if (buttonCombos == null || buttonCombos.Length == 0)
                return false;

            for (int b = 0; b < buttonCombos.Length; b++)
            {
                Button[] buttons = buttonCombos[b];

                bool allReleased = true;

                int depressedCount = 0;

                for (int s = 0; s < buttons.Length; s++)
                {
                    bool depressed = Depressed(buttons[s]);
                    bool held = Held(buttons[s]);

                    // A button that is neither released this frame nor still held breaks the
                    // combo, since it was let go on an earlier frame.
                    if (!depressed && !held)
                        allReleased = false;

                    if (depressed)
                        depressedCount++;
                }

                // For example, with {Down, Right}, Down still held and Right released now fires.
                // If Down was released on an earlier frame, it is neither depressed nor held, so
                // the combo fails. At least one release this frame is required, so an empty combo
                // never fires.
                if (allReleased && depressedCount >= 1)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Check the pad direct based keys to generate a direction vector.
        /// </summary>
        /// <returns></returns>
        public Vector2 PadDirectional()
        {
            // Starts at zero, and each held direction adds a unit step on its axis.
            Vector2 padDir = new Vector2();

            // Up is negative Y and Down is positive Y, while Right is positive X and Left is
            // negative X.
            if (Held(Button.Up))
                padDir += new Vector2(0.0f, -1.0f);

            if (Held(Button.Down))
                padDir += new Vector2(0.0f, 1.0f);

            if (Held(Button.Right))
                padDir += new Vector2(1.0f, 0.0f);

            if (Held(Button.Left))
                padDir += new Vector2(-1.0f, 0.0f);

            // The vector is not normalized. Opposing directions cancel to zero on their axis, and
            // a diagonal such as Up plus Right gives (1, -1), with a length of about 1.414.
            return padDir;
        }
    }
}
