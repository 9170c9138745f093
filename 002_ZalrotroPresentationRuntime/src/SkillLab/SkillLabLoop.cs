using System;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// The skill lab's repeat loop: a press resets the bench, waits <see cref="SettleSeconds"/>
    /// so positions settle, then casts. With the loop enabled, a completed cast is followed by a
    /// wait until the caster's skill delay and cooldown are both over and have stayed over for
    /// <see cref="GapSeconds"/>, then the next reset. A failed cast, a refused cast or a disabled
    /// loop stops it. Pure Logic, time-driven by the caller.
    /// </summary>
    public sealed class SkillLabLoop
    {
        public const double DefaultGapSeconds = 6.0;
        public const double DefaultSettleSeconds = 0.3;

        public enum Phase { Idle, Settling, Casting, Waiting }

        private readonly Action _reset;
        private readonly Func<bool> _cast;
        private double _phaseSince;
        /// <summary>
        /// -1 means the timers have not been continuously clear since entering Waiting.
        /// </summary>
        private double _readySince = -1;

        public double GapSeconds = DefaultGapSeconds;
        public double SettleSeconds = DefaultSettleSeconds;

        public SkillLabLoop(Action reset, Func<bool> cast)
        {
            _reset = reset;
            _cast = cast;
        }

        public Phase Current { get; private set; }
        public bool LoopEnabled { get; private set; }
        public int CastCount { get; private set; }
        public bool Running => Current != Phase.Idle;

        /// <summary>Start one cast (or a loop of them) from a fresh reset.</summary>
        public void Press(double now, bool loop)
        {
            LoopEnabled = loop;
            BeginReset(now);
        }

        /// <summary>Turning the loop on while idle starts it; turning it off stops any iteration
        /// that has not cast yet, and lets a running cast finish.</summary>
        public void SetLoop(bool on, double now)
        {
            if (on)
            {
                LoopEnabled = true;
                if (Current == Phase.Idle) BeginReset(now);
            }
            else
            {
                LoopEnabled = false;
                // A cast already in flight is left to finish; OnCastFinished then stops it because
                // the loop is off.
                if (Current == Phase.Waiting || Current == Phase.Settling)
                    Current = Phase.Idle;
            }
        }

        public void Stop()
        {
            LoopEnabled = false;
            Current = Phase.Idle;
        }

        public void OnCastFinished(double now, bool success)
        {
            // Results arriving while not Casting, e.g. after Stop, are ignored.
            if (Current != Phase.Casting) return;
            if (!success || !LoopEnabled)
            {
                Stop();
                return;
            }
            Current = Phase.Waiting;
            _phaseSince = now;
            _readySince = -1;
        }

        /// <summary>Advance the loop one frame: <paramref name="now"/> is a monotonic real-time
        /// clock, <paramref name="skillDelayMs"/> and <paramref name="cooldownMs"/> the caster's
        /// live remaining timers.</summary>
        public void Tick(double now, double skillDelayMs, double cooldownMs)
        {
            switch (Current)
            {
                case Phase.Settling:
                    if (now - _phaseSince < SettleSeconds) return;
                    // Counted before the cast, so refused casts are counted too.
                    CastCount++;
                    Current = Phase.Casting;
                    _phaseSince = now;
                    // A cast refused at issue stops everything; no result will arrive to end
                    // Casting.
                    if (!_cast()) Stop();
                    break;
                case Phase.Waiting:
                    if (skillDelayMs > 0 || cooldownMs > 0)
                    {
                        // Any nonzero timer restarts the gap, so GapSeconds (default 6 s) is
                        // measured from the moment both reach zero.
                        _readySince = -1;
                        return;
                    }
                    if (_readySince < 0) _readySince = now;
                    if (now - _readySince >= GapSeconds) BeginReset(now);
                    break;
            }
        }

        private void BeginReset(double now)
        {
            _reset();
            Current = Phase.Settling;
            _phaseSince = now;
            _readySince = -1;
        }
    }
}
