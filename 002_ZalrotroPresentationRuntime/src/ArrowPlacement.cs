namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Where an off-screen chip sits: its point on the screen border in panel coordinates (y down)
    /// and the wedge's heading in degrees, measured in the same y-down space (0 = right, 90 = down).
    /// </summary>
    public readonly struct ArrowPlacement
    {
        public readonly float X;
        public readonly float Y;
        public readonly float AngleDegrees;

        public ArrowPlacement(float x, float y, float angleDegrees)
        {
            X = x;
            Y = y;
            AngleDegrees = angleDegrees;
        }
    }
}
