namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: applies an area slow to a target with the given move, cast-time and attack-interval percentages.</summary>
    public sealed class SetAreaSlowCommand : ICommand
    {
        /// <summary>Debug-only source-effect key for a test-driven area-slow.</summary>
        public const int DebugSourceEffectId = -9001;

        /// <summary>
        /// Percentages are passed through unchanged; this struct does not check their range.
        /// </summary>
        public readonly EntityId EntityId;
        public readonly string SourceSkillId;
        public readonly int MovePercent;
        public readonly int CastTimePercent;
        public readonly int AttackIntervalPercent;

        public SetAreaSlowCommand(EntityId entityId, string sourceSkillId, int movePercent, int castTimePercent, int attackIntervalPercent)
        {
            EntityId = entityId;
            SourceSkillId = sourceSkillId;
            MovePercent = movePercent;
            CastTimePercent = castTimePercent;
            AttackIntervalPercent = attackIntervalPercent;
        }
    }
}
