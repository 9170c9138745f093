namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Pure playback math for a loaded RO actor (.ACT) clip: renderers cycle through a role's frame list starting at frame
    /// zero from the moment the card begins drawing it. Kept Unity-free so EditMode tests can pin the wrap.
    /// </summary>
    public static class VfxActPlayback
    {
        /// <summary>
        /// Frame to show for <paramref name="elapsedSeconds"/> of playback when each frame holds for
        /// <paramref name="frameDelayMilliseconds"/>, wrapping over <paramref name="frameCount"/> frames. Zero once any input is degenerate.
        /// </summary>
        public static int FrameIndexForElapsed(double elapsedSeconds, int frameCount, double frameDelayMilliseconds)
        {
            if (frameCount <= 0 || frameDelayMilliseconds <= 0.0 || elapsedSeconds < 0.0)
            {
                return 0;
            }
            // Truncates to whole frames before the modulo; the long cast keeps long playbacks from
            // overflowing int. Example: 1.0 s at 100 ms over 4 frames gives 10 % 4 = 2.
            return (int)((long)(elapsedSeconds * 1000.0 / frameDelayMilliseconds) % frameCount);
        }
    }
}
