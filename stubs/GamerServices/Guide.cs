// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices assembly (absent from MonoGame): the Guide.
// It opens no UI; its keyboard request takes the characters typed into the game window.
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        private static readonly object m_lock = new object();
        private static readonly StringBuilder m_typed = new StringBuilder();
        private static StandInAsyncResult m_keyboard;

        /// <summary>True (not bought). Only tests set it.</summary>
        public static bool IsTrialMode { get; set; } = true;

        /// <summary>True while a keyboard request is open.</summary>
        public static bool IsVisible
        {
            get
            {
                lock (m_lock)
                {
                    return m_keyboard != null;
                }
            }
        }

        /// <summary>Opens a keyboard request holding defaultText; Enter completes it, Escape cancels it.</summary>
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description,
            string defaultText, AsyncCallback callback, object state)
        {
            StandInAsyncResult result = new StandInAsyncResult(callback, state);
            StandInAsyncResult replaced;
            lock (m_lock)
            {
                replaced = m_keyboard;
                m_keyboard = result;
                m_typed.Clear().Append(defaultText);
            }
            if (replaced != null)
            {
                replaced.Complete(null, false);
            }
            return result;
        }

        /// <summary>The text typed, or null if cancelled.</summary>
        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return (string)((StandInAsyncResult)result).Wait();
        }

        /// <summary>One character typed into the game window (GameWindow.TextInput); tests call it directly.</summary>
        public static void OnTextInput(char character, Keys key)
        {
            StandInAsyncResult done;
            string text;
            lock (m_lock)
            {
                if (m_keyboard == null)
                {
                    return;
                }
                bool enter = key == Keys.Enter || character == '\r';
                bool escape = key == Keys.Escape || character == (char)27;
                if (key == Keys.Back || character == '\b')
                {
                    if (m_typed.Length > 0)
                    {
                        m_typed.Length--;
                    }
                    return;
                }
                if (!enter && !escape)
                {
                    if (!char.IsControl(character))
                    {
                        m_typed.Append(character);
                    }
                    return;
                }
                done = m_keyboard;
                m_keyboard = null;
                text = enter ? m_typed.ToString() : null;
            }
            done.Complete(text, false);
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
        }

        public static void ShowGameInvite(PlayerIndex player, IEnumerable<Gamer> recipients)
        {
        }
    }
}
