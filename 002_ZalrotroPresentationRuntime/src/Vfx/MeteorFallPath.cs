using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Meteor's descent (MeteorFieldVisual.gd). The flat ring sits on the
    /// arena at the impact cell and pulses while it appears; the meteor
    /// art spawns up, left and back on the camera's axes and falls straight
    /// into the ring in the last <see cref="FallSeconds"/> of the lead,
    /// against a shadow that widens and darkens all the way down. The
    /// meteor art is rolled to the screen-space diagonal the descent
    /// actually drops along.
    /// </summary>
    public static class MeteorFallPath
    {
        /// <summary>METEOR_FALL_SECONDS.</summary>
        public const float FallSeconds = 0.45f;

        /// <summary>The spawn offset from the impact: up, left, back.</summary>
        public const float SpawnUp = 9f;
        public const float SpawnLeft = 4f;
        public const float SpawnBack = 2f;

        /// <summary>The meteor's resting height above the impact.</summary>
        public const float HoldHeight = 0.15f;

        public const float RingFadeInSeconds = 0.15f;

        /// <summary>METEOR_FIELD_RING_PULSE_HZ and its band, as alpha.</summary>
        public const float RingPulseHz = 6f;
        public const float RingPulseMin = 0.6f;
        public const float RingPulseMax = 1f;

        /// <summary>METEOR_FIELD_RING_RADIUS_CELLS.</summary>
        public const float RingDiameterCells = 0.85f * 2f * 2f;

        /// <summary>METEOR_SHADOW_RADIUS_START/END_CELLS, as diameters.</summary>
        public const float ShadowDiameterStart = 1.2f;
        public const float ShadowDiameterEnd = 2.6f;
        public const float ShadowAlphaStart = 0.3f;
        public const float ShadowAlphaEnd = 0.6f;

        /// <summary>METEOR_FIELD_ART_TRAVEL_ANGLE_DEGREES, against +x.</summary>
        public const float ArtTravelAngleDegrees = -45f;

        public struct Frame
        {
            public Vector3 MeteorPosition;

            /// <summary>Degrees about the view axis.</summary>
            public float RollDegrees;
            public bool MeteorVisible;
            public float RingAlpha;
            public float ShadowDiameter;
            public float ShadowAlpha;
        }

        /// <summary>The up-left-back spawn point above <paramref name="impact"/>.</summary>
        public static Vector3 SpawnPoint(Vector3 impact, Vector3 camRight, Vector3 camForwardFlat)
        {
            return impact + Vector3.up * SpawnUp - camRight * SpawnLeft - camForwardFlat * SpawnBack;
        }

        /// <summary>
        /// One frame of the field: the ring fades in over 0.15 s and pulses
        /// at 6 Hz; the shadow widens and darkens across the whole lead; the
        /// meteor shows for the last <see cref="FallSeconds"/> of the lead
        /// and drops, easing in, to <see cref="HoldHeight"/> above the impact.
        /// </summary>
        public static Frame Evaluate(Vector3 impact, Vector3 camRight, Vector3 camForwardFlat, float camPitchDegrees, float leadSeconds, float seconds)
        {
            // A floor on the lead stops a zero or negative lead from dividing by zero in shadowT.
            float lead = Mathf.Max(0.0001f, leadSeconds);
            // A lead shorter than the fall makes the meteor fall for the whole lead, and it is
            // visible from the start.
            float fall = Mathf.Min(FallSeconds, lead);
            float fallStart = lead - fall;
            Vector3 spawn = SpawnPoint(impact, camRight, camForwardFlat);

            Frame frame = default;
            float shadowT = Mathf.Clamp01(seconds / lead);
            frame.ShadowDiameter = Mathf.Lerp(ShadowDiameterStart, ShadowDiameterEnd, shadowT);
            frame.ShadowAlpha = Mathf.Lerp(ShadowAlphaStart, ShadowAlphaEnd, shadowT);

            float fadeIn = Mathf.Clamp01(seconds / RingFadeInSeconds);
            float pulse = Mathf.Lerp(RingPulseMin, RingPulseMax,
                0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * RingPulseHz * seconds));
            // Before the field starts the ring is hidden outright, since the pulse alone would
            // never reach 0.
            frame.RingAlpha = seconds < 0f ? 0f : fadeIn * pulse;

            frame.MeteorVisible = seconds >= fallStart;
            if (seconds >= lead)
            {
                frame.MeteorPosition = impact + Vector3.up * HoldHeight;
            }
            else
            {
                float u = Mathf.Clamp01((seconds - fallStart) / fall);
                // u² eases in, so the meteor starts slowly and speeds up. At the halfway time it
                // has covered a quarter of the path.
                frame.MeteorPosition = Vector3.Lerp(spawn, impact + Vector3.up * HoldHeight, u * u);
            }

            // Screen-plane angle of the descent, less the art's own travel angle.
            Vector3 fall3 = impact - spawn;
            float pitch = camPitchDegrees * Mathf.Deg2Rad;
            float horizontalX = Vector3.Dot(fall3, camRight);
            // The vertical drop and the depth step are projected onto the screen for the camera's
            // pitch. Only the ratio matters for Atan2, so no scale factor is needed.
            float horizontalY = fall3.y * Mathf.Cos(pitch) + Vector3.Dot(fall3, camForwardFlat) * Mathf.Sin(pitch);
            // Subtracting the art's own -45° travel angle means that art already pointing down the
            // screen diagonal is not rolled any further.
            frame.RollDegrees = Mathf.Atan2(horizontalY, horizontalX) * Mathf.Rad2Deg - ArtTravelAngleDegrees;
            return frame;
        }
    }
}
