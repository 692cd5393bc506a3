/*
 * Uploads the per-frame parameters shared by the listed effects. Update first derives the values
 * that need work: inverse view rotations for the main and reflection cameras, the sun's screen
 * position, the far frustum corners, and remapped night and rain values. It then resolves each
 * effect handle through the asset database and sets the same full parameter set on it. The arrays
 * it fills are static and reused across calls.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;

namespace ProjectB
{
    class RenderHelper
    {
        /// <summary>
        /// Every effect named here receives the whole parameter set in Update; an effect added to
        /// this list gets it with no other change.
        /// </summary>
        private static Handle<Effect>[] FX = new Handle<Effect>[] {
            new Handle<Effect>("fx_postprocessdof"),
            new Handle<Effect>("fx_postprocesseffects"),
            new Handle<Effect>("fx_particle_cloud"),
            new Handle<Effect>("fx_particle_smoke"),
            new Handle<Effect>("fx_particle_water"),
            new Handle<Effect>("fx_particle_rain"),
            new Handle<Effect>("fx_particle_splash"),
            new Handle<Effect>("fx_particle_fire"),
            new Handle<Effect>("fx_cloth"),
            new Handle<Effect>("fx_downscalereflect"),
            new Handle<Effect>("fx_downscale"),
            new Handle<Effect>("fx_downscalebloom"),
            new Handle<Effect>("fx_downscalebloom2"),
            new Handle<Effect>("fx_downscalebloom3"),
            new Handle<Effect>("fx_bloommask"),
            new Handle<Effect>("fx_terrain"),
            new Handle<Effect>("fx_terrainlod"),
            new Handle<Effect>("fx_sky"),
            new Handle<Effect>("fx_skyalpha"),
            new Handle<Effect>("fx_skystars"),
            new Handle<Effect>("fx_shadowmap"),
            new Handle<Effect>("fx_gbuffer"),
            new Handle<Effect>("fx_gbuffer_cut"),
            new Handle<Effect>("fx_gbuffer_water"),
            new Handle<Effect>("fx_gbuffer_cloth"),
            new Handle<Effect>("fx_gbuffer_sky"),
            new Handle<Effect>("fx_gbuffer_particle"),
            new Handle<Effect>("fx_gbuffer_particlewater"),
            new Handle<Effect>("fx_gbuffer_particlesplash"),
            new Handle<Effect>("fx_gbuffer_smoke"),
            new Handle<Effect>("fx_prop_norm"),
            new Handle<Effect>("fx_propcut_norm"),
            new Handle<Effect>("fx_propcut_norm_glow"),
            new Handle<Effect>("fx_prop_norm_glow"),
            new Handle<Effect>("fx_water"),
            new Handle<Effect>("fx_moon"),
            new Handle<Effect>("fx_z_water"),
            new Handle<Effect>("fx_target"),

            new Handle<Effect>("fx_tree"),
            new Handle<Effect>("fx_gbuffer_tree"),
        };

        /// <summary>
        /// These are the parameter names the shaders see, and some differ from the field names,
        /// e.g. SunPosition sets SunPos and CamDirection sets CameraDirection.
        /// </summary>
        private static Handle<string> 
            SunDirection = new Handle<string>("SunDirection"),
            CamDirection = new Handle<string>("CameraDirection"),
            CamPos = new Handle<string>("CameraPos"),
            CamUp = new Handle<string>("CameraUp"),
            CamRight = new Handle<string>("CameraRight"),
            ViewSpace = new Handle<string>("ViewSpace"),
            ViewSpaceReflect = new Handle<string>("ViewSpaceReflect"),
            ShadowDist = new Handle<string>("ShadowDist"),
            WindDir = new Handle<string>("WindDir"),
            GalaxyRot = new Handle<string>("GalaxyRot"),
            WindIntensity = new Handle<string>("WindIntensity"),
            AnimateTime = new Handle<string>("AnimateTime"),
            WeatherAnimTime = new Handle<string>("WeatherAnimTime"),
            GBufferDistance = new Handle<string>("GBufferDistance"),
            SunUV = new Handle<string>("SunUV"),
            LightHue = new Handle<string>("LightHue"),
            FrustumCorners = new Handle<string>("FrustumCorners"),
            CloudColor = new Handle<string>("CloudColor"),
            CloudColorArr = new Handle<string>("CloudColorArr"),

            SunPosition = new Handle<string>("SunPos"),
            MoonPosition = new Handle<string>("MoonPos"),
            AmbientLight = new Handle<string>("AmbientLight"),
            SectorPos = new Handle<string>("SectorPos"),
            StarMap = new Handle<string>("StarMap"),
            StarMapBG = new Handle<string>("StarMapBG"),
            WindAnimateTime = new Handle<string>("WindAnimateTime"),
            NightIntensity = new Handle<string>("NightIntensity"),
            RainPower = new Handle<string>("RainPower"),
            NoiseBG = new Handle<string>("NoiseBG"),
            Brightness = new Handle<string>("Brightness"),
            FogColor = new Handle<string>("FogColor"),
            FogColorArr = new Handle<string>("FogColorArr");

        private static Handle<TextureCube>
            TexStarMap = new Handle<TextureCube>("txc_stars"),
            TexStarMapBG = new Handle<TextureCube>("txc_stars_noise"),
            TexNoiseBG = new Handle<TextureCube>("txc_noise");

        /// <summary>
        /// Allocated once; BoundingFrustum.GetCorners fills eight corners, so the larger array must
        /// keep at least eight slots.
        /// </summary>
        private static Vector3[]
            FrustumCornerArray8 = new Vector3[8],
            FrustumCornerArray4 = new Vector3[4];
        private static Vector4[]
            CloudColorArray4 = new Vector4[4],
            FogColorArray4 = new Vector4[4];

        public static void Update(RunTime runTime,
            AssetDB db,
            Camera camera,
            Camera cameraReflect,
            Vector3 sectorPos,
            Vector3 sunDir,
            float nightIntensity,
            Quaternion galaxyRot,
            Vector3 sunPos,
            Vector3 moonPos,
            Vector4 ambientLight,
            Vector3 windDir,
            float windPercent,
            float windAnimateTime,
            Vector4 cloudColor,
            Vector4 cloudColor0,
            Vector4 cloudColor1,
            Vector4 cloudColor2,
            Vector4 cloudColor3,
            float rainPower,
            Vector4 fogColor,
            Vector4 fogColor0,
            Vector4 fogColor1,
            Vector4 fogColor2,
            Vector4 fogColor3,
            Light light,
            float shadowDist,
            float brightness)
        {
            // Set regular camera inverse view
            Matrix vs = Matrix.Identity;
            // Placing the camera basis in an identity matrix gives a rotation with no translation;
            // inverting it yields the view-space rotation, and the same is done for the reflection
            // camera.
            vs.Forward = camera.Direction;
            vs.Right = camera.Right;
            vs.Up = camera.Up;
            Matrix.Invert(ref vs, out vs);
            Matrix vr = Matrix.Identity;
            vr.Forward = cameraReflect.Direction;
            vr.Right = cameraReflect.Right;
            vr.Up = cameraReflect.Up;
            Matrix.Invert(ref vr, out vr);

            // Set screen space sun position
            Vector4 sun4 = new Vector4(light.Position + camera.Position, 1);
            // Adding camera.Position treats light.Position as an offset from the camera, and w = 1
            // makes it a point; the frustum's matrix then takes it to clip space.
            sun4 = Vector4.Transform(sun4, camera.BoundingFrustum.Matrix);
            Vector3 sun = new Vector3(sun4.X, sun4.Y, sun4.Z);
            // Dividing by |W| rather than W keeps the signs of X and Y when W is negative, and a
            // zero W skips the divide instead of producing infinities.
            if (MathUtil.Abs(sun4.W) > 0)
            {
                sun /= MathUtil.Abs(sun4.W);
            }
            // Maps clip range −1..1 to 0..1 and flips Y for texture space; NDC (0.5, 0.5) becomes
            // (0.75, 0.25).
            sun.X = (sun.X * .5f + .5f);
            sun.Y = (sun.Y * .5f + .5f);
            sun.Y = 1 - sun.Y;

            // Calculate frustum corners
            camera.BoundingFrustum.GetCorners(FrustumCornerArray8);
            // Corners 4 to 7 are the far plane; slots 2 and 3 take corners 7 and 6, and shaders
            // reading FrustumCorners depend on this order.
            FrustumCornerArray4[0] = FrustumCornerArray8[4];
            FrustumCornerArray4[1] = FrustumCornerArray8[5];
            FrustumCornerArray4[2] = FrustumCornerArray8[7];
            FrustumCornerArray4[3] = FrustumCornerArray8[6];

            // Set cloud colors
            CloudColorArray4[0] = cloudColor0;
            CloudColorArray4[1] = cloudColor1;
            CloudColorArray4[2] = cloudColor2;
            CloudColorArray4[3] = cloudColor3;

            // Slot order follows the parameter order fogColor0 to fogColor3, as with the cloud
            // colours above.
            FogColorArray4[0] = fogColor0;
            FogColorArray4[1] = fogColor1;
            FogColorArray4[2] = fogColor2;
            FogColorArray4[3] = fogColor3;

            // Computed once outside the loop, like the other derived values, and shared by every
            // effect.
            Matrix gr = Matrix.CreateFromQuaternion(galaxyRot);
            // Night intensity becomes 1 − (1 − n)²: 0 and 1 stay put and 0.5 becomes 0.75. The
            // parameter itself is overwritten, so effects only ever see the remapped value.
            nightIntensity = 1 - nightIntensity;
            nightIntensity = 1 - nightIntensity * nightIntensity;
            // Rain power is squared, so 0.5 becomes 0.25 and 1 stays 1.
            rainPower *= rainPower;

            // for all FX
            for (int i = 0; i < FX.Length; i++)
            {
                // Resolved through the asset database on every call; the three cube textures below
                // are likewise fetched again for each effect.
                Shader FXi = db.Get(FX[i]);
                FXi.SetValue(SunDirection, sunDir);
                FXi.SetValue(SunPosition, sunPos);
                FXi.SetValue(MoonPosition, moonPos);
                FXi.SetValue(CamDirection, camera.Direction);
                FXi.SetValue(CamPos, camera.Position);
                FXi.SetValue(CamUp, camera.Up);
                FXi.SetValue(CamRight, camera.Right);
                FXi.SetValue(WindIntensity, windPercent);
                FXi.SetValue(WindDir, windDir);
                FXi.SetValue(WindAnimateTime, windAnimateTime);
                FXi.SetValue(AnimateTime, runTime.GameTime);
                // Weather time is doubled and cast to float before upload.
                FXi.SetValue(WeatherAnimTime, (float)(runTime.WeatherTimeUnit * 2));
                FXi.SetValue(FrustumCorners, FrustumCornerArray4);
                FXi.SetValue(SectorPos, sectorPos);
                FXi.SetValue(NightIntensity, nightIntensity);
                FXi.SetValue(GalaxyRot, gr);
                FXi.SetValue(ShadowDist, shadowDist);
                FXi.SetValue(StarMap, (Texture)db.Get(TexStarMap));
                FXi.SetValue(StarMapBG, (Texture)db.Get(TexStarMapBG));
                FXi.SetValue(NoiseBG, (Texture)db.Get(TexNoiseBG));
                FXi.SetValue(CloudColor, cloudColor);
                FXi.SetValue(CloudColorArr, CloudColorArray4);
                FXi.SetValue(FogColor, fogColor);
                FXi.SetValue(FogColorArr, FogColorArray4);

                // GBufferDistance is fixed at 1000 rather than taken from a parameter.
                FXi.SetValue(GBufferDistance, 1000f);
                FXi.SetValue(LightHue, light.Hue.ToVector4());
                FXi.SetValue(RainPower, rainPower);
                // Light values go through the LightSet1 property instead of SetValue.
                FXi.LightSet1 = light.LightValues;
                FXi.SetValue(AmbientLight, ambientLight);
                // ViewSpace and ViewSpaceReflect receive the two inverted rotations built at the
                // top of the method.
                FXi.SetValue(ViewSpace, vs);
                FXi.SetValue(ViewSpaceReflect, vr);
                // SunUV carries the screen position computed above, with Z included as divided by
                // |W|.
                FXi.SetValue(SunUV, sun);
                FXi.SetValue(Brightness, brightness);
            }
        }
    }
}
