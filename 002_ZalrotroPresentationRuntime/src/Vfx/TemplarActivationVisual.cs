/*
 * Plays one Templar activation beat on a unit. The constructor builds front and back band pieces
 * in the beat's style, then a rim layer and a guard ring layer that share one sprite. The caller
 * advances Age each frame and then calls Apply, which derives every size and alpha from
 * TemplarActivationPhases functions of that age. Finished turns true once Age reaches the beat's
 * total length. Destroy then tears down the band pieces and the root.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// One Templar activation beat on a unit: a cylindrical band in the beat's style (two halves,
    /// the front one over the unit and the back one behind it) that rises around the unit and
    /// fades, with a guard ring at the feet edged in the owner's team colour. Lives for
    /// <see cref="TemplarActivationPhases.TotalSeconds"/>.
    /// </summary>
    public sealed class TemplarActivationVisual
    {
        private const int FrontSorting = 5;
        private const int BackSorting = -1;
        private const int RingSorting = -5;

        private readonly GameObject _root;
        private readonly TemplarBandPiece _front;
        private readonly TemplarBandPiece _back;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _rim;

        public TemplarBeat Beat { get; }
        public float Age { get; private set; }
        /// <summary>
        /// For example, ShieldBlock finishes at 0.4 s, while ShieldWall and MirrorShield use the
        /// default of 0.6 s.
        /// </summary>
        public bool Finished => Age >= TemplarActivationPhases.TotalSeconds(Beat);
        public GameObject Root => _root;
        public float LastBandAlpha { get; private set; }

        public TemplarActivationVisual(Transform parent, TemplarBeat beat)
        {
            Beat = beat;
            _root = new GameObject("TemplarBeat_" + beat);
            _root.transform.SetParent(parent, false);
            Transform t = _root.transform;
            TemplarBandStyle style = TemplarActivationPhases.BandStyleFor(beat);
            _front = new TemplarBandPiece("BandFront", t, style, true, FrontSorting);
            _back = new TemplarBandPiece("BandBack", t, style, false, BackSorting);
            // The rim sorts one step below the ring and is placed 7% wider, so only its
            // team-coloured edge shows around the ring.
            _rim = WarlockVfxLayer.Create("GuardRingRim", t, TemplarVfxArt.Templar.Folder, TemplarVfxArt.Templar.GuardRing,
                WarlockVfxLayer.Blend.Alpha, true, false, RingSorting - 1);
            _ring = WarlockVfxLayer.Create("GuardRing", t, TemplarVfxArt.Templar.Folder, TemplarVfxArt.Templar.GuardRing,
                WarlockVfxLayer.Blend.Alpha, true, false, RingSorting);
        }

        public void Advance(float dt)
        {
            // Non-positive steps are ignored, so Age never runs backwards.
            if (dt > 0f)
            {
                Age += dt;
            }
        }

        public void Apply(IVfxEventSource source, EntityId id, Quaternion camRotation, Team ownerTeam, IVfxViewerContext viewer)
        {
            Vector3 ground = TemplarAuraAnchor.GroundOf(source, id);
            // The band halves turn on the camera's ground-plane direction only.
            Vector3 toward = -(camRotation * Vector3.forward);
            toward.y = 0f;
            // A camera looking straight down has no horizontal forward, so Vector3.back is used
            // instead.
            toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : Vector3.back;

            // For example, ShieldWall fades from 0.35 s to 0.6 s. At 0.5 s, the smoothstep of t =
            // 0.6 is 0.648, so the alpha is 0.352.
            LastBandAlpha = TemplarActivationPhases.BandAlpha(Beat, Age);
            // The band height follows a smoothstep over RiseSeconds. At 0.075 s the growth is 0.5,
            // so ShieldWall stands at 0.6 cells.
            float height = TemplarActivationPhases.BandHeightCells(Beat) * TemplarActivationPhases.BandGrow(Age);
            float bottom = TemplarActivationPhases.BandBottomCells(Beat);
            _front.Place(ground, toward, bottom, height, TemplarActivationPhases.BandRadiusCells, LastBandAlpha);
            _back.Place(ground, toward, bottom, height, TemplarActivationPhases.BandRadiusCells, LastBandAlpha);

            float ringAlpha = TemplarActivationPhases.RingAlphaAt(Beat, Age);
            Vector3 lift = Vector3.up * 0.045f;
            _ring.PlaceFlat(ground + lift, TemplarActivationPhases.RingSideCells, ringAlpha, 0f);
            // The tint is applied after PlaceFlat because Tint multiplies into the colour placed
            // there and keeps its alpha.
            TemplarAuraAnchor.Tint(_ring, TemplarBandSprite.EdgeColor(TemplarActivationPhases.BandStyleFor(Beat)));
            if (ringAlpha > 0f)
            {
                Color team = VfxTeamColorPalette.ForRole(VfxViewerColorResolver.Resolve(ownerTeam, viewer));
                // The rim sits 0.005 below the ring so the ring draws over it.
                _rim.PlaceFlat(ground + lift - Vector3.up * 0.005f, TemplarActivationPhases.RingSideCells * 1.07f, ringAlpha, 0f);
                // A procedural layer keeps its missing-art marker colour, so only real art
                // receives the team colour.
                if (!_rim.Procedural)
                {
                    _rim.Renderer.color = new Color(team.r, team.g, team.b, team.a * ringAlpha);
                }
            }
            else
            {
                // Once the ring has faded out, the rim hides with it instead of keeping stale
                // placement.
                _rim.Hide();
            }
        }

        public void Destroy()
        {
            // The band pieces are destroyed before the root null check.
            _front.Destroy();
            _back.Destroy();
            if (_root == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }
    }
}
