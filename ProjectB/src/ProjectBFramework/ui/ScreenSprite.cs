using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// A 2D sprite placed in normalised screen space (0,0 top-left, 1,1 bottom-right).
    /// Position and Scale are fractions of the parent's rectangle (or of the screen).
    /// </summary>
    public class ScreenSprite
    {
        /// <summary>Width over height of the screen; rotations and CorrectAspect work in pixel space.</summary>
        internal const float Aspect = 16f / 9f;

        public Handle<Texture2D> Texture;
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        /// <summary>Pivot, normalised to the sprite's own size.</summary>
        public Vector2 Origin;
        public Color Tint = Color.White;
        /// <summary>Layer depth, 1 back to 0 front.</summary>
        public float Depth = 0.5f;
        /// <summary>Not drawn; children are still drawn.</summary>
        public bool Cull;
        public float Rotation;
        public SpriteEffects Effect = SpriteEffects.None;
        public ScreenSprite Parent;
        /// <summary>Square pixels: the X extent is measured in units of the parent's height.</summary>
        public bool CorrectAspect;

        public ScreenSprite(Handle<Texture2D> texture)
        {
            Texture = texture;
        }

        public ScreenSprite(Handle<Texture2D> texture, Vector2 position, Vector2 scale)
        {
            Texture = texture;
            Position = position;
            Scale = scale;
        }

        /// <summary>Final on-screen size, normalised.</summary>
        public Vector2 WorldScale
        {
            get
            {
                Vector2 parentScale = Parent != null ? Parent.WorldScale : Vector2.One;
                Vector2 scale = Scale * parentScale;
                if (CorrectAspect)
                {
                    // X uses the parent's height. With no parent, 0.12 becomes 0.12 / 1.778 ≈
                    // 0.0675 wide by 0.12 tall, which is square in pixels.
                    scale.X = Scale.X * parentScale.Y / Aspect;
                }
                return scale;
            }
        }

        /// <summary>Accumulated rotation in radians.</summary>
        public float WorldRotation
        {
            get { return Parent != null ? Parent.WorldRotation + Rotation : Rotation; }
        }

        /// <summary>
        /// Final on-screen top-left corner, normalised (after rotation about the pivot):
        /// drawing at WorldStart with a zero origin and WorldRotation gives the sprite.
        /// </summary>
        public Vector2 WorldStart
        {
            // The origin offset is subtracted and rotated so the pivot, not the corner, lands on
            // Position.
            get { return WorldPoint(Parent, Position) + Rotate(-Origin * WorldScale, WorldRotation); }
        }

        /// <summary>A point given as a fraction of the parent's rectangle, in screen space.</summary>
        internal static Vector2 WorldPoint(ScreenSprite parent, Vector2 local)
        {
            if (parent == null)
            {
                return local;
            }
            // The local point is a fraction of the parent's size, measured from the parent's
            // rotated top-left corner.
            return parent.WorldStart + Rotate(local * parent.WorldScale, parent.WorldRotation);
        }

        /// <summary>Rotates a normalised offset in pixel space.</summary>
        internal static Vector2 Rotate(Vector2 offset, float angle)
        {
            // Skips the trigonometry in the common unrotated case.
            if (angle == 0f)
            {
                return offset;
            }
            float cos = (float)Math.Cos(angle);
            float sin = (float)Math.Sin(angle);
            // X is stretched to pixel proportions before rotating and shrunk after, so a rotated
            // sprite keeps its shape on a 16:9 screen.
            float x = offset.X * Aspect;
            return new Vector2((x * cos - offset.Y * sin) / Aspect, x * sin + offset.Y * cos);
        }
    }
}
