using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Swaps the renderer's sprite between its drawn-direction version and
    // the pre-flipped mirror-direction version, depending on whether the
    // transform is mirrored (negative lossy x scale).
    [DefaultExecutionOrder(1001)]
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class FrameClipMirrorSprites : MonoBehaviour
    {
        [Tooltip("Drawn-direction sprites of every clip.")]
        public Sprite[] drawn;
        [Tooltip("Same order: the pre-flipped sprites of the mirror direction.")]
        public Sprite[] mirrored;

        SpriteRenderer _sr;
        Dictionary<Sprite, Sprite> _toMirror, _toDrawn;

        // Build the lookup at load time so the first frame already swaps.
        void Awake()
        {
            Init();
        }

        void Init()
        {
            // Built once; later changes to the arrays are not picked up.
            if (_toMirror != null) return;
            _sr = GetComponent<SpriteRenderer>();
            _toMirror = new Dictionary<Sprite, Sprite>();
            _toDrawn = new Dictionary<Sprite, Sprite>();
            // The two arrays must line up index for index; mirrored has to be at least as long as
            // drawn.
            for (int i = 0; i < drawn.Length; i++)
            {
                _toMirror[drawn[i]] = mirrored[i];
                _toDrawn[mirrored[i]] = drawn[i];
            }
        }

        // DefaultExecutionOrder 1001: after the clip's sprite has been set.
        void LateUpdate()
        {
            Refresh();
        }

        // Public: callers may swap independently of this own LateUpdate.
        public void Refresh()
        {
            Init();
            var sp = _sr.sprite;
            // A null sprite has no counterpart, so there is nothing to swap.
            if (sp == null) return;
            // The mirror test is the transform's own scale, not the
            // renderer's flip setting.
            if (transform.lossyScale.x < 0f)
            {
                Sprite m;
                // Sprites not in the table stay as they are, so unrelated clips are untouched.
                if (_toMirror.TryGetValue(sp, out m)) _sr.sprite = m;
            }
            else
            {
                Sprite d;
                // Mapping back when unmirrored undoes an earlier swap on the same renderer.
                if (_toDrawn.TryGetValue(sp, out d)) _sr.sprite = d;
            }
        }
    }
}
