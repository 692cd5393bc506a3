/*
 * Keeps up to eight text lines, each with its own countdown, in two parallel lists that share
 * indices. Update ages the lines and drops the expired ones. Draw joins the rest into one
 * ScreenText whose box grows with the line count, then pushes and flushes it at once.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// A short queue of timed text lines in a screen corner; draws nothing while empty.
    /// </summary>
    public class MessageOverlay
    {
        private const int MaxLines = 8;
        private const float LineHeight = 0.03f;
        private const float LineTime = 6f;

        private List<string> m_lines = new List<string>(MaxLines);
        private List<float> m_times = new List<float>(MaxLines);
        private ScreenText m_text;

        public MessageOverlay(FontGroup font, Vector2 position, bool leftAligned, float width, bool shadow)
        {
            m_text = new ScreenText(font);
            m_text.Alignment = leftAligned ? ScreenText.Justification.Left : ScreenText.Justification.Right;
            // Right-aligned boxes mirror the X coordinate, so 0.05 from the left edge becomes
            // 0.95.
            m_text.Position = leftAligned ? position : new Vector2(1f - position.X, position.Y);
            m_text.Scale = new Vector2(width, LineHeight);
            m_text.Depth = 0.1f;
            m_text.Shadow = shadow;
        }

        public void AddMessage(string message)
        {
            // A full queue drops the oldest line and its time together so the two lists stay
            // aligned.
            if (m_lines.Count == MaxLines)
            {
                m_lines.RemoveAt(0);
                m_times.RemoveAt(0);
            }
            m_lines.Add(message);
            m_times.Add(LineTime);
        }

        public void Update(RunTime runTime)
        {
            // Counting down from the end means RemoveAt never shifts entries not yet visited.
            for (int i = m_times.Count - 1; i >= 0; i--)
            {
                m_times[i] -= runTime.FrameTime;
                if (m_times[i] <= 0f)
                {
                    m_lines.RemoveAt(i);
                    m_times.RemoveAt(i);
                }
            }
        }

        public void Draw(Renderer renderer, RunTime runTime)
        {
            if (m_lines.Count == 0 || renderer == null)
            {
                return;
            }
            m_text.Text.Length = 0;
            for (int i = 0; i < m_lines.Count; i++)
            {
                if (i > 0)
                {
                    m_text.Text.Append('\n');
                }
                m_text.Text.Append(m_lines[i]);
            }
            // Height per line stays fixed: three lines give a box 0.09 tall.
            m_text.Scale.Y = LineHeight * m_lines.Count;
            renderer.Push(m_text);
            renderer.FlushSprites();
        }
    }
}
