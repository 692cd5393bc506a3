/*
 * Owns one instance of each scene type in a list indexed by the Scene enum and drives them every
 * frame. Update applies the input rules, updates each unpaused scene in enum order and then
 * animates a fade screen; Draw renders each visible scene in the same order, with the bad-input
 * and fade sprites on top. Full scenes are switched through a deque whose front is the current
 * scene. Overlays (game overlay, menu, quest, chat, spell log) open through Activate methods that
 * first close the others, so at most one of them is flagged active at a time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    public class ScenarioManager
    {
        private GameManager m_game;
        /// <summary>
        /// LAST aliases the final member, so ScenarioCount follows from it (8 here) as long as LAST
        /// is moved whenever a scene is added at the end.
        /// </summary>
        public enum Scene { GameWorld, QuestOverlay, GameOverlay, ChatOverlay, SpellLog, Hints, MainMenu, DebugOverlay, LAST = DebugOverlay };
        private const int ScenarioCount = (int)(Scene.LAST + 1);
        /// <summary>
        /// Slot i holds the scenario for (Scene)i. The typed getters below cast by slot, so each
        /// slot must keep the type InitializeScene puts there.
        /// </summary>
        private List<Scenario> m_scenarios = new List<Scenario>(ScenarioCount);

        /// <summary>
        /// Scene history with the current scene at the front. RequestScene pushes onto it and
        /// nothing in this class pops, so it grows with every switch.
        /// </summary>
        private Deque<Scene> m_sceneCall = new Deque<Scene>(ScenarioCount);

        /// <summary>
        /// One flag per overlay. The Activate/Deactivate pairs below are their only writers and
        /// check them, so a repeated call does nothing.
        /// </summary>
        private bool m_activateGameOverlay = false;
        private bool m_activateMenu = false;
        private bool m_activateQuest = false;
        private bool m_activateChat = false;
        private bool m_activateSpellLog = false;
        private bool m_activateHints = false;

        /// <summary>
        /// Fade-in screen: m_timeSinceFade drives a hold phase and then a fade phase in Update, and
        /// m_titleActive picks the title texture over the blank one.
        /// </summary>
        private ScreenSprite m_fadeInScreen = null;
        private float m_timeSinceFade = 0f;
        private Vector4 m_fadeInColor = new Vector4(1, 1, 1, 1);
        private bool m_titleActive = true;
        Handle<Texture2D> TitleTex = new Handle<Texture2D>("ui_title_cutout");
        Handle<Texture2D> BlankTex = new Handle<Texture2D>("ui_blankwhite");

        /// <summary>
        /// Bad-input flash: m_timeSinceBadbutton counts up from zero, and the sprite shows while it
        /// is under half a second.
        /// </summary>
        private ScreenSprite m_badButtonSprite = null;
        private float m_timeSinceBadbutton = 0f;

        public bool OverlayActive { get { return m_activateGameOverlay; } }
        public bool MenuActive { get { return m_activateMenu; } }
        public bool QuestActive { get { return m_activateQuest; } }
        public bool ChatActive { get { return m_activateChat; } }
        public bool LogActive { get { return m_activateSpellLog; } }
        public bool HintsActive { get { return m_activateHints; } }

        public QuestOverlay QuestOverlay
        {
            get { return (QuestOverlay)m_scenarios[(int)Scene.QuestOverlay]; }
        }

        public GameWorld GameWorld
        {
            get { return (GameWorld)m_scenarios[(int)Scene.GameWorld]; }
        }
        public GameOverlay GameOverlay
        {
            get { return (GameOverlay)m_scenarios[(int)Scene.GameOverlay]; }
        }

        public ScenarioManager(GameManager game)
        {
            m_game = game;
            // The slots are filled with nulls first because InitializeScene assigns through the
            // List indexer, which throws for any index at or past Count.
            for (int i = 0; i < ScenarioCount; ++i) m_scenarios.Add(null);

            for (int i = 0; i < ScenarioCount; ++i)
            {
                InitializeScene((Scene)i);
            }

            // The quest overlay starts paused, hidden and without controller input until
            // ActivateQuestOverlay opens it.
            PauseHidden(Scene.QuestOverlay, true, true, false);

            // Puts the main menu at the front of the scene deque, so CurrentScene has a value from
            // construction on; this also starts a title fade.
            RequestScene(Scene.MainMenu, new RunTime());

            m_fadeInScreen = new ScreenSprite(new Handle<Texture2D>("ui_title_cutout"));
            m_fadeInScreen.Scale = new Vector2(1);
            m_fadeInScreen.Tint = new Color(m_fadeInColor);
            m_fadeInScreen.Depth = 0f;

            m_timeSinceBadbutton = 0f;
            m_badButtonSprite = new ScreenSprite(new Handle<Texture2D>("ui_bad_input"));
            m_badButtonSprite.Origin = new Vector2(0.5f, 0.5f);
            m_badButtonSprite.Position = new Vector2(0.8f, 0.8f);
            m_badButtonSprite.Scale = new Vector2(0.05625f, 0.1f);
            m_badButtonSprite.Cull = true;

            // After these four calls only the hints are flagged active: activating chat runs
            // DeactivateAllOverlays, which ends the spell log, and the chat is then ended in turn.
            ActivateSpellLog(new RunTime());
            ActivateHints(new RunTime());

            ActivateChatOverlay(new RunTime());
            DeactivateChatOverlay(new RunTime());

        }
        public bool QuestOverlayActive { get { return m_activateQuest; } }

        public ChatSystem Chat { get { return (ChatSystem)m_scenarios[(int)Scene.ChatOverlay]; } }

        public HintSystem Hints { get { return (HintSystem)m_scenarios[(int)Scene.Hints]; } }

        public SpellLog SpellLog { get { return (SpellLog)m_scenarios[(int)Scene.SpellLog]; } }

        /// <summary>
        /// The three-argument form gives the scene controller input. The four-argument form is used
        /// where input must stay off, and a null slot is skipped.
        /// </summary>
        private void PauseHidden(Scene mode, bool paused, bool hidden)
        {
            PauseHidden(mode, paused, hidden, true);
        }
        private void PauseHidden(Scene mode, bool paused, bool hidden, bool controller)
        {
            Scenario scenario = m_scenarios[(int)mode];
            if (scenario != null)
            {
                m_scenarios[(int)mode].Hidden = hidden;
                m_scenarios[(int)mode].Paused = paused;
                m_scenarios[(int)mode].ControllerActive = controller;
            }
        }

        private bool OverlaysActive { get { return m_activateGameOverlay || m_activateChat || m_activateMenu || m_activateQuest; } }

        public void ActivateBadButton()
        {
            m_timeSinceBadbutton = 0f;
        }

        /// <summary>
        /// Creates the scenario for one slot. Scenes not listed here keep a null slot, which
        /// PauseHidden, Update and Draw skip.
        /// </summary>
        private void InitializeScene(Scene scene)
        {
            if (scene == Scene.MainMenu)
            {
                m_scenarios[(int)Scene.MainMenu] = new MenuScreen(m_game);
            }
            else if (scene == Scene.GameWorld)
            {
                m_scenarios[(int)Scene.GameWorld] = new GameWorld(m_game, m_game.World);
            }
            else if (scene == Scene.ChatOverlay)
            {
                m_scenarios[(int)Scene.ChatOverlay] = new ChatSystem(m_game, new Vector2(0.1f, 0.1f), new Vector2(0.4f, 0.33f), true);
            }
            else if (scene == Scene.SpellLog)
            {
                m_scenarios[(int)Scene.SpellLog] = new SpellLog(m_game, new Vector2(0.9f, 0.1f), new Vector2(0.4f, 0.42f), true);
            }
            else if (scene == Scene.GameOverlay)
            {
                m_scenarios[(int)Scene.GameOverlay] = new GameOverlay(m_game, m_game.World);
            }
            else if (scene == Scene.QuestOverlay)
            {
                m_scenarios[(int)Scene.QuestOverlay] = new QuestOverlay(m_game, m_game.World);
            }
            else if (scene == Scene.Hints)
            {
                m_scenarios[(int)Scene.Hints] = new HintSystem(m_game);
            }
            else if (scene == Scene.DebugOverlay)
            {
                m_scenarios[(int)Scene.DebugOverlay] = new DebugOverlay();
            }
        }
        public void RequestScene(Scene scene, RunTime runTime)
        {
            RequestScene(scene, runTime, false);
        }
        /// <summary>
        /// Switch order: the old scene is paused and ended, the new one is shown, started and
        /// pushed, then a fade begins and the game and quest overlays close.
        /// </summary>
        public void RequestScene(Scene scene, RunTime runTime, bool allowBackground)
        {
            Scenario scenario = m_scenarios[(int)scene];
            // If the requested scene is already current, nothing switches; only the game overlay
            // and quest overlay are closed.
            if (m_sceneCall.Count > 0)
            {
                Scene currScene = m_sceneCall.PeekFront();
                if (scene == currScene)
                {
                    if (m_activateGameOverlay)
                    {
                        DeactivateOverlay(runTime);
                    }
                    if (m_activateQuest)
                    {
                        DeactivateQuestOverlay(runTime);
                    }
                    return;
                }

                // The outgoing scene is paused, hidden and cut off from input before its
                // SwitchModeEnd runs.
                PauseHidden(currScene, true, true, false);

                m_scenarios[(int)currScene].SwitchModeEnd(runTime);

            }
            
            // Forces a full garbage collection between ending the old scene and starting the new
            // one.
            GC.Collect();
            PauseHidden(scene, false, false);
            m_scenarios[(int)scene].SwitchModeStart(runTime);
            m_sceneCall.PushFront(scene);

            // Every scene switch restarts the white title fade.
            FadeIn(new Vector4(1, 1, 1, 1), true);

            if (m_activateGameOverlay)
            {
                DeactivateOverlay(runTime);
            }
            if (m_activateQuest)
            {
                DeactivateQuestOverlay(runTime);
            }
        }
        
        /// <summary>
        /// Re-requests the scene just behind the current one by pushing it again rather than
        /// popping. For example, a front-first deque [GameWorld, MainMenu] becomes [MainMenu,
        /// GameWorld, MainMenu]. With fewer than two entries it does nothing.
        /// </summary>
        public void RequestLastScene(RunTime runTime)
        {
            if (m_sceneCall.Count >= 2)
            {
                    RequestScene(m_sceneCall.PeekFromFront(1), runTime);
            }
        }

        public Scene CurrentScene
        {
            get { return m_sceneCall.PeekFront(); }
        }

        /// <summary>
        /// Each frame is bracketed by the world's geometry update at the start and its systems
        /// update at the end.
        /// </summary>
        public void Update(RunTime runTime)
        {
            WorldUpdate.UpdateGeometryStart(Game, runTime, Game.World);

            // Example: 0.2 s after ActivateBadButton, alpha = 1 - 0.2 / 0.5 = 0.6, drawn in red;
            // from 0.5 s on, the sprite is culled.
            bool show = m_timeSinceBadbutton < 0.5f;

            m_badButtonSprite.Cull = !show;
            if (show)
            {
                float alpha = 1f - m_timeSinceBadbutton / 0.5f;
                m_badButtonSprite.Tint = new Color(1f, 0f, 0f, alpha);
                m_timeSinceBadbutton += runTime.FrameTime;

                m_badButtonSprite.Cull = false;
            }

            // The debug overlay is paused and hidden whenever m_debugActive is false.
            PauseHidden(Scene.DebugOverlay, !m_debugActive, !m_debugActive);
           
            // A connected session with no current gamer is closed before the network update runs.
            if (Game.World.Network.Connected)
            {
                var gamer = Game.World.Network.CurrentGamer;
                if (gamer == null)
                {
                    Game.World.Network.CloseSession();
                }
                else if (gamer.PlayerIndex != Game.World.Network.CurrentGamer.PlayerIndex)
                {
                    Game.World.Network.CloseSession();
                }
            }

            Game.World.Network.Update(runTime);
            
            // The game overlay action opens the overlay unless the profile is the default one. It
            // is refused with a fail vibration while the menu or quest overlay is open.
            if (!m_activateGameOverlay && !Game.Profile.Default && Game.Controller.Use(ActionIn.GameOverlay))
            {
                if (!m_activateMenu && !m_activateQuest)
                    ActivateOverlay(runTime);
                else
                    Game.Controller.VibrateFailAction();
            }
            // When the quest overlay shares the screen with the menu or game overlay, a pending
            // prompt wins and the other one closes; without a prompt, the quest overlay closes
            // instead.
            if (m_activateQuest)
            {
                if (m_activateMenu || m_activateGameOverlay)
                {
                    QuestOverlay overlay = (QuestOverlay)m_scenarios[(int)Scene.QuestOverlay];
                    if (overlay.PromptActive)
                    {
                        if (m_activateMenu)
                        {
                            DeactivateMenu(runTime);
                        }
                        else
                        {
                            DeactivateOverlay(runTime);
                        }
                    }
                    else
                    {
                        DeactivateQuestOverlay(runTime);
                    }
                }
            }

            // The menu action is refused with a vibration while the quest overlay is open.
            if (!m_activateMenu && Game.Controller.Use(ActionIn.Menu))
            {
                if(!m_activateQuest)
                ActivateMenu(runTime);
                else
                    Game.Controller.VibrateFailAction();

                
            }

            // Chat opens only when no quest, menu or game overlay is active; otherwise it
            // vibrates.
            if (!m_activateChat && Game.Controller.Use(ActionIn.Chat))
            {
                if (!m_activateQuest && !m_activateMenu && !m_activateGameOverlay)
                    ActivateChatOverlay(runTime);
                else
                    Game.Controller.VibrateFailAction();
            }

            // Presence is Customizing while the current scene is GameWorld or GameOverlay, and
            // OnlineWithPlayers for any other scene.
            if (CurrentScene == Scene.GameWorld || CurrentScene == Scene.GameOverlay)
            {
                Game.SetPresence(GameManager.PresenceMode.Customizing);
            }
            else
            {
                Game.SetPresence(GameManager.PresenceMode.OnlineWithPlayers);
            }

            // Scenes update in enum order. Controller.Paused is set from each scene's
            // ControllerActive and cleared afterwards, so the game world keeps updating without
            // input while an overlay owns the controller.
            int count = m_scenarios.Count;
            for (int i = 0; i < count; ++i)
            {
                Scenario scene = m_scenarios[i];
                if (scene != null && !scene.Paused)
                {
                    Game.Controller.Paused = !scene.ControllerActive;
                    scene.Update(runTime);
                    Game.Controller.Paused = false;
                }
            }

            // Fade has two phases: for the first 0.25 s the full color is held and the texture is
            // chosen, then alpha falls over FADETIME (4 s).
            if (m_fadeIn)
            {
                float FADETIME = 4f;
                if (m_timeSinceFade < 0.25f)
                {
                    m_timeSinceFade += runTime.FrameTime;
                    

                    m_fadeInScreen.Tint = new Color(m_fadeInColor);
                    m_fadeInScreen.Texture = m_titleActive ? TitleTex : BlankTex;
                    
                    Game.World.DOF.LerpDOF(true, 0.5f * 1000f, 0f, 100f * 10.0f / 1000.0f);
                }
                else if (m_timeSinceFade - 0.25f < FADETIME)
                {
                    m_timeSinceFade += runTime.FrameTime;

                    float time = m_timeSinceFade - 0.25f;

                    // The SmoothStep argument falls linearly from 1 at the start of the fade phase
                    // to 0 after 4 s; it is 0.5 at 2 s.
                    float alpha = MathUtil.SmoothStep((1f - time / FADETIME));
                    Vector4 col = m_fadeInColor;
                    col.W = alpha;

                    m_fadeInScreen.Tint = new Color(col);

                    m_timeSinceFade += runTime.FrameTime;

                    // The depth-of-field target follows alpha: at alpha 1 the first two arguments
                    // are 500 and 0, and at alpha 0 they are 0 and 100.
                    Game.World.DOF.LerpDOF(true, 500f * alpha, 100f * (1f - alpha), 100f * 10.0f / 1000f);
                }
                else
                {
                    // Once the fade phase is over, Draw stops pushing the fade screen until FadeIn
                    // is called again.
                    m_fadeIn = false;
                }

            }

            WorldUpdate.UpdateSystemsStart(Game, runTime, Game.World);

        }

        /// <summary>
        /// Closes any other overlay, then starts and shows the menu. The game world keeps updating
        /// and drawing but loses controller input.
        /// </summary>
        public void ActivateMenu(RunTime runTime)
        {
            if (!m_activateMenu)
            {
                DeactivateAllOverlays(runTime);

                m_scenarios[(int)Scene.MainMenu].SwitchModeStart(runTime);
                PauseHidden(Scene.MainMenu, false, false);

                m_activateMenu = true;

                PauseHidden(Scene.GameWorld, false, false, false);
            }
        }

        /// <summary>
        /// On close the menu stays visible but paused, and the game world gets controller input
        /// back.
        /// </summary>
        public void DeactivateMenu(RunTime runTime)
        {
            if (m_activateMenu)
            {
                m_scenarios[(int)Scene.MainMenu].SwitchModeEnd(runTime);
                m_activateMenu = false;

                PauseHidden(Scene.MainMenu, true, false, false);
                PauseHidden(Scene.GameWorld, false, false, true);
            }
        }

        /// <summary>
        /// Same pattern as the menu: other overlays close first, and the game world runs without
        /// input while this overlay is open.
        /// </summary>
        public void ActivateOverlay(RunTime runTime)
        {
            if (!m_activateGameOverlay)
            {
                DeactivateAllOverlays(runTime);



                m_scenarios[(int)Scene.GameOverlay].SwitchModeStart(runTime);
                PauseHidden(Scene.GameOverlay, false, false);

                m_activateGameOverlay = true;

                PauseHidden(Scene.GameWorld, false, false, false);
            }
        }
        /// <summary>
        /// On close the game overlay stays drawn but paused, and input returns to the game world.
        /// </summary>
        public void DeactivateOverlay(RunTime runTime)
        {
            if (m_activateGameOverlay)
            {
                m_scenarios[(int)Scene.GameOverlay].SwitchModeEnd(runTime);
                m_activateGameOverlay = false;

                PauseHidden(Scene.GameOverlay, true, false, false);
                PauseHidden(Scene.GameWorld, false, false, true);
            }
        }
        /// <summary>
        /// Hints are not in this list, so the hint system stays active through any overlay switch.
        /// </summary>
        private void DeactivateAllOverlays(RunTime runTime)
        {
            DeactivateOverlay(runTime);
            DeactivateMenu(runTime);
            DeactivateQuestOverlay(runTime);
            DeactivateChatOverlay(runTime);
            DeactivateSpellLog(runTime);
        }

        /// <summary>
        /// Opens the quest overlay, closing the others, before queuing the prompt; if it is already
        /// open, the prompt is only added.
        /// </summary>
        public void Prompt(RunTime runTime, string prompt)
        {
            ActivateQuestOverlay(runTime);
            ((QuestOverlay)m_scenarios[(int)Scene.QuestOverlay]).AddPrompt(prompt);
        }

        public void ActivateQuestOverlay(RunTime runTime)
        {
            if (!m_activateQuest)
            {
                DeactivateAllOverlays(runTime);

                m_scenarios[(int)Scene.QuestOverlay].SwitchModeStart(runTime);
                PauseHidden(Scene.QuestOverlay, false, false);

                m_activateQuest = true;

                PauseHidden(Scene.GameWorld, false, false, false);
            }
        }

        /// <summary>
        /// Unlike the menu and game overlay, the quest overlay is both paused and hidden on close,
        /// matching its state at construction.
        /// </summary>
        public void DeactivateQuestOverlay(RunTime runTime)
        {
            if (m_activateQuest)
            {
                m_scenarios[(int)Scene.QuestOverlay].SwitchModeEnd(runTime);
                m_activateQuest = false;

                PauseHidden(Scene.QuestOverlay, true, true, false);
                PauseHidden(Scene.GameWorld, false, false, true);
            }
        }


        /// <summary>
        /// Here the chat is unpaused and shown before SwitchModeStart, the reverse of the menu and
        /// overlay order.
        /// </summary>
        public void ActivateChatOverlay(RunTime runTime)
        {
            if (!m_activateChat)
            {
                DeactivateAllOverlays(runTime);

                PauseHidden(Scene.ChatOverlay, false, false);

                m_scenarios[(int)Scene.ChatOverlay].SwitchModeStart(runTime);
                m_activateChat = true;

                PauseHidden(Scene.GameWorld, false, false, false);
            }
        }

        /// <summary>
        /// After closing, the chat stays unpaused and visible and only loses controller input, so
        /// it keeps updating and drawing.
        /// </summary>
        public void DeactivateChatOverlay(RunTime runTime)
        {
            if (m_activateChat)
            {
                PauseHidden(Scene.ChatOverlay, false, false, false);

                m_scenarios[(int)Scene.ChatOverlay].SwitchModeEnd(runTime);
                m_activateChat = false;

                PauseHidden(Scene.GameWorld, false, false, true);

            }
        }
        /// <summary>
        /// Hints open alongside whatever else is active, because no other overlay is closed here.
        /// </summary>
        public void ActivateHints(RunTime runTime)
        {
            if (!m_activateHints)
            {
                PauseHidden(Scene.Hints, false, false);

                m_scenarios[(int)Scene.Hints].SwitchModeStart(runTime);
                m_activateHints = true;
            }
        }

        /// <summary>
        /// Opening the spell log closes the other overlays but leaves the game world's controller
        /// input unchanged.
        /// </summary>
        public void ActivateSpellLog(RunTime runTime)
        {
            if (!m_activateSpellLog)
            {
                DeactivateAllOverlays(runTime);

                PauseHidden(Scene.SpellLog, false, false);

                m_scenarios[(int)Scene.SpellLog].SwitchModeStart(runTime);
                m_activateSpellLog = true;
            }
        }
        
        /// <summary>
        /// Like the chat, the spell log keeps updating and drawing after it closes; only its
        /// controller input is turned off.
        /// </summary>
        public void DeactivateSpellLog(RunTime runTime)
        {
            if (m_activateSpellLog)
            {
                PauseHidden(Scene.SpellLog, false, false, false);

                m_scenarios[(int)Scene.SpellLog].SwitchModeEnd(runTime);
                m_activateSpellLog = false;
            }
        }

        /// <summary>
        /// Restarts the hold-then-fade sequence from zero; title chooses the title texture over the
        /// blank one for the hold phase.
        /// </summary>
        public void FadeIn(Vector4 color, bool title)
        {
            m_fadeInColor = color;
            m_timeSinceFade = 0f;
            m_fadeIn = true;
            m_titleActive = title;
        }

        public int LastDrawProcessTime;
        public int LastUpdateProcessTime;

        /// <summary>
        /// Depth of field uses the values LerpDOF set during Update. Scenes draw in enum order, so
        /// GameWorld is first and DebugOverlay last, followed by the bad-input sprite and then the
        /// fade screen on top.
        /// </summary>
        public void Draw(RunTime runTime)
        {
            Game.Renderer.DepthOfField(Game.World.DOF.DOFEnabled, Game.World.DOF.DOFNear, Game.World.DOF.DOFFar);

            int count = m_scenarios.Count;
            for (int i = 0; i < count; ++i)
            {
                Scenario scene = m_scenarios[i];
                if (scene != null&& !scene.Hidden)
                {
                    m_scenarios[i].Draw(Game.Renderer, runTime);
                }
            }

            Game.Renderer.Push(m_badButtonSprite);

            if (m_fadeIn)
            {
                Game.Renderer.Push(m_fadeInScreen);
                Game.Renderer.FlushSprites();
            }

        }
        /// <summary>
        /// Starts true, so a fade already runs from the first Update, before any FadeIn call.
        /// </summary>
        private bool m_fadeIn = true;
        private bool m_debugActive = false;
        public GameManager Game
        {
            get { return m_game; }
        }

        public void Unload()
        {

        }
    }
}
