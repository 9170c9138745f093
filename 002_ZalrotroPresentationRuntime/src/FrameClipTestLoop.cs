using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Zalrotro.Presentation.Runtime
{
    // Test-scene controller holding one instance of each drawn-direction
    // rig. It cycles through all eight directions (the other three are the
    // drawn ones mirrored by scale), playing one cast pass per direction.
    public sealed class FrameClipTestLoop : MonoBehaviour
    {
        [Tooltip("The 5 drawn directions S,SW,W,NW,N: frame-clip prefabs.")]
        public GameObject[] framePrefabs;
        [Tooltip("The same 5 base prefabs (the BEFORE).")]
        public GameObject[] basePrefabs;
        // Camera the rigs face.
        public Camera view;
        // Spawn the base rigs instead of the frame-clip ones.
        public bool useBase;
        // Hold-then-release timing instead of a single release phase.
        public bool legacyFlow;
        // Clip seconds of the spell at animator speed 1.
        public float clipSeconds = 0.8333f;
        public const float LeadSeconds = 0.4f;
        public const float TailSeconds = 0.4f;
        // Release time kept past the clip before the pass drops to idle.
        public const float ActionExtraSeconds = 0.1f;

        public static float PassSeconds(float clipSeconds)
        {
            // With the defaults: 0.4 + 0.8333 + 0.1 + 0.4 = 1.7333 s per direction.
            return LeadSeconds + clipSeconds + ActionExtraSeconds + TailSeconds;
        }

        public const float LegacyHoldSeconds = 0.6f;

        public static WarlockCastingVisualState StateAt(float t, float clipSeconds, bool legacy = false)
        {
            if (t < LeadSeconds) return WarlockCastingVisualState.None;
            if (legacy)
            {
                // The legacy flow uses fixed times: hold from 0.4 to 1.0 s, release until 1.25 s,
                // and ignores clipSeconds.
                if (t < 1.0f) return WarlockCastingVisualState.CastHold;
                return t < 1.25f ? WarlockCastingVisualState.CastRelease : WarlockCastingVisualState.None;
            }
            // Release lasts for the clip plus the extra time, then idle for the tail; with the
            // defaults that is 0.4 to 1.3333 s.
            return t < LeadSeconds + clipSeconds + ActionExtraSeconds ? WarlockCastingVisualState.CastRelease : WarlockCastingVisualState.None;
        }

        readonly WarlockRigHandle[] _rigs = new WarlockRigHandle[5];
        readonly Dictionary<Animator, WarlockCastingVisualState> _last
            = new Dictionary<Animator, WarlockCastingVisualState>();
        MaterialPropertyBlock _block;
        int _shown = -1;
        float _t0;
        void Start()
        {
            // The command-line flag forces the base rigs even if the field was left off.
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-animFramesBase") >= 0) useBase = true;
            // The base rigs always run the legacy hold-release flow.
            if (useBase) legacyFlow = true;
            Build(useBase ? basePrefabs : framePrefabs);
            _t0 = Time.time;
        }

        // 8 directions: 5 drawn, the other three mirrored by -scale.x.
        public static readonly string[] Dir8 = { "S", "SW", "W", "NW", "N", "NE", "E", "SE" };

        // One inactive instance of each of the 5 drawn-direction prefabs.
        public void Build(GameObject[] prefabs)
        {
            _block = new MaterialPropertyBlock();
            // Expects at least five prefabs, in the order S, SW, W, NW, N.
            for (int d = 0; d < 5; d++)
            {
                var go = Instantiate(prefabs[d], transform);
                go.name = Dir8[d];
                var animator = go.GetComponent<Animator>();
                // AlwaysAnimate keeps inactive or off-screen rigs from freezing their pose.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _rigs[d] = new WarlockRigHandle
                {
                    root = go.transform,
                    animator = animator,
                    renderers = go.GetComponentsInChildren<SpriteRenderer>(true)
                };
                go.SetActive(false);
            }
        }

        // Destroy the current rigs immediately and build the given prefabs
        // in their place.
        public void Rebuild(GameObject[] prefabs)
        {
            for (int i = 0; i < _rigs.Length; i++)
            {
                var rig = _rigs[i];
                if (rig == null) continue;
                // Destroyed immediately, so Build can reuse the names without the old rigs
                // lingering until frame end.
                DestroyImmediate(rig.root.gameObject);
            }
            // The cached states belonged to the destroyed animators.
            _last.Clear();
            Build(prefabs);
        }

        // Rig for a canonical direction (mirrored directions share the
        // drawn rig).
        public WarlockRigHandle Rig(int d)
        {
            return _rigs[WarlockRigConstants.CanonicalDrawnDirection(d)];
        }

        // Show rig d: its feet on `ground`, facing the camera, mirrored for
        // the mirrored directions.
        public void Show(int d, Vector3 ground)
        {
            for (int i = 0; i < _rigs.Length; i++)
                _rigs[i].root.gameObject.SetActive(false);
            var rig = Rig(d);
            rig.root.gameObject.SetActive(true);
            rig.root.position = ground;
            rig.root.rotation = view.transform.rotation;
            // Mirroring comes from the root's negative x scale, which FrameClipMirrorSprites
            // detects through lossyScale.
            rig.root.localScale = WarlockRigConstants.IsMirroredDirection(d)
                ? new Vector3(-1f, 1f, 1f) : Vector3.one;
            // Rebind first, then start from the Idle state's first frame.
            rig.animator.Rebind();
            rig.animator.SetBool("Idle", true);
            rig.animator.Play("Idle", 0, 0f);
            // A zero-length update applies the Idle pose right away, before this frame renders.
            rig.animator.Update(0f);
            // Dropped from the cache so the driver re-applies the state instead of seeing it as
            // unchanged.
            _last.Remove(rig.animator);
            WarlockRigPoseAnimatorDriver.Apply(rig.animator, WarlockCastingVisualState.None, true, _last);
            _shown = d;
        }

        public void Drive(float t)
        {
            WarlockRigPoseAnimatorDriver.Apply(Rig(_shown).animator, StateAt(t, clipSeconds, legacyFlow), true, _last);
        }

        // Drives the shown rig from outside: idle bool, cast state and
        // animator speed.
        public void DriveState(WarlockCastingVisualState state, bool idle, float animSpeed, bool restartHurt = false,
            WarlockAttackTransition? attack = null)
        {
            var rig = Rig(_shown);
            rig.animator.SetBool("Idle", idle);
            WarlockRigPoseAnimatorDriver.Apply(rig.animator, state, idle, _last, restartHurt, attack);
            rig.animator.speed = animSpeed;
        }

        // Plays the given state at speed 1, restarting it when `first`.
        public void PlayFlash(string stateName, bool first)
        {
            var rig = Rig(_shown);
            rig.animator.SetBool("Idle", true);
            // Marked as release in the cache, so the next Apply sees a change from this state.
            _last[rig.animator] = WarlockCastingVisualState.CastRelease;
            rig.animator.speed = 1f;
            if (first)
                rig.animator.Play(stateName, 0, 0f);
        }

        // Length of the shown rig's walk clip.
        public float WalkLength()
        {
            // Throws if the controller has no clip whose name starts with "Walk".
            return Rig(_shown).animator.runtimeAnimatorController.animationClips
                .First(c => c.name.StartsWith("Walk")).length;
        }

        // Re-applies the shown rig's anchor overrides after animation.
        public void ApplyAnchors()
        {
            var rig = Rig(_shown);
            WarlockRigDebugController.ApplyAnchorOverrides(rig.root, rig.renderers, _block, 0f);
        }

        void Update()
        {
            // Skipped until Build has run.
            if (_rigs[0] == null) return;
            float period = PassSeconds(clipSeconds);
            float e = Time.time - _t0;
            // Each pass shows one direction: e / period picks the pass, and modulo 8 wraps S back
            // round after SE.
            int cur = (int)(e / period) % Dir8.Length;
            if (cur != _shown) Show(cur, transform.position);
            Drive(e % period);
        }

        void LateUpdate()
        {
            // Runs after animation, so the overrides win over animated anchors.
            if (_shown >= 0) ApplyAnchors();
        }
    }
}
