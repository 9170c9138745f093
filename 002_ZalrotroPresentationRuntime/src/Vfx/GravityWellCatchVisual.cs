/*
 * Runs a rooted unit's catch effect as a small state machine with three modes: None, Holding and
 * Releasing. Begin enters Holding at a given catch time. Advance is called each frame with the
 * camera rotation and the feet position; it advances the active clock and places the ring and the
 * three debris billboards. Release freezes the catch clock and fades the ring linearly from its
 * current alpha. Once ReleaseSeconds have passed, Advance hides every layer and returns to None.
 * Destroy removes the root; the layers live under it, so Advance should not run afterwards.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Captured Well on the rooted unit: over the first <see cref="PullSeconds"/> a gravity ring
    /// contracts onto the unit's feet while debris is pulled in, then a faint ring holds at the
    /// feet for as long as the root lasts. <see cref="Release"/> fades the ring out over
    /// <see cref="ReleaseSeconds"/>, after which the visual is <see cref="Idle"/>.
    /// </summary>
    public sealed class GravityWellCatchVisual
    {
        public const float PullSeconds = 0.8f;
        public const float ReleaseSeconds = 0.3f;

        private const int RingSorting = -4;
        private const int DebrisSorting = 5;
        private const float RingFromCells = 2.2f;
        private const float RingHoldCells = 1.1f;
        private const float RingHoldAlpha = 0.45f;
        private const float DebrisFromCells = 1.1f;
        private const float DebrisSideCells = 0.2f;

        private enum Mode
        {
            None,
            Holding,
            Releasing,
        }

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _ring;
        /// <summary>
        /// Three debris pieces; Advance spaces them 120 degrees apart on their orbit.
        /// </summary>
        private readonly WarlockVfxLayer[] _debris = new WarlockVfxLayer[3];
        private Mode _mode = Mode.None;
        private float _sinceCatch;
        private float _sinceRelease;
        /// <summary>
        /// Only read while Releasing, and Release always overwrites it first.
        /// </summary>
        private float _releaseFrom = RingHoldAlpha;

        public GravityWellCatchVisual(Transform parent)
        {
            _root = new GameObject("GravityWellCatch");
            _root.transform.SetParent(parent, false);
            Transform t = _root.transform;
            const string folder = ArcanistVfxArt.GravityAnchor.Folder;
            _ring = WarlockVfxLayer.Create("CatchRing", t, folder, ArcanistVfxArt.GravityAnchor.GravityRing,
                WarlockVfxLayer.Blend.Additive, true, false, RingSorting);
            string[] debris = { ArcanistVfxArt.GravityAnchor.Debris0, ArcanistVfxArt.GravityAnchor.Debris1, ArcanistVfxArt.GravityAnchor.Debris2 };
            for (int i = 0; i < _debris.Length; i++)
            {
                _debris[i] = WarlockVfxLayer.Create("CatchDebris" + i, t, folder, debris[i],
                    WarlockVfxLayer.Blend.AlphaOnTop, false, false, DebrisSorting);
            }
        }

        public GameObject Root => _root;

        /// <summary>Nothing is held or fading.</summary>
        public bool Idle => _mode == Mode.None;

        public float SinceCatch => _sinceCatch;

        /// <summary>Starts (or restarts) the catch <paramref name="sinceCatch"/> seconds in.</summary>
        public void Begin(float sinceCatch)
        {
            _mode = Mode.Holding;
            // A negative start clamps to zero. Calling Begin during a fade goes straight back to
            // Holding at the given catch time.
            _sinceCatch = Mathf.Max(0f, sinceCatch);
            _sinceRelease = 0f;
        }

        /// <summary>The root ended: the held ring fades out.</summary>
        public void Release()
        {
            // Release only acts while Holding, so a repeated call or a call while idle cannot
            // restart the fade.
            if (_mode != Mode.Holding) return;
            // Snapshots the current ring alpha so the fade starts from it. For example, releasing
            // at 0.4 s gives pull 0.5 and alpha Lerp(0.9, 0.45, 0.5) = 0.675.
            _releaseFrom = RingAlpha(_sinceCatch);
            _mode = Mode.Releasing;
            _sinceRelease = 0f;
        }

        public void Advance(float dt, Quaternion cam, Vector3 feet)
        {
            if (_mode == Mode.None) return;
            if (_mode == Mode.Holding)
            {
                _sinceCatch += dt;
            }
            else
            {
                _sinceRelease += dt;
                // When the fade is complete, everything is hidden and nothing is placed this
                // frame.
                if (_sinceRelease >= ReleaseSeconds)
                {
                    _mode = Mode.None;
                    _ring.Hide();
                    foreach (WarlockVfxLayer d in _debris) d.Hide();
                    return;
                }
            }

            // The fade is linear from the snapshot. For example, 0.15 s into a release from 0.45
            // gives 0.45 * 0.5 = 0.225.
            float ringAlpha = _mode == Mode.Holding
                ? RingAlpha(_sinceCatch)
                : _releaseFrom * (1f - _sinceRelease / ReleaseSeconds);
            float pull = Mathf.Clamp01(_sinceCatch / PullSeconds);
            // The ease-out 1-(1-p)^2 shrinks the ring fast at first. At p = 0.5 it gives 0.75, so
            // the side is Lerp(2.2, 1.1, 0.75) = 1.375 cells. While Releasing, _sinceCatch is
            // frozen, so the size and spin stop.
            float ringSide = Mathf.Lerp(RingFromCells, RingHoldCells, 1f - (1f - pull) * (1f - pull));
            // The ring is lifted 0.05 above the feet and turns -120 degrees per second of catch
            // time.
            _ring.PlaceFlat(feet + Vector3.up * 0.05f, ringSide, ringAlpha, -120f * _sinceCatch);

            for (int i = 0; i < _debris.Length; i++)
            {
                // Debris shows only while the ring is still contracting and Holding, that is,
                // before PullSeconds.
                if (_mode != Mode.Holding || pull >= 1f)
                {
                    _debris[i].Hide();
                    continue;
                }

                // Each piece starts 120 degrees from the last, and all of them orbit at 240
                // degrees per second.
                float angle = (i * 120f + 240f * _sinceCatch) * Mathf.Deg2Rad;
                // The radius shrinks quadratically toward the feet. At pull 0.5 it is 1.1 * 0.75 =
                // 0.825 cells, while the height drops from 0.8 to 0.3.
                float radius = DebrisFromCells * (1f - pull * pull);
                Vector3 at = feet + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius
                    + Vector3.up * (0.3f + 0.5f * (1f - pull));
                // Debris alpha falls linearly with the pull, and each piece spins with its own
                // 50-degree offset.
                _debris[i].PlaceBillboard(at, cam, DebrisSideCells, DebrisSideCells, 1f - pull, 200f * _sinceCatch + i * 50f);
            }
        }

        public void Destroy()
        {
            if (_root == null) return;
            // Outside play mode, Object.Destroy is not allowed, so DestroyImmediate is used there.
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }

        /// <summary>Bright while the ring contracts, settling to the held alpha once the pull ends.</summary>
        private static float RingAlpha(float sinceCatch)
        {
            // For example, at 0.4 s the pull is 0.5, giving alpha 0.675; from 0.8 s on it stays at
            // 0.45.
            float pull = Mathf.Clamp01(sinceCatch / PullSeconds);
            return Mathf.Lerp(0.9f, RingHoldAlpha, pull);
        }
    }
}
