using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Templar's one-shot activation beats (<see cref="TemplarBeat"/>): which status plays
    /// which beat, each beat's band (style, size and timeline), and the small easing helpers the
    /// Templar and Berserk aura maths share. Everything is a pure function of the beat's age.
    /// </summary>
    public static class TemplarActivationPhases
    {
        /// <summary>The band rises to full height over this long; the beat peaks here.</summary>
        public const float RiseSeconds = 0.15f;

        /// <summary>The band fades out over the last part of the beat.</summary>
        public const float FadeSeconds = 0.25f;

        /// <summary>Radius of the band around the unit, in cells.</summary>
        public const float BandRadiusCells = 0.55f;

        public const float RingSideCells = 1.4227642f;
        public const float RingAlpha = 0.8f;

        /// <summary>Linear 0 → 1 as <paramref name="x"/> runs from <paramref name="a"/> to <paramref name="b"/>.</summary>
        public static float Ramp(float x, float a, float b)
        {
            if (b <= a)
            {
                return x >= a ? 1f : 0f;
            }

            return Mathf.Clamp01((x - a) / (b - a));
        }

        /// <summary>Smoothstep 0 → 1 as <paramref name="x"/> runs from <paramref name="a"/> to <paramref name="b"/>.</summary>
        public static float Smooth(float x, float a, float b)
        {
            float t = Ramp(x, a, b);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// A trapezoid pulse: 0 before <paramref name="a"/>, eases up to 1 by <paramref name="b"/>,
        /// holds until <paramref name="c"/>, eases down to 0 by <paramref name="d"/>.
        /// </summary>
        public static float Pulse(float x, float a, float b, float c, float d)
        {
            if (x < a || x >= d)
            {
                return 0f;
            }

            return Smooth(x, a, b) * (1f - Smooth(x, c, d));
        }

        /// <summary>The status that plays a beat when it is applied.</summary>
        public static string StatusIdFor(TemplarBeat beat)
        {
            switch (beat)
            {
                case TemplarBeat.ShieldWall: return "shieldWall";
                case TemplarBeat.MirrorShield: return "mirrorShield";
                case TemplarBeat.ShieldBlock: return "shieldBlock";
                case TemplarBeat.Parry: return "parry";
                case TemplarBeat.Flurry: return "flurry";
                default: return "ironWill";
            }
        }

        /// <summary>The beat an applied status plays; false for a status with no beat.</summary>
        public static bool TryBeatFor(string statusId, out TemplarBeat beat)
        {
            switch (statusId)
            {
                case "shieldWall": beat = TemplarBeat.ShieldWall; return true;
                case "mirrorShield": beat = TemplarBeat.MirrorShield; return true;
                case "shieldBlock": beat = TemplarBeat.ShieldBlock; return true;
                case "parry": beat = TemplarBeat.Parry; return true;
                case "flurry": beat = TemplarBeat.Flurry; return true;
                case "ironWill": beat = TemplarBeat.IronWill; return true;
                default: beat = default; return false;
            }
        }

        public static TemplarBandStyle BandStyleFor(TemplarBeat beat)
        {
            switch (beat)
            {
                case TemplarBeat.ShieldWall: return TemplarBandStyle.ShieldWall;
                case TemplarBeat.MirrorShield: return TemplarBandStyle.MirrorShield;
                case TemplarBeat.ShieldBlock: return TemplarBandStyle.ShieldBlock;
                case TemplarBeat.IronWill: return TemplarBandStyle.Crown;
                // Parry and Flurry share the ray band.
                default: return TemplarBandStyle.Parry;
            }
        }

        /// <summary>Whole beat length in seconds.</summary>
        public static float TotalSeconds(TemplarBeat beat)
        {
            switch (beat)
            {
                case TemplarBeat.ShieldBlock: return 0.4f;
                case TemplarBeat.Parry: return 0.35f;
                case TemplarBeat.Flurry: return 0.5f;
                case TemplarBeat.IronWill: return 0.7f;
                default: return 0.6f;
            }
        }

        /// <summary>When the beat reads strongest: the band has finished rising.</summary>
        public static float PeakSeconds(TemplarBeat beat) => RiseSeconds;

        /// <summary>Band base above the feet: the Iron Will crown sits over the head.</summary>
        public static float BandBottomCells(TemplarBeat beat) => beat == TemplarBeat.IronWill ? 1.9f : 0f;

        /// <summary>Full band height in cells.</summary>
        public static float BandHeightCells(TemplarBeat beat)
        {
            switch (beat)
            {
                case TemplarBeat.ShieldWall: return 1.2f;
                case TemplarBeat.MirrorShield: return 1.6f;
                case TemplarBeat.ShieldBlock: return 1.0f;
                case TemplarBeat.IronWill: return 0.45f;
                default: return 1.4f;
            }
        }

        /// <summary>The band's grown fraction of its height at <paramref name="age"/>.</summary>
        public static float BandGrow(float age) => Smooth(age, 0f, RiseSeconds);

        /// <summary>Band alpha: in with the rise, out over the last <see cref="FadeSeconds"/>.</summary>
        public static float BandAlpha(TemplarBeat beat, float age)
        {
            float total = TotalSeconds(beat);
            return Pulse(age, 0f, 0.05f, total - FadeSeconds, total);
        }

        /// <summary>The team ring under the beat shares the band's timeline.</summary>
        public static float RingAlphaAt(TemplarBeat beat, float age) => RingAlpha * BandAlpha(beat, age);
    }
}
