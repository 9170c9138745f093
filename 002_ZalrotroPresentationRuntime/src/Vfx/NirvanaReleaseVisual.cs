/*
 * Drives one release's sprites frame by frame. The constructor builds child layers under a new
 * Root: fist, star and shatter on a miss; fist, star, dash, column, ring, crater, eight debris
 * rocks and two dust puffs on a hit. Each Advance adds the frame time to Age and calls Place.
 * Place reads the caster and center bodies from the event source, caches their last known
 * positions, and asks NirvanaReleasePhases for every size, alpha and timing at the current age
 * before setting each layer through Billboard, PlaceTinted or PlaceFlat. The caller keeps calling
 * Advance until it returns false, then calls Destroy to remove the hierarchy.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Warlock's flagship-exception release visual
    /// (`art/vfx/skills/nirvanas-judgment.md`): a light fist flies from the
    /// caster's chest to the target's chest and strikes at 0.12 s (additive
    /// star + dash streak + explosion column + shockwave ring + debris +
    /// lingering crater and dust), or on a miss shatters into faint shards
    /// in place. It owns the fixed tick for its fixed duration
    /// (<see cref="NirvanaReleasePhases.TotalSeconds"/>).
    /// </summary>
    public sealed class NirvanaReleaseVisual
    {
        /// <summary>
        /// Ordering values handed to the layers, from front effects (5) down to the crater (−6);
        /// debris rocks switch between the front and back values per rock.
        /// </summary>
        private const int FrontOrder = 5;
        private const int BackOrder = -1;
        private const int RingOrder = -5;
        private const int CraterOrder = -6;

        private readonly IVfxEventSource _source;
        private readonly WarlockVfxLayer _fist;
        private readonly WarlockVfxLayer _dash;
        private readonly WarlockVfxLayer _star;
        private readonly WarlockVfxLayer _colAdd;
        private readonly WarlockVfxLayer _colEdge;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _crater;
        private readonly WarlockVfxLayer _shatter;
        /// <summary>
        /// One layer per debris rock and dust puff, sized from the phase counts; on a miss these
        /// slots stay null.
        /// </summary>
        private readonly WarlockVfxLayer[] _debris = new WarlockVfxLayer[NirvanaReleasePhases.DebrisCount];
        private readonly WarlockVfxLayer[] _dust = new WarlockVfxLayer[NirvanaReleasePhases.DustCount];
        /// <summary>
        /// Last known caster chest; it is kept when the caster can no longer be found, so the fist
        /// still has a start point.
        /// </summary>
        private Vector3 _casterChest;
        private bool _haveCaster;
        private bool _haveCenter;

        public GameObject Root { get; }
        public EntityId CasterId { get; }
        public EntityId CenterId { get; }
        public bool Hit { get; }
        public float Age { get; private set; }

        /// <summary>True on a hit once the fist has reached the target.</summary>
        public bool HitReached => Hit && Age >= NirvanaReleasePhases.HitDelay;

        /// <summary>The target's last known foot position.</summary>
        public Vector3 LastCenterFoot { get; private set; }

        /// <summary>The target's last known chest position (foot + half height).</summary>
        public Vector3 LastCenterChest { get; private set; }

        public bool ImpulseSent { get; set; }

        /// <summary>
        /// The layers shared by both outcomes are made first. A miss returns right after adding the
        /// shatter, leaving the hit-only layers null, and Place depends on this by returning before
        /// it reaches them.
        /// </summary>
        public NirvanaReleaseVisual(Transform parent, IVfxEventSource source, EntityId casterId, EntityId centerId, bool hit)
        {
            _source = source;
            CasterId = casterId;
            CenterId = centerId;
            Hit = hit;
            Root = new GameObject("NirvanaRelease");
            Root.transform.SetParent(parent, false);
            Transform root = Root.transform;
            _fist = WarlockVfxLayer.Create("light_fist", root, "nirvanas-judgment", "light_fist.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder, 0f);
            _star = WarlockVfxLayer.Create("impact_star", root, "nirvanas-judgment", "impact_star.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontOrder, 0f);
            if (!hit)
            {
                _shatter = WarlockVfxLayer.Create("fist_shatter", root, "nirvanas-judgment", "fist_shatter.png",
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder, 0f);
                return;
            }
            _dash = WarlockVfxLayer.Create("dash_streak", root, "nirvanas-judgment", "dash_streak.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, FrontOrder, 0f);
            _colAdd = WarlockVfxLayer.Create("explosion_column", root, "nirvanas-judgment", "explosion_column.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, true, BackOrder, NirvanaReleasePhases.ColumnPivotY);
            _colEdge = WarlockVfxLayer.Create("explosion_column_edge", root, "nirvanas-judgment", "explosion_column_edge.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, true, BackOrder, NirvanaReleasePhases.ColumnEdgePivotY);
            _ring = WarlockVfxLayer.Create("shockwave_ring", root, "nirvanas-judgment", "shockwave_ring.png",
                WarlockVfxLayer.Blend.Alpha, true, false, RingOrder, 0f);
            _crater = WarlockVfxLayer.Create("crater", root, "nirvanas-judgment", "crater.png",
                WarlockVfxLayer.Blend.Alpha, true, false, CraterOrder, 0f);
            // The rock sprite is picked by DebrisArt (index mod 3), the same index Place later
            // uses to read that rock's pivot from RockFx.
            string[] rocks = { "rock_0.png", "rock_1.png", "rock_2.png" };
            for (int i = 0; i < _debris.Length; i++)
            {
                _debris[i] = WarlockVfxLayer.Create("debris_" + i, root, "nirvanas-judgment",
                    rocks[NirvanaReleasePhases.DebrisArt(i)], WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder, 0f);
            }
            string[] dusts = { "dust_0.png", "dust_1.png" };
            for (int i = 0; i < _dust.Length; i++)
            {
                _dust[i] = WarlockVfxLayer.Create("dust_" + i, root, "nirvanas-judgment",
                    dusts[i], WarlockVfxLayer.Blend.AlphaOnTop, false, false, FrontOrder, 0f);
            }
        }

        public bool Advance(float dt, UnityEngine.Quaternion cam)
        {
            // Negative frame times are ignored, so Age never runs backwards.
            Age += UnityEngine.Mathf.Max(0f, dt);
            Place(cam);
            return !Finished;
        }

        /// <summary>The release is done once its fixed duration has run.</summary>
        public bool Finished => Age >= NirvanaReleasePhases.TotalSeconds(Hit);

        /// <summary>Number of currently enabled sprite layers.</summary>
        public int VisibleLayerCount
        {
            get
            {
                int n = 0;
                // Includes inactive children, so every renderer under Root that is enabled is
                // counted.
                UnityEngine.SpriteRenderer[] rs = Root.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
                for (int i = 0; i < rs.Length; i++) if (rs[i].enabled) n++;
                return n;
            }
        }

        private static float Aspect(WarlockVfxLayer l)
        {
            // Procedural layers and missing or zero-width sprites fall back to a square aspect;
            // otherwise it is height over width.
            Sprite s = l.Renderer != null ? l.Renderer.sprite : null;
            if (l.Procedural) return 1f;
            if (s == null || s.rect.width <= 0f) return 1f;
            return s.rect.height / s.rect.width;
        }

        /// <summary>Sizes by native content extent: <paramref name="contentCells"/>
        /// over the sprite's content fraction <paramref name="fx"/>.</summary>
        private static void Billboard(WarlockVfxLayer l, UnityEngine.Vector3 pos, UnityEngine.Quaternion cam,
            float contentCells, float fx, float alpha, float roll, int order)
        {
            if (l == null) return;
            // fx is the fraction of the sprite width holding content, so dividing by it makes the
            // visible content span contentCells; the fist at full scale is 1.4 / 0.771 ≈ 1.82
            // cells wide.
            float width = contentCells / fx;
            CounterVisualsController.PlaceTinted(l, pos, cam, width, width * Aspect(l), alpha, UnityEngine.Color.white, roll, order);
        }

        public void Place(UnityEngine.Quaternion cam)
        {
            float t = Age;
            // t counts from the release and th from the impact (t − 0.12 s).
            float th = NirvanaReleasePhases.Local(t);
            // Bodies are re-read every frame so the fist follows moving units; the chest is the
            // foot plus half the body height.
            _haveCaster = CantorBurstVisual.TryBody(_source, CasterId, out Vector3 casterFoot, out _, out float casterHeight);
            if (_haveCaster) _casterChest = casterFoot + Vector3.up * (casterHeight * 0.5f);
            _haveCenter = CantorBurstVisual.TryBody(_source, CenterId, out Vector3 centerFoot, out _, out float centerHeight);
            if (_haveCenter)
            {
                LastCenterFoot = centerFoot;
                LastCenterChest = centerFoot + Vector3.up * (centerHeight * 0.5f);
            }
            // Hides everything if the center or the caster has never been seen. A cached position
            // counts as seen only when it differs from Vector3.zero.
            if (!(_haveCenter || LastCenterFoot != UnityEngine.Vector3.zero)
                || !_haveCaster && _casterChest == UnityEngine.Vector3.zero)
            {
                HideAll();
                return;
            }
            Vector3 center = LastCenterChest;
            Vector3 foot = LastCenterFoot;
            Vector3 right = cam * UnityEngine.Vector3.right;
            Vector3 up = cam * UnityEngine.Vector3.up;
            float flight = NirvanaReleasePhases.FlightProgress(t);
            // The fist travels in a straight line from the caster chest to the center chest and
            // stays on the center from 0.12 s on.
            Vector3 fistPos = Vector3.Lerp(_casterChest, center, flight);
            float fistAlpha = NirvanaReleasePhases.FistAlpha(t, Hit);
            // FistAlpha is 0 after impact on a miss, and after the 0.04 s hold on a hit.
            if (fistAlpha > 0f)
            {
                Billboard(_fist, fistPos, cam,
                    NirvanaReleasePhases.FistContentCells * NirvanaReleasePhases.FistScale(t),
                    NirvanaReleasePhases.FistFx, fistAlpha, 0f, FrontOrder);
            }
            else
            {
                _fist.Hide();
            }
            // A miss shows only the shatter and a smaller star at the center chest, then stops
            // before any hit-only layer is touched.
            if (!Hit)
            {
                Billboard(_shatter, center, cam,
                    NirvanaReleasePhases.ShatterCells * NirvanaReleasePhases.ShatterScale(th),
                    NirvanaReleasePhases.ShatterFx, NirvanaReleasePhases.ShatterAlpha(th), 0f, FrontOrder);
                Billboard(_star, center, cam,
                    NirvanaReleasePhases.ShatterStarCells * NirvanaReleasePhases.ShatterStarScale(th),
                    NirvanaReleasePhases.StarFx, NirvanaReleasePhases.ShatterStarAlpha(th), 0f, FrontOrder);
                return;
            }

            float distance = Vector3.Distance(_casterChest, center);
            Vector3 delta = center - _casterChest;
            // The roll lines the streak up with the caster-to-center direction as seen on screen,
            // using its components along the camera right and up axes.
            float dashRoll = Mathf.Atan2(Vector3.Dot(delta, up), Vector3.Dot(delta, right)) * Mathf.Rad2Deg;
            float dashLength = NirvanaReleasePhases.DashLength(distance);
            // The streak trails the fist by half its length scaled by flight, so it starts
            // centered on the caster and ends half a length behind the target; 5 cells apart gives
            // length 2 and a center 1 cell short of the target at impact. Near-zero distances use
            // no offset so there is no division by zero.
            Vector3 dashPos = fistPos - (distance > 0.001f ? delta / distance : Vector3.zero) * (dashLength * 0.5f * flight);
            Billboard(_dash, dashPos, cam, dashLength, NirvanaReleasePhases.DashFx,
                NirvanaReleasePhases.DashAlpha(t), dashRoll, FrontOrder);
            Billboard(_star, center, cam, NirvanaReleasePhases.StarCells * NirvanaReleasePhases.StarScale(th),
                NirvanaReleasePhases.StarFx, NirvanaReleasePhases.StarAlpha(th), 0f, FrontOrder);

            float colH = NirvanaReleasePhases.ColumnHeight(th);
            float colA = NirvanaReleasePhases.ColumnAlpha(th);
            // Each column height is divided by that sprite's content-height fraction so the
            // visible column reaches colH from the foot; widths follow the sprite aspect and grow
            // from 0.6 to full over the rise. At full height the additive sprite is 6 / 0.492 ≈
            // 12.2 cells tall.
            if (colH > 0.01f && colA > 0f)
            {
                float widthScale = NirvanaReleasePhases.ColumnWidthScale(th);
                float addHeight = colH / NirvanaReleasePhases.ColumnFy;
                float addWidth = addHeight * (1f / Aspect(_colAdd)) * widthScale;
                CounterVisualsController.PlaceTinted(_colAdd, foot, cam, addWidth, addHeight,
                    colA * NirvanaReleasePhases.ColumnAddAlpha, Color.white, 0f, BackOrder);
                float edgeHeight = colH / NirvanaReleasePhases.ColumnEdgeFy;
                CounterVisualsController.PlaceTinted(_colEdge, foot, cam, edgeHeight / Aspect(_colEdge) * widthScale, edgeHeight,
                    colA * NirvanaReleasePhases.ColumnEdgeAlpha, Color.white, 0f, BackOrder);
            }
            else
            {
                _colAdd.Hide();
                _colEdge.Hide();
            }

            float ringCells = NirvanaReleasePhases.RingCells(th);
            float ringA = NirvanaReleasePhases.RingFade(th);
            if (ringA > 0f)
            {
                // Lies flat, lifted 0.02 above the foot, which is just above the crater's 0.01.
                _ring.PlaceFlat(foot + Vector3.up * 0.02f, ringCells / NirvanaReleasePhases.RingFx, ringA, 0f);
            }
            else
            {
                _ring.Hide();
            }

            for (int i = 0; i < _debris.Length; i++)
            {
                // Every rock shares the same alpha curve, so all of them appear and vanish
                // together.
                float a = NirvanaReleasePhases.DebrisAlpha(th);
                if (a <= 0f) { _debris[i].Hide(); continue; }
                float angle = NirvanaReleasePhases.DebrisAngleDegrees(i) * Mathf.Deg2Rad;
                // Rocks fly out in the world's horizontal plane, 0.25 above the foot plus their
                // arc height.
                var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 pos = foot + dir * NirvanaReleasePhases.DebrisOut(i, th)
                    + Vector3.up * (0.25f + NirvanaReleasePhases.DebrisHeight(i, th));
                // Rocks heading toward the camera get the front order and the rest the back order.
                // Each rock also starts at its own roll (47° apart) and spins 360° per second.
                bool towardCamera = Vector3.Dot(dir, cam * Vector3.forward) < 0f;
                float size = NirvanaReleasePhases.DebrisSize(i);
                float fx = NirvanaReleasePhases.RockFx[NirvanaReleasePhases.DebrisArt(i)];
                Billboard(_debris[i], pos, cam, size, fx, a, i * 47f + th * 360f, towardCamera ? FrontOrder : BackOrder);
            }

            // Crater and dust run on the release clock t, not th, so both start 0.9 s after
            // release.
            float cf = NirvanaReleasePhases.CraterFade(t);
            if (cf > 0f)
            {
                float width = NirvanaReleasePhases.CraterCells / NirvanaReleasePhases.CraterFx;
                _crater.PlaceFlat(foot + Vector3.up * 0.01f, width, cf, 0f);
            }
            else
            {
                _crater.Hide();
            }

            float dustA = NirvanaReleasePhases.DustAlpha(t);
            for (int i = 0; i < _dust.Length; i++)
            {
                if (dustA <= 0f) { _dust[i].Hide(); continue; }
                // The two puffs sit 0.55 cells left and right of the foot along the camera's right
                // axis and rise by up to 0.3 cells.
                float side = i == 0 ? -1f : 1f;
                Vector3 pos = foot + right * (side * NirvanaReleasePhases.DustSideOffsetCells)
                    + Vector3.up * (0.1f + NirvanaReleasePhases.DustRise(t));
                Billboard(_dust[i], pos, cam, NirvanaReleasePhases.DustCells * NirvanaReleasePhases.DustScale(t),
                    NirvanaReleasePhases.DustFx, dustA, 0f, FrontOrder);
            }
        }

        private void HideAll()
        {
            // Disables every renderer under Root, including those on inactive objects, without
            // destroying anything.
            UnityEngine.SpriteRenderer[] rs = Root.GetComponentsInChildren<UnityEngine.SpriteRenderer>(true);
            for (int i = 0; i < rs.Length; i++) rs[i].enabled = false;
        }

        public void Destroy()
        {
            // After a destroy, Unity's null comparison makes a repeat call return early.
            // Object.Destroy is deferred and meant for play mode, so edit-mode teardown uses
            // DestroyImmediate.
            if (Root == null) return;
            if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(Root);
            else UnityEngine.Object.DestroyImmediate(Root);
        }
    }
}
