using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The shared timeline of Trash Talk: the anger mark's pop-in, bob, flare and 0.25 s recede
    /// (<see cref="AngerMarkVisual"/>), and the one-shot shout (<see cref="TrashTalkShoutVisual"/>):
    /// a speech bubble over the Templar, shout waves flying to the target, and the anger mark
    /// popping on the target as they land.
    /// </summary>
    public static class TrashTalkPhases
    {
        // ---- anger mark ----
        public const float MarkPopSeconds = 0.15f;
        public const float MarkSettleSeconds = 0.25f;
        public const float MarkOvershoot = 1.2f;
        public const float OffSeconds = 0.25f;
        public const float BobCells = 0.05f;
        public const float BobPeriodSeconds = 1.2f;
        public const float FlarePeakSeconds = 0.1f;
        public const float FlareEndSeconds = 0.4f;
        public const float FlarePeakAlpha = 0.6f;

        // ---- shout ----
        public const float BubbleInSeconds = 0.12f;
        public const float BubbleHoldEnd = 0.9f;
        public const float BubbleEnd = 1.1f;
        public const int WaveCount = 3;
        public const float WaveStagger = 0.1f;
        public const float WaveStart = 0.1f;
        public const float WaveTravelSeconds = 0.3f;
        public const float ArrivalSeconds = WaveStart + WaveTravelSeconds;
        public const float MarkHoldSeconds = 0.75f;
        public const float TotalSeconds = ArrivalSeconds + MarkHoldSeconds + OffSeconds;
        public const float InterruptedMarkGain = 1.25f;

        /// <summary>The quad side that makes content <paramref name="contentCells"/> wide.</summary>
        public static float Canvas(float contentCells, float contentFraction) =>
            contentFraction <= 0f ? contentCells : contentCells / contentFraction;

        /// <summary>0 → overshoot → 1 pop over the first <see cref="MarkSettleSeconds"/>.</summary>
        public static float MarkScale(float sinceOn)
        {
            if (sinceOn <= 0f) return 0f;
            if (sinceOn < MarkPopSeconds) return MarkOvershoot * Mathf.SmoothStep(0f, 1f, sinceOn / MarkPopSeconds);
            if (sinceOn < MarkSettleSeconds)
            {
                return Mathf.Lerp(MarkOvershoot, 1f, (sinceOn - MarkPopSeconds) / (MarkSettleSeconds - MarkPopSeconds));
            }

            return 1f;
        }

        public static float OffAlpha(float sinceOff) => 1f - Mathf.Clamp01(sinceOff / OffSeconds);

        /// <summary>A gentle bob once the mark has settled.</summary>
        public static float Bob(float sinceOn) =>
            sinceOn < MarkSettleSeconds
                ? 0f
                : BobCells * Mathf.Sin(2f * Mathf.PI * (sinceOn - MarkSettleSeconds) / BobPeriodSeconds);

        public static float FlareAlpha(float sinceOn)
        {
            if (sinceOn <= 0f || sinceOn >= FlareEndSeconds) return 0f;
            if (sinceOn < FlarePeakSeconds) return FlarePeakAlpha * sinceOn / FlarePeakSeconds;
            return FlarePeakAlpha * (1f - (sinceOn - FlarePeakSeconds) / (FlareEndSeconds - FlarePeakSeconds));
        }

        /// <summary>Speech bubble scale: a quick pop, then steady.</summary>
        public static float BubbleScale(float t) =>
            t <= 0f ? 0f : Mathf.Lerp(0.6f, 1f, Mathf.SmoothStep(0f, 1f, t / BubbleInSeconds));

        public static float BubbleAlpha(float t)
        {
            if (t <= 0f || t >= BubbleEnd) return 0f;
            if (t < BubbleInSeconds) return t / BubbleInSeconds;
            if (t < BubbleHoldEnd) return 1f;
            return 1f - (t - BubbleHoldEnd) / (BubbleEnd - BubbleHoldEnd);
        }

        /// <summary>Progress 0..1 of shout wave <paramref name="i"/> from caster to target; negative before launch.</summary>
        public static float WaveProgress(int i, float t) =>
            (t - WaveStart - i * WaveStagger) / WaveTravelSeconds;

        /// <summary>A wave fades in off the mouth and out as it lands.</summary>
        public static float WaveAlpha(float progress)
        {
            if (progress <= 0f || progress >= 1f) return 0f;
            return Mathf.Min(1f, progress / 0.2f) * Mathf.Min(1f, (1f - progress) / 0.25f);
        }

        /// <summary>A wave widens as it travels.</summary>
        public static float WaveScale(float progress) => Mathf.Lerp(0.5f, 1.1f, Mathf.Clamp01(progress));

        /// <summary>Seconds since the first wave landed on the target (negative before).</summary>
        public static float SinceArrival(float t) => t - ArrivalSeconds;

        /// <summary>The target's mark: in with the landing, held, then receding.</summary>
        public static float TargetMarkAlpha(float t)
        {
            float since = SinceArrival(t);
            if (since <= 0f) return 0f;
            if (since < MarkHoldSeconds) return 1f;
            return OffAlpha(since - MarkHoldSeconds);
        }
    }
}
