/*
 * Builds one bubble layer, TrashTalkPhases.WaveCount wave layers and one mark layer under a single
 * root object, then repositions them all from one elapsed clock. The constructor places everything
 * once at time zero. The caller then calls Advance each frame with the frame time and camera
 * rotation, may call SetTargetFoot whenever the target moves, and calls Destroy once Finished is
 * true. The caster's foot is fixed at construction, but the target's foot and height scale can
 * change, so the waves and the mark follow the target from one frame to the next.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The one-shot Trash Talk shout: a speech bubble pops over the Templar's head, shout waves
    /// fly from the Templar to the target, and the anger mark pops over the target as they land
    /// (larger when the taunt interrupted the target's cast). Timing is
    /// <see cref="TrashTalkPhases"/>; the visual is done after
    /// <see cref="TrashTalkPhases.TotalSeconds"/>.
    /// </summary>
    public sealed class TrashTalkShoutVisual
    {
        /// <summary>
        /// The same sorting value is passed to every layer created here.
        /// </summary>
        private const int Sorting = 6;
        /// <summary>
        /// Heights above the foot, in cells, multiplied by the unit's height scale. That scale is
        /// raised to at least 1 first, so a scale of 0.5 still gives 2.75 cells and a scale of 2
        /// gives 5.5.
        /// </summary>
        private const float HeadCells = 2.75f;
        private const float ChestCells = 1.2f;

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _bubble;
        private readonly WarlockVfxLayer[] _waves = new WarlockVfxLayer[TrashTalkPhases.WaveCount];
        private readonly WarlockVfxLayer _mark;
        private readonly Vector3 _casterFoot;
        private readonly float _casterHeightScale;
        private Vector3 _targetFoot;
        private float _targetHeightScale;
        private float _elapsed;

        public bool Interrupted { get; }
        public float Elapsed => _elapsed;
        /// <summary>
        /// TotalSeconds is 0.1 + 0.3 + 0.75 + 0.25 = 1.4 s.
        /// </summary>
        public bool Finished => _elapsed >= TrashTalkPhases.TotalSeconds;
        public GameObject Root => _root;

        public TrashTalkShoutVisual(Transform parent, Vector3 casterFoot, Vector3 targetFoot, bool interrupted,
            Quaternion cam, float casterHeightScale, float targetHeightScale)
        {
            _root = new GameObject("TrashTalkShoutVisual");
            _root.transform.SetParent(parent, false);
            _casterFoot = casterFoot;
            _targetFoot = targetFoot;
            _casterHeightScale = casterHeightScale;
            _targetHeightScale = targetHeightScale;
            Interrupted = interrupted;
            Transform t = _root.transform;
            const string folder = TemplarVfxArt.TrashTalk.Folder;
            _bubble = WarlockVfxLayer.Create("ShoutBubble", t, folder, TemplarVfxArt.TrashTalk.ShoutBubble,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            for (int i = 0; i < _waves.Length; i++)
            {
                _waves[i] = WarlockVfxLayer.Create("ShoutWave" + i, t, folder, TemplarVfxArt.TrashTalk.ShoutWave,
                    WarlockVfxLayer.Blend.AdditiveOnTop, false, false, Sorting);
            }

            _mark = WarlockVfxLayer.Create("AngerMark", t, folder, TemplarVfxArt.TrashTalk.AngerMark,
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, Sorting);
            // At elapsed 0 the bubble's scale and alpha are 0, every wave's progress is negative,
            // and the mark's scale is 0, so nothing shows before the first Advance.
            Place(cam);
        }

        /// <summary>Follows a moving target; the mark rides its head height.</summary>
        public void SetTargetFoot(Vector3 targetFoot, float targetHeightScale)
        {
            _targetFoot = targetFoot;
            _targetHeightScale = targetHeightScale;
        }

        public void Advance(float dt, Quaternion cam)
        {
            // A negative dt is clamped to 0, so the clock never runs backwards.
            _elapsed += Mathf.Max(0f, dt);
            Place(cam);
        }

        public void Destroy()
        {
            if (_root == null) return;
            // Object.Destroy is not allowed outside play mode, so edit-mode use takes
            // DestroyImmediate. Unity's null check on a destroyed object makes a second call
            // return early.
            if (Application.isPlaying) Object.Destroy(_root);
            else Object.DestroyImmediate(_root);
        }

        private void Place(Quaternion cam)
        {
            float t = _elapsed;
            Vector3 casterHead = _casterFoot + Vector3.up * (HeadCells * Mathf.Max(1f, _casterHeightScale));
            Vector3 targetHead = _targetFoot + Vector3.up * (HeadCells * Mathf.Max(1f, _targetHeightScale));

            // The bubble sits up and to the right of the Templar's head.
            float bubble = TrashTalkPhases.Canvas(0.9f, 0.88f) * TrashTalkPhases.BubbleScale(t);
            // The offset is rotated by the camera, so it is right and up on screen. The bubble's
            // side is about 1.02 cells, growing from 0.6 to 1 of that.
            _bubble.PlaceBillboard(casterHead + cam * new Vector3(0.35f, 0.25f, 0f), cam, bubble, bubble,
                TrashTalkPhases.BubbleAlpha(t), 0f);

            // The waves run chest to chest. The target end is recomputed every frame, so waves in
            // flight track a moving target.
            Vector3 from = _casterFoot + Vector3.up * (ChestCells * Mathf.Max(1f, _casterHeightScale));
            Vector3 to = _targetFoot + Vector3.up * (ChestCells * Mathf.Max(1f, _targetHeightScale));
            // One roll is computed per frame and shared by all waves.
            float roll = SpellboltVolleyLayout.RollDegrees(to - from, cam);
            for (int i = 0; i < _waves.Length; i++)
            {
                // At t = 0.25, wave 0 has p = 0.5 and wave 1 has p ≈ 0.167 (alpha ≈ 0.83, still
                // fading in). Wave 2 has p ≈ −0.17, so it is hidden.
                float p = TrashTalkPhases.WaveProgress(i, t);
                float alpha = TrashTalkPhases.WaveAlpha(p);
                if (alpha <= 0f)
                {
                    _waves[i].Hide();
                    continue;
                }

                // The base side of about 0.82 cells widens from 0.5 to 1.1 times that over the
                // flight.
                float side = TrashTalkPhases.Canvas(0.7f, 0.85f) * TrashTalkPhases.WaveScale(p);
                _waves[i].PlaceBillboard(Vector3.Lerp(from, to, p), cam, side, side, alpha, roll);
            }

            float since = TrashTalkPhases.SinceArrival(t);
            // The mark's clock starts at t = 0.4, when the first wave lands. An interrupted cast
            // scales the mark by 1.25, so its overshoot peaks at 1.5 instead of 1.2.
            float markScale = TrashTalkPhases.MarkScale(since) * (Interrupted ? TrashTalkPhases.InterruptedMarkGain : 1f);
            float mark = TrashTalkPhases.Canvas(0.8f, 0.86f) * markScale;
            // Alpha is forced to 0 while the scale is 0, that is, before arrival. The bob (±0.05
            // cells) begins 0.25 s after landing. The fade runs from t = 1.15 to 1.4, ending with
            // Finished.
            _mark.PlaceBillboard(targetHead + Vector3.up * TrashTalkPhases.Bob(since), cam, mark, mark,
                markScale > 0f ? TrashTalkPhases.TargetMarkAlpha(t) : 0f, 0f);
        }
    }
}
