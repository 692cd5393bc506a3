/*
 * Runs the game's top-level loop on the XNA Game base. The constructor sets the graphics mode,
 * asset database, run time and default profile. Initialize builds the renderer, controller,
 * overlays and load screen, then queues InitializeGame on the thread pool to load assets and build
 * the world. Status is the state shared between that worker and the game thread: the worker
 * finishes by setting UnconfirmedPlayerIndex. Update then waits for a master controller, asks for
 * a storage device, loads and saves the profile, and StartGame switches to Started. Until then
 * Update and Draw drive the load screen, and afterwards ScenarioManager.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using System.Threading;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace ProjectB
{
    public class GameManager : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Values that the Update state machine switches on. Loading is set first in the
        /// constructor and can be set again through QueueLoadScreenEvent.
        /// </summary>
        public enum GameStatus
        {
            Started,
            InitializingApplication,
            IntializingUnconfirmed,
            UnconfirmedPlayerIndex,
            RequestDevice,
            Loading
        }
        /// <summary>
        /// Written both by the game thread and by the InitializeGame worker, and read by Update and
        /// Draw on every frame.
        /// </summary>
        public GameStatus Status { get; set; }

        public GameSettings GameSettings { get; set; }

        // The XNA framework's graphical system.
        private GraphicsDeviceManager m_graphics;
        // The game's renderer.
        private Renderer m_renderer;

        private AssetDB m_assetDB;

        /// <summary>
        /// Order matters here. StringManager goes into the AssetDB first because SoundManager and
        /// PropManager are later built from Strings. Profile receives defaults before any load.
        /// </summary>
        public GameManager()
        {
            Status = GameStatus.Loading;

            Content.RootDirectory = "Content";
            m_graphics = new GraphicsDeviceManager(this);
            bool synchronize = true;
            // With a variable time step, Update runs once per frame. The 10 ms TargetElapsedTime
            // only takes effect if IsFixedTimeStep is turned on.
            bool fixedTimeStep = false;
            this.IsFixedTimeStep = fixedTimeStep;
            TargetElapsedTime = new TimeSpan(0, 0, 0, 0, 10);
            // Requests a 1280x720 back buffer synced to vertical retrace, with a 24-bit depth
            // buffer and no multisampling.
            m_graphics.PreferredBackBufferHeight = 720;
            m_graphics.PreferredBackBufferWidth = 1280;
            m_graphics.SynchronizeWithVerticalRetrace = synchronize;
            m_graphics.PreferMultiSampling = false;
            m_graphics.PreferredDepthStencilFormat = DepthFormat.Depth24;
            // Create the AssetDB and main assets.
            m_assetDB = new AssetDB();
            this.AssetDB.Set(new StringManager());

            m_runTime = new RunTime();

            // The Guide, SignedInGamer and presence calls further down depend on this gamer
            // services component being registered.
            Components.Add(
                new GamerServicesComponent(this));
            GameSettings = new GameSettings();
            Status = GameStatus.InitializingApplication;
            m_loadScreen = null;
            m_hiResTimeDelta = false;
            MathUtil.PerlinPrecompute();
            Profile = new ProfileData();
            Profile.SetDefault();
        }

        public GraphicsDeviceManager GraphicsDeviceManager
        {
            get
            {
                return m_graphics;
            }
        }

        public AssetDB AssetDB
        {
            get
            {
                return m_assetDB;
            }
        }

        public StringManager Strings
        {
            get
            {
                return this.AssetDB.Strings;
            }
        }

        public Renderer Renderer
        {
            get
            {
                return m_renderer;
            }
        }

        public ShaderManager Shaders
        {
            get
            {
                return this.AssetDB.Shaders;
            }
        }

        public TextureManager Textures
        {
            get
            {
                return this.AssetDB.Textures;
            }
        }

        public FontManager Fonts
        {
            get
            {
                return this.AssetDB.Fonts;
            }
        }

        public MaterialManager Materials
        {
            get
            {
                return this.AssetDB.Materials;
            }
        }

        public ParticleManager Particles
        {
            get
            {
                return this.AssetDB.Particles;
            }
        }

        public ModelManager Models
        {
            get
            {
                return this.AssetDB.Models;
            }
        }

        public PropManager Props
        {
            get
            {
                return this.AssetDB.Props;
            }
        }

        public PropFactory PropFactory
        {
            get
            {
                return m_propFactory;
            }
        }


        private PropFactory m_propFactory;

        public AssetManager Assets
        {
            get
            {
                return m_assetManager;
            }
        }

        public SaveFileManager GameSaves
        {
            get
            {
                return m_saveFileManager;
            }
        }

        public ScenarioManager Scenarios
        {
            get
            {
                return m_scenarioManager;
            }
        }

        public World World
        {
            get
            {
                return m_world;
            }
        }

        private LoadScreen m_loadScreen;
        public MessageOverlay MessageOverlayLeft;
        public MessageOverlay MessageOverlayRight;
        public MessageOverlay MessageDebug;

        public RunTime RunTime
        {
            get
            {
                return m_runTime;
            }
        }

        public void SetSync(long ticks)
        {
            m_runTime.SetSyncTime(ticks);
        }

        public void EditTimeSync(long ticks)
        {
            m_runTime.EditSyncTime(ticks);
        }

        public Microsoft.Xna.Framework.Graphics.Viewport StandardViewport
        {
            get
            {
                return this.Renderer.StandardViewport;
            }
        }


        private AssetManager m_assetManager;
        private BufferFactory m_bufferFactory;
        private SoundManager m_soundManager;
        private GameControls m_masterController;
        private SaveFileManager m_saveFileManager;
        private ScenarioManager m_scenarioManager;
        private World m_world;
        private RunTime m_runTime;
        public GameTime GameTime;

        public ProfileData Profile;

        public BufferFactory Buffers
        {
            get
            {
                return m_bufferFactory;
            }
        }

        public SoundManager Sounds
        {
            get
            {
                return m_soundManager;
            }
        }

        public GameControls Controller
        {
            get
            {
                return m_masterController;
            }
        }

        private bool m_hiResTimeDelta;

        /// <summary>
        /// Runs on the game thread before the first Update. Everything that Update and Draw use
        /// without a null check is created here: the renderer, controller, the three overlays and
        /// the load screen. The rest is left to InitializeGame, so the load screen can be shown in
        /// the meantime.
        /// </summary>
        protected override void Initialize()
        {
            // The viewport covers the full preferred back buffer, 1280x720 as set in the
            // constructor.
            Microsoft.Xna.Framework.Graphics.Viewport viewport =
                new Microsoft.Xna.Framework.Graphics.Viewport(
                         0, 0,
                         m_graphics.PreferredBackBufferWidth,
                         m_graphics.PreferredBackBufferHeight);

            m_bufferFactory = new BufferFactory(m_graphics);
            m_renderer = new Renderer(m_graphics, viewport, Buffers, AssetDB);
            MathUtil.RandSeed((uint)System.DateTime.Now.Millisecond);

            m_masterController = new GameControls();

            MathUtil.RandSeed((uint)new Random().Next());
            Status = GameStatus.InitializingApplication;
            MessageOverlayRight = new MessageOverlay(Palette.Font, Vector2.Zero, false, 0.65f, false);
                MessageOverlayLeft = new MessageOverlay(Palette.Font, Vector2.Zero, true, 0.65f, false);
                MessageDebug = new MessageOverlay(Palette.Font, new Vector2(0, 0.5f), true, 0.65f, false);
            
            // The load screen is started, updated once and drawn once right away, before the
            // loader thread is queued.
            m_loadScreen = new LoadScreen(this);
            m_loadScreen.SwitchModeStart(m_runTime);
            m_loadScreen.Update(m_runTime);
            m_loadScreen.Draw(null, m_runTime);

            m_soundManager = new SoundManager(Strings);

            // Caps the pool at 64 worker and 4 completion-port threads, then queues
            // InitializeGame. From this point the asset managers, PropFactory, AssetManager,
            // GameSaves, World and Scenarios stay null until the worker sets them. This is why
            // RequestDeviceSelector and the Loading branch of Update check GameSaves for null.
            ThreadPool.SetMaxThreads(64, 4);
            ThreadPool.QueueUserWorkItem(this.InitializeGame);

            // If base initialization throws, the game leaves through this class's Exit. That Exit
            // only saves and closes the network when a World already exists.
            try
            {
                base.Initialize();
            }
            catch
            {
                Exit();
            }
            // Replaces the device default with solid fill, culling of counter-clockwise faces and
            // multisample antialiasing.
            RasterizerState raster = new RasterizerState();
            raster.CullMode = CullMode.CullCounterClockwiseFace;
            raster.DepthBias = 0;
            raster.FillMode = FillMode.Solid;
            raster.MultiSampleAntiAlias = true;
            GraphicsDevice.RasterizerState = raster;


            GamerServicesDispatcher.WindowHandle = Window.Handle;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Managers are registered in dependency order. PropFactory
        /// reads Props and Models, and DebugPrims needs PropFactory. AssetManager takes
        /// AssetDB.GetAssetList(), so it must come after every Set and before the asset_def and
        /// asset_all lists are loaded.
        /// </summary>
        private void InitializeGame(object empty)
        {
            this.AssetDB.Set(new ShaderManager(Content));
            this.AssetDB.Set(new TextureManager(Content));
            this.AssetDB.Set(new CubeMapManager(Content));
            this.AssetDB.Set(new FontManager(Content));

            this.AssetDB.Set(new MaterialManager(Content));
            this.AssetDB.Set(new ParticleManager(Content));
            this.AssetDB.Set(new ModelManager(Content));
            this.AssetDB.Set(new PropManager(this.Strings, Content));
            m_propFactory = new PropFactory(this.Props, this.Models);


            DebugPrims.Initialize(PropFactory);

            m_assetManager = new AssetManager(Content);
            m_assetManager.AddAssetTypes(AssetDB.GetAssetList());
            m_assetManager.Load("asset_def");
            m_assetManager.Load("asset_all");

            m_saveFileManager = new SaveFileManager();

            System.GC.Collect();

            Status = GameStatus.InitializingApplication;

            // Reseeds the shared random generator from an FNV hash of the current tick count's
            // decimal text before the world is built.
            uint packed = MathUtil.FNV(DateTime.Now.Ticks.ToString());
            MathUtil.RandSeed(packed);

            // World and ScenarioManager are created only while no ScenarioManager exists, so a
            // later run of this method does not replace them.
            if (m_scenarioManager == null)
            {
                m_world = new World(this, this.Profile);
                m_scenarioManager = new ScenarioManager(this);
                this.World.InitializeWorld(this);

                // The sync time given to RunTime is the current local time plus two hours, in
                // ticks.
                DateTime t1 = DateTime.Now;
                t1 = t1.AddHours(2);
                SetSync(t1.Ticks);

                this.Scenarios.RequestScene(ScenarioManager.Scene.GameWorld, m_runTime);
            }
            // Set last, this tells the game thread that loading is finished. Update then starts
            // polling for the master controller.
            Status = GameStatus.UnconfirmedPlayerIndex;
        }


        /// <summary>
        /// LoadContent will be called once per game and is the place to load all of your content.
        /// </summary>
        protected override void LoadContent()
        {
        }

        /// <summary>
        /// Calls to this method are dropped unless DEBUG is defined, and its body does nothing.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public void DebugMessage(string str)
        {
        }

        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            // Gamer services are pumped and the base components updated before any Guide state is
            // read this frame.
            GamerServicesDispatcher.Update();
            base.Update(gameTime);

            this.GameTime = gameTime;
            float maxElapse = 0.1f;
            // RunTime advances on every frame and is told whether the game has Started. The rest
            // of this frame reads its FrameTime.
            m_runTime.Update(gameTime, maxElapse, Status == GameStatus.Started);

            Palette.UpdateColor(m_runTime.FrameTime);

            if (MessageOverlayRight != null)
            {
                MessageOverlayRight.Update(m_runTime);
            }
            if (MessageOverlayLeft != null)
            {
                MessageOverlayLeft.Update(m_runTime);
            }
            if (Sounds != null)
            {
                Sounds.Update();
            }
            // The controller is updated before the state machine, so PollForMasterController sees
            // this frame's input.
            this.UpdateController();
            if (Status == GameStatus.Started)
            {
                this.Scenarios.Update(m_runTime);
            }
            else if (Status == GameStatus.UnconfirmedPlayerIndex)
            {
                // Waits until the guide is closed and a master controller is chosen. It then
                // copies the gamer tag into the player, "Unknown" when no Live gamer matches, and
                // moves to RequestDevice.
                if (!GuideIsVisible && Controller.PollForMasterController())
                {
                    this.World.Player.GamerTag = ProfileGamerTag;
                    RequestDeviceSelector(false);
                }
            }
            else if (Status == GameStatus.RequestDevice)
            {
                // Any open network session is closed while a storage device is being chosen.
                if (this.World != null && this.World.Network.Connected)
                {
                    this.World.Network.CloseSession();
                }

                GameSaves.Update();
                // Acts only once the save manager's request is no longer active. With a usable
                // device it loads the profile, writes it back, opens the menu for a default
                // profile and tries StartGame. Without one it shows the selector again. If
                // StartGame finds the load screen thread still active, Status stays RequestDevice
                // and this branch runs again next frame.
                if (!GameSaves.Active())
                {
                    if (GameSaves.DeviceOK)
                    {
                        LoadProfile();
                        SaveProfile();
                        if (Profile.Default)
                        {
                            Scenarios.ActivateMenu(m_runTime);
                        }
                        StartGame();
                    }
                    else
                    {
                        RequestDeviceSelector(false);
                    }
                }
            }
            else if (Status == GameStatus.Loading)
            {
                if (GameSaves != null)
                {
                    GameSaves.Update();
                }
                SetPresence(PresenceMode.Loading);
            }
            // Every frame before Started reports the loading presence and advances the load
            // screen.
            if (Status != GameStatus.Started)
            {
                SetPresence(PresenceMode.Loading);
                m_loadScreen.Update(m_runTime);
            }

            // During initialization the game thread sleeps 1 ms per frame, yielding time to the
            // loader thread.
            if (Status == GameStatus.InitializingApplication ||
                Status == GameStatus.IntializingUnconfirmed)
            {
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Does nothing while the load screen's thread is active, so callers must try again later.
        /// Otherwise it ends the load screen, loads the profile's last character into the world,
        /// and only then sets Started.
        /// </summary>
        public void StartGame()
        {
            if (!m_loadScreen.ActiveThread)
            {
                m_loadScreen.SwitchModeEnd(m_runTime);
                this.World.SetProfileCharacter(this.PropFactory, this.Profile.LastLoadedCharacter, true);
                this.Status = GameStatus.Started;
            }
        }

        /// <summary>
        /// While the guide is open or the window is inactive, input is cleared and not read. If the
        /// master controller has disconnected, state is cleared and a new master is polled for.
        /// </summary>
        public void UpdateController()
        {
            bool active = this.IsActive;

            if (GuideIsVisible ||
                !active)
            {
                Controller.ResetState();
                return;
            }
            Controller.VibrateIntensity = this.GameSettings.Vibration;
            Controller.Update(m_runTime);
            if (!Controller.MasterConnected)
            {
                Controller.ResetState();
                Controller.PollForMasterController();
            }
        }

        /// <summary>
        /// Does nothing until GameSaves exists and reports a usable device. After loading, it
        /// applies the stored music and effect volumes to SoundManager.
        /// </summary>
        public void LoadProfile()
        {
            if (GameSaves != null && GameSaves.DeviceOK)
            {
                GameSaves.LoadProfile(GameSettings, Profile);
                Sounds.VolumeMusic = GameSettings.MusicVolume;
                Sounds.VolumeEffects = GameSettings.SoundVolume;
            }
        }
        public void SaveProfile()
        {
            if (GameSaves != null && GameSaves.DeviceOK)
            {
                GameSaves.SaveProfile(GameSettings, Profile);
            }
        }
        /// <summary>
        /// Sets the requested status before queuing on the load screen, then hands the caller the
        /// LightSpinLock filled in by QueueAndLoop.
        /// </summary>
        public LightSpinLock QueueLoadScreenEvent(GameStatus status)
        {
            Status = status;
            LightSpinLock ev;
            m_loadScreen.QueueAndLoop(out ev);
            return ev;
        }

        public enum PresenceMode
        {
            Loading,
            Customizing,
            Online,
            OnlineWithPlayers
        }

        /// <summary>
        /// Maps each PresenceMode to a fixed GamerPresenceMode value, with a fallback for any other
        /// input. It writes only to signed-in gamers whose presence differs, so calling it every
        /// frame from Update leaves unchanged presences alone.
        /// </summary>
        public void SetPresence(PresenceMode presenceMode)
        {
            GamerPresenceMode gpm = (GamerPresenceMode)38;
            switch (presenceMode)
            {
                case PresenceMode.Loading: gpm = (GamerPresenceMode)47;
                    break;
                case PresenceMode.Customizing: gpm = (GamerPresenceMode)52;
                    break;
                case PresenceMode.Online: gpm = (GamerPresenceMode)15;
                    break;
                case PresenceMode.OnlineWithPlayers: gpm = (GamerPresenceMode)6;
                    break;
                default: break;
            }
            foreach(SignedInGamer gamer in Gamer.SignedInGamers)
            {
                if (gamer.Presence.PresenceMode != gpm)
                {
                    gamer.Presence.PresenceMode = gpm;
                }
            }
        }

        /// <summary>
        /// Non-blocking half of keyboard input. It opens the keyboard for the master controller and
        /// returns the handle to pass to GetKeyboardResult later.
        /// </summary>
        public IAsyncResult StartShowKeyboard(string title, string description, string defaultText)
        {
            PlayerIndex idx = PlayerIndex.One;
            idx = Controller.Master;
            return Microsoft.Xna.Framework.GamerServices.Guide.BeginShowKeyboardInput(idx, title, description, defaultText, null, null);
        }

        /// <summary>
        /// Returns null while result is null or not yet completed, or when ending the input throws.
        /// Otherwise it returns the text cut to maxChars, so "Wanderer1" with maxChars 8 becomes
        /// "Wanderer".
        /// </summary>
        public string GetKeyboardResult(IAsyncResult result, int maxChars)
        {
            string text = null;
            if (result != null && result.IsCompleted)
            {
                try
                {
                    text = Microsoft.Xna.Framework.GamerServices.Guide.EndShowKeyboardInput(result);
                    if (text != null && text.Length > maxChars)
                    {
                        text = text.Substring(0, maxChars);
                    }
                    GamerServicesDispatcher.Update();
                }
                catch { }
            }
            return text;
        }

        /// <summary>
        /// Blocks the calling thread, pumping gamer services about every millisecond until input
        /// completes. Returns an empty string if opening the keyboard yields null or throws before
        /// the text is read. Longer text is cut to maxChars.
        /// </summary>
        public string ShowKeyboard(string title, string description, string defaultText, int maxChars)
        {
            string ret = "";

            PlayerIndex idx = PlayerIndex.One;
            idx = Controller.Master;
            IAsyncResult result = null;

            try
            {
                result = Microsoft.Xna.Framework.GamerServices.Guide.BeginShowKeyboardInput(idx, title, description, defaultText, null, null);

                if (result != null)
                {
                    while (!result.IsCompleted)
                    {
                        GamerServicesDispatcher.Update();
                        System.Threading.Thread.Sleep(1);
                    }
                    ret = Microsoft.Xna.Framework.GamerServices.Guide.EndShowKeyboardInput(result);
                    if (ret != null && ret.Length > maxChars)
                    {
                        ret = ret.Substring(0, maxChars);
                    }
                    GamerServicesDispatcher.Update();
                }
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// Acts only in trial mode. A current Live gamer allowed to purchase content sees the
        /// marketplace, and anyone else gets a sign-in prompt. Gamer services exceptions are
        /// swallowed.
        /// </summary>
        public void ShowMarketplace()
        {
            if (IsTrialMode)
            {
                try
                {
                    SignedInGamer gamer = CurrentGamer;
                    if (gamer != null && gamer.Privileges.AllowPurchaseContent)
                    {
                        Guide.ShowMarketplace(Controller.Master);
                    }
                    else
                    {
                        Guide.ShowSignIn(1, true);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The first signed-in gamer on the master controller's player index who is also signed in
        /// to Live. A locally signed-in gamer is skipped, and the result is null when there is no
        /// match or the lookup throws.
        /// </summary>
        public SignedInGamer CurrentGamer
        {
            get
            {
                try
                {
                    if (Gamer.SignedInGamers != null)
                    {
                        for (int i = 0; i < Gamer.SignedInGamers.Count; ++i)
                        {
                            SignedInGamer g = Gamer.SignedInGamers[i];
                            if (g != null && g.PlayerIndex == Controller.Master &&
                                g.IsSignedInToLive)
                            {
                                return g;
                            }
                        }
                    }
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// True only for a current Live gamer allowed online sessions. In every other case it calls
        /// SignedInOrSignIn, which may open sign-in, and returns false even when that call reports
        /// a gamer.
        /// </summary>
        public bool CheckSessionPriviledgeOrSignIn()
        {
            try
            {
                SignedInGamer gamer = CurrentGamer;

                if (gamer != null && gamer.Privileges.AllowOnlineSessions)
                {
                    return true;
                }
                SignedInOrSignIn();
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// Returns true when CurrentGamer exists. Otherwise it opens sign-in for one pane and
        /// online profiles only, unless the guide is already showing, and returns false.
        /// </summary>
        public bool SignedInOrSignIn()
        {
            try
            {
                SignedInGamer gamer = CurrentGamer;

                if (gamer == null)
                {
                    if (!Microsoft.Xna.Framework.GamerServices.Guide.IsVisible)
                    {
                        Guide.ShowSignIn(1, true);
                    }
                }
                else
                {
                    return true;
                }
            }
            catch (Exception)
            { }

            return false;
        }

        /// <summary>
        /// Falls back to "Unknown" when there is no current Live gamer or the lookup throws.
        /// </summary>
        public string ProfileGamerTag
        {
            get
            {
                try
                {
                    SignedInGamer gamer = CurrentGamer;

                    if (gamer != null)
                    {
                        return gamer.Gamertag;
                    }
                }
                catch { }
                return "Unknown";
            }
        }

        /// <summary>
        /// The invite screen opens only when the session privilege check passes. When it fails,
        /// that check has already prompted sign-in.
        /// </summary>
        public void ShowInvite()
        {
            try
            {
                if (CheckSessionPriviledgeOrSignIn())
                {
                    Guide.ShowGameInvite(Controller.Master, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing until the loader thread has created GameSaves. Otherwise it sets
        /// RequestDevice, optionally restarts the load screen and asks for the device selector on
        /// the master controller. Update then waits on GameSaves.Active().
        /// </summary>
        public void RequestDeviceSelector(bool loadScreen)
        {
            if (GameSaves != null)
            {
                Status = GameStatus.RequestDevice;
                if (loadScreen)
                {
                    m_loadScreen.SwitchModeStart(m_runTime);
                }
                GameSaves.RequestSelector(this, m_masterController.Master);
            }
        }

        /// <summary>
        /// When a World has been built, the profile is saved and the network session closed before
        /// the base class ends the game.
        /// </summary>
        public void Exit()
        {
            if (World != null)
            {
                SaveProfile();
                this.World.Network.CloseSession();
            }
            base.Exit();
        }

        /// <summary>
        /// Render
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            // Scenarios are drawn only after Started. Before that, Draw blocks until the load
            // screen's thread is inactive and then draws the load screen. Overlays are drawn in
            // both cases, before FlushBuffers.
            if (Status == GameStatus.Started &&
                Scenarios != null)
            {
                this.Scenarios.Draw(m_runTime);
            }
            else
            {
                while (m_loadScreen.ActiveThread)
                {
                    Thread.Sleep(10);
                }
                if (Status == GameStatus.InitializingApplication ||
                    Status == GameStatus.IntializingUnconfirmed)
                {
                    Thread.Sleep(1);
                }
                m_loadScreen.Draw(this.Renderer, m_runTime);
            }
            MessageOverlayRight.Draw(this.Renderer, m_runTime);
            MessageOverlayLeft.Draw(this.Renderer, m_runTime);
            MessageDebug.Draw(this.Renderer, m_runTime);

            this.Renderer.FlushBuffers();
        }

        /// <summary>
        /// Size of the device's current viewport, for example (1280, 720) with the back buffer
        /// requested in the constructor.
        /// </summary>
        public Vector2 ViewportSize
        {
            get
            {
                Microsoft.Xna.Framework.Graphics.Viewport viewport = GraphicsDevice.Viewport;
                return new Vector2((float)viewport.Width, (float)GraphicsDevice.Viewport.Height);
            }
        }


        public bool GuideIsVisible
        {
            get
            {
                return Microsoft.Xna.Framework.GamerServices.Guide.IsVisible;
            }
        }


        public bool IsTrialMode
        {
            get
            {
                return Microsoft.Xna.Framework.GamerServices.Guide.IsTrialMode;
            }
        }

    }
}
