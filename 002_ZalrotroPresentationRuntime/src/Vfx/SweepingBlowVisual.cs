/*
 * Builds and animates the layered billboards for one sweeping blow under a single root GameObject.
 * The constructor decides once from the SweepingBlowOutcome which layers exist: the slash and ring
 * always, the impact chain only for unblocked hits, and rubble or sparkles depending on what the
 * collision struck. It then places everything at time zero. Each Advance adds dt and calls Place,
 * which repositions every layer from SweepingBlowPhases curves, so layers outside their window are
 * drawn at zero alpha rather than removed. The owner calls Destroy once Finished reports that the
 * elapsed time has reached TotalSeconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    public sealed class SweepingBlowVisual
    {
        /// <summary>
        /// The ring's base color. Place rewrites the alpha on every strip each frame.
        /// </summary>
        public static readonly Color RingGold = new Color(1f, 0.82f, 0.35f, 1f);

        /// <summary>
        /// Parent of every layer and ring strip, so destroying it removes the whole effect.
        /// </summary>
        private readonly GameObject _root;

        private readonly SweepingBlowOutcome _outcome;

        private readonly WarlockVfxLayer _slash;

        /// <summary>
        /// Null for a blocked hit. Place uses that null to stop after the sparks, stars and ring.
        /// </summary>
        private readonly WarlockVfxLayer _impact;

        /// <summary>
        /// Built only for unblocked hits that pushed the target.
        /// </summary>
        private readonly WarlockVfxLayer _streak;

        // The puff layers: two dust wisps.
        private readonly WarlockVfxLayer[] _dust = new WarlockVfxLayer[SweepingBlowPhases.DustCount];

        /// <summary>
        /// Entries stay null unless the hit collided with a wall. Place skips null entries.
        /// </summary>
        private readonly WarlockVfxLayer[] _rubble = new WarlockVfxLayer[SweepingBlowPhases.RubbleCount];

        /// <summary>
        /// Entries stay null unless the collision struck something other than a wall.
        /// </summary>
        private readonly WarlockVfxLayer[] _sparkles = new WarlockVfxLayer[SweepingBlowPhases.SparkleCount];

        // The collision star — whatever the ragdoll struck, body or wall.
        private readonly WarlockVfxLayer _collisionStar;

        /// <summary>
        /// One spark per victim foot, sharing the index of _victimFeet.
        /// </summary>
        private readonly WarlockVfxLayer[] _sparks;

        /// <summary>
        /// Length is the smaller of the victim-id and victim-foot counts. Entries stay null for
        /// victims missing from SplashCollided.
        /// </summary>
        private readonly WarlockVfxLayer[] _victimStars;

        private readonly List<SpriteRenderer> _ring = new List<SpriteRenderer>();

        /// <summary>
        /// Copied from the constructor argument, so later changes to the caller's list do not move
        /// the sparks.
        /// </summary>
        private readonly Vector3[] _victimFeet;

        private readonly Vector3 _casterFoot;

        private readonly Vector3 _pushFrom;

        private readonly Vector3 _pushTo;

        /// <summary>
        /// Unit caster→target direction on the ground plane. It is fixed at construction and used
        /// to place the slash and the collision star.
        /// </summary>
        private readonly Vector3 _awayDirection;

        /// <summary>
        /// The one position that can change after construction, through SetTargetFoot.
        /// </summary>
        private Vector3 _targetFoot;

        private float _elapsed;

        // Each victim's strike spark stands at its own body; the ring is built around the given center cell.
        public SweepingBlowVisual(
            Transform parent,
            Vector3 casterFoot,
            Vector3 targetFoot,
            SweepingBlowOutcome outcome,
            IList<Vector3> victimFeet,
            Vector3 pushFromFoot,
            Vector3 pushToFoot,

            Cell ringCenter,
            Func<Cell, float> ringSurfaceTop,
            Quaternion cam,
            IList<Zalrotro.Simulation.EntityId> victimIds = null)
        {
            // Passing false to SetParent keeps the new object's zero local position, so the root
            // sits at the parent's origin.
            _root = new GameObject("SweepingBlowVisual");
            _root.transform.SetParent(parent, false);
            _outcome = outcome;
            _casterFoot = casterFoot;
            _targetFoot = targetFoot;
            _pushFrom = pushFromFoot;
            _pushTo = pushToFoot;

            var horizontal = targetFoot - casterFoot;
            horizontal.y = 0f;
            // Flattening y means height differences do not tilt the effect. When caster and target
            // share a ground position, the direction falls back to world right.
            _awayDirection = horizontal.sqrMagnitude < 1e-6f ? Vector3.right : horizontal.normalized;

            // A null list gives zero sparks.
            _victimFeet = new Vector3[victimFeet == null ? 0 : victimFeet.Count];
            for (var i = 0; i < _victimFeet.Length; i++)
            {
                _victimFeet[i] = victimFeet[i];
            }

            var layerParent = _root.transform;
            var effectId = "sweeping-blow";

            _slash = WarlockVfxLayer.Create("Slash", layerParent, effectId,
                "slash_crescent.png", WarlockVfxLayer.Blend.AlphaOnTop,
                flat: false, bottomAnchored: false, sortingOrder: 5);

            var drawImpact = SweepingBlowPhases.DrawsImpact(outcome);
            if (drawImpact)
            {
                _impact = WarlockVfxLayer.Create("Impact", layerParent, effectId,
                    "impact_star.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: 5);

                if (outcome.Pushed)
                {
                    _streak = WarlockVfxLayer.Create("KnockStreak", layerParent, effectId,
                        "knock_streak.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                        flat: false, bottomAnchored: false);
                }

                // Dust appears for a push and also for a collision without a push.
                if (outcome.Pushed || outcome.Collided)
                {
                    for (var i = 0; i < _dust.Length; i++)
                    {
                        _dust[i] = WarlockVfxLayer.Create("Dust" + i, layerParent, effectId,
                            "dust_puff.png", WarlockVfxLayer.Blend.AlphaOnTop,
                            flat: false, bottomAnchored: false);
                    }
                }

                if (outcome.Collided)
                {
                    _collisionStar = WarlockVfxLayer.Create("CollisionStar", layerParent, effectId,
                        "impact_star.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                        flat: false, bottomAnchored: false, sortingOrder: 5);

                    // Wall hits get rubble. Any other blocker counts as a body hit and gets
                    // sparkles.
                    var terrain = outcome.Blocker == KnockbackBlocker.Wall;
                    if (terrain)
                    {
                        for (var i = 0; i < _rubble.Length; i++)
                        {
                            _rubble[i] = WarlockVfxLayer.Create("Rubble" + i, layerParent, effectId,
                                i % 2 == 0 ? "rubble_0.png" : "rubble_1.png", WarlockVfxLayer.Blend.AlphaOnTop,
                                flat: false, bottomAnchored: false, sortingOrder: 5);
                        }
                    }
                    else
                    {
                        // The sparkle layers load their art under this other effect id rather than
                        // under "sweeping-blow".
                        var sparkleSkill = "truesight";
                        for (var i = 0; i < _sparkles.Length; i++)
                        {
                            _sparkles[i] = WarlockVfxLayer.Create("Sparkle" + i, layerParent, sparkleSkill,
                                "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                                flat: false, bottomAnchored: false, sortingOrder: 5);
                        }
                    }
                }
            }

            // One strike spark per victim, placed at its own body.
            _sparks = new WarlockVfxLayer[_victimFeet.Length];
            for (var i = 0; i < _sparks.Length; i++)
            {
                _sparks[i] = WarlockVfxLayer.Create("Spark" + i, layerParent, effectId,
                    "impact_star.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: 5);
            }

            // Each splash victim that took damage gets its own collision star at its body.
            var starCount = victimIds == null ? 0 : Math.Min(victimIds.Count, _victimFeet.Length);
            _victimStars = new WarlockVfxLayer[starCount];
            for (var i = 0; i < starCount; i++)
            {
                // victimIds[i] and victimFeet[i] describe the same victim. Victims that took no
                // positive damage leave a null slot, which Place skips.
                if (!outcome.SplashCollided.Contains(victimIds[i])) continue;
                _victimStars[i] = WarlockVfxLayer.Create("VictimCollisionStar" + i, layerParent, effectId,
                    "impact_star.png", WarlockVfxLayer.Blend.AdditiveOnTop,
                    flat: false, bottomAnchored: false, sortingOrder: 5);
            }

            // The ring is built before the first Place so that its strips already exist when Place
            // sets their alpha.
            BuildRing(ringCenter, ringSurfaceTop);
            Place(cam);
        }

        public GameObject Root => _root;

        public float Elapsed => _elapsed;

        /// <summary>
        /// Recomputed from the outcome on each read. For an unblocked push this is 0.5 s.
        /// </summary>
        public float TotalSeconds => SweepingBlowPhases.TotalSeconds(_outcome);

        public bool Finished => _elapsed >= TotalSeconds;

        public SweepingBlowOutcome Outcome => _outcome;

        public WarlockVfxLayer Slash => _slash;

        public WarlockVfxLayer Impact => _impact;

        public WarlockVfxLayer Streak => _streak;

        public WarlockVfxLayer CollisionStar => _collisionStar;

        /// <summary>
        /// Returns null when dust was not built for this outcome; Rubble and Sparkle below do the
        /// same.
        /// </summary>
        public WarlockVfxLayer Dust(int i) => _dust[i];

        public WarlockVfxLayer Rubble(int i) => _rubble[i];

        public WarlockVfxLayer Sparkle(int i) => _sparkles[i];

        public WarlockVfxLayer Spark(int i) => _sparks[i];

        public int SparkCount => _sparks.Length;

        public int RingStripCount => _ring.Count;

        public IReadOnlyList<SpriteRenderer> RingStrips => _ring;

        /// <summary>
        /// Takes effect on the next Place. The impact star, collision star and unpushed dust follow
        /// the new foot, but _awayDirection keeps its construction value.
        /// </summary>
        public void SetTargetFoot(Vector3 targetFoot)
        {
            _targetFoot = targetFoot;
        }

        /// <summary>
        /// There is no clamp, so frames past TotalSeconds keep placing layers, with every curve at
        /// zero.
        /// </summary>
        public void Advance(float dt, Quaternion cam)
        {
            _elapsed += dt;
            Place(cam);
        }

        /// <summary>
        /// Unity's Destroy is deferred and only allowed in play mode, so edit-mode use needs
        /// DestroyImmediate. The null check also catches an already destroyed root, because Unity
        /// overrides == for destroyed objects.
        /// </summary>
        public void Destroy()
        {
            if (_root == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(_root);
            else UnityEngine.Object.DestroyImmediate(_root);
        }

        /// <summary>
        /// Lays one strip along each boundary edge that BuildBoundaries reports for the footprint.
        /// The strips start fully transparent and lie 0.04 above each cell's surface top, or 0.04
        /// above zero when no height function is given.
        /// </summary>
        private void BuildRing(Cell center, Func<Cell, float> surfaceTop)
        {
            var footprint = CellBoundaryBuilder.SquareFootprint(center, SweepingBlowPhases.SplashRadiusCells);
            var boundaries = CellBoundaryBuilder.BuildBoundaries(footprint);
            var material = GroundFootprintMarker.GetSharedDefaultMaterial();
            var ringGold = new Color(RingGold.r, RingGold.g, RingGold.b, 0f);

            foreach (var cell in boundaries)
            {
                var edgeSet = cell.Value;
                foreach (var edge in new[]
                         {
                             CellBoundaryBuilder.Edges.North,
                             CellBoundaryBuilder.Edges.East,
                             CellBoundaryBuilder.Edges.South,
                             CellBoundaryBuilder.Edges.West
                         })
                {
                    // An edge that is not marked in the cell's flag set borders another footprint
                    // cell and gets no strip.
                    if ((edgeSet & edge) == 0) continue;
                    var lift = (surfaceTop != null ? surfaceTop(cell.Key) : 0f) + 0.04f;
                    var strip = GroundEffectDecalBuilder.CreateEdgeStrip(
                        _root.transform, cell.Key, edge, ringGold, material, lift,
                        SweepingBlowPhases.RingThicknessCells);
                    _ring.Add(strip);
                }
            }
        }

        /// <summary>
        /// Everything is derived from _elapsed and the fixed construction data. Calling this twice
        /// with the same state gives the same placement.
        /// </summary>
        private void Place(Quaternion cam)
        {
            var t = _elapsed;
            var up = Vector3.up;
            // Camera right, used so that dust, rubble and sparkle offsets move sideways on screen
            // rather than along a world axis.
            var right = cam * Vector3.right;

            // Slash: the crescent at the caster's chest, 0.6 cells toward the target, on the caster→target
            // ray and rolled around it a little.
            var slashAlpha = SweepingBlowPhases.SlashAlpha(t);
            var slashPosition = _casterFoot + up * SweepingBlowPhases.ChestCells
                                            + _awayDirection * SweepingBlowPhases.SlashTowardCells;
            // The slash's final roll is the on-screen angle of the away direction plus the
            // animated SlashRoll.
            var slashRay = SpellboltVolleyLayout.RollDegrees(_awayDirection, cam);
            _slash.PlaceBillboardFitted(slashPosition, cam,
                SweepingBlowPhases.SlashCanvasWidth, SweepingBlowPhases.SlashCanvasHeight,
                slashAlpha, slashRay + SweepingBlowPhases.SlashRoll(t));

            // Impact stars + ground ring: each victim's star stands at its own chest, and the gold ring
            // fades out. 0.08–0.35s star life, 0.1s ring hold, 0.4s ring end.
            var targetFoot = _targetFoot + up * SweepingBlowPhases.ChestCells;

            var ringAlpha = SweepingBlowPhases.RingAlpha(t);
            var ringColor = new Color(RingGold.r, RingGold.g, RingGold.b, ringAlpha);
            foreach (var strip in _ring)
            {
                strip.color = ringColor;
            }

            // All sparks share one size and alpha, so both are computed once per frame.
            var sparkContent = SweepingBlowPhases.ImpactCanvas(SweepingBlowPhases.SparkContentAt(t));
            var sparkAlpha = SweepingBlowPhases.SparkAlpha(t);
            for (var i = 0; i < _sparks.Length; i++)
            {
                _sparks[i].PlaceBillboard(_victimFeet[i] + up * SweepingBlowPhases.ChestCells, cam,
                    sparkContent, sparkContent, sparkAlpha, 0f);
            }

            // All victim stars share the collision timing and grow alongside the main collision
            // star.
            var collisionContent = SweepingBlowPhases.ImpactCanvas(SweepingBlowPhases.CollisionContentAt(t));
            for (var i = 0; i < _victimStars.Length; i++)
            {
                _victimStars[i]?.PlaceBillboard(_victimFeet[i] + up * SweepingBlowPhases.ChestCells, cam,
                    collisionContent, collisionContent, SweepingBlowPhases.CollisionAlpha(t), 0f);
            }

            if (_impact == null)
            {
                // Blocked: only the sparks and the ring are drawn.
                return;
            }

            var impactContent = SweepingBlowPhases.ImpactCanvas(SweepingBlowPhases.ImpactContentAt(t));
            _impact.PlaceBillboard(targetFoot, cam, impactContent, impactContent,
                SweepingBlowPhases.ImpactAlpha(t), 0f);

            // Knock streak: a short comet along the push — its head moving from the push start to its end,
            // lengthening as it goes, then a fixed length.
            if (_streak != null)
            {
                var head = SweepingBlowPhases.StreakHead(t);
                var streakAlpha = SweepingBlowPhases.StreakAlpha(t);
                var toPush = _pushTo - _pushFrom;
                var pushCells = toPush.magnitude;
                // The streak is hidden outside its window. It is also hidden for a push shorter
                // than 0.001, where normalizing toPush would be meaningless.
                if (streakAlpha <= 0f || pushCells < 0.001f)
                {
                    _streak.Hide();
                }
                else
                {
                    var streakCells = SweepingBlowPhases.StreakLength(head, pushCells);
                    // Centered half its length behind the head, lifted off the ground and rolled along the push.
                    var streakCenter = _pushFrom + toPush * head - toPush.normalized * (streakCells * 0.5f)
                                       + up * SweepingBlowPhases.ChestCells * 0.8f;
                    _streak.PlaceBillboardFitted(streakCenter, cam,
                        SweepingBlowPhases.StreakCanvasWidth(streakCells),
                        SweepingBlowPhases.StreakCanvasHeight,
                        streakAlpha, SpellboltVolleyLayout.RollDegrees(toPush, cam));
                }
            }

            // Dust puffs: at the push start when the target was pushed, otherwise at the target's feet.
            var dustAnchor = _outcome.Pushed ? _pushFrom : _targetFoot;
            for (var i = 0; i < _dust.Length; i++)
            {
                if (_dust[i] == null) continue;
                var life = SweepingBlowPhases.DustLife(i, t);
                var alpha = SweepingBlowPhases.DustAlpha(life);
                // Dividing by the content fraction turns the visible puff size into canvas size,
                // for example 0.35/0.85 ≈ 0.41 cells.
                var content = SweepingBlowPhases.DustContentAt(life) / SweepingBlowPhases.DustContentFraction;
                var offset = SweepingBlowPhases.DustOffset(i, life);
                // Puffs start 0.2 above the anchor. The x offset moves them along camera right and
                // the y offset raises them.
                _dust[i].PlaceBillboard(dustAnchor + up * 0.2f + right * offset.x + up * offset.y, cam,
                    content, content, alpha, 0f);
            }

            // Collision: the star stands just past the target along the away direction; rubble flies out
            // of a wall hit, sparkles out of a body hit.
            if (_collisionStar != null)
            {
                // Measured from the target's chest, so the star sits 0.4 cells beyond the target
                // at chest height.
                var starCell = targetFoot + _awayDirection * SweepingBlowPhases.CollisionStarOffsetCells;
                var starContent = SweepingBlowPhases.ImpactCanvas(SweepingBlowPhases.CollisionContentAt(t));
                _collisionStar.PlaceBillboard(starCell, cam, starContent, starContent,
                    SweepingBlowPhases.CollisionAlpha(t), 0f);

                // Negative before CollisionStart. In that case RubbleOffset returns zero and
                // RubbleAlpha returns 0, so the rubble waits invisibly at the star.
                var age = t - SweepingBlowPhases.CollisionStart;
                var rubbleContent = SweepingBlowPhases.RubbleSizeCells / SweepingBlowPhases.RubbleContentFraction;
                for (var i = 0; i < _rubble.Length; i++)
                {
                    if (_rubble[i] == null) continue;
                    var offset = SweepingBlowPhases.RubbleOffset(i, age);
                    _rubble[i].PlaceBillboard(starCell + right * offset.x + up * offset.y, cam,
                        rubbleContent, rubbleContent,
                        SweepingBlowPhases.RubbleAlpha(age), i * 53f + age * 200f);
                }

                var sparkleContent = SweepingBlowPhases.SparkleSizeCells / SweepingBlowPhases.SparkleContent;
                for (var i = 0; i < _sparkles.Length; i++)
                {
                    if (_sparkles[i] == null) continue;
                    var life = SweepingBlowPhases.SparkleLife(i, age);
                    var offset = SweepingBlowPhases.SparkleOffset(i, life);
                    _sparkles[i].PlaceBillboard(starCell + right * offset.x + up * offset.y, cam,
                        sparkleContent, sparkleContent,
                        SweepingBlowPhases.SparkleAlpha(life), 0f);
                }
            }
        }
    }
}
