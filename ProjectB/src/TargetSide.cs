/*
 * Names four target sides in the order Front, Right, Back, Left.
 */
namespace ProjectB
{
    public enum TargetSide
    {
        Front,
        Right,
        Back,
        Left,
        MAX,
        /// <summary>
        /// Bow is 0, Stern is 2 and Count is 4.
        /// </summary>
        Bow = Front, Stern = Back, Count = MAX
    }
}
