/*
 * Orders cloths for sorting against a camera position and direction that the caller writes into
 * the two public fields before sorting. Active cloths come before inactive ones.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace ProjectB
{
    public class ClothDistComparer : IComparer<Cloth>
    {
        public Vector3 WorldPosition;
        public Vector3 WorldDirection;

        public int Compare(Cloth x, Cloth y)
        {
            if (x.Active && y.Active)
            {
                Vector3 xPlayerVec = x.ParentSpatial.Position - WorldPosition;
                Vector3 yPlayerVec = y.ParentSpatial.Position - WorldPosition;
                float xDistToCamera, yDistToCamera;
                Vector3.Dot(ref WorldDirection, ref xPlayerVec, out xDistToCamera);
                Vector3.Dot(ref WorldDirection, ref yPlayerVec, out yDistToCamera);
                // A positive dot product means the parent lies ahead along WorldDirection. When
                // both cloths are ahead they order by squared distance; otherwise the one with the
                // larger projection comes first.
                bool xBehind = xDistToCamera > 0;
                bool yBehind = yDistToCamera > 0;
                if (xBehind && yBehind)
                {
                    // The int cast truncates, so squared distances that differ by less than 1
                    // compare as equal.
                    return (int)(xPlayerVec.LengthSquared() - yPlayerVec.LengthSquared());
                }
                else if (xDistToCamera > yDistToCamera)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else if (x.Active)
            {
                return -1;
            }
            else if (y.Active)
            {
                return 1;
            }
            return 0;
        }
    }
}
