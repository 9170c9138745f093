/*
 * Builds and animates one Mana-Swap cast from two LineRenderer strands and, on a swap, four orbs,
 * two flashes, eight motes and two aura cards, all under one root GameObject. Each strand point,
 * orb and mote base is LinePoint(s) plus a shared screen normal times HelixOffset for that same s,
 * so orbs ride the drawn helix curves and motes rise from them. Advance adds the frame time to the
 * shared clock and calls Place with the event source and the two entity ids the cards need. The
 * constructor's own Place passes no source, so the cards start hidden. SetFeet moves the hand and
 * chest anchors for the next Advance, and Destroy tears down the cards, then the root.
 */
using System.IO;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The spine group of one resolved Mana-Swap: two mana strands running from
    /// the caster's hand toward the target's chest, each offset along its own
    /// helix. On a swap, orbs ride the strands, a flash marks each end, motes
    /// rise off the strands and the two units' aura cards fade in and out.
    /// </summary>
    public sealed class ArcanistManaSwapVisual
    {
        private const int Sorting = 5;
        /// <summary>
        /// Vertices per strand, spread evenly from the hand to the current end fraction of the
        /// axis.
        /// </summary>
        private const int StrandPoints = 16;
        /// <summary>
        /// Base tint of both aura cards; Place keeps its RGB and swaps in the timed alpha.
        /// </summary>
        private static readonly Color CardColor = new Color(0.45f, 0.85f, 0.92f);
        private readonly GameObject _root;
        /// <summary>
        /// Indices 0 and 1 also serve as the helix index HelixOffset receives, which orbs and motes
        /// match through i % 2.
        /// </summary>
        private readonly LineRenderer[] _strands = new LineRenderer[2];
        /// <summary>
        /// Filled only on a swap; on a blocked cast the elements stay null, and Place returns
        /// before reaching them.
        /// </summary>
        private readonly WarlockVfxLayer[] _orbs = new WarlockVfxLayer[4];
        private readonly WarlockVfxLayer _flashCaster;
        private readonly WarlockVfxLayer _flashTarget;
        private readonly WarlockVfxLayer[] _motes;
        private readonly UnitAuraCard _cardCaster;
        private readonly UnitAuraCard _cardTarget;
        /// <summary>
        /// Fixed at construction, it decides which layers exist, which strand timeline
        /// ManaSwapPhases uses and whether Place goes past the strands.
        /// </summary>
        private readonly bool _swapped;
        private Vector3 _hand;
        private Vector3 _chest;
        private float _elapsed;
        public bool Swapped => _swapped;
        public float Elapsed => _elapsed;
        public float TotalSeconds => ManaSwapPhases.TotalSeconds(_swapped);
        public bool Finished => _elapsed >= TotalSeconds;
        public GameObject Root => _root;

        public ArcanistManaSwapVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot,
            bool swapped, Quaternion cam)
        {
            _root = new GameObject("ManaSwapVisual");
            _root.transform.SetParent(parent, false);
            _swapped = swapped;
            _hand = ArcanistShotPhases.Launch(casterFoot);
            _chest = ArcanistShotPhases.Arrival(targetFoot);
            var folder = ArcanistVfxArt.ManaSwap.Folder;
            // Both strands share one material from StrandMaterial, which is cached in a static
            // field after its first call.
            var strandMaterial = StrandMaterial(folder);
            for (int i = 0; i < _strands.Length; i++)
            {
                // Same additive band material both ways.
                var go = new GameObject(i == 0 ? "StrandA" : "StrandB");
                go.transform.SetParent(_root.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = strandMaterial;
                // World-space points let SetPosition take the hand and chest coordinates directly,
                // ignoring the strand object's transform.
                line.useWorldSpace = true;
                // Tile mode repeats the band texture along the line instead of stretching it once;
                // it relies on the Repeat wrap mode that StrandMaterial sets.
                line.textureMode = LineTextureMode.Tile;
                line.textureScale = new Vector2(2f, 1f);
                line.widthMultiplier = 0.1f;
                line.numCapVertices = 2;
                line.positionCount = StrandPoints;
                line.sortingOrder = Sorting;
                // Off until Place finds both a positive alpha and a positive end fraction.
                line.enabled = false;
                _strands[i] = line;
            }
            if (swapped)
            {
                for (int i = 0; i < _orbs.Length; i++)
                {
                    _orbs[i] = WarlockVfxLayer.Create($"Orb{i}", _root.transform, folder,
                        ArcanistVfxArt.ManaSwap.SwapOrb, WarlockVfxLayer.Blend.AdditiveOnTop,
                        false, false, Sorting);
                }
                _flashCaster = WarlockVfxLayer.Create("FlashCaster", _root.transform, folder,
                    ArcanistVfxArt.ManaSwap.SwapFlash, WarlockVfxLayer.Blend.AdditiveOnTop,
                    false, false, Sorting);
                _flashTarget = WarlockVfxLayer.Create("FlashTarget", _root.transform, folder,
                    ArcanistVfxArt.ManaSwap.SwapFlash, WarlockVfxLayer.Blend.AdditiveOnTop,
                    false, false, Sorting);
                _motes = new WarlockVfxLayer[8];
                for (int i = 0; i < _motes.Length; i++)
                {
                    _motes[i] = WarlockVfxLayer.Create($"Mote{i}", _root.transform, folder,
                        ArcanistVfxArt.ManaSwap.SwapOrb, WarlockVfxLayer.Blend.AdditiveOnTop,
                        false, false, Sorting);
                }
                _cardCaster = new UnitAuraCard(_root.transform, "CardCaster", CardColor);
                _cardTarget = new UnitAuraCard(_root.transform, "CardTarget", CardColor);
            }
            else
            {
                // No motes on a blocked swap; the orbs, flashes and cards stay null as well.
                _motes = new WarlockVfxLayer[0];
            }
            // An initial placement at time zero with no event source, so on a swap the cards start
            // hidden.
            Place(cam, null, default, default);
        }

        /// <summary>The strands' band material: one static additive material,
        /// built once and shared.</summary>
        private static Material? _strandMaterial;
        /// <summary>
        /// The folder is read only on the first call; later calls return the cached material
        /// whatever folder they pass.
        /// </summary>
        private static Material StrandMaterial(string folder)
        {
            if (_strandMaterial != null)
            {
                return _strandMaterial;
            }
            // The copy gets its own name, and HideAndDontSave keeps it out of the hierarchy and
            // out of saved scenes.
            var material = new Material(
                VfxStatusArt.GetOverlayMaterial(VfxStatusArt.ArtBlendKind.Additive))
            {
                name = "ManaSwapStrand",
                hideFlags = HideFlags.HideAndDontSave,
            };
            // Cached before the sprite lookup, so the material stays cached even when no strand
            // sprite resolves.
            _strandMaterial = material;
            var sprite = WarlockVfxArt.TryResolve(folder, ArcanistVfxArt.ManaSwap.Strand,
                out _);
            if (sprite != null && sprite.texture != null)
            {
                // Repeat wrapping lets the tiled line mode repeat the band; it is set on the
                // sprite's own texture.
                sprite.texture.wrapMode = TextureWrapMode.Repeat;
                material.mainTexture = sprite.texture;
            }
            return material;
        }

        /// <summary>
        /// Only the two anchors move; the change shows on the next Advance.
        /// </summary>
        public void SetFeet(Vector3 casterFoot, Vector3 targetFoot)
        {
            _hand = ArcanistShotPhases.Launch(casterFoot);
            _chest = ArcanistShotPhases.Arrival(targetFoot);
        }

        /// <summary>
        /// Source, caster and target are used only to place the aura cards.
        /// </summary>
        public void Advance(float dt, Quaternion cam, IVfxEventSource? source,
            EntityId caster, EntityId target)
        {
            _elapsed += dt;
            Place(cam, source, caster, target);
        }

        public void Destroy()
        {
            if (_root == null)
            {
                return;
            }
            // The cards go through their own Destroy before the root; on a blocked swap they are
            // null and the null-conditional calls are skipped.
            _cardCaster?.Destroy();
            _cardTarget?.Destroy();
            if (Application.isPlaying)
            {
                Object.Destroy(_root);
            }
            else
            {
                Object.DestroyImmediate(_root);
            }
        }

        /// <summary>A point on the straight hand-to-chest axis at fraction s.</summary>
        private Vector3 LinePoint(float s)
        {
            // s = 0 gives the hand and 1 gives the chest; Vector3.Lerp clamps s to that range.
            return Vector3.Lerp(_hand, _chest, s);
        }

        private void Place(Quaternion cam, IVfxEventSource? source, EntityId caster,
            EntityId target)
        {
            float elapsed = _elapsed;
            var axis = _chest - _hand;
            float strandLength = axis.magnitude;
            float alpha = ManaSwapPhases.StrandAlpha(_swapped, elapsed);
            float end = ManaSwapPhases.EndFraction(_swapped, elapsed);
            // The strands' screen normal: across the axis and the camera's
            // forward, falling back to the camera's right.
            var normal = Vector3.Cross(axis, cam * Vector3.forward);
            // The cross product is perpendicular to both the axis and the view direction, so
            // offsets along it cross the strand in the screen plane; when the axis runs nearly
            // along the view or has zero length the product vanishes and the camera right is used.
            normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : cam * Vector3.right;
            for (int i = 0; i < _strands.Length; i++)
            {
                var line = _strands[i];
                // Both strands share one alpha and one end fraction, so they show and hide
                // together.
                line.enabled = alpha > 0f && end > 0f;
                if (!line.enabled)
                {
                    continue;
                }
                for (int p = 0; p < StrandPoints; p++)
                {
                    // s runs from 0 to end in 15 equal steps: with end 0.6, point 5 sits at 0.6 *
                    // 5 / 15 = 0.2 of the axis.
                    float s = end * p / (StrandPoints - 1);
                    line.SetPosition(p, LinePoint(s)
                        + normal * ManaSwapPhases.HelixOffset(i, s, strandLength, elapsed));
                }
                // The fade scales the RGB of both line ends while the alpha channel stays at 1.
                var tint = new Color(alpha, alpha, alpha, 1f);
                line.startColor = tint;
                line.endColor = tint;
            }
            // A blocked swap shows only the strands; nothing below runs, so its null orbs, flashes
            // and cards are never touched.
            if (!_swapped)
            {
                return;
            }
            // Orbs ride the strands, alternating between the two helixes.
            float widthWorld = ManaSwapPhases.Canvas(0.25f, 0.97f);
            for (int i = 0; i < _orbs.Length; i++)
            {
                // Negative progress means this orb has not started yet, so it is hidden.
                float progress = ManaSwapPhases.OrbProgress(i, elapsed);
                if (progress < 0f)
                {
                    _orbs[i].Hide();
                    continue;
                }
                // Orbs that run to the target move from the hand at progress 0 to the chest at 1;
                // the others run the reverse way along the same path.
                var phase = ManaSwapPhases.OrbRunsToTarget(i) ? progress : 1f - progress;
                // Even orbs ride strand A's helix and odd orbs strand B's; passing the same value
                // to LinePoint and HelixOffset keeps each orb on the drawn curve.
                int parity = i % 2;
                _orbs[i].PlaceBillboard(
                    LinePoint(phase) + normal * ManaSwapPhases.HelixOffset(parity, phase, strandLength, elapsed),
                    cam, widthWorld, widthWorld, 1f, 0f);
            }
            // Both flashes share one size and alpha; the caster's is lowered by LaunchHeightCells
            // - ArrivalHeightCells = 1.3 - 1.2 = 0.1 cells, which puts it 1.2 cells above the
            // caster's feet, level with where the target's sits above the target's feet.
            float flashSize = ManaSwapPhases.Canvas(ManaSwapPhases.FlashContentCellsAt(elapsed), 0.89f);
            float flashAlpha = ManaSwapPhases.FlashAlpha(elapsed);
            // One flash at each end: the caster's at hit height, then the target's.
            _flashCaster.PlaceBillboard(_hand - Vector3.up * (ArcanistShotPhases.LaunchHeightCells - ArcanistShotPhases.ArrivalHeightCells), cam,
                flashSize, flashSize, flashAlpha, 0f);
            _flashTarget.PlaceBillboard(_chest, cam,
                flashSize, flashSize, flashAlpha, 0f);
            // One age shared by all motes; a negative age hides every mote this frame.
            float moteAge = ManaSwapPhases.MoteProgress(elapsed);
            float moteSize = ManaSwapPhases.Canvas(0.10f, 0.97f);
            for (int i = 0; i < _motes.Length; i++)
            {
                if (moteAge < 0f)
                {
                    _motes[i].Hide();
                    continue;
                }
                // Each mote starts at its own fraction of the axis on helix i % 2 and rises by
                // MoteRise; its alpha is 1 - age, full at age 0 and gone at age 1.
                float lineFraction = ManaSwapPhases.MoteLineFraction(i);
                var at = LinePoint(lineFraction)
                    + normal * ManaSwapPhases.HelixOffset(i % 2, lineFraction, strandLength, elapsed)
                    + Vector3.up * ManaSwapPhases.MoteRise(i, moteAge);
                _motes[i].PlaceBillboard(at, cam,
                    moteSize, moteSize, 1f - moteAge, 0f);
            }
            // The aura cards: hidden without a source or once faded out.
            float cardAlpha = ManaSwapPhases.CardAlpha(elapsed);
            if (source == null || cardAlpha <= 0f)
            {
                _cardCaster.Hide();
                _cardTarget.Hide();
                return;
            }
            // The card alpha replaces CardColor's own alpha, with its RGB unchanged.
            var tinted = new Color(CardColor.r, CardColor.g, CardColor.b, cardAlpha);
            // Each card is placed from the event source by entity id: the caster card on the
            // caster and the target card on the target.
            _cardCaster.Place(source, caster, cam, tinted, compensateNoBody: false);
            _cardTarget.Place(source, target, cam, tinted, compensateNoBody: false);
        }
    }
}
