/*
 * Draws one gravity well as a set of WarlockVfxLayer quads under a root parented to the context's
 * container, and repaints every layer from a single Apply pass. Rebuild decides from the live
 * cells whether the centre still exists. Advance stores the elapsed time, ages any running pulse
 * and asks GravityWellRegistry for a catch on the centre. ApplyExpire drives the fade-out. The
 * constructor registers the well and Destroy unregisters it before the base teardown, so the two
 * stay paired. Form, spin, bob, debris orbit and pulse all derive from one time value: elapsed
 * plus the late-start bias.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Gravity Anchor's body: a spinning well sigil on the centre cell, a floating orb with its
    /// glow and streaks, and debris circling it. The well registers itself with
    /// <see cref="GravityWellRegistry"/>; each frame it claims a catch an enemy unit made on its
    /// centre, and a claim fires one gravity-ring pulse (muted for a late catch).
    /// </summary>
    public sealed class GravityWellBody : FixtureBodyBase
    {
        public const string SkillId = "gravityAnchor";

        private const int SigilSorting = -5;
        private const int RingSorting = -4;
        private const int GlowSorting = 4;
        private const int OrbSorting = 5;

        /// <summary>The well forms over this long: sigil and orb grow in from 60 %.</summary>
        private const float FormSeconds = 0.35f;
        private const float SigilSideCells = 1.3f;
        private const float SigilSpinDegreesPerSecond = 40f;
        private const float OrbHeightCells = 1.1f;
        private const float OrbSideCells = 0.55f;
        private const float GlowSideCells = 1.0f;
        private const float OrbBobCells = 0.06f;
        private const float OrbBobHz = 0.8f;
        private const float DebrisRadiusCells = 0.55f;
        private const float DebrisSideCells = 0.22f;
        private const float DebrisDegreesPerSecond = 90f;
        private const float PulseSeconds = 0.5f;
        private const float PulseFromCells = 0.4f;
        private const float PulseToCells = 1.8f;
        private const float PulseAlpha = 0.9f;
        private const float LatePulseAlpha = 0.45f;

        private readonly FixtureBodyContext _ctx;
        private readonly WarlockVfxLayer _sigil;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _glow;
        private readonly WarlockVfxLayer _orb;
        private readonly WarlockVfxLayer _streaks;
        /// <summary>
        /// Apply places these at i * 120 degrees, which spaces exactly three layers evenly around
        /// the orb.
        /// </summary>
        private readonly WarlockVfxLayer[] _debris = new WarlockVfxLayer[3];

        private float _elapsed;
        /// <summary>
        /// Zero for a well seen forming; StartLate sets it to FormSeconds so the form ramp is
        /// already complete.
        /// </summary>
        private float _bias;
        /// <summary>
        /// Negative means not expiring. Apply reads any value of zero or more as seconds since
        /// expiry.
        /// </summary>
        private float _expiredFor = -1f;
        /// <summary>
        /// Negative means no pulse. A claim sets it to zero, and only from then does Advance add dt
        /// to it.
        /// </summary>
        private float _pulseAge = -1f;
        private bool _pulseLate;
        /// <summary>
        /// Starts true so the well draws before the first Rebuild has checked the live cells.
        /// </summary>
        private bool _live = true;

        public GravityWellBody(FixtureBodyContext ctx)
        {
            _ctx = ctx;
            Root = new GameObject("GravityWellBody");
            Root.transform.SetParent(ctx.Parent, false);
            Transform t = Root.transform;
            const string folder = ArcanistVfxArt.GravityAnchor.Folder;

            _sigil = WarlockVfxLayer.Create("WellSigil", t, folder, ArcanistVfxArt.GravityAnchor.WellSigil,
                WarlockVfxLayer.Blend.Alpha, true, false, SigilSorting);
            _ring = WarlockVfxLayer.Create("GravityRing", t, folder, ArcanistVfxArt.GravityAnchor.GravityRing,
                WarlockVfxLayer.Blend.Additive, true, false, RingSorting);
            _glow = WarlockVfxLayer.Create("OrbGlow", t, folder, ArcanistVfxArt.GravityAnchor.OrbGlow,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, GlowSorting);
            _orb = WarlockVfxLayer.Create("Orb", t, folder, ArcanistVfxArt.GravityAnchor.Orb,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, OrbSorting);
            _streaks = WarlockVfxLayer.Create("OrbStreaks", t, folder, ArcanistVfxArt.GravityAnchor.OrbStreaks,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, OrbSorting);
            // Indexed in step with _debris, so this array needs at least as many entries as
            // _debris.
            string[] debris = { ArcanistVfxArt.GravityAnchor.Debris0, ArcanistVfxArt.GravityAnchor.Debris1, ArcanistVfxArt.GravityAnchor.Debris2 };
            for (int i = 0; i < _debris.Length; i++)
            {
                _debris[i] = WarlockVfxLayer.Create("Debris" + i, t, folder, debris[i],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, OrbSorting);
            }

            // Registered once every layer exists, so the well can claim catches from its first
            // Advance.
            GravityWellRegistry.Register(this);
        }

        /// <summary>The well's centre cell, where a catch is noted.</summary>
        public Cell Centre => _ctx.CenterCell;

        /// <summary>True once this well has claimed a catch.</summary>
        public bool HasCaught { get; private set; }

        public override bool BuildRoFill => false;

        public override float ExpireFadeSeconds => 0.4f;

        public override void Rebuild(IReadOnlyCollection<Cell> liveCells)
        {
            // Nothing to repaint once the root is gone.
            if (Root == null) return;
            // An erased centre takes the whole well with it.
            _live = false;
            // An empty collection leaves _live false, which hides every layer.
            foreach (Cell cell in liveCells)
            {
                if (cell.Equals(Centre))
                {
                    _live = true;
                    break;
                }
            }

            Apply();
        }

        public override void Advance(float dt, float elapsed)
        {
            _elapsed = elapsed;
            // The pulse ages before the claim check, so a pulse claimed this frame starts at
            // exactly zero rather than dt.
            if (_pulseAge >= 0f) _pulseAge += dt;
            // One claim per frame: each catch pulses exactly one well.
            if (_live && GravityWellRegistry.TryClaim(Centre, _ctx.OwnerTeam, out bool late))
            {
                HasCaught = true;
                _pulseAge = 0f;
                _pulseLate = late;
            }

            Apply();
        }

        public override void StartLate(float elapsed)
        {
            // A late well shows already formed.
            _bias = FormSeconds;
            // With the bias, t is at least 0.35, so form is 1 and scale is 1 on the first draw.
            _elapsed = elapsed;
            Apply();
        }

        public override void ApplyExpire(float expiredFor)
        {
            // For example, expiredFor 0.2 gives fade 1 - 0.2 / 0.4 = 0.5, which scales every layer
            // and the pulse ring.
            _expiredFor = expiredFor;
            Apply();
        }

        public override void Destroy()
        {
            // Unregistering first keeps the registry from handing a claim to a well whose layers
            // are being torn down.
            GravityWellRegistry.Unregister(this);
            base.Destroy();
        }

        /// <summary>
        /// A missing surface function puts the well on height 0.
        /// </summary>
        private float Surface => _ctx.SurfaceTop == null ? 0f : _ctx.SurfaceTop(_ctx.CenterCell);

        private Quaternion CameraRotation()
        {
            // The rig's camera is preferred, then Camera.main. With neither, billboards face the
            // identity rotation.
            Camera cam = _ctx.CameraRig != null && _ctx.CameraRig.rig != null ? _ctx.CameraRig.rig : Camera.main;
            return cam != null ? cam.transform.rotation : Quaternion.identity;
        }

        private void Apply()
        {
            if (Root == null) return;
            if (!_live)
            {
                _sigil.Hide();
                _ring.Hide();
                _glow.Hide();
                _orb.Hide();
                _streaks.Hide();
                foreach (WarlockVfxLayer d in _debris) d.Hide();
                return;
            }

            float t = _elapsed + _bias;
            // For example, t = 0.175 gives 0.5, SmoothStep keeps 0.5, scale is 0.8 and alpha is
            // 0.5 times fade.
            float form = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / FormSeconds));
            float fade = _expiredFor >= 0f ? 1f - Mathf.Clamp01(_expiredFor / ExpireFadeSeconds) : 1f;
            float alpha = form * fade;
            float scale = Mathf.Lerp(0.6f, 1f, form);
            Quaternion cam = CameraRotation();
            Vector3 ground = GridWorldMapping.CellCenterToWorld(Centre, Surface);

            _sigil.PlaceFlat(ground + Vector3.up * 0.04f, SigilSideCells * scale, alpha * 0.85f,
                SigilSpinDegreesPerSecond * t);

            // The orb bobs 0.06 cells with a period of 1 / 0.8 = 1.25 seconds.
            Vector3 orbPoint = ground + Vector3.up * (OrbHeightCells + OrbBobCells * Mathf.Sin(2f * Mathf.PI * OrbBobHz * t));
            float pulse = PulseLevel();
            // At a full pulse the glow grows 30 % and its alpha rises from 0.6 to 1.0 of the base
            // alpha. The streaks below show only while a pulse runs.
            _glow.PlaceBillboard(orbPoint, cam, GlowSideCells * scale * (1f + 0.3f * pulse), GlowSideCells * scale * (1f + 0.3f * pulse),
                alpha * (0.6f + 0.4f * pulse), 0f);
            _orb.PlaceBillboard(orbPoint, cam, OrbSideCells * scale, OrbSideCells * scale, alpha, 0f);
            _streaks.PlaceBillboard(orbPoint, cam, GlowSideCells * scale, GlowSideCells * scale, alpha * pulse, -180f * t);

            for (int i = 0; i < _debris.Length; i++)
            {
                // Debris orbit at 90 degrees per second, each offset 120 degrees; the doubled
                // angle adds a small vertical wobble.
                float angle = (DebrisDegreesPerSecond * t + i * 120f) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (DebrisRadiusCells * scale);
                _debris[i].PlaceBillboard(orbPoint + offset + Vector3.up * (0.08f * Mathf.Sin(angle * 2f)), cam,
                    DebrisSideCells, DebrisSideCells, alpha, 60f * t + i * 40f);
            }

            if (_pulseAge >= 0f && _pulseAge < PulseSeconds)
            {
                float u = _pulseAge / PulseSeconds;
                // Ease-out growth: at u = 0.5 the radius is 0.4 + 1.4 × 0.75 = 1.45 cells. The
                // alpha there is 0.9 × 0.5 = 0.45, or 0.225 for a late catch, times fade.
                _ring.PlaceFlat(ground + Vector3.up * 0.05f, Mathf.Lerp(PulseFromCells, PulseToCells, 1f - (1f - u) * (1f - u)),
                    (_pulseLate ? LatePulseAlpha : PulseAlpha) * (1f - u) * fade, 0f);
            }
            else
            {
                _ring.Hide();
            }
        }

        /// <summary>0..1 strength of the live catch pulse: full at the claim, gone after the pulse.</summary>
        private float PulseLevel()
        {
            if (_pulseAge < 0f || _pulseAge >= PulseSeconds) return 0f;
            float level = 1f - _pulseAge / PulseSeconds;
            // A late pulse is scaled by 0.45 / 0.9 = 0.5, so the orb's swell stays matched to the
            // dimmer ring.
            return _pulseLate ? level * (LatePulseAlpha / PulseAlpha) : level;
        }
    }
}
