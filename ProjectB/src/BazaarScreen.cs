/*
 * A town market overlay with a top menu that leads either to a goods trading panel or to a panel
 * for selling explored map data. The constructor builds every sprite and text once and files each
 * into lists per mode. Update advances the open animation and timers, then hands input to the
 * handler for the current mode; each handler changes state, moves the player's loot, credit or the
 * town's stock, and rewrites text, tint, scale and Cull on the prebuilt items. Draw pushes the
 * shared sprites, then only the current mode's layers, then the cursor. SwitchModeStart and
 * SwitchModeEnd toggle the Closed flag, and Update does nothing while it is set.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
  /// <summary>
  /// Screen scenario that owns its whole widget tree. Its per-frame state is kept in fields, so
  /// each handler only adjusts existing items and never allocates new widgets.
  /// </summary>
  class BazaarScreen : GameScenario
  {
    /// <summary>
    /// Top-level panels. MAX sizes the per-mode list arrays. UpdateSelectScreen enters a panel with
    /// ModesSelect + 1, so Goods and Info here must stay one slot above their ModesSelect
    /// counterparts.
    /// </summary>
    enum Modes
    {
      Select,
      Goods,
      Info,
      MAX
    }
    /// <summary>
    /// Entries of the top menu, in on-screen order. Up and down move through them with clamping,
    /// not wrap-around.
    /// </summary>
    enum ModesSelect
    {
      Goods,
      Info,
      MAX
    }
    /// <summary>
    /// SelectArea is the Info panel's own submenu. SellMap is the only entry that can be picked,
    /// because its selection is clamped to SellMap..SellMap.
    /// </summary>
    public enum InfoMode
    {
      SelectArea,
      SellMap,
      MAX
    }
    /// <summary>
    /// The order matters: UpdateTradePrices tests ranges such as TradeIn..Purchase (every state but
    /// Select) and &lt;= TradeInList (Select, TradeIn, TradeInList).
    /// </summary>
    public enum GoodsState
    {
      Select,
      TradeIn,
      TradeInList,
      PurchaseList,
      Purchase
    }
    /// <summary>
    /// Quantities a single trade can move. m_tradeAmountSelected indexes this array, and the
    /// constructor builds one "Sell xN" and one "Purchase xN" label for each entry.
    /// </summary>
    private static readonly int[] TradeAmounts = { 1, 5, 10 };

    /// <summary>
    /// Seconds of m_closeHoldtime that make Update close the screen. Draw also derives the shake
    /// offset from it.
    /// </summary>
    private const float CloseHoldTime = 0.5f;

    Modes m_mode;
    ModesSelect m_modeSelect;

    /// <summary>
    /// Fully open position and scale of the background. Draw blends toward these as the eased open
    /// factor rises.
    /// </summary>
    readonly Vector2 BackgroundPosition = new Vector2(0.5f, 0.5f);
    readonly Vector2 BackgroundScale = new Vector2(0.8f, 0.8f);

    /// <summary>
    /// Added to the background position every Draw.
    /// </summary>
    Vector2 BackGroundOffset = new Vector2(0.005f, -0.01f);

    /// <summary>
    /// Parent of all menu text. It is itself a child of BGWindow, so it follows the background's
    /// slide and shake.
    /// </summary>
    public ScreenSprite InnerWindow;
    /// <summary>
    /// Root sprite, whose Position and Scale Draw overwrites each frame.
    /// </summary>
    public ScreenSprite BGWindow;

    /// <summary>
    /// Drawn first in every mode: the two window sprites.
    /// </summary>
    List<ScreenSprite> m_screenSpritesAll = new List<ScreenSprite>(40);

    /// <summary>
    /// Per-mode layers, indexed by (int)Modes. Draw pushes only the lists for m_mode, in the order
    /// back, middle plus text, front.
    /// </summary>
    List<ScreenSprite>[] m_screenSpritesFront = new List<ScreenSprite>[(int)Modes.MAX];
    List<ScreenSprite>[] m_screenSprites = new List<ScreenSprite>[(int)Modes.MAX];
    List<ScreenSprite>[] m_screenSpritesBack = new List<ScreenSprite>[(int)Modes.MAX];
    /// <summary>
    /// Pushed after the mode layers in every mode, together with the cursor.
    /// </summary>
    List<ScreenSprite> m_screenSpritesAllFront = new List<ScreenSprite>(40);
    List<ScreenText>[] m_screenText = new List<ScreenText>[(int)Modes.MAX];

    Cursor m_cursor;

    /// <summary>
    /// Wraps back to zero once it passes two seconds.
    /// </summary>
    float m_blinkTime;
    /// <summary>
    /// Open progress from 0 to 1. Update raises it at 7 per second. Draw raises it at 6 per second,
    /// or lowers it while Paused.
    /// </summary>
    float m_scaleIn;

    /// <summary>
    /// Sine of game time scaled into the range 0.8 to 1.0, one cycle per second.
    /// </summary>
    float m_blinkyAlpha;

    public bool Closed = true;

    /// <summary>
    /// Set to 1.5 when the menu is backed out of, which already exceeds CloseHoldTime, and reset to
    /// 0 on any other frame of the select screen.
    /// </summary>
    float m_closeHoldtime;

    Handle<string> m_paperRuffleSnd;
    Handle<string> m_writeSnd;

    GoodsState m_goodsMode = GoodsState.Select;

    /// <summary>
    /// Cast to int, it is the row index 0–7 into all the per-item lists.
    /// </summary>
    Loot m_tradeItemSelected = Loot.Alcohol;
    /// <summary>
    /// Starts at the last amount. It is reset to 0 every frame in the list states, so entering
    /// TradeIn or Purchase from a list starts at x1.
    /// </summary>
    int m_tradeAmountSelected = TradeAmounts.Length - 1;

    /// <summary>
    /// Goods texts that are culled while the goods panel is in its Select state.
    /// </summary>
    List<ScreenText> m_tradeTextAll = new List<ScreenText>();
    ScreenText m_tradeTitle;

    ScreenText m_tradeTradeInTitle;
    ScreenText m_tradePurchaseTitle;

    List<ScreenText> m_tradeTradeInAmounts = new List<ScreenText>(TradeAmounts.Length);
    List<ScreenText> m_tradePurchaseAmounts = new List<ScreenText>(TradeAmounts.Length);
    ScreenText m_tradeCurrentItems;
    ScreenText m_tradeCurrentGold;
    ScreenText m_tradeTradeInTotal;
    ScreenText m_tradePurchaseTotal;

    /// <summary>
    /// Also sets the row spacing: rows step by its Y, 0.1.
    /// </summary>
    Vector2 ItemListScale = new Vector2(0.2f, 0.1f);

    List<ScreenText> m_tradeItemListText = new List<ScreenText>(8);
    List<ScreenText> m_tradeTradeInPriceList = new List<ScreenText>(8);
    List<ScreenText> m_tradePurchsePriceList = new List<ScreenText>(8);

    List<ScreenText> m_itemInStorageListL = new List<ScreenText>(8);
    List<ScreenText> m_itemInStorageListR = new List<ScreenText>(8);
    /// <summary>
    /// Computed price colours, kept apart from the live tints so they can be blended and greyed
    /// each frame.
    /// </summary>
    List<Color> m_tradeTradeInPriceListColor = new List<Color>(8);
    List<Color> m_tradePurchsePriceListColor = new List<Color>(8);

    /// <summary>
    /// Current Info sub-screen. SelectArea means the submenu is showing.
    /// </summary>
    InfoMode m_infoState;
    /// <summary>
    /// Highlighted submenu entry, opened when Activate is pressed.
    /// </summary>
    InfoMode m_infoStateSelect = InfoMode.SellMap;

    /// <summary>
    /// Set by the first Activate on a sellable map and cleared by the second Activate, which pays,
    /// or by Deactivate.
    /// </summary>
    bool m_infoConfirmSale;

    /// <summary>
    /// Indexed by (int)ModesSelect.
    /// </summary>
    ScreenText[] m_selectTexts = new ScreenText[2];
    ScreenText[] m_selectTextsDesc = new ScreenText[2];

    /// <summary>
    /// Recomputed each frame from whether Activate is held, then applied to whichever item is
    /// highlighted.
    /// </summary>
    Color m_selectColor = Color.White;

    ScreenText m_infoSellMapTitleText;
    ScreenText m_infoDescText;
    ScreenText m_infoConfirmText;
    /// <summary>
    /// Indexed by (int)InfoMode. Only the SellMap slot is filled, so loops over it skip null
    /// entries.
    /// </summary>
    ScreenText[] m_infoSelectText = new ScreenText[2];

    /// <summary>
    /// Registers the sounds and builds every sprite and text once. Positions are on InnerWindow or
    /// BGWindow, and each item goes into the list for the mode it belongs to. Later code only edits
    /// these objects, so every list must be fully filled here before the first Update.
    /// </summary>
    public BazaarScreen(GameManager game, World world)
      : base(game)
    {
      // The sound names are registered through game.Strings, and the returned handles are what
      // Game.Sounds is given later.
      m_paperRuffleSnd = game.Strings.Add("snd_paper");
      m_writeSnd = game.Strings.Add("snd_write");

      FontGroup fontGroup = Palette.Font;

      // The per-mode lists must exist before anything below adds to them.
      for(int i = 0; i < (int)Modes.MAX; ++i)
      {
        m_screenSpritesFront[i] = new List<ScreenSprite>(40);
        m_screenSprites[i] = new List<ScreenSprite>(40);
        m_screenSpritesBack[i] = new List<ScreenSprite>(40);
        m_screenText[i] = new List<ScreenText>(40);
      }

      m_cursor = new Cursor();
      
      // Centred origin, so Position is the sprite's centre and scaling happens around it.
      ScreenSprite bg = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg_ship"));
      bg.Position = BackgroundPosition;
      bg.Scale = BackgroundScale;
      bg.Depth = 1f;
      bg.Origin = new Vector2(0.5f, 0.5f);
      m_screenSpritesAll.Add(bg);
      BGWindow = bg;

      // Inner panel, parented to the background sprite.
      bg = new ScreenSprite(new Handle<Texture2D>("ui_overlay_bg"));
      bg.Position = new Vector2(0.05f, 0.1f);
      bg.Scale = new Vector2(0.9f, 0.8f);
      bg.Depth = 1f;
      bg.Cull = true;
      m_screenSpritesAll.Add(bg);
      bg.Parent = BGWindow;
      InnerWindow = bg;

      // Top-menu entry for the goods panel. Its tint and scale are animated by UpdateSelectScreen.
      ScreenText st = new ScreenText(fontGroup);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(0.3f, 0.12f);
      st.Position = new Vector2(0.4f, 0.3333f);
      st.Text.Append("Goods and Trade");
      m_screenText[(int)Modes.Select].Add(st);
      st.Parent = InnerWindow;
      m_selectTexts[(int)ModesSelect.Goods] = st;

      // Description line under the previous entry: scale (0.3,0.12) times (1,0.6) gives
      // (0.3,0.072), and position (0.4,0.3333) plus 0.12×0.75 gives (0.4,0.4233).
      ScreenText desc = st;
      st = new ScreenText(fontGroup);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(1f, 0.6f) * desc.Scale;
      st.Position = desc.Position + new Vector2(0f, desc.Scale.Y * 0.75f);
      st.Tint = Palette.Description;
      m_screenText[(int)Modes.Select].Add(st);
      st.Parent = InnerWindow;
      m_selectTextsDesc[(int)ModesSelect.Goods] = st;

      // Second menu entry, placed diagonally below and to the right of the first.
      st = new ScreenText(fontGroup);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(0.3f, 0.12f);
      st.Position = new Vector2(0.666f, 0.6666f);
      st.Text.Append("Athenaeum");
      m_screenText[(int)Modes.Select].Add(st);
      st.Parent = InnerWindow;
      m_selectTexts[(int)ModesSelect.Info] = st;

      desc = st;
      st = new ScreenText(fontGroup);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(1f, 0.6f) * desc.Scale;
      st.Position = desc.Position + new Vector2(0f, desc.Scale.Y * 0.75f);
      st.Tint = Palette.Description;
      m_screenText[(int)Modes.Select].Add(st);
      st.Parent = InnerWindow;
      m_selectTextsDesc[(int)ModesSelect.Info] = st;

      // Flipped, faint dark-red image anchored by its bottom-left corner at BGWindow's (0,1),
      // scaled to (0.39375,0.7).
      ScreenSprite stampFrontShadow = new ScreenSprite(new Handle<Texture2D>("ui_market_goods"));
      stampFrontShadow.Position = new Vector2(0f, 1f);
      stampFrontShadow.Origin = new Vector2(0f, 1f);
      stampFrontShadow.Effect = SpriteEffects.FlipHorizontally;
      stampFrontShadow.Scale = new Vector2(0.5625f, 1f) * 0.7f;
      stampFrontShadow.Tint = new Color(0.2f, 0f, 0f, 0.1f);

      stampFrontShadow.Depth = 0.9f;
      stampFrontShadow.Parent = BGWindow;

      // The same instance goes into the back layer of all three modes, so it shows whichever panel
      // is open.
      m_screenSpritesBack[(int)Modes.Select].Add(stampFrontShadow);
      m_screenSpritesBack[(int)Modes.Info].Add(stampFrontShadow);
      m_screenSpritesBack[(int)Modes.Goods].Add(stampFrontShadow);

      // Column anchors for the rows: owned count left at x 0.3, trade-in price at 0.4
      // (right-justified), item name centred at 0.5 and half a row lower, purchase price at 0.6,
      // owned count right at 0.7.
      Vector2 position = new Vector2(0.4f, 0.1f);
      Vector2 position2 = new Vector2(0.3f, 0.1f);
      Vector2 position3 = new Vector2(0.7f, 0.1f);
      Vector2 item_positionIndex = new Vector2(0.5f, 0.1f + ItemListScale.Y * 0.5f);
      Vector2 selection_position = new Vector2(0.6f, 0.1f);

      // Per-row step (0,0.1), so row i sits at y 0.1+0.1i and row 7 at 0.8.
      Vector2 ItemListPosition = ItemListScale * new Vector2(0, 1);

      // One row per Loot value 0–7. The item label is the enum value appended to the text.
      for(int i = 0; i < 8; ++i)
      {
        // The colour lists grow in step with the rows, so index i is valid in UpdateTradePrices.
        m_tradeTradeInPriceListColor.Add(Color.Black);
        m_tradePurchsePriceListColor.Add(Color.Black);

        ScreenText newST = new ScreenText(fontGroup);
        newST.Position = (position + (ItemListPosition * (float)i));
        newST.Alignment = ScreenText.Justification.Right;
        newST.Scale = ItemListScale;
        newST.Text.Append("0");
        newST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newST);
        m_tradeTradeInPriceList.Add(newST);

        newST = new ScreenText(fontGroup);
        newST.Position = (position2 + (ItemListPosition * (float)i));
        newST.Alignment = ScreenText.Justification.Right;
        newST.Scale = ItemListScale;
        newST.Text.Append("0");
        newST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newST);
        m_itemInStorageListL.Add(newST);

        newST = new ScreenText(fontGroup);
        newST.Position = (position3 + (ItemListPosition * (float)i));
        newST.Alignment = ScreenText.Justification.Left;
        newST.Scale = ItemListScale;
        newST.Text.Append("0");
        newST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newST);
        m_itemInStorageListR.Add(newST);

        newST = new ScreenText(fontGroup);
        newST.Position = (item_positionIndex + (ItemListPosition * (float)i));
        newST.Alignment = ScreenText.Justification.Center;
        newST.Scale = ItemListScale;
        newST.Text.Append((Loot)i);
        newST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newST);
        m_tradeItemListText.Add(newST);

        newST = new ScreenText(fontGroup);
        newST.Position = (selection_position + (ItemListPosition * (float)i));
        newST.Alignment = ScreenText.Justification.Left;
        newST.Scale = ItemListScale;
        newST.Text.Append("0");
        newST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newST);
        m_tradePurchsePriceList.Add(newST);
      }

      // Gathered after creation so the whole block can be culled in a single loop.
      for(int i = 0; i < 8; ++i)
      {
        m_tradeTextAll.Add(m_tradeTradeInPriceList[i]);
        m_tradeTextAll.Add(m_itemInStorageListL[i]);
        m_tradeTextAll.Add(m_itemInStorageListR[i]);
        m_tradeTextAll.Add(m_tradeItemListText[i]);
        m_tradeTextAll.Add(m_tradePurchsePriceList[i]);
      }

      // Amount options start at y 0.3 and step one row, giving 0.3, 0.4 and 0.5. Sell options are
      // right-justified at x 0.2 and purchase options left-justified at x 0.8.
      Vector2 position11 = new Vector2(0.2f, 0.3f);
      Vector2 position21 = new Vector2(0.8f, 0.3f);

      for(int i = 0; i < TradeAmounts.Length; ++i)
      {
        ScreenText newWST = new ScreenText(fontGroup);
        newWST.Position = (position11 + (ItemListPosition * (float)i));
        newWST.Alignment = ScreenText.Justification.Right;
        newWST.Scale = ItemListScale;
        newWST.Text.Append("Sell x" + TradeAmounts[i]);
        newWST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newWST);
        m_tradeTradeInAmounts.Add(newWST);

        newWST = new ScreenText(fontGroup);
        newWST.Position = (position21 + (ItemListPosition * (float)i));
        newWST.Alignment = ScreenText.Justification.Left;
        newWST.Scale = ItemListScale;
        newWST.Text.Append("Purchase x" + TradeAmounts[i]);
        newWST.Parent = InnerWindow;
        m_screenText[(int)Modes.Goods].Add(newWST);
        m_tradePurchaseAmounts.Add(newWST);
      }

      for(int i = 0; i < TradeAmounts.Length; ++i)
      {
        m_tradeTextAll.Add(m_tradeTradeInAmounts[i]);
        m_tradeTextAll.Add(m_tradePurchaseAmounts[i]);
      }

      // Placed at row TradeAmounts.Length+1, which is 4, so y is 0.7, leaving an empty row under
      // the last option.
      ScreenText currentTotalTradeIn = new ScreenText(fontGroup);
      currentTotalTradeIn.Position = (position11 + (ItemListPosition * (float)(TradeAmounts.Length + 1)));
      currentTotalTradeIn.Alignment = ScreenText.Justification.Right;
      currentTotalTradeIn.Scale = ItemListScale;
      currentTotalTradeIn.Tint = Palette.Description;
      currentTotalTradeIn.Parent = InnerWindow;
      m_screenText[(int)Modes.Goods].Add(currentTotalTradeIn);
      m_tradeTradeInTotal = currentTotalTradeIn;
      m_tradeTextAll.Add(currentTotalTradeIn);

      ScreenText currentTotalTradePurchase = new ScreenText(fontGroup);
      currentTotalTradePurchase.Position = (position21 + (ItemListPosition * (float)(TradeAmounts.Length + 1)));
      currentTotalTradePurchase.Alignment = ScreenText.Justification.Left;
      currentTotalTradePurchase.Scale = ItemListScale;
      currentTotalTradePurchase.Tint = Palette.Description;
      currentTotalTradePurchase.Parent = InnerWindow;
      m_screenText[(int)Modes.Goods].Add(currentTotalTradePurchase);
      m_tradePurchaseTotal = currentTotalTradePurchase;
      m_tradeTextAll.Add(currentTotalTradePurchase);

      // Header scale is (0.2,0.15), half again as tall as a row.
      Vector2 titleListScale = ItemListScale;
      titleListScale.Y = titleListScale.Y * 1.5f;

      ScreenText itemsCurrItemsText = new ScreenText(fontGroup);
      // Row -2 gives y 0.1, above the amount options.
      itemsCurrItemsText.Position = (position11 + (ItemListPosition * (float)-2));
      itemsCurrItemsText.Alignment = ScreenText.Justification.Right;
      itemsCurrItemsText.Scale = titleListScale;
      itemsCurrItemsText.Tint = Palette.Description;
      itemsCurrItemsText.Parent = InnerWindow;
      m_screenText[(int)Modes.Goods].Add(itemsCurrItemsText);
      m_tradeCurrentItems = itemsCurrItemsText;
      m_tradeTextAll.Add(itemsCurrItemsText);

      itemsCurrItemsText = new ScreenText(fontGroup);
      itemsCurrItemsText.Position = (position21 + (ItemListPosition * (float)-2));
      itemsCurrItemsText.Alignment = ScreenText.Justification.Left;
      itemsCurrItemsText.Scale = titleListScale;
      itemsCurrItemsText.Tint = Palette.Description;
      itemsCurrItemsText.Parent = InnerWindow;
      m_screenText[(int)Modes.Goods].Add(itemsCurrItemsText);
      m_tradeCurrentGold = itemsCurrItemsText;
      m_tradeTextAll.Add(itemsCurrItemsText);

      // Market title. It is not in m_tradeTextAll, so it stays visible in every goods state, and
      // UpdateTradePrices moves it.
      st = new ScreenText(fontGroup);
      st.Position = new Vector2(0.5f, 0.333f);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(0.3f, 0.1f);
      st.Parent = InnerWindow;
      st.Tint = Palette.Title;
      m_screenText[(int)Modes.Goods].Add(st);
      m_tradeTitle = st;

      // Column headers shown only in the goods Select state. They are also in m_tradeTextAll, so
      // UpdateTradePrices must set their Cull after the bulk loop.
      st = new ScreenText(fontGroup);
      st.Position = new Vector2(0.15f, 0.5f);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(0.3f, 0.2f);
      st.Parent = InnerWindow;
      st.Tint = Palette.Description;
      m_screenText[(int)Modes.Goods].Add(st);
      m_tradeTradeInTitle = st;
      m_tradeTextAll.Add(st);

      st = new ScreenText(fontGroup);
      st.Position = new Vector2(0.85f, 0.5f);
      st.Alignment = ScreenText.Justification.Center;
      st.Scale = new Vector2(0.3f, 0.2f);
      st.Parent = InnerWindow;
      st.Tint = Palette.Description;
      m_screenText[(int)Modes.Goods].Add(st);
      m_tradePurchaseTitle = st;
      m_tradeTextAll.Add(st);

      // Empties the text before the first Append.
      m_tradeTradeInTitle.Text.Length = 0;
      m_tradePurchaseTitle.Text.Length = 0;

      m_tradeTradeInTitle.Text.Append("Trade In\nPrice List");
      m_tradePurchaseTitle.Text.Append("Purchase\nPrice List");
      
      // Info submenu entry at the SellMap slot.
      ScreenText newS = new ScreenText(fontGroup);
      newS.Alignment = ScreenText.Justification.Center;
      newS.Scale = new Vector2(0.3f, 0.12f);
      newS.Position = new Vector2(0.4f, 0.3333f);
      newS.Text.Append("Sell Map");
      m_screenText[(int)Modes.Info].Add(newS);
      newS.Parent = InnerWindow;
      m_infoSelectText[(int)InfoMode.SellMap] = newS;

      // Body of the sale offer. UpdateInfoScreen clears and rewrites it whenever a sub-screen is
      // open, and culls it in the submenu.
      newS = new ScreenText(fontGroup);
      newS.Alignment = ScreenText.Justification.Center;
      newS.Scale = new Vector2(0.8f, 0.16f);
      newS.Position = new Vector2(0.5f, 0.5f);
      newS.Text.Append("HIIII\nDOOOOD");
      m_screenText[(int)Modes.Info].Add(newS);
      newS.Parent = InnerWindow;
      m_infoDescText = newS;

      // Offer prompt, rewritten each frame with the price or a refusal.
      newS = new ScreenText(fontGroup);
      newS.Alignment = ScreenText.Justification.Center;
      newS.Scale = new Vector2(0.8f, 0.07f);
      newS.Position = new Vector2(0.6f, 0.7f);
      newS.Text.Append("Buy?");
      m_screenText[(int)Modes.Info].Add(newS);
      newS.Parent = InnerWindow;
      m_infoConfirmText = newS;

      // Title that UpdateInfoScreen overwrites each frame with a generated name.
      newS = new ScreenText(fontGroup);
      newS.Alignment = ScreenText.Justification.Center;
      newS.Scale = new Vector2(0.8f, 0.08f);
      newS.Position = new Vector2(0.5f, 0.35f);
      newS.Text.Append("Blargh's Navigator's Store");
      m_screenText[(int)Modes.Info].Add(newS);
      newS.Parent = InnerWindow;
      m_infoSellMapTitleText = newS;
    }

    /// <summary>
    /// Per frame while open: advance the timers, run the current mode's handler, close if the hold
    /// time was reached, then move the cursor toward the target the handler set.
    /// </summary>
    public override void Update(RunTime runTime)
    {
      if(Closed)
        return;

      float deltaTime = runTime.FrameTime;

      // At 60 fps this adds about 0.117 per frame, so the open animation finishes in about nine
      // frames.
      float scaleInSpd = (runTime.FrameTime * 7f);

      if(m_scaleIn + scaleInSpd < 1)
      {
        m_scaleIn = m_scaleIn + scaleInSpd;
      }
      else
        m_scaleIn = 1;

      // blinky
      float BlinkyTime = m_blinkTime + deltaTime;
      // Once the timer would pass 2 seconds it restarts at 0.
      if(BlinkyTime > 2f)
        m_blinkTime = 0;
      else
        m_blinkTime = BlinkyTime;

      m_selectColor = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
      
      // Written as a separate if, not else-if, so a mode entered from the select screen also runs
      // its own handler in the same frame.
      if(m_mode == Modes.Select)
        UpdateSelectScreen(runTime);
      
      if(m_mode == Modes.Goods)
        UpdateGoodsScreen(runTime);
      else if(m_mode == Modes.Info)
        UpdateInfoScreen(runTime);

      // Called every frame while the screen is open.
      Game.World.DOF.LerpDOF(true, 500f, 0f, 1f);

      // Sin is in -1..1, so the result is in 0.8..1.0.
      m_blinkyAlpha = MathUtil.Sin(runTime.GameTime * MathHelper.TwoPi) * 0.1f + 0.9f;

      // Checked after the handlers, so the 1.5 set by Deactivate on the select screen closes the
      // screen in that same frame.
      if(m_closeHoldtime >= CloseHoldTime)
        SwitchModeEnd(Game.RunTime);

      // Runs after the handlers, because each handler calls SetNormal with this frame's target
      // first.
      m_cursor.SetParentValues(InnerWindow);
      m_cursor.Update(runTime);

      // Cursor speed, clamped to 0..1. Above 0.1 the writing sound plays with that volume, for
      // example 0.4 for a speed of 0.4.
      float speed = MathUtil.Saturate(m_cursor.VelocityAvg.Length());
      if(speed > 0.1f)
      {
        Game.Sounds.PlaySound(m_writeSnd, 0, true);
        Game.Sounds.SetVolume(m_writeSnd, speed);
      }
    }

    /// <summary>
    /// Top menu: move the highlight, animate the entries, show the highlighted entry's description,
    /// and then either enter a panel or request closing.
    /// </summary>
    public void UpdateSelectScreen(RunTime runTime)
    {
      // Clamped, not wrapped: Up on Goods stays on Goods.
      if(Game.Controller.Use(ActionIn.SelectUpOrLeft))
        m_modeSelect = (ModesSelect)MathUtil.Clamp((int)m_modeSelect - 1, (int)ModesSelect.Goods, (int)ModesSelect.Info);
      else if(Game.Controller.Use(ActionIn.SelectDownOrRight))
        m_modeSelect = (ModesSelect)MathUtil.Clamp((int)m_modeSelect + 1, (int)ModesSelect.Goods, (int)ModesSelect.Info);

      // Both descriptions are cleared and only the highlighted one is refilled below, so the other
      // shows empty.
      m_selectTextsDesc[(int)ModesSelect.Goods].Text.Length = 0;
      m_selectTextsDesc[(int)ModesSelect.Info].Text.Length = 0;

      Vector2 scaleValue = new Vector2(0.3f, 0.12f);
      // Each frame the scale moves this fraction of the way to its target. At 60 fps that is about
      // 6.7%, giving an ease-out.
      float Bias = runTime.FrameTime * 4f;

      Vector2 cursorPos = new Vector2(0.5f, 0.8f);

      for(int i = 0; i < (int)ModesSelect.MAX; ++i)
      {
        ScreenText st = m_selectTexts[i];

        if(st != null)
        {
          Vector2 scale = scaleValue;
          // The highlighted entry grows toward (0.36,0.144) and takes the cursor.
          if((int)m_modeSelect == i)
          {
            scale *= 1.2f;
            st.Tint = m_selectColor;
            cursorPos = st.Position;
          }
          else
            st.Tint = Palette.Inactive;

          st.Scale = Vector2.Lerp(st.Scale, scale, Bias);
        }
      }

      Faction playerFaction = Game.World.Player.Faction;
      Faction townFaction = Game.World.CurrentSector.Town.Faction;

      // The Info entry is only valid while DayIntensity is at most 0.998.
      bool isOpen = Game.World.EnvironmentSystem.DayIntensity <= 0.998f;
      bool selectionIsValid = true;
      switch(m_modeSelect)
      {
        case ModesSelect.Goods:
          m_selectTextsDesc[(int)m_modeSelect].Text.Append("Trade your ship's cargo.");
          break;
        case ModesSelect.Info:
          if(isOpen)
            m_selectTextsDesc[(int)m_modeSelect].Text.Append("Deal in documents.");
          else
          {
            // Overrides the highlight colour the loop just set, so the closed entry looks disabled
            // even when highlighted.
            m_selectTexts[(int)m_modeSelect].Tint = Palette.Description;
            m_selectTextsDesc[(int)m_modeSelect].Text.Append("The athenaeum closes at noon.");
            selectionIsValid = false;
          }
          break;
        case ModesSelect.MAX:
          break;
      }

      m_cursor.SetNormal(cursorPos, Cursor.CursorType.Look);

      // Enters the panel at ModesSelect+1: Goods 0 becomes Modes.Goods 1, Info 1 becomes
      // Modes.Info 2.
      if(selectionIsValid && Game.Controller.Use(ActionIn.Activate))
      {
        m_mode = (Modes)((int)m_modeSelect + 1);
      }
      else if(Game.Controller.Use(ActionIn.Deactivate))
      {
        // 1.5 is three times CloseHoldTime, so Update closes the screen on this frame. The menu is
        // reset first so it opens on Goods next time.
        m_modeSelect = ModesSelect.Goods;
        m_mode = Modes.Select;
        m_closeHoldtime = CloseHoldTime * 3f;
      }
      else
        m_closeHoldtime = 0;
    }

    /// <summary>
    /// Prices the player's map against what this town already bought, runs the submenu, offer and
    /// confirmation flow, and rewrites the Info texts to match.
    /// </summary>
    public void UpdateInfoScreen(RunTime runTime)
    {
      // Counts explored map cells, minus one with a floor of 0. For example 4 explored cells count
      // as 3.
      bool[] explored = Game.World.Map.Explored;
      int discoveriesCount = 0;
      for(int i = 0; i < explored.Length; ++i)
      {
        if(explored[i])
          discoveriesCount += 1;
      }
      discoveriesCount = MathUtil.Max(discoveriesCount - 1, 0);
      int mapSold = Game.World.CurrentSector.Town.MapDiscoveryCount;
      // Only used to pick the offer wording.
      int newDiscoveries = MathUtil.Max(discoveriesCount - mapSold, 0);

      const int expA = 5;
      const int expB = 10;
      const int expC = 20;

      // Cumulative value f(n)=5n+10·max(n-1,0)+20·max(n-2,0), so each extra discovery pays more.
      // Going from 1 sold to 3 counted gives f(3)-f(1)=55-5=50.
      int priorCredit = mapSold * expA + MathUtil.Max(mapSold - 1, 0) * expB + MathUtil.Max(mapSold - 2, 0) * expC;
      int newCredit = discoveriesCount * expA + MathUtil.Max(discoveriesCount - 1, 0) * expB + MathUtil.Max(discoveriesCount - 2, 0) * expC;

      int deltaCredit = newCredit - priorCredit;
      // Scaled by one plus the captain's bonus and truncated: 50 with a bonus of 0.1 gives 55.
      deltaCredit = (int)(deltaCredit * (Game.World.Player.Character.CaptainExploreBonus + 1));

      // f increases with n, so with a bonus above -1 a positive price needs more counted
      // discoveries than were sold. That also makes newDiscoveries at least 1 whenever a sale is
      // possible.
      bool SaleEnabled = deltaCredit > 0;

      if(m_infoState == InfoMode.SelectArea)
      {
        // Both bounds are SellMap, so Up and Down leave the selection unchanged.
        if(Game.Controller.Use(ActionIn.SelectUpOrLeft))
          m_infoStateSelect = (InfoMode)MathUtil.Clamp((int)m_infoStateSelect - 1, (int)InfoMode.SellMap, (int)InfoMode.SellMap);
        else if(Game.Controller.Use(ActionIn.SelectDownOrRight))
          m_infoStateSelect = (InfoMode)MathUtil.Clamp((int)m_infoStateSelect + 1, (int)InfoMode.SellMap, (int)InfoMode.SellMap);
        else if(Game.Controller.Use(ActionIn.Activate))
          m_infoState = m_infoStateSelect;
        else if(Game.Controller.Use(ActionIn.Deactivate))
          m_mode = Modes.Select;
      }
      else if(Game.Controller.Use(ActionIn.Activate) )
      {
        // Two Activates are needed: the first arms the confirmation, the second pays.
        if(m_infoConfirmSale)
        {
          if(m_infoState == InfoMode.SellMap && SaleEnabled)
          {
            Game.World.Player.Character.Credit += deltaCredit;
            // Records the new count as sold, so the next frame's price is 0 until more is
            // explored.
            Game.World.CurrentSector.Town.MapDiscoveryCount = discoveriesCount;

            m_infoConfirmSale = false;
          }
        }
        else
        {
          if(m_infoState == InfoMode.SellMap)
          {
            if(SaleEnabled)
              m_infoConfirmSale = true;
          }
        }
      }
      else if(Game.Controller.Use(ActionIn.Deactivate))
      {
        // Deactivate first cancels a pending confirmation, and only then returns to the submenu.
        if(m_infoConfirmSale)
          m_infoConfirmSale = false;
        else
          m_infoState = InfoMode.SelectArea;
      }

      m_infoSellMapTitleText.Cull = false;
      m_infoSellMapTitleText.Tint = Palette.Title;
      m_infoSellMapTitleText.Text.Length = 0;
      // The name comes from the town's seed offset by 10150.
      string name = NameGenerator.GetCrewNickname(Game.World.CurrentSector.Town.Seed + 10150, null);
      m_infoSellMapTitleText.Text.Append(name);
      m_infoSellMapTitleText.Text.Append("'s Athenaeum");

      Vector2 scaleValue = new Vector2(0.3f, 0.12f);
      float Bias = runTime.FrameTime * 4f;

      Vector2 cursorPos = new Vector2(0.5f, 0.8f);

      // Inside a sub-screen: hide the submenu entries, show the offer texts, and aim the cursor at
      // the prompt.
      if(m_infoState != InfoMode.SelectArea)
      {
        for(int i = 0; i < (int)InfoMode.MAX; ++i)
        {
          ScreenText st = m_infoSelectText[i];

          if(st != null)
          {
            st.Cull = true;
          }
        }

        m_infoSellMapTitleText.Position = new Vector2(0.5f, 0.35f);
        m_infoConfirmText.Cull = false;
        m_infoConfirmText.Text.Length = 0;
        cursorPos = m_infoConfirmText.Position;

        m_infoDescText.Cull = false;
        m_infoDescText.Tint = Palette.Description;
        m_infoDescText.Text.Length = 0;

        if(m_infoState == InfoMode.SellMap)
        {
          if(SaleEnabled)
          {
            // Wording tiers by new discoveries: more than 20, 11–20, 2–10, otherwise. Because a
            // sale implies at least one new discovery, the last tier covers exactly one.
            if(newDiscoveries > 20)
            {
              m_infoDescText.Text.AppendLine("There's some places here I'd like to mark,");
              m_infoDescText.Text.Append("I'll buy your map for ");
            }
            else if(newDiscoveries > 10)
            {
              m_infoDescText.Text.AppendLine("This route looks worth recording,");
              m_infoDescText.Text.Append("I'll give you ");
            }
            else if(newDiscoveries > 1)
            {
              m_infoDescText.Text.AppendLine("There's some places here I'd like to mark,");
              m_infoDescText.Text.Append("I'll buy your map for ");
            }
            else
            {
              m_infoDescText.Text.AppendLine("The more new areas you record on one map, the better.");
              m_infoDescText.Text.Append("Not much here, so I can only give you ");
            }

            m_infoDescText.Text.Append(deltaCredit);
            m_infoDescText.Text.Append("c.");

            m_infoConfirmText.Tint = m_selectColor;
            if(m_infoConfirmSale)
              m_infoConfirmText.Text.Append("Confirm sell?");
            else
            {
              m_infoConfirmText.Text.Append("Sell map data for ");
              m_infoConfirmText.Text.Append(deltaCredit);
              m_infoConfirmText.Text.Append("c?");
            }
          }
          else
          {
            // When nothing can be sold, the wording depends on whether this town has bought more
            // than one discovery before.
            if(mapSold > 1)
            {
              m_infoDescText.Text.AppendLine("I've already recorded these areas before..");
              m_infoDescText.Text.Append("You should explore more and come back.");
            }
            else
            {
              m_infoDescText.Text.AppendLine("I buy information of places beyond the shifting seas.");
              m_infoDescText.Text.Append("You should explore the world and come back.");
            }

            m_infoConfirmText.Tint = Palette.Disabled;
            m_infoConfirmText.Text.Append("Nothing worth selling...");
          }
        }
      }
      else
      {
        // Submenu view: move the title aside, hide the offer texts, and animate the entries as on
        // the top menu.
        m_infoSellMapTitleText.Position = new Vector2(0.75f, 0.25f);
        m_infoConfirmText.Cull = true;
        m_infoDescText.Cull = true;

        for(int i = 0; i < (int)InfoMode.MAX; ++i)
        {
          ScreenText st = m_infoSelectText[i];

          if(st != null)
          {
            st.Cull = false;
            Vector2 scale = scaleValue;
            if((int)m_infoStateSelect == i)
            {
              scale *= 1.2f;
              st.Tint = m_selectColor;
              cursorPos = st.Position;
            }
            else
              st.Tint = Palette.Inactive;

            st.Scale = Vector2.Lerp(st.Scale, scale, Bias);
          }
        }
      }

      m_cursor.SetNormal(cursorPos, Cursor.CursorType.Look);
    }
    
    /// <summary>
    /// Goods panel: a state machine over GoodsState. From Select it opens a list, moves the item
    /// cursor in a list, picks a quantity, and trades. It always ends by refreshing every label
    /// through UpdateTradePrices.
    /// </summary>
    public void UpdateGoodsScreen(RunTime runTime)
    {
      if(m_goodsMode == GoodsState.Select)
      {
        // In Select the cursor is hidden. Deactivate is checked separately from the Activate chain
        // below it.
        m_cursor.Show = false;

        if(Game.Controller.Use(ActionIn.Deactivate))
        {
          m_goodsMode = GoodsState.Select;
          m_mode = Modes.Select;
        }

        if(Game.Controller.Use(ActionIn.Activate))
        {
          m_goodsMode = GoodsState.TradeInList;
        }
        else if(Game.Controller.Use(ActionIn.SelectDown))
        {
          m_goodsMode = GoodsState.TradeInList;
          m_tradeItemSelected = Loot.Spices;
        }
        else if(Game.Controller.Use(ActionIn.SelectUp))
        {
          m_goodsMode = GoodsState.TradeInList;
          m_tradeItemSelected = Loot.Ore;
        }
        else if(Game.Controller.Use(ActionIn.SelectLeft))
        {
          m_goodsMode = GoodsState.TradeInList;
          m_tradeItemSelected = Loot.Texts;
        }
        else if(Game.Controller.Use(ActionIn.SelectRight))
        {
          m_goodsMode = GoodsState.PurchaseList;
          m_tradeItemSelected = Loot.Texts;
        }
      }
      else
      {
        m_cursor.Show = true;

        // In either list: back out to Select, or step through rows with Scroll. MathUtil.Cycle
        // keeps the index in the 0–7 row range.
        if(m_goodsMode == GoodsState.TradeInList || m_goodsMode == GoodsState.PurchaseList)
        {
          m_tradeAmountSelected = 0;
          int itemSelected = (int)m_tradeItemSelected;

          if(Game.Controller.Use(ActionIn.Deactivate))
            m_goodsMode = GoodsState.Select;
          else if(Game.Controller.Scroll(ActionIn.SelectUp))
            itemSelected--;
          else if(Game.Controller.Scroll(ActionIn.SelectDown))
            itemSelected++;

          itemSelected = MathUtil.Cycle(itemSelected, 0, 7);

          m_tradeItemSelected = (Loot)itemSelected;
        }
        // Amount selection is clamped to 0..2, so it stops at x1 and x10.
        if(m_goodsMode == GoodsState.TradeIn || m_goodsMode == GoodsState.Purchase)
        {
          int tradeSelected = m_tradeAmountSelected;

          if(Game.Controller.Scroll(ActionIn.SelectUp))
            tradeSelected--;
          else if(Game.Controller.Scroll(ActionIn.SelectDown))
            tradeSelected++;

          tradeSelected = MathUtil.Clamp(tradeSelected, 0, TradeAmounts.Length - 1);

          m_tradeAmountSelected = tradeSelected;
        }

        // These blocks are plain ifs in sequence, so a state entered in one block is also handled
        // by the blocks after it in the same frame.
        if(m_goodsMode == GoodsState.TradeInList)
        {
          if(Game.Controller.Scroll(ActionIn.SelectLeft) || Game.Controller.Use(ActionIn.Activate))
            m_goodsMode = GoodsState.TradeIn;
          else if(Game.Controller.Scroll(ActionIn.SelectRight))
            m_goodsMode = GoodsState.PurchaseList;
        }
        if(m_goodsMode == GoodsState.PurchaseList)
        {
          if(Game.Controller.Scroll(ActionIn.SelectLeft))
            m_goodsMode = GoodsState.TradeInList;
          else if(Game.Controller.Scroll(ActionIn.SelectRight) || Game.Controller.Use(ActionIn.Activate))
            m_goodsMode = GoodsState.Purchase;
        }

        // Selling: LootValidChange checks that removing Amount is allowed, then loot, credit and
        // the town's store all change. For example 5 at 12c adds 60 credit and 5 to the store.
        if(m_goodsMode == GoodsState.TradeIn)
        {
          if(Game.Controller.Use(ActionIn.Deactivate) || Game.Controller.Scroll(ActionIn.SelectRight))
            m_goodsMode = GoodsState.TradeInList;
          else if(Game.Controller.Use(ActionIn.Activate))
          {
            int Amount = TradeAmounts[m_tradeAmountSelected];

            if(Game.World.Player.LootValidChange((PlayerItems)m_tradeItemSelected, -Amount))
            {
              Town town = Game.World.CurrentSector.Town;

              int price = 0;
              if((int)m_tradeItemSelected < 8)
                price = town.GetTradeInPrice(m_tradeItemSelected);
              else
                price = LootTable.BasePrice[(int)m_tradeItemSelected];

              int total = price * Amount;

              Game.World.Player.LootPlayer((PlayerItems)m_tradeItemSelected, -Amount);
              Game.World.Player.Character.Credit += total;

              if((int)m_tradeItemSelected < 8)
                town.Store[(int)m_tradeItemSelected] += Amount;

              World world = Game.World;

              // Experience equal to the number of units sold.
              world.Player.Character.AddExperience(Amount, Game.Scenarios.SpellLog, world.Player, world.SpellMan);

              Game.Scenarios.SpellLog.SendMessage("You sold " + m_tradeItemSelected + " (" + Amount + ") for " + total + " credit", world.Player, SpellLogFlag.Trade);
            }
            else
              Game.Scenarios.ActivateBadButton();
          }
        }

        // Buying uses the non-short-circuit &, so both the credit check and the loot check are
        // evaluated before deciding.
        if(m_goodsMode == GoodsState.Purchase)
        {
          if(Game.Controller.Use(ActionIn.Deactivate) || Game.Controller.Scroll(ActionIn.SelectLeft))
            m_goodsMode = GoodsState.PurchaseList;
          else if(Game.Controller.Use(ActionIn.Activate))
          {
            PlayerInstance player = Game.World.Player;
            int credits = player.Character.Credit;

            int Amount = TradeAmounts[m_tradeAmountSelected];

            Town town = Game.World.CurrentSector.Town;

            int price = 0;
            if((int)m_tradeItemSelected < 8)
              price = town.GetPurchasePrice(m_tradeItemSelected);
            else
              price = LootTable.BasePrice[(int)m_tradeItemSelected];

            int total = price * Amount;
            
            if(player.Character.CreditValid(total) &
              Game.World.Player.LootValidChange((PlayerItems)m_tradeItemSelected, Amount))
            {
              player.Character.Credit -= total;
              Game.World.Player.LootPlayer((PlayerItems)m_tradeItemSelected, Amount);
              
              if((int)m_tradeItemSelected < 8)
                town.Store[(int)m_tradeItemSelected] -= Amount;

              Game.Scenarios.SpellLog.SendMessage("You purchased " + m_tradeItemSelected + " (" + Amount + ") for " + total + "g", player, SpellLogFlag.Trade);
            }
            else
            {
              Game.Scenarios.ActivateBadButton();
            }
          }
        }
      }

      // Runs in every goods state, so labels, tints and the cursor target reflect this frame's
      // changes.
      UpdateTradePrices(Game.World, Game.Controller.Held(ActionIn.Activate));
    }

    /// <summary>
    /// Rewrites every goods label: header, per-row counts and prices with tints, list scaling,
    /// cursor target, visibility, and the running total for the chosen quantity.
    /// </summary>
    private void UpdateTradePrices(World world, bool selecting)
    {
      m_tradeCurrentGold.Text.Length = 0;
      m_tradeCurrentItems.Text.Length = 0;
      int currPurchasableCount;
      // TradeIn..Purchase spans every state except Select, so the credit and owned-count header
      // shows whenever a list is open.
      if((int)m_goodsMode <= (int)GoodsState.Purchase && (int)m_goodsMode >= (int)GoodsState.TradeIn)
      {
        m_tradeCurrentGold.Text.AppendLine("Credit");
        m_tradeCurrentGold.Text.Append(world.Player.Character.Credit);
        currPurchasableCount = world.Player.LootPlayer((PlayerItems)m_tradeItemSelected);

        m_tradeCurrentItems.Text.AppendLine(m_tradeItemSelected + " x " + currPurchasableCount);
      }
      Town town = world.CurrentSector.Town;
      m_tradeTitle.Text.Length = 0;
      m_tradeTitle.Text.Append(town.Name);
      m_tradeTitle.Text.Append(" Market");

      // The title sits centred in Select and moves to the top once a list is open.
      if(m_goodsMode == GoodsState.Select)
        m_tradeTitle.Position = new Vector2(0.5f, 0.333f);
      else
        m_tradeTitle.Position = new Vector2(0.5f, 0f);

      // RGBA targets: Full is grey, Under is blue, Over is red.
      Vector4 Full = new Vector4(0.25f, 0.25f, 0.25f, 0.7f);
      Vector4 Under = new Vector4(0.0f, 0.0f, 1.0f, 0.7f);
      Vector4 Over = new Vector4(1.0f, 0.0f, 0.0f, 0.7f);

      // In Purchase the trade-in side fades to half alpha, and in TradeIn the purchase side does,
      // so the inactive side recedes.
      float TIAlpha = m_goodsMode == BazaarScreen.GoodsState.Purchase ? 0.5f : 1f;
      float PAlpha = m_goodsMode == BazaarScreen.GoodsState.TradeIn ? 0.5f : 1f;

      for(int i = 0; i < 8; ++i)
      {
        m_itemInStorageListL[i].Text.Length = 0;
        m_itemInStorageListR[i].Text.Length = 0;


        // The same owned count goes in both the left and right columns.
        int count = world.Player.LootPlayer((PlayerItems)i);
        m_itemInStorageListL[i].Text.Append(count);
        m_itemInStorageListR[i].Text.Append(count);

        int TradeInPrice = 0;
        int PurchasePrice = 0;
        if(i < 8)
        {
          PurchasePrice = town.GetPurchasePrice((Loot)i);
          TradeInPrice = town.GetTradeInPrice((Loot)i);
        }
        else
        {
          PurchasePrice = town.GetBasePrice((Loot)i);
          TradeInPrice = town.GetBasePrice((Loot)i);
        }
        int BASEPRICE = LootTable.BasePrice[i];

        // Trade-in tint: a ratio below 1 blends red at 0 to grey at 1. Above 1 it moves toward
        // blue and is fully blue at 5×. A ratio of 2 gives a quarter of the way to blue.
        float TradeInRatio = (float)TradeInPrice / (float)BASEPRICE;
        Vector4 Tint;

        if(TradeInRatio < 1f)
        {
          Tint = Vector4.Lerp(Over, Full, MathUtil.Saturate(TradeInRatio));
        }
        else
        {
          Tint = Vector4.Lerp(Full, Under, MathUtil.Saturate((TradeInRatio - 1) * 0.25f));
        }
        Tint.W = Tint.W * TIAlpha;
        m_tradeTradeInPriceList[i].Text.Length = 0;
        m_tradeTradeInPriceList[i].Text.Append(TradeInPrice + "c");
        m_tradeTradeInPriceListColor[i] = new Color(Tint);

        // The purchase colours are reversed: cheap prices lean blue and expensive ones lean red.
        float PurchaseRatio = (float)PurchasePrice / (float)BASEPRICE;
        if(PurchaseRatio < 1f)
        {
          Tint = Vector4.Lerp(Under, Full, MathUtil.Saturate(PurchaseRatio));
        }
        else
        {
          Tint = Vector4.Lerp(Full, Over, MathUtil.Saturate((PurchaseRatio - 1) * 0.25f));
        }
        Tint.W = Tint.W * PAlpha;

        m_tradePurchsePriceList[i].Text.Length = 0;
        m_tradePurchsePriceList[i].Text.Append(PurchasePrice + "c");
        m_tradePurchsePriceListColor[i] = new Color(Tint);
      }

      bool ListCullL = true;
      bool ListCullR = true;

      Vector2 selectedPosition = Vector2.Zero;

      bool hideCursor = false;

      float Bias = Game.RunTime.FrameTime * 8f;

      float dayIntensity = world.EnvironmentSystem.NightIntensity;

      // Cursor target: the selected price row in the list states, or the selected amount option in
      // TradeIn and Purchase.
      if((int)m_goodsMode == (int)GoodsState.TradeInList)
      {
        selectedPosition = m_tradeTradeInPriceList[(int)m_tradeItemSelected].Position;
      }
      else if((int)m_goodsMode == (int)GoodsState.PurchaseList)
      {
        selectedPosition = m_tradePurchsePriceList[(int)m_tradeItemSelected].Position;
      }
      else if((int)m_goodsMode == (int)GoodsState.TradeIn)
      {
        selectedPosition = m_tradeTradeInAmounts[m_tradeAmountSelected].Position;
      }
      else if(m_goodsMode == GoodsState.Purchase)
      {
        selectedPosition = m_tradePurchaseAmounts[m_tradeAmountSelected].Position;
      }
      else if(m_goodsMode == GoodsState.Select)
      {
        hideCursor = true;
      }

      m_cursor.SetNormal(selectedPosition, Cursor.CursorType.Look);

      m_cursor.Show = !hideCursor;

      Vector2 itemListScaleVec = ItemListScale * 0.8f;
      Vector2 itemSelectionListScale = ItemListScale * 1.25f;

      // The titles are also in m_tradeTextAll, so their Cull must be set after this loop or the
      // loop's value would stick.
      bool hideTradeText = m_goodsMode == GoodsState.Select;
      bool hideTradeTitles = !(m_goodsMode == GoodsState.Select);

      for(int i = 0; i < m_tradeTextAll.Count; ++i)
      {
        m_tradeTextAll[i].Cull = hideTradeText;
      }
      m_tradeTradeInTitle.Cull = hideTradeTitles;
      m_tradePurchaseTitle.Cull = hideTradeTitles;

      // Distance falloff for row scaling. At 0.1, a row d steps away gets t=1-0.1d, then bias
      // 1-t⁴. For d=2 that is 1-0.8⁴, about 0.59. At 2, every unselected row gets bias 1.
      float selectionFalloff = 0.1f;
      if(m_goodsMode == GoodsState.TradeIn | m_goodsMode == GoodsState.Purchase)
      {
        selectionFalloff = 2f;
      }

      // True in every state but Select. In Select the bias stays 0 and the scale is set straight
      // to ItemListScale.
      bool PriceListCull = !(m_goodsMode == GoodsState.Select);
      for(int i = 0; i < 8; ++i)
      {
        m_tradeItemListText[i].Tint = Palette.Inactive;

        Vector2 Scale = ItemListScale;

        float selectionBias = 0f;
        if(PriceListCull)
        {
          selectionBias = 1 - MathUtil.Saturate(MathUtil.Abs((float)(i - (int)m_tradeItemSelected)) * selectionFalloff);
          selectionBias *= selectionBias;
          selectionBias = 1 - (selectionBias * selectionBias);

          // Bias 0 gives 1.25× scale and bias 1 gives 0.8×. The result is then eased from the
          // current scale at 8 per second.
          Scale = Vector2.Lerp(itemSelectionListScale, itemListScaleVec, selectionBias);
          Scale = Vector2.Lerp(m_tradeItemListText[i].Scale, Scale, Bias);
        }

        Color PurchasePriceTint = m_tradePurchsePriceListColor[i];
        Color TradeInPriceTint = m_tradeTradeInPriceListColor[i];
        // Select, TradeIn and TradeInList grey the purchase column. PurchaseList and Purchase grey
        // the trade-in column.
        if((int)m_goodsMode <= (int)GoodsState.TradeInList)
        {
          PurchasePriceTint = new Color(0f, 0f, 0f, 0.25f);
        }
        else
        {
          TradeInPriceTint = new Color(0f, 0f, 0f, 0.25f);
        }

        // Rows far from the selection fade up to a further 25% toward the grey.
        PurchasePriceTint = Color.Lerp(PurchasePriceTint, new Color(0f, 0f, 0f, 0.25f), selectionBias * 0.25f);
        TradeInPriceTint = Color.Lerp(TradeInPriceTint, new Color(0f, 0f, 0f, 0.25f), selectionBias * 0.25f);

        m_tradePurchsePriceList[i].Tint = PurchasePriceTint;
        m_tradeTradeInPriceList[i].Tint = TradeInPriceTint;

        m_tradeItemListText[i].Scale = Scale;
        m_tradeTradeInPriceList[i].Scale = Scale;
        m_tradePurchsePriceList[i].Scale = Scale;
      }

      if(m_goodsMode != GoodsState.Select)
      {
        m_tradeItemListText[(int)m_tradeItemSelected].Tint = m_selectColor;
      }

      // Amount options use half of the side's alpha: 127 normally, 63 while that side is dimmed.
      Color tradeInAmountTint = Palette.Inactive;
      tradeInAmountTint.A = (byte)((int)(TIAlpha * 0.5f * 255));

      Color purchaseAmountTint = Palette.Inactive;
      purchaseAmountTint.A = (byte)((int)(PAlpha * 0.5f * 255));

      for(int i = 0; i < TradeAmounts.Length; ++i)
      {
        m_tradeTradeInAmounts[i].Tint = tradeInAmountTint;
        m_tradePurchaseAmounts[i].Tint = purchaseAmountTint;
      }

      // The owned-count columns are culled here but still copy their row's price tint.
      for(int i = 0; i < 8; ++i)
      {
        m_itemInStorageListL[i].Cull = ListCullL;
        m_itemInStorageListR[i].Cull = ListCullR;

        m_itemInStorageListL[i].Tint = m_tradeTradeInPriceList[i].Tint;
        m_itemInStorageListR[i].Tint = m_tradePurchsePriceList[i].Tint;
      }

      // Running total for the chosen quantity, for example x10 at 7c shows "70c". The selected
      // item turns Title-coloured and the chosen amount takes the highlight.
      m_tradeTradeInTotal.Text.Length = 0;
      m_tradePurchaseTotal.Text.Length = 0;
      if(m_goodsMode == GoodsState.TradeIn)
      {
        m_tradeItemListText[(int)m_tradeItemSelected].Tint = Palette.Title;
        m_tradeTradeInAmounts[m_tradeAmountSelected].Tint = m_selectColor;
        if((int)m_tradeItemSelected < 8)
        {
          m_tradeTradeInTotal.Text.Append((TradeAmounts[m_tradeAmountSelected] * town.GetTradeInPrice(m_tradeItemSelected)) + "c");
        }
        else
        {
          m_tradeTradeInTotal.Text.Append((TradeAmounts[m_tradeAmountSelected] * LootTable.BasePrice[(int)m_tradeItemSelected]) + "c");
        }
      }
      else if(m_goodsMode == GoodsState.Purchase)
      {
        m_tradeItemListText[(int)m_tradeItemSelected].Tint = Palette.Title;
        m_tradePurchaseAmounts[m_tradeAmountSelected].Tint = m_selectColor;
        if((int)m_tradeItemSelected < 8)
        {
          m_tradePurchaseTotal.Text.Append((TradeAmounts[m_tradeAmountSelected] * town.GetPurchasePrice(m_tradeItemSelected)) + "c");
        }
        else
        {
          m_tradePurchaseTotal.Text.Append((TradeAmounts[m_tradeAmountSelected] * LootTable.BasePrice[(int)m_tradeItemSelected]) + "c");
        }
      }


    }

    /// <summary>
    /// Moves the open factor, places the background with slide-in and shake, then draws layers back
    /// to front. The flush after each push keeps the layers in order.
    /// </summary>
    public override void Draw(Renderer renderer, RunTime runTime)
    {
      float scaleAlphaOut = runTime.FrameTime * 6f;

      float scaleIn = m_scaleIn;

      // While Paused the panel shrinks at 6 per second, and at 0 it sets Hidden. Otherwise it
      // grows toward 1.
      if(Paused)
      {
        if(scaleIn - scaleAlphaOut > 0)
          scaleIn -= scaleAlphaOut;
        else
        {
          scaleIn = 0f;
          Hidden = true;
        }
      }
      else
      {
        if(scaleIn + scaleAlphaOut < 1)
          scaleIn += scaleAlphaOut;
        else
          scaleIn = 1f;
      }

      m_scaleIn = scaleIn;

      if(!Hidden)
      {
        // Eased open factor used for all the placement below.
        float _scaleIn = MathUtil.SmoothStep(m_scaleIn);

        // Shake strength from the close hold time: it is 0 up to 0.25s, and a hold of 0.5 gives
        // 0.25/0.75/0.5, about 0.67.
        float holdTimeRaised = MathUtil.Saturate(m_closeHoldtime - CloseHoldTime * 0.5f) / (1f - CloseHoldTime * 0.5f) / CloseHoldTime;
        Vector2 trauma = new Vector2(MathUtil.Sin(m_closeHoldtime * 6f) * 0.01f, MathUtil.Abs(MathUtil.Sin(m_closeHoldtime * 10f)) * 0.02f);
        Vector2 trauma2 = new Vector2(0, MathUtil.Saturate(holdTimeRaised - 0.25f) / 0.75f);
        trauma += trauma2 * _scaleIn * holdTimeRaised;

        // Backgound
        Vector2 bgPosition = BackgroundPosition * _scaleIn + new Vector2(0.5f, 1f) * (1.0f - _scaleIn) + trauma;
        Vector2 bgScale = BackgroundScale * _scaleIn;

        Color backgroundColor = new Color(0.75f, 0.75f, 0.75f, 1f);

        BGWindow.Position = bgPosition + BackGroundOffset;
        BGWindow.Scale = bgScale;
        BGWindow.Depth = 1f;

        float bgLerp = runTime.FrameTime * 8f;

        BGWindow.Rotation = MathUtil.Lerp(bgLerp, BGWindow.Rotation, 0f);
        BGWindow.Scale = Vector2.Lerp(BGWindow.Scale, bgScale, bgLerp);
        BGWindow.Depth = 0.99f;
        BGWindow.Tint = Color.White;

        // Shared windows first, then the current mode's back, middle and text, and front layers,
        // then the cursor on top.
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
    /// Opening: clears Paused and Hidden so Draw grows the panel from 0, and resets to the top menu
    /// with the cursor parked at the bottom centre.
    /// </summary>
    public override void SwitchModeStart(RunTime runTime)
    {
      if(Closed)
      {
        Paused = false;
        Hidden = false;

        Closed = false;
        Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);

        m_scaleIn = 0;

        m_modeSelect = ModesSelect.Goods;
        m_mode = Modes.Select;
        m_goodsMode = GoodsState.Select;

        m_cursor.SetNormal(new Vector2(0.5f, 1f), Cursor.CursorType.Look);

        m_closeHoldtime = 0f;
        // A full collection is forced on each open and close.
        GC.Collect();
      }
    }

    /// <summary>
    /// Closing sets Closed, which stops Update. The paper sound plays only when the screen was
    /// actually open.
    /// </summary>
    public override void SwitchModeEnd(RunTime runTime)
    {
      if(!Closed)
      {
        Closed = true;
        Game.Sounds.PlaySound(m_paperRuffleSnd, 0.5f);
        GC.Collect();
      }
    }
  }
}
