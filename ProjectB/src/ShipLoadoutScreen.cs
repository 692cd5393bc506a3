/*
 * Runs an in-game ship menu with three views: a chooser, a loadout editor for the player's owned
 * ships and their nests, and a town armory that sells one ship and three armaments. Update reads
 * controller input for the view that m_mode names. It writes the results into the player's ship
 * specs, crew assignments, cargo and credit, and then repositions and retints a fixed pool of
 * sprites and text built once in the constructor. Draw only animates the window sliding in and out
 * and pushes the current view's lists to the renderer in layered batches. SwitchModeStart resets
 * the menu state and has to run first, since Update returns at once while Closed is true.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ProjectB
{
    /// <summary>
    /// Every widget is created once and filed into per-view lists indexed by (int)Modes. The update
    /// methods only change texture, text, tint, position, scale, rotation and Cull, so a new widget
    /// needs creating in the constructor and adding to the list of the view that should draw it.
    /// </summary>
    public class ShipLoadoutScreen : GameScenario
    {
        /// <summary>
        /// Gates the whole screen. Update returns at once while it is true, and SwitchModeStart
        /// only reinitialises when it is true. SwitchModeEnd only plays the closing sound and sets
        /// it when it is false, so a repeated open or close call does nothing.
        /// </summary>
        public bool Closed = true;

        /// <summary>
        /// Nest base textures: the empty one is used for nests whose crew ID has no existing crew
        /// member, and the infantry one for manned nests and for the crew panel when a crew member
        /// is chosen.
        /// </summary>
        private static Handle<Texture2D> m_texNestEmpty = new Handle<Texture2D>("ui_nest");
        private static Handle<Texture2D> m_texNestInfantry = new Handle<Texture2D>("ui_nest_infantry");
        /// <summary>
        /// Indexed by (int)NestType when drawing nest armaments, and at indices 1 to 3 by the
        /// cannon, bombard and plating buy icons, so the entry order has to line up with the
        /// NestType values.
        /// </summary>
        private static readonly Handle<Texture2D>[] WeaponTextures = new Handle<Texture2D>[]
        {
            new Handle<Texture2D>("ui_nest_sniper"),
            new Handle<Texture2D>("ui_nest_cannon"),
            new Handle<Texture2D>("ui_nest_artillery"),
            new Handle<Texture2D>("ui_nest_armor"),
        };
        /// <summary>
        /// Shared by both water overlay layers behind the ship layout, which UpdateShipDisplay
        /// crossfades against each other.
        /// </summary>
        private static Handle<Texture2D> m_texWater = new Handle<Texture2D>("ui_map_water_01");

        /// <summary>
        /// Fully open centre of the background window in screen fractions; Draw blends from (0.5,
        /// 1) toward this as the open animation runs.
        /// </summary>
        private readonly Vector2 BackgroundPosition = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Fully open size of the background window; Draw multiplies it by the eased open amount,
        /// so the window grows from zero.
        /// </summary>
        private readonly Vector2 BackgroundScale = new Vector2(0.8f, 0.8f);
        /// <summary>
        /// Added to the window position after the open animation, so it is not scaled by the
        /// slide-in amount.
        /// </summary>
        private Vector2 BackGroundOffset = new Vector2(0.005f, -0.01f);

        /// <summary>
        /// The values index the per-view sprite and text arrays, with MAX sizing them. Select is
        /// the chooser, where m_modeSelect marks LoadOut or Buy as the highlighted choice.
        /// </summary>
        public enum Modes
        {
            Select,
            LoadOut,
            Buy,
            MAX
        }

        public ScreenSprite InnerWindow;
        public ScreenSprite BGWindow;

        /// <summary>
        /// The view being updated and drawn. UpdateSelectScreen sets it from m_modeSelect on
        /// Activate, and the loadout and buy views set it back to Select on Deactivate.
        /// </summary>
        Modes m_mode;
        /// <summary>
        /// Highlighted entry in the chooser. It is reset to LoadOut on open and on cancel, so the
        /// loadout entry is highlighted first.
        /// </summary>
        Modes m_modeSelect;
        /// <summary>
        /// Index of the chooser's lists; 0 equals (int)Modes.Select because Select is the first
        /// enum member.
        /// </summary>
        int SelectMode = 0;
        /// <summary>
        /// Index of the loadout view's lists in the per-view arrays.
        /// </summary>
        int LoadOutMode = (int)Modes.LoadOut;

        /// <summary>
        /// Size of the pooled nest sprites, type sprites and crew labels. UpdateShipDisplay indexes
        /// the pools by nest number, so a spec's NestCount has to stay at or below 20.
        /// </summary>
        const int MaxNestSprites = 20;
        /// <summary>
        /// Update closes the screen once m_closeHoldtime reaches this. Cancel in the chooser sets
        /// the hold time to 1.5, so the close follows within the same Update.
        /// </summary>
        const float CloseHoldTime = 0.5f;

        /// <summary>
        /// Parented to BGWindow in each Update; its average speed drives the volume of the writing
        /// sound, and each view moves it with SetNormal.
        /// </summary>
        private Cursor m_cursor;
        private float m_blinkTime;
        private float m_closeHoldtime;
        private Handle<string> m_paperRuffleSnd;
        private Handle<string> m_writeSnd;

        /// <summary>
        /// Sprites drawn first in every view, the outer background and the inner window. They are
        /// pushed before the current view's back list.
        /// </summary>
        List<ScreenSprite> m_screenSpritesAll = new List<ScreenSprite>(40);
        /// <summary>
        /// Per-view front layer, pushed after the view's middle sprites and text.
        /// </summary>
        List<ScreenSprite>[] m_screenSpritesFront = new List<ScreenSprite>[(int)Modes.MAX];
        /// <summary>
        /// Per-view middle layer, pushed in the same batch as that view's text.
        /// </summary>
        List<ScreenSprite>[] m_screenSprites = new List<ScreenSprite>[(int)Modes.MAX];
        /// <summary>
        /// Per-view back layer, pushed right after the shared background.
        /// </summary>
        List<ScreenSprite>[] m_screenSpritesBack = new List<ScreenSprite>[(int)Modes.MAX];
        /// <summary>
        /// Drawn last in every view, in the same batch as the cursor sprite.
        /// </summary>
        List<ScreenSprite> m_screenSpritesAllFront = new List<ScreenSprite>(40);

        /// <summary>
        /// Per-view text, batched with the middle sprites of the same view.
        /// </summary>
        List<ScreenText>[] m_screenText = new List<ScreenText>[(int)Modes.MAX];

        /// <summary>
        /// Seconds since the player was last refused for not being at port. It starts at 1000
        /// because the port message only shows while it is under 4 seconds.
        /// </summary>
        float m_timeSinceNeedPortMessage = 1000;

        /// <summary>
        /// Chooser heading for the loadout view; its tint and scale change with m_modeSelect.
        /// </summary>
        private ScreenText m_selectShipLoadout;
        /// <summary>
        /// Chooser heading for the armory; it is tinted as a description instead of highlighted
        /// when the armory is closed.
        /// </summary>
        private ScreenText m_selectShipBuy;
        private ScreenText m_selectShipLoadoutDesc;
        private ScreenText m_selectShipBuyDesc;

        /// <summary>
        /// Working copy of the selected nest's armament. It is loaded from the spec while in
        /// NestSelection, changed in NestArmsSelection, and only saved through
        /// character.SetNestType on Activate.
        /// </summary>
        private NestType m_nestTypeSelected;
        /// <summary>
        /// Working copy of the selected nest's crew ID, which can be -1. It is loaded and saved
        /// together with the armament copy.
        /// </summary>
        private int m_nestCrewMemberSelected;
        /// <summary>
        /// Shown in place of the for-sale ship's overlay when the town has no ship for sale.
        /// </summary>
        Handle<Texture2D> NoShipTexture = new Handle<Texture2D>("ui_line_mark");

        // Ship loadout graphic
        private ScreenSprite m_shipLayout;
        /// <summary>
        /// First water layer behind the ship overlay.
        /// </summary>
        private ScreenSprite m_shipLayout2;
        /// <summary>
        /// Second water layer, turned half a circle and shifted 0.1 down. Its alpha runs opposite
        /// to the first layer's alpha.
        /// </summary>
        private ScreenSprite m_shipLayout3;
        /// <summary>
        /// Phase in radians for the water crossfade, advanced 4 per second in UpdateShipDisplay,
        /// which gives a cycle of about 1.57 seconds.
        /// </summary>
        private float m_shipWaterAnim;

        private ScreenSprite m_shipIcon;
        private ScreenText m_shipClass;
        private ScreenText m_shipName;
        private ScreenText m_shipDeploy;
        private ScreenText m_shipCargoList;
        private ScreenText m_shipCargoCountList;
        private ScreenSprite m_shipCurrentNestArmament;
        private ScreenSprite m_shipCurrentNestCrew;
        private ScreenText m_shipCurrentNestCrewText;
        private ScreenText m_shipCurrentNestCrewTextDesc;

        private ScreenSprite m_nestSelector;
        /// <summary>
        /// Seconds since the nest cursor last moved. Stick input only moves it after 0.25 s; the
        /// timer is set to 1 when the stick is released, so the next push moves at once.
        /// </summary>
        private float m_timeSinceNestMove;

        List<ScreenSprite> m_nestSprites;
        List<ScreenSprite> m_nestTypeSprites;
        List<ScreenText> m_nestCrewName;

        /// <summary>
        /// True while the focused loadout item is being acted on (keyboard, deploy confirmation or
        /// nest editing). False while the player only moves focus between items.
        /// </summary>
        bool m_shipEditModeActive;

        /// <summary>
        /// Order carries meaning. The first three are the left column, browsed with up and down and
        /// clamped between ShipName and ShipDeploy. NestSelection and later are the nest editor.
        /// The code compares these values with &lt; and &gt;=, so reordering them changes
        /// navigation.
        /// </summary>
        enum ShipSelectMode
        {
            ShipName,
            ShipSelection,
            ShipDeploy,

            NestSelection,
            NestArmsSelection,
            NestCrewSelection,

            MAX
        }

        /// <summary>
        /// Focus of the loadout view; UpdateShipDisplay tints, outlines and fills text according to
        /// it.
        /// </summary>
        ShipSelectMode m_shipSelectMode;
        /// <summary>
        /// Previous focus, recorded by the property setter and used to fall back after a failed
        /// port check.
        /// </summary>
        ShipSelectMode m_shipSelectModeLast;

        /// <summary>
        /// The setter records the old value before replacing it. Direct writes to m_shipSelectMode,
        /// in the constructor and SwitchModeStart, leave m_shipSelectModeLast unchanged.
        /// </summary>
        ShipSelectMode CurrentShipSelectMode
        {
            get { return m_shipSelectMode; }
            set { m_shipSelectModeLast = m_shipSelectMode; m_shipSelectMode = value; }
        }

        /// <summary>
        /// One scribble outline per ShipSelectMode. The constructor copies each outline's placement
        /// from the widget it frames, and UpdateShipDisplay places the cursor from the outline of
        /// the current focus.
        /// </summary>
        ScreenSprite[] m_shipSelectModeOutline = new ScreenSprite[(int)ShipSelectMode.MAX];

        /// <summary>
        /// Index into the current spec's nest arrays of the highlighted nest.
        /// </summary>
        int m_nestSelected;
        /// <summary>
        /// Non-null while an on-screen keyboard request is pending. It stops a second request and
        /// is cleared once the result has been read.
        /// </summary>
        IAsyncResult m_shipNameResult;
        /// <summary>
        /// Index into character.Ships of the ship shown. Both update methods clamp it before use,
        /// since the list can change between frames.
        /// </summary>
        int m_shipSpecSelected;

        // Ship buy stuffs
        ScreenText[] m_buyName = new ScreenText[4];
        /// <summary>
        /// Description line under the selected armory option.
        /// </summary>
        ScreenText m_buyInfo;
        ScreenText m_buyPrice;
        ScreenText m_buyConfirmText;
        ScreenText m_navalYardTitle;
        /// <summary>
        /// True between the first and second Activate in the armory. It is cleared by scrolling,
        /// cancelling, buying, or by credit no longer covering the price.
        /// </summary>
        bool m_buyConfirm;
        /// <summary>
        /// The order also indexes m_buyName and m_tradeBuySprite, and scrolling stops at Ship on
        /// the left and Armor on the right.
        /// </summary>
        enum BuyOptions
        {
            Ship,
            Cannon,
            Artillery,
            Armor,
            MAX
        }
        /// <summary>
        /// Target size of the selected armory icon; the other icons aim for 0.8 of it.
        /// </summary>
        Vector2 BuyIconScale = new Vector2(0.1125f, 0.2f);
        BuyOptions m_buyMode;
        ScreenSprite[] m_tradeBuySprite = new ScreenSprite[(int)BuyOptions.MAX];
        Handle<Texture2D> FlagAlpha = new Handle<Texture2D>("tb_flag_cloth_alpha");
        Handle<Texture2D> FlagBeta = new Handle<Texture2D>("tb_flag_cloth_beta");
        Handle<Texture2D> FlagNeutral = new Handle<Texture2D>("tb_sail_cloth_black");

        /// <summary>
        /// Open amount from 0 (closed) to 1 (fully open). Update and Draw both advance it, and Draw
        /// shrinks it while Paused.
        /// </summary>
        float m_scaleIn;
        /// <summary>
        /// Pulses between 0.8 and 1.0 at one cycle per unit of game time.
        /// </summary>
        float m_blinkyAlpha;

        /// <summary>
        /// Builds every sprite and text label once and files each into the list of the view that
        /// draws it. The update methods reach the widgets only through the fields set here, so the
        /// values set now are the starting layout they animate from.
        /// </summary>
        public ShipLoadoutScreen(GameManager game, World world)
            : base(game)
        {
            // Sound keys are registered once here and reused by the open and close sounds and by
            // the cursor writing sound.
            m_paperRuffleSnd = game.Strings.Add("snd_paper");
            m_writeSnd = game.Strings.Add("snd_write");

            FontGroup fontGroup = Palette.Font;
            
            // Each per-view list has to exist before the code below adds widgets to it.
            for (int idx = 0; idx < (int)Modes.MAX; ++idx)
            {
                m_screenSpritesFront[idx] = new List<ScreenSprite>(40);
                m_screenSprites[idx] = new List<ScreenSprite>(40);
                m_screenSpritesBack[idx] = new List<ScreenSprite>(40);
                m_screenText[idx] = new List<ScreenText>(40);
            }

            m_cursor = new Cursor();

            // Root window; most widgets are parented to it or to InnerWindow, so Draw moves and
            // scales the whole menu by placing this sprite alone.
            ScreenSprite ss = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_ship"));
            ss.Position = BackgroundPosition;
            ss.Scale = BackgroundScale;
            ss.Depth = 1;
            ss.Origin = new Vector2(0.5f, 0.5f);
            m_screenSpritesAll.Add(ss);
            BGWindow = ss;

            // Inner panel that the view widgets hang from; positions given to its children are
            // fractions inside it.
            ss = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
            ss.Position = new Vector2(0.05f, 0.1f);
            ss.Scale = new Vector2(0.9f, 0.8f);
            ss.Depth = 1.0f;
            ss.Cull = true;
            m_screenSpritesAll.Add(ss);
            ss.Parent = BGWindow;
            InnerWindow = ss;

            ScreenText text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.12f);
            text.Position = new Vector2(0.4f, 0.3333f);
            text.Text.Append("Captain's Dock");
            m_screenText[SelectMode].Add(text);
            text.Parent = InnerWindow;
            m_selectShipLoadout = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            // The description uses the heading's width and 0.6 of its height, placed 0.75 of a
            // heading height below. Example: heading scale (0.3, 0.12) at y 0.3333 gives
            // description scale (0.3, 0.072) at y 0.4233.
            text.Scale = new Vector2(1, 0.6f) * m_selectShipLoadout.Scale;
            text.Position = (m_selectShipLoadout.Position + new Vector2(0, m_selectShipLoadout.Scale.Y * 0.75f));
            text.Tint = Palette.Description;
            m_screenText[SelectMode].Add(text);
            text.Parent = InnerWindow;
            m_selectShipLoadoutDesc = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.12f);
            text.Position = new Vector2(0.666f, 0.6666f);
            text.Text.Append("Naval Shipyard");
            m_screenText[SelectMode].Add(text);
            text.Parent = InnerWindow;
            m_selectShipBuy = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(1, 0.6f) * m_selectShipBuy.Scale;
            text.Position = (m_selectShipBuy.Position + new Vector2(0, m_selectShipBuy.Scale.Y * 0.75f));
            text.Tint = Palette.Description;
            m_screenText[SelectMode].Add(text);
            text.Parent = InnerWindow;
            m_selectShipBuyDesc = text;

            // Faint, horizontally flipped shipyard picture anchored at the bottom-left corner, in
            // the chooser's back layer only.
            ss = new ScreenSprite(new Handle<Texture2D>("ui_market_shipyard"));
            ss.Position = new Vector2(0, 1);
            ss.Origin = new Vector2(0, 1);
            ss.Effect = SpriteEffects.FlipHorizontally;
            ss.Scale = new Vector2(0.5625f, 1) * 0.7f;
            ss.Tint = new Color(0.2f, 0.0f, 0.0f, 0.1f);
            ss.Depth = 0.9f;
            ss.Parent = BGWindow;
            m_screenSpritesBack[SelectMode].Add(ss);

            m_shipSelectModeOutline = new ScreenSprite[(int)ShipSelectMode.MAX];
            m_timeSinceNestMove = 0;

            m_shipSelectMode = ShipSelectMode.NestSelection;
            m_shipEditModeActive = false;

            // Ship Loadout View outline
            for (int idx = 0; idx < (int)ShipSelectMode.MAX; ++idx)
            {
                // One outline per ShipSelectMode, culled by default; the blocks below copy the
                // placement of each framed widget onto its outline.
                ss = new ScreenSprite(new Handle<Texture2D>("ui_box_scribble"));
                ss.Parent = InnerWindow;
                m_screenSpritesBack[LoadOutMode].Add(ss);
                m_shipSelectModeOutline[idx] = ss;
                ss.Cull = true;
            }

            // Ship overlay at low alpha. UpdateShipDisplay replaces its texture and position from
            // the spec, and the NestSelection outline frames it.
            ss = new ScreenSprite(new Handle<Texture2D>("tb_def"));
            ss.Position = new Vector2(0.5f, 0.5f);
            ss.Origin = new Vector2(0.5f);
            ss.Scale = new Vector2(0.5f, 0.95f);
            ss.Depth = 0.9f;
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipLayout = ss;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Depth = ss.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Position = ss.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Origin = ss.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Scale = ss.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Parent = ss.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Cull = false;

            // The two water layers start at the same placement as the overlay; UpdateShipDisplay
            // then shifts the second one down.
            ss = new ScreenSprite(new Handle<Texture2D>("tb_def"));
            ss.Position = new Vector2(0.5f, 0.5f);
            ss.Origin = new Vector2(0.5f);
            ss.Scale = new Vector2(0.5f, 0.95f);
            ss.Depth = 0.95f;
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipLayout2 = ss;

            ss = new ScreenSprite(new Handle<Texture2D>("tb_def"));
            ss.Position = new Vector2(0.5f, 0.5f);
            ss.Origin = new Vector2(0.5f);
            ss.Scale = new Vector2(0.5f, 0.95f);
            ss.Depth = 0.95f;
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipLayout3 = ss;

            // Nest layout visual
            Vector2 nestSpriteScale = new Vector2(0.05625f, 0.1f);

            // Selector ring, 1.5 times a nest sprite, that follows the selected nest. It is culled
            // unless nest editing is under way.
            ss = new ScreenSprite(new Handle<Texture2D>("ui_nest_selector"));
            ss.Position = new Vector2(0.5f, 0.5f);
            ss.Scale = nestSpriteScale * 1.5f;
            ss.Depth = 0.5f;
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_nestSelector = ss;

            // Ship's icon
            ss = new ScreenSprite(new Handle<Texture2D>("ui_nest_selector"));
            // Ship icon in the left column, with its texture from spec.ShipIcon; the ShipSelection
            // outline frames it.
            ss.Position = new Vector2(0.15f, 0.45f);
            ss.Scale = new Vector2(0.1125f * 1.5f, 0.3f);
            ss.Depth = 0.5f;
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipIcon = ss;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Depth = ss.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Position = ss.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Origin = ss.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Scale = ss.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Parent = ss.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipSelection].Cull = false;

            // Nest being edited
            ss = new ScreenSprite(new Handle<Texture2D>("ui_nest_selector"));
            // Right-hand panel showing the armament of the nest being edited; the crew panel sits
            // below it at y 0.55.
            ss.Position = new Vector2(0.85f, 0.45f);
            ss.Scale = new Vector2(0.1125f * 1.5f, 0.3f);
            ss.Depth = 0.5f;
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipCurrentNestArmament = ss;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Depth = ss.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Position = ss.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Origin = ss.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Scale = ss.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Parent = ss.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestArmsSelection].Cull = false;

            // Crew panel of the nest being edited. Its texture switches between the manned and
            // empty nest art according to the working crew ID.
            ss = new ScreenSprite(new Handle<Texture2D>("ui_nest_infantry"));
            ss.Position = new Vector2(0.85f, 0.55f);
            ss.Scale = new Vector2(0.1125f, 0.2f);
            ss.Depth = 0.5f;
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Parent = InnerWindow;
            m_screenSpritesBack[LoadOutMode].Add(ss);
            m_shipCurrentNestCrew = ss;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Parent = ss;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Depth = ss.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Position = ss.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Origin = ss.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Scale = ss.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Parent = ss.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestCrewSelection].Cull = false;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.07f);
            // Crew name sits one panel height below the panel centre, and the status line sits a
            // further name height lower.
            text.Position = m_shipCurrentNestCrew.Position + new Vector2(0, m_shipCurrentNestCrew.Scale.Y);
            text.Text.Append("CREWWW");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipCurrentNestCrewText = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.06f);
            text.Position = m_shipCurrentNestCrew.Position + new Vector2(0, m_shipCurrentNestCrew.Scale.Y + m_shipCurrentNestCrewText.Scale.Y);
            text.Text.Append("CREWWW");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipCurrentNestCrewTextDesc = text;

            // Ship cargo list
            text = new ScreenText(fontGroup);
            // Two right-aligned columns, names ending at x 0.9 and counts at 0.95.
            // UpdateShipDisplay writes them line for line, so both have to gain lines in step for
            // rows to line up.
            text.Alignment = ScreenText.Justification.Right;
            text.Scale = new Vector2(0.3f, 0.9f);
            text.Position = new Vector2(0.9f, 0.05f);
            text.Text.Append("heyo");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipCargoList = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Right;
            text.Scale = new Vector2(0.3f, 0.9f);
            text.Position = new Vector2(0.95f, 0.05f);
            text.Text.Append("0");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipCargoCountList = text;

            // Nest sprite icons
            m_nestSprites = new List<ScreenSprite>(MaxNestSprites);
            m_nestTypeSprites = new List<ScreenSprite>(MaxNestSprites);
            m_nestCrewName = new List<ScreenText>(MaxNestSprites);

            // Pool entry i of the three lists belongs to nest i of the ship shown.
            // UpdateShipDisplay sets their positions, rotations and text, and culls entries past
            // NestCount.
            for (int idx = 0; idx < MaxNestSprites; ++idx)
            {
                ss = new ScreenSprite(m_texNestEmpty);
                ss.Scale = nestSpriteScale;
                m_nestSprites.Add(ss);
                m_screenSprites[LoadOutMode].Add(ss);
                ss.Parent = InnerWindow;
                ss.Depth = 0.61f;
                ss.Origin = new Vector2(0.5f, 0.5f);
                ss.Tint = new Color(1, 1, 1, 0.9f);

                ss = new ScreenSprite(WeaponTextures[(int)NestType.InfantryNest]);
                ss.Scale = nestSpriteScale;
                ss.Depth = 0.6f;
                m_nestTypeSprites.Add(ss);
                m_screenSprites[LoadOutMode].Add(ss);
                ss.Parent = InnerWindow;
                ss.Origin = new Vector2(0.5f, 0.5f);

                text = new ScreenText(fontGroup);
                text.Alignment = ScreenText.Justification.Center;
                text.Scale = new Vector2(0.2f, 0.06f);
                ss.Depth = 0.6f;
                m_screenText[LoadOutMode].Add(text);
                text.Parent = InnerWindow;
                m_nestCrewName.Add(text);
            }

            // Class line under the ship name, rewritten each frame as the nest count followed by
            // "-Emplacements".
            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.2f, 0.055f);
            text.Position = new Vector2(0.15f, 0.22f);
            text.Text.Append("'nautilus'");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipClass = text;

            // Ship name label; the ShipName outline copies its placement, so moving this label
            // also moves that outline and the cursor.
            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.25f, 0.085f);
            text.Position = new Vector2(0.15f, 0.15f);
            text.Text.Append("Clipper");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipName = text;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Parent = text.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Origin = text.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Scale = text.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Position = text.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Depth = text.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipName].Cull = false;

            // Deploy label, rewritten each frame with launch, confirmation or combat text; the
            // ShipDeploy outline copies its placement.
            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.3f, 0.16f);
            text.Position = new Vector2(0.15f, 0.8f);
            text.Text.Append("Deploy");
            m_screenText[LoadOutMode].Add(text);
            text.Parent = InnerWindow;
            m_shipDeploy = text;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Parent = text.Parent;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Origin = text.Origin;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Scale = text.Scale;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Position = text.Position;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Depth = text.Depth;
            m_shipSelectModeOutline[(int)ShipSelectMode.ShipDeploy].Cull = false;

            //   -- BUY
            
            text = new ScreenText(fontGroup);
            // Name of the ship for sale, filled each frame from the town's ShipForSale, and left
            // empty when there is none.
            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.3f);
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyName[(int)BuyOptions.Ship] = text;

            // Names of the three armaments. Their positions and scales are overwritten every frame
            // under their icons.
            text = new ScreenText (fontGroup);
            text.Text.Append("Cannon");
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.3f);
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyName[(int)BuyOptions.Cannon] = text;
            text = new ScreenText(fontGroup);
            text.Text.Append("Bombard");
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.3f);
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyName[(int)BuyOptions.Artillery] = text;
            text = new ScreenText(fontGroup);
            text.Text.Append("Hull Plating");
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.3f);
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyName[(int)BuyOptions.Armor] = text;

            // Info, price and confirmation lines are repositioned each frame in a stack under the
            // selected option's name.
            text = new ScreenText(fontGroup);
            text.Position = new Vector2(0.8f, 0.375f);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyInfo = text;

            text = new ScreenText(fontGroup);
            text.Position = new Vector2(0.8f, 0.45f);
            text.Alignment = ScreenText.Justification.Center;
            text.Scale = new Vector2(0.4f, 0.075f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyPrice = text;

            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.8f, 0.525f);
            text.Scale = new Vector2(0.5f, 0.06f);
            text.Parent = InnerWindow;
            m_screenText[(int)Modes.Buy].Add(text);
            m_buyConfirmText = text;

            // Armory title, rebuilt each frame as the town name followed by " Armory".
            text = new ScreenText(fontGroup);
            text.Alignment = ScreenText.Justification.Center;
            text.Position = new Vector2(0.5f, 0.05f);
            text.Scale = new Vector2(0.5f, 0.07f);
            text.Parent = InnerWindow;
            text.Tint = Palette.Title;
            m_screenText[(int)Modes.Buy].Add(text);
            m_navalYardTitle = text;

            // Buy icons at x 0.2, 0.4, 0.6 and 0.8, each tilted by a random angle within ±0.05
            // radians. Slot 0's texture is replaced each frame with the for-sale ship's overlay.
            ss = new ScreenSprite(new Handle<Texture2D>("tb_def"));
            ss.Position = new Vector2(0.2f, 0.3f);
            ss.Scale = BuyIconScale;
            ss.Rotation = MathUtil.Rand(-0.05f, 0.05f);
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Depth = 0.5f;
            ss.Parent = InnerWindow;
            m_tradeBuySprite[0] = ss;
            m_screenSprites[(int)Modes.Buy].Add(ss);

            ss = new ScreenSprite(WeaponTextures[1]);
            ss.Position = new Vector2(0.4f, 0.3f);
            ss.Scale = BuyIconScale;
            ss.Rotation = MathUtil.Rand(-0.05f, 0.05f);
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Depth = 0.5f;
            ss.Parent = InnerWindow;
            m_tradeBuySprite[1] = ss;
            m_screenSprites[(int)Modes.Buy].Add(ss);

            ss = new ScreenSprite(WeaponTextures[2]);
            ss.Position = new Vector2(0.6f, 0.3f);
            ss.Scale = BuyIconScale;
            ss.Rotation = MathUtil.Rand(-0.05f, 0.05f);
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Depth = 0.5f;
            ss.Parent = InnerWindow;
            m_tradeBuySprite[2] = ss;
            m_screenSprites[(int)Modes.Buy].Add(ss);

            ss = new ScreenSprite(WeaponTextures[3]);
            ss.Position = new Vector2(0.8f, 0.3f);
            ss.Scale = BuyIconScale;
            ss.Rotation = MathUtil.Rand(-0.05f, 0.05f);
            ss.Origin = new Vector2(0.5f, 0.5f);
            ss.Depth = 0.5f;
            ss.Parent = InnerWindow;
            m_tradeBuySprite[3] = ss;
            m_screenSprites[(int)Modes.Buy].Add(ss);

        }

        /// <summary>
        /// Per-frame input and layout pass. It advances timers, runs the current view's update,
        /// checks for closing, then moves the cursor and plays the writing sound.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            if (Closed)
                return;

            float dt = runTime.FrameTime;
            // Opening speed of 7 per second. Example: at 60 frames per second each frame adds
            // about 0.117, so the open amount reaches 1 in about nine frames, sooner since Draw
            // also adds to it.
            float scaleSpeed = runTime.FrameTime * 7;
            if (m_scaleIn + scaleSpeed < 1.0f)
            {
                m_scaleIn += scaleSpeed;
            }
            else
            {
                m_scaleIn = 1.0f;
            }

            // Counts up and resets to 0 once it passes 2 seconds.
            float newBlinkTime = m_blinkTime + dt;
            if (newBlinkTime > 2) { m_blinkTime = 0; }
            else { m_blinkTime = newBlinkTime; }

            // The chooser can set m_mode itself. Because the loadout and buy checks follow it, a
            // view chosen this frame is updated in the same frame.
            if (m_mode == Modes.Select)
                UpdateSelectScreen(runTime);

            if (m_mode == Modes.LoadOut)
            {
                UpdateShipScreen(Game.World);
            }
            else if (m_mode == Modes.Buy)
            {
                UpdateBuyScreen(Game.World);
            }


            m_timeSinceNeedPortMessage += dt;

            Game.World.DOF.LerpDOF(true, 500.0f, 0.0f, 1.0f);
            // Ranges from 0.8 to 1.0, one cycle per unit of game time.
            m_blinkyAlpha = MathUtil.Sin(runTime.GameTime * MathHelper.TwoPi) * 0.1f + 0.9f;

            // Runs after the view updates, so a cancel in the chooser, which pushes the hold time
            // past the threshold, closes the screen in the same frame.
            if (m_closeHoldtime >= CloseHoldTime)
            {
                SwitchModeEnd(Game.RunTime);
            }

            m_cursor.SetParentValues(BGWindow);
            m_cursor.Update(runTime);

            // Average cursor speed is clamped to 0..1. Above 0.1 the writing sound plays with that
            // speed as its volume.
            float cursorVel = MathUtil.Saturate(m_cursor.VelocityAvg.Length());
            if (cursorVel > 0.1f)
            {
                Game.Sounds.PlaySound(m_writeSnd, 0, true);
                Game.Sounds.SetVolume(m_writeSnd, cursorVel);
            }
        }

        /// <summary>
        /// Chooser view between the loadout and the armory. It moves the highlight, resizes and
        /// tints both headings, and on Activate or Deactivate switches the view or starts the
        /// close.
        /// </summary>
        public void UpdateSelectScreen(RunTime runTime)
        {
            Modes new_modeSelect = m_modeSelect;

            // Up or left picks the loadout and down or right picks the armory; there is no wrap,
            // since there are only two targets.
            if (Game.Controller.Use(ActionIn.SelectUpOrLeft))
            {
                new_modeSelect = Modes.LoadOut;
            }
            else if (Game.Controller.Use(ActionIn.SelectDownOrRight))
            {
                new_modeSelect = Modes.Buy;
            }
            // The highlight colour depends on whether Activate is currently held.
            Color highlightedColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));

            Vector2 baseScale = new Vector2(0.3f, 0.12f);
            Vector2 desiredScaleSelectShipLoad = baseScale;
            Vector2 desiredScaleSelectShipBuy = baseScale;
            // Blend fraction toward the target heading size, 4 per second. Example: at 60 frames
            // per second each frame closes about 6.7 percent of the gap to the highlighted size
            // (0.36, 0.144).
            float rad = runTime.FrameTime * 4;

            if (new_modeSelect != m_modeSelect)
            {
                m_modeSelect = new_modeSelect;
            }

            Faction townFaction = Game.World.CurrentSector.Town.Faction;
            Faction playerFaction = Game.World.Player.Faction;

            // The armory can only be entered while NightIntensity is under 0.1. Otherwise its
            // heading is tinted as a description, the closing message is shown and buyValid blocks
            // Activate.
            bool nighttimePassing = Game.World.EnvironmentSystem.NightIntensity < 0.1f;

            // Both description lines are emptied every frame and refilled only for the highlighted
            // entry.
            m_selectShipLoadoutDesc.Text.Length = 0;
            m_selectShipBuyDesc.Text.Length = 0;
            bool buyValid = true;

            switch (m_modeSelect)
            {
                case Modes.Select:
                    m_selectShipBuy.Tint = Palette.Inactive;
                    m_selectShipLoadout.Tint = Palette.Inactive;
                    m_cursor.SetNormal(new Vector2(0.5f, 0.8f), Cursor.CursorType.Look);
                    break;
                case Modes.LoadOut:
                    desiredScaleSelectShipLoad *= 1.2f;
                    m_selectShipLoadout.Tint = highlightedColor;
                    m_selectShipBuy.Tint = Palette.Inactive;
                    m_cursor.SetNormal(m_selectShipLoadout.Position, Cursor.CursorType.Look);
                    m_selectShipLoadoutDesc.Text.Append("Repurpose or deploy your ships.");
                    break;
                case Modes.Buy:
                    desiredScaleSelectShipBuy *= 1.2f;
                    m_selectShipLoadout.Tint = Palette.Inactive;
                    m_cursor.SetNormal(m_selectShipBuy.Position, Cursor.CursorType.Look);
                    if (!nighttimePassing)
                    {
                        m_selectShipBuy.Tint = Palette.Description;
                        m_selectShipBuyDesc.Text.Append("The armory closes at dark.");
                        buyValid = false;
                    }
                    else
                    {
                        m_selectShipBuy.Tint = highlightedColor;
                        m_selectShipBuyDesc.Text.Append("Purchase ships or armaments.");
                    }
                    break;
                case Modes.MAX:
                    break;
            }
            m_selectShipBuy.Scale = Vector2.Lerp(m_selectShipBuy.Scale, desiredScaleSelectShipBuy, rad);
            m_selectShipLoadout.Scale = Vector2.Lerp(m_selectShipLoadout.Scale, desiredScaleSelectShipLoad, rad);

            // Activate enters the highlighted view unless the armory is closed. Deactivate resets
            // the highlight and sets the hold time to 1.5, past CloseHoldTime, so Update closes
            // the screen. Any other frame sets the hold time back to 0.
            if (buyValid && Game.Controller.Use(ActionIn.Activate) && m_modeSelect != Modes.Select)
            {
                m_mode = m_modeSelect;
            }
            else if (Game.Controller.Use(ActionIn.Deactivate))
            {
                m_modeSelect = Modes.LoadOut;
                m_mode = Modes.Select;
                m_closeHoldtime = CloseHoldTime + 1.0f;
            }
            else
            {
                this.m_closeHoldtime = 0;
            }
        }

        /// <summary>
        /// Armory view. It handles scrolling and the two-step purchase, then lays out the four
        /// options and rebuilds the name, info, price and confirmation text.
        /// </summary>
        public void UpdateBuyScreen(World world)
        {
            int price = 0;
            bool buyValid = true;

            ShipSpec ss = world.CurrentSector.Town.ShipForSale;

            bool moreOptions = false;
            #region scroll
            // Scrolling clamps instead of wrapping. Example: Left at Ship casts -1 to BuyOptions,
            // which is below 0 and is set back to Ship. Right at Armor reaches MAX and is set back
            // to Armor.
            if (Game.Controller.Scroll(ActionIn.SelectLeft))
            {
                moreOptions = true;
                m_buyConfirm = false;
                BuyOptions bopt = (BuyOptions)((int)m_buyMode - 1);
                if (bopt < 0)
                    bopt = BuyOptions.Ship;
                m_buyMode = bopt;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectRight))
            {
                moreOptions = true;
                m_buyConfirm = false;
                BuyOptions bopt = (BuyOptions)((int)m_buyMode + 1);
                if (bopt >= BuyOptions.MAX)
                    bopt = BuyOptions.Armor;
                m_buyMode = bopt;
            }
            #endregion
            // Base price: the ship's comes from ShipPrices by its class, and each armament's from
            // a fixed BasePrice entry. With no ship for sale the ship option keeps a price of 0
            // and buyValid becomes false.
            switch (m_buyMode)
            {
                case BuyOptions.Ship:
                    if (ss != null)
                        price = ShipSpec.ShipPrices[(int)ss.Class];
                    else
                        buyValid = false;
                    break;
                case BuyOptions.Cannon:
                    price = LootTable.BasePrice[8];
                    break;
                case BuyOptions.Artillery:
                    price = LootTable.BasePrice[9];
                    break;
                case BuyOptions.Armor:
                    price = LootTable.BasePrice[10];
                    break;
                case BuyOptions.MAX:
                    break;
            }
            // The base price is adjusted by the captain's trade bonus, and confirmValid checks the
            // player's credit against the adjusted amount.
            price = GameValues.TradePrice(price, world.Player.Character.CaptainTradeBonus);

            bool confirmValid = Game.World.Player.Character.CreditValid(price);

            
            // On a frame where the option changed, no input is handled. Outside the confirmation
            // step, or when credit no longer covers the price, the flag is cleared: Deactivate
            // returns to the chooser and Activate arms the confirmation only if credit allows.
            if (!moreOptions && (!m_buyConfirm || !confirmValid))
            {
                m_buyConfirm = false;

                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_mode = Modes.Select;
                }
                else if (Game.Controller.Use(ActionIn.Activate))
                {
                    if (confirmValid)
                        m_buyConfirm = true;
                }
            }
            else if (!moreOptions)
            {
                // In the confirmation step, Deactivate and Activate are checked separately.
                // Deactivate cancels; Activate buys and deducts the adjusted price.
                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_buyConfirm = false;
                }

                if (Game.Controller.Use(ActionIn.Activate))
                {
                    m_buyConfirm = false;

                    // A ship is only bought when one is for sale. Each armament adds one unit
                    // through LootPlayer before the credit is reduced.
                    if (m_buyMode == BuyOptions.Ship)
                    {
                        if (ss != null)
                        {
                            world.CurrentSector.Town.BuyShip(Game.World.Player.Character);
                            Game.World.Player.Character.Credit -= price;
                        }
                    }
                    else if (m_buyMode == BuyOptions.Cannon)
                    {
                        Game.World.Player.LootPlayer(PlayerItems.Cannon, 1);
                        Game.World.Player.Character.Credit -= price;
                    }
                    else if (m_buyMode == BuyOptions.Artillery)
                    {
                        Game.World.Player.LootPlayer(PlayerItems.Bombard, 1);
                        Game.World.Player.Character.Credit -= price;
                    }
                    else if (m_buyMode == BuyOptions.Armor)
                    {
                        Game.World.Player.LootPlayer(PlayerItems.Armor, 1);
                        Game.World.Player.Character.Credit -= price;
                    }
                }
            }

            // The info, price and confirmation lines are rebuilt from empty every frame.
            m_buyInfo.Text.Length = 0;
            m_buyPrice.Text.Length = 0;
            m_buyConfirmText.Text.Length = 0;

            m_navalYardTitle.Text.Length = 0;
            Town town = world.CurrentSector.Town;
            m_navalYardTitle.Text.Append(town.Name);
            m_navalYardTitle.Text.Append(" Armory");

            Color highlightedColor = Palette.SelectColor(Game.Controller.Pushed(ActionIn.Activate));

            Vector2 baseScale = new Vector2(0.4f, 0.075f);
            float buyIconPosY = 0.333f;
            float rad = Game.RunTime.FrameTime * 4;

            // Sets the size and tint of each option. The selected name aims for 1.2 times the base
            // size and the selected icon for full size; the others keep the base name size, shrink
            // their icons to 0.8 and are drawn half transparent.
            for (int i = 0; i < (int)BuyOptions.MAX; ++i)
            {
                Vector2 desiredBuyIcon = BuyIconScale;
                Vector2 desiredScaleSelect = baseScale;

                if ((BuyOptions)i == m_buyMode)
                {
                    desiredScaleSelect *= 1.2f;
                    m_tradeBuySprite[i].Tint = Color.Black;
                }
                else
                {
                    desiredBuyIcon *= 0.8f;
                    m_tradeBuySprite[i].Tint = new Color(0, 0, 0, 0.5f);
                }

                m_tradeBuySprite[i].Scale = Vector2.Lerp(m_tradeBuySprite[i].Scale, desiredBuyIcon, rad);
                // Icons are pinned to y 0.333, and each name sits 0.15 below its icon.
                m_tradeBuySprite[i].Position = new Vector2(m_tradeBuySprite[i].Position.X, buyIconPosY);

                m_buyName[i].Scale = Vector2.Lerp(m_buyName[i].Scale, desiredScaleSelect, rad);
                m_buyName[i].Position = m_tradeBuySprite[i].Position + new Vector2(0, 0.15f);
                m_buyName[i].Tint = Palette.Inactive;
                m_buyConfirmText.Tint = Palette.Inactive;
            }
            // The selected name is highlighted, with info, confirmation and price stacked about
            // 0.07 apart beneath it. Example: the selected name at y 0.483 puts the info line at
            // 0.553 and the price at 0.623.
            m_buyName[(int)m_buyMode].Tint = highlightedColor;
            m_buyInfo.Position = m_buyName[(int)m_buyMode].Position + new Vector2(0, 0.07f);
            m_buyInfo.Tint = Palette.Description;
            m_buyConfirmText.Position = m_buyPrice.Position + new Vector2(0, 0.07f);
            m_buyConfirmText.Tint = highlightedColor;

            m_cursor.SetNormal(m_buyConfirmText.Position, Cursor.CursorType.Edit);

            m_buyPrice.Position = m_buyInfo.Position + new Vector2(0, 0.07f);
            m_buyPrice.Tint = Palette.Description;
            // The price is only printed when it is positive, so an unavailable ship shows no
            // price.
            if (price > 0)
            {
                m_buyPrice.Text.Append(price);
                m_buyPrice.Text.Append("c");
            }

            // The ship option shows the for-sale ship's name in double quotes. With no ship, the
            // icon switches to the line-mark texture at quarter alpha, which overrides the tint
            // set in the loop above.
            m_buyName[(int)BuyOptions.Ship].Text.Length = 0;
            ScreenSprite s = m_tradeBuySprite[(int)BuyOptions.Ship];
            if (ss != null)
            {
                s.Texture = ss.OverlayShip;
                m_buyName[(int)BuyOptions.Ship].Text.Append("\"");
                m_buyName[(int)BuyOptions.Ship].Text.Append(ss.Name);
                m_buyName[(int)BuyOptions.Ship].Text.Append("\"");
                s.Tint = Color.Black;
            }
            else
            {
                s.Texture = NoShipTexture;
                s.Tint = new Color(0, 0, 0, 0.25f);
            }

            switch (m_buyMode)
            {
                case BuyOptions.Ship:
                    if (ss != null)
                    {
                        m_buyInfo.Text.Append(ss.NestCount);
                        m_buyInfo.Text.Append("-Emplacement Ship");
                    }
                    break;
                case BuyOptions.Cannon:
                    m_buyInfo.Text.Append("General Long Range");
                    break;
                case BuyOptions.Artillery:
                    m_buyInfo.Text.Append("Anti-Materiel Short Range");
                    break;
                case BuyOptions.Armor:
                    m_buyInfo.Text.Append("Absorbs Hull Attacks");
                    break;
                case BuyOptions.MAX:
                    break;
            }

            // The message is chosen in this order: "Not Available." for the missing ship, then the
            // purchase or "Are you sure?" prompt if credit suffices, else the not-enough-credit
            // notice.
            if (!buyValid)
            {
                m_buyConfirmText.Text.Append("Not Available.");
            }
            else if (confirmValid)
            {
                if (!m_buyConfirm)
                {
                    m_buyConfirmText.Text.Append("Purchase?");
                }
                else
                {
                    m_buyConfirmText.Text.Append("Are you sure?");
                }
            }
            else
            {
                m_buyConfirmText.Text.Append("You do not have enough credit.");
            }
        }

        /// <summary>
        /// Loadout view. It handles input for the focused item, writes nest and crew changes into
        /// the selected spec, deploys a ship, and ends by calling UpdateShipDisplay to redraw.
        /// </summary>
        public void UpdateShipScreen(World world)
        {
            PlayerInstance player = world.Player;
            Character character = player.Character;

            // Expects the character to own at least one ship; the selection is clamped locally and
            // stored back at the end.
            List<ShipSpec> ships = character.Ships;
            int shipSpecSelected = m_shipSpecSelected;
            shipSpecSelected = MathUtil.Clamp(shipSpecSelected, 0, ships.Count - 1);
            ShipSpec spec = ships[shipSpecSelected];
            int nestCount = spec.NestCount;

            // A nest index above nestCount, as can be left over from a ship with more nests, is
            // passed through Cycle with the range 0 to nestCount - 1.
            if (m_nestSelected > nestCount)
            {
                m_nestSelected = MathUtil.Cycle(m_nestSelected, 0, nestCount - 1);
            }

            m_timeSinceNestMove += Game.RunTime.FrameTime;

            bool issuedCantDeployMessage = false;

            // In edit mode the focused item acts on input. Outside it, input only moves focus.
            if (m_shipEditModeActive)
            {
                // When the ship cannot dock while editing at deploy or the nests, edit mode ends
                // and the port message timer restarts. Focus goes to ShipDeploy if the previous
                // focus was deploy or a nest mode, otherwise back to the previous item. Example:
                // editing arms after NestSelection returns focus to ShipDeploy.
                if (!player.Ship.Dockable(world) && CurrentShipSelectMode >= ShipSelectMode.ShipDeploy)
                {
                    m_timeSinceNeedPortMessage = 0;
                    m_shipEditModeActive = false;
                    if (m_shipSelectModeLast >= ShipSelectMode.ShipDeploy)
                        CurrentShipSelectMode = ShipSelectMode.ShipDeploy;
                    else
                        CurrentShipSelectMode = m_shipSelectModeLast;
                }

                // Ship choice has no editing step of its own, so it turns into nest editing.
                if (CurrentShipSelectMode == ShipSelectMode.ShipSelection)
                {
                    CurrentShipSelectMode = ShipSelectMode.NestSelection;
                }
                else if (CurrentShipSelectMode == ShipSelectMode.ShipName)
                {
                    // The first Activate opens the keyboard with the current name. Later frames
                    // wait for IsCompleted, read at most 16 characters and strip every non-word
                    // character. Example: "Sea Wolf!" becomes "SeaWolf". A null or fully stripped
                    // result keeps the old name.
                    if (Game.Controller.Use(ActionIn.Activate) && m_shipNameResult == null)
                    {
                        m_shipNameResult = Game.StartShowKeyboard("Ship Name", "Ship Name (16 characters max)", spec.Name);
                    }
                    else if (m_shipNameResult != null && m_shipNameResult.IsCompleted)
                    {
                        string shipName = Game.GetKeyboardResult(m_shipNameResult, 16);
                        //Trim out invalid characters.
                        if (shipName != null)
                        {
                            shipName = Regex.Replace(shipName, @"[^\w]", String.Empty);
                            if (shipName.Length > 0)
                            {
                                spec.Name = shipName;
                            }
                        }

                        m_shipNameResult = null;
                        CurrentShipSelectMode = ShipSelectMode.ShipDeploy;
                        m_shipEditModeActive = false;
                    }

                    if (Game.Controller.Use(ActionIn.Deactivate))
                    {
                        m_shipEditModeActive = false;
                    }
                }
                else if (CurrentShipSelectMode == ShipSelectMode.ShipDeploy)
                {
                    // The chosen spec is applied to the live ship before the dock and combat
                    // check. On success the ship index is recorded and the player respawns at the
                    // town port, or with a null town if none exists; then this screen and the
                    // quest overlay close. On failure the controller vibrates.
                    if (Game.Controller.Use(ActionIn.Activate))
                    {
                        player.Ship.SetSpecs(Game.PropFactory, spec, world.Cloth);
                        if (player.Ship.Dockable(world) && !player.InCombat)
                        {
                            player.Character.LastShipUsed = shipSpecSelected;
                            if (world.CurrentSector.Town.TownExists)
                            {
                                WorldUpdate.RespawnAtPort(Game, Game.World, world.CurrentSector.Town);
                            }
                            else
                            {
                                WorldUpdate.RespawnAtPort(Game, Game.World, null);
                            }
                            SwitchModeEnd(Game.RunTime);
                            Game.Scenarios.DeactivateQuestOverlay(Game.RunTime);
                        }
                        else
                        {
                            Game.Controller.VibrateFailAction();
                        }
                    }
                    else if (Game.Controller.Use(ActionIn.Deactivate))
                    {
                        m_shipEditModeActive = false;
                    }

                }
                else if (CurrentShipSelectMode == ShipSelectMode.NestSelection)
                {
                    if (Game.Controller.Use(ActionIn.Activate))
                    {
                        CurrentShipSelectMode = ShipSelectMode.NestArmsSelection;
                    }
                    else
                    {
                        // Directional pad and both sticks are summed, so any nonzero input from
                        // any of them counts as a move.
                        Vector2 dpad = Game.Controller.PadDirectional();
                        dpad += Game.Controller.AnalogL + Game.Controller.AnalogR;
                        bool axisSelect = dpad.LengthSquared() > 0.0f;

                        if (axisSelect)
                        {
                            // The 0.25 s timer limits the rate of moves while the stick is held.
                            if (m_timeSinceNestMove > 0.25f)
                            {
                                m_timeSinceNestMove = 0;

                                MathUtil.Normalize(ref dpad);

                                int newSelection = m_nestSelected;
                                // Picks the nest whose 2D direction from the current nest best
                                // matches the input, divided by 1 + distance × 0.01 to favour
                                // nearer nests; 0.707 is the minimum score. Example: a perfectly
                                // aligned nest 10 units away scores 0.909, but one 50 units away
                                // scores 0.667 and is skipped.
                                float bestDot = 0.707f;

                                for (int idx = 0; idx < nestCount; ++idx)
                                {
                                    // don't check for nest you're at
                                    Vector3 nestDiff = spec.NestPositions[idx] - spec.NestPositions[m_nestSelected];
                                    float nestDist = nestDiff.Length() * 0.01f + 1.0f;
                                    Vector2 nestDiff2d = new Vector2(nestDiff.X, nestDiff.Y);
                                    MathUtil.Normalize(ref nestDiff2d);
                                    float dot = Vector2.Dot(nestDiff2d, dpad) / nestDist;
                                    if (dot > bestDot)
                                    {
                                        bestDot = dot;
                                        newSelection = idx;
                                    }
                                }

                                m_nestSelected = MathUtil.Cycle(newSelection, 0, nestCount - 1);
                            }
                        }
                        else
                        {
                            m_timeSinceNestMove = 1;
                        }
                    }
                    // Bounded and reloaded from the spec every frame, so the arms and crew editors
                    // start from the stored values of the highlighted nest.
                    m_nestSelected = MathUtil.Cycle(m_nestSelected, 0, nestCount - 1);
                    m_nestCrewMemberSelected = spec.CrewMemberID[m_nestSelected];
                    m_nestTypeSelected = spec.NestTypes[m_nestSelected];

                    // Cancel leaves nest editing and puts focus on ShipDeploy.
                    if (Game.Controller.Use(ActionIn.Deactivate))
                    {
                        CurrentShipSelectMode = ShipSelectMode.ShipDeploy;
                        m_shipEditModeActive = false;
                    }

                }
                else if (CurrentShipSelectMode == ShipSelectMode.NestArmsSelection)
                {
                    // Right past the last NestType wraps to 0. Left from 0 jumps to
                    // NestType.Armor. Down moves to crew editing with the armament change kept
                    // only in the working copy.
                    if (Game.Controller.Scroll(ActionIn.SelectRight))
                    {
                        NestType newNestType = m_nestTypeSelected + 1;
                        if (newNestType >= NestType.MAX)
                            newNestType = 0;
                        m_nestTypeSelected = newNestType;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                    {
                        if (m_nestTypeSelected == 0)
                            m_nestTypeSelected = NestType.Armor;
                        else
                            m_nestTypeSelected = m_nestTypeSelected - 1;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectDown))
                    {
                        CurrentShipSelectMode = ShipSelectMode.NestCrewSelection;
                    }
                    else
                    {
                        // Activate saves both the working armament and crew to the spec and
                        // returns to nest selection. Deactivate leaves edit mode without saving.
                        if (Game.Controller.Use(ActionIn.Activate))
                        {
                            CurrentShipSelectMode = ShipSelectMode.NestSelection;
                            character.SetNestType(spec, m_nestTypeSelected, m_nestSelected);
                            character.SetCrewNestPos(spec, m_nestSelected, m_nestCrewMemberSelected);
                        }
                        else if (Game.Controller.Use(ActionIn.Deactivate))
                        {
                            m_shipEditModeActive = false;
                        }
                    }
                }
                else if (CurrentShipSelectMode == ShipSelectMode.NestCrewSelection)
                {
                    // Crew IDs cycle over -1 to CrewCount - 1, one step below the first crew
                    // index. Example: with 3 crew the values run -1, 0, 1, 2, and the display
                    // shows "None" for an ID with no existing crew member.
                    int crewSel = m_nestCrewMemberSelected;

                    if (Game.Controller.Scroll(ActionIn.SelectRight))
                    {
                        crewSel = crewSel + 1;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                    {
                        crewSel = crewSel - 1;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectUp))
                    {
                        CurrentShipSelectMode = ShipSelectMode.NestArmsSelection;
                    }

                    m_nestCrewMemberSelected = MathUtil.Cycle(crewSel, -1, player.Character.CrewCount - 1);

                    // Saves the working crew and armament together, so confirming here also stores
                    // any armament change made before moving down.
                    if (Game.Controller.Use(ActionIn.Activate))
                    {
                        CurrentShipSelectMode = ShipSelectMode.NestSelection;
                        character.SetNestType(spec, m_nestTypeSelected, m_nestSelected);
                        character.SetCrewNestPos(spec, m_nestSelected, m_nestCrewMemberSelected);
                    }
                    if (Game.Controller.Use(ActionIn.Deactivate))
                    {
                        m_shipEditModeActive = false;
                    }
                }
            }
            else
            {

                // Browse mode; the focus index is changed as an int and written back through the
                // property below.
                int shipSelectMode = (int)CurrentShipSelectMode;

                // Left-column focus moves with up and down, clamped. Example: Up at ShipName gives
                // -1 and clamps back to ShipName. Right jumps to the nests except from
                // ShipSelection, where Right changes the ship.
                if (shipSelectMode < (int)ShipSelectMode.NestSelection)
                {
                    if (Game.Controller.Scroll(ActionIn.SelectDown))
                    {
                        shipSelectMode++;
                    }
                    else if (Game.Controller.Scroll(ActionIn.SelectUp))
                    {
                        shipSelectMode--;
                    }

                    shipSelectMode = MathUtil.Clamp(shipSelectMode, (int)ShipSelectMode.ShipName, (int)ShipSelectMode.ShipDeploy);
                    if (CurrentShipSelectMode != ShipSelectMode.ShipSelection && Game.Controller.Scroll(ActionIn.SelectRight))
                    {
                        shipSelectMode = (int)ShipSelectMode.NestSelection;
                    }

                    // Left and right cycle through the owned ships. Activate on the ship enters
                    // edit mode at ShipDeploy only when the current ship can dock; otherwise it
                    // raises the can't-deploy message below.
                    if (CurrentShipSelectMode == ShipSelectMode.ShipSelection)
                    {
                        if (Game.Controller.Scroll(ActionIn.SelectRight))
                        {
                            shipSpecSelected += 1;
                        }
                        else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                        {
                            shipSpecSelected -= 1;
                        }
                        shipSpecSelected = MathUtil.Cycle(shipSpecSelected, 0, ships.Count - 1);
                        if (Game.Controller.Use(ActionIn.Activate))
                        {
                            if (player.Ship.Dockable(world))
                            {
                                shipSelectMode = (int)ShipSelectMode.ShipDeploy;
                                m_shipEditModeActive = true;
                            }
                            else
                            {
                                issuedCantDeployMessage = true;
                            }

                        }

                    }
                }
                else if (shipSelectMode < (int)ShipSelectMode.MAX)
                {
                    // From the nest column, Left returns focus to ShipDeploy.
                    if (Game.Controller.Scroll(ActionIn.SelectLeft))
                    {
                        shipSelectMode = (int)ShipSelectMode.ShipDeploy;
                    }
                }
                else
                {
                    // Any value outside the enum is reset to ShipDeploy in edit mode.
                    shipSelectMode = (int)ShipSelectMode.ShipDeploy;
                    m_shipEditModeActive = true;
                }


                // Written through the property so the previous focus is recorded for the
                // port-check fallback.
                CurrentShipSelectMode = (ShipSelectMode)shipSelectMode;

                if (Game.Controller.Use(ActionIn.Activate))
                {
                    m_shipEditModeActive = true;
                }

                if (Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_mode = Modes.Select;
                }
            }

            // After input is handled, when the ship cannot dock and focus is at deploy or later,
            // or a ship activation was refused, bad-button feedback plays, the port message timer
            // restarts and edit mode ends.
            if (m_shipEditModeActive || issuedCantDeployMessage)
            {
                if (!player.Ship.Dockable(world))
                {
                    if (CurrentShipSelectMode >= ShipSelectMode.ShipDeploy || issuedCantDeployMessage)
                    {
                        Game.Scenarios.ActivateBadButton();
                        m_timeSinceNeedPortMessage = 0;
                        m_shipEditModeActive = false;
                    }
                }
            }

            m_shipSpecSelected = shipSpecSelected;
            UpdateShipDisplay(Game.World);
        }

        /// <summary>
        /// Rebuilds every loadout widget from the selected spec and the focus state each frame:
        /// labels and tints, water animation, the cargo column, cursor placement, nest map, and the
        /// side panels for the nest being edited.
        /// </summary>
        public void UpdateShipDisplay(World world)
        {
            PlayerInstance player = world.Player;
            List<ShipSpec> ships = player.Character.Ships;
            int shipSpecSelected = m_shipSpecSelected;
            shipSpecSelected = MathUtil.Clamp(shipSpecSelected, 0, ships.Count - 1);
            ShipSpec spec = ships[shipSpecSelected];
            int nestCount = spec.NestCount;

            Color highlightedColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
            // Outline tint for the focused item: the highlight colour in edit mode, and faint grey
            // while only browsing.
            Color activeHighlight = m_shipEditModeActive ? highlightedColor : new Color(0.5f, 0.5f, 0.5f, 0.2f);

            m_shipName.Text.Length = 0;
            m_shipName.Text.Append("'" + spec.Name + "'");
            m_shipName.Tint = m_shipSelectMode == ShipSelectMode.ShipName ? highlightedColor : Palette.Inactive;

            m_shipClass.Text.Length = 0;
            m_shipClass.Text.Append(spec.NestCount);
            m_shipClass.Text.Append("-Emplacements");
            m_shipClass.Tint = Palette.Description;

            m_shipDeploy.Tint = m_shipSelectMode == ShipSelectMode.ShipDeploy ? highlightedColor : Palette.Inactive;

            m_shipIcon.Texture = spec.ShipIcon;
            m_shipIcon.Tint = m_shipSelectMode == ShipSelectMode.ShipSelection ? highlightedColor : Palette.Inactive;

            m_shipLayout.Texture = spec.OverlayShip;
            // The ship overlay is offset by the spec's OverlayOffset, and the NestSelection
            // outline follows it below.
            m_shipLayout.Position = new Vector2(0.5f) + spec.OverlayOffset;
            m_shipLayout.Tint = new Color(0.4f, 0.25f, 0.05f, 0.25f);

            // Water alpha crossfade between 0.05 and 0.15. Example: at waterLerp 1 the first layer
            // has alpha 0.15 and the second 0.05.
            float waterLerp = MathUtil.Sin(m_shipWaterAnim) * 0.5f + 0.5f;
            m_shipLayout2.Texture = m_texWater;
            m_shipLayout2.Tint = new Color(1, 1, 1, waterLerp * 0.1f + 0.05f);
            m_shipLayout3.Texture = m_texWater;
            m_shipLayout3.Rotation = MathHelper.Pi;
            m_shipLayout3.Position = m_shipLayout2.Position + new Vector2(0, 0.1f);
            m_shipLayout3.Tint = new Color(1, 1, 1, (1.0f - waterLerp) * 0.1f + 0.05f);

            m_shipWaterAnim += Game.RunTime.FrameTime * 4;

            Vector2 nestShift = spec.OverlayScale;
            m_shipSelectModeOutline[(int)ShipSelectMode.NestSelection].Position = m_shipLayout.Position;

            Vector2 nestLayoutScale = new Vector2(9.0f / 16.0f, 1.0f);

            // The selector ring shows while nests are being picked in edit mode, and in the arms
            // and crew editors.
            bool nestSelectionActive = (m_shipSelectMode == ShipSelectMode.NestSelection && m_shipEditModeActive)
                || m_shipSelectMode == ShipSelectMode.NestArmsSelection
                || m_shipSelectMode == ShipSelectMode.NestCrewSelection;
            m_nestSelector.Cull = !nestSelectionActive;
            m_nestSelector.Tint = m_shipSelectMode == ShipSelectMode.NestSelection ? highlightedColor : Palette.Inactive;

            m_shipDeploy.Text.Length = 0;
            m_shipCargoList.Text.Length = 0;
            m_shipCargoCountList.Text.Length = 0;
            Ship ship = world.Player.Ship;

            bool printCargo = false;

            m_shipCargoList.Tint = Palette.Description;
            // Cargo column content. Away from port it shows a notice, or the cargo list when
            // neither notice applies. At port it shows a prompt matching the focus.
            bool isDockable = ship.Dockable(world);
            if (!isDockable)
            {
                // A differing spec means the ship shown is not the one at sea. A timer under 4
                // means the player was recently refused for not being at port.
                if (ship.Spec != spec || m_timeSinceNeedPortMessage < 4.0f)
                {
                    // Five blank lines above and below centre the two-line notice. The count
                    // column also gets 12 lines (5 + 2 + 5) so the rows stay in step.
                    for (int ct = 0; ct < 5; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                        m_shipCargoCountList.Text.AppendLine();
                    }
                    m_shipCargoCountList.Text.AppendLine();
                    m_shipCargoCountList.Text.AppendLine();
                    if (ship.Spec != spec)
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
                    for (int ct = 0; ct < 5; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
                else
                {
                    printCargo = true;
                }
            }
            else
            {
                // While editing nests the column only shows a heading followed by blank rows.
                if (m_shipEditModeActive && CurrentShipSelectMode >= ShipSelectMode.NestSelection)
                {
                    m_shipCargoList.Text.AppendLine("Ship Layout");
                    m_shipCargoList.Text.AppendLine("");
                    for (int ct = 0; ct < 10; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
                else if (m_shipSelectMode == ShipSelectMode.ShipSelection)
                {
                    // The ship-choice prompt changes wording when the character owns a single
                    // ship.
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    if (ships.Count > 1)
                    {
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("Select ship.");
                        m_shipCargoList.Text.AppendLine("(Left-Right)");
                    }
                    else
                    {
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("Select ship?");
                        m_shipCargoList.Text.AppendLine("(No other ships)");
                    }
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    for (int ct = 0; ct < 10; ++ct)
                    {
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
                else if (CurrentShipSelectMode == ShipSelectMode.ShipName)
                {
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    if (m_shipEditModeActive)
                    {
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("Rechristen?");
                        m_shipCargoList.Text.AppendLine("");
                    }
                    else
                    {
                        m_shipCargoList.Text.AppendLine();
                        // The name line is prefixed by faction: Alpha players get " The S.T.S. "
                        // and others " The D.M.S. ".
                        m_shipCargoList.Text.AppendLine(player.Faction == Faction.Alpha ? " The S.T.S. " : " The D.M.S. ");
                        m_shipCargoList.Text.AppendLine(spec.Name);
                    }
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    for (int ct = 0; ct < 10; ++ct)
                    {
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
                else if (m_shipSelectMode == ShipSelectMode.ShipDeploy)
                {
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    // Deploy prompt precedence: combat first, then the edit-mode launch message,
                    // then the ready message.
                    if (player.InCombat)
                    {
                        m_shipCargoList.Text.AppendLine("Cannot redeploy.");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                    }
                    else if (m_shipEditModeActive)
                    {
                        m_shipCargoList.Text.AppendLine("Prepare for launch!");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                    }
                    else
                    {
                        m_shipCargoList.Text.AppendLine("Ship is ready.");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                        m_shipCargoList.Text.AppendLine("");
                    }
                    for (int ct = 0; ct < 4; ++ct)
                    {
                        m_shipCargoList.Text.AppendLine();
                    }
                    for (int ct = 0; ct < 10; ++ct)
                    {
                        m_shipCargoCountList.Text.AppendLine();
                    }
                }
            }

            // Deploy label: in combat it is greyed with a refusal. In edit mode it warns that
            // current cargo will be lost and asks for confirmation. Otherwise it reads "Launch!",
            // highlighted only when focused.
            if (m_shipSelectMode == ShipSelectMode.ShipDeploy && player.InCombat)
            {
                m_shipDeploy.Tint = Palette.Inactive;
                m_shipDeploy.Text.AppendLine("You cannot deploy");
                m_shipDeploy.Text.Append("in combat.");
            }
            else if (m_shipEditModeActive && m_shipSelectMode == ShipSelectMode.ShipDeploy)
            {
                m_shipDeploy.Text.AppendLine("Current cargo will be lost!");
                m_shipDeploy.Text.Append("   Confirm?");
                m_shipDeploy.Tint = highlightedColor;
            }
            else
            {
                if (m_shipSelectMode == ShipSelectMode.ShipDeploy)
                    m_shipDeploy.Tint = highlightedColor;
                else
                    m_shipDeploy.Tint = Palette.Inactive;
                m_shipDeploy.Text.AppendLine("Launch!");
            }

            // Cargo listing: a heading, then capacity as a truncated percentage (e.g. 0.456 gives
            // 45), a separator, gold, and PlayerItems values 0 to 10 by enum name. Each name line
            // has a matching count line.
            if (printCargo)
            {
                m_shipCargoList.Text.AppendLine("Ship Cargo");
                m_shipCargoCountList.Text.AppendLine();
                m_shipCargoList.Text.Append((int)(ship.LootCapacityPercent() * 100));
                m_shipCargoList.Text.AppendLine("% capacity");
                m_shipCargoCountList.Text.AppendLine();


                m_shipCargoList.Text.AppendLine("-");
                m_shipCargoCountList.Text.AppendLine("-");
                m_shipCargoList.Text.AppendLine("Gold");
                m_shipCargoCountList.Text.Append(world.Player.Ship.CargoGold);
                m_shipCargoCountList.Text.AppendLine();
                for (int idx = 0; idx <= 10; ++idx)
                {
                    m_shipCargoList.Text.AppendLine(((PlayerItems)idx).ToString());
                    m_shipCargoCountList.Text.Append(world.Player.Ship.LootShip((PlayerItems)idx));
                    m_shipCargoCountList.Text.AppendLine();
                }
            }

            // Stays at (0, 0) when no outline applies, as when picking nests in edit mode, where
            // the nest loop below places the cursor instead.
            Vector2 cursorPosition = new Vector2();
            for (int idx = 0; idx < (int)ShipSelectMode.MAX; ++idx)
            {
                bool draw = (int)m_shipSelectMode == idx;
                m_shipSelectModeOutline[idx].Cull = true;
                m_shipSelectModeOutline[idx].Tint = (int)m_shipSelectMode == idx ? activeHighlight : Palette.Inactive;
                if (draw)
                {
                    if (!m_shipEditModeActive || m_shipSelectMode != ShipSelectMode.NestSelection)
                    {
                        // The cursor goes to a point right of and above the outline centre.
                        // Example: the ship icon outline at (0.15, 0.45), origin (0.5, 0.5) and
                        // scale (0.16875, 0.3) gives (0.1921875, 0.375).
                        Vector2 cursorTopLeft = m_shipSelectModeOutline[idx].Position - (m_shipSelectModeOutline[idx].Origin - new Vector2(0.75f, 0.25f)) * m_shipSelectModeOutline[idx].Scale;
                        float cursorY = cursorTopLeft.X - cursorTopLeft.Y;

                        if (m_shipSelectMode == ShipSelectMode.ShipName && m_shipEditModeActive)
                        {
                            // While renaming, the cursor position is shifted over time to animate
                            // it.
                            cursorY += MathUtil.Sin(Game.RunTime.GameTime * 5) * 0.25f;
                            float cursorX = MathUtil.Sin(Game.RunTime.GameTime * 2 - MathHelper.Pi) * m_shipSelectModeOutline[idx].Scale.X * 0.1f;
                            cursorTopLeft += new Vector2(MathUtil.Sin(cursorX), 0);
                        }
                        cursorPosition = cursorTopLeft;
                    }
                }
            }
            // Cursor style: Deploy on the deploy item, Edit while editing, Look otherwise.
            Cursor.CursorType cursorType = Cursor.CursorType.Look;
            if (m_shipSelectMode == ShipSelectMode.ShipDeploy)
            {
                cursorType = Cursor.CursorType.Deploy;
            }
            else if (m_shipEditModeActive)
            {
                cursorType = Cursor.CursorType.Edit;
            }

            m_cursor.SetNormal(cursorPosition, cursorType);

            m_shipCurrentNestCrewText.Text.Length = 0;
            m_shipCurrentNestCrewTextDesc.Text.Length = 0;

            Color inactiveColor = Palette.Inactive;
            // With focus in the left column, nests are drawn in the description colour at half
            // alpha (128 of 255).
            if (m_shipSelectMode < ShipSelectMode.NestSelection)
            {
                inactiveColor = Palette.Description;
                inactiveColor.A = 128;
            }

            for (int idx = 0; idx < nestCount; ++idx)
            {
                // Nest positions are mapped from ship space to panel fractions: Y is flipped, X
                // scaled by 9/16, both scaled by 0.18 and offset to the centre. Example: nest (2,
                // 1) gives (0.7025, 0.32).
                Vector2 nestPosition = new Vector2(spec.NestPositions[idx].X, -spec.NestPositions[idx].Y);
                nestPosition = nestLayoutScale * nestPosition * 1.8f / 10 + Vector2.One * 0.5f;

                m_nestSprites[idx].Position = nestPosition;
                m_nestTypeSprites[idx].Position = nestPosition;

                // Y is flipped like the position so the rotation matches the mirrored layout.
                Vector3 dir = spec.NestDirections[idx];
                dir.Y = -dir.Y;
                float angle = MathUtil.EulerRotationCCW(ref dir);

                m_nestSprites[idx].Rotation = angle;
                m_nestSprites[idx].Cull = false;
                m_nestTypeSprites[idx].Rotation = angle;

                bool nestSpriteDraw = false;
                
                Handle<Texture2D> typeTexture = WeaponTextures[(int)spec.NestTypes[idx]];
                m_nestTypeSprites[idx].Texture = typeTexture;
                m_nestTypeSprites[idx].Cull = !nestSpriteDraw;

                // Crew label half a nest sprite below the nest, reading the crew member's name or
                // "Empty".
                int crewmember = spec.CrewMemberID[idx];
                m_nestCrewName[idx].Text.Length = 0;
                m_nestCrewName[idx].Position = nestPosition + new Vector2(0, m_nestSprites[idx].Scale.Y * 0.5f);
                if (player.Character.CrewMemberExists(crewmember))
                {
                    CrewMember crewMember = player.Character.GetCrew(crewmember);
                    m_nestCrewName[idx].Text.Append(crewMember.Name);

                    m_nestSprites[idx].Texture = m_texNestInfantry;
                }
                else
                {
                    m_nestCrewName[idx].Text.Append("Empty");
                    m_nestSprites[idx].Texture = m_texNestEmpty;
                }

                // Nests are only highlighted in NestSelection; in the arms and crew editors the
                // chosen nest is marked only by the selector ring.
                if (m_shipSelectMode == ShipSelectMode.NestSelection && m_nestSelected == idx)
                {
                    m_nestSprites[idx].Tint = highlightedColor;
                    m_nestCrewName[idx].Tint = highlightedColor;
                    m_nestTypeSprites[idx].Tint = highlightedColor;
                }
                else
                {
                    m_nestSprites[idx].Tint = inactiveColor;
                    m_nestCrewName[idx].Tint = inactiveColor;
                    m_nestTypeSprites[idx].Tint = inactiveColor;
                }

                // The selector follows the selected nest, turned half a circle from its angle. The
                // side panels are shown only while nest selection is active.
                if (m_nestSelected == idx)
                {
                    m_nestSelector.Position = nestPosition;
                    m_nestSelector.Rotation = angle + MathHelper.Pi;
                    m_shipCurrentNestArmament.Cull = !nestSelectionActive;
                    m_shipCurrentNestCrew.Cull = !nestSelectionActive;

                    if (m_shipSelectMode == ShipSelectMode.NestSelection)
                    {
                        // While picking nests in edit mode, the cursor goes to the selected nest's
                        // type sprite, placed by the same offset rule as the outlines.
                        if (m_shipEditModeActive)
                        {
                            m_shipCurrentNestArmament.Texture = typeTexture;
                            m_shipCurrentNestArmament.Tint = Palette.Inactive;
                            m_shipCurrentNestCrew.Tint = Palette.Inactive;
                            Vector2 outlineTopLeft = m_nestTypeSprites[idx].Position -
                                (m_nestTypeSprites[idx].Origin - new Vector2(0.75f, 0.25f)) * m_nestTypeSprites[idx].Scale;
                            m_cursor.SetNormal(outlineTopLeft, Cursor.CursorType.Edit);
                        }
                    }
                }
            }

            // Pool entries past this ship's nest count are blanked and hidden, so leftovers from a
            // ship with more nests disappear.
            for (int idx = nestCount; idx < MaxNestSprites; ++idx)
            {
                m_nestCrewName[idx].Text.Length = 0;
                m_nestSprites[idx].Cull = true;
                m_nestTypeSprites[idx].Cull = true;
            }

            // In the arms or crew editor, the matching side panel is shown and highlighted; the
            // arms panel shows the working armament.
            if (m_shipSelectMode == ShipSelectMode.NestArmsSelection || m_shipSelectMode == ShipSelectMode.NestCrewSelection)
            {
                if (m_shipSelectMode == ShipSelectMode.NestArmsSelection && m_shipEditModeActive)
                {
                    m_shipCurrentNestArmament.Cull = false;
                    m_shipCurrentNestArmament.Texture = WeaponTextures[(int)m_nestTypeSelected];
                    m_shipCurrentNestArmament.Tint = m_shipSelectMode == ShipSelectMode.NestArmsSelection ? highlightedColor : Palette.Inactive;
                }
                else if (m_shipSelectMode == ShipSelectMode.NestCrewSelection && m_shipEditModeActive)
                {
                    m_shipCurrentNestCrew.Cull = false;
                    m_shipCurrentNestCrew.Tint = m_shipSelectMode == ShipSelectMode.NestCrewSelection ? highlightedColor : Palette.Inactive;
                }
            }

            // Crew panel text comes from the working crew ID. In the crew editor, "Assigned" means
            // some nest on this ship already uses that ID, and "Ashore" means none does.
            if(m_shipSelectMode >= ShipSelectMode.NestSelection)
            {
                m_shipCurrentNestCrewText.Tint = Palette.Title;
                m_shipCurrentNestCrewTextDesc.Tint = Palette.Description;
                if (player.Character.CrewMemberExists(m_nestCrewMemberSelected))
                {
                    CrewMember cm = player.Character.GetCrew(m_nestCrewMemberSelected);
                    m_shipCurrentNestCrew.Texture = m_texNestInfantry;
                    m_shipCurrentNestCrewText.Text.Append(cm.Name);

                    bool isUsed = false;
                    for (int idx = 0; idx < nestCount; ++idx)
                    {
                        if (m_nestCrewMemberSelected == spec.CrewMemberID[idx])
                        {
                            isUsed = true;
                            break;
                        }
                    }
                    if (m_shipSelectMode == ShipSelectMode.NestCrewSelection)
                    {
                        if (isUsed)
                        {
                            m_shipCurrentNestCrewTextDesc.Text.Append("Assigned");
                        }
                        else
                        {
                            m_shipCurrentNestCrewTextDesc.Text.Append("Ashore");
                        }
                    }

                }
                else
                {
                    m_shipCurrentNestCrew.Texture = m_texNestEmpty;
                    m_shipCurrentNestCrewText.Text.Append("None");

                }
            }

            for (int idx = nestCount; idx < MaxNestSprites; ++idx)
            {
                m_nestTypeSprites[idx].Cull = true;
                m_nestSprites[idx].Cull = true;
            }
        }

        /// <summary>
        /// Draws only: advances the open or close animation, places the background window, then
        /// pushes the shared and current-view lists to the renderer in layers.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            float dt = runTime.FrameTime * 6;
            float lerp = m_scaleIn;
            // While Paused the open amount shrinks at 6 per second, and Hidden is set on reaching
            // 0. Otherwise it grows toward 1, adding to Update's own growth.
            if (Paused)
            {
                if (lerp - dt > 0)
                {
                    lerp -= dt;
                }
                else
                {
                    lerp = 0;
                    Hidden = true;
                }
            }
            else
            {
                if (lerp + dt < 1.0f)
                {
                    lerp += dt;
                }
                else
                {
                    lerp = 1.0f;
                }
            }
            m_scaleIn = lerp;
            if (!Hidden)
            {
                // The raw open amount is eased with SmoothStep for placement only.
                lerp = MathUtil.SmoothStep(m_scaleIn);
                // Close shake stays 0 until the hold time passes 0.25. Example: hold 0.5 gives
                // closeLerp 0.667 and darkenLerp 0.556, dropping the window about 0.37 when fully
                // open.
                float closeLerp = MathUtil.Saturate(m_closeHoldtime - 0.25f) / 0.75f / 0.5f;
                float darkenLerp = MathUtil.Saturate(closeLerp - 0.25f) / 0.75f;
                Vector2 shakeBoy = new Vector2(MathUtil.Sin(m_closeHoldtime * 3 * 2) * 0.01f, MathUtil.Abs(MathUtil.Sin(m_closeHoldtime * 5 * 2)) * 0.02f);
                shakeBoy += new Vector2(0, darkenLerp) * lerp * closeLerp;
                // The window slides from bottom centre (0.5, 1) to BackgroundPosition as it grows.
                // Example: eased amount 0.5 puts it at (0.5, 0.75) with scale 0.4, before shake
                // and offset.
                Vector2 pos = BackgroundPosition * lerp + new Vector2(0.5f, 1f) * (1 - lerp) + shakeBoy;
                Vector2 scale = BackgroundScale * lerp;

                BGWindow.Position = pos + BackGroundOffset;
                BGWindow.Scale = scale;
                BGWindow.Depth = 1.0f;

                float bgrad = runTime.FrameTime * 8;
                BGWindow.Rotation = MathUtil.Lerp(bgrad, BGWindow.Rotation, 0);
                BGWindow.Scale = Vector2.Lerp(BGWindow.Scale, scale, bgrad);
                BGWindow.Depth = 0.99f;

                BGWindow.Tint = Color.White;

                // Batches in order: shared background, the view's back layer, its middle sprites
                // with text, its front layer, then the shared front layer with the cursor.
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
                renderer.Push(m_cursor.CursorSprite); ;
                renderer.FlushSprites();

            }
        }

        /// <summary>
        /// Opens the screen only when it is closed. It resets the view to the chooser with the
        /// loadout entry highlighted, clears edit and keyboard state, restarts the slide-in and
        /// close hold, and forces a garbage collection.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
            if (Closed)
            {
                Paused = false;
                Hidden = false;
                Closed = false;
                Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);
                m_scaleIn = 0;
                m_modeSelect = Modes.LoadOut;
                m_mode = Modes.Select;
                m_shipEditModeActive = false;
                m_shipNameResult = null;

                m_cursor.SetNormal(new Vector2(0.5f, 1), Cursor.CursorType.Look);
                m_closeHoldtime = 0;

                // Focus starts on the ship icon. The shown ship is the one at sea, found by
                // reference among the owned ships, or index 0 if it is not among them.
                m_shipSelectMode = ShipSelectMode.ShipSelection;
                ShipSpec currentShip = Game.World.Player.Ship.Spec;
                List<ShipSpec> ships = Game.World.Player.Character.Ships;
                m_shipSpecSelected = 0;
                for (int idx = 0; idx < ships.Count; ++idx)
                {
                    ShipSpec spec = ships[idx];
                    if (currentShip == spec)
                    {
                        m_shipSpecSelected = idx;
                        break;

                    }
                }

                GC.Collect();
            }
        }
        /// <summary>
        /// Only sets Closed, plays the sound and forces a garbage collection. The view and focus
        /// state are left as they are until SwitchModeStart resets them.
        /// </summary>
        public override void SwitchModeEnd(RunTime runTime)
        {
            if (!Closed)
            {
                Closed = true;
                Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);
                GC.Collect();
            }
        }
    }
}
