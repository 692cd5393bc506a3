/*
 * Runs a town menu overlay with a top-level chooser that leads either to a spell training list or
 * to a tavern, where the player buys food and drink for the ship crew or recruits a new crew
 * member. The constructor builds every sprite and text element once and files each one under a
 * list for its mode. Each frame, Update dispatches on m_mode to one of three update methods; each
 * reads controller input, advances a small state machine, then rewrites the text, tints and cursor
 * target of the elements. Draw renders only the lists for the current mode, plus the shared
 * background and the cursor, and animates the window in, out and on close. Update returns at once
 * while Closed is true, so SwitchModeStart must run first, and SwitchModeEnd sets Closed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace ProjectB
{
    /// <summary>
    /// Keeps all of its UI objects for its whole lifetime. Each frame it only empties and refills
    /// their text buffers and changes tints, scales and Cull flags, instead of creating new
    /// elements.
    /// </summary>
    public class PlazaScreen : GameScenario
    {
        /// <summary>
        /// The mode at the top level. There's only 2 options, but it's written so it can be extended to 3 options.
        /// </summary>
        private enum Modes
        {
            /// <summary>
            /// Select is the top-level chooser, and CrewFind and Academy are the two pages it leads
            /// to. MAX is not a mode but the count used to size the per-mode lists, which are
            /// indexed with (int)m_mode, so any new mode must be added before MAX.
            /// </summary>
            Select,
            CrewFind,
            Academy,
            MAX
        }

        /// <summary>
        /// The sub mode for when in the Academy
        /// </summary>
        private enum SpellMode
        {
            // The player is scrolling down a list of learnable spells.
            SelectSpell,

            // The player is purchasing a spell.
            SpellPurchase,

            // The player is confirming a purchase.
            SpellPurchaseConfirm,
            /// <summary>
            /// MAX only closes the list. UpdateSpellScreen names SelectSpell and SpellPurchase
            /// explicitly and handles every other value, in practice SpellPurchaseConfirm, through
            /// its final else branches.
            /// </summary>
            MAX,
        }

        /// <summary>
        /// The various UI Modes for Crew Purchases
        /// </summary>
        private enum CrewMode
        {
            // Default mode - Player is picking a crew hire mode
            Find,

            // Player is purchasing food/drink
            Drink,
            /// <summary>
            /// DrinkConfirm charges the player when Activate is used, and DrinkDisplay shows the
            /// result. UpdateCrewFind moves from Drink to DrinkConfirm to DrinkDisplay and then
            /// back to Drink, so several purchases can follow one another.
            /// </summary>
            DrinkConfirm,
            DrinkDisplay,

            // Player is to talk to possibly get good crew
            HireTalk,

            // Player is filtering through the possible crew to recruit
            HireView,

            // Player is confirming the new crew member
            HireConfirm,

            // Player is seeing the new crew member.
            HireDisplay,

            /// <summary>
            /// UpdateCrewFind's final else branch handles HireDisplay, so any value not matched
            /// before it, MAX included, behaves like HireDisplay.
            /// </summary>
            MAX
        }

        /// <summary>
        /// Every area in the tavern where a crew may hang around
        /// </summary>
        private enum CrewAreas
        {
            /// <summary>
            /// The order of these members is the index into m_crewHires, m_crewAreasText and the
            /// two static description arrays. UpdateCrewFind also compares m_crewSelectedArea with
            /// the literals 0, 1 and 2 for the Bar, LongTable and Fireplace texts, so reordering
            /// them changes every one of those lookups.
            /// </summary>
            Bar,
            LongTable,
            Fireplace,
            MAX
        }

        // Amount of spells listed at once.
        private const int SpellListCount = 8;

        /// <summary>
        /// The top-level page that is live. Update uses it to choose which update method runs, and
        /// Draw uses it as the index into the per-mode sprite and text lists.
        /// </summary>
        private PlazaScreen.Modes m_mode;

        /// <summary>
        /// The option highlighted on the chooser, kept apart from m_mode. Up and down input changes
        /// it while m_mode stays Select, and it is copied into m_mode only when Activate is used
        /// and the option passed its checks.
        /// </summary>
        private PlazaScreen.Modes m_modeSelect = PlazaScreen.Modes.Academy;

        // menu stuff
        private ScreenText m_selectCrew;

        private ScreenText m_selectAcademy;

        /// <summary>
        /// Both description texts are emptied by UpdateSelectScreen every frame, and only the
        /// highlighted option's branch writes a description back, so the other option shows none.
        /// </summary>
        private ScreenText m_selectCrewDesc;

        private ScreenText m_selectAcademyDesc;

        // spell training
        private SpellMode m_spellMode;

        /// <summary>
        /// Large faint icon drawn behind the selected spell's name in the info column.
        /// UpdateSpellScreen sets its texture to the selected spell's icon on every call.
        /// </summary>
        private ScreenSprite m_spellHighlighted;

        private ScreenText m_spellTitle;

        private ScreenText m_spellDescriptionName;

        private ScreenText m_spellDescriptionKnown;

        private ScreenText m_spellDescription;

        /// <summary>
        /// Resting scale of each spell-list row. The selected row lerps toward this value with its
        /// height multiplied by 1.2, and every other row lerps back to it.
        /// </summary>
        private Vector2 SpellListTextScale = new Vector2(0.4f, 0.06f);

        /// <summary>
        /// m_spellList and m_spellListIcon are parallel lists of SpellListCount rows, both filled
        /// in the constructor. Row k of one always belongs with row k of the other.
        /// </summary>
        private List<ScreenText> m_spellList;

        private List<ScreenSprite> m_spellListIcon;

        /// <summary>
        /// Absolute index into the combined spell order. Indexes below the known-spell count are
        /// known spells; the rest index into the unknown list once that count is subtracted.
        /// UpdateSpellScreen clamps it to between 0 and TotalSpellCount − 1 before storing it.
        /// </summary>
        private int m_spellSelected;

        private ScreenText m_spellPurchasePrice;

        private ScreenText m_spellPurchaseCredit;

        private ScreenText m_spellPurchaseConfirm;

        // Crew
        private CrewMode m_crewMode;

        private ScreenText m_tradeCrewName;

        private ScreenText m_tradeCrewGold;

        private ScreenText m_tradeCrewStatText;

        private ScreenText m_tradeCrewStatNameText;

        private ScreenText m_tradeCrewHireConfirmText;

        /// <summary>
        /// One text row per tavern area, sized by CrewAreas.MAX so that it lines up index for index
        /// with m_crewHires.
        /// </summary>
        private ScreenText[] m_crewAreasText = new ScreenText[(int)CrewAreas.MAX];

        private ScreenText m_drinkAreaText;

        /// <summary>
        /// Both flags are set back to true only when GenerateCrewHires regenerates the recruits. A
        /// town visit therefore allows one food purchase and then one drink purchase, with food
        /// used up first.
        /// </summary>
        private bool m_drinkAvailable = true;

        private bool m_foodAvailable = true;

        private ScreenText m_crewTitle;

        private ScreenText m_crewTalk;

        private ScreenText m_tradeCrewLikes;

        private ScreenText m_tradeCrewDislikes;

        /// <summary>
        /// Section index of the town the current recruits were rolled for. GenerateCrewHires
        /// compares it with the current town to decide whether to roll a new set.
        /// </summary>
        private int m_crewSector;

        /// <summary>
        /// One recruit slot. A default-initialised entry has Initialized false, which
        /// GenerateCrewHires uses to detect that nothing has been rolled yet. Because this is a
        /// struct, a copy taken from m_crewHires is independent, so any change that must persist is
        /// written through a ref or straight into the array element.
        /// </summary>
        private struct CrewHire
        {
            public CrewMember Crew;
            public bool Initialized;
            public bool Hired;
            public bool TalkSuccess;
            /// <summary>
            /// Rolls the base crew member from the seed and the names already used by the crew,
            /// then clears the hire and talk flags. The area's stats are added afterwards by
            /// GenerateCrewHire.
            /// </summary>
            public CrewHire(List<string> curNames, int seed)
            {
                Crew = CrewMember.GenerateRandom(seed, curNames, 5, 5);
                Initialized = true;
                Hired = false;
                TalkSuccess = false;
            }
        }

        /// <summary>
        /// Indexed by CrewAreas. m_crewSelectedArea picks the slot that the hire states display and
        /// act on.
        /// </summary>
        private CrewHire[] m_crewHires = new CrewHire[(int)CrewAreas.MAX];
        private int m_crewSelectedArea;

        /// <summary>
        /// True while the cursor is on the food and drink row above the three areas.
        /// m_crewSelectedArea stays 0 while this is true, because that row can only be reached by
        /// moving up from area 0.
        /// </summary>
        private bool m_drinkSelect;

        // State
        private float m_blinkTime;

        /// <summary>
        /// Open-animation progress from 0 to 1. Both Update and Draw advance it each frame: Update
        /// by seven times the frame time and Draw by six times. Together that is about 0.217 per
        /// frame at a frame time of 1/60, so full size takes five frames. While Paused, Draw lowers
        /// it toward 0 instead.
        /// </summary>
        private float m_scaleIn;

        /// <summary>
        /// Recomputed in Update as 0.9 plus 0.1 times the sine of GameTime × 2π, so it swings
        /// between 0.8 and 1.0 once per unit of GameTime.
        /// </summary>
        private float m_blinkyAlpha;

        /// <summary>
        /// InnerWindow is parented to BGWindow, and nearly every page element is parented to
        /// InnerWindow. Moving or scaling BGWindow in Draw therefore carries the whole menu with
        /// it.
        /// </summary>
        public ScreenSprite InnerWindow;

        public ScreenSprite BGWindow;

        /// <summary>
        /// Resting centre and size of the background once the window is fully open. Draw blends the
        /// position from (0.5, 1.0), the bottom centre, toward BackgroundPosition as the open
        /// progress rises.
        /// </summary>
        private readonly Vector2 BackgroundPosition = new Vector2(0.5f, 0.5f);

        private readonly Vector2 BackgroundScale = new Vector2(0.8f, 0.8f);

        private Vector2 BackGroundOffset = new Vector2(0.005f, -0.01f);

        private List<ScreenSprite> m_screenSpritesAll = new List<ScreenSprite>(40);

        /// <summary>
        /// Draw renders these per-mode lists, each indexed by (int)m_mode, in the order back,
        /// normal sprites, text, front.
        /// </summary>
        private List<ScreenSprite>[] m_screenSpritesFront = new List<ScreenSprite>[(int)Modes.MAX];

        private List<ScreenSprite>[] m_screenSprites = new List<ScreenSprite>[(int)Modes.MAX];

        private List<ScreenSprite>[] m_screenSpritesBack = new List<ScreenSprite>[(int)Modes.MAX];

        private List<ScreenSprite> m_screenSpritesAllFront = new List<ScreenSprite>(40);

        private List<ScreenText>[] m_screenText = new List<ScreenText>[(int)Modes.MAX];

        /// <summary>
        /// Starts true, so Update does nothing until SwitchModeStart opens the screen.
        /// </summary>
        public bool Closed = true;

        private Cursor m_cursor;

        /// <summary>
        /// The chooser's Deactivate sets this to 1.5, three times CloseHoldTime. Update sees that
        /// as a completed hold and closes the screen in the same frame. Draw also reads the value
        /// to shake the window and drop it downward.
        /// </summary>
        private float m_closeHoldtime = 0f;
        private const float CloseHoldTime = 0.5f;

        // Avoiding Garbage Generation
        static string[] CrewAreaDescriptions = new string[]
        {
                             "Investigate shouting in the back corner.",
                             "Join debates around the longtable.",
                             "Check out chatter near the fireplace.",
        };

        /// <summary>
        /// Shown in place of CrewAreaDescriptions when UpdateCrewFind finds it is not night. Both
        /// arrays must keep the CrewAreas order and length, because both are indexed by area.
        /// </summary>
        static string[] CrewAreaEmptyDescriptions = new string[]
        {
                             "Investigate the dark back corner.",
                             "Head over to the longtable.",
                             "Check out the fireplace."
        };

        // Sound
        Handle<string> m_paperRuffleSnd;
        Handle<string> m_writeSnd;
        /// <summary>
        /// Name shown on the confirmation step after a purchase. UpdateSpellScreen sets it when a
        /// spell is learned and reads it while in SpellPurchaseConfirm.
        /// </summary>
        string m_lastSpellNameLearned = "";

        private const Button ButtonActivate = Button.A;
        private const Button ButtonDeactivate = Button.B;

        /// <summary>
        /// Builds the whole UI tree once. BGWindow and InnerWindow go into the always-drawn list,
        /// and each page's texts and sprites go into the list for its mode, so Draw can select a
        /// page by mode index alone.
        /// </summary>
        public PlazaScreen(GameManager game, World world) : base(game)
        {
            // Sound handles are registered by string once here and reused afterwards.
            // m_paperRuffleSnd plays on open and close, and m_writeSnd plays while the cursor
            // moves quickly.
            m_paperRuffleSnd = game.Strings.Add("snd_paper");
            m_writeSnd = game.Strings.Add("snd_paper");

            FontGroup textFont = Palette.Font;

            // An array of lists starts with every slot null, so each per-mode slot needs its own
            // list before anything is added to it.
            for (int i = 0; i < (int)Modes.MAX; i++)
            {
                m_screenSpritesFront[i] = new List<ScreenSprite>(40);
                m_screenSprites[i] = new List<ScreenSprite>(40);
                m_screenSpritesBack[i] = new List<ScreenSprite>(40);
                m_screenText[i] = new List<ScreenText>(40);
            }
            m_cursor = new Cursor();

            // The background uses a centre origin, so the scaling applied in Draw grows and
            // shrinks it about its middle.
            ScreenSprite sprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_ship"));
            sprite.Position = BackgroundPosition;
            sprite.Scale = BackgroundScale;
            sprite.Depth = 1.0f;
            sprite.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesAll.Add(sprite);

            this.BGWindow = sprite;

            // InnerWindow sits inside the background at (0.05, 0.1) with Cull set, and it is the
            // parent of almost every page element.
            sprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            sprite.Position = new Vector2(0.05f, 0.1f);
            sprite.Scale = new Vector2(0.9f, 0.8f);
            sprite.Depth = 1.0f;
            sprite.Cull = true;
            m_screenSpritesAll.Add(sprite);
            sprite.Parent = BGWindow;

            this.InnerWindow = sprite;

            // Each chooser option is a title plus a description line below it. The description is
            // 0.6 times the title's height and sits three quarters of the title height lower: for
            // Academy that is 0.3333 + 0.12 × 0.75 = 0.4233.
            ScreenText text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.12f);
            text.Position = new Vector2(0.4f, 0.3333f);
            text.Text.Append("Academy");
            m_screenText[(int)Modes.Select].Add(text);
            text.Parent = InnerWindow;
            m_selectAcademy = text;
            {
                // Inside the block, text is reassigned to the new description, so the field
                // assigned after the block receives the description and not the title.
                ScreenText origText = text;
                text = new ScreenText(textFont);
                text.Alignment = ScreenText.Justification.Center;
                text.Scale = new Vector2(1.0f, 0.6f) * origText.Scale;
                text.Position = origText.Position + new Vector2(0.0f, origText.Scale.Y * 0.75f);
                text.Tint = Palette.Description;
                m_screenText[(int)Modes.Select].Add(text);
            }
            text.Parent = InnerWindow;
            m_selectAcademyDesc = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.12f);
            // Tavern title placed at (0.666, 0.6666), diagonally below the Academy title, so its
            // description lands at 0.6666 + 0.09 = 0.7566.
            text.Position = new Vector2(0.666f, 0.6666f);
            text.Text.Append("Tavern");
            m_screenText[(int)Modes.Select].Add(text);
            text.Parent = InnerWindow;
            m_selectCrew = text;
            {
                ScreenText origText = text;
                text = new ScreenText(textFont);
                text.Alignment = ScreenText.Justification.Center;
                text.Scale = new Vector2(1.0f, 0.6f) * origText.Scale;
                text.Position = origText.Position + new Vector2(0.0f, origText.Scale.Y * 0.75f);
                text.Tint = Palette.Description;
                m_screenText[(int)Modes.Select].Add(text);
            }
            text.Parent = InnerWindow;
            m_selectCrewDesc = text;


            // Mostly transparent, horizontally flipped picture anchored at the background's
            // bottom-left corner through an origin of (0, 1). The crew page receives an identical
            // sprite at the end of the constructor.
            sprite = new ScreenSprite(new Handle<Texture2D>("ui_market_crew"));
            sprite.Position = new Vector2(0, 1);
            sprite.Origin = new Vector2(0, 1);
            sprite.Effect = SpriteEffects.FlipHorizontally;
            sprite.Scale = new Vector2(0.5625f, 1) * 0.7f;
            sprite.Tint = new Color(0.2f, 0f, 0f, 0.1f);
            sprite.Depth = 0.9f;
            sprite.Parent = BGWindow;
            m_screenSpritesBack[(int)Modes.Select].Add(sprite);

            // Spell Selection
            m_spellSelected = 0;
            // Icon size before halving. It is halved to (0.028125, 0.05) before the list icons are
            // created.
            Vector2 listScale = new Vector2(0.056250f, 0.1f);

            float spellRight = 0.2f;
            float spellInfoRight = 0.75f;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.5f, 0.06f);
            text.Position = new Vector2(spellInfoRight, 0.05f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            text.Text.Append("Academy Hall");
            text.Tint = Palette.Title;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellTitle = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.08f);
            text.Position = new Vector2(spellRight, 0.3f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellDescriptionName = text;

            // Placed at the spell name's position with a centre origin, so the large icon sits
            // behind the name. CorrectAspect is set on this sprite only.
            ScreenSprite spellHighlightedPull = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            spellHighlightedPull.Position = m_spellDescriptionName.Position;
            spellHighlightedPull.Origin = new Vector2(0.5f, 0.5f);
            spellHighlightedPull.Scale = new Vector2(0.2f, 0.2f);
            spellHighlightedPull.CorrectAspect = true;
            spellHighlightedPull.Depth = 0.9f;
            spellHighlightedPull.Parent = InnerWindow;
            spellHighlightedPull.Tint = new Color(1, 1, 1, 0.1f);

            m_screenSpritesBack[(int)Modes.Academy].Add(spellHighlightedPull);
            m_spellHighlighted = spellHighlightedPull;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.05f);
            text.Position = new Vector2(spellRight, 0.35f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellDescriptionKnown = text;

            // Left-aligned body text starting at x 0.075. UpdateSpellScreen clears and refills it
            // on every call, so its contents here are replaced each time the Academy page updates.
            text = new ScreenText(textFont);
            text.Scale = new Vector2(0.25f, 0.25f);
            text.Position = new Vector2(spellRight - 0.125f, 0.55f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            text.Text.AppendLine("WHAT");
            text.Text.AppendLine("WHAT");
            text.Text.AppendLine("WHAT");
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellDescription = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.14f);
            text.Position = new Vector2(spellInfoRight, 0.3f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellPurchaseCredit = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.12f);
            text.Position = new Vector2(spellInfoRight, 0.45f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellPurchasePrice = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.07f);
            text.Position = new Vector2(spellInfoRight, 0.6f);
            text.Depth = 0.9f;
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Academy].Add(text);
            m_spellPurchaseConfirm = text;

            m_spellList = new List<ScreenText>(SpellListCount);
            m_spellListIcon = new List<ScreenSprite>(SpellListCount);

            // Rows are spread between y 0.2 and 0.8. The step is (1 − 2 × 0.2) / 8 = 0.075, so row
            // 0 sits at 0.2 and row 7 at 0.725.
            Vector2 ListTextLeft = new Vector2(0.5f, 0.2f);
            Vector2 ListTextDistance = new Vector2(0.0f, (1.0f - ListTextLeft.Y * 2.0f) / SpellListCount);
            for (int i = 0; i < SpellListCount; ++i)
            {
                text = new ScreenText(textFont);
                text.Scale = SpellListTextScale;
                // Names are right-justified at x 0.5, so they end where the icon column begins.
                text.Alignment = ScreenText.Justification.Right;
                text.Position = ListTextLeft + ListTextDistance * i;
                text.Depth = 0.9f;
                text.Parent = InnerWindow;
                text.Text.Append("HI");
                m_screenText[(int)Modes.Academy].Add(text);
                m_spellList.Add(text);
            }

            // Icons start half an icon width to the right of the text edge, at x 0.528125, with a
            // top-left origin and the same 0.075 row step. Icon k therefore lines up with row k of
            // m_spellList.
            listScale *= 0.5f;
            ListTextLeft += new Vector2(listScale.X, 0.0f);
            for (int i = 0; i < SpellListCount; ++i)
            {
                spellHighlightedPull = new ScreenSprite(new Handle<Texture2D>("tl_white"));
                spellHighlightedPull.Position = ListTextLeft + ListTextDistance * i;
                spellHighlightedPull.Origin = new Vector2(0.0f, 0.0f);
                spellHighlightedPull.Scale = listScale;
                spellHighlightedPull.Depth = 0.9f;
                spellHighlightedPull.Parent = InnerWindow;

                m_screenSpritesBack[(int)Modes.Academy].Add(spellHighlightedPull);
                m_spellListIcon.Add(spellHighlightedPull);
            }

            // Crew Screen
            text = new ScreenText(textFont);
            // These two texts take the recruit's stat lines; DisplayCrewStats decides which of
            // them receives labels and which receives values.
            text.Position = new Vector2(0.25f, 0.25f);
            text.Scale = new Vector2(0.5f, 0.5f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewStatText = text;
            text = new ScreenText(textFont);
            text.Position = new Vector2(0.6f, 0.25f);
            text.Scale = new Vector2(0.5f, 0.5f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewStatNameText = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.45f, 0.1f);
            text.Scale = new Vector2(0.5f, 0.12f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewName = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.45f, 0.18f);
            text.Scale = new Vector2(0.5f, 0.07f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewGold = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Left;
            text.Position = new Vector2(0.25f, 0.78f);
            text.Scale = new Vector2(0.5f, 0.12f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewLikes = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Left;
            text.Position = new Vector2(0.25f, 0.88f);
            text.Scale = new Vector2(0.5f, 0.12f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewDislikes = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.65f);
            text.Scale = new Vector2(0.5f, 0.13f);
            text.Parent = InnerWindow;
            text.Text.Append("Hire");
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_tradeCrewHireConfirmText = text;

            // The food and drink row sits at y 0.30, and the three area rows follow at 0.45, 0.60
            // and 0.75 in CrewAreas order.
            float textDistance = 0.15f;
            float textY = 0.30f;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.5f, textY);
            text.Scale = new Vector2(0.5f, 0.10f);
            text.Parent = InnerWindow;
            text.Text.Append("Gather your crew for a round.");
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_drinkAreaText = text;

            textY += textDistance;
            for (int i = 0; i < (int)CrewAreas.MAX; ++i)
            {
                text = new ScreenText(textFont);
                text.Alignment = ScreenText.Justification.Center;
                text.Position = new Vector2(0.5f, textY);
                textY += textDistance;
                text.Scale = new Vector2(0.5f, 0.10f);
                text.Parent = InnerWindow;
                // The starting text is the busy description. UpdateCrewFind rewrites each row
                // every frame while on the Find page.
                text.Text.Append(CrewAreaDescriptions[i]);
                m_screenText[(int)Modes.CrewFind].Add(text);
                m_crewAreasText[i] = text;
            }

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.5f, 0.075f);
            text.Scale = new Vector2(0.5f, 0.10f);
            text.Parent = InnerWindow;
            text.Text.Append("Tavern");
            text.Tint = Palette.Title;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_crewTitle = text;

            text = new ScreenText(textFont);
            text.Alignment = ScreenText.Justification.Center;
            // Shares y 0.30 with the food and drink row. That row and the area rows are culled
            // whenever the crew page leaves Find, which leaves this talk text the space.
            text.Position = new Vector2(0.5f, 0.30f);
            text.Scale = new Vector2(0.9f, 0.17f);
            text.Parent = InnerWindow;
            text.Text.Append("");
            text.Tint = Palette.Description;
            m_screenText[(int)Modes.CrewFind].Add(text);
            m_crewTalk = text;

            sprite = new ScreenSprite(new Handle<Texture2D>("ui_market_crew"));
            sprite.Position = new Vector2(0, 1);
            sprite.Origin = new Vector2(0, 1);
            sprite.Effect = SpriteEffects.FlipHorizontally;
            sprite.Scale = new Vector2(0.5625f, 1) * 0.7f;
            sprite.Tint = new Color(0.2f, 0f, 0f, 0.1f);
            sprite.Depth = 0.9f;
            sprite.Parent = BGWindow;
            m_screenSpritesBack[(int)Modes.CrewFind].Add(sprite);
        }

        /// <summary>
        /// Runs only while the screen is open. It advances the timers, runs the update method for
        /// the current page, checks for a close request, and then moves the cursor. The page checks
        /// are not a single else chain, so a page entered from the chooser this frame is also
        /// updated in this frame.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            if (Closed)
                return;

            float gameTime = runTime.FrameTime;

            // blinkers
            float timeScale = (gameTime * 7.0f);
            // Progress is clamped at 1 rather than allowed to pass it.
            if ((m_scaleIn + timeScale) < 1.0f)
                m_scaleIn += timeScale;
            else
                m_scaleIn = 1.0f;

            float newBlinkTime = m_blinkTime + gameTime;
            // Wraps to zero instead of subtracting 2, so any overshoot past 2.0 is dropped.
            if (newBlinkTime > 2.0f)
            {
                m_blinkTime = 0.0f;
            }
            else
            {
                m_blinkTime = newBlinkTime;
            }

            // Top level at academy or crew selection modes
            if (m_mode == PlazaScreen.Modes.Select)
                UpdateSelectScreen(runTime);

            // Academy tutoring
            if (m_mode == PlazaScreen.Modes.Academy)
                UpdateSpellScreen(runTime, Game.World);

            // Crew mode
            else if (m_mode == PlazaScreen.Modes.CrewFind)
                UpdateCrewFind(Game.World, false);

            World world = this.Game.World;
            world.DOF.LerpDOF(true, 500, 0.0f, 1.0f);

            // Blinky Shader
            m_blinkyAlpha = MathUtil.Sin(runTime.GameTime * MathHelper.TwoPi) * .1f + .9f;

            // This is reached in the same frame that the chooser's Deactivate stores 1.5, because
            // UpdateSelectScreen has already run above. The other pages never change this value.
            if (m_closeHoldtime >= CloseHoldTime)
            {
                SwitchModeEnd(this.Game.RunTime);
            }

            // Cursor
            m_cursor.SetParentValues(InnerWindow);
            m_cursor.Update(runTime);
            // The average cursor velocity is clamped to 0–1 and used as the volume. Below 0.1 the
            // sound is not started, so small drifts stay silent.
            float cursorSpeed = MathUtil.Saturate(m_cursor.VelocityAvg.Length());
            if (cursorSpeed > 0.1f)
            {
                Game.Sounds.PlaySound(m_writeSnd, 0, true);
                Game.Sounds.SetVolume(m_writeSnd, cursorSpeed);
            }

        }

        /// <summary>
        /// Handles the chooser. Up highlights Academy and down highlights the tavern. The
        /// highlighted title grows toward 1.2 times the base scale while the other shrinks back,
        /// each lerping by four times the frame time per frame. Activate switches page only if the
        /// highlighted option is selectable. Deactivate resets the highlight and requests a close.
        /// </summary>
        public void UpdateSelectScreen(RunTime runTime)
        {
            if (Game.Controller.Use(ActionIn.SelectUpOrLeft))
            {
                m_modeSelect = PlazaScreen.Modes.Academy;
            }
            else if (Game.Controller.Use(ActionIn.SelectDownOrRight))
            {
                m_modeSelect = PlazaScreen.Modes.CrewFind;
            }

            Color textColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            // academyPos and crewPos are used as target Scale values for the two titles. The
            // highlighted one becomes (0.36, 0.144) and the other stays at (0.3, 0.12).
            Vector2 academyDirPos = new Vector2(0.3f, 0.12f);

            Vector2 academyPos = academyDirPos;
            Vector2 crewPos = academyDirPos;

            Town town = Game.World.CurrentSector.Town;

            bool sameFaction = town.Faction == this.Game.World.Player.Faction;

            // night is true when NightIntensity is below 0.1. The Academy can be entered only when
            // the town's faction matches the player's and night is true.
            bool night = Game.World.EnvironmentSystem.NightIntensity < 0.1f;

            bool select = true;

            // Both descriptions are emptied first, and only the branch for the highlighted option
            // writes one back.
            m_selectCrewDesc.Text.Length = 0;
            m_selectAcademyDesc.Text.Length = 0;
            float timeScale = runTime.FrameTime * 4.0f;
            switch (m_modeSelect)
            {
                case PlazaScreen.Modes.Select:
                    m_selectAcademy.Tint = Palette.Inactive;
                    m_selectCrew.Tint = Palette.Inactive;
                    m_cursor.SetNormal(new Vector2(0.5f, 0.8f), Cursor.CursorType.Look);
                    break;

                case PlazaScreen.Modes.Academy:
                    academyPos *= 1.2f;
                    m_selectCrew.Tint = Palette.Inactive;
                    m_cursor.SetNormal(m_selectAcademy.Position, Cursor.CursorType.Look);
                    // The faction check comes first, so a player from another faction sees the
                    // closed message whatever the time.
                    if (!sameFaction)
                    {
                        m_selectAcademyDesc.Text.Append("This academy is closed to outsiders.");
                        select = false;
                        m_selectAcademy.Tint = Palette.Disabled;
                    }
                    else if (!night)
                    {
                        m_selectAcademyDesc.Text.Append("The academy is open during the day.");
                        m_selectAcademy.Tint = Palette.Disabled;
                        select = false;
                    }
                    else
                    {
                        m_selectAcademy.Tint = textColor;
                        m_selectAcademyDesc.Text.Append("Continue your training.");
                    }
                    break;

                case PlazaScreen.Modes.CrewFind:
                    crewPos *= 1.2f;
                    m_selectAcademy.Tint = Palette.Inactive;
                    m_cursor.SetNormal(m_selectCrew.Position, Cursor.CursorType.Look);
                    m_selectCrew.Tint = textColor;
                    m_selectCrewDesc.Text.Append("Socialize and rest.");
                    break;
            }

            // A lerp factor of four times the frame time moves each title by a fixed fraction of
            // the remaining gap each frame, about 6.7 percent at a frame time of 1/60.
            m_selectAcademy.Scale = Vector2.Lerp(m_selectAcademy.Scale, academyPos, timeScale);
            m_selectCrew.Scale = Vector2.Lerp(m_selectCrew.Scale, crewPos, timeScale);

            // The non-short-circuit & means Use(Activate) is called even when the option is not
            // selectable.
            if (Game.Controller.Use(ActionIn.Activate) & select)
            {
                if (m_modeSelect != Modes.Select)
                {
                    m_mode = m_modeSelect;
                }
            }

            // Deactivate stores three times CloseHoldTime, which Update treats as a completed
            // hold, closing the screen in the same frame. Any frame without Deactivate sets the
            // value back to 0.
            if (Game.Controller.Use(ActionIn.Deactivate))
            {
                // Reset back to the right place
                m_modeSelect = PlazaScreen.Modes.Academy;
                m_mode = PlazaScreen.Modes.Select;
                m_closeHoldtime = CloseHoldTime * 3.0f;
            }
            else
            {
                m_closeHoldtime = 0.0f;
            }
        }

        /// <summary>
        /// Builds the spell page each frame. The list shows up to SpellListCount rows from a window
        /// into the known spells followed by the unknown spells, and the row matching
        /// m_spellSelected is highlighted and becomes sel. Input then moves the selection or steps
        /// through SelectSpell, SpellPurchase and SpellPurchaseConfirm. Finally the info column is
        /// rebuilt from sel, the cost, and the player's credit and training slots.
        /// </summary>
        public void UpdateSpellScreen(RunTime runTime, World world)
        {
            PlayerInstance player = world.Player;
            SpellCaster playerCaster = player.Character.SpellCaster;
            // Known spells take the indexes below SpellsKnown.Count in the combined order, so this
            // tells whether the highlighted entry is already learned. It is worked out before this
            // frame's scroll input.
            bool spellLearned = m_spellSelected < playerCaster.SpellsKnown.Count;

            Color textColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            // The highlight colour is the select colour with its red and blue channels swapped.
            Color textHighlight = new Color(textColor.B, textColor.G, textColor.R, textColor.A);
            Color textColorFaded = textColor;
            Color textColorUnknown = Palette.Inactive;
            Color textColorUnknownFaded = new Color(textColorUnknown.B, textColorUnknown.G, textColorUnknown.R, textColorUnknown.A);

            int check = m_spellSelected;

            // The window starts four rows above the selection and is clamped to the valid range,
            // so once the selection passes index 3 it sits on the fifth row. Example: a selection
            // of 6 starts the window at 2, which puts the selection on row 4.
            int i = check - 4;

            i = MathUtil.Clamp(i, 0, playerCaster.TotalSpellCount - 1);
            int pos = i;

            SpellManager spellMan = Game.World.SpellMan;

            // sel starts as the first known spell, so at least one known spell must exist. It is
            // replaced by whichever listed row matches the selection.
            Spell sel = spellMan.Spell(playerCaster.SpellsKnown[0]);

            Vector2 cursorPos = new Vector2(0.5f, 0.5f);

            Vector2 selectedTextScale = SpellListTextScale * new Vector2(1, 1.2f);

            float timeScale = runTime.FrameTime * 4.0f;
            // Draw the list of spells
            bool anyFound = false;
            // Known spells
            int section = 0;
            // pos counts absolute indexes while section counts screen rows. The loop stops at the
            // end of the known list or when every row is filled.
            for (int known = i; known < playerCaster.SpellsKnown.Count && section < SpellListCount; ++section, ++known)
            {
                Spell item = spellMan.Spell(playerCaster.SpellsKnown[known]);

                m_spellList[section].Text.Length = 0;
                m_spellList[section].Text.Append(item.SpellName);
                m_spellList[section].Tint = textColorUnknownFaded;
                m_spellListIcon[section].Texture = item.Icon;
                m_spellListIcon[section].Cull = false;

                if (pos != check)
                {
                    m_spellList[section].Scale = Vector2.Lerp(m_spellList[section].Scale, SpellListTextScale, timeScale);
                    m_spellList[section].Tint = textColorUnknownFaded;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)textColorUnknownFaded.A);
                }
                else
                {
                    // anyFound is set only when the selection is a known spell. That later picks
                    // the Look cursor; a selected unknown spell gets the Edit cursor instead.
                    anyFound = true;
                    sel = item;
                    cursorPos = m_spellListIcon[section].Position;
                    m_spellList[section].Scale = Vector2.Lerp(m_spellList[section].Scale, selectedTextScale, timeScale);
                    m_spellList[section].Tint = textHighlight;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)textColor.A);
                }
                ++pos;
            }

            // Converts the window start into an index into the unknown list. With 3 known spells
            // and a window start of 5, the known loop draws nothing and the unknown list starts at
            // 2. With a start of 1, known spells 1 and 2 fill two rows and the unknown list starts
            // at 0.
            i = MathUtil.Max(i - playerCaster.SpellsKnown.Count, 0);

            // Unknown Spells
            for (int unknown = i; unknown < playerCaster.SpellsUnknown.Count && section < SpellListCount; ++unknown, ++section)
            {
                Spell item = spellMan.Spell(playerCaster.SpellsUnknown[unknown]);

                m_spellList[section].Text.Length = 0;
                m_spellList[section].Text.Append(item.SpellName);
                m_spellListIcon[section].Texture = item.Icon;
                m_spellListIcon[section].Cull = false;

                if (pos != check)
                {
                    m_spellList[section].Scale = Vector2.Lerp(m_spellList[section].Scale, SpellListTextScale, timeScale);
                    m_spellList[section].Tint = textColorUnknown;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)textColorUnknown.A);
                }
                else
                {
                    sel = item;
                    cursorPos = m_spellListIcon[section].Position;
                    m_spellList[section].Scale = Vector2.Lerp(m_spellList[section].Scale, selectedTextScale, timeScale);
                    m_spellList[section].Tint = textColorFaded;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)textColorFaded.A);
                }
                ++pos;
            }

            // Clean up rest of display for weird lists
            for (; section < SpellListCount; ++section)
            {
                // When there are fewer spells than rows, the remaining rows get empty text and
                // culled icons, so entries from a longer list do not linger.
                m_spellList[section].Text.Length = 0;
                m_spellListIcon[section].Cull = true;
            }

            // grab skills
            int spellSkillsAvail = player.Character.SpellsReadyToLearn;

            // The base cost depends on how many spells are already known and on the captain's
            // science bonus, and targeted spells cost more. For a base of 100, an ally spell costs
            // 150 and a foe spell 200, while a self spell keeps the base.
            int spellCost = GameValues.SpellCost(player.Character.SpellCaster.SpellsKnown.Count, player.Character.CaptainScienceBonus);
            if (sel.Targets == TargetableGroup.Allies)
            {
                spellCost = (int)(spellCost * 1.5f);
            }
            else if (sel.Targets == TargetableGroup.Foe)
            {
                spellCost *= 2;
            }

            int playerCredit = player.Character.Credit;
            // A purchase needs both enough credit and at least one training slot from
            // SpellsReadyToLearn.
            bool creditValid = player.Character.CreditValid(spellCost) && spellSkillsAvail > 0;

            if (m_spellMode == SpellMode.SelectSpell)
            {
                // In SelectSpell, Activate opens the purchase step only for a spell not yet
                // learned. Deactivate returns to the chooser and leaves the spell sub-mode at
                // SelectSpell.
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    if (spellLearned)
                    {
                        Game.Controller.VibrateFailAction();
                    }
                    else
                    {
                        // Open purchase menu
                        Game.Controller.VibrateButtonUse();
                        m_spellMode = PlazaScreen.SpellMode.SpellPurchase;
                    }
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    // close
                    Game.Controller.VibrateButtonUse();
                    m_mode = PlazaScreen.Modes.Select;
                }
                else
                {
                    // Scrolling only changes the local check; it is clamped and stored after the
                    // state machine has run.
                    if (Game.Controller.Scroll(ActionIn.SelectDown))
                    {
                        Game.Controller.VibrateButtonUse();
                        // Move selector
                        ++check;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectUp))
                    {
                        // Move selector
                        Game.Controller.VibrateButtonUse();
                        --check;
                    }
                }
            }
            else if (m_spellMode == SpellMode.SpellPurchase)
            {
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    // Learning and paying use sel and spellCost as computed at the top of this
                    // call, before this frame's input. The listing drawn this frame is not rebuilt
                    // afterwards.
                    if (creditValid)
                    {
                        Game.Controller.VibrateButtonUse();
                        // buy spell
                        m_spellMode = PlazaScreen.SpellMode.SpellPurchaseConfirm;
                        player.Character.SpellCaster.LearnSpell(sel.SpellType);
                        player.Character.Credit -= spellCost;
                        m_lastSpellNameLearned = sel.SpellName;

                        // play awesome sound
                        world.SoundWorld.PlayLevelUp = true;
                        world.SpellMan.PlaySound(Game.Sounds, sel.SpellType, player.Location.PositionInSection, 1.0f);
                    }
                    else
                    {
                        Game.Controller.VibrateFailAction();
                    }
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    Game.Controller.VibrateButtonUse();
                    m_spellMode = PlazaScreen.SpellMode.SelectSpell;
                }
            }
            else
            {
                // The short-circuit || means Deactivate is not queried in a frame where Activate
                // was used.
                if (Game.Controller.Use(ActionIn.Activate) || Game.Controller.Use(ActionIn.Deactivate))
                {
                    Game.Controller.VibrateButtonUse();
                    m_spellMode = PlazaScreen.SpellMode.SelectSpell;
                }
            }

            // Clamping keeps the selection inside the combined list. Scrolling past either end
            // leaves it at 0 or at TotalSpellCount − 1, so the index is unchanged and no new
            // preview sound starts.
            check = MathUtil.Clamp(check, 0, playerCaster.TotalSpellCount - 1);

            bool newSelect = check != m_spellSelected;
            int oldSelected = m_spellSelected;
            if (newSelect)
            {
                // A selection change stops the previous spell's sound and previews the new one at
                // half volume from the camera position.
                world.SpellMan.StopSound(this.Game.Sounds, playerCaster.GetSpell(oldSelected));
                world.SpellMan.PlaySound(Game.Sounds, playerCaster.GetSpell(check), world.WorldCamera.Position, 0.5f);
            }

            m_spellSelected = check;

            // Cursor
            if (m_spellMode == SpellMode.SelectSpell)
            {
                if (anyFound)
                {
                    m_cursor.SetNormal(cursorPos, Cursor.CursorType.Look);
                }
                else
                {
                    m_cursor.SetNormal(cursorPos, Cursor.CursorType.Edit);
                }
            }
            else if (m_spellMode == SpellMode.SpellPurchase)
            {
                // During the purchase and confirmation steps, the cursor rests 0.05 above the text
                // that holds the prompt or the result.
                m_cursor.SetNormal(m_spellPurchaseConfirm.Position - new Vector2(0.0f, 0.05f), Cursor.CursorType.Edit);
            }
            else if (m_spellMode == SpellMode.SpellPurchaseConfirm)
            {
                m_cursor.SetNormal(m_spellPurchaseCredit.Position - new Vector2(0.0f, 0.05f), Cursor.CursorType.Edit);
            }

            // Update text
            // Info column
            m_spellDescription.Text.Length = 0;
            // All info texts and their tints are reset before refilling, because the texts keep
            // their contents between frames.
            m_spellDescriptionName.Text.Length = 0;
            m_spellDescriptionKnown.Text.Length = 0;
            m_spellPurchaseConfirm.Text.Length = 0;
            m_spellPurchaseCredit.Text.Length = 0;
            m_spellPurchasePrice.Text.Length = 0;
            m_spellPurchaseCredit.Tint = Palette.Description;
            m_spellPurchasePrice.Tint = Palette.Description;
            Color knowColor = Palette.Description;
            m_spellDescriptionKnown.Tint = knowColor;
            m_spellDescriptionName.Tint = Palette.Title;
            m_spellDescription.Tint = knowColor;
            if (m_spellMode == SpellMode.SelectSpell || m_spellMode == SpellMode.SpellPurchase)
            {
                // Graduation means no unknown spells remain. It replaces the "need more skill"
                // message and suppresses the "already trained" line.
                bool gradMode = player.Character.SpellCaster.SpellsUnknown.Count == 0;
                // active skills
                if (spellSkillsAvail > 0)
                {
                    m_spellPurchaseCredit.Text.AppendLine("Your skill rank allows you to train");
                    m_spellPurchaseCredit.Text.Append("  ");
                    m_spellPurchaseCredit.Text.Append(spellSkillsAvail);
                    m_spellPurchaseCredit.Text.Append(" new command");
                    // The word is pluralised for counts above one, so 1 gives "1 new command." and
                    // 3 gives "3 new commands.".
                    if (spellSkillsAvail > 1)
                    {
                        m_spellPurchaseCredit.Text.Append("s");
                    }
                    m_spellPurchaseCredit.Text.Append(".");
                }
                else if (!gradMode)
                {
                    m_spellPurchaseCredit.Text.AppendLine("You need to improve your skills");
                    m_spellPurchaseCredit.Text.Append(" before you receive more training.");
                }
                else
                {
                    m_spellPurchaseCredit.Text.AppendLine("You have graduated");
                    m_spellPurchaseCredit.Text.Append(" from the academy!");
                }

                if (spellLearned)
                {
                    m_spellDescriptionKnown.Text.Append("Learned");
                    if (!gradMode)
                    {
                        m_spellPurchasePrice.Text.AppendLine("You have already trained this command.");
                    }

                    m_spellPurchaseConfirm.Text.Append("");
                }
                else
                {
                    // display spell info
                    m_spellDescriptionKnown.Text.Append(spellCost);
                    m_spellDescriptionKnown.Text.Append("c");


                    m_spellPurchasePrice.Text.Append(sel.SpellName);
                    m_spellPurchasePrice.Text.AppendLine(" course cost:");
                    m_spellPurchasePrice.Text.Append(" ");
                    m_spellPurchasePrice.Text.Append(spellCost);
                    m_spellPurchasePrice.Text.Append("c");
                    m_spellPurchasePrice.Text.Append(" / (");
                    m_spellPurchasePrice.Text.Append(playerCredit);
                    m_spellPurchasePrice.Text.Append("c)");

                    // The checks run from both shortfalls to each single one, so the message names
                    // everything that is missing. Only when nothing is missing does the step
                    // matter: the purchase step shows "Attend course?" and browsing shows "Ready
                    // for training...".
                    if (spellSkillsAvail == 0 && !player.Character.CreditValid(spellCost))
                    {
                        m_spellPurchaseConfirm.Tint = Palette.Disabled;

                        m_spellPurchaseConfirm.Text.Append("Not enough skill or credits!");
                    }
                    else if (!player.Character.CreditValid(spellCost))
                    {
                        m_spellPurchaseConfirm.Tint = Palette.Disabled;

                        m_spellPurchaseConfirm.Text.Append("Not enough credits...");
                    }
                    else if (spellSkillsAvail == 0)
                    {
                        m_spellPurchaseConfirm.Tint = Palette.Disabled;

                        m_spellPurchaseConfirm.Text.Append("Not enough skill...");
                    }
                    else if (m_spellMode == SpellMode.SpellPurchase)
                    {
                        m_spellPurchaseConfirm.Tint = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));

                        m_spellPurchaseConfirm.Text.Append("Attend course?");
                    }
                    else
                    {
                        m_spellPurchaseConfirm.Tint = Palette.Inactive;
                        m_spellPurchaseConfirm.Text.Append("Ready for training...");
                    }
                }
            }
            else
            {
                // Reached only in SpellPurchaseConfirm. It shows the name stored at purchase time
                // rather than the current selection.
                m_spellPurchaseCredit.Text.Append("You have learned ");
                if (m_lastSpellNameLearned != null)
                {
                    m_spellPurchaseCredit.Text.Append(m_lastSpellNameLearned);
                }
                else
                {
                    m_spellPurchaseCredit.Text.Append("a spell");
                }
                m_spellPurchaseCredit.Text.AppendLine("!");
            }

            // Spell Info
            m_spellDescriptionName.Text.Append(sel.SpellName);
            m_spellHighlighted.Texture = sel.Icon;
            m_spellHighlighted.Tint = new Color(255, 255, 255, 30);

            m_spellDescription.Text.AppendLine(sel.SpellDescription);

            // Ally and foe spells show their range in metres, while self spells only say that they
            // target crew.
            if (sel.Targets == TargetableGroup.Allies)
            {
                m_spellDescription.Text.Append("May target crew or allies at ");
                m_spellDescription.Text.Append(sel.Range);
                m_spellDescription.Text.Append("m ");
            }
            if (sel.Targets == TargetableGroup.Foe)
            {
                m_spellDescription.Text.Append("May target enemies at ");
                m_spellDescription.Text.Append(sel.Range);
                m_spellDescription.Text.Append("m ");
            }
            if (sel.Targets == TargetableGroup.Self)
            {
                m_spellDescription.Text.Append("May target crew ");
            }
            m_spellDescription.Text.Append("every ");
            m_spellDescription.Text.Append(sel.CoolDown);
            // The singular is used for 1.0 and below, so a cooldown of 1 reads "every 1 beat." and
            // a cooldown of 2 reads "every 2 beats.".
            if (sel.CoolDown > 1.0f)
            {
                m_spellDescription.Text.Append(" beats.");
            }
            else
            {
                m_spellDescription.Text.Append(" beat.");
            }

            // The description is wrapped at 30 and padded to at least four lines.
            int minLines = 4;
            m_spellDescription.ApplyWordWrap(30, true);
            m_spellDescription.ApplyMinimumLines(minLines);
        }

        // Crew functions
        public void GenerateCrewHires(Character character, Town town)
        {
            // Regenerates when the town's section differs from the last one or when slot 0 has
            // never been filled. Slot 0 can stand for all three because the loop below always
            // fills them together.
            bool regen = m_crewSector != town.Location.SectionIdx || !m_crewHires[0].Initialized;
            m_crewSector = town.Location.SectionIdx;
            if (regen)
            {
                float levelBonus = town.TrueLevelPct;
                for (int i = 0; i < m_crewHires.Length; ++i)
                {
                    // The ref local writes the newly returned struct straight into the array
                    // element.
                    ref CrewHire listing = ref m_crewHires[i];
                    listing = GenerateCrewHire((CrewAreas)i, levelBonus, character.CrewNames);
                }

                // Recharge food and drink
                m_drinkAvailable = true;
                m_foodAvailable = true;
            }
        }

        /// <summary>
        /// Rolls one recruit for an area and adds five stats. Each area favours different stats.
        /// The Bar draws Ferocity and Agility from the high band baseMin..statLevelMax. The
        /// LongTable draws Guile and Intelligence from it, and the Fireplace draws Intelligence and
        /// Serenity from it. Every other stat draws from the lower band baseMax..statLevelMin, or
        /// from the smallest band serenityMax..serenityLevelMax.
        /// </summary>
        private CrewHire GenerateCrewHire(CrewAreas area, float levelBonus, List<string> crewNames)
        {
            int baseMin = 10;
            int baseMax = 8;
            int serenityMax = 5;

            // The bands widen with the town's level. With levelBonus 0.5 the high band tops out at
            // (int)(25 + 10) + 10 = 45, the low band at (int)(15 + 5) + 8 = 28, and the smallest
            // at (int)5 + 5 = 10; at 0 they top out at 20, 13 and 5.
            int statLevelMax = (int)(50.0f * levelBonus + 10) + baseMin;
            int statLevelMin = (int)(30.0f * levelBonus + 5.0f) + baseMax;
            int serenityLevelMax = (int)(10.0f * levelBonus + 0.0f) + serenityMax;

            // The int cast keeps the low 32 bits of the tick count, which can be negative, and the
            // modulo binds before the addition. The seed is therefore the area index plus a value
            // between −9999 and 9999.
            CrewHire hireFind = new CrewHire(crewNames, (int)area + (int)System.DateTime.Now.Ticks % 10000);

            switch (area)
            {
                case CrewAreas.Bar:
                    hireFind.Crew.AddStat(CrewMember.Stats.Ferocity, MathUtil.Rand(baseMin, statLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Agility, MathUtil.Rand(baseMin, statLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Guile, MathUtil.Rand(baseMax, statLevelMin));
                    hireFind.Crew.AddStat(CrewMember.Stats.Intelligence, MathUtil.Rand(baseMax, statLevelMin));
                    hireFind.Crew.AddStat(CrewMember.Stats.Serenity, MathUtil.Rand(serenityMax, serenityLevelMax));
                    break;
                case CrewAreas.LongTable:
                    hireFind.Crew.AddStat(CrewMember.Stats.Ferocity, MathUtil.Rand(serenityMax, serenityLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Agility, MathUtil.Rand(baseMax, statLevelMin));
                    hireFind.Crew.AddStat(CrewMember.Stats.Guile, MathUtil.Rand(baseMin, statLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Intelligence, MathUtil.Rand(baseMin, statLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Serenity, MathUtil.Rand(baseMax, statLevelMin));
                    break;
                case CrewAreas.Fireplace:
                    hireFind.Crew.AddStat(CrewMember.Stats.Ferocity, MathUtil.Rand(serenityMax, serenityLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Agility, MathUtil.Rand(baseMax, statLevelMin));
                    hireFind.Crew.AddStat(CrewMember.Stats.Guile, MathUtil.Rand(baseMax, statLevelMin));
                    hireFind.Crew.AddStat(CrewMember.Stats.Intelligence, MathUtil.Rand(baseMin, statLevelMax));
                    hireFind.Crew.AddStat(CrewMember.Stats.Serenity, MathUtil.Rand(baseMin, statLevelMax));
                    break;
            }

            return hireFind;
        }

        /// <summary>
        /// Runs the tavern page. It makes sure recruits exist for this town and computes
        /// availability and prices from the state at the start of the frame. It then steps the
        /// CrewMode state machine from input, re-reads the selected slot, and redraws the texts for
        /// the mode that results. The selecting parameter only chooses the tint of the hire text.
        /// </summary>
        private void UpdateCrewFind(World world, bool selecting)
        {
            // Figure out crew state
            PlayerInstance player = world.Player;
            Character character = player.Character;
            Town town = world.CurrentSector.Town;

            GenerateCrewHires(character, town);

            // Figure out hire availibility
            CrewHire selectedHire = m_crewHires[m_crewSelectedArea];
            // selectedHire is a copy of the slot, so edits to it do not reach m_crewHires.
            bool hireAvailable = selectedHire.Initialized && !selectedHire.Hired;

            // Hiring also needs a free place in the crew. Once the crew count reaches
            // Character.MaxCrew, no slot can be hired.
            bool maxCrew = character.CrewCount >= Character.MaxCrew;
            hireAvailable &= !maxCrew;

            // Output
            bool nightTime = world.EnvironmentSystem.DayIntensity < 0.5f | world.EnvironmentSystem.OvercastPower > 0.75f;
            bool creditValid = false;
            int hireCost = 0;

            if (hireAvailable)
            {
                // The price is computed only when someone can be hired; otherwise hireCost stays 0
                // and creditValid stays false.
                hireCost = GameValues.CrewCost(selectedHire.Crew.Level, character.CrewCount, character.CaptainTradeBonus);
                creditValid = character.CreditValid(hireCost);
            }

            // get player's crew
            int shipCount = character.ShipCrewCount(player);
            // The drink price scales with the number of crew on the ship, and that count is taken
            // once per frame from ShipCrewCount.
            int drinkCost = GameValues.DrinkCost(shipCount, character.CaptainTradeBonus);
            bool drinkAvailable = m_drinkAvailable | m_foodAvailable;
            // select crew
            if (m_crewMode == CrewMode.Find)
            {
                // The food and drink row sits above area 0. Moving up from area 0 selects it, and
                // moving down from it returns to area 0 without touching m_crewSelectedArea. Other
                // moves are clamped to the range 0–2.
                if (Game.Controller.Scroll(ActionIn.SelectUp))
                {
                    if (m_crewSelectedArea == 0)
                    {
                        m_drinkSelect = true;
                    }
                    else
                    {
                        m_crewSelectedArea = MathUtil.Clamp(m_crewSelectedArea - 1, 0, (int)CrewAreas.MAX - 1);
                    }
                }
                else if (Game.Controller.Scroll(ActionIn.SelectDown))
                {
                    if (m_drinkSelect)
                    {
                        m_drinkSelect = false;
                    }
                    else
                    {
                        m_crewSelectedArea = MathUtil.Clamp(m_crewSelectedArea + 1, 0, (int)CrewAreas.MAX - 1);
                    }
                }
                else if (Game.Controller.Use(ActionIn.Activate))
                {
                    if (m_drinkSelect)
                    {
                        m_crewMode = CrewMode.Drink;
                    }
                    else
                    {
                        m_crewMode = CrewMode.HireTalk;

                        ref CrewHire check = ref m_crewHires[m_crewSelectedArea];

                        // Talking rolls once on entry, and |= keeps a success for this slot until
                        // the recruits are regenerated. The roll spans 0 to 0.5 plus the trade
                        // bonus: with a bonus of 0.5 it covers 0 to 1 and succeeds on the upper
                        // half, while with no bonus its range ends exactly at the 0.5 threshold.
                        check.TalkSuccess |= MathUtil.Rand(0.0f, 0.5f + character.CaptainTradeBonus) >= 0.5f;
                    }
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    // Reset back to the right place
                    m_crewMode = PlazaScreen.CrewMode.Find;
                    m_mode = PlazaScreen.Modes.Select;
                }
            }
            else if (m_crewMode == CrewMode.Drink)
            {
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    m_crewMode = CrewMode.DrinkConfirm;
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    // Reset back to the right place
                    m_crewMode = PlazaScreen.CrewMode.Find;
                }
            }
            else if (m_crewMode == CrewMode.DrinkConfirm)
            {
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    // The non-short-circuit & checks both credit and stock. The purchase fails
                    // back to Find when credit is short or both food and drink are used up. A
                    // success gives the crew on the ship +3 morale and +25 health.
                    if (character.CreditValid(drinkCost) & drinkAvailable)
                    {
                        character.Credit -= drinkCost;
                        character.AddShipCrewMorale(3, player.Ship);
                        character.AddShipCrewHealth(25, player.Ship);

                        // Food is used up first, then drink. The first purchase clears
                        // m_foodAvailable, the second clears m_drinkAvailable, and a third attempt
                        // fails because drinkAvailable is then false.
                        if (m_foodAvailable)
                        {
                            m_foodAvailable = false;
                        }
                        else if (m_drinkAvailable)
                        {
                            m_drinkAvailable = false;
                        }
                        m_crewMode = CrewMode.DrinkDisplay;
                    }
                    else
                    {
                        m_crewMode = CrewMode.Find;
                    }
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Find;
                }
            }
            else if (m_crewMode == CrewMode.DrinkDisplay)
            {
                // Both Use calls run because | does not short-circuit, and either one returns to
                // the Drink prompt for another purchase.
                if (Game.Controller.Use(ActionIn.Activate) | Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Drink;
                }
            }
            else if (m_crewMode == CrewMode.HireTalk)
            {
                // nightTime is true when day intensity is below 0.5 or overcast power is above
                // 0.75. Otherwise Activate simply returns to Find. Otherwise, a slot whose talk
                // has already succeeded moves to the recruit view when hiring is possible; if the
                // talk has not yet succeeded, the roll is repeated.
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    if (!nightTime)
                    {
                        m_crewMode = CrewMode.Find;
                    }
                    else if (selectedHire.TalkSuccess)
                    {
                        if (hireAvailable)
                        {
                            m_crewMode = CrewMode.HireView;
                        }
                        else
                        {
                            m_crewMode = CrewMode.Find;
                        }
                    }
                    else
                    {
                        ref CrewHire check = ref m_crewHires[m_crewSelectedArea];

                        check.TalkSuccess |= MathUtil.Rand(0.0f, 0.5f + character.CaptainTradeBonus) >= 0.5f;
                    }
                }

                // This is a separate if, not an else, so a Deactivate in the same frame as
                // Activate still ends in Find.
                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Find;
                }
            }
            else if (m_crewMode == CrewMode.HireView)
            {
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    // creditValid != false is the same test as creditValid. HireView and
                    // HireConfirm both require the hire to be available and affordable, and fall
                    // back to Find otherwise.
                    if (hireAvailable && creditValid != false)
                    {
                        m_crewMode = CrewMode.HireConfirm;
                    }
                    else
                    {
                        m_crewMode = CrewMode.Find;
                    }
                }

                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Find;
                }
            }
            else if (m_crewMode == CrewMode.HireConfirm)
            {
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    if (hireAvailable && creditValid != false)
                    {
                        // AddCrew receives the crew member from the local copy, while Hired is
                        // written into the array element so that it persists. The cost is deducted
                        // after the member is added.
                        character.AddCrew(ref selectedHire.Crew);
                        character.Credit -= hireCost;
                        m_crewHires[m_crewSelectedArea].Hired = true;
                        m_crewMode = CrewMode.HireDisplay;
                    }
                    else
                    {
                        m_crewMode = CrewMode.Find;
                    }
                }

                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Find;
                }
            }
            else
            {
                // Reached in HireDisplay. Leaving it goes all the way back to the chooser, not to
                // Find.
                if (Game.Controller.Use(ActionIn.Activate) || Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_crewMode = CrewMode.Find;
                    m_mode = PlazaScreen.Modes.Select;
                }
            }

            Color selectColor = Palette.SelectColor(selecting);

            // Every text on the crew page is emptied each frame before the branch for the current
            // mode fills the ones it needs. The two stat texts are filled only through
            // DisplayCrewStats.
            m_tradeCrewStatText.Text.Length = 0;
            m_tradeCrewStatNameText.Text.Length = 0;

            m_tradeCrewName.Text.Length = 0;
            m_tradeCrewGold.Text.Length = 0;
            m_tradeCrewStatNameText.Tint = Palette.Description;
            m_tradeCrewStatText.Tint = Palette.Description;
            m_tradeCrewHireConfirmText.Text.Length = 0;
            m_tradeCrewLikes.Text.Length = 0;
            m_tradeCrewDislikes.Text.Length = 0;
            m_crewTalk.Text.Length = 0;
            m_crewTitle.Text.Length = 0;
            Vector2 cursorPos = Vector2.Zero;

            Color activeColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));

            // Leaving Find hides the four option rows, so the talk and hire texts can use that
            // space.
            if (m_crewMode != CrewMode.Find)
            {
                for (int i = 0; i < (int)CrewAreas.MAX; ++i)
                {
                    m_crewAreasText[i].Cull = true;
                }
                m_drinkAreaText.Cull = true;
            }

            // Re-read after the state machine, so a hire made this frame already counts as Hired.
            // That sends HireDisplay to the branch that shows the crew-growth message.
            selectedHire = m_crewHires[m_crewSelectedArea];
            hireAvailable = selectedHire.Initialized & !selectedHire.Hired & !maxCrew;
            if (m_crewMode == CrewMode.Find)
            {
                m_drinkAreaText.Cull = false;
                for (int i = 0; i < (int)CrewAreas.MAX; ++i)
                {
                    Color color = Palette.Inactive;
                    if (i == m_crewSelectedArea && !m_drinkSelect)
                    {
                        color = activeColor;
                    }
                    m_crewAreasText[i].Tint = color;
                    m_crewAreasText[i].Cull = false;
                }

                if (m_drinkSelect)
                {
                    m_drinkAreaText.Tint = activeColor;
                    cursorPos = m_drinkAreaText.Position;
                }
                else
                {
                    m_drinkAreaText.Tint = Palette.Inactive;
                    cursorPos = m_crewAreasText[m_crewSelectedArea].Position;
                }

                m_crewTitle.Text.Append(town.Name);
                m_crewTitle.Text.Append(" Tavern");

                // The area rows show the busy descriptions when nightTime is true and the empty
                // ones otherwise.
                if (nightTime)
                {
                    for (int i = 0; i < (int)CrewAreas.MAX; ++i)
                    {
                        m_crewAreasText[i].Text.Length = 0;
                        m_crewAreasText[i].Text.Append(CrewAreaDescriptions[i]);
                    }
                }
                else
                {
                    for (int i = 0; i < (int)CrewAreas.MAX; ++i)
                    {
                        m_crewAreasText[i].Text.Length = 0;
                        m_crewAreasText[i].Text.Append(CrewAreaEmptyDescriptions[i]);
                    }
                }
                m_cursor.SetNormal(cursorPos, Cursor.CursorType.Look);
            }
            else
            {
                if (m_drinkSelect)
                {
                    m_crewTitle.Text.Append("Crew Table");

                    // Outside DrinkDisplay, the message reflects what is left: food still on
                    // offer, only drink left, or both used up. Each case has a variant for a ship
                    // with no crew.
                    if (m_crewMode != CrewMode.DrinkDisplay)
                    {
                        if (m_foodAvailable)
                        {
                            if (shipCount > 0)
                            {
                                m_crewTalk.Text.AppendLine("Your crew gathers around.");
                                m_crewTalk.Text.Append("Some refreshment would increase morale!");
                            }
                            else
                            {
                                m_crewTalk.Text.AppendLine("You sit alone.");
                                m_crewTalk.Text.AppendLine("Your shipmates are missing.");
                            }
                        }
                        else if (m_drinkAvailable)
                        {
                            if (shipCount > 0)
                            {
                                m_crewTalk.Text.AppendLine("Your crew enjoys their drinks.");
                                m_crewTalk.Text.Append("Some nourishment would increase morale!");
                            }
                            else
                            {
                                m_crewTalk.Text.AppendLine("You feel full.");
                                m_crewTalk.Text.Append("Your table feels empty.");
                            }
                        }
                        else
                        {
                            if (shipCount > 0)
                            {
                                m_crewTalk.Text.AppendLine("Your crew lounges around,");
                                m_crewTalk.Text.Append(" droning tales and song.");
                            }
                            else
                            {
                                m_crewTalk.Text.AppendLine("Content but uneased, you lean back.");
                                m_crewTalk.Text.Append(" Maybe you should find shipmates?");
                            }
                        }

                    }
                    else
                    {
                        if (shipCount > 0)
                        {
                            m_crewTalk.Text.Append("Cheers echo through ");
                            m_crewTalk.Text.Append(town.Name);
                            m_crewTalk.Text.AppendLine(" tavern!");
                            m_crewTalk.Text.Append("Drink and smiles spill about.");
                        }
                        else
                        {
                            m_crewTalk.Text.AppendLine("You feel refreshed.");
                            m_crewTalk.Text.Append(" But this all feels empty without your crew.");
                        }

                    }


                    // The prompt offers food while it remains and drink after that, followed by
                    // the price and current credit in the form "(cost c / credit c)".
                    if (m_crewMode == CrewMode.Drink)
                    {
                        if (m_foodAvailable)
                        {
                            m_tradeCrewHireConfirmText.Text.AppendLine("Buy a spread?");
                        }
                        else
                        {
                            m_tradeCrewHireConfirmText.Text.AppendLine("Buy a round?");
                        }

                        m_tradeCrewHireConfirmText.Text.Append("(");
                        m_tradeCrewHireConfirmText.Text.Append(drinkCost.ToString());
                        m_tradeCrewHireConfirmText.Text.Append("c / ");
                        m_tradeCrewHireConfirmText.Text.Append(character.Credit);
                        m_tradeCrewHireConfirmText.Text.Append("c)");
                    }
                    else if (m_crewMode == CrewMode.DrinkConfirm)
                    {
                        // These three cases mirror the purchase check: nothing left to buy, enough
                        // credit, or not enough credit.
                        if (!drinkAvailable)
                        {
                            if (shipCount > 0)
                            {
                                m_tradeCrewHireConfirmText.Text.AppendLine("Everyone already looks");
                                m_tradeCrewHireConfirmText.Text.Append(" content.");
                            }
                            else
                            {
                                m_tradeCrewHireConfirmText.Text.AppendLine("You already feel");
                                m_tradeCrewHireConfirmText.Text.AppendLine(" full.");
                            }
                        }
                        else if (character.CreditValid(drinkCost))
                        {
                            m_tradeCrewHireConfirmText.Text.AppendLine("Are you sure?");
                            m_tradeCrewHireConfirmText.Text.Append("(");
                            m_tradeCrewHireConfirmText.Text.Append(drinkCost.ToString());
                            m_tradeCrewHireConfirmText.Text.Append("c / ");
                            m_tradeCrewHireConfirmText.Text.Append(character.Credit);
                            m_tradeCrewHireConfirmText.Text.Append("c)");
                        }
                        else
                        {
                            m_tradeCrewHireConfirmText.Text.AppendLine("You need more credit.");
                            m_tradeCrewHireConfirmText.Text.Append("(");
                            m_tradeCrewHireConfirmText.Text.Append(drinkCost.ToString());
                            m_tradeCrewHireConfirmText.Text.Append("c / ");
                            m_tradeCrewHireConfirmText.Text.Append(character.Credit);
                            m_tradeCrewHireConfirmText.Text.Append("c)");
                        }
                    }
                    else
                    {
                        m_tradeCrewHireConfirmText.Text.AppendLine("Celebrate!");
                    }

                    m_tradeCrewHireConfirmText.Tint = selectColor;
                    // The cursor here follows the hire text's WorldPosition, while the Find page
                    // uses local Position values.
                    cursorPos = m_tradeCrewHireConfirmText.WorldPosition;
                    m_tradeCrewHireConfirmText.ApplyMinimumLines(2);
                    m_crewTalk.ApplyMinimumLines(2);
                }
                else
                {
                    // During the day each area shows flavour text and no recruit, which matches
                    // the state machine sending Activate in HireTalk back to Find.
                    if (!nightTime)
                    {
                        if (m_crewSelectedArea == 0)
                        {
                            m_crewTalk.Text.AppendLine("The tavern keeper quietly cleans the bar.");
                            m_crewTalk.Text.Append("Dust swirls on a light beam from the window.");
                        }
                        else if (m_crewSelectedArea == 1)
                        {
                            m_crewTalk.Text.AppendLine("A wooden bucket sits on the bench.");
                            m_crewTalk.Text.Append("The table smells of fermenting grease and drink.");
                        }
                        else if (m_crewSelectedArea == 2)
                        {
                            m_crewTalk.Text.AppendLine("Only ash and embers remain in the fireplace.");
                            m_crewTalk.Text.Append("A slight draft runs across your cheeks.");
                        }

                        m_tradeCrewHireConfirmText.Tint = selectColor;
                        m_tradeCrewHireConfirmText.Text.AppendLine("Come back later.");
                        cursorPos = m_tradeCrewHireConfirmText.WorldPosition;
                    }
                    else if (hireAvailable)
                    {
                        // Set Title
                        if (m_crewMode == CrewMode.HireView || m_crewMode == CrewMode.HireConfirm)
                        {
                            // The name, price, likes and dislikes are filled only in HireView and
                            // HireConfirm.
                            m_tradeCrewName.Text.Append(selectedHire.Crew.Name);
                            m_tradeCrewName.Tint = Palette.Title;
                            m_tradeCrewGold.Text.Append(hireCost);
                            m_tradeCrewGold.Text.Append("c");
                            m_tradeCrewGold.Tint = Palette.Description;
                            m_tradeCrewLikes.Text.Append("Likes: ");
                            m_tradeCrewLikes.Text.Append(selectedHire.Crew.BestSkill().ToString());
                            m_tradeCrewDislikes.Text.Append("Dislikes: ");
                            m_tradeCrewDislikes.Text.Append(selectedHire.Crew.WorstSkill().ToString());

                            int dislikeCount = 0;
                            int likeCount = 0;
                            // Compares the recruit with each current crew member, skipping any
                            // member with the same seed. A compatibility of 0.90 or more adds the
                            // member's name to Likes, and one below 0.1 adds it to Dislikes. Each
                            // list is limited by its own counter.
                            for (int i = 0; i < character.CrewCount; ++i)
                            {
                                CrewMember curMember = character.GetCrew(i);
                                if (curMember.Seed != selectedHire.Crew.Seed)
                                {
                                    float compatible = CrewMember.Compatibility(ref selectedHire.Crew, ref curMember);
                                    if (compatible >= 0.90f && likeCount <= 8)
                                    {
                                        ++likeCount;
                                        m_tradeCrewLikes.Text.Append(", ");
                                        m_tradeCrewLikes.Text.Append(curMember.Name);
                                    }
                                    else if (compatible < 0.1f && dislikeCount < 8)
                                    {
                                        ++dislikeCount;
                                        m_tradeCrewDislikes.Text.Append(", ");
                                        m_tradeCrewDislikes.Text.Append(curMember.Name);
                                    }
                                }
                            }
                            // Both lists are wrapped at 70 and padded to at least two lines.
                            m_tradeCrewLikes.ApplyWordWrap(70, true);
                            m_tradeCrewLikes.ApplyMinimumLines(2);
                            m_tradeCrewDislikes.ApplyWordWrap(70, true);
                            m_tradeCrewDislikes.ApplyMinimumLines(2);
                            m_tradeCrewLikes.Tint = Palette.Description;
                            m_tradeCrewDislikes.Tint = Palette.Description;
                        }

                        cursorPos = m_tradeCrewHireConfirmText.WorldPosition;

                        if (m_crewMode == CrewMode.HireTalk)
                        {
                            if (m_crewSelectedArea == 0)
                            {
                                m_crewTitle.Text.Append("Tavern Bar");
                            }
                            else if (m_crewSelectedArea == 1)
                            {
                                m_crewTitle.Text.Append("Tavern Long Table");
                            }
                            else if (m_crewSelectedArea == 2)
                            {
                                m_crewTitle.Text.Append("Tavern Fireplace");
                            }

                            // The talk text follows the slot's stored TalkSuccess, read from the
                            // copy taken after the state machine ran.
                            if (selectedHire.TalkSuccess)
                            {
                                if (m_crewSelectedArea == 0)
                                {
                                    m_crewTalk.Text.AppendLine("You tell the boisterous throng about your adventures and spoils.");
                                    m_crewTalk.Text.Append(" An adventurer gives you a toast...");
                                }
                                else if (m_crewSelectedArea == 1)
                                {
                                    m_crewTalk.Text.AppendLine("You trade laughs and barbs with the sophisticated bunch.");
                                    m_crewTalk.Text.Append(" One mariner raises an eyebrow in interest...");
                                }
                                else if (m_crewSelectedArea == 2)
                                {
                                    m_crewTalk.Text.AppendLine("You share findings about hidden locales to eager ears and quills.");
                                    m_crewTalk.Text.Append(" An adept asks you a few questions...");
                                }

                                m_tradeCrewHireConfirmText.Tint = selectColor;
                                m_tradeCrewHireConfirmText.Text.AppendLine("You have their attention.");
                                m_tradeCrewHireConfirmText.Text.Append("Ask one to join your crew?");
                            }
                            else
                            {
                                if (m_crewSelectedArea == 0)
                                {
                                    m_crewTalk.Text.AppendLine("You tell a tale about one of your adventures.");
                                    m_crewTalk.Text.Append(" You hear breathy whispers and grunts.");
                                }
                                else if (m_crewSelectedArea == 1)
                                {
                                    m_crewTalk.Text.AppendLine("You make light quips with the sophisticated bunch.");
                                    m_crewTalk.Text.Append(" Someone gives you a ribbing to great laughter.");
                                }
                                else if (m_crewSelectedArea == 2)
                                {
                                    m_crewTalk.Text.AppendLine("You remark about seafaring and the weather with the thinkers.");
                                    m_crewTalk.Text.Append(" They humor you with small nods...");
                                }

                                m_tradeCrewHireConfirmText.Tint = selectColor;
                                m_tradeCrewHireConfirmText.Text.AppendLine("I think they need more...");
                                m_tradeCrewHireConfirmText.Text.Append("Keep talking?");
                            }
                        }
                        else if (m_crewMode == CrewMode.HireView)
                        {
                            // The first argument receives the labels and the second the values, so
                            // the labels appear at x 0.25 and the numbers at x 0.6.
                            DisplayCrewStats(m_tradeCrewStatText, m_tradeCrewStatNameText, ref selectedHire.Crew);

                            m_tradeCrewHireConfirmText.Tint = selectColor;

                            if (creditValid)
                            {
                                m_tradeCrewHireConfirmText.Text.Append("Recruit ");
                                m_tradeCrewHireConfirmText.Text.Append(selectedHire.Crew.Name);
                                m_tradeCrewHireConfirmText.Text.AppendLine("?");
                                m_tradeCrewHireConfirmText.Text.Append("It'll cost you.");
                            }
                            else
                            {
                                m_tradeCrewHireConfirmText.Text.AppendLine("This recruit seems too pricey.");
                                m_tradeCrewHireConfirmText.Text.Append("You must decline.");
                            }
                        }
                        else if (m_crewMode == CrewMode.HireConfirm)
                        {
                            DisplayCrewStats(m_tradeCrewStatText, m_tradeCrewStatNameText, ref selectedHire.Crew);

                            m_tradeCrewHireConfirmText.Tint = selectColor;

                            m_tradeCrewHireConfirmText.Text.AppendLine("Are you sure?");
                            m_tradeCrewHireConfirmText.Text.Append("Crewmates are bound by blood.");
                        }
                    }
                    else
                    {
                        // Reached when no hire is possible: the recruit was just hired, the slot
                        // was already taken, or the crew is full.
                        if (m_crewSelectedArea == 0)
                        {
                            m_crewTitle.Text.Append("Tavern Bar");
                        }
                        else if (m_crewSelectedArea == 1)
                        {
                            m_crewTitle.Text.Append("Tavern Long Table");
                        }
                        else if (m_crewSelectedArea == 2)
                        {
                            m_crewTitle.Text.Append("Tavern Fireplace");
                        }

                        if (m_crewMode == CrewMode.HireDisplay)
                        {
                            m_crewTalk.Text.AppendLine("Your crew has grown by one!");

                            m_tradeCrewHireConfirmText.Tint = selectColor;
                            m_tradeCrewHireConfirmText.Text.AppendLine("Celebrate!");
                            m_tradeCrewHireConfirmText.Text.Append("");
                        }
                        else
                        {
                            // A full crew shows the "adoring" message; otherwise the slot has
                            // already been hired.
                            if (!maxCrew)
                            {
                                m_crewTalk.Text.AppendLine("These faces are all familiar.");
                                m_crewTalk.Text.Append("You know they're not interested.");
                            }
                            else
                            {
                                m_crewTalk.Text.AppendLine("Everyone here adores you...");
                                m_crewTalk.Text.Append("You should be happy with the crew you have.");
                            }
                            m_tradeCrewHireConfirmText.Tint = selectColor;
                            m_tradeCrewHireConfirmText.Text.AppendLine("Nothing to be gained here.");
                            m_tradeCrewHireConfirmText.Text.Append("Pardon yourself.");
                        }
                        cursorPos = m_tradeCrewHireConfirmText.WorldPosition;
                    }
                }
                m_cursor.SetNormal(cursorPos, Cursor.CursorType.Edit);
            }
            // The hire text is padded to two lines in every mode, Find included.
            m_tradeCrewHireConfirmText.ApplyMinimumLines(2);
        }

        /// <summary>
        /// Writes seven parallel lines: each value goes into stats and its label into statName.
        /// Only statName is cleared here, so the caller must empty stats first, as UpdateCrewFind
        /// does at the start of its display pass. Morale is cast to int, while the other values are
        /// appended as they are.
        /// </summary>
        public void DisplayCrewStats(ScreenText statName, ScreenText stats, ref CrewMember crew)
        {
            statName.Text.Length = 0;
            statName.Text.Length = 0;

            stats.Text.Append((int)crew.Morale);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Morale");

            stats.Text.Append(crew.Health);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Health");

            stats.Text.Append(crew.Agility);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Agility");

            stats.Text.Append(crew.Ferocity);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Ferocity");

            stats.Text.Append(crew.Guile);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Guile");

            stats.Text.Append(crew.Intelligence);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Knowledge");

            stats.Text.Append(crew.Serenity);
            stats.Text.AppendLine();
            statName.Text.AppendLine("Serenity");
        }
        /// <summary>
        /// Animates and renders the window. While Paused, the open progress shrinks by six times
        /// the frame time until it reaches 0, and then Hidden is set; otherwise it grows to 1.
        /// While not hidden, the background slides with a smoothstep from the bottom centre to its
        /// resting place, the close-hold value shakes and drops it, and the layers are pushed.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            float tScale = runTime.FrameTime * 6.0f;
            float scale = m_scaleIn;
            if (Paused)
            {
                if (scale - tScale > 0.0f)
                    scale -= tScale;
                else
                {
                    scale = 0.0f;
                    this.Hidden = true;
                }
            }
            else
            {
                if (scale + tScale < 1.0f)
                    scale += tScale;
                else
                    scale = 1.0f;
            }
            m_scaleIn = scale;

            if (!this.Hidden)
            {
                scale = MathUtil.SmoothStep(m_scaleIn);
                // close button
                float timeAlignment = MathUtil.Saturate(this.m_closeHoldtime - 0.25f) / 0.75f / 0.5f;
                Vector2 close = new Vector2(MathUtil.Sin(this.m_closeHoldtime * 6.0f) * 0.01f, MathUtil.Abs(MathUtil.Sin(this.m_closeHoldtime * 10.0f)) * 0.02f);
                Vector2 down = new Vector2(0.0f, MathUtil.Saturate(timeAlignment - 0.25f) / 0.75f);
                close += down * scale * timeAlignment;

                // With scale 0 the background sits at (0.5, 1.0), with scale 0.5 at (0.5, 0.75),
                // and with scale 1 at BackgroundPosition.
                Vector2 bgPosition = BackgroundPosition * scale + new Vector2(0.5f, 1.0f) * (1.0f - scale) + close;
                Vector2 bgScale = BackgroundScale * scale;

                BGWindow.Position = bgPosition + BackGroundOffset;
                BGWindow.Scale = bgScale;
                BGWindow.Depth = 1.0f;

                float mScale = runTime.FrameTime * 8.0f;
                BGWindow.Rotation = MathUtil.Lerp(mScale, BGWindow.Rotation, 0.0f);
                BGWindow.Scale = Vector2.Lerp(BGWindow.Scale, bgScale, mScale);
                BGWindow.Depth = 0.99f;
                BGWindow.Tint = Color.White;

                // Layers are pushed and flushed in this order: the shared background, the mode's
                // back layer, the mode's sprites with its text, the mode's front layer, and
                // finally the shared front layer together with the cursor sprite.
                renderer.Push(m_screenSpritesAll);
                renderer.FlushSprites();
                renderer.Push(m_screenSpritesBack[(int)m_mode]);
                renderer.FlushSprites();
                renderer.Push(m_screenSprites[(int)m_mode]);
                renderer.Push(m_screenText[(int)m_mode]);
                renderer.FlushSprites();
                renderer.Push(m_screenSpritesFront[(int)m_mode]);
                renderer.FlushSprites();
                renderer.Push(m_screenSpritesAllFront);

                renderer.Push(m_cursor.CursorSprite);
                renderer.FlushSprites();
            }
        }

        /// <summary>
        /// Opens the screen only if it is closed. It plays the paper sound and resets the open
        /// progress, the chooser highlight (Academy) and the page (the chooser). It also resets the
        /// crew page (to Find), the close hold (to 0) and the cursor (to the bottom centre). The
        /// spell sub-mode and the recruit slots are kept. A garbage collection is forced at the
        /// end.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
            if (Closed)
            {
                Paused = false;
                Hidden = false;
                Closed = false;
                this.Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);
                m_scaleIn = 0;
                m_modeSelect = Modes.Academy;
                m_mode = Modes.Select;
                m_crewMode = CrewMode.Find;
                m_cursor.SetNormal(new Vector2(0.5f, 1.0f), Cursor.CursorType.Look);
                m_closeHoldtime = 0f;

                GC.Collect();
            }
        }

        /// <summary>
        /// Marks the screen closed, so Update stops at its first check; Draw does not check Closed.
        /// Also plays the paper sound and forces a garbage collection.
        /// </summary>
        public override void SwitchModeEnd(RunTime runTime)
        {
            if (!Closed)
            {
                Closed = true;
                this.Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);
                GC.Collect();
            }
        }
    }
}
