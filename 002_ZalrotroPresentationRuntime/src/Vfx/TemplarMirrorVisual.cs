/*
 * Drives one mirrored unit's gold card and glint billboard. Each frame the owner calls Advance and
 * then Apply; Apply feeds _age to TemplarAuraPhases for the breathing card alpha and the glint
 * pops, and scales both by Envelope.Level. BeginEnd starts the fade-out; once Finished is true,
 * Destroy frees the root.
 */
using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The mirror visual: the gold card and its glints, driven by its own
    /// TemplarAuraEnvelope (mirror delay, fade-in and fade-out). One
    /// instance per mirrored unit.
    /// </summary>
    public sealed class TemplarMirrorVisual
    {
        private readonly GameObject _root;
        private readonly UnitAuraCard _card;
        private readonly WarlockVfxLayer _glint;
        /// <summary>
        /// The visual's own timeline, separate from the envelope; Restart resets only the envelope,
        /// so the card's breathing and the glint pops keep their phase.
        /// </summary>
        private float _age;

        public TemplarAuraEnvelope Envelope { get; }

        public bool Ending => Envelope.Ending;

        public bool Finished => Envelope.Finished;

        public GameObject Root => _root;

        /// <summary>Last composed card and glint alphas.</summary>
        public float LastCardAlpha { get; private set; }
        public float LastGlintAlpha { get; private set; }
        public float Age => _age;

        public TemplarMirrorVisual(Transform parent, EntityId id, bool startFull)
        {
            Envelope = new TemplarAuraEnvelope(
                TemplarAuraPhases.MirrorDelay,
                TemplarAuraPhases.MirrorFadeIn,
                TemplarAuraPhases.FadeOutSeconds,
                startFull);
            _root = new GameObject("TemplarMirror_" + id.Value);
            _root.transform.SetParent(parent, false);
            _card = new UnitAuraCard(_root.transform, "MirrorCard", TemplarAuraPhases.MirrorCardColor);
            _glint = WarlockVfxLayer.Create("MirrorGlint", _root.transform, "mirror-shield", "mirror_glint.png",
                WarlockVfxLayer.Blend.AdditiveOnTop, false, false, 5, 0f);
            if (startFull)
            {
                // Already open: the timeline starts at the envelope's age.
                _age = Envelope.Age;
            }
        }

        public void Advance(float dt)
        {
            _age += dt;
            Envelope.Advance(dt);
        }

        public void BeginEnd() => Envelope.BeginEnd();

        public void Restart() => Envelope.Restart();

        public void Apply(IVfxEventSource source, EntityId id, Quaternion camRotation)
        {
            // Both alphas are multiplied by level, so at level 0 the card is fully transparent and
            // the glint is hidden.
            float level = Envelope.Level;
            LastCardAlpha = TemplarAuraPhases.MirrorCardAlpha(_age) * level;
            Color card = TemplarAuraPhases.MirrorCardColor;
            _card.Place(source, id, camRotation, new Color(card.r, card.g, card.b, LastCardAlpha), true);

            // GlintAlpha is zero before MirrorDelay (0.65 s) and outside each 0.25 s pop of the
            // 1.8 s period, so the else branch hides the glint most of the time.
            LastGlintAlpha = TemplarAuraPhases.GlintAlpha(_age, id) * level;
            if (LastGlintAlpha > 0f)
            {
                Vector3 ground = TemplarAuraAnchor.GroundOf(source, id);
                float spinRadians = camRotation.eulerAngles.y;
                // The jitter is keyed on the pop index, so the spot holds still during one pop and
                // jumps to a new hashed offset on the next.
                Vector2 jitter = TemplarAuraPhases.GlintJitter(id, TemplarAuraPhases.GlintPopIndex(_age, id));
                Vector3 center = CameraSpaceAnchor.Offset(ground, spinRadians, -0.35f + jitter.x, 0.9f + jitter.y);
                // GlintScale grows from 0.7 to 1 over the first 0.15 s of a pop, so size grows
                // from 0.4375 to 0.625.
                float size = 0.5f * TemplarAuraPhases.GlintScale(_age, id) / 0.8f;
                _glint.PlaceBillboard(center, camRotation, size, size, LastGlintAlpha, 0f);
                TemplarAuraAnchor.Tint(_glint, new Color(1f, 0.92f, 0.62f, 1f));
            }
            else
            {
                _glint.Hide();
            }
        }

        public void Destroy()
        {
            if (_root == null)
            {
                return;
            }
            // Destroy is deferred to the end of the frame in play mode; edit mode has no frame
            // loop and needs DestroyImmediate.
            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(_root);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(_root);
            }
        }
    }
}
