using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The Warden's Cross crystals: cyan point emitters pushed to the shaders as globals
    /// (_WC_PointLightPos / _WC_PointLightColor, 16 slots max, and _WC_PointLightCount),
    /// while the crystal meshes slowly spin and bob on their own transforms.
    /// </summary>
    public sealed class WardensCrossCrystals : MonoBehaviour
    {
        public List<Transform> crystals = new List<Transform>();
        public List<Vector3> lightPositions = new List<Vector3>();
        public Color lightColor = new Color(0.49803922f, 0.84705883f, 1.0f);
        // Emission intensity (multiplier on the linear color) and cutoff distance, used per
        // point from lightIntensities / lightCutoffs and as the fallback for points without
        // an entry there; crystalBaseY is the fallback rest height for crystalBaseYs.
        public float intensity = 6.0f;
        public float cutoffDistance = 7.0f;
        public float crystalBaseY = 4.75f;
        public List<float> lightIntensities = new List<float>();
        public List<float> lightCutoffs = new List<float>();
        public List<float> crystalBaseYs = new List<float>();

        /// <summary>
        /// Must match the array size the shaders declare for the two vector globals.
        /// </summary>
        public const int MaxLights = 16;
        private static readonly int PosId = Shader.PropertyToID("_WC_PointLightPos");
        private static readonly int ColorId = Shader.PropertyToID("_WC_PointLightColor");
        private static readonly int CountId = Shader.PropertyToID("_WC_PointLightCount");

        /// <summary>
        /// Fixed length buffers are reused so each push sends all 16 slots without allocating.
        /// </summary>
        private readonly Vector4[] _positions = new Vector4[MaxLights];
        private readonly Vector4[] _colors = new Vector4[MaxLights];

        private void OnEnable()
        {
            // Lights are pushed only on enable, so edits to the lists made afterwards are not sent
            // until the component is re-enabled.
            PushLights();
        }

        private void OnDisable()
        {
            // A zero count makes the shaders ignore the stale arrays while the component is off.
            Shader.SetGlobalFloat(CountId, 0f);
        }

        private void PushLights()
        {
            // Positions past the sixteenth are dropped.
            var n = Mathf.Min(lightPositions.Count, MaxLights);
            for (int i = 0; i < MaxLights; i++)
            {
                float cutoff = i < lightCutoffs.Count ? lightCutoffs[i] : cutoffDistance;
                var rgb = lightColor.linear
                          * (i < lightIntensities.Count ? lightIntensities[i] : intensity);
                // The w component carries the per-light cutoff distance; unused slots are zeroed.
                _positions[i] = i < n
                    ? new Vector4(lightPositions[i].x, lightPositions[i].y, lightPositions[i].z, cutoff)
                    : Vector4.zero;
                // Colour is linear, so a gamma-space lightColor is converted before intensity
                // scaling; alpha is unused.
                _colors[i] = i < n ? new Vector4(rgb.r, rgb.g, rgb.b, 0f) : Vector4.zero;
            }

            Shader.SetGlobalVectorArray(PosId, _positions);
            Shader.SetGlobalVectorArray(ColorId, _colors);
            Shader.SetGlobalFloat(CountId, n);
        }

        private void Update()
        {
            float t = Time.time;
            for (int i = 0; i < crystals.Count; i++)
            {
                var crystal = crystals[i];
                if (crystal == null) continue;
                // 57.29578 is degrees per radian, so the crystals turn one radian per second,
                // about 57° per second.
                crystal.localRotation = Quaternion.Euler(0f, t * 57.29578f, 0f);
                var p = crystal.localPosition;
                // Bob of ±0.1 around each rest height, with a period of π seconds.
                p.y = (i < crystalBaseYs.Count ? crystalBaseYs[i] : crystalBaseY) + Mathf.Sin(t * 2f) * 0.1f;
                crystal.localPosition = p;
            }
        }
    }
}
