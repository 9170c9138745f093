using UnityEngine;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>Live renderer for spirit-shatter.</summary>
    public sealed class SpiritShatterArcVisual
    {
        /// <summary>
        /// Glow layers draw at SortingOrder - 1 so each glow stays beneath its bolt; this value
        /// must stay above 0 for that offset to remain distinct.
        /// </summary>
        public const int SortingOrder = 5;

        private readonly IVfxEventSource _source;
        public GameObject Root { get; }
        public Simulation.EntityId CasterId { get; }
        public Simulation.EntityId TargetId { get; }
        public bool NothingToBreak { get; }

        public float Age { get; private set; }
        /// <summary>
        /// Finishing depends on NothingToBreak as well as Age, so two arcs of the same age can end
        /// at different times.
        /// </summary>
        public bool Finished => SpiritShatterArc.Done(Age, NothingToBreak);
        public int VisibleLayerCount
        {
            get
            {
                int n = 0;
                // Passing true also counts renderers on inactive children; only the enabled flag
                // decides whether one counts.
                foreach (var r in Root.GetComponentsInChildren<SpriteRenderer>(true))
                    if (r.enabled) n++;
                return n;
            }
        }
        public Vector3 LastTargetChest { get; private set; }
        public Vector3 LastCasterChest { get; private set; }

        /// <summary>
        /// Four bolt segments produce five zigzag points in Place (n + 1), and each glow index
        /// pairs with the bolt of the same index.
        /// </summary>
        private readonly WarlockVfxLayer[] _bolt = new WarlockVfxLayer[SpiritShatterArc.SegmentCount];
        private readonly WarlockVfxLayer[] _glow = new WarlockVfxLayer[SpiritShatterArc.SegmentCount];
        private readonly WarlockVfxLayer _spark;

        public SpiritShatterArcVisual(Transform parent, IVfxEventSource source,
                                      Simulation.EntityId casterId, Simulation.EntityId targetId,
                                      bool nothingToBreak)
        {
            _source = source;
            CasterId = casterId;
            TargetId = targetId;
            NothingToBreak = nothingToBreak;

            Root = new GameObject("SpiritShatterArc");
            Root.transform.SetParent(parent, false);

            // Glow underneath each bolt, one sorting order below it.
            // Individually addressable so the zigzag assembles segment by segment.
            for (int i = 0; i < _bolt.Length; i++)
            {
                _glow[i] = WarlockVfxLayer.Create("zap_glow_" + i, Root.transform,
                    "spirit-shatter", "zap_glow.png",
                    WarlockVfxLayer.Blend.AdditiveOnTop,
                    false, false, SortingOrder - 1, 0f);
                _bolt[i] = WarlockVfxLayer.Create("zap_bolt_" + i, Root.transform,
                    "spirit-shatter", "zap_bolt.png",
                    WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, SortingOrder, 0f);
            }
            _spark = WarlockVfxLayer.Create("impact_spark", Root.transform,
                "spirit-shatter", "shatter_spark.png",
                WarlockVfxLayer.Blend.AdditiveOnTop,
                false, false, SortingOrder, 0f);
        }

        /// <summary>
        /// Advance and re-pose. Re-poses every call, even a zero-length one, so a paused
        /// capture re-frame keeps the arc in its current phase.
        /// </summary>
        public bool Advance(float dt, Quaternion cam)
        {
            // Negative dt is clamped to zero, so Age never runs backward, while a zero dt still
            // re-poses the arc.
            Age += Mathf.Max(0f, dt);
            Place(cam);
            return !Finished;
        }

        public void Place(Quaternion cam)
        {
            bool casterOk = CantorBurstVisual.TryBody(_source, CasterId, out Vector3 casterFeet,
                out _, out _);
            bool targetOk = CantorBurstVisual.TryBody(_source, TargetId, out Vector3 targetFeet,
                out _, out float targetHeight);

            // Only a body that is still found updates its anchor.
            if (casterOk) LastCasterChest = casterFeet + Vector3.up * SpiritShatterArc.CasterChestHeightCells;
            // Caster chest height is a fixed 1.1 above the feet, but the target's is half its
            // reported height; a 2.0-tall target anchors at 1.0.
            if (targetOk) LastTargetChest = targetFeet + Vector3.up * (targetHeight * 0.5f);

            // The last chest positions are updated before this early return, so a body that goes
            // missing keeps its final anchor for anyone reading it.
            if (!casterOk || !targetOk) { Hide(); return; }

            Vector3 a = LastCasterChest;
            Vector3 b = LastTargetChest;
            Vector3 camRight = cam * Vector3.right;
            Vector3 camUp = cam * Vector3.up;

            // Chest height -> chest height: both points are ON the entities, so the bolt
            // reaches into them rather than stopping at the sprite's own pivot.
            int n = _bolt.Length;
            float a0 = SpiritShatterArc.BoltAlpha(Age);
            // Points are rebuilt on every call, and the jag offset depends only on k, so the
            // zigzag shape stays the same from frame to frame.
            Vector3[] pts = new Vector3[n + 1];
            for (int k = 0; k <= n; k++)
                pts[k] = SpiritShatterArc.Point(a, b, (float)k / n)
                       + camUp * SpiritShatterArc.JagOffset(k);

            for (int i = 0; i < n; i++)
            {
                float reveal = SpiritShatterArc.SegmentReveal(i, Age);
                if (reveal <= 0f || a0 <= 0f)
                {
                    _bolt[i].Hide();
                    _glow[i].Hide();
                    continue;
                }

                // Only the revealed portion of a segment is shown - the bolt grows out of
                // the caster rather than appearing whole.
                Vector3 segA = pts[i];
                Vector3 segB = Vector3.Lerp(pts[i], pts[i + 1], reveal);
                Vector3 to = segB - segA;
                float len = to.magnitude;
                // A segment shorter than 1e-3 is hidden because its angle from Atan2 would be
                // meaningless and the scale would be near zero.
                if (len < 1e-3f) { _bolt[i].Hide(); _glow[i].Hide(); continue; }

                // The angle is measured in the camera's right/up plane, so the sprite lines up
                // with the segment as it appears on screen.
                float rot = Mathf.Atan2(Vector3.Dot(to, camUp),
                                        Vector3.Dot(to, camRight)) * Mathf.Rad2Deg;
                Vector3 pos = (segA + segB) * 0.5f;

                // Adding 0.04 makes neighbouring segments overlap a little, so no gap shows at the
                // joints. For example, len 0.5 gives span 0.54, so the bolt's x scale is 0.54 /
                // 0.633 ≈ 0.853.
                float span = len + 0.04f;
                CounterVisualsController.PlaceTinted(_glow[i], pos, cam,
                    span / SpiritShatterArc.GlowContentX, 0.6502463f,
                    a0 * 0.8f, Color.white, rot, SortingOrder - 1);
                CounterVisualsController.PlaceTinted(_bolt[i], pos, cam,
                    span / SpiritShatterArc.BoltContentX, 0.2057143f,
                    a0, Color.white, rot, SortingOrder);
            }

            // Only the target reacts at the impact point - the caster point is drawn
            // from, and nothing on it should read as hit.
            float sa = SpiritShatterArc.ImpactAlpha(Age, NothingToBreak);
            // Dividing by 0.477 turns 0.6 world units into a sprite scale; at an ImpactScale of 1
            // that gives 0.6 / 0.477 ≈ 1.258.
            float s0 = SpiritShatterArc.ImpactCells * SpiritShatterArc.ImpactScale(Age, NothingToBreak)
                     / SpiritShatterArc.SparkContent;
            CounterVisualsController.PlaceTinted(_spark, b, cam, s0, s0, sa,
                Color.white, 0f, SortingOrder);
        }

        private void Hide()
        {
            foreach (var l in _bolt) l.Hide();
            foreach (var l in _glow) l.Hide();
            _spark.Hide();
        }

        public void Destroy()
        {
            if (Root == null) return;
            // DestroyImmediate is used outside play mode because Destroy is deferred and does not
            // run in edit mode.
            if (Application.isPlaying) Object.Destroy(Root);
            else Object.DestroyImmediate(Root);
        }
    }
}
