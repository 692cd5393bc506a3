/*
 * Lists the input actions the game reads, grouped by purpose: menus and overlays, activation and
 * editing, broadsides, spell selection, targeting, map, directional selection and debug.
 */
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public enum ActionIn
    {
        Menu,
        GameOverlay,
        Chat,
        QuestOverlay,
        ResetDevice,
        BuyGame,

        Activate,
        Deactivate,
        Delete,
        Undo,

        BroadsideLeft,
        BroadsideRight,

        SpellSelectUp,
        SpellSelectDown,
        SpellSelectRight,
        SpellSelectLeft,
        SpellSelectAny,

        WindReader,
        Target,
        Untarget,
        TabLeft,
        TabRight,

        MapZoom, MapHighlight,

        SelectUp,
        SelectDown,
        SelectRight,
        SelectLeft,
        SelectUpLeft,
        SelectUpRight,
        SelectDownLeft,
        SelectDownRight,
        SelectUpOrLeft,
        SelectUpOrRight,
        SelectDownOrLeft,
        SelectDownOrRight,

        DebugOverlay,

        /// <summary>
        /// MAX is one past the last action (37 here), so it can serve as the action count; new
        /// actions belong above it.
        /// </summary>
        MAX
    }
}
