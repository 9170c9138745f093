using System;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>Placeholder cue sounds synthesised in code: simple audible stand-ins, one
    /// short mono sample buffer per cue at <see cref="SampleRate"/>.</summary>
    public static class CinderCueSynth {
        /// <summary>
        /// Buffer length is the cue duration times the rate: 0.18 s gives 3969 samples.
        /// </summary>
        public const int SampleRate = 22050;

        public static float[] Generate(CinderCue cue)
        {
            switch (cue) {
                case CinderCue.Plant: // short high rising tone
                    return Render(0.18f, (t, d) => Sine(t, 520f * (1f + 0.6f * t / d)) * Env(t, d, 0.01f, 3) * 0.22f);
                case CinderCue.WindUp: // rising sweep
                    return Render(0.5f, (t, d) => Sine(t, 180f + 520f * (t / d) * (t / d)) * (t / d) * Env(t, d, 0.05f, 0.5f) * 0.3f);
                case CinderCue.Hit600: // low thud
                    return Render(0.2f, (t, d) => Sine(t, 140f - 60f * t / d) * Env(t, d, 0.003f, 8) * 0.3f);
                case CinderCue.Strike:
                case CinderCue.Crossing1800: { // low tone with a noise burst
                    // The fixed seed makes the noise burst identical on every call.
                    var rng = new System.Random(7);
                    return Render(0.45f, (t, d) => (Sine(t, 70f * (1f - 0.4f * t / d)) * 0.5f
                        + (float)(rng.NextDouble() * 2 - 1) * 0.25f * Env(t, d, 0f, 12)) * Env(t, d, 0.005f, 5));
                }
                default: // short soft downward blip
                    return Render(0.35f, (t, d) => Sine(t, 400f - 220f * t / d) * Env(t, d, 0.01f, 5) * 0.18f);
            }
        }

        static float Sine(float t, float hz) => (float)Math.Sin(2 * Math.PI * hz * t);
        /// <summary>
        /// Linear attack to full level over `attack` seconds (none when it is 0), then exponential
        /// decay. At t = d the level is e^-decayRate.
        /// </summary>
        static float Env(float t, float d, float attack, float decayRate)
            => (attack > 0 ? Math.Min(1f, t / attack) : 1f) * (float)Math.Exp(-decayRate * t / d);

        static float[] Render(float seconds, Func<float, float, float> sample)
        {
            var n = (int)(seconds * SampleRate);
            var samples = new float[n];
            for (var i = 0; i < n; i++) {
                var t = i / (float)SampleRate;
                // Fades linearly to zero over the last 10 ms, about 220 samples, so every buffer
                // ends near zero whatever the cue is.
                var clickGuard = Math.Min(1f, (seconds - t) / 0.01f); // end on zero, no pops
                samples[i] = sample(t, seconds) * clickGuard;
            }
            return samples;
        }
    }
}
