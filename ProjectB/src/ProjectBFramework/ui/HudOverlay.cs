/*
 * Positions and fades the sailing HUD each frame from world state. Update projects area locations
 * and the ship through the camera's view-projection matrix into normalised screen coordinates. It
 * culls anything behind the camera or fully faded, and writes position, rotation and tint into the
 * ScreenText and ScreenSprite objects. DelcareArea swaps the current and previous plates, so a new
 * name fades in while the old one fades out. Update must run before drawing, since the culling and
 * tints are set there.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// The sailing HUD: area name plates, the wind navigator and the trial nag.
    /// </summary>
    public class HudOverlay
    {
        /// <summary>
        /// Fade times are in FrameTime units: a plate ramps to full over FadeIn, holds until
        /// m_areaHold, then reaches zero FadeOut later.
        /// </summary>
        private const float FadeIn = 1f;
        private const float FadeOut = 2f;
        private const float NavigatorRadius = 0.2f;

        /// <summary>Name plate of the current area and the fading previous one (main pass).</summary>
        public ScreenText m_areaDeclare;
        public ScreenText m_areaDeclareOld;
        /// <summary>Plates for the reflection and GBuffer passes; kept culled.</summary>
        public ScreenText m_areaDeclareReflect;
        public ScreenText m_areaDeclareReflectOld;
        public ScreenText m_areaDeclareDepth;
        public ScreenText m_areaDeclareDepthOld;

        private string m_areaName;
        private WorldLocation m_areaLoc;
        private WorldLocation m_areaLocOld;
        private Color m_areaColor;
        private Color m_areaColorOld;
        /// <summary>
        /// Time since the current area was declared, and how long its plate stays fully opaque (5,
        /// or 8 for a big discovery).
        /// </summary>
        private float m_areaTime;
        private float m_areaHold;
        /// <summary>
        /// Opacity of the previous plate, taken at the moment of switching and then reduced
        /// linearly by frame time.
        /// </summary>
        private float m_areaAlphaOld;

        private ScreenSprite m_windNavigator;
        private float m_windAlpha;
        private bool m_windOn;

        private ScreenSprite m_nagBack;
        private ScreenText m_nagText;

        public HudOverlay(GameManager game)
        {
            m_areaDeclare = CreatePlate();
            m_areaDeclareOld = CreatePlate();
            m_areaDeclareReflect = CreatePlate();
            m_areaDeclareReflectOld = CreatePlate();
            m_areaDeclareDepth = CreatePlate();
            m_areaDeclareDepthOld = CreatePlate();

            m_windNavigator = new ScreenSprite(new Handle<Texture2D>("ui_cloud_blow"));
            m_windNavigator.Origin = new Vector2(0.5f, 0.5f);
            m_windNavigator.Scale = new Vector2(0.12f, 0.12f);
            m_windNavigator.CorrectAspect = true;
            m_windNavigator.Cull = true;

            m_nagBack = new ScreenSprite(new Handle<Texture2D>("tl_white"), new Vector2(0.5f, 0.5f), new Vector2(1f, 0.2f));
            m_nagBack.Origin = new Vector2(0.5f, 0.5f);
            m_nagBack.Tint = new Color(0f, 0f, 0f, 0.6f);
            m_nagBack.Depth = 0.2f;
            m_nagBack.Cull = true;

            m_nagText = new ScreenText(Palette.Font, new Vector2(0.5f, 0.5f), new Vector2(0.8f, 0.12f));
            m_nagText.Alignment = ScreenText.Justification.Center;
            m_nagText.Depth = 0.1f;
            m_nagText.Cull = true;
            m_nagText.Text.Append("Trial Mode\nPress A to unlock the full game - B to keep sailing");
        }

        private static ScreenText CreatePlate()
        {
            ScreenText plate = new ScreenText(Palette.Font);
            plate.Alignment = ScreenText.Justification.Center;
            plate.ShadowColor = Color.Black;
            plate.Depth = 0.3f;
            plate.Cull = true;
            return plate;
        }

        /// <summary>Shows the trial "buy" banner.</summary>
        public bool DemoNag
        {
            set
            {
                m_nagBack.Cull = !value;
                m_nagText.Cull = !value;
            }
        }

        /// <summary>Shows the wind-direction navigator around the ship.</summary>
        public bool WindNavigatorOn
        {
            set { m_windOn = value; }
        }

        /// <summary>Shows the name plate of a newly entered area; true only for a new name.</summary>
        public bool DelcareArea(string name, Color color, WorldLocation location, bool isSea, bool bigDiscovery)
        {
            // Re-declaring the current name is ignored, so the timer is not restarted while the
            // ship stays in one area; a null name before any declaration also returns false, since
            // m_areaName starts null.
            if (name == m_areaName)
            {
                return false;
            }

            // Swapping the objects instead of copying lets the outgoing plate keep its text and
            // scale while the fresh one is rewritten.
            ScreenText old = m_areaDeclareOld;
            m_areaDeclareOld = m_areaDeclare;
            m_areaDeclare = old;
            m_areaLocOld = m_areaLoc;
            m_areaColorOld = m_areaColor;
            m_areaAlphaOld = PlateAlpha();

            m_areaName = name;
            m_areaLoc = location;
            m_areaColor = color;
            m_areaTime = 0f;
            m_areaHold = bigDiscovery ? 8f : 5f;

            // Land names get a larger box than sea names, and a big discovery scales it by 1.25,
            // e.g. land 0.4 by 0.07 becomes 0.5 by 0.0875.
            Vector2 box = isSea ? new Vector2(0.3f, 0.05f) : new Vector2(0.4f, 0.07f);
            m_areaDeclare.Scale = bigDiscovery ? box * 1.25f : box;
            m_areaDeclare.Text.Length = 0;
            m_areaDeclare.Text.Append(name);
            return true;
        }

        private float PlateAlpha()
        {
            if (m_areaName == null)
            {
                return 0f;
            }
            // With a hold of 5: at time 0.5 fadeIn is 0.5; from 1 to 5 both terms are at least 1,
            // so alpha saturates to 1; at 6 fadeOut is (5+2-6)/2 = 0.5; from 7 on it is 0 and the
            // plate is culled.
            float fadeIn = m_areaTime / FadeIn;
            float fadeOut = (m_areaHold + FadeOut - m_areaTime) / FadeOut;
            return MathUtil.Saturate(Math.Min(fadeIn, fadeOut));
        }

        public void Update(RunTime runTime, World world, Viewport standard, Viewport hud)
        {
            float dt = runTime.FrameTime;
            Matrix viewProj = world.WorldCamera.BoundingFrustum.Matrix;

            m_areaTime += dt;
            // The old plate fades at a fixed rate, so from full opacity it is gone after one time
            // unit.
            m_areaAlphaOld = MathUtil.Saturate(m_areaAlphaOld - dt);
            PlacePlate(m_areaDeclare, world, viewProj, m_areaLoc, m_areaColor, PlateAlpha());
            PlacePlate(m_areaDeclareOld, world, viewProj, m_areaLocOld, m_areaColorOld, m_areaAlphaOld);

            m_windAlpha = MathUtil.Saturate(m_windAlpha + (m_windOn ? dt : -dt));
            Vector3 shipPos = world.Player.Ship.Spatial.Position;
            Vector3 windDir = world.EnvironmentSystem.WindDir;
            windDir.Z = 0f;
            Vector2 ship;
            Vector2 downwind;
            // The non-short-circuit & runs both projections, so both out values are assigned; the
            // tip is a point 10 units downwind of the ship.
            bool visible = Project(shipPos, viewProj, out ship) & Project(shipPos + windDir * 10f, viewProj, out downwind);
            // Scaling X by the 16:9 aspect gives the direction in pixel proportions, so the angle
            // and the length test match what is seen on screen.
            Vector2 dir = (downwind - ship) * new Vector2(ScreenSprite.Aspect, 1f);
            // Wind pointing straight toward or away from the camera projects to almost zero length
            // and cannot be normalised, so the navigator is hidden.
            visible &= dir.LengthSquared() > 1e-8f;
            m_windNavigator.Cull = m_windAlpha <= 0f || !visible;
            if (!m_windNavigator.Cull)
            {
                dir.Normalize();
                // Sits NavigatorRadius screen heights upwind of the ship; dividing by the aspect
                // converts the pixel-space offset back to normalised X.
                m_windNavigator.Position = ship - dir * NavigatorRadius / new Vector2(ScreenSprite.Aspect, 1f);
                m_windNavigator.Rotation = (float)Math.Atan2(dir.Y, dir.X);
                // Flipping when the arrow points left keeps the texture from appearing upside down
                // after rotating past 90 degrees.
                m_windNavigator.Effect = dir.X < 0f ? SpriteEffects.FlipVertically : SpriteEffects.None;
                m_windNavigator.Tint = new Color(1f, 1f, 1f, m_windAlpha * 0.75f);
            }
        }

        private static void PlacePlate(ScreenText plate, World world, Matrix viewProj, WorldLocation location, Color color, float alpha)
        {
            Vector2 screen;
            // the scene is drawn in the coordinates of the section the ship is in
            Vector3 position = world.WorldOffset.RelativePositionWrap(location) + world.WorldOffset.PositionInSection;
            bool visible = Project(position, viewProj, out screen);
            // Only points behind the camera are rejected; a projected position beyond the screen
            // edges still counts as visible.
            plate.Cull = alpha <= 0f || !visible;
            if (!plate.Cull)
            {
                plate.Position = screen;
                color.A = (byte)(alpha * 255f);
                plate.Tint = color;
            }
        }

        /// <summary>Camera-relative position to normalised screen space; false behind the camera.</summary>
        private static bool Project(Vector3 position, Matrix viewProj, out Vector2 screen)
        {
            Vector4 clip = Vector4.Transform(new Vector4(position, 1f), viewProj);
            // W is the view depth; at or behind the eye the perspective divide would flip or blow
            // up.
            if (clip.W <= 0.001f)
            {
                screen = Vector2.Zero;
                return false;
            }
            // Maps clip x and y from -1..1 to 0..1 and flips y because screen Y grows downward:
            // clip (0.5, 0.5) with W 1 gives (0.75, 0.25).
            screen = new Vector2((clip.X / clip.W + 1f) * 0.5f, (1f - clip.Y / clip.W) * 0.5f);
            return true;
        }

        /// <summary>Main 3D pass; GameWorld pushes the plates itself.</summary>
        public void Draw3D(Renderer renderer, RunTime runTime, Camera camera)
        {
        }

        public void Draw3DGBuffer(Renderer renderer, RunTime runTime, Camera camera)
        {
        }

        public void Draw3DPost(Renderer renderer, RunTime runTime, Camera camera)
        {
        }

        /// <summary>2D HUD after post-processing; the caller flushes.</summary>
        public void DrawScreen(Renderer renderer, RunTime runTime)
        {
            renderer.Push(m_windNavigator);
            renderer.Push(m_nagBack);
            renderer.Push(m_nagText);
        }
    }
}
