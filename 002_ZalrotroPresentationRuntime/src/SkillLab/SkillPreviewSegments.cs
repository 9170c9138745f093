using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
  // <summary>
  // What <see cref="SkillCaptureRunner"/> records per gated frame: the frame counters plus the playback clock,
  // so segmentation never has to re-read the images.
  // </summary>
  public sealed class PreviewRunRecord
  {
    public int FrameCount;
    public int PressFrame;
    /// <summary>
    /// Must match the rate frames were recorded at; segmentation divides by it, so zero breaks the
    /// linger maths.
    /// </summary>
    public int Fps = 30;
    public int CastStartFrame = -1;
    public int ReleaseFrame = -1;
    public double LoopMs = 1000d;
    /// <summary>
    /// One flag per frame; FirstSettledStretch reads only up to the shorter of this and FrameCount.
    /// </summary>
    public bool[] Settled = new bool[0];
  }

  public readonly struct PreviewSegment
  {
    public readonly string Name;
    public readonly int Start;
    public readonly int Count;
    public PreviewSegment(string name, int start, int count) { Name = name; Start = start; Count = count; }
    /// <summary>
    /// Exclusive end.
    /// </summary>
    public int End { get { return Start + Count; } }
  }

  public sealed class PreviewSegmentation
  {
    public readonly List<PreviewSegment> Segments = new List<PreviewSegment>();
    public double LingerMs;
    // -1 = the release phase was capped without ever flattening.
    public int SettledFrame = -1;

    public PreviewSegment? Find(string name)
    {
      // Returns the first segment of that name; Compute adds each name at most once.
      foreach (PreviewSegment s in Segments) if (s.Name == name) return s;
      return null;
    }
  }

  // <summary>
  // Pure segmentation arithmetic — no Unity types, so every constant boundary is asserted headless.
  // </summary>
  public static class SkillPreviewSegments
  {
    // 30 fps is the deliverable rate and the runner plays at exactly this.
    public const int RawFps = 30;
    public const double IntroMs = 400d;
    public const double ReleaseCapMs = 3000d;
    public const double LingerWindowMs = 1000d;
    public const double LingerCapMs = 15000d;
    public const double OutroMaxMs = 1500d;
    public const double SettleMs = 300d;
    public const double IdleMs = 500d;
    public const double LoopMinMs = 500d;
    public const double LoopMaxMs = 1500d;
    public const double DefaultLoopMs = 1000d;
    // |a-b| bounds in world px: light bob inside, camera shake around it. One name each so a curator
    // tightening the threshold does not hunt literals across two methods.
    public const float StableTolerance = 4f;
    public const float OverBlankTolerance = 6f;
    // Ground-area energy may drift from the idle count by 25% of that count plus 200.
    public const float GroundEnergyRelative = 0.25f;
    public const float GroundEnergyAbsolute = 200f;

    public static int Frames(double ms, int fps = RawFps)
    {
      // Any positive duration is at least one frame; e.g. 400 ms at 30 fps is 12, 10 ms is 1.
      return ms <= 0d ? 0 : Math.Max(1, (int)Math.Round(ms * fps / 1000d));
    }

    // Whole-period estimate from the first pulse and pure rotation, snapped into [500,1500] ms; 1000 ms
    // when neither channel moves.
    public static double LoopMs(double pulseSpeedRadPerSec, double rotationDegPerSec)
    {
      double best = double.PositiveInfinity;
      // Period of one pulse: 2π/speed seconds, e.g. π rad/s gives 2000 ms, clamped to 1500.
      if (pulseSpeedRadPerSec > 1e-6) best = Math.Min(best, 2 * Math.PI / pulseSpeedRadPerSec * 1000d);
      if (rotationDegPerSec > 1e-6) best = Math.Min(best, 360d / rotationDegPerSec * 1000d);
      // Takes the shorter of the two periods; 90°/s gives 4000 ms, clamped to 1500.
      return double.IsPositiveInfinity(best) ? DefaultLoopMs : Math.Min(LoopMaxMs, Math.Max(LoopMinMs, best));
    }

    // The ground energy term is relative to the idle ground energy; the caster/target/over terms stay
    // absolute so a genuinely moving subject still fails the stretch.
    public static bool SettledFlag(
      float casterChange, float targetChange, float overMax, float groundChange, float groundEnergy, float idleGroundEnergy)
    {
      return casterChange <= StableTolerance
        && targetChange <= StableTolerance
        && overMax <= OverBlankTolerance
        && groundChange <= StableTolerance
        && Math.Abs(groundEnergy - idleGroundEnergy) <= GroundEnergyRelative * idleGroundEnergy + GroundEnergyAbsolute;
    }

    public static float MaxDifference(float[] a, float[] b)
    {
      // Mismatched or missing arrays report infinite difference, which fails every tolerance.
      if (a == null || b == null || a.Length != b.Length) return float.PositiveInfinity;
      float max = 0f;
      for (int i = 0; i < a.Length; i++)
      {
        float d = a[i] - b[i];
        if (d < 0f) d = -d;
        if (d > max) max = d;
      }
      return max;
    }

    public static int FirstSettledStretch(bool[] settled, int frameCount, int from, int need)
    {
      int run = 0;
      for (int i = Math.Max(0, from); i < frameCount && i < settled.Length; i++)
      {
        run = settled[i] ? run + 1 : 0;
        // Returns the first frame of the run, e.g. need 9 completed at frame 20 gives 12.
        if (run >= need) return i - need + 1;
      }
      return -1;
    }

    // Splits a run into idle, intro, loop, release and, when the release never settles in time, linger and outro.
    public static PreviewSegmentation Compute(PreviewRunRecord run)
    {
      PreviewSegmentation r = new PreviewSegmentation();
      int fps = run.Fps;

      void Segment(string name, int start, int end)
      {
        // Empty or inverted ranges are dropped, so callers may pass clamped bounds freely.
        if (end > start) r.Segments.Add(new PreviewSegment(name, start, end - start));
      }

      Segment("idle", 0, Math.Min(run.PressFrame, run.FrameCount));
      // Without a release only the idle segment exists.
      if (run.ReleaseFrame < 0) return r;

      int release = run.ReleaseFrame;
      if (run.CastStartFrame >= 0 && run.CastStartFrame < release)
      {
        // Intro and loop are both clamped to the release, so a short cast may have no loop.
        int introEnd = Math.Min(run.CastStartFrame + Frames(IntroMs, fps), release);
        Segment("intro", run.CastStartFrame, introEnd);
        Segment("loop", introEnd, Math.Min(introEnd + Frames(run.LoopMs, fps), release));
      }

      int settleNeed = Frames(SettleMs, fps);
      int settled = FirstSettledStretch(run.Settled, run.FrameCount, release, settleNeed);
      r.SettledFrame = settled;
      int releaseCap = release + Frames(ReleaseCapMs, fps);

      // Settling counts only within 3000 ms of release; a later stretch goes to linger and outro.
      if (settled >= 0 && settled <= releaseCap)
      {
        // At least one release frame even when the run settles right at release.
        Segment("release", release, Math.Max(settled, release + 1));
        return r;
      }

      Segment("release", release, Math.Min(releaseCap, run.FrameCount));
      int lingerEnd = Math.Min(releaseCap + Frames(LingerWindowMs, fps), run.FrameCount);
      Segment("linger", releaseCap, lingerEnd);
      // An unsettled run measures to the recording's end; e.g. 60 frames at 30 fps give 2000 ms,
      // capped at 15000.
      int unsettledFrames = (settled >= 0 ? settled : run.FrameCount) - releaseCap;
      r.LingerMs = Math.Min(LingerCapMs, Math.Max(0d, unsettledFrames * 1000d / fps));
      // Outro is at most 1500 ms before the settle frame and never overlaps linger.
      if (settled >= 0) Segment("outro", Math.Max(lingerEnd, settled - Frames(OutroMaxMs, fps)), settled);
      return r;
    }
  }
}
