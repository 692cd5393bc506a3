namespace ProjectB
{
    /// <summary>
    /// A normalised screen rectangle given by its top-left and bottom-right corners.
    /// </summary>
    public struct ViewportPosition
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        /// <summary>
        /// Values are stored as given; nothing orders or clamps them.
        /// </summary>
        public ViewportPosition(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }
}
