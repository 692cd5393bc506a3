/*
 * Declares an empty class in the game's namespace, with no members or state.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class PhysicsManager
    {
    }
}
