//-----------------------------------------------------------------------------
// 
// GameOverlay
//
//-----------------------------------------------------------------------------
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectB
{
    /// <summary>
    /// game overlay. actually the ship interface....
    /// </summary>
	public class GameOverlay : GameScenario
	{
        //-----------------------------------------------------------------------------
        // Fields
        //-----------------------------------------------------------------------------
        const int SpellListCount = 8;
        /// <summary>
        /// Number of crew roster rows on the crew tab. It is also the length limit passed to the
        /// keyboard result for a crew nickname, which matches the ten-character prompt, and the
        /// starting capacity of several sprite lists.
        /// </summary>
        const int CrewListCount = 10;
        /// <summary>
        /// Size of the fixed pool of nest sprites, type sprites and crew name texts built once in
        /// the constructor. UpdateShipDisplay indexes the pool up to the ship's NestCount, so a
        /// ship spec must not have more than 20 nests.
        /// </summary>
        private const int MaxNestSprites = 20;
        /// <summary>
        /// Seconds that the Deactivate hold time must exceed before Update closes the overlay. Draw
        /// divides the hold time by this value to drive the shake and roll-out. SwitchModeEnd
        /// pauses the controller for the same length of time.
        /// </summary>
        private const float CloseHoldTime = 0.25f;
        /// <summary>
        /// The first four values line up with the four hero slots: they index m_crewHeros and are
        /// cast to Character.CrewPositions and CrewUpgradeMode. CrewSelect means the cursor is in
        /// the roster. UpdateCrew tests "&lt; CrewSelect" to mean "in the hero column", so the
        /// declaration order matters.
        /// </summary>
        public enum CrewSelectMode
        {
            First,
            Navigator,
            Doctor,
            Shipwright,
            CrewSelect,
            MAX,
        }
        /// <summary>
        /// Its first four values share their numbers with CrewSelectMode, so UpdateCrew can cast a
        /// pending promotion straight back to the hero slot it came from. None means no promotion
        /// is in progress.
        /// </summary>
        public enum CrewUpgradeMode
        {
            First,
            Navigator,
            Doctor,
            Shipwright,
            None,
            MAX,
        }

		/// <summary>
		/// One value per tab. The integer value indexes the per-mode sprite and text lists,
		/// BGWindows, InnerWindows and BackGroundOffset. MAX is the count, and tab navigation wraps
		/// over 0 to MAX-1.
		/// </summary>
		public enum Mode
		{
            MapView,
            CharacterCustom,

            ShipCustom,
            CrewCustom,
            SpellCustom,
			MAX
		}

        public Mode CurrentMode { get { return m_mode; } }
		
        private Mode m_mode;
        /// <summary>
        /// While true, Update reads Deactivate, SelectDown/Activate and SelectLeft/SelectRight as
        /// tab-bar navigation. The constructor and SwitchModeStart set it to false.
        /// </summary>
        private bool m_tabSelect;
        private World m_world;
        private Camera m_mapCamera;

        /// <summary>
        /// Holds the five background windows, one per mode. Draw pushes this list first every
        /// frame, so the tabs that are not selected still show behind the current one.
        /// </summary>
        private List<ScreenSprite> m_screenSpritesAll;
        /// <summary>
        /// The next four arrays each hold one list per Mode. Draw pushes only the lists for the
        /// current mode, in the order back, main sprites, text, front, flushing between groups so
        /// each layer batch is drawn separately.
        /// </summary>
        private List<ScreenSprite>[] m_screenSpritesFront;
        private List<ScreenSprite>[] m_screenSprites;
        private List<ScreenSprite>[] m_screenSpritesBack;
        private List<ScreenText>[] m_screenText;

        /// <summary>
        /// Texture for an active spell slot that holds no spell. It is also used to clear the large
        /// highlighted icon before each spell screen update.
        /// </summary>
        static Handle<Texture2D> EmptySpellIcon = new Handle<Texture2D>("ui_spellicon_empty");

        /// <summary>
        /// Centre and size of a tab window once fully opened. Draw interpolates each window from
        /// the bottom centre of the screen toward this position and from zero scale toward this
        /// size as the open animation runs.
        /// </summary>
        private readonly Vector2 BackgroundPosition = new Vector2(0.5f, 0.5f);
        private readonly Vector2 BackgroundScale = new Vector2(0.8f, 0.8f);
        /// <summary>
        /// Per-mode offset added to each tab window, so stacked windows stay slightly apart. Draw
        /// also multiplies the X component into the resting tilt of the windows that are not
        /// selected. There is exactly one entry per Mode value.
        /// </summary>
        private Vector2[] BackGroundOffset = new Vector2[]
        {
            new Vector2(-0.005f, 0f),
            new Vector2(0.005f, -0.01f),
            new Vector2(0.01f, -0.015f),
            new Vector2(0.015f, 0.01f),
            new Vector2(0f, 0f),
        };

        /// <summary>
        /// Accumulates frame time in Update and drops back to zero once it passes two seconds.
        /// </summary>
        private float m_blinkTime;
        private readonly Vector2 TabUnselectedScale = new Vector2(0.099f, 0.075f);
        private readonly Vector2[] TabUnselectedPositions = new Vector2[]
        {
            new Vector2(0.1f, 0.125f),
            new Vector2(0.2f, 0.125f),
            new Vector2(0.3f, 0.125f),
            new Vector2(0.4f, 0.125f),
        };


        /// <summary>
        /// A single sprite instance shared by the crew, spell and ship tabs, because it is added to
        /// each of their front lists. Update reparents it to the current window, then each tab's
        /// update sets its own texture, origin, cull and position, so a tab that does not set these
        /// inherits whatever the previous tab left.
        /// </summary>
        private ScreenSprite m_cursor;
        private readonly Handle<Texture2D> CursorEdit = new Handle<Texture2D>("ui_edit_cursor");
        private readonly Handle<Texture2D> CursorLook = new Handle<Texture2D>("ui_inspect_cursor");
        private readonly Handle<Texture2D> CursorDeploy = new Handle<Texture2D>("ui_deploy_cursor");

        private Handle<Texture2D> FlagAlpha = new Handle<Texture2D>("tb_flag_cloth_alpha");
        private Handle<Texture2D> FlagBeta = new Handle<Texture2D>("tb_flag_cloth_beta");
        private Handle<Texture2D> FlagNeutral = new Handle<Texture2D>("tb_sail_cloth_black");

        /// <summary>
        /// Both arrays are indexed by Mode, and the constructor fills every slot. Update sets the
        /// cursor's parent from BGWindows and Draw animates every entry of it each frame.
        /// </summary>
        private ScreenSprite[] InnerWindows;
        private ScreenSprite[] BGWindows;

        /// <summary>
        /// Tracks which active spell slot the radial selector points at. UpdateSpellScreen feeds it
        /// the held directions and reads SpellSelected and SpellSlotSelected back.
        /// </summary>
        SpellCasterUI m_casterUI;

        /// <summary>
        /// EditActiveSpells moves around the circle of active slots. SelectSpell moves through the
        /// spell list to choose what goes into the chosen slot. Tabbing always resets the mode to
        /// EditActiveSpells.
        /// </summary>
        enum SpellMode
        {
            EditActiveSpells,
            SelectSpell,
            SpellEarnedSelect,
            MAX
        }

        private SpellMode m_spellMode;

        private ScreenSprite m_spellBG;
        private ScreenSprite m_spellInner;
        private List<ScreenSprite> m_spellIcons;
        private ScreenSprite m_spellHighlighted;
        private ScreenText m_spellDescriptionName;
        private ScreenText m_spellDescriptionKnown;
        private ScreenText m_spellDescription;
        
        private List<ScreenText> m_spellList;
        private List<ScreenSprite> m_spellListIcon;

        /// <summary>
        /// Index into the combined list of known spells followed by unknown spells. It is clamped
        /// each frame to the caster's TotalSpellCount.
        /// </summary>
        private int m_spellSelected;
        /// <summary>
        /// Active slot index, clamped to SpellCaster.MaxSpellSlots - 1 each frame.
        /// </summary>
        private int m_activeSpellSelected;

        private ScreenSprite m_characterBG;
        private ScreenSprite m_characterInner;
        private ScreenSprite m_characterFlag;

        private ScreenText m_characterName;
        private ScreenText m_characterCreatedDate;
        private ScreenText m_characterLevelClass;

        private ScreenText m_characterStats;
        private ScreenText m_characterStatNames;

        private ScreenText m_captainLogTitle;
        /// <summary>
        /// One text row per visible logbook line. DisplayCharacterStats fills the rows from the
        /// session log starting at m_spellLogOffset.
        /// </summary>
        private ScreenText[] m_captainLog;
        static int VisibleLogCount = 14;

        private ScreenSprite m_crewBG;
        private ScreenSprite m_crewInner;

        private ScreenText m_crewName;
        private ScreenText m_crewStats;
        private ScreenText m_crewStatNames;
        private ScreenText m_crewLikes;
        private ScreenText m_crewDislikes;
        /// <summary>
        /// Non-null while the on-screen keyboard for a crew nickname is open. While it is set, the
        /// roster cannot scroll and the cursor cannot move left into the hero column. It is cleared
        /// when the result is read and in SwitchModeStart.
        /// </summary>
        private IAsyncResult m_crewNameResult;

        private List<ScreenText> m_crewList;
        private List<ScreenText> m_crewHeros;
        private List<ScreenText> m_crewHerosTags;

        private CrewSelectMode m_crewSelectMode;
        private CrewUpgradeMode m_crewPromoteMode;
        private int m_crewListSelected;
        /// <summary>
        /// First stage of the two-press rename: the first Activate sets it, and the second Activate
        /// opens the keyboard. Deactivate, scrolling, moving left or a pending promotion clear it.
        /// </summary>
        private bool m_crewNameEditConfirm;


        /// <summary>
        /// Index of the first session-log entry shown on the character tab. It moves in steps of
        /// three and is reset to 0 each time the overlay opens.
        /// </summary>
        private int m_spellLogOffset;

        private ScreenSprite m_shipBG;
        private ScreenSprite m_shipInner;

        // two water planes, rotated 180 degrees and crossfaded
        private ScreenSprite m_shipLayout;
        /// <summary>
        /// Both water sprites get the water texture in UpdateShipDisplay. The third is rotated by
        /// Pi and shifted down 0.1, and their alphas are driven in opposite directions by
        /// m_shipWaterAnim.
        /// </summary>
        private ScreenSprite m_shipLayout2;
        private ScreenSprite m_shipLayout3;
        /// <summary>
        /// Phase in radians that grows by 4 per second while the ship tab is shown. The sine of
        /// this phase crossfades the two water layers about every 1.57 seconds.
        /// </summary>
        private float m_shipWaterAnim;

        private ScreenText m_shipName;
        private ScreenText m_shipDeploy;
        private ScreenText m_shipCargoList;
        private ScreenText m_shipCargoCountList;

        static Handle<Texture2D> m_texNestEmpty = new Handle<Texture2D>("ui_nest");
        static Handle<Texture2D> m_texNestInfantry = new Handle<Texture2D>("ui_nest_infantry");
        /// <summary>
        /// Indexed by (int)shipSpec.NestTypes[i], so nest type values must lie in 0 to 3.
        /// </summary>
        private static readonly Handle<Texture2D>[] NestTextures = new Handle<Texture2D>[]
        {
            new Handle<Texture2D>("ui_nest_sniper"),
			new Handle<Texture2D>("ui_nest_cannon"),
			new Handle<Texture2D>("ui_nest_artillery"),
			new Handle<Texture2D>("ui_nest_armor")
        };

		private float m_timeSinceNestMove;
		private int m_nestSelected;
       
        private List<ScreenSprite> m_nestSprites;
        private List<ScreenSprite> m_nestTypeSprites;
        private List<ScreenText> m_nestCrewName;
        
        /// <summary>
        /// Set by the first Activate on the ship tab and cleared by Deactivate. While it is set, a
        /// second Activate applies the selected ship and respawns at port. SwitchModeStart clears
        /// it.
        /// </summary>
        private bool m_redeployConfirm;

        /// <summary>
        /// Seconds since the need-port message was triggered. It starts at 1000 so the message
        /// stays hidden. Update adds frame time every frame, and UpdateShipDisplay shows the
        /// message while the value is under 4.
        /// </summary>
        private float m_timeSinceNeedPortMessage;
		/// <summary>
		/// Index into Character.Ships. SwitchModeStart sets it to the index of the ship currently
		/// sailed, and UpdateShipScreen clamps it and writes it back.
		/// </summary>
		private int m_shipSpecSelected;

        private ScreenSprite m_overlayMapBG;
        private ScreenSprite m_overlayMapInner;

        /// <summary>
        /// One base sprite and one water tint sprite per map section. Both lists are stored as
        /// column + row * MapSectionWidth, the same index UpdateMap computes as j + i *
        /// MapSectionWidth.
        /// </summary>
        private List<ScreenSprite> m_screenSpritesMap;
        private List<ScreenSprite> m_screenSpritesMapWater;
        
        private ScreenText m_mapPlaceName;
        private List<ScreenText> m_mapPlaceNames;
        static float MapShipSize = 0.02f;
        /// <summary>
        /// The Y scale is multiplied by 16/9 so the icon has the same on-screen width and height on
        /// a 16:9 display. With MapShipSize 0.02 this gives (0.02, 0.0356).
        /// </summary>
        static Vector2 MapShipScale = new Vector2(MapShipSize, MapShipSize * 16f / 9f);
        /// <summary>
        /// Seventeen sprites for other ships, indexed directly by position in
        /// world.AllPlayerInstances, plus one sprite per trail point of the player's ship.
        /// </summary>
        List<ScreenSprite> m_oShips;
        List<ScreenSprite> m_mapTrail;

        ScreenSprite m_mapSun;
        ScreenSprite m_mapMoon;
        ScreenSprite m_mapWind;

        /// <summary>
        /// Map zoom from 0 to 1. Draw uses it to blend the map window scale between MapMinScale
        /// (0.8) and MapMaxScale (1.5).
        /// </summary>
        float m_mapScale;

        static Handle<Texture2D> m_texMapShip = new Handle<Texture2D>("ui_map_ship");
        static Handle<Texture2D> m_texIsland = new Handle<Texture2D>("ui_map_island");
        static Handle<Texture2D> m_texWater = new Handle<Texture2D>("ui_map_water_01");
        static Handle<Texture2D> m_texOpenWater = new Handle<Texture2D>("ui_map_openwater");
        static Handle<Texture2D> m_texMapSun = new Handle<Texture2D>("ui_sun");
        static Handle<Texture2D> m_texMapWind = new Handle<Texture2D>("ui_cloud_blow");
        static Handle<Texture2D> m_texMapMoon = new Handle<Texture2D>("ui_moon");

        /// <summary>
        /// Centre of the map window. UpdateMap and Update ease it each frame and clamp it to 0.25
        /// to 0.75 on both axes.
        /// </summary>
        private Vector2 m_mapWindowPos;

        static Vector2 MinPos = new Vector2(0.05f, 0.05f);
        static Vector2 MaxPos = new Vector2(0.95f, 0.95f);
        static Vector2 NormalWindowScale = new Vector2(0.8f, 0.8f);
        /// <summary>
        /// Open-animation progress from 0 to 1. Update raises it by 7 per second and Draw raises it
        /// by 6 per second. Draw lowers it while the scenario is paused, and hides the overlay once
        /// it reaches 0.
        /// </summary>
        float m_scaleIn;

        /// <summary>
        /// String-table handle for the paper sound. It is played when the overlay opens or closes
        /// and, more quietly, on every tab change.
        /// </summary>
        Handle<String> m_paperRuffleSnd;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="game"></param>
        public GameOverlay(GameManager game, World world)
            : base(game)
        {
            // The constructor builds every sprite and text for all five tabs once. The per-tab
            // update methods only rewrite text, tint, texture, cull and position, so no widget is
            // created or destroyed while the overlay runs.
            m_captainLog = new ScreenText[VisibleLogCount];

            m_mapPlaceNames = new List<ScreenText>(WorldMap.MapSectionCount);
            m_oShips = new List<ScreenSprite>(16);

            m_mapTrail = new List<ScreenSprite>(Ship.TrailCount);

            m_paperRuffleSnd = game.Strings.Add("snd_paper");

            m_mode = Mode.MapView;
            m_tabSelect = false;
            m_world = world;

            m_blinkTime = 0f;
            m_scaleIn = 0f;

            m_screenSpritesAll = new List<ScreenSprite>(CrewListCount);

            // Every mode gets a list in each layer, even when it stays empty, because Draw indexes
            // these arrays by the current mode without checking.
            m_screenSpritesFront = new List<ScreenSprite>[(int)Mode.MAX];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSpritesFront[i] = new List<ScreenSprite>(CrewListCount);
            }

            m_screenSprites = new List<ScreenSprite>[ (int)Mode.MAX ];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSprites[i] = new List<ScreenSprite>(CrewListCount);
            }

            m_screenSpritesBack = new List<ScreenSprite>[ (int)Mode.MAX ];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenSpritesBack[i] = new List<ScreenSprite>(CrewListCount);
            }

            m_screenText = new List<ScreenText>[ (int)Mode.MAX ];
            for (int i = 0; i < (int)Mode.MAX; i++)
            {
                m_screenText[i] = new List<ScreenText>(4);
            }

            InnerWindows = new ScreenSprite[ (int)Mode.MAX ];
            BGWindows = new ScreenSprite[ (int)Mode.MAX ];

            // Create cursor.
            ScreenSprite cursor = new ScreenSprite(CursorEdit);
            // Origin (0, 1) puts the bottom-left corner of the texture on the cursor position. The
            // width 0.05625 is 0.1 * 9/16, so on a 16:9 screen the cursor is as wide as it is
            // tall.
            cursor.Origin = new Vector2(0f, 1f);
            cursor.Scale = new Vector2(0.056250002f, 0.1f);
            cursor.Depth = 0.5f;
            cursor.Position = new Vector2(0.5f, 0.5f);
            m_cursor = cursor;
            // The same cursor object goes into three front lists, so the crew, spell and ship tabs
            // draw it. The map and character tabs never push it.
            m_screenSpritesFront[(int)Mode.CrewCustom].Add(cursor);
            m_screenSpritesFront[(int)Mode.SpellCustom].Add(cursor);
            m_screenSpritesFront[(int)Mode.ShipCustom].Add(cursor);


            FontGroup yellowFont = Palette.Font;

            m_crewNameResult = null;

            // Create overlay window.
            ScreenSprite overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            // Character tab background. Like the other tab backgrounds it is centred on
            // BackgroundPosition, added to its mode's back list and stored in BGWindows so the
            // constructor's last loop can copy it into m_screenSpritesAll.
            overlaySprite.Position = BackgroundPosition;
            overlaySprite.Scale = BackgroundScale;
            overlaySprite.Depth = 1f;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);


            m_screenSpritesBack[(int)Mode.CharacterCustom].Add(overlaySprite);
            m_characterBG = overlaySprite;
            BGWindows[(int)Mode.CharacterCustom] = overlaySprite;

            // Inner.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            // Inner window at (0.05, 0.1) with size (0.9, 0.8) relative to its background. It is
            // marked culled, the flag used elsewhere to hide sprites, so it works as a parent
            // frame that children position against.
            overlaySprite.Position = new Vector2(0.05f, 0.1f);
            overlaySprite.Scale = new Vector2(0.9f, 0.8f);
            overlaySprite.Depth = 1f;
            overlaySprite.Cull = true;

            m_screenSpritesFront[(int)Mode.CharacterCustom].Add(overlaySprite);
            m_characterInner = overlaySprite;
            m_characterInner.Parent = m_characterBG;
            InnerWindows[(int)Mode.CharacterCustom] = overlaySprite;

            overlaySprite = new ScreenSprite(FlagNeutral);
            overlaySprite.Position = new Vector2(0f, 0.5f);
            overlaySprite.Origin = new Vector2(0f, 0.5f);
            overlaySprite.Scale = new Vector2(1f, 0.75f);
            overlaySprite.Depth = 0.99f;
            // A grey tint at 0.05 alpha leaves the faction flag as a faint backdrop.
            // UpdateCharacter swaps its texture by faction and slowly grows its scale.
            overlaySprite.Tint = new Color(0.5f, 0.5f, 0.5f, 0.05f);

            m_characterFlag = overlaySprite;
            m_characterFlag.Parent = m_characterInner;

            m_screenSpritesFront[(int)Mode.CharacterCustom].Add(overlaySprite);





            // Texts parented to the background window are placed in that window's 0 to 1 space, so
            // they follow the window as Draw moves, scales and tilts it.
            m_characterName = new ScreenText(yellowFont);
            m_characterName.Parent = m_characterBG;
            m_characterName.Text.Append("Nameless");
            m_characterName.Scale = new Vector2(1f, 0.075f);
            m_characterName.Position = new Vector2(0.25f, 0.12f);
            m_characterName.Alignment = ScreenText.Justification.Center;
            m_screenText[(int)Mode.CharacterCustom].Add(m_characterName);

            m_characterCreatedDate = new ScreenText(yellowFont);
            m_characterCreatedDate.Parent = m_characterBG;
            m_characterCreatedDate.Text.Append("");
            m_characterCreatedDate.Position = new Vector2(0.05f, 0.175f);
            m_characterCreatedDate.Scale = new Vector2(1f, 0.07f);

            m_characterLevelClass = new ScreenText(yellowFont);
            m_characterLevelClass.Parent = m_characterBG;
            m_characterLevelClass.Text.Append("");
            m_characterLevelClass.Position = new Vector2(0.25f, 0.175f);
            m_characterLevelClass.Scale = new Vector2(1f, 0.06f);
            m_characterLevelClass.Alignment = ScreenText.Justification.Center;
            m_screenText[(int)Mode.CharacterCustom].Add(m_characterLevelClass);



            // Two text columns share one layout: stat names start at X 0.25 and are 0.1 wider,
            // while the values are right-justified in a box starting at X 0.15.
            Vector2 statsScale = new Vector2(0.2f, 0.63f);
            m_characterStatNames = new ScreenText(yellowFont);
            m_characterStatNames.Parent = m_characterBG;
            m_characterStatNames.Text.Append("");
            m_characterStatNames.Position = new Vector2(0.25f, 0.25f);
            m_characterStatNames.Scale = statsScale + new Vector2(0.1f, 0f);
            m_screenText[(int)Mode.CharacterCustom].Add(m_characterStatNames);

            m_characterStats = new ScreenText(yellowFont);
            m_characterStats.Parent = m_characterBG;
            m_characterStats.Text.Append("");
            m_characterStats.Position = new Vector2(0.15f, 0.25f);
            m_characterStats.Scale = statsScale;
            m_characterStats.Alignment = ScreenText.Justification.Right;
            m_screenText[(int)Mode.CharacterCustom].Add(m_characterStats);



            Vector2 logScale = new Vector2(0.3f, 0.05f);
            Vector2 logPosition = new Vector2(0.6f, 0.12f);

            m_captainLogTitle = new ScreenText(yellowFont);
            m_captainLogTitle.Parent = m_characterBG;
            m_captainLogTitle.Text.Append("Logbook");
            // The title is centred half the log width to the right, at (0.6 + 0.15, 0.12) = (0.75,
            // 0.12).
            m_captainLogTitle.Position = logPosition + logScale * new Vector2(0.5f, 0f);
            m_captainLogTitle.Alignment = ScreenText.Justification.Center;
            m_captainLogTitle.Scale = new Vector2(0.2f, 0.075f);
            m_captainLogTitle.Tint = Palette.Description;
            m_screenText[(int)Mode.CharacterCustom].Add(m_captainLogTitle);

            logPosition.X = 0.9f;
            // The rows start half a title height lower, at Y 0.12 + 0.0375 = 0.1575,
            // right-justified at X 0.9.
            logPosition.Y += m_captainLogTitle.Scale.Y * 0.5f;
            Vector2 textStart = logPosition;

            // The remaining height down to Y 0.9 is split evenly over the 14 rows: (0.9 - 0.1575)
            // / 14 ≈ 0.053 per row. Each row box is 1.5 times that gap, about 0.08 tall.
            Vector2 textArea = new Vector2(0.2f, 0.9f - logPosition.Y);
            Vector2 textGap = new Vector2(0f, textArea.Y / VisibleLogCount);
            logScale.Y = textGap.Y * 1.5f;
            for (int i = 0; i < VisibleLogCount; i++)
            {
                ScreenText text = new ScreenText(yellowFont);
                text.Parent = m_characterBG;
                text.Position = logPosition;
                text.Scale = logScale;
                text.Tint = Palette.Description;
                text.Alignment = ScreenText.Justification.Right;
                m_captainLog[i] = text;
                m_screenText[(int)Mode.CharacterCustom].Add(text);

                logPosition += textGap;
            }


            // Crew selection starts in the roster with no promotion pending. Tab changes reset the
            // select mode to the roster again.
            m_crewListSelected = 0;
			m_crewSelectMode = CrewSelectMode.CrewSelect;
            m_crewPromoteMode = CrewUpgradeMode.None;


            // Crew Background
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            overlaySprite.Position = BackgroundPosition;
            overlaySprite.Scale = BackgroundScale;
            overlaySprite.Depth = 1f;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.CrewCustom].Add(overlaySprite);
            m_crewBG = overlaySprite;
            BGWindows[(int)Mode.CrewCustom] = overlaySprite;

            // Inner.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            overlaySprite.Position = new Vector2(0.05f, 0.1f);
            overlaySprite.Scale = new Vector2(0.9f, 0.8f);
            overlaySprite.Depth = 1f;
            overlaySprite.Cull = true;
            m_screenSpritesFront[(int)Mode.CrewCustom].Add(overlaySprite);
            m_crewInner = overlaySprite;
            m_crewInner.Parent = m_crewBG;
            InnerWindows[(int)Mode.CrewCustom] = overlaySprite;
            


            // Name header and stat columns hang off a common anchor. The name is centred at (0.7,
            // 0.2025), the stat names start at X 0.6 and the values at X 0.725.
            Vector2 heroPos = new Vector2(0f, 0.2525f);
            Vector2 charNamePos = heroPos + new Vector2(0.7f, -0.05f);
            m_crewName = new ScreenText(yellowFont);
            m_crewName.Parent = m_characterBG;
            m_crewName.Text.Append("Nameless");
            m_crewName.Scale = new Vector2(1f, 0.075f);
            m_crewName.Position = charNamePos;
            m_crewName.Alignment = ScreenText.Justification.Center;
            m_screenText[(int)Mode.CrewCustom].Add(m_crewName);
            

            Vector2 statsSizeCrew = new Vector2(0.2f, 0.42f);
            m_crewStatNames = new ScreenText(yellowFont);
            m_crewStatNames.Parent = m_crewBG;
            m_crewStatNames.Position = heroPos + new Vector2(0.6f, 0f);
            m_crewStatNames.Scale = statsSizeCrew + new Vector2(0.1f, 0f);
            m_screenText[(int)Mode.CrewCustom].Add(m_crewStatNames);

            m_crewStats = new ScreenText(yellowFont);
            m_crewStats.Parent = m_crewBG;
            m_crewStats.Position = heroPos + new Vector2(0.725f, 0f);
            m_crewStats.Scale = statsSizeCrew;
            m_screenText[(int)Mode.CrewCustom].Add(m_crewStats);

            Vector2 likesSize = new Vector2(0.3f, 0.11f);
            m_crewLikes = new ScreenText(yellowFont);
            m_crewLikes.Parent = m_crewBG;
            // Likes sit directly under the stat block, at Y 0.2525 + 0.42 = 0.6725. Dislikes sit
            // one likes-box lower, at 0.7825.
            m_crewLikes.Position = m_crewStatNames.Position + new Vector2(0f, statsSizeCrew.Y);
            m_crewLikes.Scale = likesSize;
            m_screenText[(int)Mode.CrewCustom].Add(m_crewLikes);

            m_crewDislikes = new ScreenText(yellowFont);
            m_crewDislikes.Parent = m_crewBG;
            m_crewDislikes.Position = m_crewLikes.Position + new Vector2(0f, m_crewLikes.Scale.Y);
            m_crewDislikes.Scale = likesSize;
            m_screenText[(int)Mode.CrewCustom].Add(m_crewDislikes);



            m_crewHeros = new List<ScreenText>(4);
            m_crewHerosTags = new List<ScreenText>(4);

            // Four role/name pairs stacked from Y 0.2. The gap from a role tag to its name is 0.06
            // (0.055 + 0.005), and from a name to the next tag it is 0.1 (0.06 + 0.04). Each slot
            // is therefore 0.16 tall, with tags at Y 0.2, 0.36, 0.52 and 0.68.
            Vector2 heroTextPosition = new Vector2(0.2f, 0.2f);
            Vector2 heroNameScale = new Vector2(0.2f, 0.055f);
            Vector2 heroTagsScale = new Vector2(0.2f, 0.06f);
            Vector2 heroNamePosGap = new Vector2(0f, heroNameScale.Y + 0.005f);
            Vector2 heroTagsPosGap = new Vector2(0f, heroTagsScale.Y + 0.04f);

            Vector2 heroTextPos = heroTextPosition;
            for (int i = 0; i < 4; i++)
            {
                ScreenText heroTags = new ScreenText(yellowFont);
                heroTags.Alignment = ScreenText.Justification.Right;
                heroTags.Parent = m_characterBG;
                heroTags.Text.Append("");
                heroTags.Position = heroTextPos;
                heroTags.Scale = heroNameScale;
                heroTags.Tint = Palette.Inactive;

                // Role Name.
                heroTags.Text.Append((Character.CrewPositions)i);

                m_screenText[(int)Mode.CrewCustom].Add(heroTags);
                m_crewHerosTags.Add(heroTags);
                heroTextPos += heroNamePosGap;

                ScreenText heroName = new ScreenText(yellowFont);
                heroName.Alignment = ScreenText.Justification.Right;
                heroName.Parent = m_characterBG;
                heroName.Text.Append("");
                heroName.Position = heroTextPos;
                heroName.Scale = heroTagsScale;

                m_screenText[(int)Mode.CrewCustom].Add(heroName);
                m_crewHeros.Add(heroName);
                heroTextPos += heroTagsPosGap;
            }


            // Crew Roster
            m_crewList = new List<ScreenText>(CrewListCount);
            // Ten right-justified roster rows, 0.06 apart, from Y 0.2 to 0.74. UpdateCrew fills
            // them with names or placeholder text.
            Vector2 listPos = new Vector2(0.4f, 0.2f);
            Vector2 listScale = new Vector2(0.2f, 0.06f);
            Vector2 listPosGap = new Vector2(0f, 0.06f);
            for (int i = 0; i < CrewListCount; i++)
            {
                ScreenText crew = new ScreenText(yellowFont);
                crew.Alignment = ScreenText.Justification.Right;
                crew.Parent = m_characterBG;
                crew.Text.Append("");
                crew.Position = listPos + listPosGap * i;
                crew.Scale = listScale;
                m_screenText[(int)Mode.CrewCustom].Add(crew);
                m_crewList.Add(crew);
            }


            // Ship.
            m_timeSinceNestMove = 0f;
			// Ship tab state. The nest index starts at 0 and the selected ship spec starts at 0
			// until SwitchModeStart finds the ship currently in use.
			m_nestSelected = 0;
            m_shipSpecSelected = 0;

            m_timeSinceNeedPortMessage = 1000f;
            
            // The ship tab background uses its own texture. The inner window that follows uses the
            // common one.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_ship"));
            overlaySprite.Position = BackgroundPosition;
            overlaySprite.Scale = BackgroundScale;
            overlaySprite.Depth = 1f;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.ShipCustom].Add(overlaySprite);
            m_shipBG = overlaySprite;
            BGWindows[(int)Mode.ShipCustom] = overlaySprite;

            // Inner.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            overlaySprite.Position = new Vector2(0.05f, 0.1f);
            overlaySprite.Scale = new Vector2(0.9f, 0.8f);
            overlaySprite.Depth = 1f;
            overlaySprite.Cull = true;
            m_screenSpritesFront[(int)Mode.ShipCustom].Add(overlaySprite);
            m_shipInner = overlaySprite;
            m_shipInner.Parent = m_shipBG;
            InnerWindows[(int)Mode.ShipCustom] = overlaySprite;

            // Ship layout.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_white"));
            // The ship layout sprite and the two water sprites all start as plain white at the
            // same place. UpdateShipDisplay sets their textures, scale, tints and, for the ship,
            // position from the selected ShipSpec every frame.
            overlaySprite.Position = new Vector2(0.25f, 0.5f);
            overlaySprite.Origin = new Vector2(0.5f);
            overlaySprite.Scale = new Vector2(0.5f, 0.95f);
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_shipInner;
            m_screenSpritesBack[(int)Mode.ShipCustom].Add(overlaySprite);
            m_shipLayout = overlaySprite;

            // Water Layer.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_white"));
            overlaySprite.Position = new Vector2(0.25f, 0.5f);
            overlaySprite.Origin = new Vector2(0.5f);
            overlaySprite.Scale = new Vector2(0.5f, 0.95f);
            overlaySprite.Depth = 0.95f;
            overlaySprite.Parent = m_shipInner;
            m_screenSpritesBack[(int)Mode.ShipCustom].Add(overlaySprite);
            m_shipLayout2 = overlaySprite;


            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_white"));
            overlaySprite.Position = new Vector2(0.25f, 0.5f);
            overlaySprite.Origin = new Vector2(0.5f);
            overlaySprite.Scale = new Vector2(0.5f, 0.95f);
            overlaySprite.Depth = 0.95f;
            overlaySprite.Parent = m_shipInner;
            m_screenSpritesBack[(int)Mode.ShipCustom].Add(overlaySprite);
            m_shipLayout3 = overlaySprite;

            // Ship cargo info + name.
            Vector2 nestScale = new Vector2(0.056250002f, 0.1f);

            // Two parallel columns: item names, and right-justified counts in the description
            // colour. Both are cleared and rebuilt every frame, and UpdateShipDisplay overwrites
            // their positions with X 0.2 and 0.25.
            ScreenText trailText = new ScreenText(yellowFont);
            trailText.Alignment = ScreenText.Justification.Right;
            trailText.Scale = new Vector2(0.3f, 0.9f);
            trailText.Position = new Vector2(0.7f, 0.05f);
            trailText.Text.Append("heyo");
            m_screenText[(int)Mode.ShipCustom].Add(trailText);
            trailText.Parent = m_shipInner;
            m_shipCargoList = trailText;

            trailText = new ScreenText(yellowFont);
            trailText.Alignment = ScreenText.Justification.Right;
            trailText.Scale = new Vector2(0.3f, 0.9f);
            trailText.Position = new Vector2(0.75f, 0.05f);
            trailText.Tint = Palette.Description;
            trailText.Text.Append("0");
            m_screenText[(int)Mode.ShipCustom].Add(trailText);
            trailText.Parent = m_shipInner;
            m_shipCargoCountList = trailText;

            // Nest icon things.
            m_nestSprites = new List<ScreenSprite>(MaxNestSprites);
            // Each pool entry is a nest frame at depth 0.61, a nest type icon at depth 0.6 at the
            // same spot, and a centred crew name. UpdateShipDisplay positions the first NestCount
            // entries and culls the rest.
            m_nestTypeSprites = new List<ScreenSprite>(MaxNestSprites);
            m_nestCrewName = new List<ScreenText>(MaxNestSprites);
            for (int i = 0; i < MaxNestSprites; i++)
            {
                ScreenSprite sprite = new ScreenSprite(m_texNestEmpty);
                sprite.Scale = nestScale;
                m_nestSprites.Add(sprite);
                m_screenSprites[(int)Mode.ShipCustom].Add(sprite);
                sprite.Parent = m_shipInner;
                sprite.Depth = 0.61f;
                sprite.Origin = new Vector2(0.5f, 0.5f);
                sprite.Tint = new Color(1f, 1f, 1f, 0.9f);

                sprite = new ScreenSprite(NestTextures[0]);
                sprite.Scale = nestScale;
                sprite.Depth = 0.6f;
                m_nestTypeSprites.Add(sprite);
                m_screenSprites[(int)Mode.ShipCustom].Add(sprite);
                sprite.Parent = m_shipInner;
                sprite.Origin = new Vector2(0.5f, 0.5f);

                ScreenText crewName = new ScreenText(yellowFont);
                crewName.Alignment = ScreenText.Justification.Center;
                crewName.Scale = new Vector2(0.2f, 0.06f);
                sprite.Depth = 0.6f;
                m_screenText[(int)Mode.ShipCustom].Add(crewName);
                crewName.Parent = m_shipInner;
                m_nestCrewName.Add(crewName);
            }



            // Useful info.
            trailText = new ScreenText(yellowFont);
            // The ship name and deploy prompt start at X 0.3333, but UpdateShipDisplay moves them
            // to the ship's centre line at X 0.666 every frame.
            trailText.Alignment = ScreenText.Justification.Center;
            trailText.Scale = new Vector2(0.25f, 0.085f);
            trailText.Position = new Vector2(0.3333f, 0.05f);
            trailText.Text.Append("Clipper");
            m_screenText[(int)Mode.ShipCustom].Add(trailText);
            trailText.Parent = m_shipInner;
            m_shipName = trailText;

            trailText = new ScreenText(yellowFont);
            trailText.Alignment = ScreenText.Justification.Center;
            trailText.Scale = new Vector2(0.4f, 0.16f);
            trailText.Position = new Vector2(0.3333f, 0.8f);
            trailText.Text.Append("Deploy");
            m_screenText[(int)Mode.ShipCustom].Add(trailText);
            trailText.Parent = m_shipInner;
            m_shipDeploy = trailText;
            

            m_casterUI = new SpellCasterUI();
            
            m_spellMode = SpellMode.EditActiveSpells;
            m_spellSelected = 0;

            // Spell Background
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            overlaySprite.Position = BackgroundPosition;
            overlaySprite.Scale = BackgroundScale;
            overlaySprite.Depth = 1f;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellBG = overlaySprite;
            BGWindows[(int)Mode.SpellCustom] = overlaySprite;

            // Inner.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            overlaySprite.Position = new Vector2(0.05f, 0.1f);
            overlaySprite.Scale = new Vector2(0.9f, 0.8f);
            overlaySprite.Depth = 1f;
            overlaySprite.Cull = true;
            m_screenSpritesFront[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellInner = overlaySprite;
            m_spellInner.Parent = m_spellBG;
            InnerWindows[(int)Mode.SpellCustom] = overlaySprite;


            // Active spell slots in a circle.
            m_spellIcons = new List<ScreenSprite>(SpellListCount);

            // Eight active-slot icons placed on an ellipse around (0.15, 0.5), 45 degrees apart,
            // clockwise from the top. The radius (0.084375, 0.15) is 0.15 scaled by (9/16, 1) so
            // the ring looks round on 16:9. The first slot sits at (0.15, 0.35). Slot numbers
            // index this list, so SpellCaster.MaxSpellSlots must not exceed 8.
            Vector2 spellIconScale = new Vector2(0.056250002f, 0.1f);
            Vector2 spellCirclePos = new Vector2(0.15f, 0.5f);
			float spellCircleSizeMul = 0.15f;
            Vector2 spellCircleSize = new Vector2(0.5625f, 1f) * spellCircleSizeMul;
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position =  spellCirclePos + new Vector2(0f, -1f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(0.707f, -0.707f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(1f, 0f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(0.707f, 0.707f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(0f, 1f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);
            
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(-0.707f, 0.707f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);


            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(-1f, 0f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = spellCirclePos + new Vector2(-0.707f, -0.707f) * spellCircleSize;
            overlaySprite.Scale = spellIconScale;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellIcons.Add(overlaySprite);



            ScreenText descriptionName = new ScreenText(yellowFont);
            descriptionName.Alignment = ScreenText.Justification.Center;
            descriptionName.Scale = new Vector2(0.3f, 0.08f);
            // Spell name centred at (0.5, 0.3). The large faint icon below is placed at the same
            // point so it sits behind the name.
            descriptionName.Position = new Vector2(0.5f, 0.3f);
            descriptionName.Depth = 0.9f;
            descriptionName.Parent = m_spellInner;
            m_screenText[(int)Mode.SpellCustom].Add(descriptionName);
            m_spellDescriptionName = descriptionName;

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
            overlaySprite.Position = m_spellDescriptionName.Position;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);
            overlaySprite.Scale = new Vector2(0.2f, 0.2f);
            // With CorrectAspect set and alpha 0.1, the highlighted spell's icon is a faint square
            // backdrop. UpdateSpellScreen changes its texture and tint.
            overlaySprite.CorrectAspect = true;
            overlaySprite.Depth = 0.9f;
            overlaySprite.Parent = m_spellInner;
            overlaySprite.Tint = new Color(1f, 1f, 1f, 0.1f);
            m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
            m_spellHighlighted = overlaySprite;


            descriptionName = new ScreenText(yellowFont);
            descriptionName.Alignment = ScreenText.Justification.Center;
            descriptionName.Scale = new Vector2(0.3f, 0.05f);
            descriptionName.Position = new Vector2(0.5f, 0.35f);
            descriptionName.Depth = 0.9f;
            descriptionName.Parent = m_spellInner;
            m_screenText[(int)Mode.SpellCustom].Add(descriptionName);
            m_spellDescriptionKnown = descriptionName;


            descriptionName = new ScreenText(yellowFont);
            // Description body, 0.5 by 0.25, starting at (0.375, 0.55). UpdateSpellScreen clears
            // it and rewrites it every frame.
            descriptionName.Scale = new Vector2(0.5f, 0.25f);
            descriptionName.Position = new Vector2(0.375f, 0.55f);
            descriptionName.Depth = 0.9f;
            descriptionName.Parent = m_spellInner;
            descriptionName.Text.AppendLine("WHAT");
            descriptionName.Text.AppendLine("WHAT");
            descriptionName.Text.AppendLine("WHAT");
            m_screenText[(int)Mode.SpellCustom].Add(descriptionName);
            m_spellDescription = descriptionName;


            

            m_spellList = new List<ScreenText>(SpellListCount);
            m_spellListIcon = new List<ScreenSprite>(SpellListCount);

            // text
            Vector2 listIconPos = new Vector2(0.85f, 0.2f);
            // The list spans Y 0.2 to 0.8 in eight rows: (1 - 0.4) / 8 = 0.075 per row. Rows sit
            // at Y 0.2, 0.275, ... 0.725, right-justified against X 0.85.
            Vector2 spellListGap = new Vector2(0f, (1f - listIconPos.Y * 2f) / SpellListCount);
            Vector2 spellListTextScale = new Vector2(0.4f, 0.06f);
            for (int i = 0; i < SpellListCount; i++)
            {
                ScreenText crew = new ScreenText(yellowFont);
                crew.Scale = spellListTextScale;
                crew.Alignment = ScreenText.Justification.Right;
                crew.Position = listIconPos + spellListGap * i;
                crew.Depth = 0.9f;
                crew.Parent = m_spellInner;
                crew.Text.Append("HI");
                m_screenText[(int)Mode.SpellCustom].Add(crew);
                m_spellList.Add(crew);
            }
            // icon
            spellIconScale *= 0.5f;
            // List icons are half the slot icon size, (0.028125, 0.05), and shifted right by one
            // icon width. Each icon therefore starts at X 0.878, just right of its row's text.
            listIconPos += new Vector2(spellIconScale.X, 0f);
            for (int i = 0; i < SpellListCount; i++)
            {
                overlaySprite = new ScreenSprite(new Handle<Texture2D>("tl_white"));
                overlaySprite.Position = listIconPos + spellListGap * i;
                overlaySprite.Origin = new Vector2(0f, 0f);
                overlaySprite.Scale = spellIconScale;
                overlaySprite.Depth = 0.9f;
                overlaySprite.Parent = m_spellInner;
                m_screenSpritesBack[(int)Mode.SpellCustom].Add(overlaySprite);
                m_spellListIcon.Add(overlaySprite);
            }

            m_activeSpellSelected = 0;
            // End Spell Edit


            // Setup Map Screen
            m_mapCamera = new Camera();
            // The four values are start X, start Y, end X, end Y. UpdateMap replaces this every
            // frame with the inner map window's world rectangle, so the camera follows the window
            // as it moves and zooms.
            m_mapCamera.Viewport = new ViewportPosition(0.1f, 0.1f, 0.9f, 0.9f);
            m_mapCamera.Orthographic = true;

            m_mapScale = 0f;
            m_mapWindowPos = new Vector2(0.5f, 0.5f);
            // With m_mapScale at 0 the map window starts at MapMinScale, centred at (0.5, 0.5).
            Vector2 baseScale = Vector2.Lerp(MapMinScale, MapMaxScale, m_mapScale);
            Vector2 windowScale = baseScale;
            Vector2 windowPos = m_mapWindowPos;

            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_map"));
            overlaySprite.Position = windowPos;
            overlaySprite.Scale = windowScale;
            overlaySprite.Depth = 1f;
            overlaySprite.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesBack[(int)Mode.MapView].Add(overlaySprite);
            m_overlayMapBG = overlaySprite;
            BGWindows[(int)Mode.MapView] = overlaySprite;

            // Inner.
            overlaySprite = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_map"));
            overlaySprite.Position = new Vector2(0.05f, 0.1f);
            overlaySprite.Scale = new Vector2(0.9f, 0.8f);
            overlaySprite.Depth = 1f;
            overlaySprite.Cull = true;
            m_screenSpritesFront[(int)Mode.MapView].Add(overlaySprite);
            m_overlayMapInner = overlaySprite;
            m_overlayMapInner.Parent = m_overlayMapBG;
            InnerWindows[(int)Mode.MapView] = overlaySprite;

            m_screenSpritesMap = new List<ScreenSprite>(WorldMap.MapSectionCount);
            m_screenSpritesMapWater = new List<ScreenSprite>(WorldMap.MapSectionCount);


            // Width of one map section in the window's 0 to 1 space. Sprite centres start half a
            // cell in. For example, with 8 sections per side each cell would be 0.125 wide and the
            // first centre would be at 0.0625.
            float mapSprHalfWidth = (1f / WorldMap.MapSectionWidth);
            Vector2 mapSpritePos = new Vector2(mapSprHalfWidth * 0.5f, mapSprHalfWidth * 0.5f);
            float mapSprSize = mapSprHalfWidth * 1f;
            Vector2 mapSpriteScale = new Vector2(mapSprSize, mapSprSize * 16f / 9f);

            // Both jitter ranges are 10% of a cell: the first for position, the second for scale.
            float islandSizeReduc = mapSprHalfWidth * 0.1f;
            float islandWaterPosReduc = mapSprSize * 0.1f;
            for (int sectionJ = 0; sectionJ < WorldMap.MapSectionWidth; sectionJ++)
            {
                // Depth falls by 0.01 per map row, so rows further down the map get slightly
                // smaller depth values.
                float sectionBias = 0.5f - ((float)sectionJ) * 0.01f;
                for (int sectionI = 0; sectionI < WorldMap.MapSectionWidth; sectionI++)
                {
                    {
                        ScreenSprite spr;

                        // Island
                        Vector2 spritePos = mapSpritePos + (new Vector2(sectionI, sectionJ)) * mapSprHalfWidth;
                        // Each section's sprite is shifted by up to ±10% of a cell, resized by up
                        // to ±10%, mirrored horizontally at random and rotated up to ±8 degrees,
                        // so neighbouring cells do not line up exactly.
                        spritePos += new Vector2(MathUtil.Rand(-islandSizeReduc, islandSizeReduc), MathUtil.Rand(-islandSizeReduc, islandSizeReduc));

                        Vector2 spriteScale = mapSpriteScale;
                        spriteScale.X += MathUtil.Rand(-islandWaterPosReduc, islandWaterPosReduc);
                        spriteScale.Y += MathUtil.Rand(-islandWaterPosReduc, islandWaterPosReduc);
                        spriteScale.X = spriteScale.X * (MathUtil.Rand() ? -1f : 1f);

                        float spriteRot = MathUtil.Rand(-8f, 8f) * MathUtil.Deg2Rad;
                        Vector2 origin = new Vector2(0.5f, 0.5f);

                        // Base sprite for the section. It starts with the water texture, and
                        // UpdateMap swaps it for the island texture or culls it according to the
                        // section type each frame.
                        spr = new ScreenSprite(m_texWater);
                        spr.Origin = origin;
                        spr.Position = spritePos;
                        spr.Scale = spriteScale;
                        spr.Rotation = spriteRot;
                        spr.Depth = sectionBias;
                        spr.Parent = m_overlayMapInner;
                        m_screenSpritesMap.Add(spr);
                        m_screenSprites[(int)Mode.MapView].Add(spr);

                        // Wave.
                        spr = new ScreenSprite(m_texOpenWater);
                        // Water tint layer: twice the section size, shrunk by 20% of its distance
                        // from the map centre. A corner cell about 0.707 away gets a factor of
                        // about 0.86. It starts fully transparent, and UpdateMap gives it the
                        // section's water colour.
                        spr.Origin = origin;
                        spr.Position = spritePos + new Vector2(MathUtil.Rand(-islandSizeReduc, islandSizeReduc), MathUtil.Rand(-islandSizeReduc, islandSizeReduc));
                        float dist2DScale = (1f - (spritePos - Vector2.One * 0.5f).Length() * 0.2f);
                        spr.Scale = spriteScale * 2f * dist2DScale;
                        spr.Rotation = MathUtil.Rand(-180f, 180f) * MathUtil.Deg2Rad;
                        spr.Depth = 0.6f;
                        spr.Parent = m_overlayMapInner;
                        spr.Tint = new Color(1f, 1f, 1f, 0f);
                        m_screenSpritesMapWater.Add(spr);
                        m_screenSprites[(int)Mode.MapView].Add(spr);
                    }
                }
            }

            // Floating Ships.
            for (int i = 0; i < 17; i++)
            {
                // One sprite per entry of world.AllPlayerInstances, up to 17. UpdateMap places,
                // tints or culls each sprite by the index of its player instance.
                ScreenSprite spr = new ScreenSprite(m_texMapShip);
                spr.Origin = new Vector2(0.5f, 0.5f);
                spr.Position = Vector2.Zero;
                spr.Scale = MapShipScale;
                spr.Depth = 0.01f;
                spr.Cull = true;
                spr.Parent = m_overlayMapInner;
                m_oShips.Add(spr);
                m_screenSprites[(int)Mode.MapView].Add(spr);
            }

            for (int i = 0; i < Ship.TrailCount; i++)
            {
                // Trail sprites are one-to-one with the player ship's trail points. They start at
                // depth 0 and are culled until UpdateMap finds visible trail points.
                ScreenSprite spr = new ScreenSprite(m_texMapShip);
                spr.Origin = new Vector2(0.5f, 0.5f);
                spr.Position = Vector2.Zero;
                spr.Scale = MapShipScale;
                spr.Depth = 0f;
                spr.Cull = true;
                spr.Parent = m_overlayMapInner;
                m_mapTrail.Add(spr);
                m_screenSprites[(int)Mode.MapView].Add(spr);
            }

            // sky stuff
            float skyHalfScale = 0.075f;
            // Sun, wind and moon icons all start at the map centre. UpdateMap moves each one to
            // the edge of the map window in the direction of its source.
            ScreenSprite skySpr;
            skySpr = new ScreenSprite(m_texMapSun);
            skySpr.Origin = new Vector2(0.5f, 0.5f);
            skySpr.Position = new Vector2(0.5f, 0.5f);
            skySpr.Scale = new Vector2(skyHalfScale, skyHalfScale * 16f / 9f);
            skySpr.Depth = 0.5f;
            skySpr.Cull = false;
            skySpr.Tint = new Color(1f, 1f, 1f, 0.5f);
            skySpr.Parent = m_overlayMapInner;
            m_mapSun = skySpr;
            m_screenSprites[(int)Mode.MapView].Add(skySpr);

            skySpr = new ScreenSprite(m_texMapWind);
            skySpr.Origin = new Vector2(0.5f, 0.5f);
            skySpr.Position = new Vector2(0.5f, 0.5f);
            skySpr.Scale = new Vector2(skyHalfScale, skyHalfScale * 16f / 9f);
            skySpr.Depth = 0.5f;
            skySpr.Cull = false;
            skySpr.Tint = new Color(1f, 1f, 1f, 0.5f);
            skySpr.Parent = m_overlayMapInner;
            m_mapWind = skySpr;
            m_screenSprites[(int)Mode.MapView].Add(skySpr);


            skySpr = new ScreenSprite(m_texMapMoon);
            skySpr.Origin = new Vector2(0.5f, 0.5f);
            skySpr.Position = new Vector2(0.5f, 0.5f);
            skySpr.Scale = new Vector2(skyHalfScale, skyHalfScale * 16f / 9f);
            skySpr.Depth = 0.5f;
            skySpr.Cull = false;
            skySpr.Tint = new Color(1f, 1f, 1f, 0.5f);
            skySpr.Parent = m_overlayMapInner;
            m_mapMoon = skySpr;
            m_screenSprites[(int)Mode.MapView].Add(skySpr);

            // Place Names.
            textArea = new Vector2(2f, 0.05f);
            // textArea is reused here as a text box 2 wide and 0.05 tall for the place-name
            // labels.
            ScreenText placeName = new ScreenText(Palette.Font);
            placeName.Scale = textArea;
            placeName.Alignment = ScreenText.Justification.Center;
            placeName.Depth = 0.9f;
            placeName.Parent = m_overlayMapInner;
            m_screenText[(int)Mode.MapView].Add(placeName);
            m_mapPlaceName = placeName;

            float texNameHalfWidth = (1f / WorldMap.MapSectionWidth);
            Vector2 texPos = new Vector2(texNameHalfWidth * 0.5f, texNameHalfWidth * 0.5f);
            for (int sectionJ = 0; sectionJ < WorldMap.MapSectionWidth; sectionJ++)
            {
                for (int sectionI = 0; sectionI < WorldMap.MapSectionWidth; sectionI++)
                {
                    // Name labels use the same cell grid as the section sprites, at cell centres
                    // without random jitter.
                    Vector2 namePos = texPos + (new Vector2(sectionI, sectionJ)) * texNameHalfWidth;
                    ScreenText name = new ScreenText(Palette.Font);
                    name.Scale = textArea;
                    name.Alignment = ScreenText.Justification.Center;
                    name.Depth = 0.9f;
                    name.Parent = m_overlayMapInner;
                    name.Position = namePos;
                    m_screenText[(int)Mode.MapView].Add(name);
                    m_mapPlaceName = name;
                }
            }
            // end sorta setup map.

            foreach (ScreenSprite sprite in BGWindows)
            {
                // The five background windows are copied into the always-drawn list. The order
                // follows Mode, so the map window comes first.
                m_screenSpritesAll.Add(sprite);
            }


            // Pulsing alpha for the slot being assigned on the spell tab. Update recomputes it
            // every frame.
            m_blinkyAlpha = 0f;
        }


        /// <summary>
        /// Update override
        /// </summary>
        /// <param name="runTime"></param>
        public override void Update(RunTime runTime)
        {
            // At 7 per second the open animation reaches 1 after about 0.14 seconds. Draw also
            // advances the same value.
            float dt = runTime.FrameTime;
            float scaleStep = runTime.FrameTime * 7f;
            if (m_scaleIn + scaleStep < 1f)
            {
                m_scaleIn += scaleStep;
            }
            else
            {
                m_scaleIn = 1f;
            }

            float newBlink = m_blinkTime + dt;
            if (newBlink > 2f)
            {
                m_blinkTime = 0f;
            }
            else
            {
                m_blinkTime = newBlink;
            }


            bool tabbedScreen = false;
            // Tab buttons cycle through the modes with wrap-around. TabRight from SpellCustom goes
            // to MapView, and TabLeft from MapView goes to SpellCustom, the last mode.
            if (Game.Controller.Use(ActionIn.TabRight))
            {
                tabbedScreen = true;
                if ((int)m_mode + 1 >= (int)Mode.MAX)
                {
                    m_mode = Mode.MapView;
                }
                else
                {
                    m_mode++;
                }
            }
            else if (Game.Controller.Use(ActionIn.TabLeft))
            {
                tabbedScreen = true;

                if ((int)m_mode - 1 < 0)
                {
                    m_mode = Mode.SpellCustom;
                }
                else
                {
                    m_mode--;
                }
            }

            if (tabbedScreen)
            {
                // A tab change drops any half-finished spell selection or crew hero selection, so
                // the new tab opens in its navigation state, and plays the paper sound at a
                // quarter volume.
                m_spellMode = SpellMode.EditActiveSpells;
                m_crewSelectMode = CrewSelectMode.CrewSelect;

                Game.Sounds.PlaySound(m_paperRuffleSnd, 0.25f);
            }

            // Default parent for the shared cursor. UpdateSpellScreen reparents it to its inner
            // window afterwards.
            m_cursor.Parent = BGWindows[(int)m_mode];

            // Only the current tab's update runs. The other tabs keep whatever text and positions
            // they were last given until they are shown again.
            switch (m_mode)
            {
                case Mode.MapView:
                    UpdateMap(m_world);
                    break;
                case Mode.CharacterCustom:
                    UpdateCharacter(m_world);
                    break;
                case Mode.ShipCustom:
                    UpdateShipScreen(m_world);
                    break;
                case Mode.CrewCustom:
                    UpdateCrew(m_world);
                    break;
                case Mode.SpellCustom:
                    UpdateSpellScreen(m_world);
                    break;
            }

            if (m_mode != Mode.MapView)
            {
                float newMapScale = 0f;
                // MathUtil.Lerp takes the blend factor first, as in the cursor easing calls, so
                // this keeps 10% of the old zoom each frame: 1 becomes 0.1, then 0.01. The map
                // window also eases back toward the centre at 5 times frame time.
                newMapScale = MathUtil.Lerp(0.9f, m_mapScale, newMapScale);
                m_mapScale = MathUtil.Clamp(newMapScale, 0f, 1f);

                Vector2 targ = new Vector2(0.5f, 0.5f);
                targ = Vector2.Lerp(m_mapWindowPos, targ, Game.RunTime.FrameTime * 5f);
                targ = MathUtil.Clamp(targ, 0.25f, 0.75f);
                m_mapWindowPos = targ;
            }

            if (m_tabSelect)
            {
                // Tab-bar navigation: Deactivate closes the overlay, Down or Activate leaves the
                // tab bar, and Left or Right steps the mode with wrap-around.
                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    Game.Scenarios.DeactivateOverlay(runTime);
                }
                else if (Game.Controller.Scroll(ActionIn.SelectDown) ||
                        Game.Controller.Use(ActionIn.Activate))
                {
                    m_tabSelect = false;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectRight))
                {
                    int newMode = (int)m_mode + 1;
                    if (newMode >= (int)Mode.MAX)
                    {
                        newMode = 0;
                    }

                    m_mode = (Mode)newMode;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                {
                    int newMode = (int)m_mode - 1;
                    if (newMode < 0)
                    {
                        newMode = (int)Mode.MAX - 1;
                    }

                    m_mode = (Mode)newMode;
                }
            }


            // Stupid hammering of this here.
            m_timeSinceNeedPortMessage += dt;

            // Once the Deactivate hold passes CloseHoldTime (0.25 seconds), the Deactivate press
            // is consumed and the overlay is deactivated. The hold time is set back to 0 by
            // CloseOverlayCheck on a later frame where closing has not started.
            if (m_closeHoldtime > CloseHoldTime)
            {
                m_startClose = false;
                Game.Controller.Use(ActionIn.Deactivate);
                Game.Scenarios.DeactivateOverlay(runTime);
            }
            else if (m_startClose)
            {
                // After a close has started, the hold time keeps growing here every frame, in
                // addition to whatever the current tab's close check adds.
                m_closeHoldtime += dt;
            }

            // The world's depth-of-field effect is requested every frame while the overlay
            // updates.
            Game.World.DOF.LerpDOF(true, 500f, 0f, 1f);

            // A sine of game time with a one-second period gives an alpha that swings between 0.8
            // and 1.0.
            m_blinkyAlpha = MathUtil.Sin(runTime.GameTime * MathHelper.TwoPi) * 0.1f + 0.9f;
        }

        bool m_startClose;
        float m_closeHoldtime;
        /// <summary>
        /// A Deactivate press, or force, starts a close. Holding Deactivate afterwards adds frame
        /// time, and the hold time is zeroed while no close is under way. The | and &amp; operators
        /// do not short-circuit, so Use and Held are always evaluated even when force or
        /// m_startClose already decides the result.
        /// </summary>
        private void CloseOverlayCheck(bool force)
        {
            if (Game.Controller.Use(ActionIn.Deactivate) | force)
            {
                m_startClose = true;
            }
            else if (Game.Controller.Held(ActionIn.Deactivate) & m_startClose)
            {
                m_closeHoldtime += Game.RunTime.FrameTime;
            }
            else if (!m_startClose)
            {
                m_closeHoldtime = 0f;
            }
        }

        // This is a messy one.
        public void UpdateSpellScreen(World world)
        {
            // The spell tab is redrawn from scratch every frame: first the scrolling list of known
            // and then unknown spells, then the eight active slots, then the description of
            // whatever is highlighted.
            PlayerInstance player = world.Player;
            SpellCaster caster = player.Character.SpellCaster;


            // The highlight colour changes while Activate is held. The other colours mark an
            // unselected known spell (half-transparent black), an unselected unknown spell (grey)
            // and an unknown spell under the cursor.
            Color color = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            Color colorLess = Palette.Inactive;
            Color colorNone = new Color(0f, 0f, 0f, 0.5f);
            Color colorKnown = new Color(0.5f, 0.5f, 0.5f, 0.5f);


            int rolSelected = m_spellSelected;
            // Scroll down and fill in.
            if (m_spellMode == SpellMode.EditActiveSpells)
            {
                // In slot-editing mode no list row is highlighted. The close gesture is handled
                // here directly with Pushed rather than through CloseOverlayCheck.
                color = colorNone;

                if (Game.Controller.Pushed(ActionIn.Deactivate))
                {
                    m_startClose = true;
                }
                else if (Game.Controller.Held(ActionIn.Deactivate))
                {
                    m_closeHoldtime += Game.RunTime.FrameTime;
                }
                else
                {
                    m_closeHoldtime = 0f;
                }
            }

            if (m_spellMode == SpellMode.SelectSpell)
            {
				if (Game.Controller.Scroll(ActionIn.SelectDown))
				{
					rolSelected++;
				}
				else if (Game.Controller.Scroll(ActionIn.SelectUp))
				{
					rolSelected--;
				}
			}

            // The selection is kept inside the combined known-plus-unknown list before it is
            // compared with the previous value.
            rolSelected = MathUtil.Clamp(rolSelected, 0, caster.TotalSpellCount - 1);
            bool wasMoved = rolSelected != m_spellSelected;
            int oldSelect = m_spellSelected;
            m_spellSelected = rolSelected;

            // The list window starts four entries above the selection, so the selection sits on
            // the fifth row once scrolled. Selection 6 shows entries 2 to 9; selection 2 clamps
            // the start to 0 and sits on row 3.
            int startingMove = rolSelected - 4;
            startingMove = MathUtil.Clamp(startingMove, 0, caster.TotalSpellCount - 1);

            int startHighlightIndex = startingMove;

            SpellManager spellManager = m_world.SpellMan;
            // The default description is the first known spell, so the caster must know at least
            // one spell or this index fails.
            Spell selectedSpell = spellManager.Spell(caster.SpellsKnown[0]);
            bool selectedIsKnown = false;
            Vector2 cursorPos = new Vector2(0.5f, 0.5f);
            // Moving the selection stops the preview sound of the previously selected spell and
            // plays the new one at half volume at the player's position in the section.
            if (wasMoved)
            {
                world.SpellMan.StopSound(Game.Sounds, caster.GetSpell(oldSelect));
                world.SpellMan.PlaySound(Game.Sounds, caster.GetSpell(rolSelected), player.Location.PositionInSection, 0.5f);
            }

            // startingMove walks the combined index through the known spells, and section counts
            // the list rows used. startHighlightIndex carries the same combined index so each row
            // can be compared with the selection.
            int section = 0;
            for ( ; startingMove < caster.SpellsKnown.Count && section < SpellListCount; section++, startingMove++)
            {
                Spell testSpell = spellManager.Spell(caster.SpellsKnown[startingMove]);

                m_spellList[section].Text.Length = 0;
                m_spellList[section].Text.Append(testSpell.SpellName);
                m_spellList[section].Tint = colorNone;

                m_spellListIcon[section].Texture = testSpell.Icon;
                m_spellListIcon[section].Cull = false;

                // A row is highlighted only in SelectSpell mode and only when its combined index
                // equals the selection. A highlighted known spell becomes the described spell,
                // marks it as known and becomes the cursor target.
                if (startHighlightIndex != rolSelected || m_spellMode != SpellMode.SelectSpell)
                {
                    m_spellList[section].Tint = colorNone;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)colorNone.A);
                }
                else
                {
                    selectedIsKnown = true;
                    selectedSpell = testSpell;
                    cursorPos = m_spellListIcon[section].Position;

                    m_spellList[section].Tint = color;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)color.A);
                }

                startHighlightIndex++;
            }
            // Converts the combined index into an index into the unknown list. With 3 known spells
            // and a window start of 5, unknown spells are listed from index 2. If the known loop
            // ran to the end, startingMove equals the known count and this gives 0.
            startingMove = MathUtil.Max(startingMove - caster.SpellsKnown.Count, 0);

            // Unknown spells fill the rows left over. Highlighting one sets the description and
            // cursor target but leaves selectedIsKnown false, so Activate plays the bad-button
            // response instead of assigning it.
            for (int unknown = startingMove; unknown < caster.SpellsUnknown.Count && section < SpellListCount; section++, unknown++)
            {
                Spell testSpell = spellManager.Spell(caster.SpellsUnknown[unknown]);

                m_spellList[section].Text.Length = 0;
                m_spellList[section].Text.Append(testSpell.SpellName);
                m_spellListIcon[section].Texture = testSpell.Icon;
                m_spellListIcon[section].Cull = false;

                if (startHighlightIndex != rolSelected || m_spellMode != SpellMode.SelectSpell)
                {
					m_spellList[section].Tint = colorKnown;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)colorKnown.A);
                }
                else
                {
                    selectedSpell = testSpell;
                    cursorPos = m_spellListIcon[section].Position;

					m_spellList[section].Tint = colorLess;
                    m_spellListIcon[section].Tint = new Color(255, 255, 255, (int)colorLess.A);
                }
                startHighlightIndex++;
            }

            // In SelectSpell mode, Deactivate returns to slot editing. Activate writes the
            // highlighted known spell into the slot the radial selector points at, then returns to
            // slot editing.
            if (m_spellMode == SpellMode.SelectSpell)
            {
                if(Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_spellMode = SpellMode.EditActiveSpells;
                }
                else if(Game.Controller.Use(ActionIn.Activate))
                {
                    if (selectedIsKnown)
                    {
                        caster.SetSpell(m_casterUI.SpellSlotSelected, selectedSpell.SpellType, spellManager);
						m_spellMode = SpellMode.EditActiveSpells;
					}
                    else
                    {
                        Game.Scenarios.ActivateBadButton();
                    }
                }
            }

            // The cursor tilts by its own X minus Y, eased at 8 times frame time. At position
            // (0.8, 0.3) it leans toward 0.5 radians.
            float targetRotation = m_cursor.Position.X - m_cursor.Position.Y;

            m_cursor.Rotation = MathUtil.Lerp(Game.RunTime.FrameTime * 8f,
                m_cursor.Rotation, targetRotation);
            m_cursor.Origin = new Vector2(0f, 0.5f);
            m_cursor.Parent = m_spellInner;
            m_cursor.Cull = false;
            m_cursor.Texture = CursorEdit;
            // Rows past the last spell are emptied and their icons hidden, so a shorter list
            // leaves no stale entries.
            for (; section < SpellListCount; section++)
            {
                m_spellList[section].Text.Length = 0;
                m_spellListIcon[section].Cull = true;
            }

            int castAbilitySelected = m_activeSpellSelected;
            // scroll up wedge1 on spell list.
            if (m_spellMode == SpellMode.EditActiveSpells)
            {
                // Only slot-editing mode moves the radial selector. Activate then switches to
                // choosing a spell for that slot, and Delete empties the slot.
                m_casterUI.UpdateSelection(Game.RunTime, 
                    Game.Controller.Held(ActionIn.SelectUp), 
                    Game.Controller.Held(ActionIn.SelectDown), 
                    Game.Controller.Held(ActionIn.SelectLeft),
                    Game.Controller.Held(ActionIn.SelectRight));
                if (m_casterUI.SpellSelected)
                {
                    castAbilitySelected = (int)m_casterUI.SpellSlotSelected;
                }

                if(Game.Controller.Use(ActionIn.Activate))
                {
                    m_spellMode = SpellMode.SelectSpell;
                }
                else if(Game.Controller.Use(ActionIn.Delete))
                {
                    caster.RemoveSpell(m_casterUI.SpellSlotSelected);
                }
            }

            // The slot index is always kept within the caster's slot range before it indexes the
            // icons.
            castAbilitySelected = MathUtil.Clamp(castAbilitySelected, 0, SpellCaster.MaxSpellSlots - 1);
            m_activeSpellSelected = castAbilitySelected;
            // Stays true unless, in slot-editing mode, the highlighted slot holds a spell. When it
            // stays true in that mode, the description area shows the "Assign?" prompt instead of
            // spell details.
            bool selectedSlotIsFull = true;
            // Each slot icon shows its spell or the empty icon. In SelectSpell mode the slot being
            // filled pulses with m_blinkyAlpha and the other slots fade to 0.25 alpha. In editing
            // mode every slot is drawn at 0.75 alpha.
            for (int slot = 0; slot < SpellCaster.MaxSpellSlots; slot++)
            {
                if (caster.SpellsActive[slot].Filled)
                {
                    Spell spell = world.SpellMan.Spell(caster.SpellsActive[slot].SpellType);
                    m_spellIcons[slot].Texture = spell.Icon;
                    if (castAbilitySelected == slot && m_spellMode == SpellMode.EditActiveSpells)
                    {
                        selectedSlotIsFull = false;
                        selectedSpell = spell;
                        selectedIsKnown = true;
                    }
                }
                else
                {
                    m_spellIcons[slot].Texture = EmptySpellIcon;
                }

                if (castAbilitySelected == slot && m_spellMode == SpellMode.EditActiveSpells)
                {
                    cursorPos = m_spellIcons[slot].Position;
                    // On the slot circle the cursor origin is offset so the cursor sits beside the
                    // icon rather than on top of it.
                    m_cursor.Origin = new Vector2(-0.5f, 0.7f);
                }

                if (m_spellMode == SpellMode.SelectSpell)
                {
                    if (castAbilitySelected == slot)
                    {
                        m_spellIcons[slot].Tint = new Color(1f, 1f, 1f, m_blinkyAlpha);
                    }
                    else
                    {
                        m_spellIcons[slot].Tint = new Color(1f, 1f, 1f, 0.25f);
                    }
                }
                else
                {
                    m_spellIcons[slot].Tint = new Color(1f, 1f, 1f, 0.75f);
                }
            }
            // The cursor eases toward the chosen target at 10 times frame time, so it glides
            // between rows and slots instead of jumping.
            m_cursor.Position = Vector2.Lerp(m_cursor.Position, cursorPos, Game.RunTime.FrameTime * 10f);

            // Print Spell Info.
            m_spellDescription.Text.Length = 0;
            // All description texts and the backdrop icon are cleared first, so every branch below
            // starts from empty text.
            m_spellDescriptionName.Text.Length = 0;
            m_spellDescriptionKnown.Text.Length = 0;
            m_spellHighlighted.Texture = EmptySpellIcon;
            if (!selectedSlotIsFull || m_spellMode != SpellMode.EditActiveSpells)
            {
                Color desColor = Palette.Description;

                // Known text.
                m_spellDescriptionKnown.Tint = desColor;

                m_spellDescriptionName.Tint = Palette.Title;
                m_spellDescription.Tint = desColor;

                // "(unknown)" is added only when the described spell came from the unknown part of
                // the list.
                m_spellDescriptionKnown.Text.Append(selectedIsKnown ? "" : "(unknown)");

                m_spellDescriptionName.Text.Append(selectedSpell.SpellName);
                m_spellHighlighted.Texture = selectedSpell.Icon;
                m_spellHighlighted.Tint = new Color(255, 255, 255, 30);

                m_spellDescription.Text.AppendLine(selectedSpell.SpellDescription);

                // The range sentence depends on the spell's target group, and the cooldown is
                // always appended after it.
                if (selectedSpell.Targets == TargetableGroup.Allies)
                {
                    m_spellDescription.Text.Append("May target crew or allies at ");
                    m_spellDescription.Text.Append(selectedSpell.Range); m_spellDescription.Text.Append("m ");
                }
                if (selectedSpell.Targets == TargetableGroup.Foe)
                {
                    m_spellDescription.Text.Append("May target enemies at ");
                    m_spellDescription.Text.Append(selectedSpell.Range); m_spellDescription.Text.Append("m ");
                }
                if (selectedSpell.Targets == TargetableGroup.Self)
                {
                    m_spellDescription.Text.Append("May target  crew ");
                }
                m_spellDescription.Text.Append("every ");
                m_spellDescription.Text.Append(selectedSpell.CoolDown);
                if (selectedSpell.CoolDown > 1f)
                {
                    m_spellDescription.Text.Append(" beats.");
                }
                else
                {
                    m_spellDescription.Text.Append(" beats.");
                }

                // The body is word-wrapped at 35 and padded to at least four lines.
                m_spellDescription.ApplyWordWrap(35, true);
                m_spellDescription.ApplyMinimumLines(4);
            }
            else
            {
                m_spellHighlighted.Tint = new Color(255, 255, 255, 10);

                m_spellDescriptionName.Text.Append("Assign?");
                // The "Assign?" prompt takes the same colour as the list highlight, which changes
                // while Activate is held.
                m_spellDescriptionName.Tint = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate) );
            }
        }


        float m_blinkyAlpha;
        /// <summary>
        /// Rebuilds the character tab: it scrolls the logbook, hides the cursor, animates the
        /// faction flag, writes the name and rank lines, then hands over to DisplayCharacterStats.
        /// </summary>
        public void UpdateCharacter(World world)
        {
            PlayerInstance player = world.Player;

            CloseOverlayCheck(false);
            
            // Update log offset.
            {
                List<ScreenText> sessionLog = m_world.Game.Scenarios.SpellLog.Text;
                int log = m_spellLogOffset;
                // The logbook scrolls three entries per step. The offset is clamped so the last
                // page stays full: with 30 entries the largest offset is 30 - 14 = 16.
                if (Game.Controller.Scroll(ActionIn.SelectUp))
                {
                    log -= 3;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectDown))
                {
                    log += 3;
                }
                log = MathUtil.Clamp(log, 0, sessionLog.Count - VisibleLogCount);

                // Every other entry is empty.
                if (sessionLog[log].Text.Length == 0 & log > 0)
                {
                    // Stepping back one entry when the offset lands on an empty entry keeps each
                    // page starting on a line with text. The clamp is then applied again.
                    log--;
                }

                log = MathUtil.Clamp(log, 0, sessionLog.Count - VisibleLogCount);

                m_spellLogOffset = log;
            }

            m_cursor.Cull = true;
            Vector2 cursorPos = m_cursor.Position;
            float targetRotation = cursorPos.X - cursorPos.Y;
            m_cursor.Position = Vector2.Lerp(m_cursor.Position, cursorPos, Game.RunTime.FrameTime * 8f);
            m_cursor.Rotation = MathUtil.Lerp(Game.RunTime.FrameTime * 8f,
                m_cursor.Rotation, targetRotation);
            m_cursor.Origin = new Vector2(0f, 1f);
            // The flag grows very slowly, at 0.05 times frame time, toward (0.5, 1).
            // SwitchModeStart resets it to three quarters of that size each time the overlay
            // opens.
            m_characterFlag.Scale = Vector2.Lerp(m_characterFlag.Scale, new Vector2(0.5f, 1f), Game.RunTime.FrameTime * 0.05f);
            // Faction Alpha shows the alpha flag, and every other faction shows the beta flag.
            m_characterFlag.Texture = player.Character.Faction == Faction.Alpha ? FlagAlpha : FlagBeta;


            m_characterName.Text.Length = 0;
            m_characterName.Text.Append(player.Character.Name);
            m_characterName.Tint = Palette.Title;

            m_characterCreatedDate.Text.Length = 0;
            m_characterCreatedDate.Text.Append("Created: ");
            m_characterCreatedDate.Text.Append(player.Character.Created.ToShortDateString());

            m_characterLevelClass.Text.Length = 0;
            m_characterLevelClass.Text.Append(player.Character.CharClass.CharClass);
            m_characterLevelClass.Text.Append(" Rank ");
            m_characterLevelClass.Text.Append(player.Character.CurrentLevel);
            m_characterLevelClass.Tint = Palette.Title;

            

            DisplayCharacterStats(player.Character);
        }

        /// <summary>
        /// Clears and rebuilds two text blocks, the stat names and their values, then copies the
        /// visible part of the session log into the logbook rows.
        /// </summary>
        public void DisplayCharacterStats(Character character)
        {
            m_characterStats.Text.Length = 0;
            m_characterStatNames.Text.Length = 0;
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Experience");
            m_characterStats.Text.Append(character.Experience);
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Skill");
            // Captain bonuses are shown as whole percentages, truncated: 0.257 shows as 25.
            m_characterStats.Text.Append((int)(character.CaptainTradeBonus * 100f));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Diplomacy");
            m_characterStats.Text.Append((int)(character.CaptainExploreBonus * 100f));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Exploration");
            m_characterStats.Text.Append((int)(character.CaptainLootBonus * 100f));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Combat");
            m_characterStats.Text.Append((int)(character.CaptainScienceBonus * 100f));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Science");
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine();
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Bank");
            m_characterStats.Text.Append(character.Credit);
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Credit");
            m_characterStats.Text.Append(character.LootBank(PlayerItems.Cannon));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Cannon");
            m_characterStats.Text.Append(character.LootBank(PlayerItems.Bombard));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Bombard");
            m_characterStats.Text.Append(character.LootBank(PlayerItems.Armor));
            m_characterStats.Text.AppendLine();
            m_characterStatNames.Text.AppendLine("Hull Plating");

            m_characterStats.Tint = Palette.Description;
            m_characterStatNames.Tint = Palette.Description; 

            // Log.
            List<ScreenText> sessionLog = m_world.Game.Scenarios.SpellLog.Text;
            int iObjLog = 0;
            // Up to 14 entries are copied from the offset. Even source indexes end with two spaces
            // before the line break and odd ones with only a line break. Rows past the end of the
            // log are emptied by the next loop.
            for (int iSrcLog = m_spellLogOffset; iObjLog < VisibleLogCount && iSrcLog < sessionLog.Count; iObjLog++, iSrcLog++)
            {
                m_captainLog[iObjLog].Text.Length = 0;
                m_captainLog[iObjLog].Text.Append(sessionLog[iSrcLog].Text);
                if ((iSrcLog & 1) == 0)
                {
                    m_captainLog[iObjLog].Text.AppendLine("  ");
                }
                else
                {
                    m_captainLog[iObjLog].Text.AppendLine();
                }
                
            }
            for (; iObjLog < VisibleLogCount; iObjLog++)
            {
                m_captainLog[iObjLog].Text.Length = 0;
            }
        }

        /// <summary>
        /// Drives the crew tab as a small state machine: the cursor is either on one of the four
        /// hero slots or in the roster. The roster side also handles promotion into a hero slot and
        /// the two-press rename through the on-screen keyboard. The chosen mode is staged in
        /// newSelectMode and applied once, after input is read.
        /// </summary>
        public void UpdateCrew(World world)
        {
            PlayerInstance player = world.Player;
			List<CrewMember> crewMembers = player.Character.CrewMembers;
            int crewCount = crewMembers.Count;


			{
				// The roster window starts five entries above the selection, and displayLine is
				// the selection's row. Selection 8 gives start 3 and row 5; selection 2 gives
				// start 0 and row 2.
				int startIndex = MathUtil.Clamp(m_crewListSelected - 5, 0, crewCount - 1);

				int displayLine = MathUtil.Clamp(m_crewListSelected - startIndex, 0, CrewListCount - 1);

                bool cursorHide = false;
                Vector2 crewCursorPos = m_cursor.Position;
                // The cursor target and the next mode are staged here. The switch below only
                // changes these locals and the promotion and rename state.
                CrewSelectMode newSelectMode = m_crewSelectMode;
                switch (m_crewSelectMode)
				{
					case CrewSelectMode.First:
						// On a hero slot, Activate records that slot as the promotion target and
						// moves to the roster, where the member to promote is picked.
						crewCursorPos = m_crewHeros[(int)CrewSelectMode.First].Position;
						if (Game.Controller.Use(ActionIn.Activate))
						{
							m_crewPromoteMode = CrewUpgradeMode.First;
							newSelectMode = CrewSelectMode.CrewSelect;
						}
						break;
					case CrewSelectMode.Navigator:
						crewCursorPos = m_crewHeros[(int)CrewSelectMode.Navigator].Position;
						if (Game.Controller.Use(ActionIn.Activate))
						{
							m_crewPromoteMode = CrewUpgradeMode.Navigator;
							newSelectMode = CrewSelectMode.CrewSelect;
						}
						break;
					case CrewSelectMode.Doctor:
						crewCursorPos = m_crewHeros[(int)CrewSelectMode.Doctor].Position;
						if (Game.Controller.Use(ActionIn.Activate))
						{
							m_crewPromoteMode = CrewUpgradeMode.Doctor;
							newSelectMode = CrewSelectMode.CrewSelect;
						}
						break;
					case CrewSelectMode.Shipwright:
						crewCursorPos = m_crewHeros[(int)CrewSelectMode.Shipwright].Position;
						if (Game.Controller.Use(ActionIn.Activate))
						{
							m_crewPromoteMode = CrewUpgradeMode.Shipwright;
							newSelectMode = CrewSelectMode.CrewSelect;
						}
						break;
					case CrewSelectMode.CrewSelect:
                        // In the roster the cursor points at the selected row.
                        crewCursorPos = m_crewList[displayLine].Position;

                        // Try to move left.
                        if (m_crewNameResult == null && Game.Controller.Scroll(ActionIn.SelectLeft))
                        {
                            // Moving left into the hero column is allowed only while no keyboard
                            // request is open, and it abandons any half-started rename.
                            m_crewNameEditConfirm = false;
							newSelectMode = CrewSelectMode.First;
                        }

						if (m_crewPromoteMode != CrewUpgradeMode.None)
						{
                            // While a promotion is pending, renaming is suppressed. Deactivate
                            // returns to the hero slot without changes, and Activate makes the
                            // selected roster index that slot's hero before returning. Both rely
                            // on CrewUpgradeMode and CrewSelectMode sharing their first four
                            // values.
                            m_crewNameEditConfirm = false;
                            // Promotion cancel.
                            if (Game.Controller.Use(ActionIn.Deactivate))
                            {                                
                                newSelectMode = (CrewSelectMode)m_crewPromoteMode;                                
                            }
                            // Promotion submit.
							else if (Game.Controller.Use(ActionIn.Activate))
							{
                                newSelectMode = (CrewSelectMode)m_crewPromoteMode;
                                player.Character.SetHero((Character.CrewPositions)m_crewPromoteMode, m_crewListSelected);
                            }
						}
						else if (player.Character.CrewMemberExists(m_crewListSelected))
						{
                            // Enter submit.
                            if (!m_crewNameEditConfirm)
                            {
                                // First press: only arms the rename, so one stray Activate does
                                // not open the keyboard.
                                if (Game.Controller.Use(ActionIn.Activate))
                                {
                                    m_crewNameEditConfirm = true;
                                }
                            }
                            else if (Game.Controller.Use(ActionIn.Deactivate))
                            {
                                m_crewNameEditConfirm = false;
                            }
                            else
                            {
                                // Second press opens the on-screen keyboard with the current name.
                                // The request is then polled on later frames until it completes.
                                CrewMember crew = player.Character.GetCrew(m_crewListSelected);
                                if (Game.Controller.Use(ActionIn.Activate) && m_crewNameResult == null)
                                {
                                    m_crewNameResult = Game.StartShowKeyboard(
                                        "Name",
                                        "Crew nickName (10 characters max)",
                                        crew.Name);
                                }
                                else if (m_crewNameResult != null && m_crewNameResult.IsCompleted)
                                {
                                    // The result is limited to CrewListCount (10), and the regex
                                    // removes every character that is not a word character.
                                    // "Jo-Jo!" becomes "JoJo", and an empty or cancelled result
                                    // keeps the old name.
                                    string newName = Game.GetKeyboardResult(m_crewNameResult, CrewListCount);
                                    if (newName != null)
                                    {
                                        string notalpha = @"[^\w]";
                                        newName = Regex.Replace(newName, notalpha, "");
                                        if (newName.Length > 0)
                                        {
                                            crew.Name = newName;
                                        }
                                    }
                                    // The handle is dropped whether the name was accepted or not,
                                    // which unlocks roster scrolling again.
                                    m_crewNameResult = null;
                                }
                            }
                        }
                        

                        // No weirdness if name entry.
                        if (m_crewNameResult == null)
                        {
                            // Do scrolling logic.
                            int newSelected = m_crewListSelected;
                            // Up and Down move the roster selection and abandon an armed rename.
                            // The selection is clamped to the existing crew.
                            if (Game.Controller.Scroll(ActionIn.SelectUp))
                            {
                                m_crewNameEditConfirm = false;
                                newSelected --;
                            }
                            else if (Game.Controller.Scroll(ActionIn.SelectDown))
                            {
                                m_crewNameEditConfirm = false;
                                newSelected ++;
                            }

                            m_crewListSelected = MathUtil.Clamp(newSelected, 0, crewCount - 1);
                        }
						break;
				}

                if (m_crewPromoteMode == CrewUpgradeMode.None && !m_crewNameEditConfirm)
				{
					// The close gesture works only when nothing is pending. Otherwise the hold
					// time is zeroed, so holding Deactivate to cancel a promotion or rename cannot
					// also close the overlay.
					CloseOverlayCheck(false);
				}
                else
                {
                    m_closeHoldtime = 0f;
                }
                // True while a hero slot is waiting for a roster pick. It dims the other hero
                // names below.
                bool selectCrewPromote = !(m_crewPromoteMode == CrewUpgradeMode.None);

                // Try to move right.
                if (m_crewSelectMode < CrewSelectMode.CrewSelect)
                {
                    // In the hero column, Right returns to the roster, and Up or Down step between
                    // the four slots, clamped to First through Shipwright.
                    m_cursor.Texture = CursorEdit;

                    if (Game.Controller.Scroll(ActionIn.SelectRight))
                    {
                        newSelectMode = CrewSelectMode.CrewSelect;
                    }
                    else if(Game.Controller.Scroll(ActionIn.SelectUp))
                    {
                        newSelectMode--;
                        newSelectMode = (CrewSelectMode)MathUtil.Clamp((int)newSelectMode, 0, (int)CrewSelectMode.Shipwright);
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectDown))
                    {
                        newSelectMode++;
                        newSelectMode = (CrewSelectMode)MathUtil.Clamp((int)newSelectMode, 0, (int)CrewSelectMode.Shipwright);
                    }
                }
                else
                {
                    // In the roster the cursor shows the edit icon while a promotion or rename is
                    // under way, and the inspect icon otherwise.
                    m_cursor.Texture = selectCrewPromote || m_crewNameEditConfirm ? CursorEdit : CursorLook;
                }

				if (m_crewSelectMode != newSelectMode)
				{
					// Entering the hero column by any route other than starting a promotion
					// cancels the pending promotion. Starting a promotion itself stages the roster
					// mode, so it is not cancelled here.
					if (newSelectMode < CrewSelectMode.CrewSelect)
					{
						m_crewPromoteMode = CrewUpgradeMode.None;
					}
					
					m_crewSelectMode = newSelectMode;
				}
				m_cursor.Cull = cursorHide;
				float targetRotation = crewCursorPos.X - crewCursorPos.Y;
				// The cursor eases toward its target at 8 times frame time and tilts by the
				// target's X minus Y.
				m_cursor.Position = Vector2.Lerp(m_cursor.Position, crewCursorPos, Game.RunTime.FrameTime * 8f);
				m_cursor.Rotation = MathUtil.Lerp(Game.RunTime.FrameTime * 8f,
					m_cursor.Rotation, targetRotation);
				m_cursor.Origin = new Vector2(0f, 1f);

                if (m_crewSelectMode == CrewSelectMode.CrewSelect)
				{
                    // The stats panel shows the selected roster member or the hero under the
                    // cursor. When that slot is empty the panel keeps its previous contents.
                    if (player.Character.CrewMemberExists(m_crewListSelected))
                    {
                        DisplayCrewStats(player.Character, player.Character.GetCrew(m_crewListSelected));
                    }
				}
				else
				{
					if (player.Character.HeroExists((Character.CrewPositions)m_crewSelectMode) )
					{
						DisplayCrewStats(player.Character, player.Character.GetHero((Character.CrewPositions)m_crewSelectMode));
                    }
				}

				// Update Roster
				Color colorHighlight = Palette.SelectColor(false);
				// Empty roster rows use the inactive colour with alpha 80.
				Color colorDim = Palette.Inactive;
				colorDim.A = 80;

				// Names are listed from the window start. Only the selected row is highlighted,
				// and only while the cursor is in the roster.
				int crewIndex = startIndex;
				int displayIndex = 0;
				for (; displayIndex < CrewListCount && crewIndex < crewCount; displayIndex++, crewIndex++)
				{
					m_crewList[displayIndex].Text.Length = 0;
					m_crewList[displayIndex].Text.Append(crewMembers[crewIndex].Name);
					
                    if (displayLine == displayIndex && m_crewSelectMode == CrewSelectMode.CrewSelect)
					{
						m_crewList[displayIndex].Tint = colorHighlight;
					}
					else
					{
						m_crewList[displayIndex].Tint = Palette.Inactive;
					}
				}
				// crewIndex keeps counting past the real crew, so empty rows read "Open n" for
				// free places, then "Roster Full -" at exactly Character.MaxCrew, then "-". With 3
				// crew, rows 3 onward begin "Open 3", "Open 4".
				for (; displayIndex < CrewListCount; displayIndex++, crewIndex++)
				{
					m_crewList[displayIndex].Text.Length = 0;
					if (crewIndex < Character.MaxCrew)
					{
						m_crewList[displayIndex].Text.Append("Open " + crewIndex);
					}
					else if ( crewIndex == Character.MaxCrew )
					{
						m_crewList[displayIndex].Text.Append("Roster Full -");
					}
                    else
                    {
                        m_crewList[displayIndex].Text.Append("-");
                    }
					m_crewList[displayIndex].Tint = colorDim;
				}

                

                Color colorTagHighlight = Palette.Inactive;
                // Half the alpha of the inactive colour, used to dim the other hero names while a
                // promotion is pending.
                colorTagHighlight.A = (byte)(Palette.Inactive.A / 2);

                // Each hero row shows the hero's name or "Unfilled". It is highlighted when it is
                // the promotion target or under the cursor, and dimmed while another slot's
                // promotion is pending.
                for (int i = 0; i < 4; i++)
				{
                    if(player.Character.HeroExists((Character.CrewPositions)i))
					{
						CrewMember crew = player.Character.GetHero((Character.CrewPositions)i);

						m_crewHeros[i].Text.Length = 0;
						m_crewHeros[i].Text.Append(crew.Name);
                        m_crewHerosTags[i].Tint = Palette.Title;
                        if ((int)m_crewPromoteMode == i || (int)m_crewSelectMode == i)
						{
							m_crewHeros[i].Tint = colorHighlight;
						}
                        else if (selectCrewPromote)
                        {
                            m_crewHeros[i].Tint = colorTagHighlight;
                        }
                        else
						{
							m_crewHeros[i].Tint = Palette.Inactive;
						}
					}
					else
					{
						m_crewHeros[i].Text.Length = 0;
						m_crewHeros[i].Text.Append("Unfilled");
                        m_crewHerosTags[i].Tint = Palette.Title;
                        if ((int)m_crewPromoteMode == i || (int)m_crewSelectMode == i)
						{
							m_crewHeros[i].Tint = colorHighlight;
						}
                        else if (selectCrewPromote)
                        {
                            m_crewHeros[i].Tint = colorTagHighlight;
                        }
                        else
						{
							m_crewHeros[i].Tint = Palette.Inactive;
						}
					}
				}
			}
		}

        /// <summary>
        /// Clears and rebuilds the crew detail panel from one crew member: name, seven stats,
        /// likes, dislikes, and the names of crewmates who get on well or badly with them.
        /// </summary>
        public void DisplayCrewStats(Character character, CrewMember crew)
        {

            m_crewStats.Tint = Palette.Description;
            m_crewStatNames.Tint = Palette.Description;
            m_crewLikes.Tint = Palette.Description;
            m_crewDislikes.Tint = Palette.Description;
            m_crewName.Tint = Palette.Title;

            m_crewName.Text.Length = 0;
            m_crewName.Text.Append(crew.Name);

            m_crewStats.Text.Length = 0;
            m_crewStatNames.Text.Length = 0;

            m_crewStats.Text.Append(crew.Health);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Health");
            // Morale is shown truncated to a whole number.
            m_crewStats.Text.Append((int)crew.Morale);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Morale");
            m_crewStats.Text.Append(crew.Agility);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Agility");
            m_crewStats.Text.Append(crew.Ferocity);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Ferocity");
            m_crewStats.Text.Append(crew.Guile);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Guile");
            m_crewStats.Text.Append(crew.Intelligence);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Knowledge");
            m_crewStats.Text.Append(crew.Serenity);
            m_crewStats.Text.AppendLine();
            m_crewStatNames.Text.AppendLine("Serenity");

            m_crewLikes.Text.Length = 0;
            m_crewDislikes.Text.Length = 0;
            m_crewLikes.Text.Append("Likes: ");
            // The likes and dislikes lines begin with the member's best and worst skill.
            // Compatible and incompatible crewmates are appended after them.
            m_crewLikes.Text.Append(crew.BestSkill().ToString());
            m_crewDislikes.Text.Append("Dislikes: ");
            m_crewDislikes.Text.Append(crew.WorstSkill().ToString());

            // Compatibility.
            int numEnemies = 0;
            // Every crew member with a different Seed is scored. Seed identifies the member being
            // shown, so that member is skipped.
            int numFriends = 0;
            for (int i = 0; i < character.CrewCount; i++)
            {
                CrewMember currentCrew = character.GetCrew(i);
                if (currentCrew.Seed != crew.Seed)
                {
                    float compatibility = CrewMember.Compatibility(ref crew, ref currentCrew);
                    // A score of 0.9 or more adds a friend while fewer than six have been listed.
                    // A score below 0.1 adds an enemy while fewer than five have been listed.
                    // Scores in between are ignored.
                    if (compatibility >= 0.9f && numFriends <= 5)
                    {
                        numFriends++;
                        m_crewLikes.Text.Append(", ");
                        m_crewLikes.Text.Append(currentCrew.Name);
                    }
                    else if (compatibility < 0.1f && numEnemies < 5)
                    {
                        numEnemies++;
                        m_crewDislikes.Text.Append(", ");
                        m_crewDislikes.Text.Append(currentCrew.Name);
                    }
                }
            }
            // Both lines are word-wrapped at 35 and padded to at least two lines, so the panel
            // height stays the same between crew members.
            m_crewLikes.ApplyWordWrap(35, true);
            m_crewLikes.ApplyMinimumLines(2);
            m_crewDislikes.ApplyWordWrap(35, true);
            m_crewDislikes.ApplyMinimumLines(2);
        }

        /// <summary>
        /// Handles ship-tab input, mainly the two-press redeploy, then calls UpdateShipDisplay to
        /// redraw the tab for the selected ship spec.
        /// </summary>
        public void UpdateShipScreen(World world)
        {
            PlayerInstance player = world.Player;
            Character character = player.Character;
			List<ShipSpec> ships = character.Ships;

			int spec = m_shipSpecSelected;

			// The stored index is clamped into the character's ship list, which must hold at least
			// one ship for the indexing below.
			spec = MathUtil.Clamp(spec, 0, ships.Count - 1);

			ShipSpec shipSpec = ships[spec];
            int numNests = shipSpec.NestCount;

            // A nest index above the current ship's nest count is folded back into range.
            if (m_nestSelected > numNests)
            {
                m_nestSelected = MathUtil.Cycle(m_nestSelected, 0, numNests - 1);
            }

			m_timeSinceNestMove += Game.RunTime.FrameTime;
            // While redeploy is armed, a second Activate applies the selected spec to the player's
            // ship, and Deactivate disarms. The close gesture is checked only while redeploy is
            // not armed, so Deactivate cannot both disarm and start a close.
            if (m_redeployConfirm)
			{
				if (Game.Controller.Use(ActionIn.Activate))
				{
					player.Ship.SetSpecs(Game.PropFactory , shipSpec, world.Cloth);
                    // The spec is applied even in combat, but the respawn, tutorial flag, morale
                    // penalty and closing of the overlay happen only out of combat.
                    bool getinside = !player.InCombat;
                    if (getinside)
                    {
                        player.Character.LastShipUsed = spec;
                        if (!player.Character.Tutorialed)
                        {
                            player.Character.Tutorialed = true;
                        }
                        // Penalize cliffdiving, but whatever. You know.
                        if (!player.Ship.Dockable(world))
                        {
                            // Redeploying while the ship is not dockable costs the ship's crew 2
                            // morale.
                            player.Character.AddShipCrewMorale(-2, player.Ship);
                        }

                        // The ship respawns at port and the overlay closes in the same frame.
                        WorldUpdate.RespawnAtPort(Game, world, null);
                        Game.Scenarios.DeactivateOverlay(Game.RunTime);
                    }
				}
				else if(Game.Controller.Use(ActionIn.Deactivate))
				{
					m_redeployConfirm = false;
				}
			}
			else
			{
				if (Game.Controller.Use(ActionIn.Activate))
				{
					m_redeployConfirm = true;
				}

                CloseOverlayCheck(false);
            }

			m_shipSpecSelected = spec;
            UpdateShipDisplay(world);
        }

        /// <summary>
        /// Redraws the ship tab for the selected spec. The ship image sits on crossfading water,
        /// with either a cargo list or a port message, the deploy prompt, and one icon with a crew
        /// name per nest.
        /// </summary>
        public void UpdateShipDisplay(World world)
        {
            PlayerInstance player = world.Player;

            List<ShipSpec> ships = player.Character.Ships;

			int spec = m_shipSpecSelected;
			spec = MathUtil.Clamp(spec, 0, ships.Count - 1);

			ShipSpec shipSpec = ships[spec];
			int numNests = shipSpec.NestCount;

            // Name
            Color colorHighlight = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            m_shipName.Text.Length = 0;
            m_shipName.Text.Append("'");
            m_shipName.Text.Append(shipSpec.Name);
            m_shipName.Text.Append("'");
            m_shipName.Tint = Palette.Title;

            m_shipDeploy.Tint = colorHighlight;

            // The ship is centred at (0.666, 0.5) of the inner window at 0.9 of the full layout
            // size, (0.45, 0.855). Its name sits above at Y 0.05 and the deploy prompt below at Y
            // 0.95.
            float shipPosX = 0.666f;
            Vector2 shipPos = new Vector2(shipPosX, 0.5f);
            float scaleReduc = 0.9f;
            Vector2 shipSize = new Vector2(0.5f, 0.95f) * scaleReduc;
            m_shipName.Position = new Vector2(shipPos.X, 0.05f);
            m_shipDeploy.Position = new Vector2(shipPos.X, 0.95f);

            m_shipLayout.Texture = shipSpec.OverlayShip;
            m_shipLayout.Position = shipPos + shipSpec.OverlayOffset;
            m_shipLayout.Scale = shipSize;

            m_shipLayout.Tint = new Color(0.4f, 0.25f, 0.05f, 0.25f);

            // Not optimal, but gets the job done.
            float shipAnimRoll = MathUtil.Sin(m_shipWaterAnim) * 0.5f + 0.5f;
            // shipAnimRoll moves between 0 and 1. The first water layer's alpha runs from 0.05 to
            // 0.15 with it, and the second layer runs the opposite way, so together they
            // crossfade.
            m_shipLayout2.Texture = m_texWater;
            m_shipLayout2.Scale = shipSize;
            m_shipLayout2.Tint = new Color(1f, 1f, 1f, 0.1f * shipAnimRoll + 0.05f);

            m_shipLayout3.Texture = m_texWater;
            m_shipLayout3.Scale = shipSize;
            m_shipLayout3.Rotation = MathHelper.Pi;
            m_shipLayout3.Position = m_shipLayout2.Position + new Vector2(0f, 0.1f);
            m_shipLayout3.Tint = new Color(1f, 1f, 1f, 0.1f * (1f - shipAnimRoll) + 0.05f);

            m_shipWaterAnim += Game.RunTime.FrameTime * 4f;

            // OverlayScale, the 9/16 aspect factor and a division by 10 convert nest positions
            // into window space below.
            Vector2 shipScale = shipSpec.OverlayScale;
			Vector2 windowScale = new Vector2(0.5625f, 1f);

			m_cursor.Cull = false;

            m_shipDeploy.Text.Length = 0;
            m_shipCargoList.Text.Length = 0;
            m_shipCargoCountList.Text.Length = 0;
            Ship playerShip = world.Player.Ship;
            bool displayCargo = false;
            m_shipCargoList.Tint = Palette.Description;
            m_shipCargoList.Position = new Vector2(0.2f, 0.05f); 
            m_shipCargoCountList.Position = new Vector2(0.25f, 0.05f);
            // When the ship is not dockable, the cargo list is replaced by a message: "docked at
            // port" when a different spec is selected, or "Layout ship at friendly port" for the
            // current ship while the need-port timer is under 4 seconds. A dockable ship always
            // shows its cargo.
            bool playerShipIsDockable = playerShip.Dockable(world);
            if (!playerShipIsDockable)
            {
                if(playerShip.Spec != shipSpec || m_timeSinceNeedPortMessage < 4f)
                {
                    // Blank lines push the message down the column. The count column gets two
                    // extra lines so both columns end at the same height.
                    for (int i = 0; i < 5; i++)
                    {
                        m_shipCargoList.Text.AppendLine();
                        m_shipCargoCountList.Text.AppendLine();
                    }
                    
                    m_shipCargoCountList.Text.AppendLine();
                    m_shipCargoCountList.Text.AppendLine();

                    if (playerShip.Spec != shipSpec)
                    {
                        m_shipCargoList.Text.AppendLine("This ship is");
                        m_shipCargoList.Text.AppendLine("docked at port.");
                        m_shipCargoList.Tint = Palette.Description;
                    }
                    else
                    {
                        m_shipCargoList.Text.AppendLine("Layout ship");
                        m_shipCargoList.Text.AppendLine("at friendly port.");
                        m_shipCargoList.Tint = Palette.Description;
                    }
                    
                    for (int i = 0; i < 5; i++)
                    {
                        m_shipCargoList.Text.AppendLine();
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
                else
                {
                    displayCargo = true;
                }
            }
            else
            {
                displayCargo = true;
            }


            // Deploy/Redploy logic.
            m_cursor.Position = m_shipDeploy.Position + new Vector2(-m_shipDeploy.Scale.X * 0.5f, -m_shipDeploy.Scale.Y * 0.25f);
            m_cursor.Rotation = -MathHelper.PiOver2 ;
            m_cursor.Texture = CursorEdit;

            // Combat shows a greyed notice. An armed redeploy shows a warning: before the tutorial
            // it asks about the home port, afterwards it warns that cargo, and morale if the ship
            // is not dockable, will be lost. Otherwise the prompt offers "Abandon?".
            if (player.InCombat)
            {
                m_shipDeploy.Tint = Palette.Inactive;
                m_shipDeploy.Text.AppendLine("You cannot redeploy");
                m_shipDeploy.Text.Append("in combat.");
            }
            else if (m_redeployConfirm)
            {
                if (player.Character.Tutorialed)
                {
                    if (!player.Ship.Dockable(world))
                    {
                        m_shipDeploy.Text.AppendLine("Cargo and morale will be lost!");
                    }
                    else
                    {
                        m_shipDeploy.Text.AppendLine("Cargo will be lost!");
                    }
                }
                else
                {
                    m_shipDeploy.Text.AppendLine("Redeploy to home port?");
                }
                m_shipDeploy.Text.Append("Continue?");
                m_shipDeploy.Tint = colorHighlight;
            }
            else
            {
                m_shipDeploy.Tint = colorHighlight;

                m_shipDeploy.Text.AppendLine();
                m_shipDeploy.Text.Append("Abandon?");
            }


            // Cargo display if the ship has cargo and it is active ship.
            if(displayCargo)
            {
                // The cargo list shows the percentage of capacity used, truncated (0.734 shows as
                // 73), then gold, then the first eight PlayerItems values by name with their
                // counts. The counts column adds blank lines to stay level with the labels.
                m_shipCargoList.Text.AppendLine("Ship Cargo");
                m_shipCargoCountList.Text.AppendLine();

                m_shipCargoList.Text.Append((int)(playerShip.LootCapacityPercent() * 100f));
                m_shipCargoList.Text.AppendLine("% capacity");
                m_shipCargoCountList.Text.AppendLine();


                // Gold.
                m_shipCargoList.Text.AppendLine("-");
                m_shipCargoCountList.Text.AppendLine("-");
                m_shipCargoList.Text.AppendLine("Gold");
                m_shipCargoCountList.Text.Append(world.Player.Ship.CargoGold);
                m_shipCargoCountList.Text.AppendLine();

                for (int i = 0; i < 8; i++)
                {
                    m_shipCargoList.Text.AppendLine(((PlayerItems)i).ToString());
                    m_shipCargoCountList.Text.Append(world.Player.Ship.LootShip((PlayerItems)i));
                    m_shipCargoCountList.Text.AppendLine();
                }

                
            }


            // Update nests.
            for (int i = 0; i < numNests; i++)
            {
				// A nest position is mirrored in Y, scaled by 0.9, the spec's OverlayScale and the
				// 9/16 aspect, divided by 10 and offset by the ship centre. Nest (2, 3) at scale 1
				// gives (1.8, -2.7) * (0.5625, 1) / 10 + (0.666, 0.5) ≈ (0.767, 0.23).
				Vector2 nestPos = new Vector2(shipSpec.NestPositions[i].X, -shipSpec.NestPositions[i].Y) * scaleReduc;
				nestPos = (shipScale * nestPos * windowScale / 10f) + shipPos;

                m_nestSprites[i].Position = nestPos;
                m_nestTypeSprites[i].Position = nestPos;

				// The nest direction is mirrored in Y the same way before it is turned into a
				// rotation, so icons point where the mirrored layout expects.
				Vector3 spot = shipSpec.NestDirections[i];
				spot.Y = -spot.Y;
                float rot = MathUtil.EulerRotationCCW(ref spot);
                
				m_nestSprites[i].Rotation = rot;

                m_nestSprites[i].Cull = false;

                m_nestTypeSprites[i].Rotation = rot;

                bool noIcon = false;
                // The nest type selects one of the four type icons, and the type icon is always
                // shown for active nests.
                Handle<Texture2D> newTexture = NestTextures[(int)shipSpec.NestTypes[i]];
                
                m_nestTypeSprites[i].Texture = newTexture;
                m_nestTypeSprites[i].Cull = noIcon;

                // The crew name sits half an icon height below the nest. An assigned, existing
                // crew member switches the frame to the infantry texture, and otherwise the nest
                // shows "Empty".
                int crewID = shipSpec.CrewMemberID[i];
                m_nestCrewName[i].Text.Length = 0;
				m_nestCrewName[i].Position = nestPos + new Vector2(0f, m_nestSprites[i].Scale.Y * 0.5f);
				if (player.Character.CrewMemberExists(crewID))
                {                    
                    CrewMember crew = player.Character.GetCrew(crewID);
                    m_nestCrewName[i].Text.Append(crew.Name);
                    m_nestSprites[i].Texture = m_texNestInfantry;
                }
                else
                {
                    m_nestCrewName[i].Text.Append("Empty");
                    m_nestSprites[i].Texture = m_texNestEmpty;
                }

				m_nestSprites[i].Tint = Palette.Description;
                m_nestCrewName[i].Tint = Palette.Description;
            }

            // Pool entries past this ship's nest count are emptied and hidden, so switching to a
            // smaller ship leaves no stale icons.
            for (int i = numNests; i < MaxNestSprites; i++)
            {
                m_nestCrewName[i].Text.Length = 0;
                m_nestSprites[i].Cull = true;
                m_nestTypeSprites[i].Cull = true;
            }
            for (int i = numNests; i < MaxNestSprites; i++)
            {
                m_nestTypeSprites[i].Cull = true;
                m_nestSprites[i].Cull = true;
            }
        }
        


        /// <summary>
        /// Draws the world map tab: it eases zoom and pan from the sticks, places nearby player
        /// ships and the player's trail, labels the current sector, pins sun, wind and moon icons
        /// to the window edge, and colours each revealed section by its type.
        /// </summary>
        public void UpdateMap(World world)
        {
            // These flags are fixed here, so other players' ship icons stay culled and the
            // player's trail is drawn.
            bool hideShipSection = false;
            bool hideOtherShips = true;
            bool hideAllyShips = true;
            bool highlightWater = false;
            bool cursorHide = false; 

            // Holding MapHighlight hides the land sprites and the place name, leaving only the
            // water colour layer.
            if (Game.Controller.Held(ActionIn.MapHighlight))
            {
                highlightWater = true;
                cursorHide = true;
            }
            CloseOverlayCheck(false);

            // Both sticks are summed and scaled by 1.5. The zoom target is their length plus 1
            // while the zoom button is held, eased at 8 times frame time and clamped to 0 to 1. A
            // full stick alone gives 1.5, which clamps to 1.
            Vector2 scrollPos = (Game.Controller.AnalogR + Game.Controller.AnalogL) * 1.5f;

            bool zoomButton = Game.Controller.Held(ActionIn.MapZoom);
            float targMapSca = scrollPos.Length() +
                (zoomButton ? 1f : 0f);

            targMapSca = MathUtil.Lerp(Game.RunTime.FrameTime * 8f, m_mapScale, targMapSca);

            m_mapScale = MathUtil.Clamp(targMapSca, 0f, 1f);
            
            // The window pans against the stick on X and with it on Y: target = (-x, y) * 0.25 +
            // 0.5. It is eased at 5 times frame time and kept within 0.25 to 0.75.
            Vector2 targ = scrollPos;
            targ.X = -targ.X;
            targ = targ * 0.25f + new Vector2(0.5f, 0.5f);
            targ = Vector2.Lerp(m_mapWindowPos, targ, Game.RunTime.FrameTime * 5f);
            targ = MathUtil.Clamp(targ, 0.25f, 0.75f);
            m_mapWindowPos = targ;

            // The map camera viewport follows the inner window's world rectangle, which changes as
            // Draw moves and scales the window.
            m_mapCamera.Viewport = new ViewportPosition(m_overlayMapInner.WorldStart.X, m_overlayMapInner.WorldStart.Y,
                m_overlayMapInner.WorldStart.X + m_overlayMapInner.WorldScale.X, m_overlayMapInner.WorldStart.Y + m_overlayMapInner.WorldScale.Y);

            // Only ships within half a section width of the view are placed. Both sides of the
            // comparison are squared, so no square root is needed. Ally and foe colours come from
            // the player's faction at 0.6 alpha.
            WorldLocation sailLoc = world.WorldOffset;
            float maxFocus = WorldLocation.SectionHalfWidth;
            maxFocus *= maxFocus;
            float invSecSize = 1f / WorldLocation.SectionWidth;
            Vector4 whiteColor = new Vector4(0.9f, 0.9f, 0.9f, 1f);
            Vector4 ally = world.Player.Faction == Faction.Alpha ? Palette.AlphaV : Palette.BetaV;
            Vector4 foe = world.Player.Faction != Faction.Alpha ? Palette.AlphaV : Palette.BetaV;
            ally.W = 0.6f;
            foe.W = 0.6f;
            Faction shipFac = world.Player.Faction;
            // m_oShips is indexed by the instance's position in AllPlayerInstances, so there must
            // be no more instances than ship sprites.
            for (int otherIt = 0; otherIt < world.AllPlayerInstances.Count; otherIt++)
            {
                PlayerInstance physShip = world.AllPlayerInstances[otherIt];
                ScreenSprite sprite = m_oShips[otherIt];
                if (sailLoc.RelativePositionWrap(physShip.Location).LengthSquared() < maxFocus)
                {
                    Vector4 shipColor = whiteColor;

                    // The player's own icon is always culled. Foes and allies follow the hide
                    // flags and take their faction colours.
                    if (physShip == world.Player)
                    {
                        sprite.Cull = true;
                    }
                    else if (physShip.Faction != shipFac)
                    {
                        sprite.Cull = hideOtherShips;
                        shipColor = foe;
                    }
                    else
                    {
                        sprite.Cull = hideAllyShips;
                        shipColor = ally;
                    }

                    WorldLocation shipLoc = physShip.Location;
                    Vector3 translation = physShip.Spatial.Forward;
                    translation.Z = 0f;
                    MathUtil.Normalize(ref translation);
                    // The heading is flattened to the map plane and measured from +Y. Forward (0,
                    // 1) gives 0, and forward (1, 0) gives about π/2.
                    float rollAmt = MathUtil.Acos(translation.Y) * MathUtil.Sign(translation.X);

                    // Y is flipped as 1 - y to map the world unit position onto the window.
                    Vector3 pos = shipLoc.WorldPosUnit;
                    pos.Y = 1f - pos.Y;
                    // Depth falls 0.001 per section row and rises with the position inside the
                    // section, so ships lower on the map get a consistent layering order.
                    sprite.Depth = 0.5f - (((float)shipLoc.SectionIdxJ) * 0.001f) + (shipLoc.RelativePosUnit.Y) * 0.001f;
                    sprite.Position = new Vector2(pos.X, pos.Y);
                    sprite.Rotation = rollAmt;

                    Vector3 physLoc = shipLoc.RelativePositionWrap(world.WorldOffset);
                    
                    float mag = physLoc.Length();

                    if (physShip != world.Player)
                    {
                        // Other ships fade with distance: alpha = (1 - saturate(2 * distance /
                        // SectionWidth)) * 0.7. A quarter section away gives 0.35, and half a
                        // section or more gives 0.
                        shipColor.W = (1f - MathUtil.Saturate(mag * invSecSize * 2f)) * 0.7f;
                    }
                    sprite.Tint = new Color(shipColor);
                }
                else
                {
                    m_oShips[otherIt].Cull = true;
                }
            }
            // Sprites past the last player instance are culled up to index 15.
            for (int otherIt = world.AllPlayerInstances.Count; otherIt < 16; otherIt++)
            {
                m_oShips[otherIt].Cull = true;
            }

            Ship playerShip = world.Player.Ship;
            // A trail point is drawn while its visibility is above 0. Only points with visibility
            // above 1 - TrailCountInv are drawn full size; the rest are drawn at a quarter. Alpha
            // follows visibility. If TrailCountInv were 0.1, visibility 0.95 would be full size
            // and 0.5 quarter size.
            for (int trailIdx = 0; trailIdx < Ship.TrailCount; trailIdx++)
            {
                float trailVis = playerShip.TrailVis[trailIdx];
                ScreenSprite sprite = m_mapTrail[trailIdx];
                if (trailVis > 0f && !hideShipSection)
                {
                    WorldLocation trailLoc = playerShip.TrailLoc[trailIdx];
                    sprite.Cull = false;
                    
                    Vector3 pos = trailLoc.WorldPosUnit;
                    pos.Y = 1f - pos.Y;
                    sprite.Depth = 0.5f - (((float)trailLoc.SectionIdxJ) * 0.001f) + (trailLoc.RelativePosUnit.Y) * 0.001f;
                    sprite.Position = new Vector2(pos.X, pos.Y);

                    float instColor = trailVis - (1f - Ship.TrailCountInv)> 0f ? 1f : 0f;
                    sprite.Scale = MapShipScale * (0.25f + instColor * 0.75f);

                    Vector4 shipColor = whiteColor;
                    shipColor.W *= MathUtil.Saturate(trailVis);
                    sprite.Tint = new Color(shipColor);
                }
                else
                {
                    sprite.Cull = true;
                }
            }

            // Current place name.
            if(!cursorHide)
            {
                // The sector name is placed 0.05 above the player's map position after the Y flip,
                // in half-transparent black.
                WorldSector ws = world.CurrentSector;
                
                Vector3 sec = world.WorldOffset.WorldPosUnit;
                sec.Y += 0.05f;
                Vector4 nameTint = new Vector4(0f, 0f, 0f, 0.5f);

                sec.Y = 1f - sec.Y;

                m_mapPlaceName.Text.Length = 0;
                m_mapPlaceName.Text.Append(ws.GetName());
                m_mapPlaceName.Position = new Vector2(sec.X, sec.Y);
                m_mapPlaceName.Tint = new Color(nameTint);
                m_mapPlaceName.Cull = false;
            }
            else
            {
                m_mapPlaceName.Cull = true;
            }

            // Update align to sun/wind
            Vector3 sunDir = world.EnvironmentSystem.SunRelativeDirection;
			// The sun direction is flattened, flipped in Y, normalised and scaled by √2. The
			// larger component is snapped to ±1 and the smaller one stays within ±1, which puts
			// the icon on the window border. Direction (0.6, 0.8) becomes (0.85, 1) and is drawn
			// at (0.92, 1.0).
			Vector2 sunDir2 = new Vector2(sunDir.X, -sunDir.Y);
			MathUtil.Normalize(ref sunDir2);
			sunDir2 /= 0.7071f;

            Vector2 sunPos = sunDir2;
            // The sun's rotation uses only the snapped axis, so it faces inward from whichever
            // side it sits on.
            if (sunDir2.X * sunDir2.X > sunDir2.Y * sunDir2.Y)
            {
                sunDir2.X = MathUtil.Sign(sunDir2.X);
                sunPos.X = sunDir2.X;
                sunPos.Y = 0f;
            }
            else
            {
                sunDir2.Y = MathUtil.Sign(sunDir2.Y);
                sunPos.Y = sunDir2.Y;
                sunPos.X = 0f;
            }

            // Sun alpha is saturate((z + 0.5) * 10): fully visible for z at or above -0.4, gone at
            // -0.5 and below.
            m_mapSun.Tint = new Color(1f, 1f, 1f, MathUtil.Saturate((sunDir.Z + 0.5f) * 10f));
			float sunRot = MathUtil.Acos(sunPos.X) * MathUtil.Sign(sunPos.Y) + MathHelper.PiOver2;
			sunRot += MathHelper.Pi;
			m_mapSun.Rotation = sunRot;
			m_mapSun.Position = sunDir2 * 0.5f + new Vector2(0.5f);

            // Wind.
			Vector3 windDir = -world.EnvironmentSystem.WindDir;
			// Wind is reversed, then snapped to the border the same way as the sun. It is flipped
			// vertically when pointing right so the cloud is not drawn upside down after rotation.
			Vector2 windDir2 = new Vector2(windDir.X, -windDir.Y);
			MathUtil.Normalize(ref windDir2);
			windDir2 /= 0.7071f;

			if (windDir2.X * windDir2.X > windDir2.Y * windDir2.Y)
			{
				windDir2.X = MathUtil.Sign(windDir2.X);
			}
			else
			{
				windDir2.Y = MathUtil.Sign(windDir2.Y);
			}

            m_mapWind.Position = windDir2 * 0.5f + new Vector2(0.5f);
			m_mapWind.Tint = new Color(1f, 1f, 1f, 0.75f);

			float windRot = MathUtil.Acos(windDir2.X) * MathUtil.Sign(windDir2.Y) + MathHelper.Pi;
            if (windDir2.X > 0f)
            {
                m_mapWind.Effect = SpriteEffects.FlipVertically;
            }
            else
            {
                m_mapWind.Effect = SpriteEffects.None;
            }
			m_mapWind.Rotation = windRot;

            // Moon.
			Vector3 moonDir = world.EnvironmentSystem.MoonRelativeDirection;
			// The moon uses the same border snapping. Its alpha is saturate((z + 0.2) * 10) * 0.5,
			// so it is at most half-visible.
			Vector2 moonDir2 = new Vector2(moonDir.X, -moonDir.Y);
			MathUtil.Normalize(ref moonDir2);
			moonDir2 /= 0.7071f;

            if (moonDir2.X * moonDir2.X > moonDir2.Y * moonDir2.Y)
            {
                moonDir2.X = MathUtil.Sign(moonDir2.X);
            }
            else
            {
                moonDir2.Y = MathUtil.Sign(moonDir2.Y);
            }
            
            m_mapMoon.Tint = new Color(1f, 1f, 1f, MathUtil.Saturate((moonDir.Z + 0.2f) * 10f) * 0.5f);
			float moonRot = MathUtil.Acos(moonDir2.X) * MathUtil.Sign(moonDir2.Y) + MathHelper.Pi;
			m_mapMoon.Rotation = moonRot;
			m_mapMoon.Position = moonDir2 * 0.5f + new Vector2(0.5f);

            // update sprite colors.
            Vector4 alpha = new Vector4(1f, 1f, 1f, 0.5f);
            // Land tints and water tints per section type. Water tints all use 0.1 alpha, so the
            // wave layer stays faint.
            Vector4 beta = new Vector4(1f, 0.8f, 0.7f, 0.5f);
            Vector4 gamma = new Vector4(0.7f, 0.9f, 1f, 0.5f);
            Vector4 neutral = new Vector4(0.9f, 0.9f, 0.25f, 0.5f);
            
            Vector4 deepWater = new Vector4(.2f, 0.3f, 0.2f, 0.1f);
            Vector4 shallowWater = new Vector4(.0f, 0.4f, 0.5f, 0.1f);
            Vector4 raisyWater = new Vector4(.5f, 0.2f, 0.0f, 0.1f);
            Vector4 normalRun = new Vector4(0f, 0f, 0f, 0.1f);
            // iter = j + i * width matches the constructor's column + row * width order, so i is
            // the row and j the column.
            for (int i = 0; i < WorldMap.MapSectionWidth; i++)
            {
                for (int j = 0; j < WorldMap.MapSectionWidth; j++)
                {
                    int iter = j + i * WorldMap.MapSectionWidth;
                    // Unrevealed sections hide both layers. For revealed sections the water layer
                    // is always shown, and the land sprite is hidden for open water, reef and
                    // unlisted types.
                    bool hideSection = !world.Map.Revealed[iter];
                    Vector4 waterColor = deepWater;

                    m_screenSpritesMapWater[iter].Cull = hideSection;

                    ScreenSprite spr = m_screenSpritesMap[iter];
                    Vector4 mapColor = alpha;

                    
                    if(!hideSection)
                    {
                        Handle<Texture2D> tex = m_texWater;
                        // Island-type sections get the island texture. Base and generated sections
                        // also pick a land colour and a water colour by side.
                        switch (world.Map.Map[iter])
                        {
                            case SectionType.OpenWater:
                                hideSection = true;
                                break;
                                
                            case SectionType.ClosedWater:
                                tex = m_texWater;
                                break;
                            case SectionType.ConstIsland:
                                {
                                    tex = m_texIsland;
                                    waterColor = normalRun;
                                }
                                break;
                            case SectionType.Base1:
                                {
                                    mapColor = beta;
                                    waterColor = raisyWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.Base2:
                                {
                                    mapColor = beta;
                                    waterColor = raisyWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.BaseA:
                                {
                                    mapColor = gamma;
                                    waterColor = shallowWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.BaseB:
                                {
                                    mapColor = gamma;
                                    waterColor = shallowWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.GeneratedIslandNeutral:
                                {
                                    mapColor = neutral;
                                    waterColor = normalRun;
                                    tex = m_texIsland;
                                }
                                break;
                                
                            case SectionType.GeneratedIslandAlpha:
                                {
                                    mapColor = beta;
                                    waterColor = raisyWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.GeneratedIslandBeta:
                                {
                                    mapColor = gamma;
                                    waterColor = shallowWater;
                                    tex = m_texIsland;
                                }
                                break;
                            case SectionType.GeneratedReef:
                                hideSection = true;
                                break;
                            case SectionType.GreatStorm:
                                tex = m_texWater;
                                break;
                            case SectionType.GeneratedIslandDeserted:
                                tex = m_texIsland;
                                break;
                            default:
                                hideSection = true;
                                break;
                        }
                        spr.Texture = tex;
                    }

                    // Holding the highlight button hides every land sprite whatever its type.
                    spr.Cull = hideSection || highlightWater;
                    spr.Tint = new Color(mapColor);
                    m_screenSpritesMapWater[iter].Tint = new Color(waterColor);
                    
                }
            }
        }
		
		/// <summary>
		/// Draw override
		/// </summary>
		/// <param name="batch"></param>
		public override void Draw(Renderer renderer, RunTime runTime)
		{
			// Open and close animation at 6 per second. While paused it runs down and hides the
			// overlay on reaching 0; otherwise it runs up to 1.
			float dt = runTime.FrameTime  * 6f;

			float mapScale = m_scaleIn;
            if (Paused)
			{
                
                if (mapScale - dt > 0f)
                {
                    mapScale -= dt;
                }
                else
                {
                    mapScale = 0f;
                    Hidden = true;
                }
            }
			else if (mapScale + dt < 1f)
			{
				mapScale += dt;
			}
            else
            {
                mapScale = 1f;
            }


            m_scaleIn = mapScale;

            if (!Hidden)
			{
				// SmoothStep eases the open progress, so windows slow down at both ends of the
				// motion.
				mapScale = MathUtil.SmoothStep(m_scaleIn);

                // Close progress is 0 until the hold reaches a quarter of CloseHoldTime (0.0625
                // seconds), then climbs to 1 at the full 0.25 seconds: (1 - 0.25) * 1.333 = 1. A
                // sine wobble based on the hold time adds to the offset.
                float rolled =MathUtil.Saturate( m_closeHoldtime / CloseHoldTime - 0.25f) * 1.33333f;
				Vector2 offset = new Vector2(MathUtil.Sin(m_closeHoldtime * 6f) * 0.01f,
					MathUtil.Abs(MathUtil.Sin(m_closeHoldtime * 10f)) * 0.02f);
				
                Vector2 rollout = new Vector2(0.25f, 1f) * rolled ;
				// While opening, windows travel from bottom centre (0.5, 1) to BackgroundPosition
				// and grow from zero scale.
				Vector2 windo = (BackgroundPosition * mapScale) + (new Vector2(0.5f, 1f)) * (1f - mapScale);
				Vector2 skale = (BackgroundScale * mapScale);

                // compute an upglow + an average power
                Vector4 betterAmbience = Game.World.EnvironmentSystem.SkyLight * 0.15f + new Vector4(0.85f);
                // The tint is 85% white plus 15% of the sky light. Tabs that are not selected use
                // 75% of that.
                betterAmbience.W = 1f;
                Color selectedTint = new Color(betterAmbience);

                Vector4 dimAmbience = betterAmbience * 0.75f;
                dimAmbience.W = 1f;
                Color unselectedTint = new Color(dimAmbience);

                Vector2 windowOffset = offset + rollout * mapScale * rolled;
                // Ranges from -0.5 (map tab) to 0.3 (spell tab) and changes how strongly the other
                // windows tilt.
                float rezero = (int)m_mode / (float)Mode.MAX - 0.5f;

				for (int i = 0; i < (int)Mode.MAX; i++)
				{
                    {
                        // Per-window jitter is multiplied by the close progress, so windows only
                        // scatter during a held close.
                        Vector2 jitter = new Vector2(MathUtil.Rand(i + 1001, 0f, 1f), MathUtil.Rand(i + 1010, -0.25f, 0.75f) ) * 0.1f * rolled;
                        Vector2 totalOffset = windowOffset + jitter;
                        bool selected = i == (int)m_mode;

                        if (selected)
                        {
                            totalOffset *= 0.8f;
                        }
                        Vector2 usePos = windo + BackGroundOffset[i];
                        Vector2 useSca = skale;
                        // The map window uses its own panned centre and zoomed scale instead of
                        // the shared background layout.
                        if (i == 0)
                        {
                            usePos = m_mapWindowPos * mapScale + new Vector2(0.5f, 1f) * (1f - mapScale) + BackGroundOffset[i];
                            Vector2 windowScale = Vector2.Lerp(MapMinScale, MapMaxScale, m_mapScale);
                            useSca = windowScale * mapScale;
                        }
                        
                        float dt2 = runTime.FrameTime * 8f;

                        // The selected window takes 80% of the offset, eases its tilt to zero,
                        // sits at depth 0.99 and uses the full tint.
                        if (selected)
						{
                            usePos = usePos + totalOffset;
                            BGWindows[i].Position = usePos;
                            BGWindows[i].Rotation = MathUtil.Lerp(dt2, BGWindows[i].Rotation,
                                0f) - totalOffset.Y * 0.1f;
                            BGWindows[i].Scale = Vector2.Lerp(BGWindows[i].Scale, useSca, dt2);
                            BGWindows[i].Depth = 0.99f;
                            BGWindows[i].Tint = selectedTint;
                        }
						else
						{
                            // Other windows take 75% of the offset, ease toward a tilt from their
                            // BackGroundOffset X, and sit at depth 1 - i * 0.002. Their tint
                            // blends toward a mix chosen by their index.
                            usePos = usePos + totalOffset * 0.75f;
                            BGWindows[i].Position = usePos;

                            float windowFraction = i * (1f / 5f);

							BGWindows[i].Rotation = MathUtil.Lerp(dt2, BGWindows[i].Rotation,
                                BackGroundOffset[i].X * (5f + rezero * 2.5f)) + totalOffset.Y * 0.1f;
                            BGWindows[i].Scale = Vector2.Lerp(BGWindows[i].Scale, useSca, dt2);
                            BGWindows[i].Depth = 1f - windowFraction * .01f;
                            BGWindows[i].Tint = Color.Lerp(BGWindows[i].Tint, Color.Lerp(unselectedTint, selectedTint, windowFraction), dt2);
                        }
					}
				}
                // All backgrounds are flushed first, then the current tab's back layer, then its
                // sprites and text together, then its front layer. Each flush keeps the groups in
                // this order.
                renderer.Push(m_screenSpritesAll);
                renderer.FlushSprites();

				renderer.Push(m_screenSpritesBack[(int)m_mode]);
				renderer.FlushSprites();
				renderer.Push(m_screenSprites[(int)m_mode]);
				renderer.Push(m_screenText[(int)m_mode]);
				renderer.FlushSprites();
				renderer.Push(m_screenSpritesFront[(int)m_mode]);
				renderer.FlushSprites();
			}
        }

        static Vector2 MapMinScale = new Vector2(0.8f, 0.8f);
        static Vector2 MapMaxScale = new Vector2(1.5f, 1.5f);





        /// <summary>
        /// Resets the overlay each time it opens: map tab, open animation from zero, redeploy
        /// disarmed, any keyboard request dropped, cursor at bottom centre, and the current ship
        /// preselected.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
		{
            Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);

            m_mode = Mode.MapView;
            m_tabSelect = false;

            m_scaleIn = 0f;
            m_redeployConfirm = false;
            m_crewNameResult = null;
            m_cursor.Position = new Vector2(0.5f, 1f);

            // Looks for the ship being sailed in the character's list. If it is not found, the
            // first ship stays selected.
            ShipSpec currentShipSpec = Game.World.Player.Ship.Spec;
			List<ShipSpec> ships = Game.World.Player.Character.Ships;
			m_shipSpecSelected = 0;
			for (int i = 0; i < ships.Count; i++)
			{
                ShipSpec spc = ships[i];
				if (currentShipSpec == spc)
				{
					m_shipSpecSelected = i;
					break;
				}
			}



            m_spellLogOffset = 0;
            m_characterFlag.Scale = new Vector2(0.5f, 1f) * 0.75f;

            // Controller input is paused briefly so the press that opened the overlay is not read
            // by it.
            Game.Controller.Pause(0.1f);

			m_startClose = false;
		}

		/// <summary>
		/// SwitchModeEnd override
		/// </summary>
		/// <param name="runTime"></param>
		public override void SwitchModeEnd(RunTime runTime)
		{
            // Closing plays the paper sound, forces a full garbage collection and pauses the
            // controller for CloseHoldTime, so the held Deactivate does not carry into the next
            // scenario.
            Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);

			System.GC.Collect();
            Game.Controller.Pause(CloseHoldTime);
        }
	}
}
