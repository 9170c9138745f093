/*
 * Maps each CommandTag to a fixed body on the wire and back. Write emits the tag byte and then the
 * fields for that case. Read switches on the tag and reads the same fields in the same order, so
 * any field added to one side must be added to the other at the same position. Commands a player
 * gives for itself send no entity id, and Read fills them in with actingEntityId. Debug commands
 * that target an entity carry that id on the wire. Three predicates sort tags into debug,
 * server-only and intent sets.
 */
using System;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Pairs a decoded command with its tag, so later code can classify it with the predicates
    /// below without type-testing Command.
    /// </summary>
    public readonly struct DecodedCommand
    {
        public readonly CommandTag Tag; public readonly ICommand Command;
        public DecodedCommand(CommandTag tag, ICommand command) { Tag = tag; Command = command; }
    }

    public static class CommandCodec
    {
        /// <summary>
        /// Nine tags are in this set. Reset, SetTuningValue and SetSuddenDeath are debug commands
        /// with no entity id on the wire.
        /// </summary>
        public static bool IsDebugCommand(CommandTag tag)
            => tag == CommandTag.SetInfiniteSp || tag == CommandTag.SetFrozen
            || tag == CommandTag.SetTuningValue || tag == CommandTag.Reset
            || tag == CommandTag.SetHealth || tag == CommandTag.InterruptCast
            || tag == CommandTag.SetStatus || tag == CommandTag.SetSuddenDeath
            || tag == CommandTag.SetHidden;

        /// <summary>
        /// These three tags have empty bodies. Stop still decodes as a StopCommand for the acting
        /// entity.
        /// </summary>
        public static bool IsServerOnlyCommand(CommandTag tag)
            => tag == CommandTag.Stop || tag == CommandTag.StartMatch || tag == CommandTag.EndPrep;

        /// <summary>
        /// SwitchHeldItem, SubmitBuild, SubmitLoadout and UsePotion are in none of the three sets,
        /// so they are player commands that are not intents.
        /// </summary>
        public static bool IsIntentCommand(CommandTag tag)
            => tag == CommandTag.Move || tag == CommandTag.Attack || tag == CommandTag.StopAttack
            || tag == CommandTag.CastSkill || tag == CommandTag.CastSkillAtCell || tag == CommandTag.CastSelfSkill;

        /// <summary>
        /// Writes the tag byte and the command body. Commands a player gives for itself carry no
        /// entity id: the server reads them for the connection's acting entity. Debug commands
        /// that name a target carry it.
        /// </summary>
        public static void Write(WireWriter writer, CommandTag tag, ICommand command)
        {
            // The tag comes first so Read can pick its case before it reads any body bytes.
            writer.WriteByte((byte)tag);
            switch (tag)
            {
                case CommandTag.Move:
                    // Each case casts command to the type that matches its tag. A mismatched pair
                    // throws InvalidCastException after the tag byte is already written.
                    writer.WriteCell(((MoveCommand)command).TargetCell);
                    break;
                case CommandTag.Attack:
                    writer.WriteEntityId(((AttackCommand)command).TargetId);
                    break;
                case CommandTag.CastSkill:
                {
                    // The skill id is written before the target id, and Read reads them in that
                    // order.
                    var c = (CastSkillCommand)command;
                    writer.WriteSkillId(c.SkillId);
                    writer.WriteEntityId(c.TargetId);
                    break;
                }
                case CommandTag.CastSkillAtCell:
                {
                    var c = (CastSkillAtCellCommand)command;
                    writer.WriteSkillId(c.SkillId);
                    writer.WriteCell(c.TargetCell);
                    break;
                }
                case CommandTag.CastSelfSkill:
                    writer.WriteSkillId(((CastSelfSkillCommand)command).SkillId);
                    break;
                case CommandTag.SwitchHeldItem:
                    writer.WriteHeldItemId(((SwitchHeldItemCommand)command).HeldItemId);
                    break;
                case CommandTag.SetInfiniteSp:
                {
                    var c = (SetInfiniteSpCommand)command;
                    writer.WriteEntityId(c.EntityId);
                    writer.WriteBool(c.Enabled);
                    break;
                }
                case CommandTag.SetFrozen:
                {
                    var c = (SetFrozenCommand)command;
                    writer.WriteEntityId(c.EntityId);
                    // The freeze duration travels through WriteSeconds and comes back through
                    // ReadSeconds.
                    writer.WriteSeconds(c.DurationSeconds);
                    break;
                }
                case CommandTag.SetTuningValue:
                {
                    var c = (SetTuningValueCommand)command;
                    writer.WriteInt32((int)c.Parameter);
                    // The double goes out as its raw 64-bit pattern, so the exact value
                    // round-trips. Read rebuilds it with Int64BitsToDouble.
                    writer.WriteInt64(BitConverter.DoubleToInt64Bits(c.Value));
                    writer.WriteNullableSkillId(c.SkillId);
                    // The nullable skill and variant come before the ladder index. Read keeps the
                    // order: parameter, value, skill, variant, ladder index.
                    writer.WriteNullableShortString(c.VariantId);
                    writer.WriteInt32(c.LadderStepIndex);
                    break;
                }
                case CommandTag.SetHealth:
                {
                    var c = (SetHealthCommand)command;
                    writer.WriteEntityId(c.EntityId);
                    writer.WriteInt32(c.Hp);
                    break;
                }
                case CommandTag.SubmitBuild:
                {
                    PlayerBuild build = ((SubmitBuildCommand)command).Build;
                    // All five stats are checked before any is written, so one bad stat such as
                    // Str = 300 throws before any stat byte goes out. The tag byte has already
                    // been written by then. A stat of 255 passes.
                    ValidateFitsByte(build.Str, nameof(build.Str));
                    ValidateFitsByte(build.Agi, nameof(build.Agi));
                    ValidateFitsByte(build.Vit, nameof(build.Vit));
                    ValidateFitsByte(build.IntStat, nameof(build.IntStat));
                    ValidateFitsByte(build.Dex, nameof(build.Dex));
                    writer.WriteByte((byte)build.Str);
                    writer.WriteByte((byte)build.Agi);
                    writer.WriteByte((byte)build.Vit);
                    writer.WriteByte((byte)build.IntStat);
                    writer.WriteByte((byte)build.Dex);
                    break;
                }
                case CommandTag.InterruptCast:
                    writer.WriteEntityId(((InterruptCastCommand)command).EntityId);
                    break;
                case CommandTag.SubmitLoadout:
                {
                    var c = (SubmitLoadoutCommand)command;
                    writer.WriteInt32(c.HpPotionCount);
                    writer.WriteInt32(c.SpPotionCount);
                    break;
                }
                case CommandTag.UsePotion:
                    // The potion type is sent as one byte. Read casts it back without checking
                    // that the value is defined.
                    writer.WriteByte((byte)((UsePotionCommand)command).Type);
                    break;
                case CommandTag.SetStatus:
                {
                    var c = (SetStatusCommand)command;
                    writer.WriteEntityId(c.EntityId);
                    writer.WriteStatusId(c.StatusId);
                    writer.WriteSeconds(c.DurationSeconds);
                    break;
                }
                case CommandTag.SetSuddenDeath:
                    writer.WriteBool(((SetSuddenDeathCommand)command).Enabled);
                    break;
                case CommandTag.SetHidden:
                {
                    var c = (SetHiddenCommand)command;
                    writer.WriteEntityId(c.EntityId);
                    writer.WriteBool(c.Enabled);
                    break;
                }
                // These tags have no body, so only the tag byte is sent.
                case CommandTag.Stop:
                case CommandTag.StopAttack:
                case CommandTag.Reset:
                case CommandTag.StartMatch:
                case CommandTag.EndPrep:
                    break;
                default:
                    // An unknown tag throws ArgumentOutOfRangeException when writing. Read reports
                    // the same condition as MalformedPacketException.
                    throw new ArgumentOutOfRangeException(nameof(tag), tag, "CommandCodec.Write: unknown command tag.");
            }
        }

        /// <summary>
        /// Reads a tag byte and the body <see cref="Write"/> wrote; commands without a target on
        /// the wire act on <paramref name="actingEntityId"/>.
        /// </summary>
        public static DecodedCommand Read(WireReader reader, EntityId actingEntityId)
        {
            // Any byte value casts to CommandTag. Values that are not defined reach the default
            // case below.
            var tag = (CommandTag)reader.ReadByte();
            ICommand command;
            switch (tag)
            {
                case CommandTag.Move:
                    command = new MoveCommand(actingEntityId, reader.ReadCell());
                    break;
                case CommandTag.Attack:
                    command = new AttackCommand(actingEntityId, reader.ReadEntityId());
                    break;
                case CommandTag.CastSkill:
                {
                    // The skill id is read into a local first, which makes the wire order plain:
                    // skill, then target.
                    string skillId = reader.ReadSkillId();
                    command = new CastSkillCommand(actingEntityId, skillId, reader.ReadEntityId());
                    break;
                }
                case CommandTag.CastSkillAtCell:
                {
                    string skillId = reader.ReadSkillId();
                    command = new CastSkillAtCellCommand(actingEntityId, skillId, reader.ReadCell());
                    break;
                }
                case CommandTag.CastSelfSkill:
                    command = new CastSelfSkillCommand(actingEntityId, reader.ReadSkillId());
                    break;
                case CommandTag.SwitchHeldItem:
                    command = new SwitchHeldItemCommand(actingEntityId, reader.ReadHeldItemId());
                    break;
                case CommandTag.SetInfiniteSp:
                {
                    // Debug targets come from the wire, not from actingEntityId, so they can name
                    // any entity.
                    EntityId target = reader.ReadEntityId();
                    command = new SetInfiniteSpCommand(target, reader.ReadBool());
                    break;
                }
                case CommandTag.SetFrozen:
                {
                    EntityId target = reader.ReadEntityId();
                    command = new SetFrozenCommand(target, reader.ReadSeconds());
                    break;
                }
                case CommandTag.SetTuningValue:
                {
                    // The parameter value is cast from the wire without a defined-value check.
                    var parameter = (TuningParameter)reader.ReadInt32();
                    double value = BitConverter.Int64BitsToDouble(reader.ReadInt64());
                    string skillId = reader.ReadNullableSkillId();
                    string variantId = reader.ReadNullableShortString();
                    command = new SetTuningValueCommand(parameter, value, skillId, variantId, reader.ReadInt32());
                    break;
                }
                case CommandTag.SetHealth:
                {
                    EntityId target = reader.ReadEntityId();
                    command = new SetHealthCommand(target, reader.ReadInt32());
                    break;
                }
                case CommandTag.SubmitBuild:
                    // C# evaluates arguments left to right, so the five bytes are read in the
                    // order Write sent them: Str, Agi, Vit, IntStat, Dex. Each value is in the
                    // range 0-255.
                    command = new SubmitBuildCommand(actingEntityId,
                        new PlayerBuild(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));
                    break;
                case CommandTag.InterruptCast:
                    command = new InterruptCastCommand(reader.ReadEntityId());
                    break;
                case CommandTag.SubmitLoadout:
                {
                    // The HP count is read into a local first so it is taken before the SP count,
                    // matching Write's order.
                    int hp = reader.ReadInt32();
                    command = new SubmitLoadoutCommand(actingEntityId, hp, reader.ReadInt32());
                    break;
                }
                case CommandTag.UsePotion:
                    command = new UsePotionCommand(actingEntityId, (PotionType)reader.ReadByte());
                    break;
                case CommandTag.SetStatus:
                {
                    EntityId target = reader.ReadEntityId();
                    string statusId = reader.ReadStatusId();
                    command = new SetStatusCommand(target, statusId, reader.ReadSeconds());
                    break;
                }
                case CommandTag.SetSuddenDeath:
                    command = new SetSuddenDeathCommand(reader.ReadBool());
                    break;
                case CommandTag.SetHidden:
                {
                    EntityId target = reader.ReadEntityId();
                    command = new SetHiddenCommand(target, reader.ReadBool());
                    break;
                }
                case CommandTag.Stop:
                    command = new StopCommand(actingEntityId);
                    break;
                case CommandTag.StopAttack:
                    command = new StopAttackCommand(actingEntityId);
                    break;
                case CommandTag.Reset:
                    // These bodyless commands carry no fields and are built with default(...).
                    command = default(ResetCommand);
                    break;
                case CommandTag.StartMatch:
                    command = default(StartMatchCommand);
                    break;
                case CommandTag.EndPrep:
                    command = default(EndPrepCommand);
                    break;
                default:
                    // The tag is cast back to byte so the message shows the raw wire value.
                    throw new MalformedPacketException($"CommandCodec.Read: unknown command tag {(byte)tag}.");
            }
            return new DecodedCommand(tag, command);
        }

        private static void ValidateFitsByte(int value, string fieldName)
        {
            // A byte holds 0-255. For example, -1 or 256 throws here instead of wrapping silently
            // in the byte cast.
            if (value < 0 || value > 255)
                throw new ArgumentOutOfRangeException(fieldName, value,
                    "CommandCodec.Write: SubmitBuildCommand.Build." + fieldName + " does not fit a byte (must be 0-255).");
        }
    }
}
