/*
 * Builds one root GameObject holding billboarded and floor-flat sprite layers, then drives them
 * each frame from a small set of clocks and hit state. Simulation events reach it through
 * OnAbsorbed (raises the used fraction and crack stage, restarts the hit clock) and BeginEnd
 * (fixes the ending kind once). Advance moves Elapsed, SinceHit and EndElapsed forward. Apply then
 * reads those clocks through SanctifiedShieldPhases curves to place or hide every layer and count
 * the visible ones. Restart rewinds the clocks and hit state, and Destroy removes the root with
 * all its layers.
 */
using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Status-owned shield bubble: it forms, cracks as hits are absorbed, and shatters or fades when the
    /// status ends. A late viewer starts with Elapsed already past formation.
    /// </summary>
    public sealed class SanctifiedShieldBubbleVisual
    {
        /// <summary>
        /// The constructor starts Elapsed at this value when lateViewer is true. Restart always
        /// goes back to 0, so a restarted late viewer replays the full formation.
        /// </summary>
        public const float LateViewerElapsed = 3f;
        /// <summary>
        /// Formation is timed from here on the Elapsed clock: Apply uses formAge = Elapsed -
        /// FormStart. OnAbsorbed may move it earlier, and Restart resets it.
        /// </summary>
        public float FormStart { get; set; } = SanctifiedShieldPhases.FormStartSelf;

        /// <summary>
        /// None while the status is live. BeginEnd picks one of the other two once, and only
        /// Restart clears it again.
        /// </summary>
        public enum EndKind
        {
            None,
            Shatter,
            Timeout
        }

        /// <summary>
        /// Indexed by ShardArt(i), so ShardArt must return 0 to 2 or the lookup throws. Apply
        /// divides each shard size by its entry, e.g. a size of 0.45 / 0.90 gives a 0.5 quad.
        /// </summary>
        private static readonly float[] ShardFractions = { 0.90f, 0.90f, 0.90f };
        /// <summary>
        /// Tint multiplies these colours into a layer's RGB and keeps its alpha.
        /// </summary>
        private static readonly Color CyanSparkle = new Color(170f / 255f, 235f / 255f, 1f, 1f);
        private static readonly Color HitDiscTint = new Color(1f, 0.93f, 0.7f, 1f);
        private static readonly Color FlashTint = new Color(0.82f, 0.97f, 1f, 1f);

        /// <summary>
        /// Every layer is a child of this root, so Destroy removes them all at once.
        /// </summary>
        private readonly GameObject _root;
        private readonly WarlockVfxLayer _fill;
        private readonly WarlockVfxLayer _rim;
        private readonly WarlockVfxLayer _glow;
        private readonly WarlockVfxLayer _crack0;
        private readonly WarlockVfxLayer _crack1;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _feetRim;
        private readonly WarlockVfxLayer _hitSpark;
        private readonly WarlockVfxLayer _hitDisc;
        private readonly WarlockVfxLayer _flash;
        private readonly WarlockVfxLayer _beam;
        private readonly WarlockVfxLayer _topCross;
        /// <summary>
        /// The array sizes are fixed by SanctifiedShieldPhases counts. The constructor fills every
        /// slot, and Apply and HideAll walk each array by its Length.
        /// </summary>
        private readonly WarlockVfxLayer[] _beamCores = new WarlockVfxLayer[2];
        private readonly WarlockVfxLayer[] _motes = new WarlockVfxLayer[SanctifiedShieldPhases.ShatterMoteCount];
        private readonly WarlockVfxLayer[] _streaks = new WarlockVfxLayer[SanctifiedShieldPhases.PillarStreakCount];
        private readonly WarlockVfxLayer[] _sparks = new WarlockVfxLayer[SanctifiedShieldPhases.LastingSparkleCount];
        private readonly WarlockVfxLayer[] _shards = new WarlockVfxLayer[SanctifiedShieldPhases.ShardCount];

        /// <summary>
        /// The share of the shield already used, in [0, 1]. Only OnAbsorbed raises it, through Max,
        /// and only Restart lowers it; Stage is derived from it.
        /// </summary>
        private float _used;
        /// <summary>
        /// The attacker offset from the last hit. Apply projects it onto the camera axes to choose
        /// where on the rim the hit spark lands. It is used only while _hasHitDelta is true.
        /// </summary>
        private Vector3 _hitDelta;
        private bool _hasHitDelta;

        public float Elapsed { get; private set; }
        /// <summary>
        /// -1 means no hit has landed yet. Advance counts it up only once OnAbsorbed has set it to
        /// 0, and the wobble, rim, glow and hit-spark curves read it.
        /// </summary>
        public float SinceHit { get; private set; } = -1f;
        public EndKind End { get; private set; } = EndKind.None;
        /// <summary>
        /// Advance grows this only after BeginEnd. Finished and all ending curves (flash, shards,
        /// motes, fade) read it.
        /// </summary>
        public float EndElapsed { get; private set; }
        public int HitCount { get; private set; }
        /// <summary>
        /// The total number of hits the shield can take; 0 means unknown. The constructor clamps
        /// negatives to 0, and later values come only from positive inputs or from the first-event
        /// inference in OnAbsorbed.
        /// </summary>
        public int ShieldHits { get; private set; }
        /// <summary>
        /// Set from the first absorbed event that carries remaining values, and kept until Restart.
        /// </summary>
        public int InitialCapacity { get; private set; }
        /// <summary>
        /// The crack stage from CrackStage(_used). Stage 1 shows the first crack layer. Stage 2 or
        /// more shows the second crack layer and scales the fill by Stage2FillFactor.
        /// </summary>
        public int Stage { get; private set; }
        public float UsedFraction => _used;
        public GameObject Root => _root;
        /// <summary>
        /// The number of layers Apply drew in its last call. The hit disc and spark count as two,
        /// and it is 0 when the body lookup fails.
        /// </summary>
        public int VisibleLayerCount { get; private set; }
        /// <summary>
        /// Stays false while End is None. It becomes true 1.5 s into a shatter or 1.3 s into a
        /// timeout fade.
        /// </summary>
        public bool Finished => (End == EndKind.Shatter && EndElapsed >= 1.5f)
                                || (End == EndKind.Timeout && EndElapsed >= 1.3f);

        /// <summary>
        /// Every layer is created at once here, and later Apply calls only move, tint or hide them.
        /// </summary>
        public SanctifiedShieldBubbleVisual(Transform parent, bool lateViewer, int shieldHits)
        {
            ShieldHits = Mathf.Max(0, shieldHits);
            Elapsed = lateViewer ? LateViewerElapsed : 0f;
            // SetParent with worldPositionStays false keeps the root's default local transform
            // under parent.
            _root = new GameObject("SanctifiedShield");
            _root.transform.SetParent(parent, false);
            var rootTransform = _root.transform;
            // Passed to Create for the ring, feet rim and hit spark. The top cross, streaks, motes
            // and sparkles use the "truesight" source instead.
            const string source = "sanctified-shield";

            _fill = WarlockVfxLayer.CreateFromSprite("BubbleFill", rootTransform, KyrieBubbleSprites.Fill,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, -1);
            _rim = WarlockVfxLayer.CreateFromSprite("BubbleRim", rootTransform, KyrieBubbleSprites.RimCore,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            _glow = WarlockVfxLayer.CreateFromSprite("BubbleGlow", rootTransform, KyrieBubbleSprites.RimGlow,
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            _crack0 = WarlockVfxLayer.CreateFromSprite("BubbleCrack0", rootTransform, KyrieBubbleSprites.Crack1,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            _crack1 = WarlockVfxLayer.CreateFromSprite("BubbleCrack1", rootTransform, KyrieBubbleSprites.Crack2,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            _beam = WarlockVfxLayer.CreateFromSprite("ShieldBeam", rootTransform, KyrieBubbleSprites.PillarBeam,
                WarlockVfxLayer.Blend.AlphaOnTop, false, true, -1);
            for (var d = 0; d < _beamCores.Length; d++)
            {
                _beamCores[d] = WarlockVfxLayer.CreateFromSprite("ShieldBeamCore_" + d,
                    rootTransform, KyrieBubbleSprites.BeamCoreSprite,
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, true, 5);
            }
            _topCross = WarlockVfxLayer.Create("ShieldTopCross", rootTransform, "truesight", "gold_sparkle.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            for (var i = 0; i < _streaks.Length; i++)
            {
                _streaks[i] = WarlockVfxLayer.Create("ShieldStreak_" + i, rootTransform, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, -1);
            }
            // The ring and feet rim use the same ring art. Apply lays both flat just above the
            // body rather than billboarding them.
            _ring = WarlockVfxLayer.Create("ShieldRing", rootTransform, source, "shield_pillar_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -5);
            _feetRim = WarlockVfxLayer.Create("ShieldFeetRim", rootTransform, source, "shield_pillar_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -6);
            _hitSpark = WarlockVfxLayer.Create("ShieldHitSpark", rootTransform, source, "shield_hit_spark.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            // The hit disc and flash share the soft-disc sprite. Apply tints them differently
            // after placing them.
            _hitDisc = WarlockVfxLayer.CreateFromSprite("ShieldHitDisc", rootTransform, SoftDiscSprite.GetShared(),
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            _flash = WarlockVfxLayer.CreateFromSprite("ShieldFlash", rootTransform, SoftDiscSprite.GetShared(),
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            for (var i = 0; i < _motes.Length; i++)
            {
                _motes[i] = WarlockVfxLayer.Create("ShieldMote_" + i, rootTransform, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            }
            for (var i = 0; i < _sparks.Length; i++)
            {
                _sparks[i] = WarlockVfxLayer.Create("ShieldSpark_" + i, rootTransform, "truesight", "gold_sparkle.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            }
            for (var i = 0; i < _shards.Length; i++)
            {
                // This art index picks both the shard sprite here and the ShardFractions entry in
                // Apply, so the two stay in step.
                var art = SanctifiedShieldPhases.ShardArt(i);
                _shards[i] = WarlockVfxLayer.CreateFromSprite("ShieldShard_" + i, rootTransform, KyrieBubbleSprites.Shard(art),
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            }
        }

        /// <summary>
        /// Zero or negative input is ignored, so an unknown total never overwrites a known one.
        /// </summary>
        public void SetShieldHits(int shieldHits)
        {
            if (shieldHits > 0)
            {
                ShieldHits = shieldHits;
            }
        }

        /// <summary>Resets the visual so the formation plays again from the start.</summary>
        public void Restart()
        {
            // ShieldHits and every layer are kept. Only the clocks, the ending, the hit and
            // capacity state and the used fraction rewind, so cracks clear and formation replays.
            Elapsed = 0f;
            FormStart = SanctifiedShieldPhases.FormStartSelf;
            End = EndKind.None;
            EndElapsed = 0f;
            SinceHit = -1f;
            HitCount = 0;
            InitialCapacity = 0;
            Stage = 0;
            _used = 0f;
            _hasHitDelta = false;
        }

        /// <summary>
        /// Records an absorbed hit. Remaining-hit/capacity evidence wins; otherwise the hit count against
        /// the shield's hit total decides how used the shield is.
        /// </summary>
        public void OnAbsorbed(ShieldAbsorbedEvent evt, int shieldHits, Vector3? attackerDelta)
        {
            // Once ending, further hits are dropped. HitCount, the cracks and the hit spark stay
            // frozen through the shatter or fade.
            if (End != EndKind.None)
            {
                return;
            }
            HitCount++;
            if (shieldHits > 0)
            {
                ShieldHits = shieldHits;
            }
            // With no known total, the first event's remaining count infers one: RemainingHits 2
            // gives ShieldHits 3. This happens only on the first hit.
            if (ShieldHits <= 0 && evt.HasRemaining && HitCount == 1)
            {
                ShieldHits = evt.RemainingHits + 1;
            }
            float target;
            if (evt.HasRemaining)
            {
                if (InitialCapacity <= 0)
                {
                    // Derived once, from the first event's Absorbed and RemainingCapacity, and
                    // reused by every later UsedFraction call.
                    InitialCapacity = SanctifiedShieldPhases.InitialCapacity(evt.Absorbed, evt.RemainingCapacity);
                }
                target = SanctifiedShieldPhases.UsedFraction(evt.RemainingHits, ShieldHits, evt.RemainingCapacity, InitialCapacity);
            }
            else
            {
                // The fallback ratio: 2 hits of 4 gives 0.5, and 5 of 4 clamps to 1. An unknown
                // total gives 0, which leaves _used unchanged.
                target = ShieldHits > 0 ? Mathf.Clamp01(HitCount / (float)ShieldHits) : 0f;
            }
            // Max keeps the used fraction from falling. A later event reporting less use never
            // removes cracks already shown.
            _used = Mathf.Max(_used, target);
            Stage = SanctifiedShieldPhases.CrackStage(_used);
            SinceHit = 0f;
            // Use the attacker direction only when it is long enough to point somewhere; otherwise the
            // rim point falls back to a preset angle.
            if (attackerDelta.HasValue && attackerDelta.Value.sqrMagnitude > 0.0001f)
            {
                _hitDelta = attackerDelta.Value;
                _hasHitDelta = true;
            }
            else
            {
                _hasHitDelta = false;
                // The short vector is stored, but with _hasHitDelta false Apply ignores it and
                // uses the fallback angle.
                _hitDelta = attackerDelta ?? Vector3.zero;
            }
            // A hit during early formation pulls FormStart back, so formAge is at least 0.5 right
            // after the hit. For example, a hit at Elapsed 0.2 with FormStart 0 sets FormStart to
            // -0.3.
            if (Elapsed < FormStart + 0.5f)
            {
                FormStart = Elapsed - 0.5f;
            }
        }

        public void BeginEnd(StatusExpireReason reason)
        {
            // Only the first call counts. A second status-end report cannot switch a shatter to a
            // fade or restart EndElapsed.
            if (End != EndKind.None)
            {
                return;
            }
            // Only StatusExpireReason.DurationElapsed fades out; every other reason shatters.
            End = reason == StatusExpireReason.DurationElapsed ? EndKind.Timeout : EndKind.Shatter;
            EndElapsed = 0f;
        }

        public void Advance(float dt)
        {
            // A negative dt is treated as 0, so no clock ever runs backward.
            dt = Mathf.Max(0f, dt);
            Elapsed += dt;
            if (SinceHit >= 0f)
            {
                SinceHit += dt;
            }
            if (End != EndKind.None)
            {
                EndElapsed += dt;
            }
        }

        public void Apply(IVfxEventSource source, EntityId id, Quaternion cam, Team ownerTeam, IVfxViewerContext viewer)
        {
            var visible = 0;
            // The body position, width and floor height come from CantorBurstVisual.TryBody.
            // Without them nothing can be placed, so every layer is hidden.
            if (!CantorBurstVisual.TryBody(source, id, out var body, out var width, out var floorHeight))
            {
                HideAll();
                VisibleLayerCount = 0;
                return;
            }
            var elapsed = Elapsed;
            var formAge = elapsed - FormStart;
            var right = cam * Vector3.right;
            var up = cam * Vector3.up;
            var shattering = End == EndKind.Shatter;
            // 1 unless timing out. During a timeout, TimeoutAlpha(EndElapsed) multiplies almost
            // every alpha below, so the whole effect fades together.
            var life = End == EndKind.Timeout ? SanctifiedShieldPhases.TimeoutAlpha(EndElapsed) : 1f;

            var diameter = SanctifiedShieldPhases.BubbleDiameter(floorHeight);
            // The formation growth is multiplied by a wobble driven by time since the last hit.
            var scale = SanctifiedShieldPhases.FormScale(formAge) * SanctifiedShieldPhases.Wobble(SinceHit);
            var center = body + up * SanctifiedShieldPhases.CentreHeight(diameter);
            var ry = diameter * 0.5f * scale;
            // The bubble is a circle: rx equals ry. The sparkle orbit and RimPoint both read these
            // radii.
            var rx = ry;

            // The bubble body draws only while not shattering. A shatter hides it at once, and the
            // flash, shards and motes take over.
            if (!shattering)
            {
                var edge = diameter * scale;
                var fillAlpha = SanctifiedShieldPhases.FillAlpha(formAge)
                                * life * (Stage >= 2 ? SanctifiedShieldPhases.Stage2FillFactor : 1f);
                _fill.PlaceBillboard(center, cam, edge, edge, fillAlpha, 0f);
                if (fillAlpha > 0f)
                {
                    visible++;
                }
                var rimAlpha = SanctifiedShieldPhases.RimAlpha(formAge, SinceHit) * life;
                _rim.PlaceBillboard(center, cam, edge, edge, rimAlpha, 0f);
                if (rimAlpha > 0f)
                {
                    visible++;
                }
                var glowAlpha = SanctifiedShieldPhases.GlowAlpha(formAge, SinceHit, Stage) * life;
                _glow.PlaceBillboard(center, cam, edge, edge, glowAlpha, 0f);
                if (glowAlpha > 0f)
                {
                    visible++;
                }

                // The crack alpha follows formation and the timeout fade. Unlike most layers, a
                // crack counts as visible whenever its stage shows it.
                var crackAlpha = 0.9f * life * SanctifiedShieldPhases.FormAlpha(formAge);
                if (Stage == 1)
                {
                    _crack0.PlaceBillboard(center, cam, edge, edge, crackAlpha, 0f);
                    visible++;
                }
                else
                {
                    _crack0.Hide();
                }
                if (Stage >= 2)
                {
                    _crack1.PlaceBillboard(center, cam, edge, edge, crackAlpha, 0f);
                    visible++;
                }
                else
                {
                    _crack1.Hide();
                }
            }
            else
            {
                _fill.Hide();
                _rim.Hide();
                _glow.Hide();
                _crack0.Hide();
                _crack1.Hide();
            }

            var beamAlpha = shattering ? 0f : SanctifiedShieldPhases.BeamAlpha(elapsed) * life;
            // The beam is 2.4 times the body width and 1.35 times the floor height, scaled by
            // BeamRise(elapsed).
            _beam.PlaceBillboardFitted(body, cam, width * 2.4f, floorHeight * 1.35f * SanctifiedShieldPhases.BeamRise(elapsed), beamAlpha, 0f);
            if (beamAlpha > 0f)
            {
                visible++;
            }
            var coreAlpha = shattering ? 0f : SanctifiedShieldPhases.CoreBeamAlpha(elapsed) * life;
            // The core height reaches the bubble top plus 0.7 and grows with the same BeamRise as
            // the main beam.
            var coreHeight = (SanctifiedShieldPhases.CentreHeight(diameter) + diameter * 0.5f + 0.7f)
                             * SanctifiedShieldPhases.BeamRise(elapsed);
            for (var i = 0; i < _beamCores.Length; i++)
            {
                // The two cores sit mirrored at 0.62 of the body width, with width floored at 1.1.
                // A width of 0.8 therefore gives offsets of ±0.682.
                var core = (i == 0 ? -0.62f : 0.62f)
                           * Mathf.Max(width, 1.1f);
                _beamCores[i].PlaceBillboardFitted(body + right * core, cam, 0.5f, coreHeight, coreAlpha, 0f);
                if (coreAlpha > 0f)
                {
                    visible++;
                }
            }
            for (var i = 0; i < _streaks.Length; i++)
            {
                var alpha = shattering ? 0f : SanctifiedShieldPhases.StreakAlpha(i, elapsed) * life;
                // Each streak sits beside the body at StreakOffset times 1.3 body widths. It rises
                // by StreakProgress times 0.9 of the floor height.
                var offset = right * (SanctifiedShieldPhases.StreakOffset(i) * width * 1.3f)
                             + up * (SanctifiedShieldPhases.StreakProgress(i, elapsed) * floorHeight * 0.9f);
                _streaks[i].PlaceBillboard(body + offset, cam, 0.38f, 1.9f, alpha, 0f);
                if (alpha > 0f)
                {
                    visible++;
                }
            }

            var ringAlpha = shattering ? 0f : SanctifiedShieldPhases.RingAlpha(elapsed) * life;
            // World up is used here, not camera up, so the ring lies on the floor just above the
            // body point whatever the view angle.
            var groundCenter = body + Vector3.up * 0.045f;
            // Dividing by RingFraction scales the sprite so its ring art spans FloorRingAcross.
            _ring.PlaceFlat(groundCenter, SanctifiedShieldPhases.FloorRingAcross(elapsed) / SanctifiedShieldPhases.RingFraction, ringAlpha, 0f);
            if (ringAlpha > 0f)
            {
                visible++;
            }
            var feetAlpha = shattering ? 0f : SanctifiedShieldPhases.FeetRimAlphaAt(elapsed) * life;
            if (feetAlpha > 0f)
            {
                _feetRim.PlaceFlat(body + Vector3.up * 0.04f, 1.9930152f, feetAlpha, 0f);
                // After placement, the feet rim's colour is replaced by the viewer-relative team
                // colour, with the feet alpha folded into its alpha. Procedural rims keep the
                // colour from PlaceFlat.
                if (!_feetRim.Procedural)
                {
                    var t = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, viewer));
                    _feetRim.Renderer.color = new Color(t.r, t.g, t.b, t.a * feetAlpha);
                }
                visible++;
            }
            else
            {
                _feetRim.Hide();
            }

            var crossAlpha = shattering ? 0f : SanctifiedShieldPhases.TopCrossAlpha(formAge) * life;
            var topScale = 0.7f * SanctifiedShieldPhases.TopCrossScale(formAge) / 0.766f;
            // The cross sits at the top of the bubble: centre plus the current vertical radius
            // along camera up.
            _topCross.PlaceBillboard(center + up * ry, cam, topScale, topScale, crossAlpha, 0f);
            if (crossAlpha > 0f)
            {
                visible++;
            }

            var sparkWidth = 0.36553526f;
            for (var i = 0; i < _sparks.Length; i++)
            {
                if (shattering)
                {
                    _sparks[i].Hide();
                    continue;
                }
                var theta = SanctifiedShieldPhases.SparkleAngle(i, elapsed) * Mathf.Deg2Rad;
                var alpha = SanctifiedShieldPhases.SparkleAlpha(i, formAge) * life;
                // Sparkles on the lower half of the orbit (negative sine) take sorting order 5 and
                // upper ones -1. Each sits at 0.93 of the radius, so the orbit appears to pass
                // behind and in front of the bubble.
                _sparks[i].Renderer.sortingOrder = Mathf.Sin(theta) < 0f ? 5 : -1;
                _sparks[i].PlaceBillboard(center + right * (Mathf.Cos(theta) * rx * 0.93f)
                                            + up * (Mathf.Sin(theta) * ry * 0.93f),
                    cam, sparkWidth, sparkWidth, alpha, 0f);
                if (alpha > 0f)
                {
                    visible++;
                    if (SanctifiedShieldPhases.SparkleIsCyan(i))
                    {
                        // Tint multiplies the current renderer colour, so it runs after
                        // PlaceBillboard has set that colour.
                        Tint(_sparks[i], CyanSparkle);
                    }
                }
            }

            // The hit spark is hidden during a timeout fade but may still show during a shatter.
            var hitAlpha = End == EndKind.Timeout ? 0f : SanctifiedShieldPhases.HitSparkAlpha(SinceHit);
            if (hitAlpha > 0f)
            {
                // The attacker offset is projected onto camera right and up. With no usable
                // direction, both are 0 and RimPoint uses FallbackHitAngle(HitCount).
                var localX = _hasHitDelta ? Vector3.Dot(_hitDelta, right) : 0f;
                var localY = _hasHitDelta ? Vector3.Dot(_hitDelta, up) : 0f;
                var tangent = SanctifiedShieldPhases.RimPoint(localX, localY, rx, ry,
                    SanctifiedShieldPhases.FallbackHitAngle(HitCount));
                var point = center + right * tangent.x + up * tangent.y;
                var flameScale = 0.99f;
                _hitDisc.PlaceBillboard(point, cam, flameScale, flameScale, hitAlpha * 0.55f, 0f);
                Tint(_hitDisc, HitDiscTint);
                var baseWidth = 1.98f * SanctifiedShieldPhases.HitSparkScale(SinceHit) / 0.836f;
                // The spark is rotated to the angle of the rim point from the bubble centre, in
                // degrees.
                _hitSpark.PlaceBillboard(point, cam, baseWidth, baseWidth, hitAlpha,
                    Mathf.Atan2(tangent.y, tangent.x) * Mathf.Rad2Deg);
                visible += 2;
            }
            else
            {
                _hitSpark.Hide();
                _hitDisc.Hide();
            }

            // The flash appears only during a shatter, sized to 0.99 times the bubble diameter.
            var flashAlpha = shattering ? SanctifiedShieldPhases.FlashAlpha(EndElapsed) : 0f;
            if (flashAlpha > 0f)
            {
                var flashScale = diameter * 0.9f * 1.1f;
                _flash.PlaceBillboard(center, cam, flashScale, flashScale, flashAlpha, 0f);
                Tint(_flash, FlashTint);
                visible++;
            }
            else
            {
                _flash.Hide();
            }

            for (var i = 0; i < _shards.Length; i++)
            {
                // All shards share one alpha curve from EndElapsed. Each has its own offset from
                // the bubble radius, its own size and its own spin.
                var alpha = shattering ? SanctifiedShieldPhases.ShardAlpha(EndElapsed) : 0f;
                if (alpha <= 0f)
                {
                    _shards[i].Hide();
                    continue;
                }
                var offset = SanctifiedShieldPhases.ShardOffset(i, EndElapsed, diameter * 0.5f);
                var fraction = ShardFractions[SanctifiedShieldPhases.ShardArt(i)];
                var shardScale = SanctifiedShieldPhases.ShardSize(i) / fraction;
                _shards[i].PlaceBillboard(center + right * offset.x + up * offset.y, cam, shardScale, shardScale, alpha,
                    SanctifiedShieldPhases.ShardSpin(i, EndElapsed));
                visible++;
            }

            // No motes while the status is live. The count depends on whether the end is a shatter
            // or a fade. Slots at or beyond that count, or past the array length, are not drawn.
            var motes = End == EndKind.None ? 0 : SanctifiedShieldPhases.MoteCount(shattering);
            var moteTotal = SanctifiedShieldPhases.MoteTotal(shattering);
            var moteSize = 0.65274155f;
            for (var i = 0; i < _motes.Length; i++)
            {
                var alpha = i < motes
                    ? SanctifiedShieldPhases.MoteAlpha(i, motes, moteTotal, EndElapsed)
                    : 0f;
                if (alpha <= 0f)
                {
                    _motes[i].Hide();
                    continue;
                }
                var offset = SanctifiedShieldPhases.MoteOffset(i, motes, moteTotal, EndElapsed, diameter * 0.5f);
                _motes[i].PlaceBillboard(center + right * offset.x + up * offset.y, cam, moteSize, moteSize, alpha, 0f);
                // A cyan mote is tinted after placement, the same ordering Tint needs for
                // sparkles.
                if (SanctifiedShieldPhases.MoteIsCyan(i))
                {
                    Tint(_motes[i], CyanSparkle);
                }
                visible++;
            }

            VisibleLayerCount = visible;
        }

        private static void Tint(WarlockVfxLayer layer, Color tint)
        {
            // Only RGB is multiplied; alpha keeps the value placement gave it, so the fade curves
            // still hold.
            var color = layer.Renderer.color;
            layer.Renderer.color = new Color(color.r * tint.r, color.g * tint.g, color.b * tint.b, color.a);
        }

        /// <summary>
        /// Used when the body cannot be found, so no layer keeps showing at a stale position.
        /// </summary>
        private void HideAll()
        {
            _fill.Hide();
            _rim.Hide();
            _glow.Hide();
            _crack0.Hide();
            _crack1.Hide();
            _beam.Hide();
            foreach (var core in _beamCores)
            {
                core.Hide();
            }
            _topCross.Hide();
            foreach (var streak in _streaks)
            {
                streak.Hide();
            }
            _ring.Hide();
            _feetRim.Hide();
            _hitSpark.Hide();
            _hitDisc.Hide();
            _flash.Hide();
            foreach (var mote in _motes)
            {
                mote.Hide();
            }
            foreach (var spark in _sparks)
            {
                spark.Hide();
            }
            foreach (var shard in _shards)
            {
                shard.Hide();
            }
        }

        public void Destroy()
        {
            // Unity's overloaded null check also skips a root that has already been destroyed.
            if (_root == null)
            {
                return;
            }
            // Object.Destroy is deferred and is for play mode. Edit mode needs DestroyImmediate to
            // remove the objects at once.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(_root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(_root);
            }
        }
    }
}
