using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>The unit overlays of Sacrificial Fossilize, owned as ONE instance per Petrifying/Stone unit and driven by the presenter's
    /// petrify/stone/end calls:
    /// <para>(a) the stone CRUST — stone_crust.png revealed bottom-up from the feet over the petrify duration. On a natural end it fades
    /// over 0.3 s; on an early end it crumbles over 0.4 s while stone chunks burst from its top.</para>
    /// (b) the cracked RING — crack_ring.png, flat at the unit's feet: 0.7 alpha while stone, fading over 0.4 s when the stone ends.
    /// (c) a stone break burst — six chunks and a dust puff — when the stone is broken by a hit.
    /// Sorting: crust and chunks +5, dust -1, ring -5.</summary>
    public sealed class ArcanistFossilizeUnitVisual
    {
        private const int Sorting = 5;
        private const int RingSorting = -5;
        private const int DustSorting = -1;

        /// <summary>Disposition of the bottom-up crust overlay.</summary>
        public enum CrustMode
        {
            None,
            /// <summary>Petrifying: bottom-up reveal from the feet over the petrify duration.</summary>
            Filling,
            /// <summary>NATURAL end: the crust keeps its current extent and fades to 0 over 0.3 s.</summary>
            Fading,
            /// <summary>Early end: the crust crumbles over 0.4 s while stone chunks burst from its top.</summary>
            Crumbling,
        }

        /// <summary>Disposition of the crack ring.</summary>
        public enum RingMode
        {
            None,
            /// <summary>Stone: 0.7 alpha, no decay.</summary>
            Active,
            /// <summary>Stone END: fades over 0.4 s, then hidden.</summary>
            Fading,
        }

        /// <summary>Disposition of the one-shot chunk burst (crumble → three chunks; break → six chunks + dust puff).</summary>
        public enum EffectMode
        {
            None,
            Break,
            Crumble,
        }

        private struct PendingEnd
        {
            public bool Natural;
            public bool Broken;
        }

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _crust;
        private readonly WarlockVfxLayer _ring;
        private readonly WarlockVfxLayer _dust;
        private readonly WarlockVfxLayer[] _chunks;

        private CrustMode _crustMode = CrustMode.None;
        private float _crustElapsed;
        private float _crustFill;
        private float _crustModeT;

        private RingMode _ringMode = RingMode.None;
        private float _ringT;

        private EffectMode _effect = EffectMode.None;
        private float _effectT;
        private Vector3 _effectOrigin;

        // Deferred ends: an end can be marked with a delay; the delay counts down on the same dt as Advance.
        private float _crustDuration = 5f;
        /// <summary>
        /// A delay below zero means no end is pending; -1 is the idle marker that Idle checks.
        /// </summary>
        private float _pendingPetrifyDelay = -1f;
        private float _pendingStoneDelay = -1f;
        private PendingEnd _pendingPetrify;
        private PendingEnd _pendingStone;

        public CrustMode Crust => _crustMode;
        public RingMode Ring => _ringMode;
        public EffectMode Effect => _effect;

        /// <summary>The visible crust fraction RIGHT NOW (a mid-petrify end reuses the CURRENT height with no snap).</summary>
        public float CrustFillNow => _crustMode == CrustMode.Filling
            ? FossilizePhases.CrustFill(_crustElapsed, _crustDuration)
            : _crustFill;

        public GameObject Root => _root;

        /// <summary>True when no crust, ring, chunk burst or delayed end is active.</summary>
        public bool Idle => _crustMode == CrustMode.None
            && _ringMode == RingMode.None
            && _effect == EffectMode.None
            && _pendingPetrifyDelay < 0f
            && _pendingStoneDelay < 0f;

        public ArcanistFossilizeUnitVisual(Transform parent)
        {
            _root = new GameObject("FossilizeUnitVisual");
            _root.transform.SetParent(parent, false);
            string section = "fossilize";
            Transform t = _root.transform;
            const WarlockVfxLayer.Blend alpha = WarlockVfxLayer.Blend.AlphaOnTop;

            // The crust is the body layer, revealed bottom-up from the feet.
            _crust = WarlockVfxLayer.Create("Crust", t, section, "stone_crust.png", alpha, false, true, Sorting);

            // The ring is FLAT at the unit's feet, below the foot VFX.
            _ring = WarlockVfxLayer.Create("CrackRing", t, section, "crack_ring.png", WarlockVfxLayer.Blend.Alpha, true, false, RingSorting);

            // The break dust puff and the 6 chunk slots (hidden until a burst spawns).
            _dust = WarlockVfxLayer.Create("BreakDust", t, section, "dust_puff.png", WarlockVfxLayer.Blend.Alpha, false, false, DustSorting);
            _chunks = new WarlockVfxLayer[6];
            string[] chunkArts = { "stone_chunk_0.png", "stone_chunk_1.png", "stone_chunk_2.png" };
            for (int i = 0; i < _chunks.Length; i++)
                _chunks[i] = WarlockVfxLayer.Create("Chunk" + i, t, section, chunkArts[i % chunkArts.Length], alpha, false, false, Sorting);
        }

        /// <summary>Starts or synchronizes the petrifying crust. <paramref name="elapsedSeconds"/> lets a late start continue from the
        /// already-filled height.</summary>
        public void BeginPetrifying(float durationSeconds, float elapsedSeconds = 0f)
        {
            _crustMode = CrustMode.Filling;
            // A zero or negative duration falls back to 5 s, so CrustFill is never given a zero
            // divisor.
            _crustDuration = durationSeconds > 0f ? durationSeconds : 5f;
            // A late join starts partway up; a negative elapsed is clamped to a fresh start.
            _crustElapsed = Mathf.Max(0f, elapsedSeconds);
            _crustModeT = 0f;
            // A fresh petrify cancels any delayed petrify end so a stale end cannot cut the new
            // crust short.
            _pendingPetrifyDelay = -1f;
            // Only crumble chunks are dropped; a running Break burst from a broken stone keeps
            // playing.
            if (_effect == EffectMode.Crumble)
                _effect = EffectMode.None; // drop the old crumble chunks.
        }

        /// <summary>STONE upserted: fade any still-filling crust, then start the persistent ring.</summary>
        public void BeginStone()
        {
            // Stone landing while the crust still fills fades it from its current height instead
            // of letting it fill on.
            if (_crustMode == CrustMode.Filling) StartCrustFade();
            // Repeated BeginStone calls while Active keep the ring timer, so an upsert does not
            // restart it.
            if (_ringMode != RingMode.Active)
            {
                _ringMode = RingMode.Active;
                _ringT = 0f;
            }
            // Stone beginning again cancels a delayed stone end.
            _pendingStoneDelay = -1f;
        }

        /// <summary>PETRIFYING ended. A natural end fades the crust; an early end crumbles it from the current fill height.</summary>
        public void EndPetrifying(bool natural, Vector3 bodyCentre, float delaySeconds = 0f)
        {
            if (delaySeconds > 0f)
            {
                // A delayed end is stored and applied later by Advance; a second delayed call
                // replaces the first, keeping only the latest.
                _pendingPetrifyDelay = delaySeconds;
                _pendingPetrify = new PendingEnd { Natural = natural };
                return;
            }
            // Ends with no crust showing, or one already crumbling, are ignored so the crumble is
            // not restarted.
            if (_crustMode != CrustMode.Filling && _crustMode != CrustMode.Fading) return;

            if (natural)
            {
                // A natural end fades the crust from its current fill.
                if (_crustMode == CrustMode.Filling) StartCrustFade();
                return;
            }

            // The fill is frozen before the mode leaves Filling, since CrustFillNow reads the live
            // fill only while Filling.
            _crustFill = CrustFillNow;
            _crustMode = CrustMode.Crumbling;
            _crustModeT = 0f;
            _effect = EffectMode.Crumble;
            _effectT = 0f;
            _effectOrigin = bodyCentre;
        }

        /// <summary>STONE ended. <paramref name="brokenByHit"/> adds the break burst; the ring fades for both endings.</summary>
        public void EndStone(bool brokenByHit, Vector3 bodyCentre, float delaySeconds = 0f)
        {
            if (delaySeconds > 0f)
            {
                _pendingStoneDelay = delaySeconds;
                _pendingStone = new PendingEnd { Broken = brokenByHit };
                return;
            }
            if (_ringMode == RingMode.Active)
            {
                _ringMode = RingMode.Fading;
                _ringT = 0f;
            }
            // A broken stone's burst replaces any running crumble, since one effect slot serves
            // both.
            if (brokenByHit)
            {
                _effect = EffectMode.Break;
                _effectT = 0f;
                _effectOrigin = bodyCentre;
            }
        }

        private void StartCrustFade()
        {
            // Capture first; after the mode switch CrustFillNow would return the stale stored
            // fill.
            _crustFill = CrustFillNow;
            _crustMode = CrustMode.Fading;
            _crustModeT = 0f;
        }

        /// <summary>Advances all timers by <paramref name="dt"/>, applies delayed ends once their delay runs out, then places every layer.</summary>
        public void Advance(float dt, Quaternion cam, Vector3 foot, Vector3 ringPoint, Vector3 bodyCentre)
        {
            // Delayed ends run down on this same clock and are applied once their delay is exhausted.
            if (_pendingPetrifyDelay >= 0f)
            {
                // A pending end fires on the first Advance that takes its delay below zero;
                // clearing the delay before the End call stops it storing itself again.
                _pendingPetrifyDelay -= dt;
                if (_pendingPetrifyDelay < 0f)
                {
                    PendingEnd pending = _pendingPetrify;
                    _pendingPetrifyDelay = -1f;
                    // Called with no delay, so it applies at once instead of scheduling another
                    // wait.
                    EndPetrifying(pending.Natural, bodyCentre);
                }
            }
            if (_pendingStoneDelay >= 0f)
            {
                _pendingStoneDelay -= dt;
                if (_pendingStoneDelay < 0f)
                {
                    PendingEnd pending = _pendingStone;
                    _pendingStoneDelay = -1f;
                    EndStone(pending.Broken, bodyCentre);
                }
            }

            // Filling is measured by _crustElapsed; the other crust modes by _crustModeT.
            if (_crustMode == CrustMode.Filling) _crustElapsed += dt;
            else if (_crustMode != CrustMode.None) _crustModeT += dt;
            if (_ringMode != RingMode.None) _ringT += dt;
            if (_effect != EffectMode.None) _effectT += dt;

            // Crust fade, crumble and ring fade end after fixed 0.3, 0.4 and 0.4 s, matching the
            // enum docs.
            if (_crustMode == CrustMode.Fading && _crustModeT >= 0.3f) _crustMode = CrustMode.None;
            if (_crustMode == CrustMode.Crumbling && _crustModeT >= 0.4f) _crustMode = CrustMode.None;
            if (_ringMode == RingMode.Fading && _ringT >= 0.4f) _ringMode = RingMode.None;
            // Chunk life depends on the kind: crumble and break can last different times.
            if (_effect != EffectMode.None && _effectT >= FossilizePhases.ChunkSeconds(_effect == EffectMode.Crumble)) _effect = EffectMode.None;

            PlaceCrust(cam, foot);
            PlaceRing(ringPoint);
            PlaceEffect(cam, bodyCentre, foot);
        }

        /// <summary>Destroys the cropped crust sprites this instance created, then our own root.</summary>
        public void Destroy()
        {
            // The cropped crust sprites are owned here and are not children of the root, so
            // destroying the root would leave them behind.
            if (_crustSteps != null)
            {
                foreach (Sprite sprite in _crustSteps)
                {
                    if (sprite != null)
                    {
                        if (Application.isPlaying) Object.Destroy(sprite);
                        else Object.DestroyImmediate(sprite);
                    }
                }
                _crustSteps = null;
            }
            if (_root == null) return;
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }

        private void PlaceCrust(Quaternion cam, Vector3 foot)
        {
            float a;
            float fill;
            switch (_crustMode)
            {
                case CrustMode.Filling:
                    a = FossilizePhases.CrustFillingAlpha;
                    fill = FossilizePhases.CrustFill(_crustElapsed, _crustDuration);
                    break;
                case CrustMode.Fading:
                    a = FossilizePhases.CrustFadeAlpha(_crustModeT);
                    fill = _crustFill;
                    break;
                case CrustMode.Crumbling:
                    a = FossilizePhases.CrustCrumbleAlpha(_crustModeT);
                    fill = _crustFill;
                    break;
                default:
                    _crust.Hide();
                    return;
            }

            // CrustStep maps fill to one of 24 precut crops; step is read as 1-based below.
            int step = FossilizePhases.CrustStep(fill);
            if (_crust.Procedural)
            {
                _crust.PlaceBillboard(foot, cam, 1.2f, FossilizePhases.CrustVisibleHeightCells(fill), a);
                return;
            }
            EnsureCrustSteps();
            // Swapping precut sprites instead of scaling keeps the bottom-pivoted crust from
            // stretching.
            if (_crustSteps != null) _crust.Renderer.sprite = _crustSteps[step - 1];
            var s = FossilizePhases.CrustLocalScale;
            _crust.PlaceBillboard(foot, cam, s.x, s.y, a);
        }

        private Sprite[] _crustSteps;

        private void EnsureCrustSteps()
        {
            // Crops are built once, from the renderer's first sprite; with no sprite or texture
            // they are never built and the renderer keeps its sprite.
            if (_crustSteps != null || _crust.Renderer == null || _crust.Renderer.sprite == null) return;
            var original = _crust.Renderer.sprite;
            var tex = original.texture;
            if (tex == null) return;
            var rect = original.rect;
            float ppu = original.pixelsPerUnit;
            _crustSteps = new Sprite[24];
            for (int step = 1; step <= 24; step++)
            {
                // Rows are clamped to the source height so a crop never reads past the sprite
                // rect.
                int rows = Mathf.Min(FossilizePhases.CrustCropRows(step), Mathf.RoundToInt(rect.height));
                // Pivot (0.5, 0) anchors each crop at its bottom edge, so it grows upward from the
                // feet.
                _crustSteps[step - 1] = Sprite.Create(tex, new Rect(rect.x, rect.y, rect.width, rows), new Vector2(0.5f, 0f), ppu);
                _crustSteps[step - 1].name = "FossilizeCrust" + step;
            }
        }

        private void PlaceRing(Vector3 ringPoint)
        {
            if (_ringMode == RingMode.None) { _ring.Hide(); return; }
            // While Active the ring holds 0.7; only Fading uses the time curve.
            float a = _ringMode == RingMode.Active ? 0.7f : FossilizePhases.RingAlphaAt(_ringT);
            _ring.PlaceFlat(ringPoint, FossilizePhases.Canvas(1.2f, 0.984f), a);
        }

        private void PlaceEffect(Quaternion cam, Vector3 bodyCentre, Vector3 foot)
        {
            if (_effect == EffectMode.None)
            {
                for (int i = 0; i < _chunks.Length; i++) _chunks[i].Hide();
                _dust.Hide();
                return;
            }

            bool crumble = _effect == EffectMode.Crumble;
            // All six slots exist; crumble shows three and hides the rest, break shows all six.
            int count = crumble ? 3 : 6;
            // Crumble chunks burst from half the crust's visible height; break chunks from the recorded body centre.
            Vector3 origin = crumble
                ? foot + Vector3.up * (0.5f * FossilizePhases.CrustVisibleHeightCells(_crustFill))
                : _effectOrigin;
            Vector3 right = cam * Vector3.right;

            // Crumble chunks are three quarters of break size, 0.15 against 0.2 before Canvas.
            float chunkScale = FossilizePhases.Canvas(0.2f * (crumble ? 0.75f : 1f), 0.78f);
            float alpha = FossilizePhases.ChunkAlpha(_effectT, crumble);
            for (int i = 0; i < _chunks.Length; i++)
            {
                if (i >= count) { _chunks[i].Hide(); continue; }
                Vector2 off = FossilizePhases.ChunkOffset(i, count, _effectT, crumble);
                _chunks[i].PlaceBillboard(origin + right * off.x + Vector3.up * off.y, cam, chunkScale, chunkScale, alpha, i * 53f + _effectT * 150f);
            }

            if (crumble)
            {
                // Only a break raises the dust puff; a crumble hides it.
                _dust.Hide();
                return;
            }

            // The break dust puff rises at the feet.
            float ds = FossilizePhases.Canvas(FossilizePhases.DustContentCellsAt(_effectT), 0.89f);
            _dust.PlaceBillboard(foot + Vector3.up * (0.4f * ds), cam, ds, ds, FossilizePhases.DustAlpha(_effectT));
        }
    }
}
