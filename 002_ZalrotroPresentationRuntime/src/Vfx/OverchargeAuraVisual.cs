using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    // The overcharge aura on a unit, one layer per piece:
    //   RuneRing    — 2-cell disc at the feet, grows over the surge, then a slow ±5% breath,
    //   RuneRingRim — the team-colour outline under the ring,
    //   SurgeBurst  — one 1.3→2.6-cell flare for the 0.2s the ring finishes coalescing,
    //   SurgeArc    — three arcs thrown up while it charges,
    //   OverchargeRune — three glyph plates orbiting the band once every 3s,
    //   CondenseCrackle — one discharge arc at a time through the loop.
    // Presentation-only; pure per-frame state for the view to paint, no policy.
    public sealed class OverchargeAuraVisual
    {
        public static readonly Color RingTint = new Color(0.78f, 0.58f, 1f, 1f);
        public static readonly Color GlyphTint = new Color(0.82f, 0.64f, 1f, 1f);
        public static readonly Color ArcTint = new Color(0.86f, 0.70f, 1f, 1f);
        public static readonly Color BurstTint = new Color(0.80f, 0.55f, 1f, 1f);
        public static readonly Color CardColor = new Color(0.60f, 0.28f, 0.95f, 1f);

        /// <summary>
        /// Content ratios scale the art so its visible content, not its texture bounds, matches the
        /// cell size: a 2-cell ring draws at 2 / 0.889 ≈ 2.25 cells.
        /// </summary>
        private const float RingContent = .889f;
        private const float RimScale = 1.07f;
        private const float GlyphContent = .85f;
        private const float ArcContent = .9f;

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _rim;  // team-colour outline ring
        private readonly WarlockVfxLayer[] _runes = new WarlockVfxLayer[OverchargeAuraPhases.GlyphCount];
        private readonly WarlockVfxLayer[] _surge = new WarlockVfxLayer[3];
        private readonly WarlockVfxLayer[] _crackle = new WarlockVfxLayer[3];
        private readonly WarlockVfxLayer _burst;
        private readonly UnitAuraCard _card;

        public float Elapsed { get; private set; }
        public bool Ending { get; private set; }
        public float EndElapsed { get; private set; }
        public bool Finished => Ending && EndElapsed >= OverchargeAuraPhases.EndFadeSeconds;
        public GameObject Root => _root;
        public int VisibleLayerCount { get; private set; }

        public OverchargeAuraVisual(Transform parent, bool lateViewer)
        {
            Elapsed = OverchargeAuraPhases.StartElapsed(lateViewer);
            _root = new GameObject("OverchargeAura");
            _root.transform.SetParent(parent, false);
            var tf = _root.transform;

            // The base ring and its team-colour rim share one art; the rim sorts just behind
            // the base.
            _ring = WarlockVfxLayer.Create("RuneRing", tf, "overcharge", "rune_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -5);
            // Same texture as the ring at sorting −6, one below the ring's −5, so the rim always
            // draws under it.
            _rim = WarlockVfxLayer.Create("RuneRingRim", tf, "overcharge", "rune_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, -6);

            string[] runeFiles = {"rune_0.png", "rune_1.png", "rune_2.png"};
            for (int i = 0; i < _runes.Length; ++i)
                _runes[i] = WarlockVfxLayer.Create($"Rune_{i}", tf, "overcharge", runeFiles[i],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);

            string[] arcFiles = {"arc_0.png", "arc_1.png", "arc_2.png"};
            for (int i = 0; i < _surge.Length; ++i)
                _surge[i] = WarlockVfxLayer.Create($"SurgeArc_{i}", tf, "overcharge", arcFiles[i],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);
            for (int i = 0; i < _crackle.Length; ++i)
                _crackle[i] = WarlockVfxLayer.Create($"Crackle_{i}", tf, "overcharge", arcFiles[i],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, 5);

            _burst = WarlockVfxLayer.Create("SurgeBurst", tf, "overcharge", "surge_burst.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, -1);

            _card = new UnitAuraCard(tf, "AuraCard", CardColor);
        }

        public void Advance(float deltaSeconds)
        {
            Elapsed += deltaSeconds;
            // Elapsed keeps running during the end, so the breath and orbits keep moving while the
            // aura fades.
            if (Ending) EndElapsed += deltaSeconds;
        }

        public void BeginEnd()
        {
            // Repeated calls must not restart the fade, or a buff clearing every frame would never
            // finish.
            if (Ending) return;
            Ending = true;
            EndElapsed = 0f;
        }

        public void Restart()
        {
            Ending = false;
            EndElapsed = 0f;
            // Restart always replays the full surge, even for a late viewer; only the constructor
            // applies the late-start offset.
            Elapsed = 0f;
        }

        private static void Tinted(WarlockVfxLayer layer, Color tint)
        {
            // Hidden layers are skipped, so a tint never reapplies onto a stale colour.
            if (!layer.Renderer.enabled) return;
            Color c = layer.Renderer.color;
            layer.Renderer.color = layer.Procedural
                ? c  // procedural art carries its own colours
                : new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a);
        }

        public void Apply(IVfxEventSource source, EntityId id,
            Quaternion camRotation, Team ownerTeam, IVfxViewerContext viewer)
        {
            float t = Elapsed;
            // the whole-aura multiplier: 1 while alive, draining to 0 over EndFadeSeconds once
            // the end has begun (see EndFade).
            float endFade = Ending ? OverchargeAuraPhases.EndFade(EndElapsed) : 1f;

            Vec2 cellPosition;
            // The interpolated render position comes first, then the snapshot; with neither, the
            // aura draws at the grid origin.
            if (source.TryGetRenderPosition(id, out var render))
                cellPosition = render;
            else if (source.TryGetEntitySnapshot(id, out var snapshot))
                cellPosition = snapshot.Position;
            else
                cellPosition = default;

            Cell feet = new Cell(Mathf.RoundToInt(cellPosition.X), Mathf.RoundToInt(cellPosition.Y));
            Vector3 worldBase = GridWorldMapping.CellPositionToWorld(
                cellPosition, source.SampleSurfaceTop(feet));
            // Only the camera's yaw is kept, so ring offsets stay level on the ground whatever the
            // pitch.
            Quaternion groundOrientation = Quaternion.Euler(0f, camRotation.eulerAngles.y, 0f);
            Vector3 right = groundOrientation * Vector3.right;
            Vector3 toward = groundOrientation * Vector3.back;

            int visible = 0;

            // RuneRing — the flat band at the feet; the end fade multiplies opacity only,
            // never the breath period.
            float ringAlpha = OverchargeAuraPhases.RingAlpha(t) * endFade;
            // Lifted slightly above the surface to stay clear of it, and 0.005 above the rim.
            _ring.PlaceFlat(worldBase + Vector3.up * 0.045f,
                OverchargeAuraPhases.RingSizeCells * OverchargeAuraPhases.RingScale(t) / RingContent,
                ringAlpha);
            Tinted(_ring, RingTint);
            if (ringAlpha > 0f) ++visible;

            // RuneRingRim — the SAME scale as the base, slightly wider and a little lower,
            // in the owner's team colour as this viewer sees it.
            if (ringAlpha > 0f)
            {
                Color rim = VfxTeamColorPalette.ForRole(
                    VfxViewerColorResolver.Resolve(ownerTeam, viewer));
                _rim.PlaceFlat(worldBase + Vector3.up * 0.04f,
                    OverchargeAuraPhases.RingSizeCells * OverchargeAuraPhases.RingScale(t) * RimScale / RingContent,
                    ringAlpha);
                if (!_rim.Procedural)
                    _rim.Renderer.color = new Color(rim.r, rim.g, rim.b, rim.a * ringAlpha);
            }
            else _rim.Hide();

            // SurgeArc — three one-shot arcs thrown up from the ring while it charges.
            float surgeAlpha = OverchargeAuraPhases.SurgeArcAlpha(t) * endFade;
            for (int i = 0; i < _surge.Length; ++i)
            {
                if (surgeAlpha <= 0f) { _surge[i].Hide(); continue; }
                float degrees = OverchargeAuraPhases.SurgeArcAngleDegrees(i) * Mathf.Deg2Rad;
                Vector3 p = worldBase
                    + right * (Mathf.Cos(degrees) * OverchargeAuraPhases.SurgeArcRadiusCells)
                    + toward * (Mathf.Sin(degrees) * OverchargeAuraPhases.SurgeArcRadiusCells)
                    + Vector3.up * (OverchargeAuraPhases.SurgeArcHeight(t) + .2f);
                // Positive sine puts an arc on the far side from the camera, yet it gets the
                // higher sorting order, as the glyphs do.
                _surge[i].Renderer.sortingOrder = Mathf.Sin(degrees) > 0f ? 5 : -1;
                float size = 2.0000002f;
                _surge[i].PlaceBillboard(p, camRotation, size * .5f, size, surgeAlpha);
                Tinted(_surge[i], ArcTint);
                ++visible;
            }

            // SurgeBurst — one flare for the 0.2s the ring finishes coalescing. No spin and
            // no breath wobble.
            float burstAlpha = OverchargeAuraPhases.BurstFade(t) * endFade;
            if (burstAlpha > 0f)
            {
                float size = OverchargeAuraPhases.BurstSizeCells(t);
                _burst.PlaceBillboard(worldBase + Vector3.up * 1.2f, camRotation, size, size, burstAlpha);
                _burst.Renderer.color = _burst.Procedural
                    ? _burst.Renderer.color
                    : new Color(BurstTint.r * burstAlpha, BurstTint.g * burstAlpha, BurstTint.b * burstAlpha, 1f);
                ++visible;
            }
            else _burst.Hide();

            // OverchargeRune — three glyph plates orbiting one fixed arc: no opposing counter
            // orbit, no spin, no in/out travel.
            float glyphAlpha = OverchargeAuraPhases.GlyphAlpha(t) * endFade;
            for (int i = 0; i < _runes.Length; ++i)
            {
                if (glyphAlpha <= 0f) { _runes[i].Hide(); continue; }
                OverchargeAuraPhases.OrbitPoint point = OverchargeAuraPhases.Orbit(i, t);
                Vector3 p = worldBase + right * point.Right + toward * point.Toward
                    + Vector3.up * point.Height;
                _runes[i].Renderer.sortingOrder = point.Front ? 5 : -1;
                float size = OverchargeAuraPhases.GlyphSizeCells / GlyphContent;
                _runes[i].PlaceBillboard(p, camRotation, size, size, glyphAlpha);
                Tinted(_runes[i], GlyphTint);
                ++visible;
            }

            // CondenseCrackle — through the loop, one discharge per 0.25s slot, no rotation:
            // the slot's Index picks which of the three frames draws, the other two hide.
            if (endFade > 0f
                && OverchargeAuraPhases.Arc(t) is var slot && slot.Active)
            {
                float degrees = slot.AngleDegrees * Mathf.Deg2Rad;
                Vector3 p = worldBase + right * (Mathf.Cos(degrees) * slot.RadiusCells)
                    + toward * (Mathf.Sin(degrees) * slot.RadiusCells)
                    + Vector3.up * slot.HeightCells;
                // The clamp guards the array even though Index is always below 3 by the hash
                // modulo.
                var layer = _crackle[Mathf.Clamp(slot.Index, 0, _crackle.Length - 1)];
                for (int i = 0; i < _crackle.Length; ++i)
                    if (!ReferenceEquals(_crackle[i], layer)) _crackle[i].Hide();
                layer.Renderer.sortingOrder = slot.Front ? 5 : -1;
                float size = OverchargeAuraPhases.ArcSizeCells / ArcContent;
                layer.PlaceBillboard(p, camRotation,
                    size * .5f * (slot.Mirror ? -1f : 1f), size, endFade);
                Tinted(layer, ArcTint);
                ++visible;
            }
            else for (int i = 0; i < _crackle.Length; ++i) _crackle[i].Hide();

            Color cardColor = new Color(
                CardColor.r, CardColor.g, CardColor.b,
                OverchargeAuraPhases.AuraAlpha(t) * endFade);
            _card.Place(source, id, camRotation, cardColor, false);
            // The card is placed even when its alpha is 0 and is not hidden, so it only counts as
            // visible when alpha > 0.
            if (cardColor.a > 0f) ++visible;

            VisibleLayerCount = visible;
        }

        public void Destroy()
        {
            if (_root == null) return;
            // Edit-mode code cannot use the deferred Destroy, so it destroys immediately there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(_root);
            else UnityEngine.Object.DestroyImmediate(_root);
        }
    }
}
