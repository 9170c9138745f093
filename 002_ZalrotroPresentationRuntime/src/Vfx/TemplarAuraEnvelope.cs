using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The strength envelope of a lasting Templar aura: dark for <c>delay</c> seconds, a linear
    /// fade-in over <c>fadeIn</c>, full while the status holds, and a fade-out over
    /// <c>fadeOut</c> from whatever level it had when <see cref="BeginEnd"/> was called. A
    /// <see cref="Restart"/> during the fade-out climbs back from the current level without
    /// replaying the delay.
    /// </summary>
    public sealed class TemplarAuraEnvelope
    {
        private readonly float _delay;
        private readonly float _fadeIn;
        private readonly float _fadeOut;
        private float _endAge;
        private float _endFrom;

        /// <param name="startFull">Starts already open: the age is set past the delay and fade-in.</param>
        public TemplarAuraEnvelope(float delay, float fadeIn, float fadeOut, bool startFull)
        {
            _delay = Mathf.Max(0f, delay);
            _fadeIn = Mathf.Max(0f, fadeIn);
            _fadeOut = Mathf.Max(0f, fadeOut);
            Age = startFull ? _delay + _fadeIn : 0f;
        }

        /// <summary>Seconds since the envelope started (past the delay and fade-in for a full start).</summary>
        public float Age { get; private set; }

        public bool Ending { get; private set; }

        /// <summary>The fade-out has run its course.</summary>
        public bool Finished => Ending && _endAge >= _fadeOut;

        /// <summary>Current strength, 0..1.</summary>
        public float Level
        {
            get
            {
                float open = OpenLevel(Age);
                if (!Ending)
                {
                    return open;
                }

                float end = _fadeOut > 0f ? 1f - Mathf.Clamp01(_endAge / _fadeOut) : 0f;
                return _endFrom * end;
            }
        }

        public void Advance(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }

            Age += dt;
            if (Ending)
            {
                _endAge += dt;
            }
        }

        /// <summary>Starts the fade-out from the current level; ignored while already ending.</summary>
        public void BeginEnd()
        {
            if (Ending)
            {
                return;
            }

            _endFrom = Level;
            Ending = true;
            _endAge = 0f;
        }

        /// <summary>Cancels a fade-out: the fade-in resumes from the level the aura had reached.</summary>
        public void Restart()
        {
            if (!Ending)
            {
                return;
            }

            float level = Level;
            Ending = false;
            _endAge = 0f;
            Age = _delay + level * _fadeIn;
        }

        private float OpenLevel(float age)
        {
            if (age < _delay)
            {
                return 0f;
            }

            return _fadeIn > 0f ? Mathf.Clamp01((age - _delay) / _fadeIn) : 1f;
        }
    }
}
