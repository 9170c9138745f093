using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Buildables;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    public readonly struct DecodedCommand
    {
        public readonly CommandTag Tag; public readonly ICommand Command;
        public DecodedCommand(CommandTag tag, ICommand command) { Tag = tag; Command = command; }
    }

    public static class CommandCodec
    {
        /// <summary>
        /// Debug commands alter state or tuning directly; callers can gate them apart from normal
        /// play.
        /// </summary>
        public static bool IsDebugCommand(CommandTag tag)
            => tag == CommandTag.SetInfiniteSp || tag == CommandTag.SetFrozen
            || tag == CommandTag.SetTuningValue || tag == CommandTag.Reset
            || tag == CommandTag.SetHealth || tag == CommandTag.InterruptCast
            || tag == CommandTag.SetStatus || tag == CommandTag.SetSuddenDeath
            || tag == CommandTag.SetHidden;

        /// <summary>
        /// These tags drive match flow and are meant to come only from the server side.
        /// </summary>
        public static bool IsServerOnlyCommand(CommandTag tag)
            => tag == CommandTag.Stop || tag == CommandTag.StartMatch || tag == CommandTag.EndPrep;

        /// <summary>
        /// Intent commands express what a unit should do next, as opposed to setup, debug or flow
        /// commands.
        /// </summary>
        public static bool IsIntentCommand(CommandTag tag)
            => tag == CommandTag.Move || tag == CommandTag.Attack || tag == CommandTag.StopAttack
            || tag == CommandTag.CastSkill || tag == CommandTag.CastSkillAtCell || tag == CommandTag.CastSelfSkill;

        /// <summary>
        /// Byte-sized build fields are checked before casting, so a value such as 256 throws
        /// instead of wrapping silently to 0.
        /// </summary>
        private static void ValidateFitsByte(int value, string fieldName)
        {
            if (value < 0 || value > 255)
                throw new ArgumentOutOfRangeException(fieldName, value,
                    "CommandCodec.Write: SubmitBuildCommand.Build." + fieldName + " does not fit a byte (must be 0-255).");
        }
    }
}
