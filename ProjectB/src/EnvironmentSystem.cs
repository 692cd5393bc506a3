/*
 * Samples a tiling weather texture along a moving, looping path offset by the player's world
 * position, blends it toward override values when enabled, and derives rain, fog, overcast, wind
 * and the sky, fog, ambient and light colours from it in Update. Update ends with UpdateCelestial,
 * which turns year, moon and day time units plus the location into sun and moon directions,
 * compass vectors and a galaxy rotation, storing the cycle values the colour methods read on the
 * next call. UpdateParticles reads RainPower and the wind direction set by Update to place and
 * spawn rain or snow particles.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
	/// <summary>
	/// Computes weather and day cycle changes over time.
	/// </summary>
	public class EnvironmentSystem
	{
		/// <summary>
		/// Side length of the pressure grid; WorldSystemCount is its square (256 at width 16) and
		/// sizes m_pressure.
		/// </summary>
		public static int WorldSystemWidth = 16;
		public static int WorldSystemCount = WorldSystemWidth * WorldSystemWidth;
		public static float WorldSystemWidthInvF = 1.0f / WorldSystemWidth;


		/// <summary>
		/// Static, and normalized in place by each EnvironmentSystem constructor, so after any
		/// construction it is unit length for every instance.
		/// </summary>
		static public Vector3 WorldUp = new Vector3(0, 0.1f, 0.9f);
		public const float MaxWindKMPH = 80;
		/// <summary>
		/// Used by WindSpeedPercent to map km/h into 0..1: 40 km/h gives 0.5.
		/// </summary>
		public const float MaxWindKMPHINV = 1.0f / MaxWindKMPH;

		// Calculated values
		private float m_sunCycle;
		private float m_sunriseCycle;
		private float m_nightCycle;
		private float m_moonCycle;
		private Vector3 m_sunDir;
		private Vector3 m_moonDir;
		private Quaternion m_galaxyRot;
		private float[] m_pressure;
		private Vector3 m_windDir;
		private float m_windSpeed;
		private float m_beaufortScale;
		private float m_windAnimateTime;

		private Vector4 m_skyColor;
		private Vector4 m_skyLight;
		private Vector4 m_fogColor;
		private Vector4 m_ambientLight;

		static public readonly Handle<Texture2D> WeatherTexture = new Handle<Texture2D>("tb_weather");
		public bool IsSnowing;
		public bool IsRaining;
		public float RainPower = 0.0f;
		public float OvercastPower = 0.0f;
		public float OvercastPowerLight = 0.0f;

		private bool m_wasIndoors;
		private float m_foginess;
		private float m_timeSinceParticleSpawn;



		/// <summary>
		/// Orientation of the world, built from the normalized world up direction.
		/// </summary>
		public Quaternion WorldOrientation;

		TextureSampler m_weatherSampler;

		public EnvironmentSystem( GameManager game )
		{
			OverCastColor = new Vector4(0.75f, 0.7f, 0.75f, 1.0f);
			ClearDayColor = new Vector4(1, 1, 1, 1);
			OverCastAmbient = new Vector4( 0.25f, 0.2f, 0.25f, 1.0f);
			ClearDayAmbient = new Vector4(0.15f, 0.15f, 0.15f, 1.0f);
			NightAmbient = new Vector4(0.1f, 0.075f, 0.15f, 1.0f);
			SunriseAmbient = new Vector4(0.15f, 0.1f, 0.05f, 1.0f);
			OverCastLight = new Vector4(0.725f, 0.7f, 0.75f, 1.0f);
			ClearDayLight = new Vector4(1, 1, 1, 1);
			MoonLight = new Vector4(0.1f, 0.2f, 0.4f, 1.0f);
			MoonColor = new Vector4(1, 1, 1, 1);
			MoonRiseColor = new Vector4(1, 1, 0.50f, 1);
			SunriseLight = new Vector4(1.0f, 0.5f, 0.2f, 1);
			PolarisDir = new Vector3();
			SolarisDir = new Vector3();
			TrueNorth = new Vector3();
			TrueSouth = new Vector3();
			TrueEast = new Vector3();
			TrueWest = new Vector3();

			Wind = new Vector3(0.707f, 0.707f, 0);
			m_overrideWeather = new Vector4();
			m_weatherSampler = new TextureSampler(game.AssetDB, WeatherTexture);
			// WorldUp is normalized before the cross product and worldRight afterwards, so
			// CreateRotation receives unit-length axes.
			MathUtil.Normalize(ref WorldUp);
			var worldRight = Vector3.Cross(WorldUp, Vector3.UnitY);
			MathUtil.Normalize(ref worldRight);
			WorldOrientation = MathUtil.CreateRotation(ref worldRight, WorldUp);


			m_pressure = new float[WorldSystemCount];
			m_windDir = new Vector3();
			m_windSpeed = 0;
			m_beaufortScale = 0;
			m_windAnimateTime = 0;
			m_sunCycle = 0;
			m_sunriseCycle = 0;
			m_nightCycle = 0;
			m_moonCycle = 0;
			m_sunDir = new Vector3(1, 0, 1);
			m_moonDir = new Vector3(1, 0, 1);
			m_galaxyRot = Quaternion.Identity;

			m_skyColor = ClearDayColor;
			m_skyLight = ClearDayLight;
			m_fogColor = ClearDayLight;
			m_ambientLight = ClearDayAmbient;
			m_weatherSpatial = new Spatial();
			m_foginess = 1.0f;
			IsSnowing = false;
			IsRaining = false;
			RainPower = 0;
			OvercastPower = 0;
			// Starting as indoors means the first UpdateParticles call can never take the indoor
			// removal branch.
			m_wasIndoors = true;
			m_weatherColor = new Vector4();
			m_weatherPos = new Vector3();
		}

		public Vector4 OverCastColor;
		public Vector4 ClearDayColor;

		public Vector4 OverCastAmbient;
		public Vector4 ClearDayAmbient;
		public Vector4 NightAmbient;
		public Vector4 SunriseAmbient;

		public Vector4 OverCastLight;
		public Vector4 ClearDayLight;
		public Vector4 MoonLight;
		public Vector4 MoonColor;
		public Vector4 MoonRiseColor;
		public Vector4 SunriseLight;

		public Vector3 PolarisDir;
		public Vector3 SolarisDir;

		public Vector3 TrueNorth;
		public Vector3 TrueSouth;
		public Vector3 TrueEast;
		public Vector3 TrueWest;

		public Vector3 Wind;

		/// <summary>
		/// Pressure is computed on demand from tiled Perlin noise at (x, y) with a tile argument of
		/// 4.
		/// </summary>
		public float GetPressure(float x, float y)
		{
			return MathUtil.PerlinTile(x, y, 4);
		}

		public Vector3 WindDir { get { return m_windDir; } }

		public float WindSpeedKMPH { get { return m_windSpeed; } }
		public float BeaufortScale { get { return m_beaufortScale; } }
		public float WindSpeedPercent { get { return m_windSpeed * MaxWindKMPHINV; } }
		public float WindAnimateTime { get { return m_windAnimateTime; } }
		public Vector3 SunRelativeDirection { get { return m_sunDir; } }
		public Vector3 MoonRelativeDirection { get { return m_moonDir; } }
		public Quaternion GalaxyRot { get { return m_galaxyRot; } }

		public Vector4 SkyColor { get { return m_skyColor; } }
		public Vector4 FogColor { get { return m_fogColor; } }
		public Vector4 SkyLight { get { return m_skyLight; } }
		public Vector4 AmbientLight { get { return m_ambientLight; } }

		/// <summary>
		/// Weighted sum of squared channels; the weights add to 1, so white sky light gives 1.0 and
		/// (0.5, 0.5, 0.5) gives 0.25.
		/// </summary>
		public float LightIntensity { get { return (m_skyLight.X * m_skyLight.X * 0.15f + m_skyLight.Y * m_skyLight.Y * 0.6f + m_skyLight.Z * m_skyLight.Z * 0.25f); } }

		public float NightCycle { get { return m_nightCycle; } }
		public float SunriseCycle { get { return m_sunriseCycle; } }
		public float MoonCycle { get { return m_moonCycle; } }

		public Vector4 GetWeatherColor()
		{
			var overcast = Vector4.Lerp(ClearDayColor, OverCastColor, OvercastPowerLight);
			// sunKissing stays 0 until the sun and moon directions are within about 4 degrees (dot
			// 0.9975) and reaches 1 when they coincide; a dot of 0.99875 gives 0.5. It tints the
			// colour toward (0.5, 0.25, 0.1).
			var sunKissing = MathUtil.Saturate((Vector3.Dot(m_moonDir, m_sunDir) - 0.9975f) * 400.0f);
			overcast = Vector4.Lerp(overcast, overcast * new Vector4(0.5f, 0.25f, 0.1f, 1), sunKissing);
			// m_skyLight here is the value stored by the previous Update, because Update calls
			// this before GetLight refreshes m_skyLight.
			return overcast * m_skyLight;
		}

		public float DayIntensity
		{
			get
			{
				// Maps cycle s to 1-(1-s)^4, which rises quickly from 0: s=0.5 gives 0.9375, s=0
				// gives 0, s=1 gives 1.
				float d = (1 - m_sunCycle);
				d *= d;
				d = 1 - d * d;
				return d;
			}
		}

		public float NightIntensity
		{
			get
			{
				// Same curve as DayIntensity, applied to m_nightCycle.
				float d = (1 - m_nightCycle);
				d *= d;
				d = 1 - d * d;
				return d;
			}
		}

		public Vector4 GetAmbientColor()
		{
			var nightIntensity = NightIntensity;
			var nightAmbient = Vector4.Lerp(SunriseAmbient, NightAmbient, nightIntensity);

			var dayIntensity = DayIntensity;
			var dayColor = Vector4.Lerp(SunriseAmbient, ClearDayAmbient, dayIntensity);
			var sunKissing = MathUtil.Saturate((Vector3.Dot(m_moonDir, m_sunDir) - 0.9975f) * 400.0f);
			dayColor = Vector4.Lerp(dayColor, dayColor * new Vector4(0.5f, 0.25f, 0.1f, 1), sunKissing);

			// Both blends are computed, but only one is returned: any positive sun cycle, meaning
			// sun altitude above -0.05, selects the day colour.
			if (m_sunCycle > 0)
			{
				return dayColor;
			}
			else
			{
				return nightAmbient;
			}
		}

		public Vector4 GetFogColor()
		{
			return GetWeatherColor();		
		}

		public Vector4 GetMoonLight()
		{
			// The dot is negated, so this tint applies when the moon is nearly opposite the sun,
			// within the same 4-degree window used elsewhere.
			var sunKissing = MathUtil.Saturate((-Vector3.Dot(m_moonDir, m_sunDir) - 0.9975f) * 400.0f);
			var fMoonLight = Vector4.Lerp(MoonLight, MoonLight * new Vector4(0.5f, 0.2f, 0.1f, 1), sunKissing);
			// Strength runs from 0.5 at moonCycle 0 up to 1 at 0.1 and above; 0.05 gives 0.75.
			// Full day intensity then cuts the light to 10%.
			var moonStrength = MathUtil.Saturate(m_moonCycle * 10) * 0.5f + 0.5f;
			fMoonLight *= moonStrength;
			fMoonLight *= (1 - DayIntensity * 0.9f);
			// Alpha is reset because the scalar multiplications above also scaled W.
			fMoonLight.W = 1;

			return fMoonLight;
		}
		public Vector4 GetMoonColor()
		{
			var res = Vector4.Lerp(MoonRiseColor, MoonColor, m_moonCycle);
			// W is scaled as well, so alpha falls to 0.25 at full day intensity.
			res *= (1 - DayIntensity * 0.75f);
			return res;
		}

		public Vector4 GetLight()
		{
			// Darken the light when the moon is in a very similar direction as the sun.
			var sunKissing = MathUtil.Saturate((Vector3.Dot(m_moonDir, m_sunDir) - 0.9975f) * 400.0f);
			var overcast = Vector4.Lerp(ClearDayLight, OverCastLight, OvercastPowerLight);
			// Removes a quarter of green and half of blue: the default (1, 0.5, 0.2) becomes (1,
			// 0.375, 0.1), the sunrise tint under heavy overcast.
			var sunriseSaturated = Vector4.Clamp(SunriseLight - (SunriseLight) * new Vector4(0, 0.25f, 0.5f, 0), Vector4.Zero, Vector4.One);
			var sunrise = Vector4.Lerp(SunriseLight, sunriseSaturated, OvercastPowerLight);
			var moon = GetMoonLight();

			float nightIntensity = NightIntensity;
			var baseColors = sunrise;
			// Night and day blends both start from the sunrise colour, so near the horizon, where
			// both intensities are near 0, the light is the sunrise tint.
			var nightLight = Vector4.Lerp(baseColors, moon, nightIntensity);

			float dayIntensity = DayIntensity;
			var dayLight = Vector4.Lerp(baseColors, overcast, dayIntensity);
			dayLight = Vector4.Lerp(dayLight, dayLight * new Vector4(0.25f, 0.1f, 0.05f, 1), sunKissing);

			if (m_sunCycle > 0)
			{
				return dayLight;
			}
			else
			{
				return nightLight;
			}

		}

		/// <summary>
		/// Clamps the current light to 0..1 and replaces alpha with OvercastPower, so cloud opacity
		/// follows weather instability; GetLight is recomputed on every access.
		/// </summary>
		public Vector4 CloudColor
		{
			get
			{
				var cloudLight = GetLight();
				var nCloudLight = cloudLight;
				MathUtil.Saturate(ref nCloudLight);
				nCloudLight.W = OvercastPower;
				return nCloudLight;
			}
		}

		public float Foginess { get { return m_foginess; } }

		public Vector2 WeatherPos(float cycleTime)
		{
			// Circle of radius 1 that also drifts +1 in x per full cycle: t=0 gives (1, 0.5) and
			// t=0.25 gives (0.25, 1.5). Update samples the weather texture along this path, so the
			// pattern loops while sliding across the map.
			float xPos = MathUtil.Cos(cycleTime * MathUtil.TwoPi) + cycleTime;
			float yPos = MathUtil.Sin(cycleTime * MathUtil.TwoPi) + 0.5f;
			return new Vector2(xPos, yPos);
		}

		private Vector4 m_overrideWeather;
		private float m_overrideTime;
		private float m_overrideTimePassed;
		public void OverrideWeatherValues(float time, float rain, float clouds, float fog)
		{
			// Packed as clouds, fog, rain to match how Update reads weather.X, .Y and .Z. The
			// blend timer is not reset here; only switching OverrideWeather on resets it.
			m_overrideWeather = new Vector4(clouds, fog, rain, 0);
			m_overrideTime = time;
		}
		private bool m_overrideWeatherEnable = false;
		public bool OverrideWeather
		{
			get { return m_overrideWeatherEnable; }
			set
			{
				// Only a false-to-true change restarts the blend at zero; setting true while
				// already on keeps the current progress.
				if (m_overrideWeatherEnable != value)
				{
					m_overrideWeatherEnable = value;
					if (value)
					{
						m_overrideTimePassed = 0;
					}
				}
			}
		}

		private Vector4 m_weatherColor;
		private Vector3 m_weatherPos;
		public void Update(RunTime time, WorldLocation loc)
		{
			// Generate weather
			var ft = time.FrameTime;

			var cW = loc.WorldPosUnit;
			// Y is flipped to 1-Y before being used as the texture offset, and m_weatherPos keeps
			// the flipped value.
			cW.Y = (1.0f - cW.Y);
			m_weatherPos = cW;

			var fullCycle = (float)time.WeatherTimeUnit;
			var weatherPos = WeatherPos(fullCycle);
			var gPos = new Vector3(weatherPos.X, weatherPos.Y, 0) + cW;

			// Compute direction using the next few seconds worth of movement!
			var nextPos = WeatherPos(fullCycle + 0.01f) - weatherPos;
			var wind = new Vector3(-nextPos.X, nextPos.Y, 0);
			MathUtil.Normalize(ref wind);

			// Channels are read as X clouds, Y fog, Z rain.
			var weather = m_weatherSampler.SampleLinear(gPos.X, gPos.Y);

			// Theortically would invoke less instructions without the branch, but it isn't worth the math
			if (m_overrideWeatherEnable)
			{
				var timePassed = m_overrideTimePassed + ft;
				// The epsilon keeps a zero override time from dividing by zero, so time 0 jumps
				// straight to the override values; a 4 s time at 60 fps reaches full override
				// after 240 frames.
				var lerpAmount = MathUtil.Saturate(timePassed / (m_overrideTime + 0.0001f));
				weather = Vector4.Lerp(weather, m_overrideWeather, lerpAmount);
				m_overrideTimePassed = timePassed;
			}

			m_weatherColor = weather;

			// Compute current weather state
			var rain = MathUtil.Saturate(weather.Z);
			RainPower = rain;

			// Average of rain and clouds; it drives wind speed below.
			var overcast = rain * 0.5f + weather.X * 0.5f;

			// Night raises fog by up to 25%: fog 0.4 and rain 0.4 at full night give (0.4 + 0.1) *
			// 1.25 = 0.625.
			var foginess = MathUtil.Saturate((weather.Y + rain * 0.25f) * (1 + NightCycle * 0.25f));
			m_foginess = foginess;

			// Rain only counts above 0.5 and fog above about 0.71 because their squares are
			// offset, while clouds count from zero. Rain 0.8 with clouds 0.5 gives max(0.39, 0.25)
			// = 0.39.
			var weatherInstability = MathUtil.Max(MathUtil.Saturate(rain * rain - 0.25f), MathUtil.Saturate(foginess * foginess - 0.5f));
			weatherInstability = MathUtil.Max(weatherInstability, weather.X * weather.X);

			OvercastPower = weatherInstability;
			// Light overcast begins only once instability passes 0.5 and reaches 1 at instability
			// 1: 0.75 gives 0.5, and 0.39 gives 0.
			OvercastPowerLight = MathUtil.Saturate((weatherInstability - 0.5f) * 2);

			// These colour calls read the OvercastPowerLight set just above, while the sun and
			// moon directions still hold last frame's values because UpdateCelestial runs at the
			// end.
			m_skyColor = GetWeatherColor();
			m_ambientLight = GetAmbientColor();
			m_fogColor = GetFogColor();
			m_fogColor.W = foginess;
			m_skyLight = GetLight();


			// Never below 1 km/h and capped at 80: overcast 0.5 gives 41 km/h.
			var windSpeed = overcast * MaxWindKMPH + 1;
			windSpeed = MathUtil.Min(MaxWindKMPH, windSpeed);



			// 41 km/h gives 6.15, and calm air bottoms out at 0.5.
			var beaufortScale = MathUtil.Max(windSpeed * 0.15f, 0.5f);
			m_beaufortScale = beaufortScale;

			m_windAnimateTime += (beaufortScale + 1) * ft * 0.1f;
			// Wrapping by 1000 keeps the accumulated animation time bounded.
			if (m_windAnimateTime > 1000.0f)
			{
				m_windAnimateTime -= 1000.0f;
			}

			m_windSpeed = windSpeed; // KMPH
			m_windDir = wind;
			Wind = wind * windSpeed;



			// Reset only by UpdateParticles when it spawns, so this counts time since the last
			// spawn across frames.
			m_timeSinceParticleSpawn += ft;

			UpdateCelestial(time, loc);
		}

		private Spatial m_weatherSpatial;
		public void UpdateParticles( RunTime time, ParticleController particleController, Spatial spatial, bool isSnow, bool isIndoors )
		{
			// Rain power above 0.25 counts as weather, and isSnow picks snow or rain; otherwise
			// both flags are false.
			bool isWeather = RainPower > 0.25f;
			IsSnowing = isWeather ? isSnow : false;
			IsRaining = isWeather && !isSnow;


			if (!m_wasIndoors)
			{
				// Remove the weather effects when we go indoors.
				if (isIndoors)
				{
					particleController.RemoveParticles(FXHelper.ParticleSnowFar);
					particleController.RemoveParticles(FXHelper.ParticleRainFar);
				}
			}
			// Tracking the previous state makes the removal happen once, on the outdoor-to-indoor
			// transition.
			m_wasIndoors = isIndoors;

			if (!isIndoors)
			{
				// Position the weather effects in front of the player, upwind.
				var forwardPos = spatial.Forward;
				// Zeroing Z keeps the 10-unit forward offset horizontal.
				forwardPos.Z = 0;
				m_weatherSpatial.Position = spatial.Position + forwardPos * 10 - m_windDir * 5;
				m_weatherSpatial.Rotation = MathUtil.CreateRotation(ref m_windDir, Vector3.UnitZ);
			}

			// Spawns at most once per 2 seconds of frame time accumulated by Update.
			if (isWeather && m_timeSinceParticleSpawn > 2.0f)
			{
				Handle<ParticleType> handle;
				if (isSnow)
				{
					if (isIndoors)
					{
						handle = FXHelper.ParticleSnowFar;
					}
					else
					{
						handle = FXHelper.ParticleSnow;
					}
				}
				else
				{
					if (isIndoors)
					{
						handle = FXHelper.ParticleRainFar;
					}
					else
					{
						handle = FXHelper.ParticleRain;
					}
				}

				// Alpha rises from 0.625 at the 0.25 weather threshold to 1 at full rain power.
				var preColor = new Vector4(1,1,1,MathUtil.Saturate(RainPower * 0.5f + 0.5f));
				particleController.CreateParticle(handle, m_weatherSpatial, 1, preColor);
				m_timeSinceParticleSpawn = 0;
			}
		}

		private void UpdateCelestial(RunTime runTime, WorldLocation worldLoc)
		{
			// 365.24 days per true year.
			float year = (float)runTime.YearTimeUnit;

			// 27.321661 days per revolution around earth.
			float moonTime = (float)runTime.MoonTimeUnit;

			// 23h 56m 4.1s per true day.
			float dayTime = (float)runTime.DayTimeUnit;


			var origin = new Vector3(0, 0, 0);


			// The sun sits on a yearly circle in the XZ plane. The sun direction is its negation,
			// so subtracting from origin and scaling by 1000 only flip it before normalizing.
			var ydonorth = year * MathUtil.TwoPi;
			var ydorigin = new Vector3(MathUtil.Sin(ydonorth), 0, MathUtil.Cos(ydonorth)) * 15.0f;
			var dayOff = moonTime * MathUtil.TwoPi;
			// The moon orbit is tilted by giving Y a fifth of the Z swing before normalizing.
			var moon = new Vector3(MathUtil.Sin(dayOff), MathUtil.Cos(dayOff) * 0.2f, MathUtil.Cos(dayOff));
			MathUtil.Normalize(ref moon);
			// Centres the world position on 0.5 and flips Y, then scales by 2*pi so the map spans
			// a full turn in longitude (X) and latitude (Y).
			var location = worldLoc.WorldPosUnit - new Vector3(0.5f, 0.5f, 0);
			location.Y = -location.Y;
			var earthRotation = location * MathUtil.TwoPi;

			var skyUpdateRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, dayTime * MathUtil.TwoPi);

			// Fixed 24-degree tilt about X.
			var latEarthRot = 24 * MathUtil.DegsToRad;
			var latRot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, latEarthRot);
			var lngRot = Quaternion.CreateFromAxisAngle(Vector3.UnitY, earthRotation.X);
			var latLocRot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, earthRotation.Y);

			var rotationOfRotations = skyUpdateRotation * lngRot * latRot * latLocRot;
			var rorFlipped = rotationOfRotations;
			// For a unit quaternion the conjugate is the inverse, so rorFlipped carries fixed sky
			// vectors into the observer's frame.
			rorFlipped.Conjugate();

			var sunUpdated = origin - ydorigin * 1000;
			MathUtil.Normalize(ref sunUpdated);
			sunUpdated = Vector3.Transform(sunUpdated, rorFlipped);

			var moonUpdated = moon;
			moonUpdated = Vector3.Transform(moonUpdated, rorFlipped);
			m_moonDir = moonUpdated;

			m_sunDir = sunUpdated;

			// The compass vectors come from transforming world axes: Y gives north, -Y south, X
			// east and -X west.
			var northV = Vector3.UnitY;
			var belowHorizon = northV;
			var aboveHorizon = -northV;
			var trueNorth = Vector3.Transform(belowHorizon, rorFlipped);
			var trueSouth = Vector3.Transform(aboveHorizon, rorFlipped);

			TrueNorth = trueNorth;
			TrueSouth = trueSouth;
			var trueEw = Vector3.UnitX;
			var trueEast = Vector3.Transform(trueEw, rorFlipped);
			var trueWest = Vector3.Transform(-trueEw, rorFlipped);
			TrueEast = trueEast;
			TrueWest = trueWest;

			// Adds a fixed 180-degree turn about X and -60 degrees about Z to the sky rotation,
			// then inverts the result like the other vectors.
			var galaxyUpdate = Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathUtil.PI) * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -60 * MathUtil.DegsToRad) * rotationOfRotations;
			galaxyUpdate.Conjugate();

			m_galaxyRot = galaxyUpdate;

			// The moon counts as up from Z above -0.1 and reaches 1 at Z 0.9.
			m_moonCycle = MathUtil.Saturate(m_moonDir.Z + 0.1f);

			// The 0.05 bias keeps day from ending until the sun is 0.05 below the horizon plane.
			// The day and night cycles are each 0 on the other's side.
			var sunAltitude = sunUpdated.Z + 0.05f;
			m_sunCycle = MathUtil.Saturate(sunAltitude);
			var nightCycle = MathUtil.Saturate(-sunAltitude);
			m_nightCycle = nightCycle;
			// Not clamped: 1 at altitude 0, falling to -0.05 at the highest altitude 1.05 and to
			// 0.05 at the lowest, -0.95.
			var sunriseCycle = 1 - MathUtil.Abs(sunAltitude);
			m_sunriseCycle = sunriseCycle;
		}

	}
}
