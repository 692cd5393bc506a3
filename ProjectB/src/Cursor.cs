/*
 * Drives an on-screen pointer sprite that eases toward a Target point each frame. Callers set the
 * public fields (Target, CursorIcon, Scale, Show, Rotation, RotationAuto), often through
 * SetNormal. Update then moves, scales, rotates and retextures the sprite, and derives Velocity
 * and VelocityAvg from that movement. The drawn sprite is parented to a culled sprite whose
 * transform SetParentValues copies from another sprite.
 */
using ProjectBFramework;
using SpriteSystem;
using Starship;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// Manages the Cursor.
    /// </summary>
    public class Cursor
    {
        public float Rotation;
        public bool Show;

        public enum CursorType { Edit, Look, Deploy, MAX }
        private ScreenSprite m_cursor;
        public CursorType CursorIcon;

        public ScreenSprite CursorSprite { get { return m_cursor; } }


        public Vector2 Target = Vector2.Zero;

        public bool RotationAuto = true;
        public float Scale = 1;

        public Vector2 Velocity = Vector2.Zero;
        public Vector2 VelocityAvg = Vector2.Zero;

        /// <summary>
        /// 72/2560 by 72/1440, about 0.028 by 0.05 of the unit range.
        /// </summary>
        private readonly Vector2 DefaultScale = new Vector2(72f/ 2560, 72f/ 1440);

        private ScreenSprite m_parent;


        public Cursor()
        {
            // CursorHandles is declared further down, but as a field initializer it is already
            // filled before this body runs.
            m_cursor = new ScreenSprite(CursorHandles[0]);
            m_cursor.Origin = new Vector2(0, 1);
            m_cursor.Scale = DefaultScale;
            m_cursor.Depth = 0.5f;
            m_cursor.Position = new Vector2(.5f, .5f);

            m_parent = new ScreenSprite(CursorHandles[0]);
            m_parent.Origin = new Vector2(0.5f, 0.5f);
            m_parent.Scale = new Vector2(1, 1);
            m_parent.Depth = 0.5f;
            m_parent.Position = new Vector2(.5f, .5f);
            m_parent.Cull = true;
            m_cursor.Parent = m_parent;
        }


        public void Update(RunTime runTime)
        {
            float frameTime = runTime.FrameTime;
            Vector2 scale = DefaultScale * Scale;

            // The scale eases toward DefaultScale * Scale. At a frameTime of 0.016 it closes 3.2%
            // of the gap each frame, while the position below closes 6.4%.
            Vector2 newScale = Vector2.Lerp(m_cursor.Scale, scale, 2 * frameTime);
            Vector2 newPos = Target;

            if(CursorIcon == CursorType.Look)
            {
                // The Look icon sits one cursor height higher in Y than the target.
                newPos.Y += scale.Y;
            }
            newPos = Vector2.Lerp(m_cursor.Position, newPos, 4*frameTime);

            // The small addend keeps the division finite when frameTime is zero.
            Velocity = (newPos - m_cursor.Position) / (frameTime+.0001f);

            // Exponential moving average that blends in the new velocity with weight frameTime.
            VelocityAvg = Velocity * frameTime + (1 - frameTime) * VelocityAvg;

            m_cursor.Position = newPos;

            float rot = Rotation;

            if (RotationAuto)
            {
                // Automatic rotation tilts the cursor by its X minus Y position.
                rot = newPos.X - newPos.Y;
            }

            rot = MathUtil.Lerp(frameTime, m_cursor.Rotation, rot);

            m_cursor.Rotation = rot;
            m_cursor.Scale = newScale;

            // CursorIcon indexes CursorHandles, so the enum order must match the array order. MAX
            // selects the fourth entry, tb_def.
            m_cursor.Texture = CursorHandles[(int)CursorIcon];
            m_cursor.Cull = !Show;
        }

        // Assumes the parent is normalized and has no origin.
        public void SetParentValues(ScreenSprite parent)
        {
            // The world start, scale and rotation of the given sprite become the parent's local
            // values. The origin is zeroed so that WorldStart acts as the anchor.
            m_parent.CorrectAspect = parent.CorrectAspect;
            m_parent.Position = parent.WorldStart;
            m_parent.Scale = parent.WorldScale;
            m_parent.Rotation = parent.WorldRotation;
            m_parent.Origin = Vector2.Zero;
        }

        public void SetNormal(Vector2 target, CursorType cursorIcon)
        {
            // Restores the default scale and automatic rotation and makes the cursor visible at
            // the target.
            Scale = 1;
            RotationAuto = true;
            Target = target;
            CursorIcon = cursorIcon;
            Show = true;
        }


        /// <summary>
        /// The order follows CursorType: Edit, Look, Deploy, MAX.
        /// </summary>
        private readonly Handle<Texture2D>[] CursorHandles = new Handle<Texture2D>[]
        {
            new Handle<Texture2D>("ui_edit_cursor"),
            new Handle<Texture2D>("ui_inspect_cursor"),
            new Handle<Texture2D>("ui_deploy_cursor"),
            new Handle<Texture2D>("tb_def"),
        };
    }  
}
