/*
 * Runs the menu as a GameScenario: a mode picker that leads to options, captain creation, loading
 * or deleting a saved captain, credits and quit. The constructor builds every text and sprite once
 * and files each into per-mode lists indexed by MenuMode, so Draw only has to push the lists of
 * m_currentMode over the animated background. Update dispatches on m_currentMode to one handler
 * per mode, and handlers change m_currentMode to move between screens while reading and writing
 * Game.Profile, Game.GameSettings and Game.World. SwitchModeStart picks the opening screen and
 * restarts the open animation, and SwitchModeEnd saves the profile.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class MenuScreen : GameScenario
    {
        /// <summary>
        /// Top-level screens. Values 0 to 5 are also the row order of the mode picker and index
        /// m_modeSelectionText, so reordering members moves picker rows and must be matched in
        /// MenuModeNames.
        /// </summary>
        private enum MenuMode
        {
            Options = 0,
            CreateCharacter,
            LoadCharacter,
            DeleteCharacter,
            Credits,
            Quit,
            /// <summary>
            /// Alias for the last picker row (Quit = 5); used as the clamp bound when scrolling the
            /// picker and as the divisor for row spacing in the constructor.
            /// </summary>
            LastSelectableIndex = Quit,
            /// <summary>
            /// Not a picker row but the picker screen itself; sizing the per-mode arrays with
            /// SelectMode + 1 gives seven slots, one per real member.
            /// </summary>
            SelectMode,
        }

        /// <summary>
        /// Rows of the options screen, top to bottom; each value is also the row index used to
        /// place its label, slider or value text in the constructor. MAX (8) counts the rows.
        /// </summary>
        public enum OptionMode
        {
            VolumeFX = 0,
            VolumeMusic,
            Vibration,
            Brightness,
            Sensitivity,
            CameraLock,
            InvertControl,
            HelpText,
            MAX
        }

        /// <summary>
        /// Steps of the captain creator in screen order; up and down move between them, and the
        /// value indexes m_characterScreenText and m_characterScreenSprite. MAX (4) counts the
        /// steps.
        /// </summary>
        private enum CharacterCreatorMode
        {
            Name = 0,
            Faction,
            Class,
            Confirm,
            MAX,
        }

        /// <summary>
        /// Labels indexed by MenuMode value; the constructor reads entries 0 to 5 for the picker
        /// rows.
        /// </summary>
        public string[] MenuModeNames = 
        {
            "Options", 
            "New Captain", 
            "Load Captain", 
            "Delete Captain",
            "About",
            "Quit",
            "Select Mode"
        };

        /// <summary>
        /// Sprites drawn under every mode; it holds only the background, which Draw pushes twice
        /// per frame.
        /// </summary>
        private List<ScreenSprite> m_screenSprites = new List<ScreenSprite>(8);
        /// <summary>
        /// Sprites per MenuMode; Draw pushes only the entry for m_currentMode.
        /// </summary>
        private List<ScreenSprite>[] m_modeSprites = new List<ScreenSprite>[(int)MenuMode.SelectMode + 1];

        /// <summary>
        /// Texts per MenuMode. One ScreenText object may sit in several entries, as the captain
        /// rows do for load and delete.
        /// </summary>
        private List<ScreenText>[] m_modeText = new List<ScreenText>[(int)MenuMode.SelectMode + 1];
        /// <summary>
        /// The six picker rows in MenuMode order, so a row's index equals the MenuMode value Update
        /// compares it with.
        /// </summary>
        private List<ScreenText> m_modeSelectionText = new List<ScreenText>(10);
        /// <summary>
        /// Placeholder captain name. Names equal to it ignoring case fail the legality check, and
        /// it is swapped for an empty string before the keyboard opens.
        /// </summary>
        private string DefaultName = "NamelessOne";

        ScreenSprite m_bg;
        /// <summary>
        /// Open/close progress from 0 to 1, advanced in Draw; SwitchModeStart resets it to 0.
        /// </summary>
        float m_scaleInTime;

        /// <summary>
        /// m_currentMode is the screen being shown and updated; m_selectedMode is only the
        /// highlighted picker row and becomes current when activated.
        /// </summary>
        MenuMode m_currentMode = MenuMode.CreateCharacter;
        MenuMode m_selectedMode = MenuMode.CreateCharacter;
        bool m_trialMode;
        /// <summary>
        /// Base scale of the picker rows, kept so Update can ease each row toward it or toward 1.2
        /// times it.
        /// </summary>
        Vector2 m_modesScale = new Vector2();

        //
        // Character Select State 
        //
        List<ScreenText> m_profileCharacterData = new List<ScreenText>(8);
        /// <summary>
        /// Index into Game.Profile.CharData of the highlighted captain, clamped every frame in
        /// UpdateCharacterSelection.
        /// </summary>
        int m_characterSelected;
        Vector2 CharSelectScale = new Vector2(0.5f, 0.08f);
        ScreenText m_characterManagerInfoBox;
        /// <summary>
        /// Set by the first Activate on a captain so the second Activate loads or deletes it.
        /// Cleared on scroll, on Back and whenever Update sees the mode change.
        /// </summary>
        bool m_characterManageConfirm = false;

        //
        // Character Create State
        //
        CharacterCreatorMode m_characterMode = CharacterCreatorMode.Name;
        ScreenText m_characterName;
        /// <summary>
        /// Pending on-screen keyboard request; while non-null no second request is opened, and it
        /// is read and cleared once IsCompleted turns true.
        /// </summary>
        System.IAsyncResult m_nameResult;
        ScreenText m_factionName;
        /// <summary>
        /// Created with the cursor texture and retextured to the faction flag on every creator
        /// frame.
        /// </summary>
        ScreenSprite m_factionFlag;
        Handle<Texture2D> FlagAlpha = new Handle<Texture2D>("tb_flag_cloth_alpha");
        Handle<Texture2D> FlagBeta  = new Handle<Texture2D>("tb_flag_cloth_beta");
        Handle<Texture2D> FlagNeutral = new Handle<Texture2D>("tb_sail_cloth_black");
        /// <summary>
        /// The starting faction is picked at random between Alpha and Beta when the screen object
        /// is built.
        /// </summary>
        Faction m_characterFaction = (MathUtil.Rand()) ? Faction.Alpha : Faction.Beta;
        ScreenText m_characterClassName;
        ScreenText m_characterCreatorInfoBox;
        Guild m_characterClass;
        /// <summary>
        /// Texts per creator step; UpdateCharacterCreator gives the active step's entries the
        /// select colour.
        /// </summary>
        List<ScreenText>[] m_characterScreenText = new List<ScreenText>[(int)CharacterCreatorMode.MAX];
        List<ScreenSprite>[] m_characterScreenSprite = new List<ScreenSprite>[(int)CharacterCreatorMode.MAX];
        /// <summary>
        /// Edit cursor shown only in the creator; UpdateCharacterCreator sets its target position
        /// and tilt.
        /// </summary>
        ScreenSprite m_cursor;

        //
        // Option State
        //

        OptionMode m_optionMode = OptionMode.VolumeFX;
        /// <summary>
        /// Labels in OptionMode order; the constructor indexes it by OptionMode value, so it must
        /// keep eight entries in that order.
        /// </summary>
        public string[] OptionModeTexts = 
        {
            "Volume",
            "Volume Music",
            "Vibration",
            "Brightness",
            "Camera Speed",
            "Camera Lock",
            "Camera Invert",
            "Help Text",
        };
        readonly string EnabledString = "Enabled";
        readonly string DisabledString = "Disabled";
        /// <summary>
        /// Option labels indexed by OptionMode, retinted and rescaled on every options frame.
        /// </summary>
        List<ScreenText> m_optionsModeText = new List<ScreenText>((int)OptionMode.MAX);
        /// <summary>
        /// Each slider is a line sprite with a mark sprite parented to it; UpdateOptions writes the
        /// mark's X as the setting mapped to 0–1.
        /// </summary>
        ScreenSprite m_option_volumeFXLine, m_option_volumeFXSelection;
        ScreenSprite m_option_volumeMusicLine, m_option_volumeMusicSelection;
        ScreenSprite m_option_sensitivityLine, m_option_sensitivitySelection;
        ScreenSprite m_option_brightnessLine, m_option_brightnessSelection;
        ScreenSprite m_option_vibrationLine, m_option_vibrationSelection;

        /// <summary>
        /// Labels shown for GameSettings.CameraForwardLock true and false.
        /// </summary>
        string CamLockOn, CamLockOff;
        ScreenText m_option_cameraLock;

        string InvertOn, InvertOff;
        ScreenText m_option_invertControl;

        ScreenText m_option_helpText;

        //
        // Quit State
        //
        ScreenText m_quitText, m_quitTextDesc;
        /// <summary>
        /// Fully opened background placement; Draw blends toward these as m_scaleInTime reaches 1.
        /// </summary>
        Vector2 BGScale = new Vector2(0.95f, 0.95f);
        Vector2 BGPosition = new Vector2(0.025f, 0.025f);
        /// <summary>
        /// Activation gate: true while Activate is up, and once Activate has been held for 1 second
        /// or Deactivate is held alongside it, false for the rest of that hold. Picker entry,
        /// captain creation and the select highlight colours check it.
        /// </summary>
        bool m_goodActivate = true;

        readonly FontGroup DefaultFont = Palette.Font;

        /// <summary>
        /// Builds all widgets once. Each is positioned in screen fractions, mostly parented to the
        /// background and added to the list of the mode that shows it; several are also kept in
        /// fields so the update methods can rewrite their text, tint or scale.
        /// </summary>
        public MenuScreen(GameManager game) : base(game)
        {
            m_trialMode = game.IsTrialMode;
            int loop;
            for (loop = 0; loop < m_modeText.Length; ++loop)
            {
                m_modeText[loop] = new List<ScreenText>(10);
            }

            for (loop = 0; loop < m_modeSprites.Length; ++loop)
            {
                m_modeSprites[loop] = new List<ScreenSprite>(10);
            }

            // Eight captain rows, matching the eight-captain limit Update uses for dataFull.
            for (loop = 0; loop < 8; ++loop)
            {
                m_profileCharacterData.Add(new ScreenText(DefaultFont));
            }

            for (loop = 0; loop < m_characterScreenText.Length; ++loop)
            {
                m_characterScreenText[loop] = new List<ScreenText>(10);
            }

            for (loop = 0; loop < m_characterScreenSprite.Length; ++loop)
            {
                m_characterScreenSprite[loop] = new List<ScreenSprite>(10);
            }

            // The cursor gets no parent here; Update sets its parent to the background every
            // frame.
            m_cursor = new ScreenSprite(new Handle<Texture2D>("ui_edit_cursor"));
            m_cursor.Origin = new Vector2(0f, 1f);
            m_cursor.Scale = new Vector2(0.0562500022f, 0.1f);
            m_cursor.Depth = 0.5f;
            m_cursor.Position = new Vector2(0.5f, 0.5f);

            m_screenSprites.Clear();
            m_modeSelectionText.Clear();
            for (loop = 0; loop < m_modeSprites.Length; ++loop)
            {
                m_modeSprites[loop].Clear();
            }

            for (loop = 0; loop < m_modeText.Length; ++loop)
            {
                m_modeText[loop].Clear();
            }

            for (loop = 0; loop < m_characterScreenText.Length; ++loop)
            {
                m_characterScreenText[loop].Clear();
            }

            for (loop = 0; loop < m_characterScreenSprite.Length; ++loop)
            {
                m_characterScreenSprite[loop].Clear();
            }

            // The only entry of m_screenSprites and the parent of most widgets. The scale and
            // position set here are replaced by Draw's animation on the first visible frame.
            Handle<Texture2D> BGTex = new Handle<Texture2D>("ui_overlay_bg_scroll");
            ScreenSprite mainBG = new ScreenSprite(BGTex);
            mainBG.Scale = new Vector2(0.9f, 0.9f);
            mainBG.Position = new Vector2(0.05f, 0.05f);
            mainBG.Depth = 1f;
            m_screenSprites.Add(mainBG);
            m_bg = mainBG;

            // mode buttons
            Vector2 textStart = new Vector2(0.5f, 0.2f);
            // Row spacing: 0.6 / 5 (LastSelectableIndex) = 0.12, so the six rows sit at Y 0.20,
            // 0.32, 0.44, 0.56, 0.68 and 0.80, each 0.09 tall (0.75 of the spacing).
            float modes = (int)MenuMode.LastSelectableIndex;
            Vector2 textInc = new Vector2(0f, 0.6f / modes);
            Vector2 modeTextPos = textStart;
            Vector2 modeScale = new Vector2(0.5f, textInc.Y * 0.75f);
            m_modesScale = modeScale;
            int x;
            ScreenText menuText;
            // Inclusive loop over the six selectable modes; each row goes into both the SelectMode
            // text list, which is drawn, and m_modeSelectionText, which is highlighted.
            for (x = 0; x <= (int)MenuMode.Quit; ++x)
            {
                menuText = new ScreenText(DefaultFont);
                menuText.Alignment = ScreenText.Justification.Center;
                menuText.Scale = modeScale;
                menuText.Position = modeTextPos;
                modeTextPos = modeTextPos + textInc;
                menuText.Text.Append(MenuModeNames[x]);
                menuText.Parent = m_bg;

                m_modeText[(int)MenuMode.SelectMode].Add(menuText);
                m_modeSelectionText.Add(menuText);
            }

            //
            // Character Select Menu
            //
            Vector2 charPos = new Vector2(0.2f, 0.2f);
            Vector2 charOffset = new Vector2(0f, 0.08f);
            // Rows stack 0.08 apart from Y 0.2, so the eighth lands at 0.76.
            for (x = 0; x < m_profileCharacterData.Count; ++x)
            {
                m_profileCharacterData[x].Position = charPos + charOffset * x;
                m_profileCharacterData[x].Alignment = ScreenText.Justification.Left;
                m_profileCharacterData[x].Scale = CharSelectScale;
                m_profileCharacterData[x].Parent = m_bg;
                // The same objects serve load and delete, so whichever handler runs rewrites them
                // for its own screen.
                m_modeText[(int)MenuMode.LoadCharacter].Add(m_profileCharacterData[x]);
                m_modeText[(int)MenuMode.DeleteCharacter].Add(m_profileCharacterData[x]);
            }

            // Shared prompt for load and delete; UpdateCharacterSelection rebuilds its text every
            // frame.
            menuText = new ScreenText(DefaultFont);
            menuText.Scale = new Vector2(0.4f, 0.12f);
            menuText.Position = new Vector2(0.5f, 0.5f);
            menuText.Parent = m_bg;
            m_characterManagerInfoBox = menuText;
            m_modeText[(int)MenuMode.LoadCharacter].Add(menuText);
            m_modeText[(int)MenuMode.DeleteCharacter].Add(menuText);

            //
            // Captain's Name menu
            //
            menuText = new ScreenText(DefaultFont);
            // Holds the name being edited; it starts as DefaultName, which cannot be confirmed.
            menuText.Position = new Vector2(0.203f, 0.25f);
            menuText.Scale = new Vector2(0.5f, 0.1f);
            menuText.Text.Append(DefaultName);
            menuText.Parent = m_bg;

            m_characterName = menuText;
            m_modeText[(int)MenuMode.CreateCharacter].Add(menuText);
            m_characterScreenText[(int)CharacterCreatorMode.Name].Add(menuText);

            //
            // Captain's Faction Menu
            //
            menuText = new ScreenText(DefaultFont);
            menuText.Position = new Vector2(0.224f, 0.35f);
            menuText.Scale = new Vector2(0.5f, 0.08f);
            menuText.Parent = m_bg;
            m_factionName = menuText;
            m_modeText[(int)MenuMode.CreateCharacter].Add(menuText);
            m_characterScreenText[(int)CharacterCreatorMode.Faction].Add(menuText);

            // Half-transparent flag preview shown only in the creator; UpdateCharacterCreator
            // swaps its texture per faction and mirrors it.
            ScreenSprite menuSprite = new ScreenSprite(new Handle<Texture2D>("ui_edit_cursor"));
            menuSprite.Position = new Vector2(0.2652f, 0.5f);
            menuSprite.Origin = new Vector2(0f, 0.5f);
            menuSprite.Scale = new Vector2(0.15f, 0.15f);
            menuSprite.Rotation = 0.01f;
            menuSprite.Depth = 0.5f;
            menuSprite.Tint = new Color(1f, 1f, 1f, 0.5f);
            m_factionFlag = menuSprite;
            m_modeSprites[(int)MenuMode.CreateCharacter].Add(menuSprite);


            //
            // Class Menu
            //
            menuText = new ScreenText(DefaultFont);
            // Class label; UpdateCharacterCreator replaces this starting text every frame with the
            // selected Guild followed by " Guild".
            menuText.Position = new Vector2(0.261f, 0.6f);
            menuText.Scale = new Vector2(0.5f, 0.08f);
            menuText.Text.Append("Scholar");
            menuText.Parent = m_bg;

            m_characterClassName = menuText;
            m_modeText[(int)MenuMode.CreateCharacter].Add(menuText);
            m_characterScreenText[(int)CharacterCreatorMode.Class].Add(menuText);

            //
            // Confirm
            //
            menuText = new ScreenText(DefaultFont);
            // The confirm step's only text; its position is also the cursor target during that
            // step.
            menuText.Position = new Vector2(0.5f, 0.8f);
            menuText.Scale = new Vector2(0.5f, 0.075f);
            menuText.Alignment = ScreenText.Justification.Center;
            menuText.Text.Append("Create");
            menuText.Parent = m_bg;

            m_modeText[(int)MenuMode.CreateCharacter].Add(menuText);
            m_characterScreenText[(int)CharacterCreatorMode.Confirm].Add(menuText);

            // 
            // Character Creation details text block
            //
            menuText = new ScreenText(DefaultFont);
            // Creator description block; its Y is moved with the active creator step.
            menuText.Position = new Vector2(0.55f, 0.3f);
            menuText.Scale = new Vector2(0.4f, 0.35f);
            menuText.Parent = m_bg;
            m_characterCreatorInfoBox = menuText;
            m_modeText[(int)MenuMode.CreateCharacter].Add(menuText);

            //
            // Quit menu
            //
            menuText = new ScreenText(DefaultFont);
            // Quit prompt and its subtitle; UpdateQuit fills both every frame.
            menuText.Alignment = ScreenText.Justification.Center;
            menuText.Scale = new Vector2(0.8f, 0.08f);
            menuText.Position = new Vector2(0.5f, 0.5f);
            menuText.Parent = m_bg;
            m_quitText = menuText;
            m_modeText[(int)MenuMode.Quit].Add(menuText);

            menuText = new ScreenText(DefaultFont);
            menuText.Alignment = ScreenText.Justification.Center;
            menuText.Scale = new Vector2(0.8f, 0.065f);
            menuText.Position = new Vector2(0.5f, 0.55f);
            menuText.Parent = m_bg;
            m_quitTextDesc = menuText;
            m_modeText[(int)MenuMode.Quit].Add(menuText);

            //
            // Credits Menu
            //
            ScreenSprite creditSprite = new ScreenSprite(new Handle<Texture2D>("tb_credits"));
            // Credits image, centred on the background and slightly transparent.
            creditSprite.Origin = new Vector2(0.5f, 0.5f);
            creditSprite.Scale = new Vector2(0.365625f, 0.65f);
            creditSprite.Position = new Vector2(0.5f, 0.5f);
            creditSprite.Tint = new Color(1f, 1f, 1f, 0.8f);
            creditSprite.Parent = m_bg;
            creditSprite.Depth = 0.5f;
            m_modeSprites[(int)MenuMode.Credits].Add(creditSprite);

            //
            // Options Menu
            //
            m_optionsModeText.Clear();
            Vector2 optText = new Vector2(0.5f, 0.075f);
            // Centres the eight rows vertically: 0.5 − 0.5 × (0.075 × 8) = 0.2, so rows run from Y
            // 0.2 to 0.725 in 0.075 steps.
            float optOffset = 0.5f - 0.5f * (optText.Y * (int)OptionMode.MAX);
            Vector2 optionPos = new Vector2(0.48f, optOffset);
            Vector2 optionInc = new Vector2(0f, optText.Y);
            Vector2 vFXpos = optionPos;
            // Labels are right-aligned at X 0.48 so the controls can start just to their right at
            // X 0.52.
            for (x = 0; x < (int)OptionMode.MAX; ++x)
            {
                menuText = new ScreenText(DefaultFont, vFXpos, optText);
                menuText.Alignment = ScreenText.Justification.Right;
                menuText.Text.Length = 0;
                menuText.Text.Append(OptionModeTexts[x]);
                menuText.Parent = m_bg;
                vFXpos = vFXpos + optionInc;
                m_optionsModeText.Add(menuText);
                m_modeText[(int)MenuMode.Options].Add(menuText);
            }

            Handle<Texture2D> lineTex = new Handle<Texture2D>("ui_line");
            Handle<Texture2D> lineMark = new Handle<Texture2D>("ui_line_mark");
            // Sliders and value texts start here; each is placed at optionInc times its OptionMode
            // value, so the sensitivity slider lands on row 4 even though it is built third.
            vFXpos = new Vector2(0.52f, optOffset);
            Vector2 optLineScale = new Vector2(0.3f, optText.Y);
            Vector2 optMarkScale = new Vector2(0.1f, 1f);
            Vector2 optMarkTex = new Vector2(0.5f, 0f);
            float rot = 0.01f;

            menuSprite = new ScreenSprite(lineTex);
            menuSprite.Scale = optLineScale;
            menuSprite.Position = vFXpos + optionInc * 0;
            menuSprite.Parent = m_bg;
            menuSprite.Depth = 0.5f;
            // Each line and mark gets a small random tilt within ±0.01.
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_volumeFXLine = menuSprite;

            // Mark parented to the line just built; UpdateOptions later sets its X from the
            // setting.
            menuSprite = new ScreenSprite(lineMark);
            menuSprite.Origin = optMarkTex;
            menuSprite.Scale = optMarkScale;
            menuSprite.Parent = m_option_volumeFXLine;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_volumeFXSelection = menuSprite;

            menuSprite = new ScreenSprite(lineTex);
            menuSprite.Scale = optLineScale;
            menuSprite.Position = vFXpos + optionInc * 1;
            menuSprite.Parent = m_bg;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_volumeMusicLine = menuSprite;

            menuSprite = new ScreenSprite(lineMark);
            menuSprite.Origin = optMarkTex;
            menuSprite.Scale = optMarkScale;
            menuSprite.Parent = m_option_volumeMusicLine;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_volumeMusicSelection = menuSprite;

            menuSprite = new ScreenSprite(lineTex);
            menuSprite.Scale = optLineScale;
            menuSprite.Position = vFXpos + optionInc * 4;
            menuSprite.Parent = m_bg;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_sensitivityLine = menuSprite;

            menuSprite = new ScreenSprite(lineMark);
            menuSprite.Origin = optMarkTex;
            menuSprite.Scale = optMarkScale;
            menuSprite.Parent = m_option_sensitivityLine;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_sensitivitySelection = menuSprite;

            menuSprite = new ScreenSprite(lineTex);
            menuSprite.Scale = optLineScale;
            menuSprite.Position = vFXpos + optionInc * 2;
            menuSprite.Parent = m_bg;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_vibrationLine = menuSprite;

            menuSprite = new ScreenSprite(lineMark);
            menuSprite.Origin = optMarkTex;
            menuSprite.Scale = optMarkScale;
            menuSprite.Parent = m_option_vibrationLine;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_vibrationSelection = menuSprite;

            menuSprite = new ScreenSprite(lineTex);
            menuSprite.Scale = optLineScale;
            menuSprite.Position = vFXpos + optionInc * 3;
            menuSprite.Parent = m_bg;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_brightnessLine = menuSprite;

            menuSprite = new ScreenSprite(lineMark);
            menuSprite.Origin = optMarkTex;
            menuSprite.Scale = optMarkScale;
            menuSprite.Parent = m_option_brightnessLine;
            menuSprite.Depth = 0.5f;
            menuSprite.Rotation = MathUtil.Rand(-rot, rot);
            m_modeSprites[(int)MenuMode.Options].Add(menuSprite);
            m_option_brightnessSelection = menuSprite;

            // Value texts for the toggle rows: invert on row 6, help text on row 7 and camera lock
            // on row 5, each at 0.9 of the label size.
            menuText = new ScreenText(DefaultFont, vFXpos + optionInc * 6, optText * 0.9f);
            menuText.Text.Length = 0;
            menuText.Text.Append("Invert");
            menuText.Parent = m_bg;
            m_modeText[(int)MenuMode.Options].Add(menuText);
            m_option_invertControl = menuText;
            InvertOn = "Invert";
            InvertOff = "No Invert";


            // These starting contents are replaced on the first options frame by one of the two
            // strings.
            menuText = new ScreenText(DefaultFont, vFXpos + optionInc * 7, optText * 0.9f);
            menuText.Text.Length = 0;
            menuText.Text.Append(EnabledString);
            menuText.Text.Append(DisabledString);
            menuText.Parent = m_bg;
            m_modeText[(int)MenuMode.Options].Add(menuText);
            m_option_helpText = menuText;


            menuText = new ScreenText(DefaultFont, vFXpos + optionInc * 5, optText * 0.9f);
            menuText.Text.Length = 0;
            menuText.Text.Append("Lock");
            menuText.Parent = m_bg;
            m_modeText[(int)MenuMode.Options].Add(menuText);
            m_option_cameraLock = menuText;

            CamLockOff = "Auto Forward";
            CamLockOn = "Locked";
        }

        /// <summary>
        /// Called when the menu opens. A Default profile goes straight to the creator so a first
        /// captain gets made; otherwise the picker opens with Options highlighted. The creator
        /// restarts at the name step and the open animation restarts from 0.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
            m_currentMode = (Game.Profile.Default ? MenuMode.CreateCharacter : MenuMode.SelectMode);
            m_selectedMode = (Game.Profile.Default ? MenuMode.CreateCharacter : MenuMode.Options);
            m_characterMode = CharacterCreatorMode.Name;

            m_scaleInTime = 0f;
        }

        /// <summary>
        /// Saves the profile on each close of the menu, then forces a garbage collection.
        /// </summary>
        public override void SwitchModeEnd(RunTime runTime)
        {
            Game.SaveProfile();
            System.GC.Collect();
        }

        /// <summary>
        /// Per-frame input for the active mode; one handler runs per frame. Afterwards the cursor
        /// visibility, the confirm reset on a mode change and the activation gate are updated, so
        /// handlers see m_goodActivate as computed on the previous frame.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            // With eight saved captains every row is filled, so the New Captain entry is skipped
            // while scrolling, cannot be entered and is greyed out.
            bool dataFull = Game.World.Profile.CharData.Count >= 8;
            bool hasCursor = false;

            // Go to the current mode
            MenuMode mode = m_currentMode;
            switch (m_currentMode)
            {
                // Character Create Menu
                case MenuMode.CreateCharacter:
                    {
                        // The creator is the only mode that shows the cursor.
                        hasCursor = true;
                        UpdateCharacterCreator();
                    } break;

                // Character Select Menu
                case MenuMode.LoadCharacter:
                    {
                        UpdateCharacterSelection(runTime, true);
                    } break;

                // Character Select Menu
                case MenuMode.DeleteCharacter:
                    {
                        UpdateCharacterSelection(runTime, false);
                    } break;

                // Option Config Menu
                case MenuMode.Options:
                    {
                        UpdateOptions(runTime);
                    } break;
            
                // Credits 
                case MenuMode.Credits:
                    {
                        // Back is the only way out of the credits.
                        if (Game.Controller.Use(ActionIn.Deactivate))
                        {
                            m_currentMode = MenuMode.SelectMode;
                        }
                    } break;

                // Quit Menu
                case MenuMode.Quit:
                    {
                        UpdateQuit();
                    } break;

                // Mode select menu
                case MenuMode.SelectMode:
                    {
                        // Back or Menu closes the whole menu, except while Activate is still down.
                        if (Game.Controller.Use(ActionIn.Deactivate) ||
                            Game.Controller.Use(ActionIn.Menu))
                        {
                            // cancel evil holdover
                            if (!Game.Controller.Held(ActionIn.Activate))
                                Game.Scenarios.DeactivateMenu(runTime);
                        }

                        // Scrolling moves one row and stops at either end. If the new row is New
                        // Captain and the profile is full it steps once more: up from Load (2)
                        // lands on Options (0), down from Options (0) lands on Load (2).
                        if (Game.Controller.Scroll(ActionIn.SelectUp))
                        {
                            int next = (int)m_selectedMode;
                            next -= 1;
                            next = MathUtil.Clamp(next, 0, (int)MenuMode.LastSelectableIndex);
                            if (next == (int)MenuMode.CreateCharacter)
                            {
                                if (dataFull)
                                {
                                    next--;
                                    next = MathUtil.Clamp(next, 0, (int)MenuMode.LastSelectableIndex);
                                }
                            }
                            m_selectedMode = (MenuMode)next;
                        }
                        else if (Game.Controller.Scroll(ActionIn.SelectDown))
                        {
                            int next = (int)m_selectedMode;
                            next += 1;
                            next = MathUtil.Clamp(next, 0, (int)MenuMode.LastSelectableIndex);
                            if (next == (int)MenuMode.CreateCharacter)
                            {
                                if (dataFull)
                                {
                                    next++;
                                    next = MathUtil.Clamp(next, 0, (int)MenuMode.LastSelectableIndex);
                                }
                            }
                            m_selectedMode = (MenuMode)next;
                        }
                        else if (Game.Controller.Depressed(ActionIn.Activate) && m_goodActivate)
                        {
                            // Enters the highlighted mode, except New Captain while the profile is
                            // full.
                            if (m_selectedMode != MenuMode.CreateCharacter || !dataFull)
                            {
                                m_currentMode = m_selectedMode;
                            }
                        }

                        // The highlighted row eases toward 1.2 times the base scale and takes the
                        // select colour while the others ease back. Lerping by 4 × FrameTime
                        // closes a fixed share of the gap per frame, about 6.7% at 1/60 s.
                        int menus = m_modeSelectionText.Count;
                        for (int loop = 0; loop < menus; ++loop)
                        {
                            Color c = Palette.Inactive;
                            Vector2 v = m_modesScale;
                            if (loop == (int)m_selectedMode)
                            {
                                v *= 1.2f;
                                c = Palette.SelectColor((Game.Controller.Held(ActionIn.Activate) && m_goodActivate));
                            }

                            // Checked after the selection colour, so a full profile greys New
                            // Captain even when it is highlighted.
                            if (loop == (int)MenuMode.CreateCharacter)
                            {
                                if (dataFull)
                                {
                                    c = Palette.Disabled;
                                }
                            }

                            m_modeSelectionText[loop].Scale = Vector2.Lerp(m_modeSelectionText[loop].Scale, v, 4f * runTime.FrameTime);

                            m_modeSelectionText[loop].Tint = c;
                        }
                    } break;

                // Any mode without its own case falls back to the picker.
                default:
                    {
                        m_currentMode = MenuMode.SelectMode;
                    } break;
            }

            // Cull hides the cursor outside the creator; setting the parent every frame keeps it
            // attached to the background.
            m_cursor.Cull = !hasCursor;
            m_cursor.Parent = m_bg;

            // Drops an armed load/delete confirmation whenever a handler switched screens this
            // frame.
            if (mode != m_currentMode)
            {
                m_characterManageConfirm = false;
            }

            // Updated last, so the new value takes effect next frame. Example: hold Activate for
            // 1.2 s and the gate falls at 1 s and stays false until release, so no gated
            // activation fires on that hold.
            if (!Game.Controller.Held(ActionIn.Activate))
            {
                m_goodActivate = true;
            }
            else
            {
                m_goodActivate = m_goodActivate && Game.Controller.HeldTime(ActionIn.Activate) < 1f && !Game.Controller.Held(ActionIn.Deactivate);
            }

            Game.World.DOF.LerpDOF(true, 500, 0f, 1f);
        }

        /// <summary>
        /// Rewrites the prompt every frame. Activate saves the profile and exits the game; Back
        /// returns to the picker.
        /// </summary>
        public void UpdateQuit()
        {
            m_quitText.Text.Length = 0;
            m_quitText.Text.Append("Quit Game?");

            m_quitText.Tint = Palette.SelectColor(false);

            m_quitTextDesc.Text.Length = 0;
            m_quitTextDesc.Text.Append("All cargo will be lost to the sea...");
            m_quitTextDesc.Tint = Palette.Description;

            // Saving comes before Exit so the profile is written before the game shuts down.
            if (Game.Controller.Use(ActionIn.Activate))
            {
                Game.SaveProfile();
                Game.Exit();
            }
            else if (Game.Controller.Use(ActionIn.Deactivate))
            {
                m_currentMode = MenuMode.SelectMode;
            }
        }

        /// <summary>
        /// Options screen. Left/right give a ±0.05 step that each row scales to its own range, and
        /// up/down move the highlight without wrapping. Every frame then redraws each slider mark
        /// and toggle text from Game.GameSettings.
        /// </summary>
        public void UpdateOptions(RunTime runTime)
        {
            int optionIndex = (int)m_optionMode;
            float volumeChange = 0f;
            bool togglePressed = false;
            
            // One left/right scroll yields a single ±0.05 step that every row below reuses.
            if (Game.Controller.Scroll(ActionIn.SelectRight))
            {
                volumeChange += 0.05f;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectLeft))
            {
                volumeChange -= 0.05f;
            }

            // Back takes precedence over up/down on that frame, though a left/right step still
            // applies to the current row.
            if (Game.Controller.Use(ActionIn.Deactivate))
            {
                m_currentMode = MenuMode.SelectMode;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectDown))
            {
                optionIndex++;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectUp))
            {
                optionIndex--;
            }

            // Decided from the row highlighted at the start of the frame, before the clamp below
            // applies this frame's up/down.
            if (m_optionMode == OptionMode.CameraLock ||
                m_optionMode == OptionMode.InvertControl)
            {
                if (Game.Controller.Use(ActionIn.Activate) ||
                    Game.Controller.Use(ActionIn.SelectRight) ||
                    Game.Controller.Use(ActionIn.SelectLeft))
                {
                    togglePressed = true;
                }
            }

            // Clamped rather than wrapped: up on VolumeFX and down on HelpText do nothing.
            m_optionMode = (OptionMode)MathUtil.Clamp(optionIndex, 0, ((int)OptionMode.MAX - 1));

            // highlight current option
            Vector2 scale = new Vector2(0.5f, 0.075f);
            // The selected label eases twice as fast (8 × FrameTime) toward 1.1 × size while the
            // others return to size.
            float t = runTime.FrameTime * 4f;
            Color deact = Palette.Inactive;
            // Alpha 140 of 255 dims every unselected label, slider mark and value text.
            deact.A = 140;
            for (int x = 0; x < (int)OptionMode.MAX; ++x)
            {
                if (x == (int)m_optionMode)
                {
                    m_optionsModeText[x].Tint = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate));
                    m_optionsModeText[x].Scale = Vector2.Lerp(m_optionsModeText[x].Scale, scale * 1.1f, t * 2f);
                }
                else
                {
                    m_optionsModeText[x].Tint = deact;
                    m_optionsModeText[x].Scale = Vector2.Lerp(m_optionsModeText[x].Scale, scale * 1f, t);
                }
            }

            // Option Switcheroo
            switch (m_optionMode)
            {
                // Sound and music volumes are clamped to 0–1 and pushed to Game.Sounds only when
                // the value actually changed, so idle frames do not touch the sound system.
                case OptionMode.VolumeFX:
                    {
                        float volume = Game.GameSettings.SoundVolume + volumeChange;
                        volume = MathUtil.Clamp(volume, 0f, 1f);
                        if (Game.GameSettings.SoundVolume != volume)
                        {
                            Game.GameSettings.SoundVolume = volume;
                            Game.Sounds.VolumeEffects = volume;
                        }
                    } break;
                case OptionMode.VolumeMusic:
                {
                    float volume = Game.GameSettings.MusicVolume + volumeChange;
                    volume = MathUtil.Clamp(volume, 0f, 1f);
                    if (Game.GameSettings.MusicVolume != volume)
                    {
                        Game.GameSettings.MusicVolume = volume;
                        Game.Sounds.VolumeMusic = volume;
                    }
                } break;
                // Vibration uses double the step (0.1) over 0–2, so 20 presses cover its range,
                // the same count as the 0–1 volumes.
                case OptionMode.Vibration:
                    {
                        float vibrate = Game.GameSettings.Vibration + volumeChange * 2f;
                        Game.GameSettings.Vibration = MathUtil.Clamp(vibrate, 0f, 2f);
                    }break;
                // Brightness steps 0.05 within 0.25–1.75, so 30 presses span it.
                case OptionMode.Brightness:
                    {
                        float bright = Game.GameSettings.Brightness + volumeChange;
                        Game.GameSettings.Brightness = MathUtil.Clamp(bright, 0.25f, 1.75f);
                    } break;
                case OptionMode.Sensitivity:
                    {
                        float rotRate = Game.GameSettings.Sensitivity + volumeChange;
                        Game.GameSettings.Sensitivity = MathUtil.Clamp(rotRate, 0f, 1f);
                    } break;
                case OptionMode.CameraLock:
                    {
                        // 0.05² = 0.0025 exceeds 0.001 while 0 does not, so any left/right step
                        // counts. Or-ing it with togglePressed flips the setting once even if a
                        // scroll and a Use of the same direction both fire in one frame.
                        if (volumeChange * volumeChange > 0.001f ||
                            togglePressed)
                        {
                            Game.GameSettings.CameraForwardLock = !Game.GameSettings.CameraForwardLock;
                        }
                    } break;
                case OptionMode.InvertControl:
                    {
                        if (volumeChange * volumeChange > 0.001f ||
                            togglePressed)
                        {
                            Game.GameSettings.InvertController = !Game.GameSettings.InvertController;
                        }
                    } break;
                case OptionMode.HelpText:
                    {
                        if (volumeChange * volumeChange > 0.001f ||
                            togglePressed)
                        {
                            Game.GameSettings.ShowHelpText = !Game.GameSettings.ShowHelpText;
                        }
                    }break;
            }

            // Uses Pushed here, while the labels above use Held.
            Color selectColor = Palette.SelectColor(Game.Controller.Pushed(ActionIn.Activate));

            Vector2 pos = m_option_volumeFXSelection.Position;
            // Slider marks take X as a 0–1 fraction: volume and sensitivity directly, vibration
            // halved, brightness rebased.
            pos.X = Game.GameSettings.SoundVolume;
            m_option_volumeFXSelection.Position = pos;
            // Index 0 is OptionMode.VolumeFX.
            m_option_volumeFXSelection.Tint = ((int)m_optionMode == 0) ? selectColor : deact;

            Vector2 pos2 = m_option_volumeMusicSelection.Position;
            pos2.X = Game.GameSettings.MusicVolume;
            m_option_volumeMusicSelection.Position = pos2;
            m_option_volumeMusicSelection.Tint = (m_optionMode == OptionMode.VolumeMusic) ? selectColor : deact;

            Vector2 sensitivityPos = m_option_sensitivitySelection.Position;
            sensitivityPos.X = Game.GameSettings.Sensitivity;
            m_option_sensitivitySelection.Position = sensitivityPos;
            m_option_sensitivitySelection.Tint = m_optionMode == OptionMode.Sensitivity ? selectColor : deact;

            Vector2 vibrationPos = m_option_vibrationSelection.Position;
            // 0–2 halved to 0–1; for example 1.5 gives 0.75.
            vibrationPos.X = Game.GameSettings.Vibration * 0.5f;
            m_option_vibrationSelection.Position = vibrationPos;
            m_option_vibrationSelection.Tint = m_optionMode == OptionMode.Vibration ? selectColor : deact;

            Vector2 light = m_option_brightnessSelection.Position;
            // (B − 0.25) / 1.5 maps 0.25–1.75 to 0–1; for example 1.0 gives 0.5.
            light.X = (Game.GameSettings.Brightness - 0.25f) / 1.50f;
            m_option_brightnessSelection.Position = light;
            m_option_brightnessSelection.Tint = m_optionMode == OptionMode.Brightness ? selectColor : deact;


            // Toggle texts are rebuilt from the settings every frame.
            m_option_invertControl.Text.Length = 0;
            if (Game.GameSettings.InvertController)
            {
                m_option_invertControl.Text.Append(InvertOn);
            }
            else
            {
                m_option_invertControl.Text.Append(InvertOff);
            }
            m_option_invertControl.Tint = m_optionMode == OptionMode.InvertControl ? selectColor : deact;

            m_option_cameraLock.Text.Length = 0;
            if (Game.GameSettings.CameraForwardLock)
            {
                m_option_cameraLock.Text.Append(CamLockOn);
            }
            else
            {
                m_option_cameraLock.Text.Append(CamLockOff);
            }
            m_option_cameraLock.Tint = m_optionMode == OptionMode.CameraLock ? selectColor : deact;

            m_option_helpText.Text.Length = 0;
            if (Game.GameSettings.ShowHelpText)
            {
                m_option_helpText.Text.Append(EnabledString);
            }
            else
            {
                m_option_helpText.Text.Append(DisabledString);
            }
            m_option_helpText.Tint = m_optionMode == OptionMode.HelpText ? selectColor : deact;
        }

        /// <summary>
        /// Shared by load (true) and delete (false). Each frame it clamps the highlighted captain,
        /// refills the eight rows, writes the prompt for the current state and handles a two-press
        /// Activate: the first press arms m_characterManageConfirm and the second performs the
        /// action. The captain currently in the world cannot be loaded again or deleted.
        /// </summary>
        public void UpdateCharacterSelection(RunTime runTime, bool loadIfTrueDeleteIfFalse)
        {
            ProfileData data = Game.Profile;
            int count = data.CharData.Count;

            // Clamping to count − 1 brings the index back in range after a deletion shrinks the
            // list.
            int total = count - 1;

            int x = m_characterSelected;
            if (Game.Controller.Scroll(ActionIn.SelectDown))
            {
                m_characterManageConfirm = false;
                x += 1;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectUp))
            {
                m_characterManageConfirm = false;
                x -= 1;
            }

            x = MathUtil.Clamp(x, 0, total);
            m_characterSelected = x;
            Character select = Game.Profile.CharData[m_characterSelected];
            Character current = Game.World.Player.Character;
            // Reference comparison between the profile entry and the world's player character
            // decides whether the highlighted captain is the one at sea.
            bool currentChar = select == current;
            // Starts as the active captain's name and is replaced by the highlighted row's name
            // inside the loop below.
            string name = current.Name;

            // Scroll window over eight rows: the top row shows index selected − 7 when that is
            // positive. Selected 9 gives offset 2, showing captains 2–9 with the highlight on the
            // last row; up to index 7 the offset is 0.
            int offset = MathUtil.Max(m_characterSelected - m_profileCharacterData.Count + 1, 0);
            for (int loop = 0; loop < m_profileCharacterData.Count; ++loop)
            {
                int index = offset + loop;
                m_profileCharacterData[loop].Text.Length = 0;
                // Rows past the end of the list are left with empty text here and get the Empty
                // label below.
                if (index < count)
                {
                    string n = data.CharData[index].Name;
                    m_profileCharacterData[loop].Text.Append(n);
                    
                    Color c = Palette.Inactive;
                    Vector2 s = CharSelectScale;
                    if (m_characterSelected - offset == loop)
                    {
                        s *= 1.2f;
                        name = n;
                        c = Palette.SelectColor((Game.Controller.Held(ActionIn.Activate) && m_goodActivate));
                    }

                    m_profileCharacterData[loop].Scale = Vector2.Lerp(m_profileCharacterData[loop].Scale, s, runTime.FrameTime * 4f);
                    m_profileCharacterData[loop].Tint = c;
                }
            }

            Color inactive = Palette.Inactive;
            inactive.A = 50;
            // Unused slots get a faint Empty label with alpha 50.
            for (int loop = count; loop < 8; ++loop)
            {
                m_profileCharacterData[loop].Text.Length = 0;
                m_profileCharacterData[loop].Text.Append("Empty");
                m_profileCharacterData[loop].Tint = inactive;
            }

            // Prompt wording depends on load or delete, whether the highlighted captain is the
            // active one, and whether confirmation is armed.
            m_characterManagerInfoBox.Text.Length = 0;
            if (loadIfTrueDeleteIfFalse)
            {
                if (currentChar)
                {
                    if (m_characterManageConfirm)
                    {
                        m_characterManagerInfoBox.Text.Append("Return to ");
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.AppendLine("...");
                    }
                    else
                    {
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.AppendLine(" is at sea.");
                    }
                }
                else
                {
                    if (m_characterManageConfirm)
                    {
                        Ship ship = Game.World.Player.Ship;
                        m_characterManagerInfoBox.Text.Append(ship.Spec.Name);
                        m_characterManagerInfoBox.Text.AppendLine("'s cargo will be lost.");
                        m_characterManagerInfoBox.Text.Append("Deploy ");
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.Append("?");
                    }
                    else
                    {
                        m_characterManagerInfoBox.Text.Append("Deploy ");
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.AppendLine("?");
                        m_characterManagerInfoBox.Text.Append("  The horizon awaits...");
                    }
                }
            }
            else
            {
                if (currentChar)
                {
                    m_characterManagerInfoBox.Text.Append(name);
                    m_characterManagerInfoBox.Text.AppendLine(" is at sea.");
                }
                else
                {
                    if (m_characterManageConfirm)
                    {
                        m_characterManagerInfoBox.Text.Append("Shall ");
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.AppendLine(" be forgotten?");
                        m_characterManagerInfoBox.Text.Append("  Forever?");
                    }
                    else
                    {
                        m_characterManagerInfoBox.Text.Append("Forget ");
                        m_characterManagerInfoBox.Text.Append(name);
                        m_characterManagerInfoBox.Text.AppendLine("?");
                        m_characterManagerInfoBox.Text.Append("");
                    }
                }
            }

            // The prompt takes the select colour only while a confirmation is armed.
            Color mgrTint = Palette.Inactive;
            if (m_characterManageConfirm)
            {
                mgrTint = Palette.SelectColor(Game.Controller.Held(ActionIn.Activate) && m_goodActivate);
            }

            m_characterManagerInfoBox.Tint = mgrTint;

            // Activate on the active captain only plays the rejection feedback and does not arm
            // confirmation.
            if (Game.Controller.Use(ActionIn.Activate))
            {
                if (currentChar)
                {
                    Game.Scenarios.ActivateBadButton();
                }
                else if (m_characterManageConfirm)
                {
                    // The profile is saved before the load or removal is applied.
                    Game.SaveProfile();

                    if (!currentChar)
                    {
                        if (loadIfTrueDeleteIfFalse)
                        {
                            // Load switches the world to the chosen profile index, closes the
                            // network session and hides the menu.
                            Game.World.SetProfileCharacter(Game.PropFactory, m_characterSelected);
                            Game.World.Network.CloseSession();
                            Game.Scenarios.DeactivateMenu(Game.RunTime);
                        }
                        else
                        {
                            Game.Profile.CharData.RemoveAt(m_characterSelected);
                            // Removal shifts later entries down, so the active captain's index is
                            // looked up again; with the active captain at 3, removing 1 stores 2.
                            Game.Profile.LastLoadedCharacter = Game.Profile.CharData.IndexOf(current);
                        }
                    }
                    else
                    {
                        if (loadIfTrueDeleteIfFalse)
                        {
                            Game.Scenarios.DeactivateMenu(Game.RunTime);
                        }
                    }
                }
                else
                {
                    // The first press only arms the confirmation; the prompt switches to its
                    // confirm wording next frame.
                    m_characterManageConfirm = true;
                }
            }
            else if (Game.Controller.Use(ActionIn.Deactivate))
            {
                // Back cancels an armed confirmation first; only a second Back leaves for the
                // picker.
                if (m_characterManageConfirm)
                {
                    m_characterManageConfirm = false;
                }
                else
                {
                    m_currentMode = MenuMode.SelectMode;
                }
            }
        }

        /// <summary>
        /// Replaces the creator description with five lines in the description colour; an empty
        /// string gives a blank line.
        /// </summary>
        public void CharacterInfoBox(string str1, string str2, string str3, string str4, string str5)
        {
            m_characterCreatorInfoBox.Tint = Palette.Description;
            m_characterCreatorInfoBox.Text.Length = 0;
            m_characterCreatorInfoBox.Text.AppendLine(str1);
            m_characterCreatorInfoBox.Text.AppendLine(str2);
            m_characterCreatorInfoBox.Text.AppendLine(str3);
            m_characterCreatorInfoBox.Text.AppendLine(str4);
            m_characterCreatorInfoBox.Text.AppendLine(str5);
        }
        
        /// <summary>
        /// Creator step per frame. It checks the name, runs the active step's input and sets the
        /// cursor target, then for every step eases the cursor, refreshes the faction and class
        /// texts, moves between steps on up/down and tints the active step. Confirming creates the
        /// Character, selects it in the world and closes the menu.
        /// </summary>
        public void UpdateCharacterCreator()
        {
            Vector2 pos = m_cursor.Position;
            // Base tilt from the cursor's current position; the name step adds a wobble to it.
            float rot = (pos.X - pos.Y);

            // Check to make sure name is legal
            bool legalName = true;

            // A name is illegal when it matches an existing captain ignoring case, equals
            // DefaultName, or is shorter than 3 or longer than 16 characters. It is checked before
            // this frame's keyboard result is applied, and only the confirm step reads it.
            List<Character> ch = Game.World.Profile.CharData;
            for (int loop = 0; loop < ch.Count; ++loop)
            {
                string lname = m_characterName.Text.ToString().ToLowerInvariant();
                string rname = ch[loop].Name.ToLowerInvariant();

                if (lname == rname)
                {
                    legalName = false;
                    break;
                }
            }

            if (string.Compare(m_characterName.Text.ToString(), DefaultName, System.StringComparison.OrdinalIgnoreCase) == 0 ||
                (m_characterName.Text.Length <= 2) ||
                (m_characterName.Text.Length > 16))
            {
                legalName = false;
            }

            if (m_characterMode == CharacterCreatorMode.Name)
            {
                // Name menu 
                pos = m_characterName.Position + new Vector2(0f, m_characterName.Scale.Y * 0.5f);
                // On the name step the cursor bobs: its tilt oscillates ±0.25 at 5 rad/s of game
                // time and its X shifts by the sine of a small offset scaled to the name width.
                rot += MathUtil.Sin(Game.RunTime.GameTime * 5f) * 0.25f;
                float offset = MathUtil.Sin(Game.RunTime.GameTime * 2f + MathHelper.Pi) * m_characterName.Scale.X * 0.1f;
                pos += new Vector2(MathUtil.Sin(offset), 0f);

                // Opens the on-screen keyboard only when no request is pending; the placeholder is
                // passed as an empty string so the player starts from a blank field.
                if (Game.Controller.Use(ActionIn.Activate) &&
                    m_nameResult == null)
                {
                    string stString = m_characterName.Text.ToString();
                    if (string.Compare(stString, DefaultName, System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        stString = "";
                    }

                    m_nameResult = Game.StartShowKeyboard("Captain Name", "Captain Name (3-16 characters max)", stString);
                }
                else if (m_nameResult != null &&
                         m_nameResult.IsCompleted)
                {
                    // Results under 3 characters, results under 3 after removing everything but
                    // A–Z and a–z, and any exception all fall back to DefaultName. "Jo42" strips
                    // to "Jo" and is rejected; "Red Beard" becomes "RedBeard".
                    try
                    {
                        string str = Game.GetKeyboardResult(m_nameResult, 16);
                        if (str == null ||
                            str.Length <= 2)
                        {
                            m_characterName.Text.Length = 0;
                            m_characterName.Text.Append(DefaultName);
                        }
                        else
                        {
                            str = System.Text.RegularExpressions.Regex.Replace(str, @"[^a-zA-Z]", "");
                            if (str.Length <= 2)
                            {
                                m_characterName.Text.Length = 0;
                                m_characterName.Text.Append(DefaultName);
                            }
                            else
                            {
                                m_characterName.Text.Length = 0;
                                m_characterName.Text.Append(str);
                            }
                        }
                    }
                    catch
                    {
                        m_characterName.Text.Length = 0;
                        m_characterName.Text.Append(DefaultName);
                    }

                    // Cleared after each completed request, success or not, so Activate can open
                    // the keyboard again.
                    m_nameResult = null;
                }

                CharacterInfoBox("A captain needs a name...", "", "", "", "");
            }
            else if (m_characterMode == CharacterCreatorMode.Faction)
            {
                // Faction menu
                pos = m_factionName.Position + new Vector2(0f, m_factionName.Scale.Y * 0.5f);
                Faction faction = m_characterFaction;
                if (Game.Controller.Scroll(ActionIn.SelectLeft) ||
                    Game.Controller.Scroll(ActionIn.SelectRight))
                {
                    // Left or right flips between the two factions.
                    int nextFaction = (faction == Faction.Alpha) ? (int)Faction.Beta : (int)Faction.Alpha;
                    faction = (Faction)nextFaction;
                    m_characterFaction = faction;
                }

                if (faction == Faction.Alpha)
                {
                    m_factionFlag.Texture = FlagAlpha;
                }
                else
                {
                    m_factionFlag.Texture = FlagBeta;
                }

                // Activate here advances to the class step; the flag texture for this frame is
                // already set.
                if (Game.Controller.Depressed(ActionIn.Activate))
                {
                    m_characterMode = CharacterCreatorMode.Class;
                }

                CharacterInfoBox(" Choose your flag...", "", "Two factions from a divided", "empire locked in a decades", "long armistice.");
            }
            else if (m_characterMode == CharacterCreatorMode.Class)
            {
                // Class menu
                pos = m_characterClassName.Position + new Vector2(0f, m_characterClassName.Scale.Y * 0.5f);
                int classType = (int)m_characterClass;
                if (Game.Controller.Scroll(ActionIn.SelectRight))
                {
                    classType += 1;
                }
                else if (Game.Controller.Scroll(ActionIn.SelectLeft))
                {
                    classType -= 1;
                }

                // The class index stops at 0 and 3 rather than wrapping; the switch below writes
                // the matching description.
                classType = MathUtil.Clamp(classType, 0, 3);
                m_characterClass = (Guild)classType;

                if (Game.Controller.Depressed(ActionIn.Activate))
                {
                    m_characterMode = CharacterCreatorMode.Confirm;
                }

                switch ((Guild)classType)
                {
                    case Guild.Scholar:
                        {
                            CharacterInfoBox(" Select initial occupation", "bonus:", "", " Scholars are trained", "for research and medicine.");
                        } break;
                    case Guild.Explorer:
                        {
                            CharacterInfoBox(" Select initial occupation", "bonus:", "", " Explorers are trained", "for land navigation.");
                        } break;
                    case Guild.Merchant:
                        {
                            CharacterInfoBox(" Select initial occupation", "bonus:", "", " Merchants are trained", "for trade and diplomacy.");
                        } break;
                    case Guild.Marauder:
                        {
                            CharacterInfoBox(" Select initial occupation", "bonus:", "", " Marauders are trained", "for scavenging and melee.");
                        } break;
                }

            }
            else if (m_characterMode == CharacterCreatorMode.Confirm)
            {
                // Confirm menu
                if (legalName)
                {
                    // Creation needs a legal name and the activation gate; with an illegal name
                    // the step only shows a prompt.
                    if (Game.Controller.Depressed(ActionIn.Activate) &&
                        m_goodActivate)
                    {
                        Character c = new Character(m_characterClass, m_characterName.Text.ToString(), m_characterFaction);
                        // A Default profile's captain list is emptied before the first real
                        // captain is added, and clearing the flag makes later visits open the
                        // picker.
                        if (Game.Profile.Default)
                        {
                            Game.Profile.CharData.Clear();
                            Game.Profile.Default = false;
                        }
                        Game.Profile.CharData.Add(c);
                        // The new captain is last in the list, so Count − 1 selects it.
                        Game.World.SetProfileCharacter(Game.PropFactory, Game.Profile.CharData.Count - 1);
                        Game.World.Network.CloseSession();
                        Game.Scenarios.DeactivateMenu(Game.RunTime);
                        Game.Scenarios.Hints.SwitchModeStart(Game.RunTime);
                    }

                    pos = m_characterScreenText[(int)CharacterCreatorMode.Confirm][0].Position;
                    CharacterInfoBox("Receive your charter!", "", "", "", "");
                }
                else
                {
                    CharacterInfoBox("Select a new name first!", "", "", "", "");
                }

                // On this step the cursor targets the Create text whether or not the name is
                // legal.
                pos = m_characterScreenText[(int)CharacterCreatorMode.Confirm][0].Position;
            }

            // Eases toward the target by 8 × FrameTime per frame, and the rotation likewise toward
            // rot.
            m_cursor.Position = Vector2.Lerp(m_cursor.Position, pos, Game.RunTime.FrameTime * 8f);
            m_cursor.Rotation = MathUtil.Lerp(Game.RunTime.FrameTime * 8f, m_cursor.Rotation, rot);
            m_cursor.Origin = new Vector2(0f, 1f);

            // Back leaves the creator only when the profile is not Default, so a first captain has
            // to be made.
            if (!Game.Profile.Default &&
                Game.Controller.Depressed(ActionIn.Deactivate))
            {
                m_currentMode = MenuMode.SelectMode;
            }

            m_factionName.Text.Length = 0;
            m_factionName.Text.Append((m_characterFaction == Faction.Alpha) ? "Scarlet Thrush Faction" : "Day Moon Faction");
            
            if (m_characterFaction == Faction.Alpha)
            {
                m_factionFlag.Texture = FlagAlpha;
            }
            else
            {
                m_factionFlag.Texture = FlagBeta;
            }
            m_factionFlag.Effect = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;

            // The info box moves 0.075 down per step: Y 0.25 at Name, 0.475 at Confirm.
            m_characterCreatorInfoBox.Position = new Vector2(0.55f, 0.25f + (int)m_characterMode * 0.075f);
            m_characterClassName.Text.Length = 0;
            m_characterClassName.Text.Append(m_characterClass);
            m_characterClassName.Text.Append(" Guild");

            // Step navigation runs after the step logic and is clamped to Name–Confirm without
            // wrapping.
            int next = (int)m_characterMode;
            if (Game.Controller.Scroll(ActionIn.SelectDown))
            {
                next += 1;
            }
            else if (Game.Controller.Scroll(ActionIn.SelectUp))
            {
                next -= 1;
            }

            m_characterMode = (CharacterCreatorMode)MathUtil.Clamp(next, 0, (int)CharacterCreatorMode.MAX - 1);

            // The active step's texts take the select colour; the others get the inactive colour.
            int modes = (int)CharacterCreatorMode.MAX;
            for (int loop = 0; loop < modes; ++loop)
            {
                Color c = Palette.Inactive;
                if (loop == (int)m_characterMode)
                {
                    c = Palette.SelectColor((Game.Controller.Held(ActionIn.Activate) && m_goodActivate));
                }

                int count = m_characterScreenText[loop].Count;
                for (int y = 0; y < count; ++y)
                {
                    m_characterScreenText[loop][y].Tint = c;
                }
            }
        }

        /// <summary>
        /// Animates and draws. While Paused, m_scaleInTime falls by 6 × FrameTime per frame and the
        /// menu sets Hidden when it reaches 0; otherwise it rises to 1, so each transition lasts
        /// about 1/6 second. Widgets are then drawn in two flushed passes.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            float t = runTime.FrameTime * 6f;
            float scaleIn = m_scaleInTime;
            if (Paused)
            {
                if (scaleIn - t > 0f)
                {
                    scaleIn -= t;
                }
                else
                {
                    scaleIn = 0f;
                    Hidden = true;
                }
            }
            else
            {
                if (scaleIn + t < 1f)
                {
                    scaleIn += t;
                }
                else
                {
                    scaleIn = 1f;
                }
            }
            m_scaleInTime = scaleIn;

            if (!Hidden)
            {
                // Position blends from (0.4, 0.5) at progress 0 to BGPosition at 1, and the sine
                // term bows the path sideways midway: at 0.5 the start point's X is 0.4 + 0.05 +
                // 0.5 = 0.95, giving a blended X of 0.4875.
                m_bg.Position = BGPosition * scaleIn + (1f - scaleIn) * new Microsoft.Xna.Framework.Vector2(0.4f + 0.1f * scaleIn + MathUtil.Sin(scaleIn * MathHelper.Pi) * 0.5f, 0.5f);
                // Raising progress to the 8th power keeps the background small until the end:
                // scale = BGScale × (0.2 + 0.8 × s⁸), so s = 0.5 gives about 0.203 × BGScale and s
                // = 1 gives the full BGScale.
                scaleIn *= scaleIn;
                scaleIn *= scaleIn;
                scaleIn *= scaleIn;
                m_bg.Scale = BGScale * scaleIn * 0.8f + BGScale * 0.2f;
                m_bg.Tint = new Color(1f, 1f, 1f, 1f);

                // First pass: the background at full opacity, then the current mode's texts and
                // sprites.
                renderer.Push(m_screenSprites);
                renderer.Push(m_modeText[(int)m_currentMode]);
                renderer.Push(m_modeSprites[(int)m_currentMode]);

                renderer.FlushSprites();

                // Second pass redraws the background at 10% alpha together with the cursor.
                m_bg.Tint = new Color(1f, 1f, 1f, 0.1f);

                renderer.Push(m_screenSprites);
                renderer.Push(m_cursor);

                renderer.FlushSprites();
            }
        }
    }
}
