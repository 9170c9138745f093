/*
 * Draws a brand mark on one target: a mark billboard and a breathing glow at mid-body, plus three
 * ember billboards. Two embers rise while the mark lasts, and all three burst outward when it is
 * consumed. Advance ages the elapsed and ending clocks, re-places every layer and reports whether
 * the visual should keep running; all timing and sizes come from DoublePenanceMarkLayout. BeginEnd
 * picks either the consumed flare and burst or a plain fade-out, and CancelEnd returns to the
 * lasting state.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The brand mark on its victim. Mark and glow billboards sit over the body. Two embers rise while
    /// the mark lasts. On consumption it flares, then three embers burst outward.
    /// </summary>
    public sealed class DoublePenanceMarkVisual
    {
        public GameObject Root { get; }
        public EntityId TargetId { get; }
        public float Elapsed { get; private set; }
        public bool Consumed { get; private set; }
        /// <summary>
        /// -1 means not ending; otherwise this is the number of seconds since BeginEnd.
        /// </summary>
        public float EndingFor { get; private set; } = -1f;
        /// <summary>
        /// A consumed ending runs 0.15 + 0.3 = 0.45 seconds; a plain ending finishes after the
        /// 0.3-second fade.
        /// </summary>
        public bool Finished => EndingFor >= (Consumed ? DoublePenanceMarkLayout.ConsumeSeconds : DoublePenanceMarkLayout.FadeOutSeconds);
        /// <summary>
        /// Counts layers whose renderer is currently enabled and skips any null layer or renderer.
        /// </summary>
        public int VisibleCount { get { int n = 0; foreach (var l in AllLayers()) if (l != null && l.Renderer != null && l.Renderer.enabled) n++; return n; } }

        private readonly IVfxEventSource _source;
        private readonly WarlockVfxLayer _brand;
        private readonly WarlockVfxLayer _glow;
        /// <summary>
        /// Sized for the three burst embers; while the mark lasts only the first two are used.
        /// </summary>
        private readonly WarlockVfxLayer[] _embers = new WarlockVfxLayer[DoublePenanceMarkLayout.BreakEmberCount];

        public DoublePenanceMarkVisual(Transform parent, IVfxEventSource source, EntityId targetId, bool lateStart)
        {
            _source = source;
            TargetId = targetId;
            Root = new GameObject($"DoublePenanceMark_{targetId.Value}");
            Root.transform.SetParent(parent, false);
            const string kit = "lex-aeterna-mark";
            _brand = WarlockVfxLayer.Create("BrandMark", Root.transform, kit, "brand_mark.png", WarlockVfxLayer.Blend.AlphaOnTop, sortingOrder: 5);
            _glow = WarlockVfxLayer.Create("BrandGlow", Root.transform, kit, "brand_glow.png", WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            for (int i = 0; i < _embers.Length; i++)
            {
                _embers[i] = WarlockVfxLayer.Create("BrandEmber_" + i, Root.transform, "truesight", "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop, sortingOrder: 5);
            }
            // Starts at 0.85 + 0.2 = 1.05 seconds, so Appear is already 1 and the mark shows at
            // once with no delay.
            if (lateStart) Elapsed = DoublePenanceMarkLayout.AppearDelaySeconds + DoublePenanceMarkLayout.AppearSeconds;
        }

        private System.Collections.Generic.IEnumerable<WarlockVfxLayer> AllLayers()
        {
            yield return _brand;
            yield return _glow;
            foreach (var e in _embers) yield return e;
        }

        public void BeginEnd(bool consumed)
        {
            // The first call wins; changing the consumed flag needs CancelEnd first.
            if (EndingFor >= 0f) return;
            EndingFor = 0f;
            Consumed = consumed;
        }

        public void CancelEnd()
        {
            // Elapsed is kept, so a cancelled mark returns to full presence without replaying its
            // appear.
            EndingFor = -1f;
            Consumed = false;
        }

        public bool Advance(float dt, Quaternion cam)
        {
            // A negative step is clamped to 0, so neither clock runs backwards.
            dt = Mathf.Max(0f, dt);
            Elapsed += dt;
            if (EndingFor >= 0f) EndingFor += dt;
            Place(cam);
            // Place has already run this frame; false tells the caller the ending is over.
            return !Finished;
        }

        public void Place(Quaternion cam)
        {
            // Both the body and a render position must be readable; otherwise every layer is
            // hidden for this frame.
            if (!CantorBurstVisual.TryBody(_source, TargetId, out var ground, out var bodyTopSize, out var bodyHeight)
                || !_source.TryGetRenderPosition(TargetId, out _))
            {
                foreach (var l in AllLayers()) l.Hide();
                return;
            }
            var anchor = ground + Vector3.up * (bodyHeight * 0.5f);
            float env = DoublePenanceMarkLayout.Envelope(Elapsed, EndingFor, Consumed);
            bool breaking = Consumed && EndingFor >= 0f;
            float consume = breaking ? DoublePenanceMarkLayout.ConsumeScale(EndingFor) : 1f;
            // During a consumed break the mark shows at full alpha while consume is above 0 and is
            // hidden after the flare. At EndingFor 0.075, consume is 1.2, so the mark is drawn 1.2
            // times its size.
            float flareTotal = breaking ? (consume > 0f ? 1f : 0f) : env;

            if (flareTotal > 0f && consume > 0f)
            {
                // Width and height divide by different fractions: at consume 1 the mark is about
                // 0.629 by 0.617 cells.
                float markW = DoublePenanceMarkLayout.MarkContentCells * consume / DoublePenanceMarkLayout.MarkFractionX;
                float markH = DoublePenanceMarkLayout.MarkContentCells * consume / DoublePenanceMarkLayout.MarkFractionY;
                _brand.PlaceBillboard(anchor, cam, markW, markH, flareTotal, 0f);
                float gg = DoublePenanceMarkLayout.GlowContentCells * consume / DoublePenanceMarkLayout.GlowFractionX;
                // The glow breathes only while the mark lasts; during the break it holds the
                // flare's alpha.
                _glow.PlaceBillboard(anchor, cam, gg, gg, flareTotal * (breaking ? 1f : DoublePenanceMarkLayout.GlowAlpha(Elapsed)), 0f);
            }
            else { _brand.Hide(); _glow.Hide(); }

            var camUp = cam * Vector3.up;
            var camRight = cam * Vector3.right;
            float emberSize = DoublePenanceMarkLayout.EmberContentCells / DoublePenanceMarkLayout.EmberFraction;
            for (int i = 0; i < _embers.Length; i++)
            {
                if (breaking)
                {
                    // The burst embers leave at 90, 210 and 330 degrees on the camera plane. At
                    // EndingFor 0.3, p is 0.5, so each sits 0.3 cells out at alpha 0.5; during the
                    // flare p is 0 and they stay invisible.
                    float p = DoublePenanceMarkLayout.BreakProgress(EndingFor);
                    float a = DoublePenanceMarkLayout.BreakAngle(i) * Mathf.Deg2Rad;
                    float r = DoublePenanceMarkLayout.BreakEmberRadiusCells * p;
                    var spot = anchor + camRight * (Mathf.Cos(a) * r) + camUp * (Mathf.Sin(a) * r);
                    _embers[i].PlaceBillboard(spot, cam, emberSize, emberSize, p > 0f ? 1f - p : 0f, 0f);
                }
                else if (i < DoublePenanceMarkLayout.LastingEmberCount && env > 0f)
                {
                    // The two lasting embers sit 0.12 either side along camera right and rise in
                    // world up, with their alpha scaled by the envelope.
                    var spot = anchor + camRight * (i == 0 ? -0.12f : 0.12f) + Vector3.up * DoublePenanceMarkLayout.EmberHeight(i, Elapsed);
                    _embers[i].PlaceBillboard(spot, cam, emberSize, emberSize, env * DoublePenanceMarkLayout.EmberAlpha(i, Elapsed), 0f);
                }
                else
                {
                    _embers[i].Hide();
                }
            }
        }

        public void Destroy()
        {
            if (Root == null) return;
            if (Application.isPlaying) Object.Destroy(Root); else Object.DestroyImmediate(Root);
        }
    }
}
