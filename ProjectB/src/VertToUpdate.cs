/*
 * Bundles the values kept for one vertex to update: I, J, Idx, a position, a view direction and
 * distance, and a far-distance interpolation value.
 */
using Microsoft.Xna.Framework.Graphics;
using ProjectB.Graphics;

namespace ProjectB
{
    public struct VertToUpdate
    {
        public int I;
        public int J;
        public int Idx;
        public Microsoft.Xna.Framework.Vector3 VertPos;
        public Microsoft.Xna.Framework.Vector3 ViewDir;
        public float ViewDist;
        public float FarDistInterp;
    }
}
