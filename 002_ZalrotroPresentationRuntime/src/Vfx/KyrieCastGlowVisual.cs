using System.Collections.Generic;
using UnityEngine;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Kyrie's cast glow (KyrieCastGlow.gd) — a soft gold cage at the book
    /// while Sanctified Shield charges: a pulsing glow disc, a brighter
    /// core over it, and three gold motes drifting upward on staggered
    /// cycles. Fade-only, no pop-in. Loop visual: placed every frame from
    /// the same snapshot the view adapters read (IVfxEventSource), no event
    /// of its own. <see cref="CollapseSeconds"/> after the caster stops
    /// being polled the group collapses and frees itself.
    /// </summary>
    public sealed class KyrieCastGlowVisual
    {
        public const string SkillId = "sanctifiedShield";

        /// <summary>The glow disc's side at full strength, in cells.</summary>
        public const float GlowCells = 0.4f;
        public const float CoreCells = 0.18f;

        /// <summary>PULSE_ALPHA_MIN..PULSE_ALPHA_MAX (0.30..0.50).</summary>
        public const float AlphaMin = 0.3f;
        public const float AlphaMax = 0.5f;

        public const float CollapseSeconds = 0.15f;

        public const int MoteCount = 3;

        /// <summary>MOTE_CYCLE.</summary>
        public const float MoteCycleSeconds = 0.9f;

        /// <summary>MOTE_RISE_CELLS.</summary>
        public const float MoteRiseCells = 0.6f;

        /// <summary>MOTE_SIZE, in cells.</summary>
        public const float MoteContentCells = 0.16f;

        /// <summary>The sparkle's share of the mote sprite's frame.</summary>
        public const float SparkleFraction = 0.766f;

        static readonly Color Gold = new Color(1f, 0.82f, 0.35f, 1f);

        /// <summary>
        /// A base that rises from AlphaMin to AlphaMax - 0.03 with cast
        /// progress, plus a 4 Hz pulse of up to 0.03, capped at AlphaMax.
        /// </summary>
        public static float GlowAlpha(float castProgress, float clock)
        {
            const float PulseRateBonus = 0.03f;
            // The base tops out 0.03 below AlphaMax so the pulse can add its full 0.03 without
            // being capped. At progress 0.5 the base is 0.385 and the alpha swings between 0.385
            // and 0.415.
            float rate = Mathf.Lerp(AlphaMin, AlphaMax - PulseRateBonus, Mathf.Clamp01(castProgress));
            // The pulse period is 0.25 s, which gives 4 Hz. Min only matters if castProgress
            // rounding pushes the sum past 0.5.
            return Mathf.Min(AlphaMax,
                rate + PulseRateBonus * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * clock / 0.25f)));
        }

        /// <summary>1 while the token is fresh, easing to 0 over CollapseSeconds.</summary>
        public static float CollapseFactor(float stoppedSeconds)
        {
            // With a stop of 0.075 s the factor is 0.5. It is 0 at 0.15 s and later, and negative
            // stops clamp to 1.
            return Mathf.Clamp01(1f - stoppedSeconds / CollapseSeconds);
        }

        /// <summary>The mote's position in its 0.9 s cycle — evenly staggered thirds.</summary>
        public static float MotePhase(int i, float clock)
        {
            // Adding i/3 puts each mote a third of a cycle ahead of the one before. At clock 0 the
            // phases are 0, 0.333 and 0.667.
            float phase = clock / MoteCycleSeconds + i / (float)MoteCount;
            // Keeps the fractional part in 0..1. This also holds for a negative clock, because
            // Floor rounds down.
            return phase - Mathf.Floor(phase);
        }

        /// <summary>1 at the cycle's middle, 0 at both ends.</summary>
        public static float MoteAlpha(float phase)
        {
            // A mote fades in and out at the ends of its cycle, so its wrap from the top back to
            // the bottom is never seen.
            return Mathf.Sin(Mathf.PI * Mathf.Clamp01(phase));
        }

        /// <summary>MOTE_SPREADs and MOTE_RISE_CELLS, in cells.</summary>
        public static Vector2 MoteOffset(int i, float phase)
        {
            const float MoteSpread = 0.13f;
            const float MoteInitialUpOffset = 0.05f;
            // The 2.1·i term gives each mote its own sideways sway. Height rises linearly from
            // 0.05 to 0.65 cells over one cycle.
            return new Vector2(
                MoteSpread * Mathf.Sin(2.1f * i + 3f * phase),
                MoteInitialUpOffset + MoteRiseCells * phase);
        }

        readonly Transform _parent;
        /// <summary>
        /// Keyed by caster, with at most one glow group per entity.
        /// </summary>
        readonly Dictionary<EntityId, View> _views = new Dictionary<EntityId, View>();
        /// <summary>
        /// Reused each frame to collect expired ids. A dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        readonly List<EntityId> _scratch = new List<EntityId>();

        sealed class View
        {
            public GameObject Root;
            public WarlockVfxLayer Glow;
            public WarlockVfxLayer Core;
            public readonly WarlockVfxLayer[] Motes = new WarlockVfxLayer[MoteCount];
            public float Clock;
            public float StoppedSeconds;
            public float Progress;
            public bool Polled;
        }

        public KyrieCastGlowVisual(Transform parent)
        {
            _parent = parent;
        }

        public int Count { get { return _views.Count; } }

        public bool Has(EntityId id)
        {
            return _views.ContainsKey(id);
        }

        /// <summary>The glow disc layer's renderer, or null.</summary>
        public SpriteRenderer GlowRendererOf(EntityId id)
        {
            View view;
            return _views.TryGetValue(id, out view) ? view.Glow.Renderer : null;
        }

        /// <summary>The number of enabled sub-layers.</summary>
        public int VisibleLayerCountOf(EntityId id)
        {
            View view;
            if (!_views.TryGetValue(id, out view)) { return 0; }
            // Counts only the layers whose renderer is enabled at the moment, so a hidden group
            // reports 0 while it is still alive.
            int n = (view.Glow.Renderer.enabled ? 1 : 0) + (view.Core.Renderer.enabled ? 1 : 0);
            foreach (WarlockVfxLayer mote in view.Motes)
            {
                if (mote.Renderer.enabled) { n++; }
            }
            return n;
        }

        /// <summary>A world restart frees every group.</summary>
        public void HandleEvent(ISimEvent evt)
        {
            if (evt is WorldResetEvent) { Clear(); }
        }

        public void Clear()
        {
            foreach (View v in _views.Values)
            {
                DestroyObject(v.Root);
            }
            _views.Clear();
        }

        /// <param name="cam">WarlockVfxLayer.CamRotation(_billboardCamera).</param>
        public void Advance(float dt, IVfxEventSource source, Quaternion cam)
        {
            // A source that is missing or not ready skips polling. Every view then counts as
            // unpolled this frame and moves toward collapse.
            if (source != null && source.IsReady) { Poll(source); }
            if (_views.Count == 0) { return; }
            _scratch.Clear();
            foreach (KeyValuePair<EntityId, View> kv in _views)
            {
                View v = kv.Value;
                v.Clock += dt;
                // A polled view had StoppedSeconds set to 0 in Poll. An unpolled one builds up the
                // time since its caster was last seen charging.
                if (!v.Polled) { v.StoppedSeconds += dt; }
                // This resets the flag after the check so the next frame must poll the caster
                // again to keep the view fresh.
                v.Polled = false;
                // Removal is deferred through _scratch because _views is being enumerated.
                if (v.StoppedSeconds >= CollapseSeconds)
                {
                    _scratch.Add(kv.Key);
                    continue;
                }
                Place(v, kv.Key, source, cam);
            }
            foreach (EntityId dead in _scratch)
            {
                DestroyObject(_views[dead].Root);
                _views.Remove(dead);
            }
        }

        /// <summary>
        /// Each living caster charging the skill this frame (re)creates its
        /// view and keeps it fresh; a caster that stops lets its view run
        /// the collapse out.
        /// </summary>
        void Poll(IVfxEventSource source)
        {
            foreach (EntitySnapshot snap in source.AllEntities)
            {
                // A dead caster, a caster who is not casting, or one casting a different skill is
                // skipped. Its view, if any, then starts collapsing.
                if (snap.IsDead || !snap.IsCasting || snap.CastingSkillId != SkillId) { continue; }
                View view;
                if (!_views.TryGetValue(snap.Id, out view))
                {
                    // If a caster starts charging again after its view was freed, a new view is
                    // created with Clock back at 0.
                    view = Create(snap.Id);
                    _views[snap.Id] = view;
                }
                // Progress is clamped here so GlowAlpha always gets a value in 0..1.
                view.Progress = Mathf.Clamp01(snap.CastProgress);
                view.StoppedSeconds = 0f;
                view.Polled = true;
            }
        }

        View Create(EntityId id)
        {
            // The entity id is in the name so each group can be identified in the hierarchy.
            GameObject go = new GameObject("KyrieCastGlow_" + id.Value);
            go.transform.SetParent(_parent, false);
            View v = new View { Root = go };
            v.Glow = WarlockVfxLayer.CreateFromSprite("BookGlow", go.transform, SoftDiscSprite.GetShared(),
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            v.Core = WarlockVfxLayer.CreateFromSprite("BookCore", go.transform, SoftDiscSprite.GetShared(),
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5);
            for (int i = 0; i < MoteCount; i++)
            {
                v.Motes[i] = WarlockVfxLayer.Create("BookMote_" + i, go.transform, "truesight",
                    "gold_sparkle.png", WarlockVfxLayer.Blend.AdditiveOnTop, false, false,
                    5, 0f);
            }
            return v;
        }

        static void Place(View v, EntityId id, IVfxEventSource source, Quaternion cam)
        {
            Vector3 pos; float floatOffset, height;
            // If there is no body to anchor to, every layer is hidden for this frame and the view
            // is kept. It is freed only by the collapse timer.
            if (source == null || !CantorBurstVisual.TryBody(source, id, out pos, out floatOffset, out height))
            {
                Hide(v);
                return;
            }
            float collapse = CollapseFactor(v.StoppedSeconds);
            Vector3 camRight = cam * Vector3.right;
            Vector3 camUp = cam * Vector3.up;
            // CollapseSeconds is also used here as a 0.15-cell downward nudge from the body's
            // mid-height.
            Vector3 center = pos + Vector3.up * (height * 0.5f - CollapseSeconds);

            float glowAlpha = GlowAlpha(v.Progress, v.Clock) * collapse;
            // The side is GlowCells × (0.6 + 0.4·collapse). At full strength that is 0.4, and it
            // shrinks to 0.24 as the group collapses.
            v.Glow.PlaceBillboard(center, cam, GlowCells * (MoteRiseCells + GlowCells * collapse),
                GlowCells * (MoteRiseCells + GlowCells * collapse), glowAlpha, 0f);
            Tint(v.Glow);
            v.Core.PlaceBillboard(center, cam, CoreCells * (MoteRiseCells + GlowCells * collapse),
                CoreCells * (MoteRiseCells + GlowCells * collapse), Mathf.Min(1f, glowAlpha * 1.9f), 0f);

            // The frame is enlarged so the sparkle itself measures MoteContentCells. 0.16 / 0.766
            // ≈ 0.209 cells.
            float baseSide = MoteContentCells / SparkleFraction;
            for (int i = 0; i < MoteCount; i++)
            {
                float phase = MotePhase(i, v.Clock);
                Vector2 off = MoteOffset(i, phase);
                v.Motes[i].PlaceBillboard(center + camRight * off.x + camUp * off.y, cam, baseSide, baseSide,
                    MoteAlpha(phase) * collapse, 0f);
                Tint(v.Motes[i]);
            }
        }

        static void Hide(View v)
        {
            v.Glow.Hide();
            v.Core.Hide();
            foreach (WarlockVfxLayer mote in v.Motes) { mote.Hide(); }
        }

        static void Tint(WarlockVfxLayer layer)
        {
            Color c = layer.Renderer.color;
            // Multiplies into the colour PlaceBillboard just set and keeps its alpha. It has to
            // run after every placement.
            layer.Renderer.color = new Color(c.r * Gold.r, c.g * Gold.g, c.b * Gold.b, c.a);
        }

        static void DestroyObject(GameObject go)
        {
            if (go == null) { return; }
            // Destroy is deferred and works only in play mode. In the editor or in tests,
            // DestroyImmediate is needed.
            if (Application.isPlaying) { Object.Destroy(go); }
            else { Object.DestroyImmediate(go); }
        }
    }
}
