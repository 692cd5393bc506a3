/*
 * Drives a full-screen overlay with four modes (a prompt queue, town markets, island exploration
 * and loot pickup). Each mode has its own background window, inner window, sprite layers and text,
 * all built once in the constructor and indexed by the Mode value. SwitchModeStart picks the mode
 * from the ship's state when the overlay opens. Each frame, Update advances shared timers and
 * input gating, dispatches to the mode's update method, moves the shared cursor, and closes the
 * overlay when the ship can no longer dock, beach or loot. Draw either hands off to an open market
 * screen or renders the current mode's layers back to front, and always draws the quest-mode icon
 * whose texture and fade UpdateQuestIcon picks. Queued prompts take priority over every other
 * mode.
 */
namespace ProjectB
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;

    using MonoBase;

    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Overlay for prompts, trading, exploration and looting.
    /// </summary>
    public class QuestOverlay : GameScenario
    {
        #region Constant Fields

        /// <summary>
        /// Scale of the quest mode icon.
        /// </summary>
        private static readonly Microsoft.Xna.Framework.Vector2 QuestModeIconScale = new Microsoft.Xna.Framework.Vector2(0.5625f, 1.0f) * 0.08f;
        private static Vector2 MinPos = new Vector2(0.05f, 0.05f);
        private static Vector2 MaxPos = new Vector2(0.95f, 0.95f);
        private static Vector2 MinScale = new Vector2(0.8f, 0.8f);
        private static Vector2 MaxScale = new Vector2(1.5f, 1.5f);
        /// <summary>
        /// Starting texture of the quest-mode icon; UpdateQuestIcon replaces it with an entry of
        /// QuestModeIcons the first time it picks an icon.
        /// </summary>
        private static readonly Handle<Texture2D> EditCursorTexture = new Handle<Texture2D>("ui_edit_cursor");
        /// <summary>
        /// The first four entries line up with Mode (prompt, trade, explore, loot), which the
        /// default branch of UpdateQuestIcon relies on when it indexes this array with the current
        /// mode. Index 4 is shown during normal sailing when no loot, dock or beach is in reach.
        /// Reordering either Mode or this array breaks that mapping.
        /// </summary>
        private readonly Handle<Microsoft.Xna.Framework.Graphics.Texture2D>[] QuestModeIcons =
        {
            new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_quest_prompt"),
            new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_quest_trade"),
            new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_quest_explore"),
            new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_quest_loot"),
            new Handle<Microsoft.Xna.Framework.Graphics.Texture2D>("ui_quest_anchor")
        };

        /// <summary>
        /// Position to use for background sprite
        /// </summary>
        private readonly Microsoft.Xna.Framework.Vector2 BackgroundPosition = new Microsoft.Xna.Framework.Vector2(0.5f, 0.5f);

        /// <summary>
        /// Scale to use for background sprite
        /// </summary>
        private readonly Microsoft.Xna.Framework.Vector2 BackgroundScale = new Microsoft.Xna.Framework.Vector2(0.8f, 0.8f);

        #endregion

        private const Button ButtonActivate = Button.X;
        private const Button ButtonDeactivate = Button.A;

        /// <summary>
        /// Number of log lines to show.
        /// </summary>
        private const int ExploreDecriptionLogLines = 12;
        /// <summary>
        /// Default text display color;
        /// </summary>
        private Microsoft.Xna.Framework.Color DefaultTextColor = new Color(1f, 0.9f, 0.5f, 1);
        /// <summary>
        /// Each value indexes the per-mode arrays (sprite layers, text lists, InnerWindows and
        /// BGWindows), and MAX is their length, so the values must stay contiguous from zero.
        /// Draw's window loop also assumes exactly four modes.
        /// </summary>
        private enum Mode
        {
            Prompt = 0,
            Trade,
            Explore,
            Loot,
            MAX
        }

        /// <summary>
        /// Selects which exploration panel takes directional input: the crew list or the move
        /// options.
        /// </summary>
        private enum ExploreMode
        {
            CrewSelect = 0,
            ExploreSelect,
            MAX
        }

        /// <summary>
        /// Select means the player is choosing between markets; every other value means a market
        /// screen is open and drawn in place of the overlay.
        /// </summary>
        public enum TownMode
        {
            Select,
            Plaza,
            Trade,
            ShipYard,
            MAX
        }
        /// <summary>
        /// Values index m_marketIcons, m_marketIconsBG and m_marketIconPositions, so their order
        /// must match the constructor's insertion order: shipyard icon, crew icon, goods icon.
        /// </summary>
        public enum MarketType
        {
            Ship,
            Plaza,
            Bazaar,
            MAX
        }
        /// <summary>
        /// Current mode. Update, AddPrompt, UpdateQuestIcon and SwitchModeStart all write it, and
        /// Update and Draw both choose what to run or render from it.
        /// </summary>
        private Mode m_mode = Mode.Prompt;
        private World m_world;
        private ScreenSprite m_questModeIcon;
        /// <summary>
        /// Pushed in Draw even while the overlay is Hidden or a market screen is open; it holds
        /// only the quest-mode icon.
        /// </summary>
        private List<ScreenSprite> m_screenSpritesAlwaysVisible;
        /// <summary>
        /// Per-mode sprite layers, each array indexed by Mode. Draw pushes the back layer, then the
        /// middle sprites together with the text, then the front layer, and flushes between them so
        /// each layer is drawn over the one before.
        /// </summary>
        private List<ScreenSprite>[] m_screenSpritesFront;
        private List<ScreenSprite>[] m_screenSprites;
        private List<ScreenSprite>[] m_screenSpritesBack;
        private List<ScreenText>[] m_screenText;
        /// <summary>
        /// One background and one inner window per mode. The inner window is the Parent of that
        /// mode's content, and Draw resizes and slides every background window for the open
        /// animation.
        /// </summary>
        private ScreenSprite[] InnerWindows, BGWindows;
        /// <summary>
        /// Shared by all modes; Update re-parents it to the active mode's inner window each frame
        /// before updating it.
        /// </summary>
        private Cursor m_cursor = new Cursor();
        /// <summary>
        /// Counts up from 0 and wraps back to 0 once it would pass 2 seconds.
        /// </summary>
        private float m_blinkTime = 0;
        /// <summary>
        /// Open-animation progress in 0..1. SwitchModeStart resets it to 0, Update raises it, and
        /// Draw raises or lowers it before easing it with SmoothStep to size and slide the windows.
        /// </summary>
        private float m_scaleIn = 0;
        private Handle<string> m_writeSnd;
        /// <summary>
        /// Seconds since the quest-mode icon last appeared or changed texture. It drives the icon's
        /// fade in UpdateQuestIcon, and each mode update resets it while the overlay is in use.
        /// </summary>
        private float m_timeSinceIconStart = 0;
        /// <summary>
        /// Eight reusable rows each; UpdateLoot fills them as a vertically centred block.
        /// </summary>
        private List<ScreenText> m_lootList;
        private List<ScreenText> m_lootListAmounts;
        private ScreenText m_lootConfirm;
        private ScreenText m_promptText;
        /// <summary>
        /// Used as a stack: the newest prompt is shown and dismissed first.
        /// </summary>
        private List<string> m_promptsQueued;

        #region Trading

        /// <summary>
        /// Each market screen draws and updates itself; UpdateTrade and Draw delegate to whichever
        /// one matches m_marketType while it is open.
        /// </summary>
        private ShipLoadoutScreen m_shipYard;
        private PlazaScreen m_plaza;
        private BazaarScreen m_bazaar;

        /// <summary>
        /// What menu is currently active?
        /// </summary>
        private TownMode m_townMode = TownMode.Select;
        /// <summary>
        /// Base icon scale. Selection animates icons between 0.9 and 1.1 times this, and an opened
        /// market's icon grows toward 1.5 times.
        /// </summary>
        private Vector2 MarketIconScale { get; } = new Vector2(0.3f, 0.6f);
        private List<ScreenSprite> m_marketIcons = new List<ScreenSprite>(3);
        private List<ScreenSprite> m_marketIconsBG = new List<ScreenSprite>(3);
        /// <summary>
        /// Resting positions saved at construction, so that UpdateTrade can put the icons back
        /// after the opened-market animation has moved one.
        /// </summary>
        private List<Vector2> m_marketIconPositions = new List<Vector2>(3);
        private MarketType m_marketType = MarketType.Bazaar;

        /// <summary>
        /// True while the market chooser is showing and false while one of the market screens is
        /// open. Draw and the market title's visibility depend on this.
        /// </summary>
        public bool AtMarket
        {
            get
            {
                return m_townMode == TownMode.Select;
            }
        }

        public MarketType MarketLocation
        {
            get { return m_marketType; }
        }

        private ScreenText m_marketTitle;

        Vector3 m_focusPos;
        /// <summary>
        /// World-space point for the camera to look at. UpdateExplore and UpdateTrade set it; the
        /// prompt and loot modes leave it unchanged.
        /// </summary>
        public Vector3 FocusPos
        {
            get { return m_focusPos; }
        }
        #endregion

        #region Exploration
        /// <summary>
        /// UpdateExplore picks one of these five icons from LastSuccessPercent, one per fifth of
        /// the 0..1 range.
        /// </summary>
        private readonly Handle<Texture2D>[] ExploreConditionIcons = new Handle<Texture2D>[5]
        {
            new Handle<Texture2D>("ui_explore_condition_0"),
            new Handle<Texture2D>("ui_explore_condition_1"),
            new Handle<Texture2D>("ui_explore_condition_2"),
            new Handle<Texture2D>("ui_explore_condition_3"),
            new Handle<Texture2D>("ui_explore_condition_4")
        };

        ScreenSprite m_exploreConditionIcon;

        /// <summary>
        /// ExploreSelectCountInv is 0.25. It sets how quickly option text shrinks with distance
        /// from the highlighted row.
        /// </summary>
        static int ExploreSelectCount = 4;
        static float ExploreSelectCountInv = 1.0f/ExploreSelectCount; 
        /// <summary>
        /// The stored selection is cast to int and clamped to the current move count before use, so
        /// a value past the move list never reaches an index.
        /// </summary>
        enum ExploreSelect
        {
            OptionA,
            OptionB,
            OptionC,
            OptionD,
            MAX
        }
        ExploreMode m_exploreMode = ExploreMode.ExploreSelect;


        ExploreSelect m_exploreSelect;
        /// <summary>
        /// Highlighted crew slot, kept in 0..3 by UpdateExplore.
        /// </summary>
        int m_exploreCrewSelect;
        ExploreIsland m_exploreIsland;
        ScreenText IslandDescription;

        private Vector2 ScaleExploreSelectText { get; } = new Vector2(0.3f, 0.1f);
        private Vector2 ScaleExploreSelectDescText { get; } = new Vector2(0.3f, 0.07f);
        /// <summary>
        /// Four option rows, each with one description line. UpdateExplore shows one row per
        /// allowable move and shows a description only under the highlighted row.
        /// </summary>
        private ScreenText[] ExploreSelectionText = new ScreenText[4];
        private ScreenText[] ExploreDescriptionText = new ScreenText[4];
        /// <summary>
        /// Twelve log rows, refilled each frame from ExploreIsland.LogLines.
        /// </summary>
        private ScreenText[] ExploreLogText = new ScreenText[ExploreDecriptionLogLines];
        private ScreenText ExploreFoeTag, ExploreFoeRole, ExploreFoeHealth, ExploreFrontTag;
        private ScreenText[] ExploreHeroTags = new ScreenText[4];
        private ScreenText[] ExploreHeroRole = new ScreenText[4];
        private ScreenText[] ExploreHeroHealth = new ScreenText[4];

        #endregion

        /// <summary>
        /// Controls whether button is eligible for press
        /// </summary>
        private bool m_buttonPressReset;

        /// <summary>
        /// ctor
        /// </summary>
        public QuestOverlay(GameManager game, World world)
            : base(game)
        {
            // Registers the write sound once; Update plays it while the cursor is moving.
            m_writeSnd = game.Strings.Add("snd_write");

            m_buttonPressReset = false;
            m_mode = Mode.Prompt;
            m_world = world;

            m_blinkTime = 0;
            m_scaleIn = 0;
            m_exploreIsland = new ExploreIsland(game.Strings);

            m_screenSpritesAlwaysVisible = new List<ScreenSprite>(10);

            // Each per-mode array gets one list per Mode, so later code can index by (int)m_mode
            // without null checks.
            m_screenSpritesFront = new List<ScreenSprite>[(int)Mode.MAX];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSpritesFront[i] = new List<ScreenSprite>(10);
            }

            m_screenSprites = new List<ScreenSprite>[(int)Mode.MAX];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSprites[i] = new List<ScreenSprite>(10);
            }

            m_screenSpritesBack = new List<ScreenSprite>[(int)Mode.MAX];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSpritesBack[i] = new List<ScreenSprite>(10);
            }

            m_screenText = new List<ScreenText>[(int)Mode.MAX];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenText[i] = new List<ScreenText>(4);
            }
            InnerWindows = new ScreenSprite[(int)Mode.MAX];
            BGWindows = new ScreenSprite[(int)Mode.MAX];
            FontGroup font = Palette.Font;

            m_promptsQueued = new List<string>(10);

            #region Prompts

            // Every mode repeats the same pair of windows: a centred background at
            // BackgroundPosition and BackgroundScale, and an inner window at (0.05, 0.1) with
            // scale (0.9, 0.8) that is parented to it.
            ScreenSprite mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = BackgroundPosition;
            mode.Scale = BackgroundScale;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.Prompt].Add(mode);
            BGWindows[(int)Mode.Prompt] = mode;

            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = new Vector2(0.05f, 0.1f);
            mode.Scale = new Vector2(0.9f, 0.8f);
            mode.Depth = 1.0f;
            // Culled, so the inner window is not drawn itself; it serves as the Parent for the
            // mode's content.
            mode.Cull = true;
            m_screenSpritesFront[(int)Mode.Prompt].Add(mode);
            mode.Parent = BGWindows[(int)Mode.Prompt];
            InnerWindows[(int)Mode.Prompt] = mode;

            // Centred three quarters of the way down the inner window. UpdatePrompt clears it and
            // writes the newest prompt.
            ScreenText promptText = new ScreenText(font);
            promptText.Position = new Vector2(0.5f, 0.75f);
            promptText.Alignment = ScreenText.Justification.Center;
            promptText.Scale = new Vector2(0.5f, 0.3f);
            promptText.Text.AppendLine("0");
            promptText.Text.AppendLine("0");
            promptText.Text.AppendLine("0");
            promptText.Text.AppendLine("0");
            promptText.Text.AppendLine("0");
            promptText.Parent = InnerWindows[(int)Mode.Prompt];
            m_screenText[(int)Mode.Prompt].Add(promptText);
            m_promptText = promptText;
            #endregion

            #region Trading
            // Each market screen is created once and reused; UpdateTrade calls its SwitchModeStart
            // every time the player opens it.
            m_shipYard = new ShipLoadoutScreen(game, game.World);
            m_plaza = new PlazaScreen(game, game.World);
            m_bazaar = new BazaarScreen(game, game.World);

            m_townMode = TownMode.Select;
            m_marketType = MarketType.Bazaar;

            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = BackgroundPosition;
            mode.Scale = BackgroundScale;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.Trade].Add(mode);
            BGWindows[(int)Mode.Trade] = mode;

            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = new Vector2(0.05f, 0.1f);
            mode.Scale = new Vector2(0.9f, 0.8f);
            mode.Depth = 1.0f;
            mode.Cull = true;
            m_screenSpritesFront[(int)Mode.Trade].Add(mode);
            mode.Parent = BGWindows[(int)Mode.Trade];
            InnerWindows[(int)Mode.Trade] = mode;


            // Market title; UpdateTrade replaces its text with the town name every frame and hides
            // it once a market is open.
            ScreenText modeText = new ScreenText(font);
            modeText.Tint = Palette.Title;
            modeText.Position = new Vector2(0.6f, 0.25f);
            modeText.Alignment = ScreenText.Justification.Center;
            modeText.Scale = new Vector2(0.4f, 0.07f);
            modeText.Text.Append("hellohellohello");
            modeText.Parent = InnerWindows[(int)Mode.Trade];
            m_marketTitle = modeText;
            m_screenText[(int)Mode.Trade].Add(modeText);

            // Icons are added in Ship, Plaza, Bazaar order so that MarketType values can index
            // m_marketIcons. Each icon is paired with a background sprite further down at the same
            // position and scale but depth 1.0 instead of 0.9.
            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_shipyard"));
            mode.Position = new Vector2(0.3f, 0.3f);
            mode.Scale = MarketIconScale;
            mode.Depth = 0.9f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_screenSprites[(int)Mode.Trade].Add(mode);
            m_marketIcons.Add(mode);
            m_marketIconPositions.Add(mode.Position);

            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_crew"));
            mode.Position = new Vector2(0.4f, 0.8f);
            mode.Scale = MarketIconScale * 0.7f;
            mode.Depth = 0.9f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_screenSprites[(int)Mode.Trade].Add(mode);
            m_marketIcons.Add(mode);
            m_marketIconPositions.Add(mode.Position);

            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_goods"));
            mode.Position = new Vector2(0.75f, 0.35f);
            mode.Scale = MarketIconScale * 1.0f;
            mode.Depth = 0.9f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_screenSprites[(int)Mode.Trade].Add(mode);
            m_marketIcons.Add(mode);
            m_marketIconPositions.Add(mode.Position);

            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_shipyard_bg"));
            mode.Position = new Vector2(0.3f, 0.3f);
            mode.Scale = MarketIconScale;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_marketIconsBG.Add(mode);

            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_crew_bg"));
            mode.Position = new Vector2(0.4f, 0.8f);
            mode.Scale = MarketIconScale * 0.7f;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_marketIconsBG.Add(mode);

            mode = new ScreenSprite(new Handle<Texture2D>("ui_market_goods_bg"));
            mode.Position = new Vector2(0.75f, 0.35f);
            mode.Scale = MarketIconScale * 1.0f;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Parent = InnerWindows[(int)Mode.Trade];
            m_marketIconsBG.Add(mode);
            #endregion

            #region Exploration
            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = BackgroundPosition;
            mode.Scale = BackgroundScale;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.Explore].Add(mode);
            BGWindows[(int)Mode.Explore] = mode;

            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = new Vector2(0.05f, 0.1f);
            mode.Scale = new Vector2(0.9f, 0.8f);
            mode.Depth = 1.0f;
            mode.Cull = true;
            m_screenSpritesFront[(int)Mode.Explore].Add(mode);
            mode.Parent = BGWindows[(int)Mode.Explore];
            InnerWindows[(int)Mode.Explore] = mode;


            // Starts as condition icon 0 and almost transparent (alpha 0.1); UpdateExplore swaps
            // the texture each frame from the last success percentage.
            mode = new ScreenSprite(ExploreConditionIcons[0]);
            mode.Position = new Vector2(0.75f, 0.8f);
            mode.Scale = new Vector2(0.25f, 0.5f);
            mode.Origin = new Vector2(0.5f, 0.5f);
            mode.Depth = 0.5f;
            mode.Tint = new Color(1f, 1f, 1f, 0.1f);
            m_exploreConditionIcon = mode;
            m_screenSprites[(int)Mode.Explore].Add(mode);
            mode.Parent = InnerWindows[(int)Mode.Explore];


            // The four option rows start at y 0.25 and step by 0.165, which gives rows at 0.25,
            // 0.415, 0.58 and 0.745, each with its description 0.085 below. UpdateExplore
            // overwrites every row's text from the move list.
            float layoutTop = 0.25f;
            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectText;
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreSelectionText[0] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop + 0.085f);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectDescText;
            modeText.Text.Append("Move to a new area.");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreDescriptionText[0] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            layoutTop += 0.165f;
            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectText;
            modeText.Text.Append("Investigate");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreSelectionText[1] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop + 0.085f);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectDescText;
            modeText.Text.Append("Search your surroundings.");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreDescriptionText[1] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            layoutTop += 0.165f;
            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectText;
            modeText.Text.Append("Rest");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreSelectionText[2] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop + 0.085f);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectDescText;
            modeText.Text.Append("Find shelter.");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreDescriptionText[2] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            layoutTop += 0.165f;
            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectText;
            modeText.Text.Append("Return");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreSelectionText[3] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.2f, layoutTop + 0.085f);
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = ScaleExploreSelectDescText;
            modeText.Text.Append("Coward!");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreDescriptionText[3] = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            // Log rows start at (0.525, 0.15) and step down by 0.075 × 0.85 = 0.06375, so the
            // twelfth row sits at about y 0.851.
            var LogScale = new Vector2(0.45f, 0.075f);
            var LogStep = new Vector2(0, LogScale.Y * 0.85f);
            var LogStart = new Vector2(0.525f, 0.15f);
            for (int i = 0; i < ExploreLogText.Length; i++)
            {
                modeText = new ScreenText(font);
                modeText.Position = LogStart;
                modeText.Alignment = ScreenText.Justification.Left;
                modeText.Scale = LogScale;
                modeText.Text.Append("something is happening");
                modeText.Parent = InnerWindows[(int)Mode.Explore];
                modeText.Tint = Palette.Description;
                ExploreLogText[i] = modeText;
                LogStart += LogStep;
                m_screenText[(int)Mode.Explore].Add(modeText);
            }

            // Title row; UpdateExplore sets it to the current sector's name each frame.
            modeText = new ScreenText(font);
            modeText.Position = new Vector2(0.5f, 0.05f);
            modeText.Alignment = ScreenText.Justification.Center;
            modeText.Scale = new Vector2(0.4f, 0.075f);
            modeText.Text.Append("something is happening");
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            modeText.Tint = Palette.Title;
            IslandDescription = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);
            #region Hero Info
            var NameLabelScale = new Vector2(0.3f, 0.08f);
            var RoleScale = new Vector2(0.3f, 0.05f);
            var HealthLabelScale = new Vector2(0.3f, 0.074f);
            var FoeTagScale = new Vector2(0.3f, 0.1f);
            var NameLabelLoc = new Vector2(0.05f, 0.0f);
            var RoleLoc = new Vector2(0.05f, 0.055f);
            var HealthLabelLoc = new Vector2(0.10f, 0.13f);
            // Layout0 is the top of the first crew slot and Layout4 the spacing between slots.
            // Crew slot i's name therefore sits at (0.05, 0.25 + 0.1833 × i), which puts slot 3 at
            // y 0.8.
            var Layout0 = new Vector2(0, 0.25f);
            var Layout1 = Layout0 + NameLabelLoc;
            var Layout2 = Layout0 + RoleLoc;
            var Layout3 = Layout0 + HealthLabelLoc;
            var Layout4 = new Vector2(0, 0.18333334f);
            // Title colour with every channel, including alpha, scaled to 75%.
            var DarkDesc = new Color(Palette.Title.ToVector4() * 0.75f);

            // Right-aligned just left of a crew name. UpdateExplore clears it every frame and, in
            // crew-select mode, moves it beside the highlighted slot and rewrites it.
            modeText = new ScreenText(font);
            modeText.Position = Layout0 + NameLabelLoc + new Vector2(-0.01f, 0);
            modeText.Alignment = ScreenText.Justification.Right;
            modeText.Scale = FoeTagScale;
            modeText.Text.Append("Lead\nPoint");
            modeText.Tint = Palette.Description;
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreFrontTag = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            // The foe block sits 1.25 slot spacings above the first crew slot: 0.25 − 0.1833 ×
            // 1.25 ≈ 0.021.
            Vector2 Layout0Enemy = Layout0 - Layout4 * 1.25f;
            modeText = new ScreenText(font);
            modeText.Position = Layout0Enemy + NameLabelLoc;
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = NameLabelScale;
            modeText.Text.Append("HERO");
            modeText.Tint = Palette.Title;
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreFoeTag = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = Layout0Enemy + RoleLoc;
            modeText.Alignment = ScreenText.Justification.Left;
            modeText.Scale = RoleScale;
            modeText.Text.Append("Barrista");
            modeText.Tint = DarkDesc;
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreFoeRole = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            modeText = new ScreenText(font);
            modeText.Position = Layout0Enemy + HealthLabelLoc;
            modeText.Alignment = ScreenText.Justification.Center;
            modeText.Scale = HealthLabelScale;
            modeText.Text.Append("HERO");
            modeText.Tint = Palette.Description;
            modeText.Parent = InnerWindows[(int)Mode.Explore];
            ExploreFoeHealth = modeText;
            m_screenText[(int)Mode.Explore].Add(modeText);

            // Four crew slots, each with a name, role and health line placed at offsets 0, 0.055
            // and 0.13 below the slot top. The health line is centred and indented to x 0.10.
            for (int i = 0; i < 4; i++)
            {
                modeText = new ScreenText(font);
                modeText.Position = Layout1 + Layout4 * (float)i;
                modeText.Alignment = ScreenText.Justification.Left;
                modeText.Scale = NameLabelScale;
                modeText.Text.Append("HERO");
                modeText.Parent = InnerWindows[(int)Mode.Explore];
                modeText.Tint = Palette.Title;
                ExploreHeroTags[i] = modeText;
                m_screenText[(int)Mode.Explore].Add(modeText);

                modeText = new ScreenText(font);
                modeText.Position = Layout2 + Layout4 * (float)i;
                modeText.Alignment = ScreenText.Justification.Left;
                modeText.Scale = RoleScale;
                modeText.Text.Append("Barrista");
                modeText.Parent = InnerWindows[(int)Mode.Explore];
                modeText.Tint = DarkDesc;
                ExploreHeroRole[i] = modeText;
                m_screenText[(int)Mode.Explore].Add(modeText);

                modeText = new ScreenText(font);
                modeText.Position = Layout3 + Layout4 * (float)i;
                modeText.Alignment = ScreenText.Justification.Center;
                modeText.Scale = HealthLabelScale;
                modeText.Text.Append("HERO");
                modeText.Parent = InnerWindows[(int)Mode.Explore];
                modeText.Tint = Palette.Description;
                ExploreHeroHealth[i] = modeText;
                m_screenText[(int)Mode.Explore].Add(modeText);
            }
            #endregion

            #endregion

            #region Loot
            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = BackgroundPosition;
            mode.Scale = BackgroundScale;
            mode.Depth = 1.0f;
            mode.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.Loot].Add(mode);
            BGWindows[(int)Mode.Loot] = mode;

            mode = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            mode.Position = new Vector2(0.05f, 0.1f);
            mode.Scale = new Vector2(0.9f, 0.8f);
            mode.Depth = 1.0f;
            mode.Cull = true;
            m_screenSpritesFront[(int)Mode.Loot].Add(mode);
            mode.Parent = BGWindows[(int)Mode.Loot];
            InnerWindows[(int)Mode.Loot] = mode;

            // Eight loot rows share a height of 0.8 starting at y 0.1, which gives a step and text
            // height of 0.1 each. Amounts sit 0.2 to the right of the names. UpdateLoot assumes
            // both lists hold exactly eight rows.
            float right = 0.2f;
            float top = 0.1f;
            m_lootList = new List<ScreenText>();
            m_lootListAmounts = new List<ScreenText>();
            int numItems = 8;
            Vector2 lootLocation = new Vector2(right, top);
            Vector2 lootAmountsLocation = lootLocation + new Vector2(0.2f, 0.0f);
            Vector2 step = new Vector2(0, (0.8f) / (float)(numItems));
            Vector2 scale = new Vector2(0.3f, (0.8f) / (float)numItems);
            modeText = new ScreenText(font, new Vector2(0.5f, 0.05f), new Vector2(0.4f, 0.1f));
            modeText.Tint = Palette.Title;
            modeText.Alignment = ScreenText.Justification.Center;
            modeText.Text.Append("Flotsam");
            modeText.Parent = InnerWindows[(int)Mode.Loot];
            m_screenText[(int)Mode.Loot].Add(modeText);

            // UpdateLoot changes its tint with whether Activate is held.
            ScreenText confirmText = new ScreenText(font, new Vector2(0.7f, 0.5f), new Vector2(0.4f, 0.1f));
            confirmText.Tint = Palette.Hover1;
            confirmText.Alignment = ScreenText.Justification.Center;
            confirmText.Text.Append("Take aboard?");
            confirmText.Parent = InnerWindows[(int)Mode.Loot];
            m_lootConfirm = confirmText;
            m_screenText[(int)Mode.Loot].Add(confirmText);

            for (int i = 0; i < numItems; i++)
            {
                modeText = new ScreenText(font);
                modeText.Position = lootLocation + step * (float)i;
                modeText.Alignment = ScreenText.Justification.Left;
                modeText.Scale = scale;
                modeText.Text.Append("ITEM");
                modeText.Parent = InnerWindows[(int)Mode.Loot];
                modeText.Tint = Palette.Description;
                m_screenText[(int)Mode.Loot].Add(modeText);
                m_lootList.Add(modeText);

                modeText = new ScreenText(font);
                modeText.Position = lootAmountsLocation + step * (float)i;
                modeText.Alignment = ScreenText.Justification.Left;
                modeText.Scale = scale;
                modeText.Text.Append("0");
                modeText.Parent = InnerWindows[(int)Mode.Loot];
                modeText.Tint = Palette.Description;
                m_screenText[(int)Mode.Loot].Add(modeText);
                m_lootListAmounts.Add(modeText);
            }
            #endregion
            
            m_timeSinceIconStart = 0;

            // The quest-mode icon belongs to no mode window. It sits at (0.8, 0.8) with scale
            // (0.045, 0.08), taken from QuestModeIconScale.
            ScreenSprite questModeIcon = new ScreenSprite(EditCursorTexture);
            questModeIcon.Origin = new Vector2(0.5f, 0.5f);
            questModeIcon.Scale = QuestModeIconScale;
            questModeIcon.Depth = 0.5f;
            questModeIcon.Position = new Vector2(0.8f, 0.8f);
            questModeIcon.Cull = false;
            m_questModeIcon = questModeIcon;
            m_screenSpritesAlwaysVisible.Add(questModeIcon);
        }


        #region Shared Functions

        /// <summary>
        /// Sets up overlay settings, and computes UI updates.
        /// </summary>
        /// <param name="runTime">RunTime stats</param>
        public override void Update(RunTime runTime)
        {

            // Any queued prompt overrides the current mode before dispatch, so prompts are always
            // handled first.
            if (m_promptsQueued.Count > 0)
                m_mode = Mode.Prompt;

            // Input gate. It becomes true only once Activate is neither held nor depressed, and
            // turns false again after Activate is held for over one second or Deactivate is held.
            // SwitchModeStart clears it, so a press still down when the overlay opens is ignored
            // by UpdateExplore until it is released.
            if (!m_buttonPressReset && !Game.Controller.Held(ActionIn.Activate) && !Game.Controller.Depressed(ActionIn.Activate))
            {
                m_buttonPressReset = true;
            }
            else if (Game.Controller.HeldTime(ActionIn.Activate) > 1.0f || Game.Controller.Held(ActionIn.Deactivate))
            {
                m_buttonPressReset = false;
            }

            float dt = runTime.FrameTime;
            // Open animation grows at 7 per second here and caps at 1. When the game is not
            // paused, Draw adds its own 6 per second, so from 0 the value reaches 1 in about 1/13
            // of a second.
            float t = runTime.FrameTime * 7.0f;
            if (m_scaleIn + t < 1f)
                m_scaleIn += t;
            else
                m_scaleIn = 1f;

            // Wraps to 0 without carrying the remainder over.
            if (m_blinkTime + dt > 2.0f)
                m_blinkTime = 0.0f;
            else
                m_blinkTime += dt;

            // Ship read once for the close-out checks below.
            var ship = Game.World.Player.Ship;

            switch (m_mode)
            {
                case Mode.Prompt:
                    UpdatePrompt(runTime);
                    break;
                case Mode.Trade:
                    UpdateTrade(runTime);
                    break;
                case Mode.Explore:
                    UpdateExplore(runTime);
                    break;
                case Mode.Loot:
                    UpdateLoot(runTime);
                    break;
                default:
                    break;
            }

            // Cursor coordinates follow the active mode's inner window, so the parent is set
            // before the cursor updates.
            m_cursor.SetParentValues(InnerWindows[(int)m_mode]);
            m_cursor.Update(runTime);

            // Average cursor speed, clamped to 0..1, drives the writing sound. Below 0.1 no play
            // call is made; above it the volume equals the clamped speed, so a speed of 0.4 gives
            // volume 0.4.
            float magnitude = MathUtil.Saturate(m_cursor.VelocityAvg.Length());
            if (magnitude > 0.1f)
            {
                Game.Sounds.PlaySound(m_writeSnd, 0, true);
                Game.Sounds.SetVolume(m_writeSnd, magnitude);
            }

            // Closes the overlay when the ship's state no longer matches its surroundings: docked
            // but no longer dockable, exploring but no longer beachable, or looting with nothing
            // to loot. Other states never close it here.
            bool closeOut = false;
            if (ship.State == ShipState.Docked && !ship.Dockable(m_world))
            {
                closeOut = true;
            }
            else if (ship.State == ShipState.Exploring && !ship.Beachable(m_world))
            {
                closeOut = true;
            }
            else if (ship.State == ShipState.Looting && !ship.CanLoot(m_world))
            {
                closeOut = true;
            }

            if (closeOut)
            {
                Game.Scenarios.DeactivateQuestOverlay(runTime);
            }

            Game.World.DOF.LerpDOF(true, 100.0f, 0.0f, 1.0f);
        }

        /// <summary>
        /// Rebuilds the exploration screen every frame from m_exploreIsland: foe and crew status,
        /// then either the move options or the crew ordering depending on the panel, then the
        /// fading log and the camera focus. Moves are applied through ExploreIsland.UpdateExplore,
        /// and the overlay closes when the mission ends or no moves remain.
        /// </summary>
        private void UpdateExplore(RunTime runTime)
        {

            #region Activate with hold
            IslandDescription.Text.Length = 0;
            IslandDescription.Text.Append(Game.World.CurrentSector.GetName());

            int ToShow;

            // First clamp of the stored selection into the current move list; it is recomputed
            // after any move is applied.
            ToShow = MathUtil.Clamp((int)m_exploreSelect, 0, m_exploreIsland.m_allowableMoves.Count - 1);
            bool useAutomaticInput = true;

            // Used only to tint the highlighted option. useAutomaticInput is fixed at true, so
            // holding Deactivate also counts.
            bool activate = Game.Controller.Held(ActionIn.Activate) || (Game.Controller.Held(ActionIn.Deactivate) && useAutomaticInput);
            activate = activate && m_buttonPressReset;

            // Moves are applied only on these Depressed checks, and both are gated by
            // m_buttonPressReset.
            bool doubleActivate = Game.Controller.Depressed(ActionIn.Activate) && m_buttonPressReset;
            bool doubleDeactivate = Game.Controller.Depressed(ActionIn.Deactivate) && m_buttonPressReset;
            #endregion

            #region New Island stuff
            PlayerInstance player = m_world.Player;
            Character character = player.Character;
            SectionType types = Game.World.CurrentSector.SectionType;
            Town currentTown = Game.World.CurrentSector.Town;
            int exploresLeft = currentTown.TimesExplored;
            float lastExhaustion = m_exploreIsland.LastExhaustion;
            // Left and right switch panels; SwitchModeStart always starts on the move options.
            if (Game.Controller.Use(ActionIn.SelectLeft))
            {
                m_exploreMode = ExploreMode.CrewSelect;
            }
            else if (Game.Controller.Use(ActionIn.SelectRight))
            {
                m_exploreMode = ExploreMode.ExploreSelect;
            }

            // Foe text is cleared first so that it stays blank whenever no enemy is active.
            var crewCloud = Vector2.Zero;
            ExploreFrontTag.Text.Length = 0;
            ExploreFoeTag.Text.Length = 0;
            ExploreFoeRole.Text.Length = 0;
            ExploreFoeHealth.Text.Length = 0;
            if (m_exploreIsland.EnemyActive)
            {
                ExploreFoeTag.Tint = Palette.Warn;
                ExploreFoeTag.Text.Append(m_exploreIsland.EnemyName);
                // Capitalises the first letter in the displayed copy of the name; this needs a
                // non-empty EnemyName.
                ExploreFoeTag.Text[0] = char.ToUpperInvariant(m_exploreIsland.EnemyName[0]);
                ExploreFoeRole.Text.Append(m_exploreIsland.EnemyType);
                ExploreFoeHealth.Text.Append(m_exploreIsland.EnemyHealth);
            }

            // The four slots follow CrewOrder, so slot i shows whoever holds that position. Role
            // text is cleared for every slot each frame and refilled only for the highlighted slot
            // in crew-select mode.
            for (int i = 0; i < 4; i++)
            {
                Character.CrewPositions crewSpot = m_exploreIsland.CrewOrder[i];
                ExploreHeroRole[i].Text.Length = 0;
                if (character.HeroExists(crewSpot))
                {
                    CrewMember Hero = character.GetHero(crewSpot);

                    ExploreHeroTags[i].Tint = Palette.Title;
                    ExploreHeroTags[i].Text.Length = 0;
                    ExploreHeroTags[i].Text.Append(Hero.Name);
                    ExploreHeroRole[i].Text.Length = 0;

                    ExploreHeroHealth[i].Text.Length = 0;
                    ExploreHeroHealth[i].Tint = Palette.Description;

                    // Health shows the value, or KO, followed by any signed change from the
                    // island, e.g. health 12 with delta −3 gives "12 (-3)". The absolute value
                    // keeps the sign from appearing twice.
                    int healthDelta = m_exploreIsland.CrewHealthDelta[i];
                    if (Hero.KnockedOut)
                    {
                        ExploreHeroHealth[i].Text.Append("KO");
                        ExploreHeroHealth[i].Tint = Palette.Warn;
                    }
                    else
                    {
                        ExploreHeroHealth[i].Text.Append(Hero.Health);
                        ExploreHeroHealth[i].Tint = Palette.Description;
                    }
                    if (healthDelta != 0)
                    {
                        if (healthDelta > 0)
                        {
                            ExploreHeroHealth[i].Text.Append(" (+");
                        }
                        else
                        {
                            ExploreHeroHealth[i].Text.Append(" (-");
                        }
                        ExploreHeroHealth[i].Text.Append(MathUtil.Abs(healthDelta));
                        ExploreHeroHealth[i].Text.Append(")");
                    }
                }
                else
                {
                    // Empty position: greyed "Unfilled" with a health of 0.
                    ExploreHeroHealth[i].Text.Length = 0;
                    ExploreHeroTags[i].Text.Length = 0;
                    ExploreHeroRole[i].Text.Length = 0;
                    ExploreHeroTags[i].Text.Append("Unfilled");
                    ExploreHeroTags[i].Tint = Palette.Disabled;
                    ExploreHeroHealth[i].Text.Append("0");
                }
            }

            float LastExploreResults = m_exploreIsland.LastSuccessPercent;

            // Maps the success fraction to one of five icons: 0.5 × 5 = 2.5 gives icon 2, 1.0
            // gives 5 which clamps to 4, and negative values clamp to 0.
            int selector = MathUtil.Clamp((int)(ExploreConditionIcons.Length * LastExploreResults), 0, ExploreConditionIcons.Length - 1);
            m_exploreConditionIcon.Texture = ExploreConditionIcons[selector];

            float dt = runTime.FrameTime;
            // Option scales ease toward their target by 4 × frame time each frame.
            float tt = dt * 4.0f;
            #region Exploring Down Below
            // Every row is hidden first, so rows past the current move count stay hidden, as do
            // all rows in crew-select mode.
            for (int i = 0; i < 4; i++)
            {
                ExploreSelectionText[i].Cull = true;
                ExploreDescriptionText[i].Cull = true;
            }

            if (m_exploreMode == ExploreMode.ExploreSelect)
            {
                // Any exception in the options panel is caught and ignored, so the log, focus and
                // cursor below still update this frame.
                try
                {
                    if (m_exploreIsland.m_allowableMoves.Count > 0)
                    {
                        // Deactivate applies the highlighted move only if it is Return, Flee or
                        // Continue; Activate applies whichever move is highlighted. Deactivate is
                        // checked first, so it wins when both fire in the same frame.
                        if (doubleDeactivate)
                        {
                            var move = m_exploreIsland.m_allowableMoves[ToShow].Move;
                            if (move == ExploreIsland.MoveSelect.Return || move == ExploreIsland.MoveSelect.Flee || move == ExploreIsland.MoveSelect.Continue)
                                m_exploreIsland.UpdateExplore(Game, Game.World.Player.Character, Game.World.CurrentSector.Town, move);
                        }
                        else if (doubleActivate)
                        {
                            var move = m_exploreIsland.m_allowableMoves[ToShow].Move;
                            m_exploreIsland.UpdateExplore(Game, Game.World.Player.Character, Game.World.CurrentSector.Town, move);
                        }
                    }

                    // Closes the overlay and returns before the log, focus and cursor updates.
                    if (m_exploreIsland.MissionEnded || m_exploreIsland.m_allowableMoves.Count <= 0)
                    {
                        Game.Scenarios.DeactivateQuestOverlay(runTime);
                        return;
                    }

                    // Re-clamped because applying a move may have changed the move list.
                    ToShow = MathUtil.Clamp((int)m_exploreSelect, 0, m_exploreIsland.m_allowableMoves.Count - 1);



                    for (int i = 0; i < m_exploreIsland.m_allowableMoves.Count; i++)
                    {
                        ExploreSelectionText[i].Cull = false;
                        ExploreSelectionText[i].Tint = Palette.Inactive;
                        ExploreSelectionText[i].Text.Length = 0;
                        ExploreSelectionText[i].Text.Append(m_exploreIsland.m_allowableMoves[i].MoveName);

                        // The highlighted row targets 1.25× base and other rows shrink with
                        // distance. With ToShow 0, row 1 gives (0.75²)² × 0.25 + 1 ≈ 1.079 and row
                        // 3 about 1.001. On a frame where Activate applied a move, every row
                        // targets 0.5×.
                        float sizeMultiplier = 0.5f;
                        if (!doubleActivate)
                        {
                            sizeMultiplier = 1.0f - MathUtil.Abs(ToShow - i) * ExploreSelectCountInv;
                            sizeMultiplier *= sizeMultiplier;
                            sizeMultiplier = sizeMultiplier * sizeMultiplier * 0.25f + 1.0f;
                        }

                        ExploreSelectionText[i].Scale = Vector2.Lerp(ExploreSelectionText[i].Scale, ScaleExploreSelectText * sizeMultiplier, tt);

                        ExploreDescriptionText[i].Cull = true;
                    }

                    // Tint shows whether the activate input is held.
                    ExploreSelectionText[ToShow].Tint = Palette.SelectColor(activate);

                    ExploreDescriptionText[ToShow].Cull = false;
                    ExploreDescriptionText[ToShow].Text.Length = 0;
                    ExploreDescriptionText[ToShow].Tint = Palette.Description;

                    if (m_exploreIsland.m_allowableMoves.Count > 0)
                    {
                        ExploreDescriptionText[ToShow].Text.Append(m_exploreIsland.m_allowableMoves[ToShow].Description);
                        // Selection moves only on frames where Activate did not apply a move. A
                        // Deactivate press jumps to the last move, and the clamp keeps any result
                        // inside the move list.
                        if (!doubleActivate)
                        {
                            if (Game.Controller.Scroll(ActionIn.SelectDown))
                                ToShow++;
                            else if (Game.Controller.Scroll(ActionIn.SelectUp))
                                ToShow--;
                            else if (doubleDeactivate)
                                ToShow = m_exploreIsland.m_allowableMoves.Count - 1;

                            ToShow = MathUtil.Clamp(ToShow, 0, m_exploreIsland.m_allowableMoves.Count - 1);
                            m_exploreSelect = (ExploreSelect)ToShow;
                        }
                        // Cursor target inside the highlighted row: 10% across and halfway down
                        // its scale.
                        crewCloud = ExploreSelectionText[ToShow].Position + new Vector2(0.1f, 0.5f) * ExploreSelectionText[ToShow].Scale;
                    }
                }
                catch (Exception)
                {
                }
            }
            else if (m_exploreMode == ExploreMode.CrewSelect)
            {
                // Activate moves the highlighted member up one position, and the highlight follows
                // it by stepping to temp − 1; at slot 0 the clamp keeps it at 0. Deactivate
                // returns to the options panel.
                int temp = m_exploreCrewSelect;
                if (Game.Controller.Scroll(ActionIn.SelectUp))
                    temp--;
                else if (Game.Controller.Scroll(ActionIn.SelectDown))
                    temp++;
                else if (doubleActivate)
                {
                    m_exploreIsland.MoveUpCrew(temp);
                    temp--;
                }
                else if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_exploreMode = ExploreMode.ExploreSelect;
                }

                m_exploreCrewSelect = MathUtil.Clamp(temp, 0, 3);
                ExploreHeroTags[m_exploreCrewSelect].Tint = Palette.SelectColor(doubleActivate);
                ExploreFrontTag.Position = ExploreHeroTags[m_exploreCrewSelect].Position + new Vector2(-0.01f, 0);

                // At slot 0 the tag reads Lead Point; at any other slot it offers to move that
                // member up.
                if (m_exploreCrewSelect == 0)
                {
                    ExploreFrontTag.Text.Append("Lead\nPoint");
                }
                else
                {
                    ExploreFrontTag.Text.Append("Move\nup?");
                }
                // The highlighted slot's role line shows that slot's CrewOrder position value.
                ExploreHeroRole[m_exploreCrewSelect].Text.Append(m_exploreIsland.CrewOrder[m_exploreCrewSelect]);

                crewCloud = ExploreHeroTags[m_exploreCrewSelect].Position;
            }


            float Stepup = 1.0f / ExploreLogText.Length * 0.4f;
            float alpha = 0.5f + Stepup * m_exploreIsland.CurrentLogLineCount;
            var VDesc = Palette.Description.ToVector4();
            for (int i = 0; i < ExploreLogText.Length; i++)
            {
                // Requires LogLines to hold at least twelve entries.
                ExploreLogText[i].Text = m_exploreIsland.LogLines[i];
                ExploreLogText[i].Tint = new Color(VDesc.X, VDesc.Y, VDesc.Z, alpha);
                alpha -= Stepup;
            }

            for (int i = 0; i < m_exploreIsland.CurrentLogLineCount; i++)
            {
                ExploreLogText[i].Tint = Palette.Description;
            }

            Vector3 focusPos = Game.World.Player.Spatial.Position;
            // interpolator runs from 0.05 at depth 0 up to 1.0 at depth 1 and beyond, pulling the
            // focus from the player's position toward the world origin. The focus is then pushed
            // 10 units along the world normal, offset by the sine and cosine of the interpolator,
            // and has its Z set to the terrain height there.
            float interpolator = MathUtil.Saturate(m_exploreIsland.ExploreDepth) * 0.95f + 0.05f;
            focusPos = Vector3.Lerp(focusPos, Vector3.Zero, interpolator);
            focusPos += Game.World.GetWorldNormal(focusPos) * 10.0f;
            focusPos.X += MathUtil.Sin(interpolator) * 10.0f;
            focusPos.Y += MathUtil.Cos(interpolator) * 10.0f;
            focusPos.Z = Game.World.GetWorldHeight(focusPos);
            m_focusPos = focusPos;

            #endregion
            #endregion
            // The cursor follows the highlighted option or crew name; crewCloud stays at zero if
            // the options panel threw or had no moves.
            m_cursor.SetNormal(crewCloud, Cursor.CursorType.Edit);
            // Hides the quest icon while this mode runs and restarts its fade for when it
            // reappears; the other mode updates do the same.
            m_questModeIcon.Cull = true;
            m_timeSinceIconStart = 0.0f;
        }



        /// <summary>
        /// Runs the town screens. In Select the player picks a market, and opening one hands
        /// updates to that screen until it reports Closed. Each frame this also sets the camera
        /// focus to the chosen market, writes the town name and animates the three market icons.
        /// </summary>
        private void UpdateTrade(RunTime runTime)
        {
            if (m_townMode == TownMode.Select)
            {
                m_cursor.Show = false;
                // Requests the close but keeps running the rest of this method for the current
                // frame.
                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    Game.Scenarios.DeactivateQuestOverlay(runTime);
                }
                // Opening a market calls its SwitchModeStart and then one Update straight away, so
                // it is live on the same frame. MarketType.MAX opens nothing.
                if (Game.Controller.Use(ActionIn.Activate))
                {
                    switch (m_marketType)
                    {
                        case MarketType.Ship:
                            m_shipYard.SwitchModeStart(runTime);
                            m_shipYard.Update(runTime);
                            m_townMode = TownMode.ShipYard;
                            break;
                        case MarketType.Plaza:
                            m_plaza.SwitchModeStart(runTime);
                            m_plaza.Update(runTime);
                            m_townMode = TownMode.Plaza;
                            break;
                        case MarketType.Bazaar:
                            m_bazaar.SwitchModeStart(runTime);
                            m_bazaar.Update(runTime);
                            m_townMode = TownMode.Trade;
                            break;
                        case MarketType.MAX:
                            break;
                        default:
                            break;
                    }
                }
                // Direction picks a market directly rather than cycling: left and up pick the
                // shipyard, right picks the bazaar, and down picks the plaza.
                if (Game.Controller.Scroll(ActionIn.SelectLeft))
                {
                    m_marketType = MarketType.Ship;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectRight))
                {
                    m_marketType = MarketType.Bazaar;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectDown))
                {
                    m_marketType = MarketType.Plaza;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectUp))
                {
                    m_marketType = MarketType.Ship;
                }
            }
            else if (m_marketType == MarketType.Ship)
            {
                if (!m_shipYard.Closed)
                {
                    m_shipYard.Update(runTime);
                }
                else
                {
                    m_townMode = TownMode.Select;
                }
            }
            else if (m_marketType == MarketType.Plaza)
            {
                if (!m_plaza.Closed)
                {
                    m_plaza.Update(runTime);
                }
                else
                {
                    m_townMode = TownMode.Select;
                }
            }
            else if (m_marketType == MarketType.Bazaar)
            {
                if (!m_bazaar.Closed)
                {
                    m_bazaar.Update(runTime);
                }
                else
                {
                    m_townMode = TownMode.Select;
                }
            }

            m_questModeIcon.Cull = true;
            m_timeSinceIconStart = 0.0f;

            // The background window is hidden while a market screen is open.
            BGWindows[(int)Mode.Trade].Cull = (m_townMode == TownMode.Select) ? false : true;
            var spatial = Game.World.Player.Spatial;
            var FocusPos = spatial.Position;
            var FocusDest = FocusPos;
            var Town = Game.World.CurrentSector.Town;
            var home = Town.ParentSectorSpatial;
            var heading = home.Forward;
            // The camera focus moves to the chosen market's location, even during selection, so
            // the view follows the highlighted choice.
            if (MarketLocation == MarketType.Plaza)
            {
                FocusDest = Town.HallLocation;
            }
            else if (MarketLocation == MarketType.Ship)
            {
                FocusDest = Town.DockableArea.Position;
            }
            else if (MarketLocation == MarketType.Bazaar)
            {
                FocusDest = Town.TradeLocation;
            }
            m_focusPos = FocusDest;
            // The title shows only in the chooser.
            m_marketTitle.Cull = !AtMarket;
            m_marketTitle.Text.Length = 0;
            m_marketTitle.Text.Append(Town.Name);
            var SelectColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            var world = Game.World;
            Vector2 MyFocus = Vector2.Zero;
            bool AnyFocus = false;
            // At 60 frames per second lerpAmt is about 0.133.
            float lerpAmt = Game.RunTime.FrameTime * 8.0f;
            float lightLevel = world.EnvironmentSystem.NightIntensity;
            if (m_townMode == TownMode.Select)
            {
                MyFocus = m_marketIcons[(int)m_marketType].Position;
                #region Selector Icon Color and Scale
                // Unselected icons ease toward 0.9× base at lerpAmt / 4 per frame (about 0.033 at
                // 60 fps). The selected one eases toward 1.1× ten times more slowly (about
                // 0.0033). Every result is clamped between those two sizes.
                for (int i = 0; i < (int)MarketType.MAX; i++)
                {
                    Vector2 MinScale = MarketIconScale * 0.9f;
                    Vector2 MaxScale = MarketIconScale * 1.1f;
                    Vector2 SelectedScale = MarketIconScale;

                    float LerpPct = lerpAmt * 0.25f;

                    // Unselected icons tint from black toward Inactive as night intensity rises;
                    // the selected icon uses the press colour.
                    Color SelectedTint = Color.Lerp(Color.Black, Palette.Inactive, lightLevel);

                    bool SelectedThis = i == (int)m_marketType;
                    if (SelectedThis)
                    {
                        LerpPct *= 0.1f;
                        SelectedScale = MaxScale;
                        SelectedTint = SelectColor;
                    }
                    else
                    {
                        SelectedScale = MinScale;
                    }

                    SelectedScale = Vector2.Lerp(m_marketIcons[i].Scale, SelectedScale, LerpPct);
                    SelectedScale = Vector2.Clamp(SelectedScale, MinScale, MaxScale);

                    Color NormalTint = Color.Black;
                    Color DarkTint = SelectedTint;

                    // Icon and backdrop swap tints with night intensity. At 0 the icon is black
                    // over a tinted backdrop; at 1 the icon takes the tint over a black backdrop.
                    // The backdrop is offset by 0.001.
                    m_marketIcons[i].Tint = Color.Lerp(NormalTint, DarkTint, lightLevel);

                    m_marketIcons[i].Scale = SelectedScale;
                    // Positions are reset here every frame, which undoes the opened-market
                    // animation below.
                    m_marketIcons[i].Position = m_marketIconPositions[i];

                    m_marketIconsBG[i].Tint = Color.Lerp(DarkTint, NormalTint, lightLevel);
                    m_marketIconsBG[i].Scale = SelectedScale;
                    m_marketIconsBG[i].Position = m_marketIconPositions[i] + new Vector2(0.001f, 0.001f);
                }
                #endregion
            }



            // In the chooser the cursor targets the selected icon; with a market open it targets
            // zero.
            m_cursor.SetNormal(MyFocus, Cursor.CursorType.Edit);
            m_cursor.Show = AnyFocus == false;

            var nextMode = m_townMode;
            var showMarketIcons = nextMode == TownMode.Select;
            if (showMarketIcons)
            {
                for (int i = (int)MarketType.Ship; i < (int)MarketType.MAX; i++)
                {
                    m_marketIcons[i].Cull = false;
                }
            }
            else
            {
                for (int i = (int)MarketType.Ship; i < (int)MarketType.MAX; i++)
                {
                    m_marketIcons[i].Cull = true;
                }

                // The opened market's icon stays visible as a faint grey backdrop (alpha 0.1). It
                // grows toward 1.5× base by at most lerpAmt × 0.001 per frame and is repositioned
                // to One − scale / 2, which keeps it anchored toward the (1, 1) corner as it
                // grows.
                var localTextSprite = m_marketIcons[(int)m_marketType];

                var scaleDir = MarketIconScale * 1.5f - localTextSprite.Scale;
                var scaleAmt = MathUtil.Clamp(scaleDir.Length(), 0, lerpAmt * 0.001f);
                MathUtil.Normalize(ref scaleDir);
                var scale = localTextSprite.Scale + scaleDir * scaleAmt;
                localTextSprite.Position = Vector2.One - scale * 0.5f;
                localTextSprite.Scale = scale;
                localTextSprite.Tint = new Color(0.5f, 0.5f, 0.5f, 0.1f);
                localTextSprite.Cull = false;
            }

        }

        /// <summary>
        /// Fills two parallel columns, names in statName and values in stats, one line per stat in
        /// a fixed order of seven, so row n of each column belongs together. Both texts are cleared
        /// first. Morale is truncated to an int, and Intelligence is labelled Knowledge.
        /// </summary>
        public void DisplayCrewStats(ScreenText statName, ScreenText stats, ref CrewMember crew)
        {
            statName.Text.Length = 0;
            stats.Text.Length = 0;
            {
                stats.Text.Append((int)crew.Morale);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Morale");
            }
            {
                stats.Text.Append(crew.Health);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Health");
            }
            {
                stats.Text.Append(crew.Agility);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Agility");
            }
            {
                stats.Text.Append(crew.Ferocity);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Ferocity");
            }
            {
                stats.Text.Append(crew.Guile);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Guile");
            }
            {
                stats.Text.Append(crew.Intelligence);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Knowledge");
            }
            {
                stats.Text.Append(crew.Serenity);
                stats.Text.AppendLine();
                statName.Text.AppendLine("Serenity");
            }
        }


        /// <summary>
        /// Shows the nearest loot box's non-empty slots, or takes them on Activate. The overlay
        /// closes on Deactivate, when no box is near, or after taking.
        /// </summary>
        private void UpdateLoot(RunTime runTime)
        {
            m_cursor.Show = false;
            var player = m_world.Player;

            var currentLocation = player.Location;
            var lootIsPresent = m_world.LootMan.IsNearLootBox(currentLocation);
            if (Game.Controller.Use(ActionIn.Deactivate) || !lootIsPresent)
            {
                Game.Scenarios.DeactivateQuestOverlay(runTime);
                return;
            }

            var lootBox = m_world.LootMan.GetLootBox(currentLocation);

            if (Game.Controller.Use(ActionIn.Activate))
            {
                // Each of the eight slots is granted only if it holds items and the player accepts
                // the change. Each grant also awards experience equal to the count and logs a
                // message. The box is removed afterwards whether or not every slot was accepted.
                for (int i = 0; i < 8; i++)
                {
                    var takenCount = lootBox.LootCount[i];
                    if (takenCount > 0 && player.LootValidChange((PlayerItems)i, takenCount))
                    {
                        player.LootPlayer((PlayerItems)i, takenCount);
                        player.Character.AddExperience(takenCount, Game.Scenarios.SpellLog, m_world.Player, m_world.SpellMan);
                        Game.Scenarios.SpellLog.SendMessage("You looted " + ((PlayerItems)i) + " (" + takenCount + ")", player, SpellLogFlag.Loot);
                    }
                }
                m_world.LootMan.RemoveNearestLootBox(player.Location);
                Game.Scenarios.DeactivateQuestOverlay(runTime);
            }
            else
            {
                // Non-empty slots are packed into consecutive rows starting at half the blank
                // count, so the list is centred vertically. For example, 3 items leave 5 blanks,
                // start at row 2 and fill rows 2 to 4. Every row is hidden first.
                int numItems = 0;
                for (int i = 0; i < 8; i++)
                {
                    if (lootBox.LootCount[i] > 0)
                    {
                        numItems++;
                    }

                    m_lootList[i].Cull = true;
                    m_lootListAmounts[i].Cull = true;
                }
                int numBlank = 8 - numItems;
                int ListIndex = numBlank / 2;
                for (int i = 0; i < 8; i++)
                {
                    int amount = lootBox.LootCount[i];
                    if (amount > 0)
                    {
                        m_lootList[ListIndex].Text.Length = 0;
                        m_lootList[ListIndex].Text.Append((Loot)i);
                        m_lootListAmounts[ListIndex].Text.Length = 0;
                        m_lootListAmounts[ListIndex].Text.Append(amount);
                        m_lootList[ListIndex].Cull = false;
                        m_lootListAmounts[ListIndex].Cull = false;
                        ListIndex++;
                    }
                }
                // Confirm text tint shows whether Activate is held.
                m_lootConfirm.Tint = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
                m_questModeIcon.Cull = true;
                m_timeSinceIconStart = 0.0f;
            }


        }

        /// <summary>
        /// True while any prompt is queued.
        /// </summary>
        public bool PromptActive
        {
            get { return m_promptsQueued.Count > 0; }
        }

        /// <summary>
        /// Queues the prompt and switches the mode straight to Prompt.
        /// </summary>
        public void AddPrompt(string prompt)
        {
            m_promptsQueued.Add(prompt);

            m_mode = Mode.Prompt;
        }

        /// <summary>
        /// Shows the newest prompt. Deactivate drops it, so the next-newest appears on the
        /// following frame, and the overlay closes once the queue is empty.
        /// </summary>
        private void UpdatePrompt(RunTime runTime)
        {
            if (m_promptsQueued.Count == 0)
            {
                Game.Scenarios.DeactivateQuestOverlay(runTime);
                return;
            }

            if (Game.Controller.Use(ActionIn.Deactivate))
            {
                // Removes the prompt currently shown, which is the last one added.
                m_promptsQueued.RemoveAt(m_promptsQueued.Count - 1);
                if (m_promptsQueued.Count < 1)
                    Game.Scenarios.DeactivateQuestOverlay(runTime);
            }
            else
            {
                m_promptText.Text.Length = 0;
                m_promptText.Text.Append(m_promptsQueued[m_promptsQueued.Count - 1]);
            }

            m_questModeIcon.Cull = true;
            m_timeSinceIconStart = 0.0f;
        }

        /// <summary>
        /// Render the overlay.
        /// </summary>
        /// <param name="renderer">Active renderer</param>
        /// <param name="runTime">Runtime stats</param>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            // The open animation moves at 6 per second here: it shrinks toward 0 while Paused and
            // grows toward 1 otherwise, so pausing retracts the window.
            float dt = runTime.FrameTime * 6f;
            float scale = m_scaleIn;
            if (Paused)
            {
                if (scale - dt > 0f)
                {
                    scale -= dt;
                }
                else
                {
                    scale = 0f;
                }
            }
            else
            {
                if ((scale + dt) < 1f)
                {
                    scale += dt;
                }
                else
                {
                    scale = 1f;
                }
            }

            m_scaleIn = scale;


            if (!Hidden)
            {
                // An open market screen is drawn instead of the overlay.
                if (m_mode == Mode.Trade && !AtMarket && m_marketType == MarketType.Ship)
                {
                    m_shipYard.Draw(renderer, runTime);
                }
                else if (m_mode == Mode.Trade && !AtMarket && m_marketType == MarketType.Plaza)
                {
                    m_plaza.Draw(renderer, runTime);
                }
                else if (m_mode == Mode.Trade && !AtMarket && m_marketType == MarketType.Bazaar)
                {
                    m_bazaar.Draw(renderer, runTime);
                }
                else
                {
                    // Runs before drawing and may change m_mode, which decides the layers pushed
                    // below.
                    UpdateQuestIcon();
                    // SmoothStep eases the scale, so the windows grow from nothing and slide up
                    // from one screen height below: size 0 puts them at (0.5, 1.5) and size 1 at
                    // (0.5, 0.5).
                    float size = MathUtil.SmoothStep(m_scaleIn);
                    Vector2 actualScale = BackgroundScale * size;
                    Vector2 actualPosition = BackgroundPosition + (1.0f - size) * new Vector2(0f, 1f);
                    for (int i = 0; i < 4; i++)
                    {
                        BGWindows[i].Scale = actualScale;
                        BGWindows[i].Position = actualPosition;
                        BGWindows[i].Depth = 1.0f;
                    }
                    // Back, middle (sprites then text) and front layers are flushed in turn so
                    // each is drawn over the last; the cursor is drawn last of all.
                    renderer.Push(m_screenSpritesBack[(int)m_mode]);
                    renderer.FlushSprites();
                    renderer.Push(m_screenSprites[(int)m_mode]);
                    renderer.Push(m_screenText[(int)m_mode]);
                    renderer.FlushSprites();
                    renderer.Push(m_screenSpritesFront[(int)m_mode]);
                    renderer.FlushSprites();

                    renderer.Push(m_cursor.CursorSprite);
                    renderer.FlushSprites();
                }
            }

            // Drawn even when Hidden or while a market screen is open, so the quest icon stays
            // visible.
            renderer.Push(m_screenSpritesAlwaysVisible);
            renderer.FlushSprites();
        }

        /// <summary>
        /// Picks the quest icon's texture, its visibility and the overlay mode from the prompt
        /// queue and the ship's state, then fades the icon. In Normal state the order is loot, then
        /// dock, then beach, then the anchor icon. Any change of icon, or the icon reappearing,
        /// restarts the fade.
        /// </summary>
        private void UpdateQuestIcon()
        {
            var ship = Game.World.Player.Ship;
            var newMode = m_mode;
            var newIcon = m_questModeIcon.Texture;
            if (m_promptsQueued.Count > 0)
            {
                m_questModeIcon.Cull = true;
                newMode = Mode.Prompt;
            }
            else
            {
                switch (ship.State)
                {
                    case ShipState.Normal:
                        if (ship.CanLoot(m_world))
                        {
                            if (m_questModeIcon.Cull || newMode != Mode.Loot || newIcon != QuestModeIcons[3])
                            {
                                newIcon = QuestModeIcons[3];
                                newMode = Mode.Loot;
                                m_timeSinceIconStart = 0.0f;
                                m_questModeIcon.Cull = false;
                            }
                        }
                        else if (ship.Dockable(m_world))
                        {
                            if (m_questModeIcon.Cull || newMode != Mode.Trade || newIcon != QuestModeIcons[1])
                            {
                                newIcon = QuestModeIcons[1];
                                newMode = Mode.Trade;
                                m_timeSinceIconStart = 0.0f;
                                m_questModeIcon.Cull = false;
                            }
                        }
                        else if (ship.Beachable(m_world))
                        {
                            if (m_questModeIcon.Cull || newMode != Mode.Explore || newIcon != QuestModeIcons[2])
                            {
                                newIcon = QuestModeIcons[2];
                                newMode = Mode.Explore;
                                m_timeSinceIconStart = 0.0f;
                                m_questModeIcon.Cull = false;
                            }
                        }
                        else
                        {
                            if (m_questModeIcon.Cull || newIcon != QuestModeIcons[4])
                            {
                                newIcon = QuestModeIcons[4];
                                m_timeSinceIconStart = 0.0f;
                                m_questModeIcon.Cull = false;
                            }
                            // While anchored, the timer is held at zero, which keeps the icon at
                            // nearly full alpha.
                            if (ship.Anchored)
                            {
                                m_timeSinceIconStart = 0.0f;
                            }
                        }
                        break;
                    // A capsized ship hides the icon and leaves the mode unchanged.
                    case ShipState.CapSized:
                        m_questModeIcon.Cull = true;
                        break;
                    // Other states show the icon for the current mode. If the icon was hidden, it
                    // reappears only while Paused.
                    default:
                        newIcon = QuestModeIcons[(int)newMode];
                        if (m_questModeIcon.Cull)
                        {
                            m_timeSinceIconStart = 0.0f;
                            m_questModeIcon.Cull = !Paused;
                        }
                        break;
                }
            }

            m_questModeIcon.Texture = newIcon;
            m_mode = newMode;

            // Fades over 4 seconds with alpha = (1 − t / 4) × 0.7, e.g. 0.7 at t 0 and 0.35 at t
            // 2. Updates stop once t reaches 4, which leaves alpha near 0.
            if (m_timeSinceIconStart < 4.0f)
            {
                m_timeSinceIconStart += Game.RunTime.FrameTime;
                m_questModeIcon.Tint = new Color(1f, 1f, 1f, (1f - m_timeSinceIconStart * 0.25f) * 0.7f);
            }
        }

        /// <summary>
        /// Invoked when mode transiting.
        /// </summary>
        /// <param name="runTime">RunTime stats</param>
        public override void SwitchModeStart(RunTime runTime)
        {

            // Runs when the overlay opens: resets the option highlight and the input gate, then
            // picks the mode from the ship's state.
            m_exploreSelect = ExploreSelect.OptionA;

            m_buttonPressReset = false;
            var ship = Game.World.Player.Ship;
            if (ship.State == ShipState.Docked)
            {
                // Docking always opens the market chooser with the bazaar selected.
                m_townMode = TownMode.Select;
                m_marketType = MarketType.Bazaar;
                m_mode = Mode.Trade;
            }
            else if (ship.State == ShipState.Exploring)
            {
                // Starts the expedition with the Start move before the first frame, and places the
                // player on the options panel with the crew highlight at slot 0.
                m_exploreIsland.UpdateExplore(Game, Game.World.Player.Character, Game.World.CurrentSector.Town, ExploreIsland.MoveSelect.Start);
                m_mode = Mode.Explore;
                m_exploreMode = ExploreMode.ExploreSelect;
                m_exploreCrewSelect = 0;
            }
            else if (ship.State == ShipState.Looting)
            {
                m_mode = Mode.Loot;
            }
            else
            {
                m_mode = Mode.Prompt;
            }
            // Restarts the open animation and parks the cursor at the bottom centre.
            m_scaleIn = 0;
            m_cursor.SetNormal(new Vector2(0.5f, 1f), Cursor.CursorType.Look);

            // Forces a full garbage collection at the transition.
            GC.Collect();
        }

        /// <summary>
        /// Invoked when transit is complete.
        /// </summary>
        /// <param name="runTime">RunTime stats</param>
        public override void SwitchModeEnd(RunTime runTime)
        {
            // On close, the quest icon reappears with a fresh fade and the ship returns to Normal
            // unless it has capsized.
            m_timeSinceIconStart = 0.0f;
            m_questModeIcon.Cull = false;
            var ship = Game.World.Player.Ship;
            if (ship.State != ShipState.CapSized)
                ship.State = ShipState.Normal;

            // Saves the profile each time the overlay closes.
            Game.SaveProfile();

            GC.Collect();
        }

        #endregion
    }
}
