using System;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The volume curve and the mix's single gain function. The gain scales by its bus's
    /// own setting times master, or by master alone for Master itself.
    /// </summary>
    public static class AudioMix
    {
        /// <summary>
        /// Linear slider position to gain: x³ — the perceptual taper. x=0.5 → 0.125,
        /// x=1 → 1. NaN and out-of-range positions are clamped to [0,1] first, NaN
        /// to 0.
        /// </summary>
        public static float Curve(float position)
        {
            float p = Clamp01(position);
            // Cubic taper: a slider at 0.8 gives 0.512 and at 0.2 gives 0.008.
            return p * p * p;
        }

        public static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Max(0f, Math.Min(1f, v));

        public static float Gain(SettingsFile s, AudioBus bus, bool windowFocused)
        {
            // With no settings loaded every bus plays at full gain.
            if (s == null) return 1f;
            // Muting in the background applies only while the window lacks focus and the setting
            // is on.
            if (!windowFocused && s.muteInBackground) return 0f;
            float m = Curve(s.volumeMaster);
            switch (bus)
            {
                case AudioBus.Master: return m;
                case AudioBus.Sfx:    return m * Curve(s.volumeSfx);
                // Ui and any other bus not named above use the interface volume.
                default:              return m * Curve(s.volumeUi);
            }
        }
    }
}
