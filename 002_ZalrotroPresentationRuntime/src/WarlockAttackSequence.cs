using System;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The attack-sequence blend ladder (windup -> strike -> recover) of a swing.
    /// No engine calls here, so it is unit-testable in EditMode.
    /// </summary>
    public readonly struct WarlockAttackTransition
    {
        public readonly float WindupSeconds;
        public readonly float StrikeSeconds;
        public readonly float RecoverSeconds;
        public readonly float StrikeStartFraction;

        public WarlockAttackTransition(
            float windupSeconds, float strikeSeconds, float recoverSeconds,
            float strikeStartFraction = 0f)
        {
            WindupSeconds = windupSeconds;
            StrikeSeconds = strikeSeconds;
            RecoverSeconds = recoverSeconds;
            StrikeStartFraction = strikeStartFraction;
        }

        /// <summary>The nominal ladder, unscaled.</summary>
        public static WarlockAttackTransition Nominal
        {
            // Holds are not part of this ladder.
            get { return new WarlockAttackTransition(WarlockAttackTiming.WindupBlendSeconds, WarlockAttackTiming.StrikeBlendSeconds, WarlockAttackTiming.RecoverBlendSeconds); }
        }
    }

    /// <summary>Swing blend and hold timings: the windup, the strike, then the recovery.</summary>
    public static class WarlockAttackTiming
    {
        public const float WindupBlendSeconds = 0.16f;
        public const float WindupHoldSeconds = 0.06f;
        public const float StrikeBlendSeconds = 0.08f;
        public const float StrikeHoldSeconds = 0.12f;
        public const float RecoverBlendSeconds = 0.16f;

        /// <summary>The strike blend used when the strike was not predicted.</summary>
        public const float UnpredictedStrikeBlendSeconds = 0.035f;

        /// <summary>How long past its predicted instant a strike prediction stays pending.</summary>
        public const double PredictionGraceSeconds = 0.1;

        /// <summary>The share of the strike interval the whole swing occupies at most.</summary>
        public const double IntervalFillFraction = 0.95;

        /// <summary>The floor that keeps a very fast swing readable.</summary>
        public const double MinScale = 0.12;

        /// <summary>THE DAMAGE INSTANT's offset inside a swing, in seconds at scale 1:
        /// the windup blend, the windup hold and the strike blend.</summary>
        public static double PreStrikeSeconds { get { return WindupBlendSeconds + WindupHoldSeconds + StrikeBlendSeconds; } }

        /// <summary>Everything from the damage instant to swing-end at scale 1: the strike
        /// hold plus the recover blend.</summary>
        public static double PostStrikeSeconds { get { return StrikeHoldSeconds + RecoverBlendSeconds; } }

        /// <summary>
        /// At scale 1 this is 0.30 pre-strike plus 0.28 post-strike, giving 0.58 s.
        /// </summary>
        public static double NominalSwingSeconds { get { return PreStrikeSeconds + PostStrikeSeconds; } }

        /// <summary>
        /// The swing scale for one attack interval: how fast the presentation swings
        /// relative to the nominal ladder above. A swing fills at most
        /// IntervalFillFraction of the interval; the scale is 1.0 when the nominal swing
        /// already fits, and never below MinScale for very fast swings.
        /// </summary>
        public static double ScaleFor(double attackIntervalSeconds)
        {
            // Zero, negative, NaN and infinite intervals all mean no known repeat, so the nominal
            // speed is used.
            if (!(attackIntervalSeconds > 0d) || double.IsInfinity(attackIntervalSeconds))
            {
                return 1.0;
            }

            // For example, a 0.4 s interval gives 0.38 / 0.58 ≈ 0.655. Intervals of about 0.61 s
            // or more clamp to 1, and intervals under about 0.073 s clamp to MinScale.
            var fitted = (attackIntervalSeconds * IntervalFillFraction) / NominalSwingSeconds;
            return Math.Max(MinScale, Math.Min(1.0, fitted));
        }
    }

    /// <summary>
    /// One attacker's swing timing state: the predicted strike and the interval-fit scale.
    /// The presentation PREDICTS the next strike at lastStrikeAt + nextSwingIn, winds up
    /// and strikes on its own there; a damage event arriving inside that predicted swing
    /// counts as predicted. An UNPREDICTED event strikes on its own with the shorter
    /// unpredicted-strike blend.
    /// </summary>
    public sealed class WarlockAttackSwingTracker
    {
        private double _lastStrikeAt = double.NegativeInfinity;
        private bool _lastStrikeWasPredicted;
        private double _nextStrikeAt = double.NaN;
        private double _scale = 1.0;
        private double _strikeLateness;
        private bool _strikeFromPrediction;

        public double LastStrikeAt { get { return _lastStrikeAt; } }

        /// <summary>The predicted strike instant, or NaN with no pending prediction.</summary>
        public double NextPredictedStrikeAt { get { return _nextStrikeAt; } }

        /// <summary>The target of the last confirmed swing.</summary>
        public EntityId? LastTargetId { get; private set; }
        public double Scale { get { return _scale; } }

        /// <summary>This swing's ladder with its blend plateaus scaled, so the visible motion fits the attack interval.</summary>
        public WarlockAttackTransition Transition
        {
            get
            {
                return new WarlockAttackTransition(
                    (float)(WarlockAttackTransition.Nominal.WindupSeconds * _scale),
                    _strikeFromPrediction
                        ? (float)(WarlockAttackTransition.Nominal.StrikeSeconds * _scale - _strikeLateness)
                        : WarlockAttackTiming.UnpredictedStrikeBlendSeconds,
                    (float)(WarlockAttackTransition.Nominal.RecoverSeconds * _scale),
                    _strikeFromPrediction
                        ? (float)(_strikeLateness / (WarlockAttackTransition.Nominal.StrikeSeconds * _scale))
                        : 0.7f);
            }
        }

        /// <summary>A damage event confirmed at this time. nextSwingInSeconds is the cooldown left after it (0 = no repeat known, e.g. death or an edge case).</summary>
        public void OnSwing(double now, double nextSwingInSeconds, EntityId? targetId = default)
        {
            // Judged against the old prediction, before it is overwritten. An event arriving
            // anywhere inside the predicted windup counts as predicted, and the 1e-6 absorbs
            // rounding.
            _lastStrikeWasPredicted = !double.IsNaN(_nextStrikeAt)
                && now >= _nextStrikeAt - PreStrike - 1e-6;
            _lastStrikeAt = now;
            // The scale is derived from the cooldown to the next swing, so it shapes the upcoming
            // swing as well as this strike's hold.
            _scale = WarlockAttackTiming.ScaleFor(nextSwingInSeconds);
            _nextStrikeAt = nextSwingInSeconds > 0d ? now + nextSwingInSeconds : double.NaN;
            LastTargetId = targetId;
        }

        /// <summary>The next swing is no longer owed, but this is not a fresh hit.</summary>
        public void CancelPrediction() => _nextStrikeAt = double.NaN;

        /// <summary>Timing restarts from the next strike (first sight in a fresh run).</summary>
        public void Reset()
        {
            _lastStrikeAt = double.NegativeInfinity;
            _nextStrikeAt = double.NaN;
            _scale = 1.0;
            _lastStrikeWasPredicted = false;
            _strikeFromPrediction = false;
            LastTargetId = null;
        }

        private double PreStrike { get { return WarlockAttackTiming.PreStrikeSeconds * _scale; } }

        /// <summary>The attack phase at this time. When the attacker can no longer swing,
        /// the pending prediction is cancelled; a prediction past its grace window retires.</summary>
        public WarlockAttackPhase Evaluate(double now, bool canSwing)
        {
            // Cancel runs before the checks below, so a swing in progress is dropped the moment
            // swinging becomes impossible.
            if (!canSwing) CancelPrediction();
            // A strike that never arrived within 0.1 s of its predicted instant stops being owed.
            if (!double.IsNaN(_nextStrikeAt) && now > _nextStrikeAt + WarlockAttackTiming.PredictionGraceSeconds)
            {
                CancelPrediction();
            }
            if (!double.IsNaN(_nextStrikeAt))
            {
                // Strike once the predicted instant is within the strike blend, wind up
                // before that.
                double snapAt = _nextStrikeAt - WarlockAttackTiming.StrikeBlendSeconds * _scale;
                if (now >= snapAt)
                {
                    _strikeFromPrediction = true;
                    // Lateness is capped at 90% of the scaled strike blend, so the blend kept in
                    // Transition stays positive.
                    _strikeLateness = System.Math.Min(
                        now - snapAt,
                        WarlockAttackTiming.StrikeBlendSeconds * 0.9 * _scale);
                    return WarlockAttackPhase.Strike;
                }
                if (now >= _nextStrikeAt - PreStrike)
                {
                    return WarlockAttackPhase.Windup;
                }
            }
            // After a confirmed strike, the strike pose holds for the scaled strike hold when no
            // prediction is in its windup.
            if (now >= _lastStrikeAt && now < _lastStrikeAt
                                     + WarlockAttackTiming.StrikeHoldSeconds * _scale)
            {
                _strikeFromPrediction = _lastStrikeWasPredicted;
                return WarlockAttackPhase.Strike;
            }
            return WarlockAttackPhase.None;
        }
    }
}
