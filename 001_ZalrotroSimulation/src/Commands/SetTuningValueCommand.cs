namespace Zalrotro.Simulation.Commands
{
    /// <summary>Test/dev verb: set one live-tuning parameter on the running sim. <see cref="Parameter"/> selects the knob; <see cref="Value"/> is the new value. <see cref="SkillId"/>/<see cref="VariantId"/>/<see cref="LadderStepIndex"/> address per-skill parameters.</summary>
    public readonly struct SetTuningValueCommand : ICommand
    {
        /// <summary>
        /// SkillId, VariantId and LadderStepIndex only matter for per-skill parameters. They
        /// default to null, null and -1 for global knobs.
        /// </summary>
        public readonly TuningParameter Parameter;
        public readonly string SkillId;        // null for a global parameter
        public readonly string VariantId;      // null for a global parameter / a skill-level (non-variant) value
        public readonly int LadderStepIndex;   // -1 unless addressing a ladder step
        public readonly double Value;

        /// <summary>
        /// Value comes before the optional address fields, so global parameters need only two
        /// arguments.
        /// </summary>
        public SetTuningValueCommand(TuningParameter parameter, double value, string skillId = null, string variantId = null, int ladderStepIndex = -1)
        {
            Parameter = parameter; Value = value; SkillId = skillId; VariantId = variantId; LadderStepIndex = ladderStepIndex;
        }
    }
}
