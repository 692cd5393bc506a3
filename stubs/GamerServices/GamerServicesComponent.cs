// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices assembly (absent from MonoGame): the
// component and dispatcher that pump gamer services. Here they only feed window text to the Guide.
using System;

namespace Microsoft.Xna.Framework.GamerServices
{
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
            game.Window.TextInput += (sender, e) => Guide.OnTextInput(e.Character, e.Key);
        }
    }

    public static class GamerServicesDispatcher
    {
        public static IntPtr WindowHandle { get; set; }

        /// <summary>Nothing is deferred: Guide requests complete as keys arrive.</summary>
        public static void Update()
        {
        }
    }
}
