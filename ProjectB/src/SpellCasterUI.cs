/*
 * Turns per-frame directional button states into a spell slot choice. The distinct directions
 * pressed during one hold are recorded in SpellHoldDirs and merged with AddDirection, so pressing
 * up and then right picks UpRight. A choice is reported for a single frame through SpellSelected,
 * either when the buttons are released or once the hold outlasts MaxHoldTime. After that,
 * NextReady blocks further choices until release or about a second of holding.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class SpellCasterUI
    {
        // Spell Hold Vars
        public static float MaxHoldTime = 0.1f; // seconds

        public float TimeSinceSpellHold;
        public bool SpellSelected;
        public SpellDirections SpellSlotSelected;
        public bool DirectionActive;
        public SpellDirections DirectionHighlighted;

        /// <summary>
        /// False from the moment a choice is made until release or the end of the one-second
        /// lockout.
        /// </summary>
        public bool NextReady = true;

        private Deque<SpellDirections> SpellHoldDirs = new Deque<SpellDirections>(2);

        public SpellCasterUI()
        {

        }

        /// <summary>
        /// Combines the button sets of both directions and maps them back through SpellDir; e.g.
        /// UpLeft plus Right sets up, left and right, which resolves to UpRight.
        /// </summary>
        public SpellDirections AddDirection(SpellDirections a, SpellDirections b)
        {
            bool up = false;
            bool down = false;
            bool left = false;
            bool right = false;

            for (int i = 0; i < 2; i++)
            {
                switch ((i == 0) ? a : b)
                {
                    case SpellDirections.Spell_Up: up = true; break;
                    case SpellDirections.Spell_UpRight: up = true; right = true; break;
                    case SpellDirections.Spell_Right: right = true; break;
                    case SpellDirections.Spell_DownRight: down = true; right = true; break;
                    case SpellDirections.Spell_Down: down = true; break;
                    case SpellDirections.Spell_DownLeft: down = true; left = true; break;
                    case SpellDirections.Spell_Left: left = true; break;
                    case SpellDirections.Spell_UpLeft: left = true; up = true; break;
                }
            }

            return SpellDir(up, down, left, right);
        }

        /// <summary>
        /// Up wins over down and right wins over left when both are held; no buttons gives
        /// Spell_Up, and e.g. up, down and left gives UpLeft.
        /// </summary>
        public SpellDirections SpellDir(bool up, bool down, bool left, bool right)
        {
            SpellDirections dir = SpellDirections.Spell_Up;
            if (up)
            {
                if (right)
                {
                    dir = SpellDirections.Spell_UpRight;
                }
                else if (left)
                {
                    dir = SpellDirections.Spell_UpLeft;
                }
                else
                {
                    dir = SpellDirections.Spell_Up;
                }
            }
            else if (down)
            {
                if (right)
                {
                    dir = SpellDirections.Spell_DownRight;
                }
                else if (left)
                {
                    dir = SpellDirections.Spell_DownLeft;
                }
                else
                {
                    dir = SpellDirections.Spell_Down;
                }
            }
            else if (right)
            {
                dir = SpellDirections.Spell_Right;
            }
            else if (left)
            {
                dir = SpellDirections.Spell_Left;
            }
            return dir;
        }

        public void UpdateSelection(RunTime runTime,
                                    bool up,
                                    bool down,
                                    bool left,
                                    bool right)
        {
            bool active = (up || right || down || left); // directional button active

            SpellDirections curDir = SpellDir(up, down, left, right);

            if (active)
            {
                // A direction is recorded only when it differs from the last one, so holding Up
                // adds it once, while moving Up, Right, Up records three entries.
                if ((SpellHoldDirs.Count == 0) 
                    || (SpellHoldDirs.PeekBack() != curDir))
                {
                    // Std condition
                    SpellHoldDirs.PushBack(curDir);
                }
            }

            // Folds the recorded directions in order. Spell_Up is only a placeholder, because a
            // choice requires at least one entry.
            SpellDirections newDir = SpellDirections.Spell_Up;
            if (SpellHoldDirs.Count > 0)
            {
                newDir = SpellHoldDirs[0];
                for (int i = 1; i < SpellHoldDirs.Count; i++)
                {
                    newDir = AddDirection(newDir, SpellHoldDirs[i]);
                }
            }


            bool spellSelected = false;

            float holdTime = TimeSinceSpellHold;

            // Timing continues while still inside the hold window or during the lockout; otherwise
            // the choice is committed. E.g. with 0.05 s frames, holding Up selects on the fourth
            // frame, once 0.15 exceeds 0.1, and a one-frame tap selects on the frame it is
            // released.
            if (((active) && (holdTime <= MaxHoldTime))
                || (!NextReady))
            {
                holdTime += runTime.FrameTime;
            }
            else
            {
                if (SpellHoldDirs.Count > 0)
                {
                    NextReady = false;
                    spellSelected = true;
                    SpellSlotSelected = newDir;
                    holdTime = 0.0f;
                }
                DirectionActive = false;
                SpellHoldDirs.Clear();
            }

            // After about a second of locked holding, the lock lifts and one second is taken off
            // holdTime, so a held direction selects again roughly every 1.1 s; releasing lifts the
            // lock at once.
            if ((!active) || ((holdTime + runTime.FrameTime) >= 1.0f))
            {
                NextReady = true;
                holdTime = MathUtil.Max(0.0f, holdTime - 1.0f);
            }

            // On release both the recorded directions and the timer start over, so the next press
            // begins a fresh hold.
            if (!active)
            {
                SpellHoldDirs.Clear();
                holdTime = 0.0f;
            }

            TimeSinceSpellHold = holdTime;
            SpellSelected = spellSelected;
        }
    }
}
