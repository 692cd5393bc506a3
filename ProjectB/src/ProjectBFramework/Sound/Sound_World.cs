/*
 * Mixes per-frame world audio from the player ship, the camera, the environment and the current
 * town. The constructor registers sound names as string handles. UpdateSounds plays one-shot
 * sounds triggered by public flags (PlayLevelUp and DeclareArea, both cleared once played) and
 * keeps looping cues for music, sea ambience, ship wash, wind, rain and the market running,
 * recomputing their volume and pitch on each call. Several levels are smoothed across calls by a
 * frame-time lerp whose result is stored back in a field: ship speed, ambient volume, music volume
 * and splash. Positional loops are attached to Spatial fields whose positions are moved on every
 * update.
 */
using Microsoft.Xna.Framework;
using System;

namespace ProjectB
{
	public class SoundWorld
	{
		public SoundWorld(GameManager game)
		{
			m_music = game.Strings.Add("snd_music");

			m_ambientSea = game.Strings.Add("snd_ambient_sea");
			m_ambientShip = game.Strings.Add("snd_ambient_ship");
			m_wind = game.Strings.Add("snd_wind");
			m_rain = game.Strings.Add("snd_rain_loop");
			m_splashrun = game.Strings.Add("snd_splash_run");
			m_marketDay = game.Strings.Add("snd_market");
			m_declareAreaSnd = game.Strings.Add("snd_area_find");

			m_furl = game.Strings.Add("snd_furl");
			m_unfurl = game.Strings.Add("snd_unfurl");

			m_command = game.Strings.Add("snd_spell_select");
			m_levelUp = game.Strings.Add("snd_level_up");

			m_boatSplash = game.Strings.Add("snd_boat_splash");
			m_boatSplashThud = game.Strings.Add("snd_splash_thud");

			// Names numbered 1 to 12 fill slots 0 to 11; UpdateSounds indexes them by hour % 12.
			for (int i = 0; i < 12; ++i)
			{
				m_bellHour[i] = game.Strings.Add("snd_bellhour_" + (i + 1));
			}
		}

		/// <summary>
		/// Only records the request; the next UpdateSounds plays the sound once, from the camera
		/// offset by dir, and clears the flag.
		/// </summary>
		public void DeclareArea(Vector3 dir)
		{
			m_declareArea = true;
			m_declareDirection = dir;
		}

		public void UpdateSounds(RunTime runTime, GameManager game, World world)
		{
			SoundManager sounds = game.Sounds;

			if (PlayLevelUp)
			{
				sounds.PlaySound(m_levelUp, 1f);
				PlayLevelUp = false;
			}

			float envWindPct = MathUtil.Saturate(world.EnvironmentSystem.WindSpeedPercent);

			// This frame-time lerp is stored back in m_shipSpeedPersist, so sudden speed changes
			// reach the ambience gradually.
			float velPct = MathUtil.Lerp(runTime.FrameTime, m_shipSpeedPersist, MathUtil.Abs(world.Player.Ship.VelocityPercent));
			m_shipSpeedPersist = velPct;

			const float baseVolume = 0.4f;
			float vol = baseVolume;

			if (world.Player.Ship.State == ShipState.Exploring || world.Player.Ship.State == ShipState.Docked)
			{
				// Exploring or docked lowers the ambient base from 0.4 to 0.08. This vol scales
				// ambience, splashes, spray, wind and rain, but not the music.
				vol *= 0.2f;
			}

			float pitch = 0f;
			if (runTime.Animating)
			{
				// 0.2 is added to every pitch set below while the run time is animating.
				pitch = 0.2f;
			}

			Ship playerShip = world.Player.Ship;

			if (world.Player.Character.SpellCaster.SpellSelected)
			{
				sounds.PlaySound(m_command, 0.75f);
			}

			vol = MathUtil.Lerp(runTime.FrameTime, m_dampen, vol);
			m_dampen = vol;

			Vector3 shipPos = playerShip.Spatial.Position;
			Vector3 cameraPos = world.WorldCamera.Position;
			Vector3 shipSocket = shipPos - cameraPos;
			MathUtil.Normalize(ref shipSocket);

			// Height above 4 adds 0.1 per unit, capped at 1, and damage adds up to 0.25. For
			// example, Z of 9 and WeakestPercent of 0.6 give 0.5 + 0.1 = 0.6.
			float proxScales = MathUtil.Saturate((playerShip.Spatial.Position.Z - 4f) * 0.10f);
			proxScales += (1f - playerShip.WeakestPercent) * 0.25f;

			float lerpTime = runTime.FrameTime * 4f;
			// Airborne above the terrain plus the hull extent, or pitched steeply (Forward.Z
			// squared above 0.2, about 26.6 degrees), raises the level by 1 within 0 to 2 and
			// doubles the smoothing speed. The non-short-circuit | evaluates both tests.
			if (playerShip.Spatial.Position.Z > world.GetWorldHeight(playerShip.Spatial.Position) + playerShip.Spec.ExtentsUp |
				playerShip.Spatial.Forward.Z * playerShip.Spatial.Forward.Z > 0.2f)
			{
				proxScales = MathUtil.Clamp(proxScales + 1f, 0f, 2f);
				lerpTime *= 2f;
			}
			else if (world.Player.InCombat || world.Player.KnockedOut || !world.Player.Character.Tutorialed)
			{
				proxScales = 1.25f;
			}

			// A 0.25 floor is added after both branches, so the music level lies between 0.25 and
			// 2.25 before smoothing.
			proxScales += 0.25f;

			// Don't want to be interrupted.
			proxScales = MathUtil.Lerp(lerpTime, m_musicVol, proxScales);
			m_musicVol = proxScales;
			// The cue handle is kept in m_musicCue so the next line can set volume and pitch on
			// that playing cue.
			sounds.PlaySound(m_music, 100000, true, ref m_musicCue);

			sounds.SetVolumeAndPitch(m_musicCue.Cue, proxScales, pitch);

			Vector3 ambPos = cameraPos;
			ambPos.Z = world.GetSeaHeight(ref ambPos);
			Vector3 forward = ambPos;
			forward.Z = 0f;
			MathUtil.Normalize(ref forward);

			float terNear = world.GetTerrainHeight(ambPos);
			// Starting from the camera's point on the sea surface, the sample steps back 10 units
			// at a time along the horizontal direction from the world origin until the terrain
			// there lies below the sea height.
			while (terNear > ambPos.Z)
			{
				ambPos += -forward * 10f;
				ambPos.Z = world.GetSeaHeight(ref ambPos);
				terNear = world.GetTerrainHeight(ambPos);
			}
			m_sndAmbientSpatial.Position = ambPos;

			// With the ship still, no wind and vol at 0.4, this gives a volume of 0.1 and a pitch
			// of 0.4 - 4 = -3.6; wind raises the volume but lowers the pitch by up to 8.
			float vel = (velPct) * 0.25f + envWindPct * 0.5f + 0.25f;
			vel *= vol;

			sounds.SetVolumeAndPitch(m_sndAmbientSpatial, vel, vel * 4f - 4f - 8f * envWindPct + pitch);

			float splashVol = MathUtil.Clamp(MathUtil.Abs(world.Player.Ship.AccelImpulse.Z) * 0.1f, 0f, 2f);
			splashVol = MathUtil.Max(m_splashAttackPersist, splashVol);

			const float gapBetweenSplashSounds = 0.2f;

			float timeSinceSplashSound = playerShip.TimeSinceSplashSound;
			timeSinceSplashSound += runTime.FrameTime;

			// Splash sounds are spaced at least 0.2 s apart; the timer lives on the ship and is
			// written back after this block.
			if (timeSinceSplashSound > gapBetweenSplashSounds)
			{
				Vector3 worldNormal = world.GetWorldNormal(shipPos);

				// This is the fraction of the hull's upward extent that sits below the sea
				// surface, clamped to 0 to 1.
				float collisionPercentToTerrain = (world.GetSeaHeight(ref shipPos) - shipPos.Z) / playerShip.Spec.ExtentsUp;
				collisionPercentToTerrain = MathUtil.Clamp(collisionPercentToTerrain, 0f, 1f);

				float hitThud = Vector3.Dot(playerShip.AccelImpulse, worldNormal) * 0.1f;
				hitThud = MathUtil.Clamp(hitThud, 0f, 2f);

				float collision = playerShip.CollisionForce.Length();
				float collisionPercentMass = collision / playerShip.Spec.TotalMass * 0.1f;
				collisionPercentMass = MathUtil.Clamp(collisionPercentMass, 0f, 2f);

				hitThud = MathUtil.Max(hitThud, collisionPercentMass);
				hitThud = MathUtil.Max(hitThud, collisionPercentToTerrain);

				float torque = playerShip.Torque.Length();
				float torquePercentMass = torque / playerShip.Spec.TotalMass * 0.1f;
				torquePercentMass = MathUtil.Clamp(torquePercentMass, 0f, 2f);

				splashVol = MathUtil.Max(splashVol, torquePercentMass);
				splashVol = MathUtil.Max(splashVol, hitThud);

				hitThud *= 1f + envWindPct;

				// A thud takes priority over a plain splash. Rumble fires only when the level
				// exceeds 1.0: for example, a thud of 1.2 plays at 1.2*vol and leaves 0.45, which
				// vibrates with strengths 0.225 and 0.045.
				if (hitThud > 0.5f)
				{
					sounds.PlaySound(m_boatSplashThud, 0, false, playerShip.Spatial.Position, hitThud * vol);
					hitThud -= 0.75f;
					if (hitThud > 0.25f)
					{
						game.Controller.Vibrate(0.2f, 0.5f * hitThud, 0.1f * hitThud);
					}
					timeSinceSplashSound = 0f;
				}
				else if (splashVol > 0.5f)
				{
					sounds.PlaySound(m_boatSplash, 0, false, playerShip.Spatial.Position + playerShip.Spatial.Forward * 2f, splashVol * vol);
					splashVol -= 0.75f;
					if (splashVol > 0.25f)
					{
						game.Controller.Vibrate(0.2f, 0.5f * splashVol, 0.1f * splashVol);
					}
					timeSinceSplashSound = 0f;
				}
			}
			playerShip.TimeSinceSplashSound = timeSinceSplashSound;

			// The held splash level never drops below last call's level, eases toward the new
			// peak, then decays by a factor of 1 minus the frame time, so a hit fades over about a
			// second.
			splashVol = MathUtil.Max(m_splashAttackPersist, splashVol);
			splashVol = MathUtil.Lerp(runTime.FrameTime * 10f, m_splashAttackPersist, splashVol);
			m_splashAttackPersist = splashVol * (1f - runTime.FrameTime * 1f);

			// ship sound additions
			m_sndWaveSpatial.Position = shipPos;

			// Spray follows speed and wind: at full speed and full wind it adds 1.0 on top of the
			// current splash level before vol scaling.
			float spray = (velPct + 1f) * envWindPct * 0.5f;
			spray += splashVol;

			spray *= vol;

			sounds.PlaySound(m_ambientShip, 10000, true, m_sndWaveSpatial);
			sounds.PlaySound(m_splashrun, 100000, true, m_sndWaveSpatial);
			sounds.SetVolumeAndPitch(m_sndWaveSpatial, spray, pitch);

			// Put wind further in front
			m_sndWindSpatial.Position = cameraPos - world.EnvironmentSystem.WindDir * 0.25f;
			float wind = envWindPct * 0.75f + 0.25f;
			wind *= vol;
			sounds.PlaySound(m_wind, 100000, true, m_sndWindSpatial);
			// Wind pitch rises with wind strength and falls as the ship's height grows.
			sounds.SetVolumeAndPitch(m_sndWindSpatial, wind, envWindPct * 12f - shipPos.Z + pitch);

			// rain.
			Vector3 rainPos = cameraPos;
			rainPos.Z = world.GetSeaHeight(ref cameraPos);

			float rainVol = world.EnvironmentSystem.RainPower;
			rainVol *= 2f;
			rainVol *= vol;

			// After scaling by vol, rain needs a RainPower above 0.625 when vol is at its 0.4
			// base; below that the loop is stopped.
			if (rainVol > 0.5f)
			{
				m_sndRainSpatial.Position = rainPos;
				sounds.PlaySound(m_rain, 100000, true, m_sndRainSpatial);
				sounds.SetVolumeAndPitch(m_sndRainSpatial, rainVol, envWindPct * 2f - 1f + pitch);
			}
			else
			{
				sounds.StopSound(m_rain, m_sndRainSpatial, 0.5f);
			}

			m_sndDeclareSpatial.Position = cameraPos + m_declareDirection;

			if (m_declareArea)
			{
				m_declareArea = false;
				sounds.PlaySound(m_declareAreaSnd, 0, true, m_sndDeclareSpatial);
			}

			Town t = world.CurrentSector.Town;
			// The non-short-circuit & evaluates both tests. The market and bells run only in a
			// town once the tutorial is done; otherwise the market loop is stopped.
			if (t.TownSize > 0 & world.Player.Character.Tutorialed)
			{
				var townCenter = world.CurrentSector.Town.Location.WorldPosUnit - new Vector3(0.5f, 0.5f, 0f);
				// The town's X position offsets the clock, so towns at different X ring at
				// different hours. bm stays -1 unless the hour changed, and the first hour seen
				// only primes m_lastHour.
				int hour = (int)((runTime.DayTimeUnit + townCenter.X) * 24);
				int bm = -1;
				if (m_lastHour != hour)
				{
					if (m_lastHour != -1)
					{
						bm = hour % 12;
					}

					m_lastHour = hour;
				}

				var greatHall = t.GetBuilding(cameraPos, SpecificBuildings.GreatHall);
				if (greatHall != null)
				{
					Vector3 sndPos = greatHall.Spatial.Position * 0.5f + t.DockableArea.Position * 0.5f;
					m_sndMarketSpatial.Position = Vector3.Lerp(m_sndMarketSpatial.Position, sndPos, runTime.FrameTime);
					m_sndHallSpatial.Position = greatHall.Spatial.Position;
					// Market volume ranges from 0.5 to 2.0 and reaches its maximum once
					// DayIntensity is 0.5 or more.
					sounds.PlaySound(m_marketDay, 0, true, m_sndHallSpatial, 0.5f + MathUtil.Saturate(world.EnvironmentSystem.DayIntensity * 2f) * 1.5f);
					// Bells ring only on even bm and only once 30 s have passed since the last
					// ring; for example, hour 14 gives bm 2 and plays m_bellHour[2]. The timer
					// advances only while it is below the limit.
					if (m_bellHoursinceRing >= TimeBetweenRings)
					{
						if (bm >= 0 && bm % 2 == 0)
						{
							sounds.PlaySound(m_bellHour[bm], 0, true, m_sndHallSpatial, 2f);
							m_bellHoursinceRing = 0f;
						}
					}
					else
					{
						m_bellHoursinceRing += runTime.FrameTime;
					}
				}
			}
			else
			{
				sounds.StopSound(m_marketDay);
			}

			Vector2 analogLeftStick = game.Controller.AnalogL;
			if (analogLeftStick.LengthSquared() > 0.00001f)
			{
				float time = (runTime.GameTime) * 2f;
				// Time is counted in half-seconds, so a sail sound can tick at most every 0.5 s;
				// furling also requires an even tick, so it plays about once per second.
				if (time > LastQTick + 1f)
				{
					int timeTick = (int)time;
					LastQTick = timeTick;
					float percent = playerShip.SetSpeedPercent;


					bool up = analogLeftStick.Y * analogLeftStick.Y > 1e-3f;

					if (up)
					{
						// Pulling back furls only while the set speed is above zero, and pushing
						// forward unfurls only while it is below full.
						if (analogLeftStick.Y < 0f && percent >= 0.0001f && timeTick % 2 == 0)
						{
							game.Sounds.PlaySound(m_furl, 0, false, playerShip.Spatial);
							game.Controller.Vibrate(runTime.FrameTime, 0f, 0.5f);
						}
						else if (analogLeftStick.Y > 0f && percent <= 0.9999f)
						{
							game.Sounds.PlaySound(m_unfurl, 0, false, playerShip.Spatial);
							game.Controller.Vibrate(runTime.FrameTime, 0f, 0.5f);
						}
					}
				}
			}

			if (playerShip.SlamSail)
			{
				// Plays on every call for as long as SlamSail stays set.
				game.Sounds.PlaySound(m_unfurl, 0, false, playerShip.Spatial, 2f);
			}
		}

		const float TimeBetweenRings = 30f;
		Handle<string>[] m_bellHour = new Handle<string>[12];
		/// <summary>
		/// Starting at the limit lets the first eligible even hour ring at once.
		/// </summary>
		float m_bellHoursinceRing = TimeBetweenRings;

		Spatial m_sndAmbientSpatial = new Spatial();
		Spatial m_sndWindSpatial = new Spatial();
		Spatial m_sndWaveSpatial = new Spatial();
		Spatial m_sndRainSpatial = new Spatial();
		Spatial m_sndHallSpatial = new Spatial();
		Spatial m_sndMarketSpatial = new Spatial();
		Spatial m_sndDeclareSpatial = new Spatial();

		Handle<string> m_music;

		Handle<string> m_ambientSea;
		Handle<string> m_ambientShip;
		Handle<string> m_wind;
		Handle<string> m_rain;
		Handle<string> m_splashrun;
		Handle<string> m_marketDay;
		Handle<string> m_declareAreaSnd;
		public Vector3 m_declareDirection = new Vector3();

		Handle<string> m_unfurl;
		Handle<string> m_furl;

		Handle<string> m_command;

		Handle<string> m_boatSplash;
		Handle<string> m_boatSplashThud;

		Handle<string> m_levelUp;

		public bool m_declareArea = false;

		float m_dampen = 1f;
		/// <summary>
		/// -1 means no hour has been seen yet, so no bell rings on the first update.
		/// </summary>
		int m_lastHour = -1;

		public float m_splashAttackPersist = 0f;
		public float m_shipSpeedPersist = 0f;

		int LastQTick = 0;

		public float m_musicVol = 1f;
		public bool PlayLevelUp = false;

		CueHandle m_musicCue = new CueHandle();
	}
}
