namespace ProjectB
{
    public enum TargetSide
    {
        Front,
        Right,
        Back,
        Left,
        MAX
    }
}
