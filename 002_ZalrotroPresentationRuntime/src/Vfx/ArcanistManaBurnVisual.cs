/*
 * Builds and animates the layered sprites of one Mana-Burn cast. The constructor creates every
 * layer under one root GameObject: the burst, crystal and wisp layers for a landed burn, or the
 * fizzle puff for a blocked one. It then places them once. Each Advance adds the frame time to one
 * shared clock and calls Place, which takes sizes, alphas and offsets from ManaBurnPhases at that
 * time and turns each billboard toward the given camera rotation. SetFeet only moves the hand,
 * chest and foot anchors, and they show on the next Advance; Destroy removes the root together
 * with its child layers.
 */
using System.IO;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The spine group of one resolved Mana-Burn: the Arcanist's rune-portal hand
    /// charge and the thin streak flying out to the target, then — on a landed
    /// burn — one additive burst, the mana crystals drifting off the hit and
    /// wisps rising off the target's feet. A blocked burn shows a fizzle puff at
    /// the hit instead.
    /// </summary>
    public sealed class ArcanistManaBurnVisual
    {
        /// <summary>
        /// Passed as the sorting value to every layer, so all parts of this visual draw at the same
        /// sort level.
        /// </summary>
        private const int Sorting = 5;
        private readonly GameObject _root;
        private readonly WarlockVfxLayer _portal;
        private readonly WarlockVfxLayer _beam;
        private readonly WarlockVfxLayer _burst;
        private readonly WarlockVfxLayer _puff;
        private readonly WarlockVfxLayer[] _crystals;
        private readonly WarlockVfxLayer[] _wisps;
        /// <summary>
        /// Fixed at construction, it decides both which layers exist and which branch of Place
        /// runs: the burst, crystals and wisps stay null or empty when it is false, and the puff
        /// stays null when it is true.
        /// </summary>
        private readonly bool _landed;
        private Vector3 _hand;
        private Vector3 _chest;
        private Vector3 _foot;
        /// <summary>
        /// Seconds since construction, summed from every Advance; every phase lookup in Place reads
        /// this one clock.
        /// </summary>
        private float _elapsed;
        public bool Landed => _landed;
        public float Elapsed => _elapsed;
        /// <summary>
        /// The total depends on the outcome, so a landed and a blocked burn can run for different
        /// lengths.
        /// </summary>
        public float TotalSeconds => ManaBurnPhases.TotalSeconds(_landed);
        public bool Finished => _elapsed >= TotalSeconds;
        public GameObject Root => _root;

        public ArcanistManaBurnVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot,
            bool landed, Quaternion cam)
        {
            _root = new GameObject("ManaBurnVisual");
            _root.transform.SetParent(parent, false);
            _landed = landed;
            // The hand sits LaunchHeightCells (1.3) above the caster's feet and the chest
            // ArrivalHeightCells (1.2) above the target's; the portal and beam use these points,
            // while the wisps use the bare target foot.
            _hand = ArcanistShotPhases.Launch(casterFoot);
            _chest = ArcanistShotPhases.Arrival(targetFoot);
            _foot = targetFoot;
            var folder = ArcanistVfxArt.ManaBurn.Folder;
            _portal = WarlockVfxLayer.Create("Portal", _root.transform, folder,
                ArcanistVfxArt.ManaBurn.RipplePortal, WarlockVfxLayer.Blend.AdditiveOnTop, false,
                false, Sorting);
            _beam = WarlockVfxLayer.Create("Beam", _root.transform, folder,
                ArcanistVfxArt.ManaBurn.BurnBeam, WarlockVfxLayer.Blend.AdditiveOnTop, false,
                false, Sorting);
            if (landed)
            {
                _burst = WarlockVfxLayer.Create("Burst", _root.transform, folder,
                    ArcanistVfxArt.ManaBurn.ManaBurst, WarlockVfxLayer.Blend.AdditiveOnTop,
                    false, false, Sorting);
                // Six crystals alternating between the two crystal sprites: even indices get
                // ManaCrystal0 and odd indices get ManaCrystal1.
                _crystals = new WarlockVfxLayer[6];
                for (int i = 0; i < _crystals.Length; i++)
                {
                    _crystals[i] = WarlockVfxLayer.Create($"Crystal{i}", _root.transform, folder,
                        i % 2 == 0 ? ArcanistVfxArt.ManaBurn.ManaCrystal0
                            : ArcanistVfxArt.ManaBurn.ManaCrystal1,
                        WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
                }
                // Three wisps on one sprite; they differ only through the per-index values Place
                // reads from ManaBurnPhases.
                _wisps = new WarlockVfxLayer[3];
                for (int i = 0; i < _wisps.Length; i++)
                {
                    _wisps[i] = WarlockVfxLayer.Create($"Wisp{i}", _root.transform, folder,
                        ArcanistVfxArt.ManaBurn.Wisp0, WarlockVfxLayer.Blend.AdditiveOnTop,
                        false, false, Sorting);
                }
            }
            else
            {
                _puff = WarlockVfxLayer.Create("Puff", _root.transform, folder,
                    ArcanistVfxArt.ManaBurn.FizzlePuff, WarlockVfxLayer.Blend.AlphaOnTop,
                    false, false, Sorting);
                // Empty arrays rather than null, so any length-bound loop over them does nothing
                // on a blocked burn.
                _crystals = new WarlockVfxLayer[0];
                _wisps = new WarlockVfxLayer[0];
            }
            // Placing once here sets every layer for time zero before the first Advance.
            Place(cam);
        }

        /// <summary>
        /// Recomputes the anchors the same way as the constructor but places nothing, so the moved
        /// points appear on the next Advance.
        /// </summary>
        public void SetFeet(Vector3 casterFoot, Vector3 targetFoot)
        {
            _hand = ArcanistShotPhases.Launch(casterFoot);
            _chest = ArcanistShotPhases.Arrival(targetFoot);
            _foot = targetFoot;
        }

        public void Advance(float dt, Quaternion cam)
        {
            _elapsed += dt;
            Place(cam);
        }

        public void Destroy()
        {
            // Unity's overloaded null check also matches a root already destroyed elsewhere, so a
            // repeated call returns here.
            if (_root == null)
            {
                return;
            }
            // Object.Destroy only works in play mode and is deferred to the end of the frame; in
            // edit mode DestroyImmediate removes the root and its child layers at once.
            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }

        private void Place(Quaternion cam)
        {
            float elapsed = _elapsed;
            var toImpact = _chest - _hand;
            // One roll angle from the hand-to-chest direction as the camera sees it, shared by the
            // portal and the beam so both line up with the flight.
            float roll = SpellboltVolleyLayout.RollDegrees(toImpact, cam);
            float portalSize = ManaBurnPhases.Canvas(0.7f, 0.852f);
            _portal.PlaceBillboard(_hand, cam, portalSize, portalSize,
                ManaBurnPhases.PortalAlpha(elapsed), roll);
            float beamFraction = ManaBurnPhases.BeamLengthFraction(elapsed);
            float beamWidth = ManaBurnPhases.BeamWidthAt(elapsed);
            // A zero length or width hides the beam instead of placing a quad with no size.
            if (beamFraction <= 0f || beamWidth <= 0f)
            {
                _beam.Hide();
            }
            else
            {
                // The quad is centred halfway along the grown part, so it starts at the hand and
                // ends at beamFraction of the way: with hand to chest 4 cells and fraction 0.5 it
                // is centred 1 cell out and is 2 cells long.
                _beam.PlaceBillboardFitted(_hand + toImpact * (0.5f * beamFraction),
                    cam, toImpact.magnitude * beamFraction, beamWidth, 1f, roll);
            }
            // Crystals and wisps spread along the camera's own right.
            var sideways = cam * Vector3.right;
            if (_landed)
            {
                // The burst grows by BurstContentCellsAt over time and sits at the chest without
                // roll, unlike the portal and beam.
                float bi = ManaBurnPhases.Canvas(ManaBurnPhases.BurstContentCellsAt(elapsed), 0.94f);
                _burst.PlaceBillboard(_chest, cam, bi, bi,
                    ManaBurnPhases.BurstAlpha(elapsed), 0f);
                float crystalSize = ManaBurnPhases.Canvas(0.20f, 0.6f);
                float crystalAlpha = ManaBurnPhases.CrystalAlpha(elapsed);
                for (int i = 0; i < _crystals.Length; i++)
                {
                    // Offsets lie in the plane of the camera's right and world up, centred on the
                    // chest, so the crystals spread on screen whatever the view angle.
                    var o = ManaBurnPhases.CrystalOffset(i, elapsed);
                    // Each crystal starts at i * 47 degrees and spins 120 degrees per second:
                    // crystal 2 at 0.5 s is rolled 94 + 60 = 154 degrees.
                    _crystals[i].PlaceBillboard(
                        _chest + sideways * o.x + Vector3.up * o.y,
                        cam, crystalSize, crystalSize, crystalAlpha, i * 47f + elapsed * 120f);
                }
                float wispWide = ManaBurnPhases.Canvas(0.25f, 0.75f);
                float wispTall = ManaBurnPhases.Canvas(0.5f, 0.91f);
                for (int i = 0; i < _wisps.Length; i++)
                {
                    float life = ManaBurnPhases.WispLife(i, elapsed);
                    // A negative life means this wisp is not showing at this time, so it is hidden
                    // and skipped.
                    if (life < 0f)
                    {
                        _wisps[i].Hide();
                        continue;
                    }
                    // Wisps rise from the target's feet, offset sideways per index and lifted by
                    // WispHeight of their own life, fading by WispAlpha of that same life.
                    _wisps[i].PlaceBillboardFitted(
                        _foot + sideways * ManaBurnPhases.WispSide(i)
                            + Vector3.up * ManaBurnPhases.WispHeight(life),
                        cam, wispWide, wispTall, ManaBurnPhases.WispAlpha(life), 0f);
                }
            }
            else
            {
                // A blocked burn shows only the puff at the chest, sized and faded by the fizzle
                // timeline instead of the burst's.
                float pi = ManaBurnPhases.Canvas(ManaBurnPhases.FizzleContentCellsAt(elapsed), 0.77f);
                _puff.PlaceBillboard(_chest, cam, pi, pi,
                    ManaBurnPhases.FizzleAlpha(elapsed), 0f);
            }
        }
    }
}
