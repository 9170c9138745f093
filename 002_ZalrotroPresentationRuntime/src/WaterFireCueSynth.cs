using System;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Headless synthesis of the water/fire feedback cues: the exact sample curves per
    /// cue (pitch contours included) and their call-site gains, deterministic per cue.
    /// </summary>
    public static class WaterFireCueSynth
    {
        /// <summary>
        /// Cue lengths in samples follow from this rate: a 0.4 s cue gives 8820 samples.
        /// </summary>
        public const int SampleRate = 22050;

        /// <summary>Mono samples for one cue.</summary>
        public static float[] Generate(WaterFireCue cue)
        {
            // A fixed seed per cue makes each cue's noise identical on every call and differ
            // between cues.
            var rng = new Random(11 + (int)cue);
            switch (cue)
            {
                case WaterFireCue.PoolFill:
                    // Bright rising contour across the fill window. 0.4 s; gained 0.8.
                    return Render(0.40f, (t, d) =>
                        Sine(t, 220f + 520f * (t / d) * (t / d)) * Env(t, d, 0.02f, 3f) * 0.16f);

                case WaterFireCue.Erupt:
                    // Low boomy body + noise burst. 0.6 s; 1.0.
                    return Render(0.60f, (t, d) =>
                        (Sine(t, 85f * (1f - 0.4f * t / d)) * 0.45f + Noise(rng) * 0.2f * Env(t, d, 0f, 9f))
                        * Env(t, d, 0.005f, 5f) * 0.6f);

                case WaterFireCue.VentWarning:
                    // Rising air displacement + rising tone. 0.6 s; gained 0.8.
                    return Render(0.60f, (t, d) =>
                        Noise(rng) * 0.14f * (t / d) * Env(t, d, 0.05f, 0.6f)
                        + Sine(t, 110f + 90f * t / d) * 0.1f * (t / d));

                case WaterFireCue.VentBurst:
                    // Immediate low thump. 0.5 s; 1.0.
                    return Render(0.50f, (t, d) =>
                        (Noise(rng) * 0.3f + Sine(t, 60f) * 0.25f)
                        * Env(t, d, 0.004f, 6f) * 0.6f);

                case WaterFireCue.Freeze:
                    // High crystalline tick + airy hiss, a transient.
                    // 0.3 s; gained 0.8.
                    return Render(0.30f, (t, d) =>
                        (Noise(rng) * 0.12f + Sine(t, 1800f + 1200f * t / d) * 0.06f)
                        * Env(t, d, 0.003f, 8f));

                case WaterFireCue.Slow:
                    // Falling tone with light noise. 0.2 s; gained 0.5.
                    return Render(0.20f, (t, d) =>
                        (Noise(rng) * 0.1f + Sine(t, 300f - 120f * t / d) * 0.08f)
                        * Env(t, d, 0.005f, 7f));

                case WaterFireCue.VentCommit:
                    // Low mechanical latch tick with no water character.
                    // 0.5 s; gained 0.6.
                    return Render(0.50f, (t, d) =>
                        (Sine(t, 70f) * 0.12f + Noise(rng) * 0.05f) * Env(t, d, 0.1f, 2.5f));

                case WaterFireCue.VentShatter:
                    // Shatter onset with a low body. 0.6 s; 1.0.
                    return Render(0.60f, (t, d) =>
                        (Noise(rng) * 0.25f + Sine(t, 70f) * 0.2f) * Env(t, d, 0.003f, 6f) * 0.7f);

                // Any cue not handled above renders as this puff, including cue values added
                // later.
                default: // VentPuff: a short noise puff. 0.25 s; gained 0.6.
                    return Render(0.25f, (t, d) =>
                        Noise(rng) * 0.15f * Env(t, d, 0.01f, 7f));
            }
        }

        /// <summary>
        /// Call-site gains beyond AudioMix.
        /// </summary>
        public static float Gain(WaterFireCue cue)
        {
            // These factors are separate from and multiply on top of the AudioMix gain.
            switch (cue)
            {
                case WaterFireCue.PoolFill:
                case WaterFireCue.VentWarning:
                case WaterFireCue.Freeze: return 0.8f;
                case WaterFireCue.Slow: return 0.5f;
                case WaterFireCue.VentPuff:
                case WaterFireCue.VentCommit: return 0.6f;
                default: return 1f;
            }
        }

        private static float Sine(float t, float hz) => (float)Math.Sin(2.0 * Math.PI * hz * t);

        private static float Noise(Random rng) => (float)(rng.NextDouble() * 2.0 - 1.0);

        /// <summary>
        /// <paramref name="decayRate"/> is e-foldings over the whole cue window:
        /// e^-decayRate*(t/d) — constant decayRate spreads the decay with the duration.
        /// </summary>
        private static float Env(float t, float d, float attack, float decayRate) =>
            (attack > 0f ? Math.Min(1f, t / attack) : 1f) * (float)Math.Exp(-decayRate * t / d);

        private static float[] Render(float seconds, Func<float, float, float> sample)
        {
            // The length is truncated to whole samples.
            var buf = new float[(int)(seconds * SampleRate)];
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)SampleRate;
                // 10 ms fade-out at the tail so no clip ends hard.
                float tail = Math.Min(1f, (seconds - t) / 0.01f);
                buf[i] = sample(t, seconds) * tail;
            }
            return buf;
        }
    }
}
