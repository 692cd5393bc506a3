/*
 * Draws an animated loading screen from a thread-pool thread while other work holds locks taken
 * from a shared lock pool. QueueAndLoop marks the screen active, takes a lock from m_loadLocks,
 * and queues Loop only when no loop is already running. Loop keeps its own RunTime, steps it
 * roughly every 60 ms, runs Update and Draw, and presents the graphics device itself until no lock
 * in the pool is held. Update advances the pulse phases and keeps a connected network world
 * ticking. Draw layers wobbling slides, a vignette, a white fade-in and either a rotating loading
 * sprite or a pulsing ready sprite, with positions and sizes given as viewport fractions that
 * DrawSprite and DrawText convert to pixels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;

using System.Threading;

namespace ProjectB
{
	public class LoadScreen : GameScenario
	{
		public LoadScreen(GameManager game)
			: base(game)
		{
			m_spriteBatch = new SpriteBatch(game.GraphicsDevice);

			// Draw reads m_slides[0] and m_slides[1] directly, so both of these loads must remain.
			m_slides = new List<Texture2D>(10);
			m_slides.Add(game.Content.Load<Texture2D>("ui_load_slide_1"));
			m_slides.Add(game.Content.Load<Texture2D>("ui_load_slide_2"));

			m_vignetteSprite = game.Content.Load<Texture2D>("ui_title_cutout");
			m_texLoading = game.Content.Load<Texture2D>("ui_loadingtext");
			m_texStart = game.Content.Load<Texture2D>("ui_readytext");
			m_pulse = 0f;
			m_cycle = 0.5f;
			m_texFadeIn = game.Content.Load<Texture2D>("ui_blankwhite");
			// SwitchModeStart overwrites this with the time of the RunTime it is given, so the
			// fade-in is measured from the start of each loading run.
			m_fadeStartTime = game.RunTime.GameTime;

			// The FontGroup feeds the ScreenText, but DrawText measures and draws with
			// m_defaultFont, which is loaded from the same asset name.
			FontGroup font = new FontGroup(new Handle<SpriteFont>("fnt_def"));
			m_defaultFont = game.Content.Load<SpriteFont>("fnt_def");
			m_startupMessageTime = 15f;

			// Position and scale are viewport fractions; DrawText multiplies both by ViewportSize,
			// so this text box spans 80% of the width and 55% of the height.
			m_versionText = new ScreenText(font, new Vector2(0.1f, 0.1f), new Vector2(0.8f, 0.55f));
			m_versionText.Tint = new Color(1f, 1f, 0f, 1f);
			m_versionText.ShadowColor = new Color(0f, 0.2f, 0f, 1f);
			m_versionText.Text.Length = 0;
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");
			m_versionText.Text.AppendLine("");

			m_textSwitchTime = 0f;

			m_music = game.Strings.Add("snd_splash_run");
		}

		public override void SwitchModeStart(RunTime runTime)
		{

			// Vertical sync is off while Loop presents its own frames; SwitchModeEnd turns it back
			// on.
			Game.GraphicsDeviceManager.SynchronizeWithVerticalRetrace = false;
			m_fadeStartTime = runTime.GameTime;

			if (Game.Controller != null)
			{
				// Clears controller state so input held before the load does not carry into the
				// loading run.
				Game.Controller.ResetState();
			}

			if (Game.Sounds != null)
			{
				Game.Sounds.StopAll();
			}
		}

		public override void SwitchModeEnd(RunTime runTime)
		{
			bool sync = true;

			if (Game.Sounds != null)
			{
				Game.Sounds.StopAll();
			}

			Game.GraphicsDeviceManager.SynchronizeWithVerticalRetrace = sync;
		}

		public bool ActiveThread
		{
			get
			{
				return m_activeThread;
			}
		}

		/// <summary>
		/// needsQueue is read before the flag is set, so a call made while a loop is already
		/// running only adds another lock to the pool and does not queue a second Loop.
		/// </summary>
		public void QueueAndLoop(out LightSpinLock spinLock)
		{
			bool needsQueue = m_activeThread == false;
			m_activeThread = true;
			m_loadLocks.AquireLock(out spinLock);

			if (spinLock != null)
			{
				if (needsQueue)
				{
					ThreadPool.QueueUserWorkItem(Loop);
				}
			}
		}

		/// <summary>
		/// Runs on a thread-pool thread; the argument is ignored and exists only to match the
		/// work-item callback shape. The do-while draws at least one frame even if every lock was
		/// released before the loop starts.
		/// </summary>
		public void Loop(object nothing)
		{
			RunTime runTime = new RunTime();

			DateTime lastDate = DateTime.Now;

			SwitchModeStart(runTime);

			do
			{
				Thread.Sleep(60);

				DateTime currDate = DateTime.Now;

				TimeSpan difference = currDate.Subtract(lastDate);
				// Real elapsed time comes from DateTime.Now and is capped at 0.1 s, so a 250 ms
				// stall advances GameTime by only 0.1 s.
				float deltaSeconds = (float)difference.TotalMilliseconds / 1000.0f;

				// if going slower than 100 ms... well this should not happen.
				if (deltaSeconds > 0.1f)
				{
					deltaSeconds = 0.1f;
				}

				lastDate = currDate;

				runTime.GameTime = runTime.GameTime + deltaSeconds;
				runTime.Update(deltaSeconds);

				Update(runTime);
				Draw(Game.Renderer, runTime);

				Game.GraphicsDevice.Present();
			}
			while (m_loadLocks.IsHeld());

			SwitchModeEnd(runTime);

			// The flag is cleared after SwitchModeEnd, so a QueueAndLoop call arriving after this
			// point queues a fresh Loop.
			m_activeThread = false;

			m_loadLocks.IsHeldOrAcknowledge();
		}

		public override void Update(RunTime runTime)
		{
			// Counts down to zero without going negative; for example, 0.05 s left with a 0.1 s
			// frame gives 0.
			if (m_startupMessageTime > runTime.FrameTime)
			{
				m_startupMessageTime -= runTime.FrameTime;
			}
			else
			{
				m_startupMessageTime = 0f;
			}

			// The network only runs once it is connected with players, and the world itself is
			// stepped only after it has been generated.
			if (Game.Scenarios != null && Game.World != null && // cant check world gen complete yet, no world gened on this thread. already wait for this.
				Game.World.Network != null && Game.World.Network.ConnectedWithPlayers)
			{
				Game.World.Network.Update(runTime);

				if (Game.World.Generated)
				{
					WorldUpdate.Update(Game, Game.World, false, runTime);
				}
			}

			float dt = runTime.FrameTime;

			m_textSwitchTime += dt;

			// The pulse advances 0.5 per second and the cycle 0.25 per second; MathUtil.Cycle
			// keeps each within 0 to 1, giving periods of about 2 s and 4 s.
			m_pulse += dt * 0.5f;
			m_pulse = MathUtil.Cycle(m_pulse, 0f, 1f);

			m_cycle += dt * 0.25f;
			m_cycle = MathUtil.Cycle(m_cycle, 0f, 1f);
		}

		/// <summary>
		/// pos is a viewport fraction, scale 1 stretches the texture to fill the viewport on that
		/// axis, and origin is a fraction of the texture. For a 1280x720 viewport and a 512x256
		/// texture, scale (1,1) becomes (2.5, 2.8125).
		/// </summary>
		private static void DrawSprite(GameManager game, SpriteBatch batch, Texture2D tex,
			Vector2 pos, Vector2 scale, Vector2 origin, float rot, float depth, Color color)
		{
			float viewport_width = game.ViewportSize.X;
			float viewport_height = game.ViewportSize.Y;

			pos.X = pos.X * viewport_width;
			pos.Y = pos.Y * viewport_height;

			viewport_width = viewport_width / tex.Width;
			viewport_height = viewport_height / tex.Height;

			scale.X = scale.X * viewport_width;
			scale.Y = scale.Y * viewport_height;

			origin.X = origin.X * tex.Width;
			origin.Y = origin.Y * tex.Height;

			batch.Draw(tex,
			   pos,
			   null,
			   color,
			   rot,
			   origin,
			   scale,
			   Microsoft.Xna.Framework.Graphics.SpriteEffects.None,
			   depth
			   );
		}

		/// <summary>
		/// The box size divided by the measured text size gives the scaling. With Proportional set,
		/// X is lowered to Y only when X is larger, so text is never stretched wider than tall. The
		/// size is re-measured only when RecalculateSize is set; otherwise the cached TextSize is
		/// reused.
		/// </summary>
		private static void DrawText(GameManager game, SpriteBatch batch, SpriteFont font, ScreenText st)
		{
			bool proportional = st.Proportional;
			var text = st.Text;
			Vector2 size;
			if (st.RecalculateSize)
			{
				size = font.MeasureString(text);// DO THIS ONLY ONCE PER FRAME!
				st.TextSize = size;
			}
			else
			{
				size = st.TextSize;
			}

			Vector2 viewportSize = game.ViewportSize;
			Vector2 scale = st.Scale * viewportSize;

			Vector2 scaling = scale / size;

			if (proportional && scaling.X > scaling.Y)
			{
				scaling.X = scaling.Y;
			}

			Vector2 origin = new Vector2();
			if (st.Center)
			{
				origin.X = size.X * 0.5f;
				origin.Y = size.Y * 0.5f;
			}
			else if (st.Right)
			{
				origin.X = size.X;
			}

			Vector2 pos = st.Position * viewportSize;

			if (st.Shadow)
			{
				Color shadow = st.ShadowColor;
				shadow.A = st.Tint.A;

				Vector2 offset = new Vector2();
				offset.X = 1f;
				offset.Y = 1f;

				// The shadow sits 1 pixel down and right with a slightly larger depth, so under
				// BackToFront sorting it is drawn behind the main text, and it shares the tint's
				// alpha so both fade together.
				batch.DrawString(font, text, pos + offset, shadow, st.Rotation, origin, scaling, st.Effect, st.Depth + 0.0002f);
			}

			batch.DrawString(font, text, pos, st.Tint, st.Rotation, origin, scaling, st.Effect, st.Depth);
		}

		public override void Draw(Renderer renderer, RunTime runTime)
		{
			// loading screen effects ... swirl and vignette
			m_spriteBatch.Begin(SpriteSortMode.BackToFront,
								BlendState.NonPremultiplied,
								SamplerState.AnisotropicClamp,
								DepthStencilState.None,
								RasterizerState.CullNone);

			Vector2 pos = new Vector2();
			Vector2 scale = new Vector2();
			Vector2 origin = new Vector2();

			scale.X = 1f;
			scale.Y = 1f;

			float tTex = 5f;
			float time = tTex * runTime.GameTime;

			Vector2 tWobble = new Vector2();
			// Two slow sines per axis shift the slides off centre by at most about 0.027 of the
			// width and 0.014 of the height.
			tWobble.X = MathUtil.Sin(time * 0.01f) * 0.025f + MathUtil.Sin(time * 0.1f + 1f) * 0.002f;
			tWobble.Y = MathUtil.Sin(time * 0.02f) * 0.0125f + MathUtil.Sin(time * 0.2f + 2f) * 0.0015f;

			pos.X = 0.5f;
			pos.Y = 0.5f;

			pos += tWobble;

			Vector2 scalar = new Vector2(); // CUTOUT BACKGROUND
			scalar.X = 1f;
			scalar.Y = 1f;

			scale.X = 1f;
			scale.Y = 1f;

			float f = MathUtil.Saturate(MathUtil.FastSin(runTime.GameTime * 0.333f));
			float f2 = MathUtil.Saturate(f);

			// f2 keeps the saturated sine, while f is remapped to 0 below 0.25, rising to 1 at
			// 0.75 and above; for example, a sine of 0.5 gives f 0.5.
			f = MathUtil.Saturate((f - 0.25f) * 2f);

			Vector4 cLines = new Vector4(f * (1f - f * 0.1f), f2 * f, f2 * f, 1f);
			// Depths 0.99, 0.98 and 0.97 stack the back slide, the fading front slide and the
			// full-screen vignette behind all other sprites.
			DrawSprite(Game, m_spriteBatch, m_slides[1], pos, scalar, new Vector2(0.5f, 0.5f), 0f, 0.99f, new Color(1f, 1f, 1f, 1f));
			DrawSprite(Game, m_spriteBatch, m_slides[0], pos, scalar, new Vector2(0.5f, 0.5f), 0f, 0.98f, new Color(1f, f2, f2, f));

			DrawSprite(Game, m_spriteBatch, m_vignetteSprite, origin, scale, new Vector2(0f, 0f), 0f, 0.97f, new Color(1f, 1f, 1f, 1f));

			Vector2 scale_Default = new Vector2(0.1f, 80f / 900f);
			origin.X = 0.5f;
			scale.X = 45.0f / 2000f;
			scale.Y = 40f / 1000f;
			pos.X = 0.4f;
			pos.Y = 0.75f;

			pos.X = 0.6f;

			float fadeTime = (float)(runTime.GameTime - m_fadeStartTime);
			// The white overlay starts opaque and fades out over 2 s: alpha is squared, so at 1 s
			// it is 0.25 and at 2 s it is gone. Depth 0 puts it in front of everything.
			float fadeAlpha = (2f - fadeTime) * 0.5f;
			fadeAlpha = MathUtil.Saturate(fadeAlpha);
			if (fadeAlpha > 0.001f)
			{
				pos.X = 0.0f;
				pos.Y = 0.0f;
				scale.X = 1f;
				scale.Y = 1f;
				origin.X = 0f;
				origin.Y = 0f;
				DrawSprite(Game, m_spriteBatch, m_texFadeIn, pos, scale, origin, 0f, 0.0f, new Color(1f,1f,1f, fadeAlpha * fadeAlpha));
			}

			if (Game.Status != GameManager.GameStatus.UnconfirmedPlayerIndex &&
				Game.Status != GameManager.GameStatus.IntializingUnconfirmed )
			{
				float delay = 10f;
				// Over 10 s the squared fade falls from 1 to 0 and is then remapped into 0.15 to
				// 1. The rotation angle is fadeTime*5*(1-lower*0.8): at 2 s, lower is 0.694,
				// giving about 4.45 radians.
				fadeAlpha = (delay - fadeTime) / delay;
				fadeAlpha = MathUtil.Saturate(fadeAlpha);
				fadeAlpha *= fadeAlpha;

				pos.X = 0.5f;
				pos.Y = 0.875f - 0.0375f;
				scale.X = 0.046125002f;
				scale.Y = 41f/ 500f;
				origin.X = 0.5f;
				origin.Y = 0.5f;

				fadeAlpha = fadeAlpha * 0.85f + 0.15f;

				float lower = fadeAlpha;

				fadeAlpha = MathUtil.Saturate(fadeAlpha);

				// slow down later, a lot ...

				float rotSpeed = fadeTime * 5f * (1f - lower * 0.8f);

				Vector4 cLoad = cLines * 0.2f;
				cLoad.W = fadeAlpha * 0.2f;
				DrawSprite(Game, m_spriteBatch, m_texLoading, pos, scale, origin, rotSpeed, 0.25f, new Color(cLoad));

				// The echo sprite trails the main one by m_pulse*0.5 radians, and its alpha is
				// scaled by (1-p)*p, which peaks at 0.25 when p is 0.5.
				cLoad.W = cLoad.W * ((1f - m_pulse) * (m_pulse));
				DrawSprite(Game, m_spriteBatch, m_texLoading, pos, scale, origin, rotSpeed - m_pulse * 0.5f, 0.25f, new Color(cLoad));
			}
			else
			{
				pos.X = 0.5f;
				pos.Y = 0.85f;
				// The pulsing copy grows from 1x to 1.2x of the default size with alpha
				// (1-p)*p*0.5, which peaks at 0.125. Its depth of 0.249 keeps it just in front of
				// the steady copy at 0.25.
				scale = Vector2.Lerp(scale_Default, scale_Default * 1.2f, m_pulse);
				origin.X = 0.5f;
				origin.Y = 0.5f;

				Vector4 cMsg = cLines * 0.5f;
				cMsg.W = (1f - m_pulse) * m_pulse * 0.5f;
				DrawSprite(Game, m_spriteBatch, m_texStart, pos, scale, origin, 0f, 0.249f, new Color(cMsg));
				scale = scale_Default;
				cMsg.W = 0.3f;
				DrawSprite(Game, m_spriteBatch, m_texStart, pos, scale, origin, 0f, 0.25f, new Color(cMsg));
			}

			DrawText(Game, m_spriteBatch, m_defaultFont, m_versionText);

			m_spriteBatch.End();

			m_spriteBatch.Begin(SpriteSortMode.BackToFront,
								BlendState.NonPremultiplied,
								SamplerState.AnisotropicClamp,
								DepthStencilState.None,
								RasterizerState.CullNone);
			m_spriteBatch.End();
		}

		/// <summary>
		/// Loop keeps drawing while any lock from this pool is held; QueueAndLoop adds one lock per
		/// call.
		/// </summary>
		private LightSpinLockPool m_loadLocks = new LightSpinLockPool();
		bool m_activeThread;

		SpriteBatch m_spriteBatch;

		List<Texture2D> m_slides;
		Texture2D m_vignetteSprite;
		Texture2D m_texLoading;
		Texture2D m_texStart;
		float m_cycle;
		float m_pulse;
		Texture2D m_texFadeIn;

		double m_fadeStartTime;

		float m_startupMessageTime;
		SpriteFont m_defaultFont;

		ScreenText m_versionText;
		float m_textSwitchTime;

		Handle<string> m_music;
	}
}
