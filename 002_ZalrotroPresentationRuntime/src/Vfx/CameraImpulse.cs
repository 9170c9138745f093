/*
 * Accumulates camera shakes. Add records an amplitude, a length and a start time. Evaluate, called
 * with the current time, sums each live shake's decaying sine and drops expired shakes. The static
 * Enabled switch turns off both adding and evaluating.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class CameraImpulse
    {
        private struct Entry
        {
            public float Amplitude;

            public float Seconds;

            public float Start;
        }

        public const float Swings = 2.5f;

        public static bool Enabled = true;

        private readonly List<Entry> _entries = new List<Entry>();

        public int ActiveCount => _entries.Count;

        /// <summary>
        /// Quadratic decay times sin(5 pi u) gives the 2.5 full swings Swings states, zero at start
        /// and end. Example, amplitude 0.2, length 0.4 s, t 0.1: u 0.25, decay 0.5625, result about
        /// -0.08.
        /// </summary>
        public static float Offset(float amplitudeCells, float seconds, float t)
        {
            if (!Enabled || amplitudeCells <= 0f || seconds <= 0f || t < 0f || t >= seconds)
            {
                return 0f;
            }

            float u = t / seconds;
            float decay = (1f - u) * (1f - u);
            return amplitudeCells * decay * Mathf.Sin(MathF.PI * 5f * u);
        }

        public void Add(float amplitudeCells, float seconds, float now)
        {
            if (Enabled && !(amplitudeCells <= 0f) && !(seconds <= 0f))
            {
                _entries.Add(new Entry
                {
                    Amplitude = amplitudeCells,
                    Seconds = seconds,
                    Start = now
                });
            }
        }

        public void Clear()
        {
            _entries.Clear();
        }

        /// <summary>
        /// Walks backward so RemoveAt skips no entries. The sum is clamped to the largest live
        /// amplitude, so stacked shakes never exceed the strongest one. Disabling also discards
        /// queued shakes.
        /// </summary>
        public float Evaluate(float now)
        {
            if (!Enabled)
            {
                _entries.Clear();
                return 0f;
            }

            float sum = 0f;
            float maxAmplitude = 0f;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                Entry entry = _entries[i];
                float age = now - entry.Start;
                if (age >= entry.Seconds)
                {
                    _entries.RemoveAt(i);
                    continue;
                }

                sum += Offset(entry.Amplitude, entry.Seconds, age);
                if (entry.Amplitude > maxAmplitude)
                {
                    maxAmplitude = entry.Amplitude;
                }
            }

            return Mathf.Clamp(sum, -maxAmplitude, maxAmplitude);
        }

        /// <summary>
        /// z greater than 0 means the point lies in front of the camera.
        /// </summary>
        public static bool IsOnScreen(Vector3 viewportPoint)
        {
            return viewportPoint.z > 0f && viewportPoint.x >= 0f && viewportPoint.x <= 1f && viewportPoint.y >= 0f && viewportPoint.y <= 1f;
        }
    }
}
