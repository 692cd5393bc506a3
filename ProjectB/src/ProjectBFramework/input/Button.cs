namespace ProjectB
{
    /// <summary>
    /// Pad buttons, left-stick directions and the arrow keys (see SingleControllerInput for the keys).
    /// </summary>
    public enum Button
    {
        A,
        B,
        X,
        Y,
        Start,
        Select,
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        Up,
        Down,
        Left,
        Right,
        KeyboardUp,
        KeyboardDown,
        KeyboardLeft,
        KeyboardRight,
        LeftShoulder,
        RightShoulder,
        /// <summary>
        /// Must stay last: it sizes the per-button arrays. New entries go before it, with matching
        /// rows in PadButtons and ButtonKeys.
        /// </summary>
        Count
    }
}
