using System.Collections.Generic;
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// A frozen, tinted echo of a unit's rig pose: one instance holds a cloned copy of a
    /// unit's rig (or of its body renderer), captured at the instant it is spawned, and fades
    /// it from the tint's from-alpha to fully transparent over its lifetime, then destroys
    /// itself. Each renderer's colour is blended from its own base colour toward the tint,
    /// so the echo keeps the unit's sprites, materials and sorting.
    /// </summary>
    public sealed class UnitRigGhost : MonoBehaviour
    {
        private SpriteRenderer[] _renderers = new SpriteRenderer[0];
        private Color[] _baseColors = new Color[0];
        private float _elapsed;
        private Color _tint = Color.white;
        private float _alphaFrom = 1f;
        private float _seconds = 0.5f;

        /// <summary>
        /// Clones the live rig's visible root, detaches the copy and places it at
        /// <paramref name="worldPoint"/>, drops its Animators and behaviours (the echo holds
        /// the captured pose frozen), and returns the driving instance. Null when the rig has
        /// no visible body yet.
        /// </summary>
        public static UnitRigGhost Spawn(
            WarlockCharacterRigController rig,
            Vector3 worldPoint,
            Color tint,
            float alphaFrom,
            float seconds)
        {
            if (rig == null || !rig.TryGetVisibleRig(out Transform root, out _) || root == null)
            {
                return null;
            }
            // The clone is made under the source's parent so it keeps its local transforms while
            // the components are stripped.
            var clone = Object.Instantiate(root.gameObject, root.parent);
            clone.name = "UnitRigGhost";
            clone.SetActive(true);
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true))
            {
                // DestroyImmediate rather than Destroy: the stripping must finish before the
                // renderers are gathered and tinted in this same frame, or an Animator could
                // overwrite the captured pose.
                Object.DestroyImmediate(animator);
            }
            // This also strips any behaviour of the clone's own type, which is why the ghost
            // component is added only afterwards.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null)
                {
                    Object.DestroyImmediate(behaviour);
                }
            }
            // Detached with world position kept so later moves of the live rig do not carry the
            // echo along.
            clone.transform.SetParent(null, true);
            clone.transform.position = worldPoint;
            var renderers = clone.GetComponentsInChildren<SpriteRenderer>(true);
            var ghost = clone.AddComponent<UnitRigGhost>();
            ghost.Init(renderers, tint, alphaFrom, seconds);
            // The overrides are serialized state on the source's transforms, so the
            // instantiated copy still carries them; resolve them once on the frozen pose.
            WarlockCharacterRigController.ApplyAnchorOverrides(
                clone.transform, renderers, new MaterialPropertyBlock(), 0f);
            // Tint once so the ghost starts at its from-alpha.
            ghost.Apply();
            return ghost;
        }

        /// <summary>
        /// A frozen, tinted copy of a unit's body renderer: sprite, material, colour, flip flags
        /// and sorting come from the source renderer, placed at <paramref name="worldPoint"/>
        /// with the body's rotation and world scale, and fading exactly like <see cref="Spawn"/>.
        /// Null when the body has no sprite.
        /// </summary>
        public static UnitRigGhost SpawnFromRenderer(
            SpriteRenderer body,
            Vector3 worldPoint,
            Color tint,
            float alphaFrom,
            float seconds)
        {
            if (body == null || body.sprite == null)
            {
                return null;
            }
            var clone = new GameObject("UnitRigGhost");
            clone.transform.SetPositionAndRotation(worldPoint, body.transform.rotation);
            // lossyScale brings over the body's world scale, since the clone has no parent to
            // inherit scale from.
            clone.transform.localScale = body.transform.lossyScale;
            var renderer = clone.AddComponent<SpriteRenderer>();
            renderer.sprite = body.sprite;
            renderer.sharedMaterial = body.sharedMaterial;
            renderer.color = body.color;
            renderer.flipX = body.flipX;
            renderer.flipY = body.flipY;
            renderer.sortingLayerID = body.sortingLayerID;
            renderer.sortingOrder = body.sortingOrder;
            var ghost = clone.AddComponent<UnitRigGhost>();
            ghost.Init(new[] { renderer }, tint, alphaFrom, seconds);
            ghost.Apply();
            return ghost;
        }

        private void Init(SpriteRenderer[] renderers, Color tint, float alphaFrom, float seconds)
        {
            _renderers = renderers;
            _baseColors = new Color[renderers.Length];
            for (int i = 0; i < renderers.Length; i++)
            {
                // The base colours are captured once; every later frame blends from these, not
                // from the already-tinted colour, so tinting does not compound.
                _baseColors[i] = renderers[i] != null ? renderers[i].color : Color.white;
            }
            _tint = tint;
            _alphaFrom = alphaFrom;
            _seconds = seconds;
        }

        /// <summary>
        /// Advances the ghost's own clock and re-tints its renderers. Destroys the instance
        /// at end of life.
        /// </summary>
        public void Advance(float dt)
        {
            _elapsed += dt;
            // Once _elapsed reaches _seconds the object is destroyed; with seconds ≤ 0 this
            // happens on the first Advance.
            if (_elapsed >= _seconds)
            {
                if (Application.isPlaying)
                {
                    Destroy(gameObject);
                }
                else
                {
                    DestroyImmediate(gameObject);
                }
                return;
            }
            Apply();
        }

        /// <summary>Count of renderers held.</summary>
        public int PartCount => _renderers.Length;

        /// <summary>Current ghost alpha along the tint's fade.</summary>
        public float Alpha => RigTintMath.FadeAlpha(_alphaFrom, _elapsed, _seconds);

        /// <summary>The held renderers.</summary>
        public IReadOnlyList<SpriteRenderer> Renderers => _renderers;

        private void Apply()
        {
            float alpha = Alpha;
            for (int i = 0; i < _renderers.Length; i++)
            {
                if (_renderers[i] != null)
                {
                    _renderers[i].color = RigTintMath.Ghost(_baseColors[i], _tint, alpha);
                }
            }
        }

        private void Update() => Advance(Time.deltaTime);
    }
}
