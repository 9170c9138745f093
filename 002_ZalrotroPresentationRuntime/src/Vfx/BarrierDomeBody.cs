/*
 * Draws a barrier dome over one grid cell as camera-facing billboards: back and front glass
 * halves, a rim glow, a flat rune circle, a team-colour ring mesh, sky streaks, sparkles, per-hit
 * ripples and stars, and on a break a flash with flying shards. The constructor builds every layer
 * once. Rebuild, Advance, StartLate, ApplyExpire and OnBlockedHit only update shared timing state
 * (elapsed, bias, clock, erosion and expiry timers, hit slots, broken flag) and then call Apply.
 * Apply recomputes the position, size and alpha of every layer from that state through
 * BarrierDomePhases. Formation phases run on _elapsed + _bias, while hit effects run on _clock,
 * which also advances during expiry.
 */
using System.Collections.Generic;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // 배리어 — 팔라딘 성직자 스킬 (한 칸, 3턴, 보호막 3회).
    //
    // 정면 반구 돔(유리막). 뒤(back) 돔 → 앞(front) 돔 → 테두리 광채.

    public sealed class BarrierDomeBody : FixtureBodyBase
    {
        /// <summary>
        /// Art folder key used for the rune circle, its base_ring fallback and the block_flash
        /// star.
        /// </summary>
        public const string SkillId = "barrier";
        /// <summary>
        /// The back dome draws at -1 and the front dome, rim, streaks, sparkles and hit layers at
        /// 5, so hits can appear on either side of the glass. The rune circle (-5) and team ring
        /// (-6) lie below both.
        /// </summary>
        public const int BackSorting = -1;
        public const int FrontSorting = 5;
        public const int RuneSorting = -5;
        public const int RingSorting = -6;

        public const float RuneContentFraction = 0.82f;
        public const float SparkleCanvasCells = 0.30f;
        public const float StarContentFraction = 0.83f; // 별 콘텐츠가 캔버스에서 차지하는 비율

        private readonly FixtureBodyContext _ctx;
        private readonly WarlockVfxLayer _back;
        private readonly WarlockVfxLayer _front;
        private readonly WarlockVfxLayer _rim;
        private readonly WarlockVfxLayer _rune;
        /// <summary>
        /// True when rune_circle.png did not resolve; base_ring.png is then drawn instead at half
        /// alpha.
        /// </summary>
        private readonly bool _runeFallback;
        private readonly MeshFilter _ringFilter;
        private readonly MeshRenderer _ringRenderer;
        private readonly List<WarlockVfxLayer> _streaks = new List<WarlockVfxLayer>();
        private readonly List<WarlockVfxLayer> _pops = new List<WarlockVfxLayer>();
        private readonly List<WarlockVfxLayer> _idle = new List<WarlockVfxLayer>();
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        /// <summary>
        /// At most three reusable hit slots, created on demand and never removed.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// Created on the first blocked hit; while null, Apply draws no inner flash.
        /// </summary>
        private WarlockVfxLayer _core;
        private readonly List<WarlockVfxLayer> _shards = new List<WarlockVfxLayer>();
        /// <summary>
        /// Created on the first Apply after a break, together with the shards; a non-null value
        /// means they already exist.
        /// </summary>
        private WarlockVfxLayer _flash;

        /// <summary>
        /// _elapsed + _bias drives formation and idle phases; _clock drives hit timing and keeps
        /// running while the effect expires.
        /// </summary>
        private float _elapsed;
        private float _bias;
        private float _clock;
        private float _lastExpire;
        private bool _live = true;
        /// <summary>
        /// -1 means inactive; otherwise seconds since the live cell set emptied (_erodedFor) or
        /// since expiry began (_expiredFor).
        /// </summary>
        private float _erodedFor = -1f;
        private float _expiredFor = -1f;
        private bool _rebuilt;
        private bool _broken;

        public override bool BuildRoFill => false;
        public override bool BuildTeamEdge => false;
        /// <summary>
        /// A broken barrier gets a full second for shards and flash; a quiet expiry fades in 0.4 s.
        /// </summary>
        public override float ExpireFadeSeconds => _broken ? 1f : 0.4f;

        private static readonly int TintId = Shader.PropertyToID("_Tint");

        public BarrierDomeBody(FixtureBodyContext ctx)
        {
            _ctx = ctx;
            Root = new GameObject("BarrierDomeBody");
            Root.transform.SetParent(ctx.Parent, false);
            var t = Root.transform;

            _back = WarlockVfxLayer.CreateFromSprite("DomeBack", t, BarrierDomeSprites.Back,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, BackSorting);
            _front = WarlockVfxLayer.CreateFromSprite("DomeFront", t, BarrierDomeSprites.Front,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontSorting);
            _rim = WarlockVfxLayer.CreateFromSprite("DomeRim", t, BarrierDomeSprites.RimGlow,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);

            // The call is used only for its fallback flag; the layer below loads the chosen file
            // itself.
            WarlockVfxArt.TryResolve(SkillId, "rune_circle.png", out bool fallback);
            _runeFallback = fallback;
            _rune = WarlockVfxLayer.Create("RuneCircle", t, SkillId,
                fallback ? "base_ring.png" : "rune_circle.png",
                WarlockVfxLayer.Blend.Additive, true, false, RuneSorting);

            for (var i = 0; i < BarrierDomePhases.StreakCount; i++)
            {
                var s = WarlockVfxLayer.CreateFromSprite("Streak" + i, t, BarrierDomeSprites.Streak,
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, true, FrontSorting);
                _streaks.Add(s);
            }
            // Four pop sparkles and three idle sparkles reuse the truesight gold sparkle art.
            for (var i = 0; i < 4; i++)
                _pops.Add(WarlockVfxLayer.Create("Pop" + i, t, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting));
            for (var i = 0; i < 3; i++)
                _idle.Add(WarlockVfxLayer.Create("Sparkle" + i, t, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting));

            var go = new GameObject("TeamRing");
            go.transform.SetParent(t, false);
            _ringFilter = go.AddComponent<MeshFilter>();
            _ringRenderer = go.AddComponent<MeshRenderer>();
            _ringRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _ringRenderer.receiveShadows = false;
            _ringRenderer.sharedMaterial = CastCylinderMaterial.GetForTexture(Texture2D.whiteTexture, true);
            _ringRenderer.sortingOrder = RingSorting;
            // Hidden until Apply computes a positive ring fade.
            _ringRenderer.enabled = false;
        }

        public override void Rebuild(IReadOnlyCollection<Cell> liveCells)
        {
            if (Root == null) return;

            RingColor = _ctx.EdgeColor;
            // The ring mesh is regenerated on each Rebuild so it carries the current edge colour.
            _ringFilter.sharedMesh = GroundAreaMarker.EdgeRingMesh(0.75f, RingColor);

            // Any live cell cancels erosion. Once all cells are gone the timer starts only once:
            // at 0.4 s into the fade if the very first Rebuild already has no cells, otherwise at
            // 0. Later empty rebuilds do not restart it.
            _live = liveCells.Count > 0;
            if (_live) _erodedFor = -1f;
            else if (_erodedFor < 0f) _erodedFor = _rebuilt ? 0f : 0.4f;
            _rebuilt = true;
            Apply();
        }

        public override void Advance(float dt, float elapsed)
        {
            _elapsed = elapsed;
            _clock += dt;
            // The erosion timer grows only after Rebuild has started it.
            if (_erodedFor >= 0f) _erodedFor += dt;
            Apply();
        }

        // 늦게 시작하면 형성 단계를 건너뛰고 완성된 돔을 켠다.
        public override void StartLate(float elapsed)
        {
            // The bias is added to every phase time, so at elapsed 0 the phase time is already
            // 0.45 and the idle sparkles start half visible.
            _bias = 0.45f;
            _elapsed = elapsed;
            Apply();
        }

        public override void ApplyExpire(float expiredFor)
        {
            // The clock advances only by the growth of expiredFor since the previous call. For
            // example, calls with 0.1 and then 0.3 add 0.1 and then 0.2. A repeated or smaller
            // value adds nothing, so hit ripples keep animating through the fade.
            _clock += Mathf.Max(0f, expiredFor - Mathf.Max(0f, _lastExpire));
            _lastExpire = expiredFor;
            _expiredFor = expiredFor;
            Apply();
        }

        public override void OnBlockedHit(GroundEffectBlockedHitEvent evt, Vector3? attackerWorld)
        {
            if (Root == null) return;
            // _broken is never cleared; it selects the break fades only once real expiry runs.
            if (BarrierDomePhases.IsBreak(evt.BlockedHitCount, evt.BlockedHitsLimit)) _broken = true;

            // (0, -1) points opposite the camera's forward direction. It is kept when there is no
            // attacker position or the attacker is within 0.001 units of the centre horizontally.
            float x = 0f, y = -1f;
            if (attackerWorld.HasValue)
            {
                var d = attackerWorld.Value - GridWorldMapping.CellCenterToWorld(_ctx.CenterCell, Surface);
                d.y = 0f;
                if (d.sqrMagnitude > 1e-6f)
                {
                    d.Normalize();
                    // Only the camera's yaw is used, so x is the component along screen-right and
                    // y is depth along the ground plane.
                    var rot = Quaternion.Euler(0f, CameraRotation().eulerAngles.y, 0f);
                    x = Vector3.Dot(d, rot * Vector3.right);
                    y = Vector3.Dot(d, rot * Vector3.forward);
                }
            }
            // ContactPoint turns that direction into a dome point plus a front-side flag, and the
            // flag picks the ripple's sorting order.
            var p = BarrierDomePhases.ContactPoint(x, y);

            // Slot choice: the first slot that is unused or whose ripple is at least 0.4 s old;
            // else a new slot while fewer than three exist; else the oldest hit is overwritten.
            Hit h = null;
            foreach (var c in _hits) if (c.At < 0 || _clock - c.At >= 0.4f) { h = c; break; }
            if (h == null && _hits.Count < 3)
            {
                h = NewHit();
                _hits.Add(h);
            }
            if (h == null)
            {
                h = _hits[0];
                foreach (var c in _hits) if (c.At < h.At) h = c;
            }
            h.At = _clock;
            h.Point = new Vector2(p.Item1, p.Item2);
            h.Ripple.Renderer.sortingOrder = p.Item3 ? FrontSorting : BackSorting;
            if (_core == null)
                _core = WarlockVfxLayer.CreateFromSprite("HitCore", Root.transform, SoftDiscSprite.GetShared(),
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);

            Apply();
        }

        private Hit NewHit()
        {
            // The current slot count becomes the new slot's index in its object names.
            var n = _hits.Count;
            var h = new Hit();
            h.Ripple = WarlockVfxLayer.CreateFromSprite("HitRipple" + n, Root.transform, BarrierDomeSprites.Ripple,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);
            h.Star = WarlockVfxLayer.Create("HitStar" + n, Root.transform, BarrierDomeBody.SkillId, "block_flash.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);
            return h;
        }

        /// <summary>
        /// Falls back to height 0 when the context supplies no surface function.
        /// </summary>
        private float Surface => _ctx.SurfaceTop == null ? 0f : _ctx.SurfaceTop(_ctx.CenterCell);

        private Quaternion CameraRotation()
        {
            // Prefers the rig's camera, then Camera.main, and uses identity rotation when neither
            // exists.
            var cam = _ctx.CameraRig != null && _ctx.CameraRig.rig != null ? _ctx.CameraRig.rig : Camera.main;
            return cam != null ? cam.transform.rotation : Quaternion.identity;
        }

        /// <summary>
        /// Read-only views of renderers, counts and state for code that inspects the effect.
        /// </summary>
        internal bool RuneIsFallback => _runeFallback;
        internal SpriteRenderer BackRenderer => _back.Renderer;
        internal SpriteRenderer FrontRenderer => _front.Renderer;
        internal SpriteRenderer RimRenderer => _rim.Renderer;
        internal SpriteRenderer RuneRenderer => _rune.Renderer;
        internal MeshRenderer RingRenderer => _ringRenderer;
        internal Color RingColor { get; private set; }
        internal int StreakCount => _streaks.Count;
        internal SpriteRenderer StreakRenderer(int i) => _streaks[i].Renderer;
        internal SpriteRenderer PopRenderer(int i) => _pops[i].Renderer;
        internal SpriteRenderer IdleSparkleRenderer(int i) => _idle[i].Renderer;
        /// <summary>
        /// Counts hits less than 0.4 s old whose ripple renderer is enabled.
        /// </summary>
        internal int LiveRippleCount
        {
            get
            {
                int n = 0;
                foreach (var h in _hits)
                    if (h.At >= 0 && _clock - h.At < 0.4f && h.Ripple.Renderer.enabled) n++;
                return n;
            }
        }
        internal int RippleSlots => _hits.Count;
        internal SpriteRenderer RippleRenderer(int i) => _hits[i].Ripple.Renderer;
        internal SpriteRenderer StarRenderer(int i) => _hits[i].Star.Renderer;
        internal int ShardCount => _shards.Count;
        internal SpriteRenderer ShardRenderer(int i) => _shards[i].Renderer;
        internal bool Broken => _broken;
        internal int RendererCount => Root != null ? Root.GetComponentsInChildren<Renderer>(true).Length : 0;
        internal float RingAlpha
        {
            get
            {
                // Reads back the tint Apply last pushed, and reports 0 while the ring is hidden.
                if (!_ringRenderer.enabled) return 0f;
                return _block.GetColor(TintId).a;
            }
        }
        /// <summary>
        /// Maps a point in the camera-facing plane to world space: x along camera right, y along
        /// camera up, offset from the anchor.
        /// </summary>
        private static Vector3 ToWorld(Vector2 screen, ref Frame a) => a.anchor + a.rot * new Vector3(screen.x, screen.y, 0f);
        private struct Frame { public Vector3 anchor; public Quaternion rot; }

        private sealed class Hit
        {
            public WarlockVfxLayer Ripple;
            public WarlockVfxLayer Star;
            public Vector2 Point;
            public float At = -1f;
        }

        private static float SemiMid => BarrierDomeSprites.SemiUp * 0.5f;

        /// <summary>
        /// Point on the elliptical dome outline scaled by radiusFraction; for example, 0° gives
        /// (SemiX·f, 0) and 90° gives (0, SemiUp·f).
        /// </summary>
        private static Vector2 DomePoint(float angleDegrees, float radiusFraction)
        {
            // 돔 단면 안의 각도.
            var rad = angleDegrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(rad) * BarrierDomeSprites.SemiX,
                               Mathf.Sin(rad) * BarrierDomeSprites.SemiUp) * radiusFraction;
        }

        // 파괴 때 반짝이를 솟은 위치에 흩뿌린다.
        private static void PlaceBreakMote(WarlockVfxLayer layer, int i, float t, float angle,
            Quaternion rot, Vector3 anchor)
        {
            // Break motes start from the 0.80 radius outline, rise by the phase lift and use 80%
            // of the sparkle size.
            var (alpha, lift) = BarrierDomePhases.BreakMote(i, t);
            var p = DomePoint(angle, 0.80f) + Vector2.up * lift;
            layer.PlaceBillboard(anchor + rot * new Vector3(p.x, p.y, 0f), rot,
                SparkleCanvasCells * 0.8f, SparkleCanvasCells * 0.8f, alpha, 0f);
        }

        private void Apply()
        {
            if (Root == null) return;

            // The shared phase time for formation, idle and rune animation.
            var t = _elapsed + _bias;
            var rot = CameraRotation();
            // Dome layers anchor 0.1 above the surface; the rune and ring lie flat at +0.04 and
            // +0.05.
            var anchor = GridWorldMapping.CellCenterToWorld(_ctx.CenterCell, Surface) + Vector3.up * 0.1f;
            var frame = new Frame { anchor = anchor, rot = rot };

            // Real expiry overrides erosion. Break fades apply only when a broken barrier actually
            // expires; erosion always uses the quiet fade, even after a break.
            var expired = _expiredFor >= 0f ? _expiredFor : _erodedFor;
            var broke = expired >= 0f && _expiredFor >= 0f && _broken;
            var quiet = expired >= 0f && !broke ? BarrierDomePhases.QuietFade(expired) : 1f;
            var domeFade = broke ? BarrierDomePhases.DomeBreakFade(expired) : quiet;
            var floorFade = broke ? BarrierDomePhases.FloorBreakFade(expired) : quiet;

            // --- 돔 ---
            var center = GridWorldMapping.CellCenterToWorld(_ctx.CenterCell, Surface);

            // Wobble starts at 1 and takes the maximum over hits, so hits only enlarge the dome
            // and the strongest active hit wins.
            var wobble = 1f;
            float hitRim = 0f;
            foreach (var h in _hits)
            {
                if (h.At < 0) continue;
                wobble = Mathf.Max(wobble, BarrierDomePhases.Wobble(_clock - h.At));
                hitRim = Mathf.Max(hitRim, BarrierDomePhases.HitRimAlpha(_clock - h.At));
            }

            var domeX = BarrierDomePhases.DomeScaleX(t) * wobble;
            var domeY = BarrierDomePhases.DomeScaleY(t) * wobble;
            _back.PlaceBillboard(anchor, rot, domeX, domeY, BarrierDomePhases.DomeAlpha(t) * domeFade, 0f);
            _front.PlaceBillboard(anchor, rot, domeX, domeY, BarrierDomePhases.DomeAlpha(t) * domeFade, 0f);
            _rim.PlaceBillboard(anchor, rot, domeX, domeY,
                Mathf.Max(BarrierDomePhases.RimAlpha(t), hitRim) * domeFade, 0f);

            // --- 룬 바닥 원 ---
            var runeScale = BarrierDomePhases.RuneScale(t);
            // Fallback ring art is halved in alpha.
            var runeAlpha = BarrierDomePhases.RuneAlphaAt(t) * floorFade * (_runeFallback ? 0.5f : 1f);
            _rune.PlaceFlat(new Vector3(center.x, Surface + 0.04f, center.z),
                1.5853658f * runeScale, runeAlpha,
                BarrierDomePhases.RuneSpinDegrees(t));

            // --- 팀 컬러 원 ---
            var ringFade = BarrierDomePhases.RuneFade(t) * floorFade;
            // The ring is disabled entirely at zero fade, and its position, scale and tint are
            // updated only while visible.
            _ringRenderer.enabled = ringFade > 0f;
            if (_ringRenderer.enabled)
            {
                _ringRenderer.transform.position = new Vector3(center.x, Surface + 0.05f, center.z);
                _ringRenderer.transform.localScale = new Vector3(
                    BarrierDomePhases.RuneScale(t), 1f, BarrierDomePhases.RuneScale(t));
                _block.SetColor(TintId, new Color(1f, 1f, 1f, ringFade));
                _ringRenderer.SetPropertyBlock(_block);
            }

            // --- 하늘 줄기 ---
            for (var i = 0; i < _streaks.Count; i++)
            {
                // Streaks follow the quiet fade only, so during a break they keep the unfaded
                // alpha.
                var a = BarrierDomePhases.StreakAlpha(i, t) * quiet;
                var grow = BarrierDomePhases.StreakGrow(i, t);
                // Mathf.Max keeps a tiny nonzero height before a streak grows in.
                var len = BarrierDomePhases.StreakLengthCells(i) * grow;
                _streaks[i].PlaceBillboard(ToWorld(new Vector2(BarrierDomePhases.StreakX(i), BarrierDomePhases.StreakY(i)), ref frame),
                    rot, BarrierDomePhases.StreakWidthCells(i) / 0.125f, Mathf.Max(0.001f, len), a, 0f);
            }

            // --- 팡 ---
            for (var i = 0; i < _pops.Count; i++)
            {
                // Pops have three regimes: break motes on a broken expiry, drifting motes from the
                // 0.80 outline during quiet expiry or erosion, and otherwise appear-sparkles just
                // outside the dome.
                if (broke) PlaceBreakMote(_pops[i], i, expired, BarrierDomePhases.AppearSparkleAngle(i), rot, anchor);
                else if (expired >= 0f)
                {
                    var p = BarrierDomePhases.Mote(i, expired);
                    _pops[i].PlaceBillboard(ToWorld(DomePoint(BarrierDomePhases.AppearSparkleAngle(i), 0.80f)
                        + Vector2.up * p.Item2, ref frame), rot,
                        BarrierDomeBody.SparkleCanvasCells, BarrierDomeBody.SparkleCanvasCells, p.Item1, 0f);
                }
                else
                {
                    // Appear-sparkles are fully opaque while their scale is positive and invisible
                    // otherwise.
                    var s = BarrierDomePhases.AppearSparkleScale(i, t);
                    _pops[i].PlaceBillboard(ToWorld(DomePoint(BarrierDomePhases.AppearSparkleAngle(i), 1.04f),
                        ref frame),
                        rot, BarrierDomeBody.SparkleCanvasCells * s, BarrierDomeBody.SparkleCanvasCells * s,
                        s > 0 ? 1f : 0f, 0f);
                }
            }

            // --- 반짝이 ---
            var ready = Mathf.Clamp01((t - 0.35f) / 0.20f); // 형성 후 등장
            for (var i = 0; i < _idle.Count; i++)
            {
                // Indices are offset by the pop count, so the three idle break motes use indices
                // 4–6 and do not repeat pops 0–3.
                if (broke) PlaceBreakMote(_idle[i], _pops.Count + i, expired,
                    BarrierDomePhases.IdleSparkleAngle(i, 0), rot, anchor);
                else
                {
                    var (alpha, slot) = BarrierDomePhases.IdleSparkle(i, t);
                    _idle[i].PlaceBillboard(ToWorld(DomePoint(BarrierDomePhases.IdleSparkleAngle(i, slot), 0.97f),
                        ref frame),
                        rot, BarrierDomeBody.SparkleCanvasCells * 0.75f, BarrierDomeBody.SparkleCanvasCells * 0.75f,
                        alpha * ready * quiet, 0f);
                }
            }

            // --- 피격 ---
            Hit last = null;
            foreach (var h in _hits)
            {
                // Unused slots get ht = -1, which zeroes their alpha; last tracks the used slot
                // with the greatest At.
                var ht = h.At < 0 ? -1f : _clock - h.At;
                if (ht >= 0f && (last == null || h.At > last.At)) last = h;
                var ps = BarrierDomePhases.RippleScale(ht);
                var side = 1.3f;
                // Ripples fade with the dome, including the break fade, while stars follow the
                // quiet fade.
                h.Ripple.PlaceBillboard(ToWorld(h.Point, ref frame), rot, side * ps, side * ps,
                    ht >= 0 ? BarrierDomePhases.RippleAlpha(ht) * domeFade : 0f, 0f);

                var ss = BarrierDomePhases.StarScale(ht);
                const float dia = 0.66265064f;
                h.Star.PlaceBillboard(ToWorld(h.Point, ref frame), rot,
                    dia * ss, dia * ss, ht >= 0 ? BarrierDomePhases.StarAlpha(ht) * quiet : 0f, 0f);
            }
            // 속 번쩍임 — 가장 최근 피격 지점
            if (_core != null)
            {
                // The inner flash sits on the most recent hit point at 35% of the star alpha; with
                // no used hit it sits at the anchor with zero alpha.
                var ht = last != null ? _clock - last.At : -1f;
                const float inner = 0.35999998f;
                _core.PlaceBillboard(last != null ? ToWorld(last.Point, ref frame) : anchor,
                    rot, inner, inner, ht >= 0 ? BarrierDomePhases.StarAlpha(ht) * 0.35f * quiet : 0f, 0f);
            }

            // --- 폴짝 터짐 ---
            if (broke)
            {
                // Flash and shards are spawned only once, on the first broken frame.
                if (_flash == null)
                {
                    _flash = WarlockVfxLayer.CreateFromSprite("BreakFlash", Root.transform, SoftDiscSprite.GetShared(),
                        WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontSorting);
                    for (var i = 0; i < BarrierDomePhases.ShardCount; i++)
                    {
                        var sh = WarlockVfxLayer.CreateFromSprite("Shard" + i, Root.transform,
                            KyrieBubbleSprites.Shard(BarrierDomePhases.ShardArt(i)),
                            WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontSorting);
                        _shards.Add(sh);
                    }
                }
                const float flashCells = 1.3499999f;
                // The flash is centred at half the dome's height.
                _flash.PlaceBillboard(ToWorld(new Vector2(0f, SemiMid), ref frame), rot,
                    flashCells, flashCells, BarrierDomePhases.FlashAlpha(expired), 0f);
                for (var i = 0; i < _shards.Count; i++)
                {
                    // Each shard flies out from its own spot on the 0.9 outline by the phase
                    // offset, with its own size and spin.
                    var (x, y, a, rotate) = BarrierDomePhases.Shard(i, expired);
                    var size = BarrierDomePhases.ShardSizeCells(i);
                    _shards[i].PlaceBillboard(ToWorld(DomePoint(BarrierDomePhases.ShardAngle(i), 0.9f)
                        + new Vector2(x, y), ref frame), rot, size, size, a, rotate);
                }
            }
        }
    }
}
