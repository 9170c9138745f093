using Zalrotro.Simulation;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The Provoke (angry) emote presentation for a CARRIED EMOTE. Unlike the one-shot combat
    /// card/mark (<see cref="CombatCardVisual"/>), an emote-action cast does NOT emit a one-shot,
    /// so this is driven straight off the held <c>CastVisualState</c>, lasting until the state
    /// clears, with its own fade.
    ///
    /// Phases: fade-in + bob + a flare → steady → a 0.25s recede, read from the shared phase
    /// registry (`TrashTalkPhases`). Lasting, no explicit expiry -- dismissed only by the state
    /// itself clearing.
    /// </summary>
    public sealed class AngerMarkVisual
    {
        public enum Mode
        {
            None,
            Lasting,
            Fading
        }

        public Mode CurrentMode => _mode;
        public bool Idle => _mode == Mode.None;
        public float SinceOn => _sinceOn;
        public GameObject Root => _root;
        public SpriteRenderer MarkRenderer => _mark.Renderer;
        public SpriteRenderer CardRenderer => _card.Renderer;

        private static readonly Color FlareRed = new Color(0.9f, 0.1f, 0.10f, 1f);

        private readonly GameObject _root;
        private readonly WarlockVfxLayer _mark;
        private readonly UnitAuraCard _card;
        private Mode _mode;
        private float _sinceOn;
        private float _sinceOff;
        private bool _flare;

        /// <summary>
        /// Spawns its own root parented under <paramref name="parent"/> (so it tracks a moving
        /// entity presenter for free) with a mark + red aura legibility card. Hidden until
        /// first begun.
        /// </summary>
        public AngerMarkVisual(Transform parent)
        {
            _root = new GameObject("AngerMarkVisual");
            _root.transform.SetParent(parent, false);
            _mark = WarlockVfxLayer.Create("AngerMark", _root.transform, "trash-talk", "anger_mark.png",
                WarlockVfxLayer.Blend.AlphaOnTop, false, false, 6, 0f);
            _card = new UnitAuraCard(_root.transform, "AngerCard", FlareRed);
        }

        /// <summary>
        /// Starts (or reuses) the lasting anger mark. A non-zero <paramref name="sinceOn"/> seeds
        /// the appearance phase directly (and skips the flare), so a mid-phase start shows the
        /// visual earned at that instant instead of resetting to its first frame.
        /// </summary>
        public void Begin(float sinceOn = 0f)
        {
            // Begin while already lasting keeps the running phase and flare; from Fading it
            // restarts into Lasting with the given seed.
            if (_mode == Mode.Lasting)
            {
                return;
            }

            _mode = Mode.Lasting;
            _sinceOn = sinceOn;
            _sinceOff = 0f;
            // Only a start at zero or below gets the flare, so a seeded mid-phase start never
            // flashes.
            _flare = sinceOn <= 0f;
        }

        /// <summary>Starts the 0.25s recede path for the still-visible mark.</summary>
        public void End()
        {
            // End is ignored when idle or already fading, so repeated calls do not restart the
            // 0.25s recede.
            if (_mode != Mode.Lasting)
            {
                return;
            }

            _mode = Mode.Fading;
            _sinceOff = 0f;
        }

        public void Advance(
            float dt,
            Quaternion cam,
            Vector3 foot,
            IVfxEventSource source,
            EntityId id,
            float heightScale = 1f)
        {
            if (_mode == Mode.None)
            {
                return;
            }

            if (_mode == Mode.Lasting)
            {
                _sinceOn += dt;
            }
            else
            {
                _sinceOff += dt;
                // The recede lasts 0.25s; at that point the mark and card are hidden and the mode
                // returns to None.
                if (_sinceOff >= 0.25f)
                {
                    Stop();
                    return;
                }
            }

            // While fading, the scale reads at least 0.251s into the appearance, so ending during
            // fade-in does not shrink the mark back toward its first frames.
            var markScale = _mode == Mode.Lasting
                ? TrashTalkPhases.MarkScale(_sinceOn)
                : TrashTalkPhases.MarkScale(Mathf.Max(_sinceOn, 0.251f));
            var alpha = _mode == Mode.Lasting ? 1f : TrashTalkPhases.OffAlpha(_sinceOff);
            var bob = _mode == Mode.Lasting ? TrashTalkPhases.Bob(_sinceOn) : 0f;
            var size = TrashTalkPhases.Canvas(0.8f, 0.86f) * markScale;
            // Height is 2.75 times heightScale, never less than 2.75, plus the bob; a zero scale
            // also forces alpha to zero.
            _mark.PlaceBillboard(foot + Vector3.up * (2.75f * Mathf.Max(1f, heightScale) + bob), cam, size, size,
                markScale > 0f ? alpha : 0f, 0f);

            var flare = _flare && _mode == Mode.Lasting ? TrashTalkPhases.FlareAlpha(_sinceOn) : 0f;
            // The card needs an event source; without one the flare is skipped and the card
            // hidden.
            if (flare > 0f && source != null)
            {
                _card.Place(source, id, cam, new Color(FlareRed.r, FlareRed.g, FlareRed.b, flare), false);
            }
            else
            {
                _card.Hide();
            }
        }

        public void Stop()
        {
            _mode = Mode.None;
            _mark.Hide();
            _card.Hide();
        }

        public void Destroy()
        {
            // Destroy only removes the root; the visual should not be advanced after it.
            if (_root == null)
            {
                return;
            }

            // Object.Destroy is deferred and only valid in play mode; edit mode, such as editmode
            // tests, needs DestroyImmediate.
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
