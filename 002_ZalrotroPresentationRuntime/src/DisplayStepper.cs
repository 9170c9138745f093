namespace Zalrotro.Presentation.Runtime;

using System;
using System.Collections.Generic;

/// <summary>해상도/줌 단계 이동의 순수 규칙 — UI 와 분리해 점검한다.</summary>
public static class DisplayStepper
{
    /// <summary>줌 한 단계 크기(0.25 = +-25%).</summary>
    public const float ZoomStep = 0.25f;

    /// <summary>이 해상도와 가장 비슷한 목록 위치. 정확히 같으면 그것, 아니면 넓이·높이 곱의 차이가 가장 작은 쪽.</summary>
    public static int IndexOfResolution(IReadOnlyList<(int Width, int Height)> list, int width, int height)
    {
        if (list == null || list.Count == 0) return -1;
        // An exact match returns at once; otherwise the nearest area wins, and on ties the earlier
        // entry is kept.
        int best = 0;
        long bestGap = long.MaxValue;
        for (int i = 0; i < list.Count; i++)
        {
            // Widened to long: 3840×2160 = 8,294,400 fits an int, but larger products can
            // overflow.
            long gap = Math.Abs((long)list[i].Width * list[i].Height - (long)width * height);
            if (list[i].Width == width && list[i].Height == height) return i;   // 정확히 같으면 바로 그것
            if (gap < bestGap) { bestGap = gap; best = i; }
        }
        return best;
    }

    /// <summary>목록 안에서 칸 하나 이동, 양쪽 끝에서 멈춘다. 빈 목록이면 -1.</summary>
    public static int StepIndex(int index, int count, int direction)
    {
        if (count <= 0) return -1;
        // For example, index 4, count 5, direction +1 gives 4; any index with count 0 gives -1.
        return Math.Max(0, Math.Min(count - 1, index + direction));
    }

    /// <summary>줌을 한 단계 키운다/줄인다. 0.25~2.00 배율, 0.25 격자에 맞춘다.</summary>
    public static float StepZoom(float current, int direction)
    {
        float raw = current + direction * ZoomStep;
        // Rounding to the 0.25 grid pulls an off-grid value back, for example 1.1 + 0.25 = 1.35
        // gives 1.25.
        float snapped = (float)Math.Round(raw / ZoomStep) * ZoomStep;
        // Capped at 2.00 and floored at one step, so zoom never reaches 0.
        return Math.Max(ZoomStep, Math.Min(2f, snapped));
    }
}
