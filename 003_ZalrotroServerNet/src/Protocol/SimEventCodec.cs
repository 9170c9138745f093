/*
 * Converts simulation events to a tagged byte layout and back, with the writer and reader helpers
 * doing the per-field encoding. Write picks a case from the event's runtime type, emits its
 * EventTag byte and then each field in a fixed order. Read reads the tag byte first and consumes
 * the same fields in the same order to rebuild the event, so the two switches must stay in step
 * case by case, since nothing marks where one field ends and the next begins. Lengths read off the
 * wire are capped before they size an array or list. A catalogue on the writer or reader changes
 * the damage event's layout, so both ends must agree on whether one is set.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Server.Net.Protocol;

/// <summary>
/// The event byte vocabulary: pure byte <-> ISimEvent conversion, with no
/// transport. Write dispatches on the runtime type of the event and writes
/// a one-byte tag followed by the event's fields. Read decodes the tag and
/// rebuilds the event from those fields.
/// Every structure here is frozen. A new event type gets a new tag. A
/// layout is never changed or reused.
/// </summary>
public static class SimEventCodec
{
    /// <summary>
    /// The defensive decode bound for the wire-driven erased ground footprint.
    /// The cap rejects an out-of-range transport length before it can size an
    /// allocation.
    /// </summary>
    private const int MaxErasedCellsPerGroundEffectSpawn = 1024;

    /// <summary>
    /// The defensive decode bounds for a wire-carried strike's blast. A strike
    /// has at most three rays, and each ray has at most nine Cells. A decoded
    /// byte above either bound is a malformed payload. It is rejected BEFORE
    /// it sizes an array.
    /// </summary>
    private const int MaxCinderRays = 3;
    /// <summary>
    /// Both caps also fit in the single length byte each count is written as: 3 and 9 are far below
    /// 255, so the byte casts in Write keep the value of any count that passed the checks.
    /// </summary>
    private const int MaxCinderRayCells = 9;

    /// <summary>
    /// Serializes one event as its tag byte followed by its fields. The field order in each case is
    /// the contract Read depends on: a reordered, added or removed write must be mirrored in the
    /// matching Read case, or every later field of that event is misread. The byte size of each
    /// field is whatever the WireWriter helper for that field type produces.
    /// </summary>
    public static void Write(WireWriter writer, ISimEvent evt)
    {
        // Type patterns never match null, so a null event falls through to the default case and
        // throws NotSupportedException without writing anything.
        switch (evt)
        {
            case CastStartedEvent e:
                // Every case begins with its one-byte EventTag, the only thing Read inspects
                // before choosing which layout to decode.
                writer.WriteByte((byte)EventTag.CastStarted);
                writer.WriteEntityId(e.CasterId);
                writer.WriteSkillId(e.SkillId);
                // Nullable ids and cells go through the writer's nullable helpers, and Read pairs
                // them with ReadNullableEntityId and ReadNullableCell in the same positions.
                writer.WriteNullableEntityId(e.TargetId);
                writer.WriteSeconds(e.CastDurationSeconds);
                // The optional ground direction travels as a presence flag and then, only when
                // set, one byte. An unset direction costs just the flag, and Read checks the same
                // flag before it reads the byte.
                writer.WriteBool(e.GroundCastDirection.HasValue);
                if (e.GroundCastDirection.HasValue)
                    writer.WriteByte((byte)e.GroundCastDirection.Value);
                break;
            case CastCompletedEvent e:
                writer.WriteByte((byte)EventTag.CastCompleted);
                writer.WriteEntityId(e.CasterId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteNullableEntityId(e.TargetId);
                writer.WriteNullableCell(e.TargetCell);
                writer.WriteBool(e.Fizzled);
                break;
            case CastInterruptedEvent e:
                writer.WriteByte((byte)EventTag.CastInterrupted);
                writer.WriteEntityId(e.CasterId);
                writer.WriteSkillId(e.SkillId);
                break;
            case CounterChangedEvent e:
                writer.WriteByte((byte)EventTag.CounterChanged);
                writer.WriteEntityId(e.TargetId);
                // The counter id goes as a short string, so its length handling follows
                // WriteShortString, and Read pairs it with ReadShortString at the same position.
                writer.WriteShortString(e.CounterId);
                writer.WriteInt32(e.Count);
                // Enum fields such as this reason are narrowed to one byte here and cast back on
                // read, so each such enum's values must stay within 0..255 to round-trip.
                writer.WriteByte((byte)e.Reason);
                break;
            case DamageDealtEvent e:
                writer.WriteByte((byte)EventTag.DamageDealt);
                writer.WriteEntityId(e.AttackerId);
                writer.WriteEntityId(e.TargetId);
                // A catalogue-carrying writer (a live client's) makes
                // TargetHpAfter depend on its flag. Without a catalogue the
                // value is always written.
                writer.WriteInt32(e.Amount);
                // Worked layouts after the two ids: with a catalogue and the flag false, Amount,
                // false, TargetCell, Source. With a catalogue and the flag true, Amount, true,
                // TargetHpAfter, TargetCell, Source. With no catalogue, Amount, TargetHpAfter,
                // TargetCell, Source, with no flag at all.
                if (writer.Catalogue != null) writer.WriteBool(e.HasTargetHpAfter);
                // Because the layout depends on the catalogue, the reader decoding this payload
                // must have a catalogue exactly when this writer did. Otherwise the cell and
                // source are read from the wrong offset.
                if (writer.Catalogue == null || e.HasTargetHpAfter)
                    writer.WriteInt32(e.TargetHpAfter);
                writer.WriteCell(e.TargetCell);
                writer.WriteByte((byte)e.Source);
                break;
            case DefensiveReactionEvent e:
                writer.WriteByte((byte)EventTag.DefensiveReaction);
                writer.WriteEntityId(e.DefenderId);
                writer.WriteSkillId(e.SkillId);
                break;
            case EntityMovedEvent e:
                writer.WriteByte((byte)EventTag.EntityMoved);
                writer.WriteEntityId(e.EntityId);
                writer.WriteCell(e.From);
                writer.WriteCell(e.To);
                break;
            case GroundAreaErasedEvent e:
                writer.WriteByte((byte)EventTag.GroundAreaErased);
                // Only the centre, radius and skill are sent. The erased Cells themselves are not
                // listed, unlike the ground effect spawn, which carries them explicitly.
                writer.WriteCell(e.CenterCell);
                writer.WriteInt32(e.RadiusCells);
                writer.WriteSkillId(e.SourceSkillId);
                break;
            case GroundCastTargetCellEvent e:
                writer.WriteByte((byte)EventTag.GroundCastTargetCell);
                writer.WriteEntityId(e.CasterId);
                writer.WriteTeam(e.CasterTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.TargetCell);
                break;
            case CinderStrikeTelegraphEvent e:
                writer.WriteByte((byte)EventTag.CinderStrikeTelegraph);
                writer.WriteInt32(e.StrikeId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.Crossing);
                writer.WriteInt64(e.ImpactTick);
                // The caps are checked on the sending side too, so a strike whose ray or cell
                // counts Read would refuse fails here with InvalidOperationException instead of
                // being encoded.
                if (e.Rays.Length > MaxCinderRays)
                    throw new InvalidOperationException(
                        $"Cinder strike {e.StrikeId} has {e.Rays.Length} rays; the wire carries at most {MaxCinderRays}.");
                // Worked example: two rays of 3 and 5 Cells are written as count 2, then seed
                // index, seed effect id, count 3 and three Cells, then seed index, seed effect id,
                // count 5 and five Cells.
                writer.WriteByte((byte)e.Rays.Length);
                foreach (CinderRay ray in e.Rays)
                {
                    // Each ray's cell count gets the same guard as the ray count, checked per ray
                    // before any of that ray's fields are written.
                    if (ray.Cells.Length > MaxCinderRayCells)
                        throw new InvalidOperationException(
                            $"Cinder strike {e.StrikeId} has a ray of {ray.Cells.Length} Cells; the wire carries at most {MaxCinderRayCells}.");
                    // SeedIndex is sent as a single byte and read back as a byte, so only values
                    // 0..255 round-trip.
                    writer.WriteByte((byte)ray.SeedIndex);
                    writer.WriteInt32(ray.SeedGroundEffectId);
                    writer.WriteByte((byte)ray.Cells.Length);
                    // The Cells are written in ray order and Read rebuilds the array in that same
                    // order, so the order the simulation gives a ray is kept through decode.
                    foreach (Cell cell in ray.Cells) writer.WriteCell(cell);
                }
                break;
            // The impact repeats the strike id, owner, team, skill and crossing but carries no
            // rays. Only the telegraph lists the blast.
            case CinderStrikeImpactEvent e:
                writer.WriteByte((byte)EventTag.CinderStrikeImpact);
                writer.WriteInt32(e.StrikeId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.Crossing);
                break;
            case SteamVentCommittedEvent e:
                writer.WriteByte((byte)EventTag.SteamVentCommitted);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteEntityId(e.TargetId);
                writer.WriteCell(e.VentCell);
                break;
            case SteamVentTelegraphEvent e:
                writer.WriteByte((byte)EventTag.SteamVentTelegraph);
                writer.WriteInt32(e.VentId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteCell(e.VentCell);
                writer.WriteInt64(e.ImpactTick);
                break;
            case SteamVentImpactEvent e:
                writer.WriteByte((byte)EventTag.SteamVentImpact);
                writer.WriteInt32(e.VentId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteCell(e.VentCell);
                writer.WriteBool(e.Landed);
                break;
            case StillwaterEruptEvent e:
                writer.WriteByte((byte)EventTag.StillwaterErupt);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteCell(e.CenterCell);
                writer.WriteInt64(e.Tick);
                break;
            case CinderSeedFizzleEvent e:
                writer.WriteByte((byte)EventTag.CinderSeedFizzle);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteByte((byte)e.SeedIndex);
                writer.WriteCell(e.Cell);
                break;
            case GroundEffectExpiredEvent e:
                writer.WriteByte((byte)EventTag.GroundEffectExpired);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.CenterCell);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                // Visibility goes as one byte after the owner and team, which is where the
                // GroundEffectExpired read case expects it.
                writer.WriteByte((byte)e.Visibility);
                break;
            case GroundEffectHitEvent e:
                writer.WriteByte((byte)EventTag.GroundEffectHit);
                writer.WriteEntityId(e.TargetId);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteInt32(e.HitCount);
                writer.WriteInt32(e.HitsRequired);
                break;
            case GroundEffectSpawnedEvent e:
                writer.WriteByte((byte)EventTag.GroundEffectSpawned);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.CenterCell);
                writer.WriteInt32(e.FootprintRadiusCells);
                writer.WriteSeconds(e.DurationSeconds);
                // Shape is sent as one byte before the erased-cell list, matching the order in
                // which Read consumes them.
                writer.WriteByte((byte)e.Shape);
                // The erased-cell count is a 16-bit length prefix, and exactly that many Cells
                // follow it. Read caps the prefix at MaxErasedCellsPerGroundEffectSpawn, so a
                // spawn listing more than 1024 Cells does not decode, even though the prefix can
                // hold up to 65535.
                writer.WriteUInt16((ushort)e.ErasedCells.Count);
                // The indexed loop keeps the list's order on the wire, and an empty list writes
                // only the zero prefix.
                for (int i = 0; i < e.ErasedCells.Count; i++) writer.WriteCell(e.ErasedCells[i]);
                break;
            case HeldItemChangedEvent e:
                writer.WriteByte((byte)EventTag.HeldItemChanged);
                writer.WriteEntityId(e.EntityId);
                writer.WriteHeldItemId(e.HeldItemId);
                break;
            case HeldItemSwitchRejectedEvent e:
                writer.WriteByte((byte)EventTag.HeldItemSwitchRejected);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                writer.WriteHeldItemId(e.HeldItemId);
                writer.WriteByte((byte)e.Reason);
                break;
            case LinkAppliedEvent e:
                writer.WriteByte((byte)EventTag.LinkApplied);
                writer.WriteInt32(e.LinkId);
                writer.WriteEntityId(e.OwnerId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteEntityId(e.TargetId);
                writer.WriteSkillId(e.SkillId);
                break;
            case LinkEndedEvent e:
                writer.WriteByte((byte)EventTag.LinkEnded);
                writer.WriteInt32(e.LinkId);
                writer.WriteSkillId(e.SkillId);
                break;
            case SkillRejectedEvent e:
                writer.WriteByte((byte)EventTag.SkillRejected);
                writer.WriteEntityId(e.CasterId);
                writer.WriteTeam(e.CasterTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteByte((byte)e.Reason);
                break;
            case StatusAppliedEvent e:
                writer.WriteByte((byte)EventTag.StatusApplied);
                writer.WriteEntityId(e.TargetId);
                writer.WriteStatusId(e.StatusId);
                writer.WriteSeconds(e.DurationSeconds);
                break;
            case StatusExpiredEvent e:
                writer.WriteByte((byte)EventTag.StatusExpired);
                writer.WriteEntityId(e.TargetId);
                writer.WriteStatusId(e.StatusId);
                writer.WriteByte((byte)e.Reason);
                break;
            // The reset event has no fields, so the tag byte alone is the whole payload, and the
            // pattern needs no variable.
            case WorldResetEvent:
                writer.WriteByte((byte)EventTag.WorldReset);
                break;
            case BuildRejectedEvent e:
                writer.WriteByte((byte)EventTag.BuildRejected);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                writer.WriteByte((byte)e.Reason);
                break;
            case BuildAppliedEvent e:
                writer.WriteByte((byte)EventTag.BuildApplied);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                // The build's five stats go through WritePlayerBuild, which ReadPlayerBuild
                // mirrors in the BuildApplied read case.
                WritePlayerBuild(writer, e.Build);
                break;
            case LoadoutRejectedEvent e:
                writer.WriteByte((byte)EventTag.LoadoutRejected);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                writer.WriteByte((byte)e.Reason);
                break;
            case LoadoutAppliedEvent e:
                writer.WriteByte((byte)EventTag.LoadoutApplied);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                writer.WriteInt32(e.HpPotionCount);
                writer.WriteInt32(e.SpPotionCount);
                break;
            case PotionUsedEvent e:
                writer.WriteByte((byte)EventTag.PotionUsed);
                writer.WriteEntityId(e.EntityId);
                writer.WriteByte((byte)e.Type);
                // Unlike the damage event, the amount is always written after its flag, even when
                // HasAmount is false. The layout never varies, and Read always consumes both.
                writer.WriteBool(e.HasAmount);
                writer.WriteInt32(e.Amount);
                break;
            case PotionRejectedEvent e:
                writer.WriteByte((byte)EventTag.PotionRejected);
                writer.WriteEntityId(e.EntityId);
                writer.WriteTeam(e.EntityTeam);
                writer.WriteByte((byte)e.Type);
                writer.WriteByte((byte)e.Reason);
                break;
            case MatchPhaseChangedEvent e:
                writer.WriteByte((byte)EventTag.MatchPhaseChanged);
                writer.WriteByte((byte)e.Phase);
                writer.WriteInt32(e.RoundNumber);
                writer.WriteInt32(e.RoundWinsTeamA);
                writer.WriteInt32(e.RoundWinsTeamB);
                writer.WriteInt64(e.PhaseEndsAtTick);
                // MatchWinner uses the same presence flag pattern as the ground direction. The
                // team follows only when a winner is set, so an undecided match writes just the
                // false flag.
                writer.WriteBool(e.MatchWinner.HasValue);
                if (e.MatchWinner.HasValue) writer.WriteTeam(e.MatchWinner.Value);
                break;
            case MeteorShadowEvent e:
                writer.WriteByte((byte)EventTag.MeteorShadow);
                writer.WriteEntityId(e.CasterId);
                writer.WriteTeam(e.CasterTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.Cell);
                break;
            case MeteorImpactEvent e:
                writer.WriteByte((byte)EventTag.MeteorImpact);
                writer.WriteEntityId(e.CasterId);
                writer.WriteTeam(e.CasterTeam);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.Cell);
                break;
            case GroundEffectBlockedHitEvent e:
                writer.WriteByte((byte)EventTag.GroundEffectBlockedHit);
                writer.WriteEntityId(e.AttackerId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteInt32(e.GroundEffectId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteTeam(e.OwnerTeam);
                writer.WriteCell(e.Cell);
                writer.WriteInt32(e.BlockedHitCount);
                writer.WriteInt32(e.BlockedHitsLimit);
                break;
            case BasicAttackSwingEvent e:
                writer.WriteByte((byte)EventTag.BasicAttackSwing);
                writer.WriteEntityId(e.AttackerId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteCell(e.TargetCell);
                writer.WriteSeconds(e.NextSwingInSeconds);
                break;
            case ManaSwapCompletedEvent e:
                writer.WriteByte((byte)EventTag.ManaSwapCompleted);
                writer.WriteEntityId(e.CasterId);
                writer.WriteEntityId(e.TargetId);
                // Each SP value is always written after its own flag, giving the fixed layout
                // flag, value, flag, value whatever the flags hold.
                writer.WriteBool(e.HasCasterSpAfter);
                writer.WriteInt32(e.CasterSpAfter);
                writer.WriteBool(e.HasTargetSpAfter);
                writer.WriteInt32(e.TargetSpAfter);
                break;
            case ManaBurnCompletedEvent e:
                writer.WriteByte((byte)EventTag.ManaBurnCompleted);
                writer.WriteEntityId(e.CasterId);
                writer.WriteEntityId(e.TargetId);
                // The burned amount follows its flag unconditionally, so this event's size is the
                // same whether or not an amount is present.
                writer.WriteBool(e.HasAmountBurned);
                writer.WriteInt32(e.AmountBurned);
                break;
            case HealedEvent e:
                writer.WriteByte((byte)EventTag.Healed);
                writer.WriteEntityId(e.CasterId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteBool(e.HasAmount);
                writer.WriteInt32(e.Amount);
                break;
            case ShieldAbsorbedEvent e:
                writer.WriteByte((byte)EventTag.ShieldAbsorbed);
                writer.WriteEntityId(e.AttackerId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteInt32(e.Absorbed);
                // The single HasRemaining flag is followed by both RemainingCapacity and
                // RemainingHits. All three are always present.
                writer.WriteBool(e.HasRemaining);
                writer.WriteInt32(e.RemainingCapacity);
                writer.WriteInt32(e.RemainingHits);
                break;
            case AttackBlockedEvent e:
                writer.WriteByte((byte)EventTag.AttackBlocked);
                writer.WriteEntityId(e.AttackerId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteEntityId(e.BlockerId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.TargetCell);
                writer.WriteCell(e.BlockerCell);
                break;
            case KnockedBackEvent e:
                writer.WriteByte((byte)EventTag.KnockedBack);
                writer.WriteEntityId(e.SourceId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteCell(e.From);
                writer.WriteCell(e.To);
                break;
            case KnockbackCollisionEvent e:
                writer.WriteByte((byte)EventTag.KnockbackCollision);
                writer.WriteEntityId(e.SourceId);
                writer.WriteEntityId(e.TargetId);
                writer.WriteCell(e.AtCell);
                // The blocker kind is sent as one byte and checked by Read against
                // KnockbackBlocker.Rooted before it becomes a KnockbackBlocker again.
                writer.WriteByte((byte)e.Blocker);
                break;
            case TeleportedEvent e:
                writer.WriteByte((byte)EventTag.Teleported);
                writer.WriteEntityId(e.EntityId);
                writer.WriteSkillId(e.SkillId);
                writer.WriteCell(e.From);
                writer.WriteCell(e.To);
                break;
            // Any ISimEvent type without a case here, including a newly added event, throws rather
            // than producing bytes that Read could not decode.
            default:
                throw new NotSupportedException(
                    $"SimEventCodec.Write: unhandled ISimEvent type {evt?.GetType()}");
        }
    }

    /// <summary>
    /// Decodes one event from the reader's current position, consuming the bytes the matching Write
    /// case produced. The tag byte selects the layout. A failed bound check, an out-of-range
    /// blocker or an unknown tag ends the read with an exception instead of returning a partial
    /// event.
    /// </summary>
    public static ISimEvent Read(WireReader reader)
    {
        // Casting the byte to EventTag accepts any value, because C# enum casts do not check
        // membership. Values with no case here reach the default branch.
        var tag = (EventTag)reader.ReadByte();
        switch (tag)
        {
            case EventTag.CastStarted:
                // Arguments in a C# call are evaluated left to right, so the inline Read calls
                // consume the fields in the order the constructor lists them. That order must
                // match both the constructor's parameters and the Write case.
                return new CastStartedEvent(
                    reader.ReadEntityId(),
                    reader.ReadSkillId(),
                    reader.ReadNullableEntityId(),
                    reader.ReadSeconds(),
                    reader.ReadBool()
                        ? (GroundCastDirection8?)reader.ReadByte()
                        : null);
            case EventTag.CastCompleted:
                return new CastCompletedEvent(
                    reader.ReadEntityId(),
                    reader.ReadSkillId(),
                    reader.ReadNullableEntityId(),
                    reader.ReadNullableCell(),
                    reader.ReadBool());
            case EventTag.CastInterrupted:
                return new CastInterruptedEvent(
                    reader.ReadEntityId(),
                    reader.ReadSkillId());
            case EventTag.CounterChanged:
                return new CounterChangedEvent(
                    reader.ReadEntityId(),
                    reader.ReadShortString(),
                    reader.ReadInt32(),
                    (SpiritChangeReason)reader.ReadByte());
            // This case reads into locals because whether TargetHpAfter is present depends on the
            // catalogue and the flag, which have to be settled before the cell and source are
            // read.
            case EventTag.DamageDealt:
                {
                    EntityId attackerId = reader.ReadEntityId();
                    EntityId targetId = reader.ReadEntityId();
                    int amount = reader.ReadInt32();
                    // A catalogue-carrying reader (a live client's) reads the
                    // flag first. Without a catalogue the field is always
                    // present.
                    bool hasTargetHpAfter = reader.Catalogue == null || reader.ReadBool();
                    // When the flag is false nothing was written for the HP, so 0 is passed and
                    // hasTargetHpAfter goes to the event with it. With no catalogue, the
                    // short-circuit skips ReadBool entirely, so no flag byte is consumed.
                    int targetHpAfter = hasTargetHpAfter ? reader.ReadInt32() : 0;
                    return new DamageDealtEvent(
                        attackerId, targetId,
                        amount, targetHpAfter,
                        reader.ReadCell(),
                        (DamageSource)reader.ReadByte(), hasTargetHpAfter);
                }
            case EventTag.DefensiveReaction:
                return new DefensiveReactionEvent(
                    reader.ReadEntityId(),
                    reader.ReadSkillId());
            case EventTag.EntityMoved:
                return new EntityMovedEvent(
                    reader.ReadEntityId(),
                    reader.ReadCell(),
                    reader.ReadCell());
            case EventTag.GroundAreaErased:
                return new GroundAreaErasedEvent(
                    reader.ReadCell(),
                    reader.ReadInt32(),
                    reader.ReadSkillId());
            case EventTag.GroundCastTargetCell:
                return new GroundCastTargetCellEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadSkillId(),
                    reader.ReadCell());
            case EventTag.CinderStrikeTelegraph:
                {
                    int strikeId = reader.ReadInt32();
                    EntityId ownerId = reader.ReadEntityId();
                    Team ownerTeam = reader.ReadTeam();
                    string skillId = reader.ReadSkillId();
                    Cell crossing = reader.ReadCell();
                    long impactTick = reader.ReadInt64();
                    // Worked example: a count byte of 4 exceeds MaxCinderRays (3) and is refused
                    // by the budget check before new CinderRay[4] would be allocated.
                    byte rayCount = reader.ReadByte();
                    WireReader.RequireWithinBudget(
                        rayCount, MaxCinderRays, "cinder strike ray count");
                    var rays = new CinderRay[rayCount];
                    for (int r = 0; r < rays.Length; r++)
                    {
                        // Each ray's fields are read in the order Write emitted them: seed index,
                        // seed effect id, cell count, then the Cells.
                        byte seedIndex = reader.ReadByte();
                        int seedEffectId = reader.ReadInt32();
                        byte cellCount = reader.ReadByte();
                        // The per-ray cell count is checked inside the loop, so a ray with too
                        // many Cells is caught before its array is sized, even when earlier rays
                        // were within bounds.
                        WireReader.RequireWithinBudget(
                            cellCount, MaxCinderRayCells, "cinder strike ray cell count");
                        var cells = new Cell[cellCount];
                        for (int c = 0; c < cells.Length; c++) cells[c] = reader.ReadCell();
                        rays[r] = new CinderRay(seedIndex, seedEffectId, cells);
                    }
                    return new CinderStrikeTelegraphEvent(
                        strikeId, ownerId, ownerTeam, skillId, crossing, impactTick, rays);
                }
            case EventTag.CinderStrikeImpact:
                return new CinderStrikeImpactEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadSkillId(),
                    reader.ReadCell());
            // The two entity ids are the owner and then the target, with the owner's team read
            // between them, as in the Write case.
            case EventTag.SteamVentCommitted:
                return new SteamVentCommittedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadEntityId(),
                    reader.ReadCell());
            case EventTag.SteamVentTelegraph:
                return new SteamVentTelegraphEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadCell(),
                    reader.ReadInt64());
            case EventTag.SteamVentImpact:
                return new SteamVentImpactEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadCell(),
                    reader.ReadBool());
            case EventTag.StillwaterErupt:
                return new StillwaterEruptEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadCell(),
                    reader.ReadInt64());
            case EventTag.CinderSeedFizzle:
                return new CinderSeedFizzleEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadByte(),
                    reader.ReadCell());
            case EventTag.GroundEffectExpired:
                return new GroundEffectExpiredEvent(
                    reader.ReadInt32(),
                    reader.ReadSkillId(),
                    reader.ReadCell(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    (EventVisibility)reader.ReadByte());
            case EventTag.GroundEffectHit:
                return new GroundEffectHitEvent(
                    reader.ReadEntityId(),
                    reader.ReadInt32(),
                    reader.ReadSkillId(),
                    reader.ReadInt32(),
                    reader.ReadInt32());
            case EventTag.GroundEffectSpawned:
                {
                    int groundEffectId = reader.ReadInt32();
                    EntityId ownerId = reader.ReadEntityId();
                    Team ownerTeam = reader.ReadTeam();
                    string skillId = reader.ReadSkillId();
                    Cell centerCell = reader.ReadCell();
                    int radiusCells = reader.ReadInt32();
                    double durationSeconds = reader.ReadSeconds();
                    GroundEffectShape shape = (GroundEffectShape)reader.ReadByte();

                    // Read the length prefix and cap it before allocation,
                    // then read exactly that many Cells.
                    ushort erasedCellCount = reader.ReadUInt16();
                    WireReader.RequireWithinBudget(
                        erasedCellCount,
                        MaxErasedCellsPerGroundEffectSpawn,
                        "ground effect spawn erased cell count");
                    // The list is created with the checked count as its capacity, so the loop
                    // fills it without regrowth. A prefix of 1500, for example, fails the check
                    // above and no list is made.
                    var erasedCells = new List<Cell>(erasedCellCount);
                    for (int i = 0; i < erasedCellCount; i++)
                        erasedCells.Add(reader.ReadCell());

                    return new GroundEffectSpawnedEvent(
                        groundEffectId,
                        ownerId,
                        ownerTeam,
                        skillId,
                        centerCell,
                        radiusCells,
                        durationSeconds,
                        shape: shape,
                        erasedCells: erasedCells);
                }
            case EventTag.HeldItemChanged:
                return new HeldItemChangedEvent(
                    reader.ReadEntityId(),
                    reader.ReadHeldItemId());
            case EventTag.HeldItemSwitchRejected:
                return new HeldItemSwitchRejectedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadHeldItemId(),
                    (HeldItemSwitchRejectReason)reader.ReadByte());
            case EventTag.LinkApplied:
                return new LinkAppliedEvent(
                    reader.ReadInt32(),
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadEntityId(),
                    reader.ReadSkillId());
            case EventTag.LinkEnded:
                return new LinkEndedEvent(
                    reader.ReadInt32(),
                    reader.ReadSkillId());
            case EventTag.SkillRejected:
                return new SkillRejectedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadSkillId(),
                    (SkillRejectReason)reader.ReadByte());
            case EventTag.StatusApplied:
                return new StatusAppliedEvent(
                    reader.ReadEntityId(),
                    reader.ReadStatusId(),
                    reader.ReadSeconds());
            case EventTag.StatusExpired:
                return new StatusExpiredEvent(
                    reader.ReadEntityId(),
                    reader.ReadStatusId(),
                    (StatusExpireReason)reader.ReadByte());
            case EventTag.WorldReset:
                return new WorldResetEvent();
            case EventTag.BuildRejected:
                return new BuildRejectedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    (BuildRejectReason)reader.ReadByte());
            // ReadPlayerBuild consumes the five stat bytes that follow the team, in the order
            // WritePlayerBuild wrote them.
            case EventTag.BuildApplied:
                return new BuildAppliedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    ReadPlayerBuild(reader));
            case EventTag.LoadoutRejected:
                return new LoadoutRejectedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    (LoadoutRejectReason)reader.ReadByte());
            case EventTag.LoadoutApplied:
                return new LoadoutAppliedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadInt32(),
                    reader.ReadInt32());
            // The amount is read even when hasAmount is false, because Write always puts it on the
            // wire. Skipping it would leave its bytes unread for whatever is decoded next.
            case EventTag.PotionUsed:
                {
                    EntityId entityId = reader.ReadEntityId();
                    var type = (PotionType)reader.ReadByte();
                    bool hasAmount = reader.ReadBool();
                    int amount = reader.ReadInt32();
                    return new PotionUsedEvent(
                        entityId, type, amount, hasAmount);
                }
            case EventTag.PotionRejected:
                return new PotionRejectedEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    (PotionType)reader.ReadByte(),
                    (PotionRejectReason)reader.ReadByte());
            case EventTag.MatchPhaseChanged:
                {
                    var phase = (MatchPhase)reader.ReadByte();
                    int roundNumber = reader.ReadInt32();
                    int roundWinsTeamA = reader.ReadInt32();
                    int roundWinsTeamB = reader.ReadInt32();
                    long phaseEndsAtTick = reader.ReadInt64();
                    // The winner team is read only when the presence flag is true. Otherwise
                    // matchWinner is null, matching the single false flag Write emits for an
                    // undecided match.
                    Team? matchWinner = reader.ReadBool()
                        ? reader.ReadTeam()
                        : null;
                    return new MatchPhaseChangedEvent(
                        phase, roundNumber,
                        roundWinsTeamA, roundWinsTeamB,
                        phaseEndsAtTick, matchWinner);
                }
            case EventTag.MeteorShadow:
                return new MeteorShadowEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadSkillId(),
                    reader.ReadCell());
            case EventTag.MeteorImpact:
                return new MeteorImpactEvent(
                    reader.ReadEntityId(),
                    reader.ReadTeam(),
                    reader.ReadSkillId(),
                    reader.ReadCell());
            case EventTag.GroundEffectBlockedHit:
                return new GroundEffectBlockedHitEvent(
                    reader.ReadEntityId(),
                    reader.ReadEntityId(),
                    reader.ReadInt32(),
                    reader.ReadSkillId(),
                    reader.ReadTeam(),
                    reader.ReadCell(),
                    reader.ReadInt32(),
                    reader.ReadInt32());
            case EventTag.BasicAttackSwing:
                return new BasicAttackSwingEvent(
                    reader.ReadEntityId(),
                    reader.ReadEntityId(),
                    reader.ReadCell(),
                    reader.ReadSeconds());
            // Both flag and value pairs are always present, so all four reads happen whatever the
            // flags hold. The constructor takes the two values before the two flags, a different
            // order from the wire, which is why locals are used.
            case EventTag.ManaSwapCompleted:
                {
                    EntityId casterId = reader.ReadEntityId();
                    EntityId targetId = reader.ReadEntityId();
                    bool hasCasterSpAfter = reader.ReadBool();
                    int casterSpAfter = reader.ReadInt32();
                    bool hasTargetSpAfter = reader.ReadBool();
                    int targetSpAfter = reader.ReadInt32();
                    return new ManaSwapCompletedEvent(
                        casterId, targetId,
                        casterSpAfter, targetSpAfter,
                        hasCasterSpAfter, hasTargetSpAfter);
                }
            case EventTag.ManaBurnCompleted:
                {
                    EntityId casterId = reader.ReadEntityId();
                    EntityId targetId = reader.ReadEntityId();
                    bool hasAmountBurned = reader.ReadBool();
                    int amountBurned = reader.ReadInt32();
                    // The constructor takes the amount before its flag, the reverse of the wire
                    // order, so the locals reorder them.
                    return new ManaBurnCompletedEvent(
                        casterId, targetId, amountBurned, hasAmountBurned);
                }
            case EventTag.Healed:
                {
                    EntityId casterId = reader.ReadEntityId();
                    EntityId targetId = reader.ReadEntityId();
                    bool hasAmount = reader.ReadBool();
                    int amount = reader.ReadInt32();
                    // Same fixed layout as the potion amount: flag then amount on the wire, amount
                    // then flag into the constructor.
                    return new HealedEvent(
                        casterId, targetId, amount, hasAmount);
                }
            case EventTag.ShieldAbsorbed:
                {
                    EntityId attackerId = reader.ReadEntityId();
                    EntityId targetId = reader.ReadEntityId();
                    int absorbed = reader.ReadInt32();
                    bool hasRemaining = reader.ReadBool();
                    int remainingCapacity = reader.ReadInt32();
                    int remainingHits = reader.ReadInt32();
                    // The constructor takes absorbed, capacity and hits before hasRemaining, while
                    // the wire puts the flag between absorbed and the two remaining values.
                    return new ShieldAbsorbedEvent(
                        attackerId, targetId,
                        absorbed, remainingCapacity, remainingHits, hasRemaining);
                }
            // The three entity ids are attacker, target and blocker, read in the order Write sent
            // them. Ids carry no role marker, so swapping two reads would silently swap those
            // roles.
            case EventTag.AttackBlocked:
                return new AttackBlockedEvent(
                    reader.ReadEntityId(), reader.ReadEntityId(), reader.ReadEntityId(),
                    reader.ReadSkillId(), reader.ReadCell(), reader.ReadCell());
            // Source then target, and From then To, mirror the Write case. The two cells are
            // identical in type, so only their position tells them apart.
            case EventTag.KnockedBack:
                return new KnockedBackEvent(
                    reader.ReadEntityId(), reader.ReadEntityId(),
                    reader.ReadCell(), reader.ReadCell());
            case EventTag.Teleported:
                return new TeleportedEvent(
                    reader.ReadEntityId(), reader.ReadSkillId(),
                    reader.ReadCell(), reader.ReadCell());
            case EventTag.KnockbackCollision:
            {
                // An out-of-range blocker byte is a malformed payload. It is
                // rejected before the cast.
                EntityId sourceId = reader.ReadEntityId();
                EntityId targetId = reader.ReadEntityId();
                Cell atCell = reader.ReadCell();
                byte blocker = reader.ReadByte();
                // The comparison treats KnockbackBlocker.Rooted as the highest valid value. Adding
                // a blocker kind above it requires changing this bound, or the new kind will be
                // rejected.
                if (blocker > (byte)KnockbackBlocker.Rooted)
                    throw new MalformedPacketException(
                        $"SimEventCodec.Read: unknown knockback blocker {blocker}.");
                // The cast is reached only with a byte that passed the bound above.
                return new KnockbackCollisionEvent(
                    sourceId, targetId, atCell, (KnockbackBlocker)blocker);
            }
            // Without a case the field layout is unknown, so the read stops here with
            // MalformedPacketException instead of guessing at the following bytes.
            default:
                throw new MalformedPacketException(
                    $"SimEventCodec.Read: unknown event tag {tag}.");
        }
    }

    /// <summary>
    /// Writes the five stats as single bytes in the fixed order Str, Agi, Vit, IntStat, Dex. Each
    /// stat must lie in 0..255 to round-trip through the byte cast.
    /// </summary>
    private static void WritePlayerBuild(WireWriter writer, PlayerBuild build)
    {
        writer.WriteByte((byte)build.Str);
        writer.WriteByte((byte)build.Agi);
        writer.WriteByte((byte)build.Vit);
        writer.WriteByte((byte)build.IntStat);
        writer.WriteByte((byte)build.Dex);
    }

    /// <summary>
    /// Reads five stat bytes and passes them positionally to the PlayerBuild constructor. That
    /// constructor's parameter order must match Str, Agi, Vit, IntStat, Dex, or each value lands on
    /// a different stat than WritePlayerBuild took it from.
    /// </summary>
    private static PlayerBuild ReadPlayerBuild(WireReader reader)
        => new(
            reader.ReadByte(),
            reader.ReadByte(),
            reader.ReadByte(),
            reader.ReadByte(),
            reader.ReadByte());
}
