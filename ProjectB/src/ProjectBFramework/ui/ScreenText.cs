using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace ProjectB
{
    /// <summary>
    /// A block of text fitted into a box (Scale) in normalised screen space.
    /// </summary>
    public class ScreenText
    {
        public enum Justification { Left, Center, Right }

        private StringBuilder m_text = new StringBuilder();
        private string m_measured;
        private Vector2 m_textSize;
        private Color m_shadowColor = Color.Black;

        public FontGroup Font;
        /// <summary>Anchor point, relative to the parent.</summary>
        public Vector2 Position;
        /// <summary>Size of the text box; the whole measured block is fitted into it.</summary>
        public Vector2 Scale = new Vector2(0.1f, 0.05f);
        public Justification Alignment = Justification.Left;
        public Color Tint = Color.White;
        public ScreenSprite Parent;
        public bool Cull;
        /// <summary>Layer depth, in front of the panels (0.9).</summary>
        public float Depth = 0.85f;
        public float Rotation;
        public SpriteEffects Effect = SpriteEffects.None;
        public bool Shadow;

        public ScreenText(FontGroup font)
        {
            Font = font;
        }

        public ScreenText(FontGroup font, Vector2 position, Vector2 scale)
        {
            Font = font;
            Position = position;
            Scale = scale;
        }

        public StringBuilder Text
        {
            get { return m_text; }
            set { m_text = value; m_measured = null; }
        }

        /// <summary>Setting a shadow colour turns the shadow on.</summary>
        public Color ShadowColor
        {
            get { return m_shadowColor; }
            set { m_shadowColor = value; Shadow = true; }
        }

        public bool Center
        {
            get { return Alignment == Justification.Center; }
        }

        public bool Right
        {
            get { return Alignment == Justification.Right; }
        }

        /// <summary>Normalised origin for the alignment.</summary>
        public Vector2 Origin
        {
            get
            {
                if (Alignment == Justification.Center)
                {
                    return new Vector2(0.5f, 0.5f);
                }
                // Right alignment anchors the top-right corner; left alignment anchors the
                // top-left.
                return Alignment == Justification.Right ? new Vector2(1f, 0f) : Vector2.Zero;
            }
        }

        /// <summary>Horizontal scaling is clamped to the vertical one.</summary>
        public bool Proportional
        {
            get { return true; }
        }

        /// <summary>The text changed since TextSize was last set.</summary>
        public bool RecalculateSize
        {
            // Compares contents, so in-place edits through the Text builder are caught, not only a
            // newly assigned builder.
            get { return m_measured == null || !m_text.Equals(m_measured.AsSpan()); }
        }

        /// <summary>Measured size of Text in font pixels (cached by the renderer).</summary>
        public Vector2 TextSize
        {
            get { return m_textSize; }
            // Snapshots the text so RecalculateSize stays false until the text changes.
            set { m_textSize = value; m_measured = m_text.ToString(); }
        }

        /// <summary>Absolute normalised anchor position.</summary>
        public Vector2 WorldPosition
        {
            get { return ScreenSprite.WorldPoint(Parent, Position); }
        }

        /// <summary>Absolute normalised box size.</summary>
        public Vector2 WorldScale
        {
            get { return Parent != null ? Scale * Parent.WorldScale : Scale; }
        }

        /// <summary>Turns the last space before each line reaches maxChars into a line break.</summary>
        public void ApplyWordWrap(int maxChars, bool atSpaces)
        {
            // maxChars must be positive; at zero a break is inserted before every character and
            // the loop never ends.
            int lineStart = 0;
            int lastSpace = -1;
            for (int i = 0; i < m_text.Length; i++)
            {
                char c = m_text[i];
                // An existing break starts a new line count.
                if (c == '\n')
                {
                    lineStart = i + 1;
                    lastSpace = -1;
                    continue;
                }
                if (c == ' ')
                {
                    lastSpace = i;
                }
                // Breaks once a line holds maxChars characters; with maxChars 10, indices 0 to 9
                // stay on the line.
                if (i - lineStart >= maxChars)
                {
                    if (atSpaces && lastSpace >= 0)
                    {
                        // Replacing the space keeps the length, and the characters after it carry
                        // over to the new line.
                        m_text[lastSpace] = '\n';
                        lineStart = lastSpace + 1;
                    }
                    else
                    {
                        // With no usable space, the inserted break takes index i and pushes the
                        // current character to i + 1, where the new line starts.
                        m_text.Insert(i, '\n');
                        lineStart = i + 1;
                    }
                    lastSpace = -1;
                }
            }
        }

        /// <summary>Appends line breaks until Text has at least the given number of lines.</summary>
        public void ApplyMinimumLines(int lines)
        {
            int count = 1;
            for (int i = 0; i < m_text.Length; i++)
            {
                if (m_text[i] == '\n')
                {
                    count++;
                }
            }
            for (; count < lines; count++)
            {
                m_text.Append('\n');
            }
        }
    }
}
