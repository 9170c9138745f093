/*
 * Holds the tuning numbers for a simulation run: tick rate, movement, attack and cast timing,
 * regeneration, potions, round structure and a few combat percentages. The constructor gives
 * defaults for everything except tick rate and move speed. When a ModeRules object is passed, its
 * RoundSeconds, SuddenDeathSeconds and BestOf replace the matching arguments before any field is
 * set. Most fields are readonly, but a handful are plain public fields that can change after
 * construction. Millisecond values are also exposed in seconds through computed properties that
 * read the current fields on every access.
 */
using Zalrotro.Simulation.Match;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class SimulationConfig
    {
        public readonly double TickRateHz;
        /// <summary>
        /// A plain mutable field, like FlinchDurationMs and the three percent fields further down.
        /// Code holding this config can change it after construction, and every later reader sees
        /// the new value.
        /// </summary>
        public double MoveSpeedCellsPerSecond;
        public readonly double AttackIntervalBaseMs;
        public readonly double AttackIntervalReductionMsPerAgi;
        public readonly double AttackIntervalMinMs;
        public readonly double CastTimeVariableScaleConstant;
        public readonly double PostCastWalkLockBaseMs;
        public readonly double MotionUncancellableFloorMs;
        public readonly double MotionWalkCancellableRemainderBaseMs;
        public readonly double SpRegenIntervalMs;
        public readonly double HpRegenIntervalMs;
        public readonly double PotionHpBaseHeal;
        public readonly double PotionSpBaseRestore;
        public readonly double PotionWeightUnits;
        public readonly double PotionHpWeightUnits;
        public readonly double MinPotionUseIntervalMs;
        public double FlinchDurationMs;

        public readonly double PrepPhaseSeconds;
        public readonly double RoundSeconds;
        public readonly double SuddenDeathSeconds;
        public readonly int BestOf;
        public readonly MatchMode Mode;
        public readonly ModeRules ModeRules;
        public double ShieldDamageReductionPercent;
        public double OverchargeMatkBonusPercent;
        public double WalkingCastMoveSpeedPenaltyPercent;

        public SimulationConfig(
            double tickRateHz,
            double moveSpeedCellsPerSecond,
            double attackIntervalBaseMs = 1800.0,
            double attackIntervalReductionMsPerAgi = 12.0,
            double attackIntervalMinMs = 400.0,
            double castTimeVariableScaleConstant = 1200.0,
            double postCastWalkLockBaseMs = 300.0,
            double spRegenIntervalMs = 1000.0,
            double motionUncancellableFloorMs = 150.0,
            double motionWalkCancellableRemainderBaseMs = 150.0,
            double flinchDurationMs = 300.0,
            double hpRegenIntervalMs = 6000.0,
            double potionHpBaseHeal = 100.0,
            double potionSpBaseRestore = 40.0,
            double potionWeightUnits = 10.0,
            double minPotionUseIntervalMs = 100.0,
            double prepPhaseSeconds = 45.0,
            double roundSeconds = 300.0,
            double suddenDeathSeconds = 120.0,
            int bestOf = 3,
            double shieldDamageReductionPercent = 30.0,
            double overchargeMatkBonusPercent = 50.0,
            double walkingCastMoveSpeedPenaltyPercent = 50.0,
            ModeRules modeRules = null,
            double potionHpWeightUnits = 10.0)
        {
            // Mode-rule values win over the explicit arguments: passing roundSeconds 200 with mode
            // rules whose RoundSeconds is 180 stores 180. Only these three values are copied; the
            // other ModeRules settings are reachable only through the ModeRules field.
            if (modeRules != null)
            {
                roundSeconds = modeRules.RoundSeconds;
                suddenDeathSeconds = modeRules.SuddenDeathSeconds;
                bestOf = modeRules.BestOf;
            }

            // Without mode rules the match runs in Standard mode.
            Mode = modeRules?.Mode ?? MatchMode.Standard;
            // Can be null, so members that read it, such as EffectiveAllowBodyOverlap, check for
            // null first.
            ModeRules = modeRules;
            TickRateHz = tickRateHz;
            MoveSpeedCellsPerSecond = moveSpeedCellsPerSecond;
            AttackIntervalBaseMs = attackIntervalBaseMs;
            AttackIntervalReductionMsPerAgi = attackIntervalReductionMsPerAgi;
            AttackIntervalMinMs = attackIntervalMinMs;
            CastTimeVariableScaleConstant = castTimeVariableScaleConstant;
            PostCastWalkLockBaseMs = postCastWalkLockBaseMs;
            SpRegenIntervalMs = spRegenIntervalMs;
            MotionUncancellableFloorMs = motionUncancellableFloorMs;
            MotionWalkCancellableRemainderBaseMs = motionWalkCancellableRemainderBaseMs;
            FlinchDurationMs = flinchDurationMs;
            HpRegenIntervalMs = hpRegenIntervalMs;
            PotionHpBaseHeal = potionHpBaseHeal;
            PotionSpBaseRestore = potionSpBaseRestore;
            PotionWeightUnits = potionWeightUnits;
            PotionHpWeightUnits = potionHpWeightUnits;
            MinPotionUseIntervalMs = minPotionUseIntervalMs;
            PrepPhaseSeconds = prepPhaseSeconds;
            RoundSeconds = roundSeconds;
            SuddenDeathSeconds = suddenDeathSeconds;
            BestOf = bestOf;
            ShieldDamageReductionPercent = shieldDamageReductionPercent;
            OverchargeMatkBonusPercent = overchargeMatkBonusPercent;
            WalkingCastMoveSpeedPenaltyPercent = walkingCastMoveSpeedPenaltyPercent;
        }

        /// <summary>
        /// Reads arena before the mode rules, so a null arena throws even when the mode rules allow
        /// overlap. With a null ModeRules, only the arena flag decides.
        /// </summary>
        public bool EffectiveAllowBodyOverlap(ArenaLayout arena) =>
            arena.AllowBodyOverlap || (ModeRules != null && ModeRules.AllowBodyOverlap);

        /// <summary>
        /// At 20 Hz this is 0.05 s. A TickRateHz of zero gives positive infinity rather than an
        /// exception, because the division is done in doubles.
        /// </summary>
        public double TickDurationSeconds => 1.0 / TickRateHz;

        public double SpRegenIntervalSeconds => SpRegenIntervalMs / 1000.0;

        public double HpRegenIntervalSeconds => HpRegenIntervalMs / 1000.0;

        public double MinPotionUseIntervalSeconds => MinPotionUseIntervalMs / 1000.0;

        /// <summary>
        /// Smallest majority of BestOf using integer division: 3 gives 2, 5 gives 3, and an even 4
        /// gives 3.
        /// </summary>
        public int RoundsToWin => BestOf / 2 + 1;
    }
}
