namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Splits an ice casing's remaining lifetime into three melt stages.</summary>
    public static class IceCasingMeltStage
    {
        public const int StageCount = 3;

        /// <summary>Remaining time as a fraction of the total, clamped to 0..1; 0 for a non-positive total.</summary>
        public static double RemainingFraction(double remainingSeconds, double totalDurationSeconds)
        {
            // A zero or negative total would otherwise divide by zero or flip the sign.
            if (totalDurationSeconds <= 0d)
            {
                return 0d;
            }

            double fraction = remainingSeconds / totalDurationSeconds;
            if (fraction < 0d)
            {
                return 0d;
            }

            if (fraction > 1d)
            {
                return 1d;
            }

            return fraction;
        }

        /// <summary>Stage 0 above two thirds remaining, stage 1 above one third, else stage 2.</summary>
        public static int StageForRemainingFraction(double remainingFraction)
        {
            double clamped = remainingFraction < 0d ? 0d : remainingFraction > 1d ? 1d : remainingFraction;
            // Strict greater-than: exactly 2/3 remaining already counts as stage 1, and exactly
            // 1/3 as stage 2.
            if (clamped > 2d / 3d)
            {
                return 0;
            }

            if (clamped > 1d / 3d)
            {
                return 1;
            }

            return 2;
        }
    }
}
