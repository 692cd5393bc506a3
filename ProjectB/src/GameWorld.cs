/*
 * Runs the in-world sailing view as a GameScenario. Update first drives the free-look orbit camera
 * through UpdateFreeLook, which also handles the trial nag, quest-overlay entry, player control,
 * map reveal and exploration rewards. It then steps the world simulation and places and tints the
 * sky, sun, moon and target markers from the environment system. It also spawns timed spray and
 * fog particles, drives controller rumble, and updates the HUD and sounds. Draw renders a sky
 * mask, a G-buffer pass, a mirrored water-reflection pass and the main pass, using DrawScene with
 * flags that pick the layers for each pass. Update writes the sky props, m_skyLight and
 * m_cameraUpLast, and Draw reads them, so Update must run first each frame.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

#endregion

namespace ProjectB
{
    public class GameWorld : GameScenario
    {
        /// <summary>
        /// Radius at which the sun layers are placed. Update multiplies the sun direction by it and
        /// then pulls the three layers in to 0.97, 0.96 and 0.95 of that distance. The constructor
        /// also uses it on X and Z to build the starting light vector.
        /// </summary>
        const float SunDistance = 10000;

        /// <summary>
        /// Bounds of the sun flicker. Each frame a random lerp between 500 and 550 picks a target,
        /// which is multiplied by 2, 5 and 100 for the three sun layers. For example 525 gives
        /// targets of 1050, 2625 and 52500.
        /// </summary>
        const float SunScale1 = 500;
        const float SunScale2 = 550;

        /// <summary>
        /// UpdateFreeLook lerps m_zoom between these two. With m_zoom at its initial 1 the zoom
        /// distance is 25.
        /// </summary>
        const float MinZoom = 10;
        const float MaxZoom = 25;
        /// <summary>
        /// Used in three ways: as the most height added to the camera's look-at point (cos of tilt
        /// × 15), as the offset along the town axis in the dock-area height check, and as the
        /// multiplier on section distance in exploration XP.
        /// </summary>
        const float MaxZoomHeight = 15;
        const float OrthoScale = 4;
        const float RunSpeed = 10;
        const float MinCameraHeight = 4;
        const float FREELOOKMINTILT = 0.017453292f;
        const float FREELOOKMAXTILT = 3.1241393f;
        const float FIRSTPERSONMINTILT = 0.34906584f;
        const float FIRSTPERSONMAXTILT = 2.6179938f;
        /// <summary>
        /// UpdateFreeLook clamps the tilt to this pair. Tilt is measured from +Z, since
        /// PanAndTiltToDirection derives it as Acos(dir.Z), so MathHelper.Pi is the largest tilt
        /// allowed.
        /// </summary>
        const float THIRDPERSONMINTILT = 0.17453292f;
        const float THIRDPERSONMAXTILT = MathHelper.Pi;
        const float FIRSTPERSONMINPAN = -MathHelper.PiOver4;
        const float FIRSTPERSONMAXPAN = MathHelper.PiOver4;

        const Button ButtonModePrev = Button.A;
        const Button ButtonModeNext = Button.B;

        /// <summary>
        /// Update's switch only handles FreeLook, so in AutoCam the camera gets no per-frame update
        /// from this class.
        /// </summary>
        public enum CamModeType { FreeLook, AutoCam };

        /// <summary>
        /// Set from the constructor argument, while the World property reads Game.World. The
        /// methods use both names for the same state: UpdateFreeLook writes m_world.WorldOffset and
        /// then reads World.WorldOffset. The two must therefore refer to the same world for the
        /// camera maths to agree.
        /// </summary>
        World m_world;
        HudOverlay m_hud;
        CamModeType m_camMode = CamModeType.FreeLook;

        /// <summary>
        /// Main directional light. Update moves its Position between the moon and sun directions.
        /// Draw normalizes that position into the light direction and pushes the light to the
        /// renderer.
        /// </summary>
        Light m_skyLight;
        /// <summary>
        /// Update sets its hue to half the sky light and its intensity to half of the sky light's
        /// alpha.
        /// </summary>
        Light m_sunReflect;
        Vector4 m_skyColor;
        /// <summary>
        /// Sky props are created once in the constructor. Each Update recentres them on the camera,
        /// or places them along the sun or moon direction, and retints them.
        /// </summary>
        PropEntity m_skyBox;
        PropEntity m_skyBoxAlpha;
        PropEntity m_skyStars;
        /// <summary>
        /// The three sun layers share one prop handle. The core is drawn only in non-reflected
        /// passes, the second layer is a flickering glow spun a little each frame, and the third is
        /// a very large, faint halo.
        /// </summary>
        PropEntity m_skySun;
        PropEntity m_skySun2;
        PropEntity m_skySun3;
        PropEntity m_moon;
        /// <summary>
        /// Reuses the sun prop as a glow around the moon. It gets a tenth of the moon's alpha.
        /// </summary>
        PropEntity m_moonGlow;
        /// <summary>
        /// Target markers. They are shown only while the player's targeting has a friend or foe,
        /// and are turned to face the world camera.
        /// </summary>
        PropEntity m_targetFriendly;
        PropEntity m_targetEnemy;

        /// <summary>
        /// Sits at the origin and looks along the world camera's direction. The sun and moon,
        /// placed at direction × distance, therefore render as if infinitely far away, whatever the
        /// ship's position.
        /// </summary>
        private Camera m_sunCamera;
        /// <summary>
        /// Rebuilt every Draw as a mirror of the world camera below the water plane.
        /// </summary>
        private Camera m_cameraReflection;
        /// <summary>
        /// Looks along the reflection camera's direction with the up vector flipped. It is used for
        /// the sun and moon in the reflection pass.
        /// </summary>
        private Camera m_sunCameraReflection;

        //free look camera
        Vector3 m_cameraUpLast;
        /// <summary>
        /// Smoothed sideways pivot shift, carried from frame to frame. Its horizontal part eases at
        /// 8 × frameTime and its vertical part at 1 × frameTime.
        /// </summary>
        Vector3 m_localCameraOffset;
        /// <summary>
        /// Written every frame as the camera position minus its pivot.
        /// </summary>
        Vector3 m_lastCameraPivotPos;
        /// <summary>
        /// Camera pivot stored as a section index plus a position. The next frame can then
        /// re-express it relative to the new world offset, even after the ship crosses into another
        /// section.
        /// </summary>
        WorldLocation m_lastCameraFocus;

        /// <summary>
        /// Used as the world camera's far plane and as the star-dome scale. Draw lowers the far
        /// plane with fog: clear gives 5000, and full fog gives (5000 + 0) / 2 = 2500.
        /// </summary>
        const float CameraDistanceMax = 5000;

        float m_zoom = 1;
        /// <summary>
        /// Orbit angle in radians. Pan 0 puts the camera at (-sin, -cos) = (0, -1) in the ship's
        /// frame, which the auto-pan steers toward. The start value near Pi puts it on the opposite
        /// side. The random term spreads the start by up to ±0.1π.
        /// </summary>
        float m_panAngle = MathHelper.Pi + MathUtil.Rand(-0.2f, 0.2f) * MathHelper.PiOver2;
        /// <summary>
        /// A tilt of Pi/2 has a cosine of 0. The camera then sits 4 units above the pivot and the
        /// look-at point gets no extra height.
        /// </summary>
        float m_tiltAngle = MathHelper.PiOver2;
        /// <summary>
        /// Starts at 10 so the first auto-pan runs at a meaningful rate instead of easing in from
        /// zero.
        /// </summary>
        float m_timeSinceCameraMove = 10;
        /// <summary>
        /// Reset to 50 in every Update and passed to RenderHelper in Draw.
        /// </summary>
        float m_shadowDist = 100;

        const float ThrustRate = 2;

        /// <summary>
        /// Smoothed ground-clearance height, carried between frames. The camera rises at once to
        /// clear terrain but sinks back slowly.
        /// </summary>
        float m_collisionPush;

        public World World
        {
            get { return Game.World; }
        }

        /// <summary>
        /// Update keeps this water plane under the camera at Z 0 with a 700 × 700 scale. That
        /// replaces the 2000 × 2000 set in the constructor.
        /// </summary>
        PropEntity m_waterSurfaceProp;

        /// <summary>
        /// Set by SwitchModeStart and cleared after UpdatePostStart runs. The hook therefore fires
        /// once, at the end of the first Update after the mode starts.
        /// </summary>
        bool m_postStartUpdate = false;

        GameControls Controls { get; set; }

        /// <summary>
        /// Static particle handles that the timed effect block in Update spawns from.
        /// </summary>
        static Handle<ParticleType> Spray = new Handle<ParticleType>("prt_water_spray_lite");
        static Handle<ParticleType> FogWater = new Handle<ParticleType>("prt_fog_water");

        /// <summary>
        /// Builds the lights, sky props, auxiliary cameras and water plane. Most positions, scales
        /// and tints set here are overwritten by the first Update, which sets them from the
        /// environment system.
        /// </summary>
        public GameWorld(GameManager game, World world) : base(game)
        {
            m_world = world;
            m_hud = new HudOverlay(game);

            // sundir is (10000, 0, 10000), so both lights get 2 × (10000² + 10000²) = 4e8 as their
            // second argument.
            Vector3 sundir = new Vector3(SunDistance, 0, SunDistance);
            m_skyLight = new Light(sundir, 2 * sundir.LengthSquared());
            m_skyLight.Hue = new Color(1, 1, 0.8f);
            m_sunReflect = new Light(sundir, 2 * sundir.LengthSquared());
            m_sunReflect.Hue = new Color(0.5f, 0.5f, 0.4f);

            Vector3 sky = new Vector3(0.9f, 0.9f, 1.0f);
            m_skyColor = new Vector4(sky.X, sky.Y, sky.Z, 1);

            //setup sky world

            m_skyBox = game.PropFactory.Create(new Handle<Prop>("prp_skyday"));
            m_skyBoxAlpha = game.PropFactory.Create(new Handle<Prop>("prp_skyalpha"));
            m_skyStars = game.PropFactory.Create(new Handle<Prop>("prp_skystars"));
            m_skySun = game.PropFactory.Create(new Handle<Prop>("prp_skysun"));
            m_skySun2 = game.PropFactory.Create(new Handle<Prop>("prp_skysun"));
            m_skySun3 = game.PropFactory.Create(new Handle<Prop>("prp_skysun"));
            m_moon = game.PropFactory.Create(new Handle<Prop>("prp_moon"));
            m_moonGlow = game.PropFactory.Create(new Handle<Prop>("prp_skysun"));
            m_targetEnemy = game.PropFactory.Create(new Handle<Prop>("prp_target_foe"));
            m_targetFriendly = game.PropFactory.Create(new Handle<Prop>("prp_target_friendly"));

            // The sky box and its alpha layer are flattened to 8000 × 8000 × 1. All three sky
            // layers share the same rotation, built from +Y and -Z.
            m_skyBox.Spatial.Scale = new Vector3(8000, 8000, 1);
            Vector3 skyAxis = Vector3.UnitY;
            m_skyBox.Spatial.Rotation = MathUtil.CreateRotation(
                ref skyAxis, -Vector3.UnitZ);

            m_skyBoxAlpha.Spatial.Scale = new Vector3(8000, 8000, 1);
            m_skyBoxAlpha.Spatial.Rotation = MathUtil.CreateRotation(
                ref skyAxis, -Vector3.UnitZ);

            // The star dome is scaled to the camera's maximum far distance.
            m_skyStars.Spatial.Scale = new Vector3(CameraDistanceMax);
            m_skyStars.Spatial.Rotation = MathUtil.CreateRotation(
                ref skyAxis, -Vector3.UnitZ);

            m_skySun.Spatial.Scale = new Vector3(SunScale1);
            m_skySun.Spatial.Position = sundir * 0.01f;

            m_skySun2.Spatial.Scale = new Vector3(SunScale1);
            m_skySun2.Spatial.Position = sundir * 0.02f;
            m_skySun2.Tint = new Vector4(1, 1, 1, 0.2f);

            //======================

            m_skySun.Spatial.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY,
                MathHelper.Pi);
            m_skySun2.Spatial.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY,
                MathHelper.Pi);

            m_cameraReflection = new Camera();
            m_localCameraOffset = new Vector3();

            m_sunCamera = new Camera();
            // |sundir| is about 14142, so the far plane is about 14242. That covers the sun
            // layers, which Update places at up to 0.97 × 10000 from the origin.
            m_sunCamera.Far = sundir.Length() + 100;

            m_sunCameraReflection = new Camera();
            m_sunCameraReflection.Far = m_sunCamera.Far;
            
            // A temporary camera spot. UpdateFreeLook replaces it on the first frame.
            m_world.WorldCamera.Position = new Vector3(30, 10, 30);
            m_world.WorldCamera.Far = CameraDistanceMax;
            m_cameraUpLast = Vector3.UnitZ;
            m_lastCameraPivotPos = new Vector3();
            m_lastCameraFocus = new WorldLocation();

            m_waterSurfaceProp = game.PropFactory.Create(new Handle<Prop>("prp_water"));
            m_waterSurfaceProp.Spatial.Scale = new Vector3(2000, 2000, 0);
        }

        ScreenSprite m_guffTex = new ScreenSprite(new Handle<Texture2D>());

        /// <summary>
        /// Setting CamMode only re-aligns pan and tilt when the mode was different. Sounds are
        /// stopped both on entering and on leaving this scenario.
        /// </summary>
        public override void SwitchModeStart(RunTime runTime)
        {
            CamMode = CamModeType.FreeLook;

            m_postStartUpdate = true;

            this.Game.Sounds.StopAll();
        }

        public override void SwitchModeEnd(RunTime runTime)
        {
            this.Game.Sounds.StopAll();
        }

        /// <summary>
        /// The order is: camera and player control, then the world simulation, then sky, particles,
        /// rumble, level-up, HUD and sound. The post-start hook runs last.
        /// </summary>
        public override void Update(RunTime runTime)
        {
            float ft = runTime.FrameTime;

            // Captured before the camera update so that a mode change made during it can be
            // detected below.
            CamModeType lastCamMode = CamMode;
            switch (CamMode)
            {
                case CamModeType.FreeLook: UpdateFreeLook(ft); break;
            }

            WorldUpdate.Update(Game, m_world, true, runTime);

            if (lastCamMode != CamMode)
            {
                //move in any direction to clear selected action overlay
                Game.Controller.Scroll(ActionIn.SelectUp);
                Game.Controller.Scroll(ActionIn.SelectDown);
                Game.Controller.Scroll(ActionIn.SelectLeft);
                Game.Controller.Scroll(ActionIn.SelectUp);
            }

            // Set Sky Properties

            Vector3 sunDir = m_world.EnvironmentSystem.SunRelativeDirection;
            Vector3 moonDir = m_world.EnvironmentSystem.MoonRelativeDirection;

            // NightCycle is scaled by 5 and clamped. NightCycle 0.1 gives 0.5, and anything from
            // 0.2 upward counts as full night.
            float night = MathUtil.Saturate(m_world.EnvironmentSystem.NightCycle * 5);

            Vector4 skyLight = m_world.EnvironmentSystem.SkyLight;
            Vector3 skyHue = new Vector3(skyLight.X, skyLight.Y, skyLight.Z);
            Vector4 sunColor = m_world.EnvironmentSystem.SkyLight;

            // The sky box gets half the sky light, halved again at full night. For example, night
            // 1 gives 0.25 × the hue.
            Vector4 skyBlueColor = new Vector4(skyHue * 0.5f * (1 - night * 0.5f), 1);
            m_skyBox.Tint = skyBlueColor;

            // Star brightness goes from 0 by day to 0.5 at full night.
            float starBright = night * 0.5f;
            Vector4 starColor = new Vector4(starBright, starBright, starBright, 1);
            skyBlueColor.W = 0.5f;
            m_skyStars.Tint = starColor;
            m_skySun.Tint = sunColor;

            // Both glow layers reuse the sun colour and differ only in alpha: 0.75 for the
            // spinning glow and 0.1 for the halo.
            Vector4 sunColorGlow = sunColor;
            sunColorGlow.W = 0.75f;
            this.m_skySun2.Tint = sunColorGlow;

            sunColorGlow.W = 0.1f;
            m_skySun3.Tint = sunColorGlow;

            m_skyLight.Hue = new Color(sunColor);
            m_sunReflect.Hue = new Color(skyLight * 0.5f);

            m_skyLight.Intensity = 1;
            m_sunReflect.Intensity = sunColor.W * 0.5f;

            // For a unit sun direction the three layers sit at 9700, 9600 and 9500 units from the
            // sunCamera origin.
            Vector3 sunPos = sunDir * SunDistance;

            m_skySun.Spatial.Position = sunPos * 0.97f;
            m_skySun2.Spatial.Position = sunPos * 0.96f;
            m_skySun3.Spatial.Position = sunPos * 0.95f;

            // The two cross products give sunDir × (Y × sunDir). That is the part of +Y
            // perpendicular to sunDir, scaled by |sunDir|², and it serves as the reference axis
            // for facing the sun billboards. It becomes zero when sunDir is parallel to Y.
            Vector3 planeNorm = Vector3.UnitY;
            planeNorm = Vector3.Cross(planeNorm, sunDir);
            planeNorm = Vector3.Cross(sunDir, planeNorm);

            Quaternion sunRot = MathUtil.CreateRotation(ref planeNorm, -sunDir);
            m_skySun.Spatial.Rotation = sunRot;

            m_skySun2.Spatial.Rotation = sunRot;
            m_skySun3.Spatial.Rotation = sunRot;

            // Adds a small random twist about Z to the glow layer every frame. The angle is at
            // most 0.017453292 × ft × 10, about 0.0029 at ft = 1/60.
            m_skySun2.Spatial.Rotation = Quaternion.Multiply(
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ,
                    0.017453292f * MathUtil.Rand(0f, ft * 10)), m_skySun2.Spatial.Rotation);

            // Squaring the cosine between the sun and the view, then mapping it as (1 + g²)/2,
            // gives 1 when looking straight at or away from the sun and 0.5 when looking across
            // it. This scales the two outer glow layers.
            float glow = Vector3.Dot(sunDir, m_world.WorldCamera.Direction);
            glow *= glow;
            glow = (1 + glow) * 0.5f;

            // Each layer moves a fraction ft of the way toward a fresh random target each frame.
            // This gives a soft flicker instead of a jump.
            this.m_skySun.Spatial.Scale = new Vector3(MathUtil.Lerp(ft,
                m_skySun.Spatial.Scale.X, MathUtil.Lerp(MathUtil.Rand(0f, 1f), SunScale1, SunScale2) * 2));

            this.m_skySun2.Spatial.Scale = new Vector3(glow * MathUtil.Lerp(ft,
                this.m_skySun2.Spatial.Scale.X, MathUtil.Lerp(MathUtil.Rand(0f, 1f), SunScale1, SunScale2) * 5));

            this.m_skySun3.Spatial.Scale = new Vector3(glow * MathUtil.Lerp(ft,
                this.m_skySun3.Spatial.Scale.X, MathUtil.Lerp(MathUtil.Rand(0f, 1f), SunScale1, SunScale2) * 100));

            // The moon sits at a third of the sun distance, pulled in to 0.94. For a unit
            // direction that is 10000 × 0.33 × 0.94 = 3102 units.
            Vector3 moonPos = moonDir * SunDistance * 0.33f;
            Vector3 moonScale = new Vector3(200);
            m_moon.Spatial.Scale = moonScale;
            m_moon.Spatial.Position = moonPos * 0.94f;

            Quaternion moonRot = MathUtil.CreateRotation(ref moonDir, Vector3.UnitY);
                moonRot *= MathUtil.RightRot;

            m_moon.Spatial.Rotation = moonRot;
            Vector4 moonColor = m_world.EnvironmentSystem.GetMoonColor() * 0.5f;
            moonColor.W = 1;
            m_moon.Tint = moonColor;

            // The moon glow reuses the sun's reference axis, aimed along -moonDir, and gets the
            // same random twist as the sun glow.
            sunRot = MathUtil.CreateRotation(ref planeNorm, -moonDir);
            m_moonGlow.Spatial.Rotation = sunRot;

            m_moonGlow.Spatial.Rotation = Quaternion.Multiply(
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ,
                0.017453292f * MathUtil.Rand(0f, ft * 10)), sunRot);

            m_moonGlow.Spatial.Scale = moonScale * 3;
            // The glow is offset toward the sun by a quarter of the moon scale, which is sunDir ×
            // 50.
            m_moonGlow.Spatial.Position = moonPos * 0.93f + sunDir * moonScale * 0.25f;

            moonColor.W = moonColor.W * 0.1f;
            m_moonGlow.Tint = moonColor;

            {
                // Both fades are raised to the fourth power, summed, clamped and smoothed into a
                // blend from the moon direction (0) to the sun direction (1). For example,
                // NightCycle 0.5 with SunriseCycle 0 gives 0.0625, so the light stays near the
                // moon side.
                float sunFade = 1 - m_world.EnvironmentSystem.NightCycle;
                sunFade *= sunFade;
                sunFade *= sunFade;
                float sunriseFade = m_world.EnvironmentSystem.SunriseCycle;
                
                sunriseFade *= sunriseFade;
                sunriseFade *= sunriseFade;
                float sunLerp = MathUtil.SmoothStep(MathUtil.Saturate(sunFade + sunriseFade), 0, 1);

                Vector3 skylightPos = Vector3.SmoothStep(moonDir, sunDir, sunLerp);

                m_skyLight.Position = skylightPos;
            }

            m_shadowDist = 50;

            bool sim = false;

            // Every time more than 5 seconds have built up, one spray and one fog particle are
            // spawned. The frame that fires resets the timer without adding its own ft.
            if (m_effectTime > 5)
            {
                sim = true;
                m_effectTime = 0; //reset
            }
            else
            {
                m_effectTime += ft;
            }

            // Foe markers take the other faction's palette colour and friend markers take the
            // player's own. Both are scaled to 20 and turned about +Z toward the camera.
            Targetable friend = World.Player.Targeting.Friend;
            Targetable foe = World.Player.Targeting.Foe;

            if (foe != null)
            {
                Vector3 loc = foe.Location.PositionInSection;
                Vector3 flatDirection = this.World.WorldCamera.Position - loc;
                Vector3 up = Vector3.UnitZ;
                MathUtil.Normalize(ref flatDirection);

                this.m_targetEnemy.Spatial.Position = loc;
                this.m_targetEnemy.Spatial.Rotation = MathUtil.CreateRotation(ref up, flatDirection);
                this.m_targetEnemy.Spatial.Scale = new Vector3(20, 20, 20);
                this.m_targetEnemy.Tint = World.Player.Faction == Faction.Alpha ? Palette.BetaV : Palette.AlphaV;
                this.m_targetEnemy.Visible = true;
            }
            else
            {
                this.m_targetEnemy.Visible = false;
            }

            if (friend != null)
            {
                Vector3 loc = friend.Location.PositionInSection;
                Vector3 flatDirection = this.World.WorldCamera.Position - loc;
                Vector3 up = Vector3.UnitZ;
                MathUtil.Normalize(ref flatDirection);

                this.m_targetFriendly.Spatial.Position = loc;
                this.m_targetFriendly.Spatial.Rotation = MathUtil.CreateRotation(ref up, flatDirection);
                this.m_targetFriendly.Spatial.Scale = new Vector3(20, 20, 20);
                this.m_targetFriendly.Tint = World.Player.Faction == Faction.Alpha ? Palette.AlphaV : Palette.BetaV;
                this.m_targetFriendly.Visible = true;
            }
            else
            {
                this.m_targetFriendly.Visible = false;
            }

            if (sim == true)
            {
                // Effect block. Wind speed sets the spray's alpha, and the nearby town pulls both
                // effects down.
                float spd = World.EnvironmentSystem.WindSpeedPercent;

                //splashes
                Vector3 wind = World.EnvironmentSystem.WindDir;
                Vector3 pos = World.Player.Spatial.Position + World.Player.Ship.Velocity * 4.0f - wind * 30;

                float waterHeight = World.Sea.LargeWaveHeight;

                // Low waves are lifted to at least 1. For example, a wave height of 0 gives
                // Clamp(-2, 1, 10) = 1.
                pos.Z = MathUtil.Clamp(waterHeight - 2, 1, 10);

                Quaternion rot = MathUtil.CreateRotation(ref wind, Vector3.UnitZ);

                Town t = World.CurrentSector.Town;
                float scale = 1;

                // Near a town, the effects fade with distance to a point half a forward-length
                // into the dock area. The scale is distance × 0.015, so 30 units gives 0.45 and
                // full strength begins at about 66.7 units.
                if (t.TownSize > 0)
                {
                    WorldLocation tl = t.Location;
                    tl.PositionInSection = t.DockableArea.Position + t.DockableArea.Forward * 0.5f;
                    float crowdDist = World.WorldOffset.RelativePositionWrap(tl).Length();
                    scale = MathUtil.Saturate(crowdDist * 0.015f);
                }

                pos.Z *= scale;
                spd *= scale;

                // Spray alpha runs from 0.25 in calm air to 1.0 in full wind, before the town
                // scale is applied.
                this.m_world.Particles.CreateParticle(Spray, World.Player.Spatial.Position,
                    rot, 1.0f,
                    new Vector4(1, 1, 1, spd * 0.75f + 0.25f));

                // Fog height is (wave height - 1)/4, clamped to 0..5, scaled, then lowered by 2.
                // Waves of 9 at full scale put it at Z 0.
                pos.Z = MathUtil.Clamp((waterHeight - 1) * 0.25f, 0, 5) * scale - 2;

                // Fog amount is Foginess² + 0.25 + rain × wind × 0.5, clamped to 1. Clear, dry,
                // calm weather still gives 0.25.
                float fog = MathUtil.Saturate(
                    (this.World.EnvironmentSystem.Foginess *
                    this.World.EnvironmentSystem.Foginess +
                    0.25f +
                    this.World.EnvironmentSystem.RainPower * this.World.EnvironmentSystem.WindSpeedPercent * 0.5f));

                // The tint goes from a bluish (0.775, 0.8875, 1) at fog 0.25 toward white as fog
                // reaches 1. The alpha equals the fog amount.
                this.m_world.Particles.CreateParticle(FogWater, pos + World.Player.Ship.Velocity * 4.0f,
                    rot, 1.0f,
                    new Vector4(
                        0.7f + fog*0.3f,
                        0.85f + fog * 0.15f,
                        1.0f,
                        fog));
            }

            // Update immersion stuff

            Vector3 waterSparkleDir = m_world.WorldCamera.Spatial.Forward;
            // The camera forward is flattened but not renormalized. Looking steeply down therefore
            // places the sparkle closer than 70 units ahead of the ship's splash point.
            waterSparkleDir.Z = 0.0f;
            m_waterSparkleSpatial.Position = m_world.Player.Ship.SplashSpatial.Position + waterSparkleDir * 70.0f;


            // The direction to the sky light is normalized before it is flattened, so the sparkle
            // point moves closer to the camera as the light rises. It is then snapped to the world
            // height at that spot.
            Vector3 toSun = m_skyLight.Position - m_world.WorldCamera.Position;
            MathUtil.Normalize(ref toSun);
            toSun.Z = 0.0f;
            Vector3 sparkleWaterPos = m_world.WorldCamera.Position + toSun * 70.0f;
            sparkleWaterPos.Z = m_world.GetWorldHeight(sparkleWaterPos);

            m_waterSparkleLightSpatial.Position = sparkleWaterPos;
            m_waterSparkleLightSpatial.Rotation = MathUtil.CreateRotation(ref toSun, Vector3.UnitZ);
            
            //vibrate con

            Ship ship = World.Player.Ship;
            Spatial s = ship.Spatial;
            Vector3 norm = World.GetWorldNormal(s.Position);

            // Rumble adds four terms: impulse along the ground normal × 0.1, collision force per
            // unit mass × 0.1, vertical impulse × 0.1 capped at 2, and roll as (1 - Up.Z) × 4. An
            // Up.Z of 0.9 adds 0.4. The total is clamped to 1.
            float impact = Vector3.Dot(ship.AccelImpulse, norm) * 0.1f;
            float thrust = ship.CollisionForce.Length() / ship.Spec.TotalMass * 0.1f;
            float sand = MathUtil.Clamp(MathUtil.Abs(ship.AccelImpulse.Z) * 0.1f, 0, 2);
            float rumble = MathUtil.Saturate(thrust + impact + sand +
                (1 - ship.Spatial.Up.Z)*4);
            // Below 0.05 nothing vibrates. Above it, each motor gets rumble × 0.05, so at most
            // 0.05.
            if (rumble > 0.05f)
            {
                rumble *= 0.5f;
                float bin = 0.1f;
                this.Game.Controller.Vibrate(ft, rumble * bin, rumble * bin);
            }

            // LastLevel 0 means not recorded yet. The first frame stores the level without a
            // sound, and any later change triggers the level-up sound.
            if (LastLevel == 0)
            {
                LastLevel = World.Player.Character.CurrentLevel;
            }
            else if (LastLevel != World.Player.Character.CurrentLevel)
            {
                LastLevel = World.Player.Character.CurrentLevel;
                World.SoundWorld.PlayLevelUp = true;
            }

            // HUD
            Vector3 camPosHud = m_world.WorldCamera.Position;
            // The HUD also receives a fixed 256 × 256 viewport at the screen origin.
            int hudViewSize = 256;

            Viewport hudViewport = new Viewport(
                0, 0,
                hudViewSize,
                hudViewSize);

            m_hud.Update(runTime, m_world, Game.StandardViewport, hudViewport);

            Vector3 waterPos = camPosHud;
            waterPos.Z = 0;
            m_waterSurfaceProp.Spatial.Scale = new Vector3(700, 700, 0);
            m_waterSurfaceProp.Spatial.Position = waterPos;

            // The sky box follows the camera on X and Y at a fixed height of 250. The star dome is
            // centred on the camera.
            Vector3 skyPos = camPosHud;
            skyPos.Z = 250;
            m_skyBox.Spatial.Position = skyPos;
            m_skyBoxAlpha.Spatial.Position = skyPos;

            m_skyStars.Spatial.Position = camPosHud;

            this.World.SoundWorld.UpdateSounds(runTime, this.Game, m_world);
            
            Game.Sounds.UpdatePositional(runTime, m_world.WorldCamera);

            if (m_postStartUpdate)
            {
                UpdatePostStart(runTime);
                m_postStartUpdate = false;
            }
        }

        private void UpdatePostStart(RunTime runTime)
        {
        }

        /// <summary>
        /// Changing the mode snaps pan and tilt to the camera's current direction (interp 1), so
        /// the new mode starts from the same view.
        /// </summary>
        CamModeType CamMode
        {
            get { return m_camMode; }
            set
            {
                if (m_camMode != value)
                {
                    m_camMode = value;
                    PanAndTiltToDirection(m_world.WorldCamera.Direction, 1);
                }
            }
        }

        /// <summary>
        /// Turns a direction into tilt and pan. Tilt is the angle from +Z, taken as Acos of the
        /// normalized Z. Pan is the angle from +Y, signed by X. The current pan is wrapped and one
        /// side is shifted by 2π so that the lerp takes the short way round.
        /// </summary>
        void PanAndTiltToDirection(Vector3 dir, float interp)
        {

            Vector3 tiltXY = dir;
            tiltXY.Z = 0;
            MathUtil.Normalize(ref tiltXY);
            MathUtil.Normalize(ref dir);

            // The tilt comes from the normalized full direction; the pan below comes from its
            // flattened copy.
            m_tiltAngle = MathUtil.Lerp(interp, m_tiltAngle, MathUtil.Acos(dir.Z));

            float newPos = m_panAngle;

            //cycle search
            if (newPos > MathHelper.Pi)
            {
                while (newPos > MathHelper.TwoPi)
                {
                    newPos -= MathHelper.TwoPi;
                }
                newPos = MathUtil.Cycle(newPos, -MathHelper.Pi, MathHelper.Pi);
            }
            else if (newPos < -MathHelper.Pi)
            {
                while (newPos < -MathHelper.TwoPi)
                {
                    newPos += MathHelper.TwoPi;
                }
                newPos = MathUtil.Cycle(newPos, -MathHelper.Pi, MathHelper.Pi);
            }

            // For example, flat (1, 0) gives Pi/2 and (-1, 0) gives -Pi/2. Math.Sign(0) is 0, so a
            // direction with X exactly 0 gives a pan of 0.
            float panTo = MathUtil.Acos(tiltXY.Y) * Math.Sign(tiltXY.X);

            //cycle to match
            if (newPos - panTo > MathHelper.Pi)
            {
                panTo += MathHelper.TwoPi;
            }
            else if (panTo - newPos > MathHelper.Pi)
            {
                newPos += MathHelper.TwoPi;
            }

            m_panAngle = MathUtil.Lerp(interp, newPos, panTo);
        }

        /// <summary>
        /// Per-frame flight camera. It updates pan and tilt from the stick or the auto-pan, runs
        /// the trial nag or player control, recentres the world on the ship, builds a pivot and
        /// camera position with a sideways shift, smoothing and terrain clearance, and then aims
        /// the camera. Finally it sets depth of field, applies tutorial tilt nudges and updates map
        /// reveal and exploration.
        /// </summary>
        void UpdateFreeLook(float frameTime)
        {
            Game.Controller.InvertThirdPersonAxis = Game.GameSettings.InvertController;

            // Sensitivity runs from 0.25 at a setting of 0 to 1.5 at a setting of 1.
            float sensitivity = 0.25f + Game.GameSettings.Sensitivity * 1.25f;

            //look stuff

            Vector2 look = Game.Controller.LookThirdPerson * sensitivity;
            Vector2 lookDelta = Game.Controller.LookThirdPersonDelta * sensitivity;

            // The stick counts as touched when |look.X| exceeds 0.1, since its square is compared
            // with 0.01.
            bool isAnalogRight = (look.X * look.X > 0.01f);
                
            // THIRDPERSONMAXTILT is Pi here. The orbit step is lookDelta.X × Pi × Sensitivity,
            // with sensitivity already applied once inside lookDelta. Any manual input resets the
            // idle timer.
            if(isAnalogRight ||
                Game.GameSettings.CameraForwardLock ||
                World.Player.Ship.State != ShipState.Flight)
            {
                //player has touched right analog stick,
                //or is in fighter mode, so orbit cam 
                m_panAngle += lookDelta.X * THIRDPERSONMAXTILT * Game.GameSettings.Sensitivity;
                m_timeSinceCameraMove = 0;
            }
            else
            {
                //autopan to keep cam behind ship
                float panMul = (m_panAngle * m_panAngle);
                // The auto-pan rate grows with idle time and set speed, is squared, and is then
                // weighted by pan², clamped to 1. For example, 5 s idle at full speed gives 0.5,
                // squared to 0.25. A pan of 0.5 rad then weighs 0.25, so the per-frame fraction is
                // ft × 0.0625. Pans of 1 rad or more get full weight, and the approach slows near
                // 0.
                float animPercent = MathUtil.Saturate(m_timeSinceCameraMove * 0.1f * (World.Player.Ship.SetSpeedPercent * 0.9f + 0.1f));
                animPercent = animPercent * animPercent *
                    MathUtil.Saturate(panMul);

                m_panAngle = MathUtil.Lerp(frameTime * animPercent, m_panAngle, 0f);
                m_timeSinceCameraMove += frameTime;
            }

            
            //remove extra 360s but cap to behind first, for model sanity
                if (m_panAngle > MathHelper.Pi)
                {
                    m_panAngle -= MathHelper.TwoPi;
                }
                else if (m_panAngle < -MathHelper.Pi)
                {
                    m_panAngle += MathHelper.TwoPi;
                }

            float newTilt = m_tiltAngle;
            {
                newTilt -= lookDelta.Y * MathHelper.Pi;
            }
            // Stick Y lowers the tilt by lookDelta.Y × Pi, clamped to the third-person range.
            newTilt = MathUtil.Clamp(newTilt, THIRDPERSONMINTILT, THIRDPERSONMAXTILT);

            m_tiltAngle = newTilt;
            float cosTilt = (float)Math.Cos(newTilt);
            float sinPan = (float)Math.Sin(m_panAngle);
            float cosPan = (float)Math.Cos(m_panAngle);

            // Only the flattened copy, flatDir, is used below, so the Z value affects just its
            // normalization.
            Vector3 descDir = new Vector3() { X = sinPan, Y = cosPan, Z = cosTilt };
            MathUtil.Normalize(ref descDir);

            Ship ship = World.Player.Ship;

            // After 240 seconds of play in trial mode the nag turns on and its timer stops.
            // Activate or Menu opens the marketplace, and Deactivate resets the timer for another
            // 240 seconds.
            if (m_timePlayedNag > 240 && this.Game.IsTrialMode)
            {
                m_demoNagOn = true;
            }
            else
            {
                m_timePlayedNag += frameTime;
                m_demoNagOn = false;
            }

            m_hud.DemoNag = m_demoNagOn;

            if (m_demoNagOn)
            {
                // nag controls
                if (this.Game.Controller.Use(ActionIn.Activate) | this.Game.Controller.Use(ActionIn.Menu))
                {
                    this.Game.ShowMarketplace();
                    m_demoNagOn = false;
                }
                else if (this.Game.Controller.Use(ActionIn.Deactivate))
                {
                    m_timePlayedNag = 0;
                    m_demoNagOn = false;
                }
            }
            else
            {
                // Entering the quest overlay tries loot first, then docking, then beaching, and
                // the first that applies wins. If none applies, the press does nothing.
                if (ship.State == ShipState.Flight && Game.Controller.Use(ActionIn.QuestOverlay))
                {
                    if (ship.CanLoot(m_world))
                    {
                        ship.State = ShipState.Looting;
                        Game.Scenarios.ActivateQuestOverlay(Game.RunTime);
                    }
                    else if (ship.Dockable(m_world))
                    {
                        ship.State = ShipState.Docked;
                        Game.Scenarios.ActivateQuestOverlay(Game.RunTime);
                    }
                    else if (ship.Beachable(m_world))
                    {
                        ship.State = ShipState.Exploring;
                        Game.Scenarios.ActivateQuestOverlay(Game.RunTime);
                    }
                }

                // The player is only controlled while the nag is off.
                PlayerController.Update(Game, m_world, m_world.Player);
            }

            // Recentres the world on the ship's location before the ship prop is refreshed and the
            // camera maths that read WorldOffset run.
            m_world.WorldOffset = ship.Location;

            ship.UpdateProp(m_world.WorldOffset, m_world, true);

            float shipRadius = m_world.Player.Ship.ShipProp.WorldBounds.Radius;
            float zoom = MathUtil.Lerp(m_zoom, MinZoom, MaxZoom);

            // This is 1 - cos², which is sin² of the tilt. A tilt of Pi/2 gives 1, so the full
            // zoom distance is used; tilts near 0 or Pi fall back to distMul.
            float trueCosTilt = 1 - cosTilt * cosTilt;

            // Calculate High pos

            Vector3 pos = m_world.Player.Ship.Spatial.Position;
            // The pivot starts 1 unit above the ship.
            pos.Z += 1;
            
            Vector3 flatDir = descDir;
            flatDir.Z = 0;
            MathUtil.Normalize(ref flatDir);
            Quaternion shipRot = ship.Spatial.Rotation;

            // A sideways axis from the flattened view direction, turned into the ship's frame by
            // its rotation.
            Vector3 yOff = Vector3.Cross(flatDir, Vector3.UnitZ);

            // crossFade is 1 when the camera is behind or in front of the ship and 0 when it is
            // beside it. crossFadeMul = cf × (1 - cf)² peaks at cf = 1/3 with 4/27, about 0.148.
            float crossFade = MathUtil.Abs(MathUtil.Abs(m_panAngle) - MathHelper.PiOver2) / MathHelper.PiOver2;
            yOff = Vector3.Transform(yOff, shipRot);
            float crossFade2 = 1 - crossFade;
            Vector3 pan = yOff;
            float crossFadeMul = crossFade * crossFade2 * crossFade2;

            // Flips the shift to the side matching the sign of the pan.
            if (m_panAngle > 0)
            {
                pan = -pan;
            }

            // Beside the ship (cf 0) the shift is m_zoom × shipRadius/2. Directly behind (cf 1) it
            // is 0. Between those, the lerp toward MaxZoom + shipRadius adds a bump that peaks
            // near cf 1/3.
            pan *= (crossFade2 + crossFadeMul) * m_zoom * MathUtil.Lerp(crossFadeMul, shipRadius * 0.5f, MaxZoom + shipRadius);

            // The horizontal shift eases at 8 × frameTime and the vertical at 1 × frameTime. The
            // result is stored for the next frame.
            Vector3 localOffset =
                Vector3.Lerp(m_localCameraOffset, pan, frameTime * 8f);
            float localZOffset =
                MathUtil.Lerp(frameTime, m_localCameraOffset.Z, pan.Z);

            pan = localOffset;
            pan.Z = localZOffset;
            pos += pan;
            m_localCameraOffset = pan;

            //end localOffset
            float cosPanSq = (cosPan * cosPan);
            // The near distance is shipRadius when the camera is behind or in front (cos² 1) and
            // shipRadius/2 when it is beside.
            float distMul = MathUtil.Lerp(cosPanSq, shipRadius*0.5f, shipRadius);
            // For example, a tilt whose sin² is 0.5 lands halfway between distMul and 25.
            float camDist = MathUtil.Lerp(trueCosTilt, distMul, zoom);

            // The camera offset in the ship's frame for the pan angle. It is turned by the ship's
            // rotation and then flattened, so ship pitch does not lift it.
            Vector3 relPos = new Vector3(-sinPan, -cosPan, 0);

            //rotate camera appropriately for ship rotation
            relPos = Vector3.Transform(relPos, shipRot);
            //project down
            relPos.Z = 0;
            MathUtil.Normalize(ref relPos);
            bool hudVisibility = false;

            Vector3 dockPos = pos;

            // Docked or exploring: the camera frames the quest overlay's focus point. It sits 30
            // units beyond that point on the line from a spot 10 units behind the dock area, and
            // 30 units up. Two slow sinusoids sway X by at most ±0.2. Ship rotation is ignored.
            if(ship.State == ShipState.Docked || ship.State == ShipState.Exploring)
            {
                //look at town
                hudVisibility = true;
                QuestOverlay questOverlay = this.Game.Scenarios.QuestOverlay;
                dockPos = questOverlay.FocusPos;

                pos = dockPos;
                OrientedRectangle areaCheck = this.World.CurrentSector.Town.DockableArea;
                Vector3 dockBack = areaCheck.Position - areaCheck.Forward * 10;

                
                relPos = pos - dockBack;

                MathUtil.Normalize(ref relPos);
                relPos *= 30;
                relPos.Z = 30;
                relPos.X += MathUtil.Sin(Game.RunTime.GameTime * 1.2f) * 0.1f;
                relPos.X += MathUtil.Cos(Game.RunTime.GameTime * 1.1f) * 0.1f;
                flatDir = pos - relPos;
                MathUtil.Normalize(ref flatDir);
                shipRot = Quaternion.Identity;
            }
            else
            {
                relPos *= camDist;

                // In flight, with m_zoom 1, the height is -cos(tilt) × 11 + 4. A tilt of Pi/2
                // gives 4, Pi gives 15, and the minimum tilt gives about -6.8 before the terrain
                // clearance below lifts it.
                float zCrossFade = MathUtil.Lerp(m_zoom, 0, 11);
                relPos.Z = -cosTilt * zCrossFade + 4;
            }

            // Last frame's pivot is measured from the current section origin, so crossing a
            // section boundary does not make the pivot jump.
            WorldLocation worldOffset = World.WorldOffset;
                
            worldOffset.PositionInSection = Vector3.Zero;
                
            Vector3 lastRelPos = worldOffset.RelativePositionWrap(m_lastCameraFocus);

            // Pivot smoothing only applies within 50 units (2500 = 50²). Larger jumps snap
            // straight to the new pivot. It runs at 4 × frameTime in flight and 0.5 × frameTime
            // when docked.
            if ((lastRelPos - pos).LengthSquared() < 2500)
            {
                float interp = 4;
                if (hudVisibility)
                {
                    interp = 0.5f;
                }
                pos = Vector3.Lerp(lastRelPos, pos, frameTime * interp);
            }

            Vector3 destPos = relPos + pos;
            float extraHeight;

            if (!hudVisibility)
            {
                // Over a town's dock area the camera gets a height floor. It is 12 when the camera
                // is on the negative side of a point 15 units along the town's rotated Y axis, and
                // 2 otherwise.
                extraHeight = 0;
                //Check flats
                if (World.CurrentSector.Town.DockableArea.Intersects(destPos))
                {
                    Vector3 townUp = Vector3.Transform(Vector3.UnitY, World.CurrentSector.Town.TownRot);

                    Vector3 townDir = destPos - (World.CurrentSector.Town.TownPos + townUp * MaxZoomHeight);

                    if (Vector3.Dot(townUp, townDir) < 0)
                    {
                        extraHeight = 12;
                    }
                    else
                    {
                        extraHeight = 2;
                    }
                }

                // Terrain is sampled at the camera, 1 unit ahead along flatDir, and half the side
                // axis to each side. The highest sample plus 4 units is the clearance wanted.
                float collisionHeight = m_world.GetWorldHeight(destPos);
                collisionHeight = MathUtil.Max(m_world.GetWorldHeight(destPos + flatDir), collisionHeight);
                collisionHeight = MathUtil.Max(m_world.GetWorldHeight(destPos - yOff * 0.5f), collisionHeight);
                collisionHeight = MathUtil.Max(m_world.GetWorldHeight(destPos + yOff * 0.5f), collisionHeight);
                float desiredHeight = MathUtil.Max(collisionHeight, extraHeight) + 4;

                // Taking the max of the smoothed and wanted heights makes the camera climb at once
                // but sink slowly. For example, when the wanted height drops from 10 to 4 at ft =
                // 1/60, the push only falls to 9.6. The camera's Z is only ever raised by this
                // check.
                float smoothedHeight = MathUtil.Lerp(frameTime * 4, m_collisionPush, desiredHeight);

                m_collisionPush = smoothedHeight;

                desiredHeight = MathUtil.Max(smoothedHeight, desiredHeight);

                destPos.Z = MathUtil.Max(destPos.Z, desiredHeight);
            }

            Camera camera = World.WorldCamera;
            // The camera's offset from the pivot. Its length drives depth of field below.
            Vector3 focus = destPos - pos;
            m_lastCameraPivotPos = focus;
            // The pivot is saved before the tilt-based raise below, so next frame's smoothing
            // starts from the unraised point.
            m_lastCameraFocus.PositionInSection = pos;
            m_lastCameraFocus.SectionIdx = World.WorldOffset.SectionIdx;

            Vector3 viewUp = Vector3.UnitZ;

            if (!hudVisibility)
            {
                // The look-at point is raised by up to 15 when the tilt is below Pi/2. The view up
                // is 25% the ship's up and 75% world Z, so ship roll tilts the view slightly.
                pos.Z += MathUtil.Saturate(cosTilt) * MaxZoomHeight;
                viewUp = Vector3.Transform(Vector3.UnitZ, shipRot) * 0.25f + Vector3.UnitZ * 0.75f;

                MathUtil.Normalize(ref viewUp);
            }

            camera.Position = destPos;
            camera.LookAt(pos, viewUp);
            // Draw uses this up vector to orient the sun cameras.
            m_cameraUpLast = viewUp;
            
            float DOFLerp = 175.0f;

            float distToPivot = focus.Length();
            // Focus distance follows the pivot distance, eased at 5 × frameTime.
            Game.World.DOF.LerpDOF(true, distToPivot, DOFLerp, frameTime * 5);

            // While the wind-navigator hint is active, or before the tutorial is done, the tilt
            // slowly eases toward a fixed angle at 0.1 × frameTime.
            if (Game.Scenarios.Hints.ActivateWindNavigator)
            {
                m_hud.WindNavigatorOn = true;
                m_tiltAngle = MathUtil.Lerp(frameTime * 0.1f, m_tiltAngle, 2.984513f);
            }
            else if (!World.Player.Character.Tutorialed)
            {
                m_tiltAngle = MathUtil.Lerp(frameTime * 0.1f, m_tiltAngle, 1.8849558f);
                m_hud.WindNavigatorOn = false;
            }
            else
            {
                m_hud.WindNavigatorOn = false;
            }

            //----------------------------------------------
            // Update Area Info
            //----------------------------------------------
            if (Game.World.Player.Character.Tutorialed)
            {
                // Reveals any of the first nine sectors whose position is within 0.7 section
                // widths of the world offset. The loop assumes Sectors holds at least nine
                // entries.
                float radOut = WorldLocation.SectionWidth * 0.7f;
                float radSq = radOut * radOut;

                for (int idx = 0; idx < 9; idx++)
                {
                    WorldSector sector = m_world.Sectors[idx];
                    Vector3 sectorDist = sector.SectorPosition.RelativePositionWrap(m_world.WorldOffset);
                    float sectorDistSq = sectorDist.LengthSquared();

                    if (sectorDistSq < radSq)
                    {
                        int secIdx = sector.SectorPosition.SectionIdx;
                        if (!m_world.Map.Revealed[secIdx])
                        {
                            m_world.Map.Revealed[secIdx] = true;
                        }
                    }
                }

                // Exploring is measured with 0.8 of a half section width in general. The island
                // radius is used only for the world-centre check.
                float exploreRadFar = WorldLocation.SectionHalfWidth * 0.8f;
                float exploreRaIsland = WorldLocation.SectionHalfWidth;
                float exploreRadIslandSq = exploreRaIsland * exploreRaIsland;
                float exploreRadCloseSq = exploreRadFar * exploreRadFar;

                WorldSector curSector = m_world.CurrentSector;
                SectionType sectorType = curSector.SectionType;

                bool isIsland = WorldMap.IsIsland(sectorType);

                Vector3 distPos;

                // Island sectors with a town are explored within 200 units of the town. Other
                // sectors measure from the sector position.
                if (isIsland && curSector.Town.TownSize > 0)
                {
                    exploreRadCloseSq = 200 * 200;
                    WorldLocation townLoc = curSector.SectorPosition;
                    townLoc.PositionInSection = curSector.Town.TownPos;
                    distPos = townLoc.RelativePositionWrap(m_world.WorldOffset);
                }
                else
                {
                    distPos = curSector.SectorPosition.RelativePositionWrap(m_world.WorldOffset);
                }

                float distSq = distPos.LengthSquared();

                Color namePlateColor = new Color(0.1f, 0.3f, 0.75f);

                float centerSqDist = m_world.WorldOffset.RelativePositionWrap(WorldLocation.CenterOfTheWorld).LengthSquared();

                int secIdxCur = curSector.SectorPosition.SectionIdx;

                bool bigDiscovery = false;

                // Any non-island sector takes this branch immediately, so open sea counts as
                // explored on entry. The other two branches are reached only for islands outside
                // the close radius.
                if (distSq < exploreRadCloseSq || !isIsland)
                {
                    if(!m_world.Map.Explored[secIdxCur])
                    {
                        m_world.Map.Explored[secIdxCur] = true;
                        // XP is the distance from the world centre in section units × 15, plus 20,
                        // plus Beaufort × 10. For example, 3 sections out at Beaufort 4 gives 45 +
                        // 20 + 40 = 105. The int cast truncates.
                        float exploreXp = m_world.WorldOffset.RelativePositionInSectionUnitsWrap(WorldLocation.CenterOfTheWorld).Length() * MaxZoomHeight + 20;
                        exploreXp += m_world.EnvironmentSystem.BeaufortScale * 10;

                        if (isIsland)
                        {
                            string message = "You discovered " + curSector.GetName() + "!";
                            Game.Scenarios.SpellLog.SendMessage(message, World.Player, SpellLogFlag.Discovered);
                        }
                        else if (m_world.EnvironmentSystem.BeaufortScale > 10)
                        {
                            string message = "You encountered a vicious storm in " + curSector.GetName() + "!";
                            Game.Scenarios.SpellLog.SendMessage(message, World.Player, SpellLogFlag.Discovered);
                        }
                        else
                        {
                            string message = "You crossed into " + curSector.GetName() + "!";
                            Game.Scenarios.SpellLog.SendMessage(message, World.Player, SpellLogFlag.Discovered);
                        }

                        m_world.Player.Character.AddExperience((int)exploreXp, Game.Scenarios.SpellLog, World.Player, m_world.SpellMan);

                        bigDiscovery = true;

                        // Crossing open sea for the first time drops a loot box. Each loot type
                        // gets a random count from Rand(0, 2 + level/2), using integer division,
                        // so level 5 gives Rand(0, 4). The box is placed within ±250 of the sector
                        // origin at Z 0.
                        if (!isIsland)
                        {
                            LootBox newLoot = LootBox.DefaultLoot;
                            WorldLocation lootLoc = new WorldLocation();
                            lootLoc.SectionIdx = m_world.CurrentSector.SectorPosition.SectionIdx;
                            for (int idx = 0; idx < LootBox.NumLootTypes; idx++)
                            {
                                newLoot.LootCount[idx] = MathUtil.Rand(0, 2 + m_world.Player.Character.CurrentLevel / 2);
                            }

                            lootLoc.PositionInSection = new Vector3(MathUtil.Rand(-250f, 250f),
                                MathUtil.Rand(-250f, 250f), 0);

                            newLoot.Location = lootLoc;
                            m_world.LootMan.AddLootBox(newLoot);
                        }
                    }

                    // The name plate colour follows the town faction: red for Alpha, blue for
                    // Beta, grey otherwise. Non-island sectors keep the default blue.
                    Color col = namePlateColor;
                    WorldLocation namePlateLoc = curSector.SectorPosition;

                    if (isIsland)
                    {
                        if (curSector.Town.Faction == Faction.Alpha)
                        {
                            col = new Color(1, 0.2f, 0.1f);
                        }
                        else if (curSector.Town.Faction == Faction.Beta)
                        {
                            col = new Color(0, 0.5f, 1);
                        }
                        else
                        {
                            col = new Color(0.7f, 0.7f, 0.7f);
                        }

                        // The plate sits one forward-length behind the dock area at height 20, or
                        // at the sector origin when there is no town.
                        if (curSector.Town.TownExists)
                        {
                            Vector3 townNamePos = curSector.Town.DockableArea.Position - curSector.Town.DockableArea.Forward;
                            townNamePos.Z = 20;
                            namePlateLoc.PositionInSection = townNamePos;
                        }
                        else
                        {
                            namePlateLoc.PositionInSection = new Vector3(0, 0, 20);
                        }
                    }
                    else
                    {
                        namePlateLoc.PositionInSection = new Vector3(0, 0, 20);
                    }

                    string sectorName = curSector.GetName();
                    // A true return from the HUD triggers the area sound at the plate's position
                    // relative to the ship.
                    if (m_hud.DelcareArea(sectorName, col, namePlateLoc, !isIsland, bigDiscovery))
                    {
                        Vector3 distPosRel = m_world.WorldOffset.RelativePositionWrap(namePlateLoc);
                        World.SoundWorld.DeclareArea(distPosRel);
                    }
                }
                else if (centerSqDist < exploreRadIslandSq)
                {
                    WorldLocation centerLoc = WorldLocation.CenterOfTheWorld;
                    centerLoc.PositionInSection = centerLoc.PositionInSection + new Vector3(0, 0, 20);

                    if (m_hud.DelcareArea(SectorName.Center, new Color(0.25f, 0.25f, 0.25f), centerLoc, false, bigDiscovery))
                    {
                        Vector3 distPosRel = m_world.WorldOffset.RelativePositionWrap(centerLoc);
                        World.SoundWorld.DeclareArea(distPosRel);
                    }
                }
                else
                {
                    // Otherwise the sea name is shown a quarter of a half section width ahead of
                    // the ship, at height 20. The area sound uses the sector-relative distPos
                    // instead of the plate position.
                    Color seaNamePlateColor = namePlateColor;
                    String seaName = SectorName.SeaName(secIdxCur);
                    WorldLocation namePlateLoc = m_world.WorldOffset;
                    Vector3 dirOut = ship.Spatial.Forward * WorldLocation.SectionHalfWidth * 0.25f;
                    Vector3 namePlatePos = namePlateLoc.PositionInSection + dirOut;
                    namePlatePos.Z = 20;
                    namePlateLoc.PositionInSection = namePlatePos;

                    if (m_hud.DelcareArea(seaName, seaNamePlateColor, namePlateLoc, true, bigDiscovery))
                    {
                        World.SoundWorld.DeclareArea(distPos);
                    }
                }
            }
        }
        
        /// <summary>
        /// 0 means the level has not been recorded yet; Update fills it on the first frame.
        /// </summary>
        public int LastLevel = 0;

        /// <summary>
        /// Trial nag state. The timer builds up during play and stops while the nag shows.
        /// </summary>
        bool m_demoNagOn;
        float m_timePlayedNag;

        /// <summary>
        /// Draws in this order: sky mask, G-buffer, reflection pass, main pass, then
        /// post-processing and HUD. It reads camera, sky and light state left by Update.
        /// </summary>
        public override void Draw(Renderer renderer, RunTime runTime)
        {
            Camera camera = m_world.WorldCamera;
            // The FOV is scaled into fovDegrees, which both auxiliary cameras are given through
            // SetFOV.
            float fovDegrees = m_world.WorldCamera.FOV * 57.29578f;

            // sun camera follows the view direction from the origin
            m_sunCamera.SetFOV(fovDegrees);
            m_sunCamera.Position = Vector3.Zero;
            m_sunCamera.LookAt(m_world.WorldCamera.Direction, m_cameraUpLast);

            // mirror the camera below the water plane
            m_cameraReflection.Near = camera.Near;
            m_cameraReflection.Far = camera.Far;
            m_cameraReflection.SetFOV(fovDegrees);
            Vector3 reflectPos = camera.Position;
            // The reflection camera's height is mirrored about the ship's height and clamped to
            // between -1000 and -2. For example, a camera at 10 with the ship at 0.5 gives -9.5.
            // The view direction's Z is negated and damped to 0.95.
            reflectPos.Z = MathUtil.Clamp(-reflectPos.Z + m_world.Player.Ship.Spatial.Position.Z, -1000, -2);
            m_cameraReflection.Position = reflectPos;
            Vector3 reflectDir = camera.Direction;
            reflectDir.Z = -reflectDir.Z * 0.95f;
            Vector3 reflectUp = camera.Up;
            reflectUp.Z = -reflectUp.Z;
            m_cameraReflection.LookAt(reflectPos + reflectDir, reflectUp);

            m_sunCameraReflection.SetFOV(fovDegrees);
            m_sunCameraReflection.Position = Vector3.Zero;
            m_sunCameraReflection.LookAt(m_cameraReflection.Direction, -m_cameraUpLast);

            renderer.Push(m_skyLight, true);

            bool postProcess = true;

            Vector4 fogColor = m_world.EnvironmentSystem.FogColor;
            Vector3 fogHue = new Vector3(fogColor.X, fogColor.Y, fogColor.Z);
            float foginess = m_world.EnvironmentSystem.Foginess;
            float clearness = 1 - foginess;
            renderer.FogColor = fogHue;

            Vector4 ambient = m_world.EnvironmentSystem.AmbientLight;
            ambient.W = 1;
            renderer.Push(m_skyLight, true);
            renderer.AmbientLight = ambient;

            float fogFar = CameraDistanceMax * clearness;
            // Fog pulls the far plane in. Foginess 0 keeps 5000, 0.5 gives 3750 and 1 gives 2500.
            camera.Far = (CameraDistanceMax + fogFar) * 0.5f;

            Vector3 lightDir = m_skyLight.Position;
            MathUtil.Normalize(ref lightDir);
            float rain = World.EnvironmentSystem.RainPower;
            Vector3 windDir = m_world.EnvironmentSystem.WindDir;
            float windSpeed = m_world.EnvironmentSystem.WindSpeedPercent;
            float windTime = m_world.EnvironmentSystem.WindAnimateTime;
            float nightCycle = m_world.EnvironmentSystem.NightCycle;
            // Brightness is squared, so a setting of 0.8 becomes 0.64.
            float brightness = Game.GameSettings.Brightness * Game.GameSettings.Brightness;

            // Passes the per-frame shading inputs in one call. These include the section offset in
            // world units, the light direction, sky and wind state, cloud and fog colours from the
            // current and four neighbouring environments, the sun position scaled by 1000, and the
            // shadow distance.
            RenderHelper.Update(runTime, Game.AssetDB, camera, m_cameraReflection,
                World.WorldOffset.SectionPosInSectionUnits * WorldLocation.SectionWidth,
                lightDir, nightCycle, m_world.EnvironmentSystem.GalaxyRot,
                m_skySun.Spatial.Position * 1000, m_moon.Spatial.Position,
                ambient, windDir, windSpeed, windTime,
                World.EnvironmentSystem.CloudColor,
                World.EnvironmentSystemArr[0].CloudColor,
                World.EnvironmentSystemArr[1].CloudColor,
                World.EnvironmentSystemArr[2].CloudColor,
                World.EnvironmentSystemArr[3].CloudColor,
                rain,
                World.EnvironmentSystem.FogColor,
                World.EnvironmentSystemArr[0].FogColor,
                World.EnvironmentSystemArr[1].FogColor,
                World.EnvironmentSystemArr[2].FogColor,
                World.EnvironmentSystemArr[3].FogColor,
                m_skyLight, m_shadowDist, brightness);

            // sky mask
            renderer.SetMaskSkyTarget();
            // The sky mask is cleared to black and receives only the alpha sky layer and the
            // particles.
            renderer.ClearScreen(Color.Black);
            renderer.PushNoCull(m_skyBoxAlpha, false);
            renderer.FlushMeshAll(runTime.FrameTime, camera, 100, false);
            renderer.Push(m_world.ParticleGeo.Meshes, camera);
            renderer.FlushMeshesGBuffer(camera);
            renderer.EndRenderTarget();

            // gbuffer
            renderer.SetGBufferTarget();
            // The G-buffer gets trees, the current town, nearby terrain, area-declare depth
            // sprites, ships, loot and cloth, each pushed and flushed in turn.
            renderer.ClearScreen(Color.White);

            WorldSector[] sectors = m_world.Sectors;
            int numSectors = sectors.Length;
            float treeDist = 1024 * 1024;
            WorldLocation worldLoc = World.WorldOffset;

            for (int idx = 0; idx < numSectors; idx++)
            {
                WorldSector sector = sectors[idx];
                // The non-short-circuit & evaluates the distance test even for sectors with no
                // trees.
                if (sector.Trees.Count > 0 &
                    (sector.SectorPosition.RelativePositionWrap(worldLoc).LengthSquared() < treeDist))
                {
                    // The shared tree spatial is moved relative to the world offset here.
                    // DrawScene sets it again for its own passes.
                    Vector3 relPos = worldLoc.RelativeWorldSectionPositionWrap(sector.SectorPosition);
                    sector.Trees.Spatial.Position = relPos;
                    renderer.Push(sector.Trees.PropEntities, camera);
                }
            }

            renderer.FlushMeshesGBuffer(camera);
            renderer.Push(m_world.CurrentSector.Town.Props, camera);
            renderer.FlushMeshesGBuffer(camera);
            renderer.FlushMeshesGBuffer(camera);

            Vector3 camPos = camera.Position;
            float terrainDist = 1280 * 1280;

            for (int idx = 0; idx < numSectors; idx++)
            {
                WorldSector sector = m_world.Sectors[idx];
                List<MeshEntity> entList = sector.TerrainGeometry.Meshes;
                int entCount = entList.Count;

                for (int entIndex = 0; entIndex < entCount; entIndex++)
                {
                    MeshEntity ent = entList[entIndex];
                    if ((ent.WorldBounds.Center - camPos).LengthSquared() < terrainDist)
                    {
                        renderer.Push(ent, camera);
                    }
                }
            }

            renderer.FlushMeshesGBuffer(camera);

            renderer.Push(m_hud.m_areaDeclareDepth);
            renderer.Push(m_hud.m_areaDeclareDepthOld);
            renderer.FlushSpritesUseCurrentViewport();

            WorldLocation shipWorldLoc = m_world.WorldOffset;
            var instances = m_world.AllPlayerInstances;
            int numPlayers = instances.Count;
            float shipDist = 512 * 512;
            // This is compared with a squared distance, so nest props appear within about 86.6
            // units here, while DrawScene uses 150.
            float nestDist = 7500;

            for (int pilotIndex = 0; pilotIndex < numPlayers; pilotIndex++)
            {
                PlayerInstance pilot = instances[pilotIndex];
                Ship ship = pilot.Ship;

                Vector3 shipPos;
                ship.Location.RelativePositionWrap(ref shipWorldLoc, out shipPos);

                float distSq = shipPos.LengthSquared();
                if (distSq < shipDist)
                {
                    renderer.Push(ship.ShipProp, camera);

                    if (distSq < nestDist)
                    {
                        renderer.Push(ship.NestProps, camera);
                        renderer.Push(ship.NestPropsShutter, camera);
                    }
                }
            }

            renderer.Push(m_world.LootMan.LootBoxProps, camera);
            renderer.Push(m_world.Cloth.MeshEntities, camera);
            renderer.FlushMeshesGBuffer(camera);
            renderer.EndRenderTarget();

            renderer.FogDistance = foginess;
            renderer.FlushMeshSetup(camera, postProcess);

            // reflection pass
            RenderEntity.ForceLOD = true;
            // ForceLOD stays on for the whole reflection pass and is cleared after it. The
            // reflection matrix mirrors across the plane through the origin with normal +Z.
            renderer.SetReflectionRenderTarget();
            renderer.ClearScreen(Color.Black);
            renderer.SetReflectionMatrix(Vector3.Zero, Vector3.UnitZ);

            // The first reflected draw has only the sky flag set, without the oblique clip. The
            // second enables clipping at z = 0 and draws props, terrain, sun, moon, particles and
            // meta, but not the sky box.
            m_cameraReflection.DisableObliqueProjection();
            DrawScene(runTime, renderer, m_cameraReflection, m_sunCameraReflection,
                false, false, false, true, false, false, false, false, true);

            m_cameraReflection.EnableObliqueProjection(new Vector4(0, 0, 1, 0));
            DrawScene(runTime, renderer, m_cameraReflection, m_sunCameraReflection,
                true, true, false, false, true, true, true, true, true);

            renderer.EnablePostTransform = false;
            RenderEntity.ForceLOD = false;
            renderer.FlushBuffers();

            // With postProcess set, the reflection target is closed and processed before the main
            // pass starts.
            if (postProcess)
            {
                renderer.EndRenderTarget();
                renderer.ReflectProcess();
            }

            // main pass
            if (postProcess)
            {
                renderer.SetPostProcessTarget();
            }
            else
            {
                renderer.EndRenderTarget();
            }

            renderer.ClearScreen(Color.LimeGreen);

            // The main pass sets every layer flag and does not set reflect.
            DrawScene(runTime, renderer, camera, m_sunCamera,
                true, true, true, true, true, true, true, true, false);

            renderer.FlushMeshAll(runTime.FrameTime, camera, 100, false);
            renderer.FlushMeshLightShaderComplete();

            if (postProcess)
            {
                renderer.EndRenderTarget();
                // The sea is drawn into the pre-alpha G-buffer. It is then drawn again into the
                // G-buffer with both particle sets and the 3D HUD, before bloom and the final
                // post-process.
                renderer.SetGBufferPreAlphaTarget();
                renderer.DrawGBufferPreAlpha();
                renderer.Push(m_world.SeaGeometry.Meshes, camera);
                renderer.FlushMeshesGBuffer(camera);

                renderer.SetGBufferTarget();
                renderer.Push(m_world.SeaGeometry.Meshes, camera);
                renderer.FlushMeshesGBuffer(camera);
                renderer.Push(m_world.EnvironmentParticleGeo.Meshes, camera);
                renderer.FlushMeshesGBuffer(camera);
                renderer.Push(m_world.ParticleGeo.Meshes, camera);
                renderer.FlushMeshesGBuffer(camera);
                m_hud.Draw3DGBuffer(renderer, runTime, camera);
                renderer.EndRenderTarget();

                renderer.PostProcessBloom();
                renderer.PostProcess();
            }

            // Screen HUD sprites are drawn last, over the post-processed image.
            m_hud.DrawScreen(renderer, runTime);
            renderer.FlushSprites();

            renderer.Push(m_skyLight, true);
        }

        /// <summary>
        /// Draws one camera's scene as layers, each flushed before the next. The order is terrain,
        /// stars, sun glow and core, moon, sky box, sun halo, environment particles, towns and
        /// trees, area plates, ships and loot, birds, the sea depth mesh, the sea, the 3D HUD and
        /// particles. The sun and moon use sunCamera and everything else uses camera.
        /// </summary>
        void DrawScene(
            RunTime runTime,
            Renderer renderer,
            Camera camera,
            Camera sunCamera,
            bool drawProps,
            bool drawTerrain,
            bool drawWater,
            bool drawSkyBox,
            bool drawSun,
            bool drawMoon,
            bool drawParticles,
            bool drawMeta,
            bool reflect)
        {
            //draw stuff

            if (drawTerrain)
            {
                int numSectors = m_world.Sectors.Length;
                Vector3 camPos = camera.Position;
                // Terrain chunks are culled to within 1280 units of this camera, using the squared
                // distance.
                float SDist = 1280 * 1280;

                for (int idx = 0; idx < numSectors; idx++)
                {
                    WorldSector sector = m_world.Sectors[idx];
                    List<MeshEntity> entList = sector.TerrainGeometry.Meshes;
                    int entCount = entList.Count;

                    for (int entIndex = 0; entIndex < entCount; entIndex++)
                    {
                        MeshEntity ent = entList[entIndex];
                        Vector3 entPos = ent.WorldBounds.Center;
                        if ((entPos - camPos).LengthSquared() < SDist)
                        {
                            renderer.Push(ent, camera);
                        }
                    }
                }

                renderer.FlushMeshAll(runTime.FrameTime, camera, 100, false);
            }

            if (drawSkyBox)
            {
                renderer.PushNoCull(m_skyStars, false);
                renderer.FlushMeshAll(runTime.FrameTime, camera, 10, false);
                
            }

            if (drawSun)
            {
                renderer.Push(m_skySun2, sunCamera);
                // Reflected passes skip the sun core and the moon disc but keep their glows.
                if (!reflect)
                {
                    renderer.Push(m_skySun, sunCamera);
                }

                renderer.FlushMeshAll(runTime.FrameTime, sunCamera, 10, false);
                
            }

            if (drawMoon)
            {
                if (!reflect)
                {
                    renderer.PushNoCull(m_moon, true);
                    renderer.FlushMeshAll(runTime.FrameTime, sunCamera, 10, false);
                }

                renderer.PushNoCull(m_moonGlow, true);
                renderer.FlushMeshAll(runTime.FrameTime, sunCamera, 10, false);
            }

            if (drawSkyBox)
            {
                renderer.PushNoCull(m_skyBox, false);
                renderer.FlushMeshAll(runTime.FrameTime, camera, 10, false);
            }

            if (drawSun)
            {
                renderer.Push(m_skySun3, sunCamera);
                renderer.FlushMeshAll(runTime.FrameTime, sunCamera, 10, false);
            }

            // Draw Sky

            if (drawSkyBox)
            {
                // Environment particles need both the sky and the particle flags. Among Draw's
                // three calls, only the main pass sets both.
                if (drawParticles)
                {
                    renderer.Push(m_world.EnvironmentParticleGeo.Meshes, camera);
                    renderer.FlushMeshAll(runTime.FrameTime, camera, 60, true);
                }
            }

            int bucket = 200;

            //props above water

            if (drawProps)
            {
                WorldSector[] sectors = this.m_world.Sectors;
                int numSectors = sectors.Length;
                // Towns are drawn within 600 units and trees within 1024, each measured from the
                // world offset.
                float SDist = 600 * 600;
                float TDist = 1024 * 1024;
                WorldLocation worldLoc = this.World.WorldOffset;
                for (int idx = 0; idx < numSectors; idx++)
                {
                    WorldSector sector = sectors[idx];
                    if (sector.Town.TownExists)
                    {
                        WorldLocation sectorLoc = sector.Town.Location;
                        sectorLoc.PositionInSection = sector.Town.TownPos;
                        Vector3 townPos = sectorLoc.RelativePositionWrap(worldLoc);
                        if (townPos.LengthSquared() < SDist)
                        {
                            renderer.Push(sector.Town.Props, camera);
                        }
                    }
                }

                renderer.FlushMeshAll(runTime.FrameTime, camera, 50, false);

                for (int idx = 0; idx < numSectors; idx++)
                {
                    WorldSector sector = sectors[idx];
                    if (sector.Trees.Count > 0 &
                        (sector.SectorPosition.RelativePositionWrap(worldLoc).LengthSquared() < TDist))
                    {
                        Vector3 relPos = worldLoc.RelativeWorldSectionPositionWrap(sector.SectorPosition);
                        sector.Trees.Spatial.Position = relPos;
                        renderer.Push(sector.Trees.PropEntities, camera);
                    }
                }

                renderer.FlushMeshAll(runTime.FrameTime, camera, 30, false);
            }

            if (drawMeta)
            {
                // Reflected passes use the HUD's reflected area plates instead of the normal ones.
                if (!reflect)
                {
                    renderer.Push(m_hud.m_areaDeclare);
                    renderer.Push(m_hud.m_areaDeclareOld);
                }
                else
                {
                    renderer.Push(m_hud.m_areaDeclareReflect);
                    renderer.Push(m_hud.m_areaDeclareReflectOld);
                }

                renderer.FlushSpritesUseCurrentViewport();
            }

            if (drawProps)
            {
                //ents
                WorldLocation worldLoc = m_world.WorldOffset;
                var instances = this.m_world.AllPlayerInstances;
                int numPlayers = instances.Count;

                // Ships are drawn within 512 units, and nest props within 150. Bird messengers are
                // pushed for every pilot regardless of distance.
                float SDist = 512 * 512;
                float TDist = 150 * 150;

                for (int pilotIndex = 0; pilotIndex < numPlayers; pilotIndex++)
                {
                    PlayerInstance pilot = instances[pilotIndex];
                    Ship ship = pilot.Ship;

                    Vector3 shipPos;
                    ship.Location.RelativePositionWrap(ref worldLoc, out shipPos);

                    float distSq = shipPos.LengthSquared();
                    if (distSq < SDist)
                    {
                        renderer.Push(ship.ShipProp, camera);
                        renderer.Push(ship.ShipPropDetail, camera);

                        if (distSq < TDist)
                        {
                            renderer.Push(ship.NestProps, camera);
                            renderer.Push(ship.NestPropsShutter, camera);
                        }
                    }

                    renderer.Push(pilot.BirdMessenger, camera);
                }

                renderer.Push(m_world.LootMan.LootBoxProps, camera);
                renderer.Push(m_world.Cloth.MeshEntities, camera);
                renderer.FlushMeshAll(runTime.FrameTime, camera, bucket, true);
                if (!reflect)
                {
                    //dont let trickster birds reflect
                    renderer.Push(World.Birds.BirdEnts, camera);
                    renderer.FlushMeshAll(runTime.FrameTime, camera, 24, true);
                }
            }

            //======================================================
            //pre-water geom

            if (drawWater)
            {
                // The sea's depth mesh is flushed before the sea surface meshes. Water is drawn
                // only when the pass sets drawWater.
                renderer.Push(m_world.SeaGeometry.ZMesh, camera);
                renderer.FlushMeshAll(runTime.FrameTime, camera, 4, false);
            }
            
            //reflective stuff, ie water

            if (drawWater)
            {
                renderer.Push(m_world.SeaGeometry.Meshes, camera);
                renderer.FlushMeshAll(runTime.FrameTime, camera, 4, false);
            }

            if (drawMeta)
            {
                m_hud.Draw3D(renderer, runTime, camera);
                renderer.FlushSpritesUseCurrentViewport();
            }

            // Particles are drawn after the water and meta layers, followed by the HUD's post-3D
            // layer.
            if (drawParticles)
            {
                renderer.Push(
                    m_world.ParticleGeo.Meshes, camera);
                renderer.FlushMeshAll(runTime.FrameTime, camera, 60, true);

                m_hud.Draw3DPost(renderer, runTime, camera);
            }
        }
        
        /// <summary>
        /// Adds up frame time toward Update's five-second effect trigger.
        /// </summary>
        float m_effectTime = 0;

        /// <summary>
        /// Positioned every Update: the sparkle 70 units ahead of the ship's splash point, and the
        /// light sparkle on the water toward the sky light.
        /// </summary>
        Spatial m_waterSparkleLightSpatial = new Spatial();
        Spatial m_waterSparkleSpatial = new Spatial();
  }
}
