/*
 * Encodes entity and ground-effect snapshots as per-field delta entries and decodes them again.
 * Encode writes a snapshot once into a single buffer and records where each field starts.
 * EncodedFields.Select then builds an entry holding the id, a 32-bit field mask and only the field
 * slices whose bits are set, caching the bytes for each mask. EntityMask and GroundEffectMask
 * produce that mask by comparing a snapshot with its baseline. ReadEntity or ReadGroundEffect
 * reads an entry back with defaults for absent fields, and Merge fills those fields from the
 * baseline using the same mask. Field bit numbers must therefore agree across every one of these
 * methods.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Stable per-field selections for same-instance snapshot bases. Bit 22
    /// of an entity selector marks a full entry rather than a field delta;
    /// every other bit selects one field in a fixed order.
    /// </summary>
    public static class FieldDeltaCodec
    {
        /// <summary>
        /// Bit 22 carries no payload. Encode gives field 22 a zero-length slice (offsets[22] equals
        /// offsets[23]), so setting it in Select only marks the entry in the mask header.
        /// </summary>
        public const uint EntityEntryBit = 1u << 22;
        /// <summary>
        /// Bits 0 through 22, i.e. 0x7FFFFF: the 22 field bits plus the entry bit. Select derives
        /// the same value from the 24-entry offset table, and ValidateMask rejects any bit above
        /// it.
        /// </summary>
        public const uint EntityFullMask = (1u << 23) - 1u;
        /// <summary>
        /// A full entry without the SP and cooldown bits: 0x7FFFFF with 0x180 and 0xC000 cleared
        /// gives 0x7F3E7F. Because this is a constant expression, it may refer to masks declared
        /// below it.
        /// </summary>
        public const uint EntityGuildMask =
            EntityFullMask & ~(EntitySpMask | EntityCooldownMask);
        /// <summary>
        /// A full entry with the HP bits cleared as well: 0x7F3E7F minus 0x60 gives 0x7F3E1F.
        /// ReadEntity accepts an entry only when its mask equals this, the guild mask or the full
        /// mask.
        /// </summary>
        public const uint EntityPublicMask =
            EntityFullMask & ~(EntityHpMask | EntitySpMask | EntityCooldownMask);
        /// <summary>
        /// HP is bits 5 and 6 (current and max), SP is bits 7 and 8, and the cooldown pair is bits
        /// 14 (skill delay) and 15 (per-skill cooldowns). ReadEntity sets the has-HP, has-SP and
        /// has-cooldowns flags when either bit of the matching pair is present.
        /// </summary>
        public const uint EntityHpMask = (1u << 5) | (1u << 6);
        public const uint EntitySpMask = (1u << 7) | (1u << 8);
        public const uint EntityCooldownMask = (1u << 14) | (1u << 15);
        /// <summary>
        /// Ground effects use eleven field bits, 0 to 10 (0x7FF), and have no entry bit.
        /// </summary>
        public const uint GroundEffectFullMask = (1u << 11) - 1u;

        public static bool IsEntityEntry(uint mask)
        {
            return (mask & EntityEntryBit) != 0;
        }

        /// <summary>
        /// Sets one bit for each field that differs between a and b, using bits 0 to 21 in the
        /// order Encode writes them; bit 22 is never set here. A result of 0 means nothing changed,
        /// and both ValidateMask and Select throw on a zero mask, so such an entity cannot be sent
        /// as a delta.
        /// </summary>
        public static uint EntityMask(EntitySnapshot a, EntitySnapshot b)
        {
            uint m = 0;
            if (a.Kind != b.Kind) m |= 1u << 0;
            if (a.Team != b.Team) m |= 1u << 1;
            if (a.CurrentCell != b.CurrentCell) m |= 1u << 2;
            if (a.NextCell != b.NextCell) m |= 1u << 3;
            if (!WireValueComparer.FloatEquals(a.EdgeProgress, b.EdgeProgress)) m |= 1u << 4;
            if (a.CurrentHp != b.CurrentHp) m |= 1u << 5;
            if (a.MaxHp != b.MaxHp) m |= 1u << 6;
            if (a.CurrentSp != b.CurrentSp) m |= 1u << 7;
            if (a.MaxSp != b.MaxSp) m |= 1u << 8;
            if (!WireValueComparer.StringEquals(a.CastingSkillId, b.CastingSkillId)) m |= 1u << 9;
            if (!WireValueComparer.FloatEquals(a.CastProgress, b.CastProgress)) m |= 1u << 10;
            // Seconds values are narrowed to float so they go through the same FloatEquals as the
            // float fields; doubles that agree as floats count as equal.
            if (!WireValueComparer.FloatEquals((float)a.CastTotalSeconds, (float)b.CastTotalSeconds)) m |= 1u << 11;
            if (a.IsFrozen != b.IsFrozen) m |= 1u << 12;
            if (!WireValueComparer.FloatEquals((float)a.FrozenRemainingSeconds,
                (float)b.FrozenRemainingSeconds)) m |= 1u << 13;
            if (!WireValueComparer.FloatEquals((float)a.SkillDelayRemainingSeconds,
                (float)b.SkillDelayRemainingSeconds)) m |= 1u << 14;
            if (!EntitySnapshotCodec.CooldownsEqual(
                a.CooldownsRemainingSeconds, b.CooldownsRemainingSeconds)) m |= 1u << 15;
            if (!WireValueComparer.StringEquals(a.CurrentHeldItemId, b.CurrentHeldItemId))
                m |= 1u << 16;
            if (a.IsDead != b.IsDead) m |= 1u << 17;
            if (a.IsFlinched != b.IsFlinched) m |= 1u << 18;
            if (!EntitySnapshotCodec.GenericStatusesEqual(
                a.GenericStatuses, b.GenericStatuses)) m |= 1u << 19;
            if (a.IsStoned != b.IsStoned) m |= 1u << 20;
            // The song id and the hole offsets share bit 21, so a change to either one resends
            // both.
            if (!EntitySnapshotCodec.PerformingEqual(a, b)) m |= 1u << 21;
            return m;
        }

        /// <summary>
        /// Writes every field of value once, in bit order, and stores in offsets[i] the buffer
        /// position where field i starts. The difference offsets[i + 1] minus offsets[i] is then
        /// field i's length, which Select uses to copy slices. The result is built from
        /// writer.ToArray() before the using block disposes the rented writer.
        /// </summary>
        public static EncodedFields Encode(
            EntitySnapshot value,
            IdCatalogue catalogue = null)
        {
            using (WireWriter writer = WireWriter.Rent(catalogue))
            {
                // The 24 offsets describe 23 fields: 22 payload fields plus the empty entry-bit
                // field. Select computes its full mask from this length.
                int[] offsets = new int[24];
                offsets[0] = writer.Length;
                writer.WriteEntityKind(value.Kind);
                offsets[1] = writer.Length;
                writer.WriteTeam(value.Team);
                offsets[2] = writer.Length;
                writer.WriteCell(value.CurrentCell);
                offsets[3] = writer.Length;
                writer.WriteNullableCell(value.NextCell);
                offsets[4] = writer.Length;
                writer.WriteFloat(value.EdgeProgress);
                offsets[5] = writer.Length;
                writer.WriteInt32(value.CurrentHp);
                offsets[6] = writer.Length;
                writer.WriteInt32(value.MaxHp);
                offsets[7] = writer.Length;
                writer.WriteInt32(value.CurrentSp);
                offsets[8] = writer.Length;
                writer.WriteInt32(value.MaxSp);
                offsets[9] = writer.Length;
                writer.WriteNullableSkillId(value.CastingSkillId);
                offsets[10] = writer.Length;
                writer.WriteFloat(value.CastProgress);
                offsets[11] = writer.Length;
                writer.WriteSeconds(value.CastTotalSeconds);
                offsets[12] = writer.Length;
                writer.WriteBool(value.IsFrozen);
                offsets[13] = writer.Length;
                writer.WriteSeconds(value.FrozenRemainingSeconds);
                offsets[14] = writer.Length;
                writer.WriteSeconds(value.SkillDelayRemainingSeconds);
                offsets[15] = writer.Length;
                WriteCooldowns(writer, value.CooldownsRemainingSeconds);
                offsets[16] = writer.Length;
                writer.WriteNullableHeldItemId(value.CurrentHeldItemId);
                offsets[17] = writer.Length;
                writer.WriteBool(value.IsDead);
                offsets[18] = writer.Length;
                writer.WriteBool(value.IsFlinched);
                offsets[19] = writer.Length;
                EntitySnapshotCodec.WriteGenericStatuses(
                    writer, value.GenericStatuses);
                offsets[20] = writer.Length;
                writer.WriteBool(value.IsStoned);
                offsets[21] = writer.Length;
                EntitySnapshotCodec.WritePerforming(
                    writer, value.PerformingSongId, value.PerformingHoleOffsets);
                // Both final entries hold the same position. This closes field 21 and gives entry
                // bit 22 a zero-length slice.
                offsets[22] = writer.Length;
                offsets[23] = writer.Length;
                return new EncodedFields(
                    value.Id.Value, writer.ToArray(), offsets, catalogue);
            }
        }

        /// <summary>
        /// Reads the id and mask, then only the fields whose bits are set, in the same bit order
        /// Encode wrote them. Absent fields get defaults (0, null, default struct, false), which
        /// Merge later replaces from a baseline.
        /// </summary>
        public static EntitySnapshot ReadEntity(WireReader reader, out uint mask)
        {
            EntityId id = reader.ReadEntityId();
            mask = reader.ReadUInt32();
            // A zero mask or any bit above 22 throws MalformedPacketException before any field is
            // read.
            ValidateMask(mask, EntityFullMask);
            // An entry bit must come with one of the three complete field sets. For example,
            // 0x7F3E7F passes, while 0x400020 (entry bit plus current HP only) throws.
            if (IsEntityEntry(mask) &&
                mask != EntityFullMask &&
                mask != EntityGuildMask &&
                mask != EntityPublicMask)
                throw new MalformedPacketException("Incomplete entity entry.");
            EntityKind kind = (mask & (1u << 0)) != 0
                ? reader.ReadEntityKind()
                : default(EntityKind);
            Team team = (mask & (1u << 1)) != 0
                ? reader.ReadTeam()
                : default(Team);
            Cell cell = (mask & (1u << 2)) != 0
                ? reader.ReadCell()
                : default(Cell);
            Cell? next = (mask & (1u << 3)) != 0
                ? reader.ReadNullableCell()
                : default(Cell?);
            float progress = (mask & (1u << 4)) != 0 ? reader.ReadFloat() : 0;
            int hp = (mask & (1u << 5)) != 0 ? reader.ReadInt32() : 0;
            int maxHp = (mask & (1u << 6)) != 0 ? reader.ReadInt32() : 0;
            int sp = (mask & (1u << 7)) != 0 ? reader.ReadInt32() : 0;
            int maxSp = (mask & (1u << 8)) != 0 ? reader.ReadInt32() : 0;
            string skill = (mask & (1u << 9)) != 0
                ? reader.ReadNullableSkillId()
                : null;
            float castProgress = (mask & (1u << 10)) != 0 ? reader.ReadFloat() : 0;
            double castTotal = (mask & (1u << 11)) != 0 ? reader.ReadSeconds() : 0;
            // The && short-circuit matters here: ReadBool runs, and takes its value from the
            // reader, only when the bit is set.
            bool frozen = (mask & (1u << 12)) != 0 && reader.ReadBool();
            double frozenRemaining = (mask & (1u << 13)) != 0
                ? reader.ReadSeconds()
                : 0;
            double delay = (mask & (1u << 14)) != 0 ? reader.ReadSeconds() : 0;
            // ReadCooldowns turns a zero count into null, so an empty cooldown set and an absent
            // field both decode as null.
            IReadOnlyDictionary<string, double> cooldowns =
                (mask & (1u << 15)) != 0 ? ReadCooldowns(reader) : null;
            string held = (mask & (1u << 16)) != 0
                ? reader.ReadNullableHeldItemId()
                : null;
            bool dead = (mask & (1u << 17)) != 0 && reader.ReadBool();
            bool flinched = (mask & (1u << 18)) != 0 && reader.ReadBool();
            GenericStatusSnapshot[] statuses = (mask & (1u << 19)) != 0
                ? EntitySnapshotCodec.ReadGenericStatuses(reader)
                : null;
            bool stoned = (mask & (1u << 20)) != 0 && reader.ReadBool();
            IReadOnlyList<Cell> performingHoles = null;
            string performingSongId = (mask & (1u << 21)) != 0
                ? EntitySnapshotCodec.ReadPerforming(reader, out performingHoles)
                : null;
            // When a next cell exists, the world position is interpolated between the two cells by
            // edge progress; otherwise it is taken from the current cell. For a delta without bits
            // 2 to 4 this uses defaults, and Merge recomputes it from the merged values.
            Vec2 world = next.HasValue
                ? Vec2.Lerp(cell, next.Value, progress)
                : Vec2.FromCell(cell);
            // The has flags come from the mask. The public mask 0x7F3E1F has none of bits 5, 6, 7,
            // 8, 14 or 15, so all three flags are false. The guild mask gives true, false, false.
            return new EntitySnapshot(
                id,
                cell,
                next,
                progress,
                world,
                kind,
                hp,
                maxHp,
                sp,
                maxSp,
                skill,
                castProgress,
                frozen,
                frozenRemaining,
                castTotal,
                delay,
                cooldowns,
                held,
                team,
                dead,
                (mask & EntityHpMask) != 0,
                (mask & EntitySpMask) != 0,
                (mask & EntityCooldownMask) != 0,
                false,
                false,
                flinched,
                statuses,
                stoned,
                performingSongId,
                performingHoles,
                null);
        }

        /// <summary>
        /// Takes each field from value when its bit is set and from baseline otherwise, using the
        /// same bit assignment as ReadEntity. Bit 22 is not consulted, so a full entry takes every
        /// field from value. For example, with mask 0x20 only CurrentHp comes from value, and MaxHp
        /// and everything else keep the baseline's values.
        /// </summary>
        public static EntitySnapshot Merge(
            EntitySnapshot value,
            EntitySnapshot baseline,
            uint mask)
        {
            // The id always comes from value. The mask has no id bit, and nothing here checks that
            // baseline belongs to the same entity.
            EntityId id = value.Id;
            EntityKind kind = (mask & (1u << 0)) != 0
                ? value.Kind
                : baseline.Kind;
            Team team = (mask & (1u << 1)) != 0
                ? value.Team
                : baseline.Team;
            Cell cell = (mask & (1u << 2)) != 0
                ? value.CurrentCell
                : baseline.CurrentCell;
            Cell? next = (mask & (1u << 3)) != 0
                ? value.NextCell
                : baseline.NextCell;
            float progress = (mask & (1u << 4)) != 0
                ? value.EdgeProgress
                : baseline.EdgeProgress;
            int hp = (mask & (1u << 5)) != 0
                ? value.CurrentHp
                : baseline.CurrentHp;
            int maxHp = (mask & (1u << 6)) != 0 ? value.MaxHp : baseline.MaxHp;
            int sp = (mask & (1u << 7)) != 0
                ? value.CurrentSp
                : baseline.CurrentSp;
            int maxSp = (mask & (1u << 8)) != 0 ? value.MaxSp : baseline.MaxSp;
            string skill = (mask & (1u << 9)) != 0
                ? value.CastingSkillId
                : baseline.CastingSkillId;
            float castProgress = (mask & (1u << 10)) != 0
                ? value.CastProgress
                : baseline.CastProgress;
            double castTotal = (mask & (1u << 11)) != 0
                ? value.CastTotalSeconds
                : baseline.CastTotalSeconds;
            bool frozen = (mask & (1u << 12)) != 0
                ? value.IsFrozen
                : baseline.IsFrozen;
            double frozenRemaining = (mask & (1u << 13)) != 0
                ? value.FrozenRemainingSeconds
                : baseline.FrozenRemainingSeconds;
            double delay = (mask & (1u << 14)) != 0
                ? value.SkillDelayRemainingSeconds
                : baseline.SkillDelayRemainingSeconds;
            IReadOnlyDictionary<string, double> cooldowns = (mask & (1u << 15)) != 0
                ? value.CooldownsRemainingSeconds
                : baseline.CooldownsRemainingSeconds;
            string held = (mask & (1u << 16)) != 0
                ? value.CurrentHeldItemId
                : baseline.CurrentHeldItemId;
            bool dead = (mask & (1u << 17)) != 0 ? value.IsDead : baseline.IsDead;
            bool flinched = (mask & (1u << 18)) != 0
                ? value.IsFlinched
                : baseline.IsFlinched;
            IReadOnlyList<GenericStatusSnapshot> statuses = (mask & (1u << 19)) != 0
                ? value.GenericStatuses
                : baseline.GenericStatuses;
            bool stoned = (mask & (1u << 20)) != 0 ? value.IsStoned : baseline.IsStoned;
            string songId = (mask & (1u << 21)) != 0
                ? value.PerformingSongId
                : baseline.PerformingSongId;
            // Hole offsets follow the same bit as the song id, which keeps the two in step.
            IReadOnlyList<Cell> holes = (mask & (1u << 21)) != 0
                ? value.PerformingHoleOffsets
                : baseline.PerformingHoleOffsets;
            // Recomputed from the merged cell, next cell and progress, so a delta that changes
            // only edge progress still moves the world position.
            Vec2 world = next.HasValue
                ? Vec2.Lerp(cell, next.Value, progress)
                : Vec2.FromCell(cell);
            // The has-HP, has-SP and has-cooldowns flags come from baseline, not from the mask, so
            // merging a delta never changes which of these groups the snapshot claims to contain.
            return new EntitySnapshot(
                id,
                cell,
                next,
                progress,
                world,
                kind,
                hp,
                maxHp,
                sp,
                maxSp,
                skill,
                castProgress,
                frozen,
                frozenRemaining,
                castTotal,
                delay,
                cooldowns,
                held,
                team,
                dead,
                baseline.HasHp,
                baseline.HasSp,
                baseline.HasCooldowns,
                false,
                false,
                flinched,
                statuses,
                stoned,
                songId,
                holes,
                null);
        }

        /// <summary>
        /// Ground-effect counterpart of EntityMask, using bits 0 to 10 in Encode order.
        /// RemainingSeconds is compared as a float, and the list fields are compared through the
        /// GroundEffectSnapshotCodec helpers.
        /// </summary>
        public static uint GroundEffectMask(
            GroundEffectSnapshot a,
            GroundEffectSnapshot b)
        {
            uint m = 0;
            if (a.OwnerId != b.OwnerId) m |= 1u << 0;
            if (a.OwnerTeam != b.OwnerTeam) m |= 1u << 1;
            if (!WireValueComparer.StringEquals(a.SkillId, b.SkillId)) m |= 1u << 2;
            if (a.CenterCell != b.CenterCell) m |= 1u << 3;
            if (a.FootprintRadiusCells != b.FootprintRadiusCells) m |= 1u << 4;
            if (!WireValueComparer.FloatEquals(
                (float)a.RemainingSeconds, (float)b.RemainingSeconds)) m |= 1u << 5;
            if (!GroundEffectSnapshotCodec.HitCountsEqual(
                a.HitCounts, b.HitCounts)) m |= 1u << 6;
            if (a.Shape != b.Shape) m |= 1u << 7;
            if (a.BlockedHitCount != b.BlockedHitCount) m |= 1u << 8;
            if (!GroundEffectSnapshotCodec.ErasedCellsEqual(
                a.ErasedCells, b.ErasedCells)) m |= 1u << 9;
            if (a.SeedIndex != b.SeedIndex) m |= 1u << 10;
            return m;
        }

        /// <summary>
        /// Uses the same offset scheme as the entity Encode, with 12 offsets for 11 fields and no
        /// empty entry field, so Select's derived full mask is 0x7FF.
        /// </summary>
        public static EncodedFields Encode(
            GroundEffectSnapshot value,
            IdCatalogue catalogue = null)
        {
            using (WireWriter writer = WireWriter.Rent(catalogue))
            {
                int[] offsets = new int[12];
                offsets[0] = writer.Length;
                writer.WriteEntityId(value.OwnerId);
                offsets[1] = writer.Length;
                writer.WriteTeam(value.OwnerTeam);
                offsets[2] = writer.Length;
                writer.WriteSkillId(value.SkillId);
                offsets[3] = writer.Length;
                writer.WriteCell(value.CenterCell);
                offsets[4] = writer.Length;
                writer.WriteInt32(value.FootprintRadiusCells);
                offsets[5] = writer.Length;
                writer.WriteSeconds(value.RemainingSeconds);
                offsets[6] = writer.Length;
                WriteHitCounts(writer, value.HitCounts);
                offsets[7] = writer.Length;
                // Shape is written as a single byte, and ReadGroundEffect casts that byte straight
                // back to GroundEffectShape.
                writer.WriteByte((byte)value.Shape);
                offsets[8] = writer.Length;
                writer.WriteInt32(value.BlockedHitCount);
                offsets[9] = writer.Length;
                WriteErasedCells(writer, value.ErasedCells);
                offsets[10] = writer.Length;
                // EncodeSeedIndex packs the nullable seed index into one byte, and DecodeSeedIndex
                // reverses it on read.
                writer.WriteByte(GroundEffectSnapshotCodec.EncodeSeedIndex(
                    value.SeedIndex));
                offsets[11] = writer.Length;
                return new EncodedFields(
                    value.Id, writer.ToArray(), offsets, catalogue);
            }
        }

        /// <summary>
        /// Reads an int32 id and the mask, then the set fields in bit order. Absent list fields
        /// become empty arrays rather than null, unlike entity cooldowns and statuses.
        /// </summary>
        public static GroundEffectSnapshot ReadGroundEffect(
            WireReader reader,
            out uint mask)
        {
            int id = reader.ReadInt32();
            mask = reader.ReadUInt32();
            // Rejects a zero mask and any bit above 10.
            ValidateMask(mask, GroundEffectFullMask);
            EntityId owner = (mask & (1u << 0)) != 0
                ? reader.ReadEntityId()
                : default(EntityId);
            Team team = (mask & (1u << 1)) != 0
                ? reader.ReadTeam()
                : default(Team);
            string skill = (mask & (1u << 2)) != 0
                ? reader.ReadSkillId()
                : null;
            Cell center = (mask & (1u << 3)) != 0
                ? reader.ReadCell()
                : default(Cell);
            int radius = (mask & (1u << 4)) != 0 ? reader.ReadInt32() : 0;
            double remaining = (mask & (1u << 5)) != 0 ? reader.ReadSeconds() : 0;
            IReadOnlyList<GroundEffectHitCount> hitCounts = (mask & (1u << 6)) != 0
                ? ReadHitCounts(reader)
                : Array.Empty<GroundEffectHitCount>();
            GroundEffectShape shape = (mask & (1u << 7)) != 0
                ? (GroundEffectShape)reader.ReadByte()
                : default(GroundEffectShape);
            int blocked = (mask & (1u << 8)) != 0 ? reader.ReadInt32() : 0;
            IReadOnlyList<Cell> erased = (mask & (1u << 9)) != 0
                ? ReadErasedCells(reader)
                : Array.Empty<Cell>();
            // An absent seed decodes as null, not as seed 0.
            int? seedIndex = (mask & (1u << 10)) != 0
                ? GroundEffectSnapshotCodec.DecodeSeedIndex(reader.ReadByte())
                : new int?();
            // On this path visibility is always Everyone and the EntityId? argument is always
            // null, whatever the encoded snapshot held; Merge does the same.
            return new GroundEffectSnapshot(
                id,
                owner,
                skill,
                center,
                radius,
                remaining,
                team,
                EventVisibility.Everyone,
                hitCounts,
                shape,
                blocked,
                erased,
                new EntityId?(),
                seedIndex);
        }

        /// <summary>
        /// Same rule as the entity Merge: value's field when its bit is set, baseline's otherwise,
        /// with the id always taken from value.
        /// </summary>
        public static GroundEffectSnapshot Merge(
            GroundEffectSnapshot value,
            GroundEffectSnapshot baseline,
            uint mask)
        {
            int id = value.Id;
            EntityId owner = (mask & (1u << 0)) != 0
                ? value.OwnerId
                : baseline.OwnerId;
            Team team = (mask & (1u << 1)) != 0
                ? value.OwnerTeam
                : baseline.OwnerTeam;
            string skill = (mask & (1u << 2)) != 0
                ? value.SkillId
                : baseline.SkillId;
            Cell center = (mask & (1u << 3)) != 0
                ? value.CenterCell
                : baseline.CenterCell;
            int radius = (mask & (1u << 4)) != 0
                ? value.FootprintRadiusCells
                : baseline.FootprintRadiusCells;
            double remaining = (mask & (1u << 5)) != 0
                ? value.RemainingSeconds
                : baseline.RemainingSeconds;
            IReadOnlyList<GroundEffectHitCount> hitCounts = (mask & (1u << 6)) != 0
                ? value.HitCounts
                : baseline.HitCounts;
            GroundEffectShape shape = (mask & (1u << 7)) != 0
                ? value.Shape
                : baseline.Shape;
            int blocked = (mask & (1u << 8)) != 0
                ? value.BlockedHitCount
                : baseline.BlockedHitCount;
            IReadOnlyList<Cell> erased = (mask & (1u << 9)) != 0
                ? value.ErasedCells
                : baseline.ErasedCells;
            int? seedIndex = (mask & (1u << 10)) != 0
                ? value.SeedIndex
                : baseline.SeedIndex;
            return new GroundEffectSnapshot(
                id,
                owner,
                skill,
                center,
                radius,
                remaining,
                team,
                EventVisibility.Everyone,
                hitCounts,
                shape,
                blocked,
                erased,
                new EntityId?(),
                seedIndex);
        }

        /// <summary>
        /// A zero mask is rejected as well, so every entry must carry at least one field.
        /// </summary>
        private static void ValidateMask(uint mask, uint full)
        {
            if (mask == 0 || (mask & ~full) != 0)
                throw new MalformedPacketException("Invalid snapshot field mask.");
        }

        /// <summary>
        /// The count must fit in the single count byte. RequireWithinBudget checks it against 255
        /// first, and the checked cast would throw OverflowException beyond that. Entries are
        /// written in the order EntitySnapshotCodec.NextCooldown gives from the previous key
        /// (starting with null), not in the dictionary's enumeration order.
        /// </summary>
        private static void WriteCooldowns(
            WireWriter writer,
            IReadOnlyDictionary<string, double> values)
        {
            WireReader.RequireWithinBudget(
                values.Count, byte.MaxValue, "cooldown count");
            writer.WriteByte(checked((byte)values.Count));
            string previous = null;
            for (int i = 0; i < values.Count; ++i)
            {
                // The loop runs values.Count times, so each key is written exactly once only if
                // NextCooldown steps through distinct keys.
                KeyValuePair<string, double> next =
                    EntitySnapshotCodec.NextCooldown(values, previous);
                writer.WriteSkillId(next.Key);
                writer.WriteSeconds(next.Value);
                previous = next.Key;
            }
        }

        /// <summary>
        /// A count of zero yields null rather than an empty dictionary. A repeated skill id
        /// overwrites the earlier value through the indexer instead of throwing. The byte count is
        /// capped at 255, the same budget WriteCooldowns enforces.
        /// </summary>
        private static Dictionary<string, double> ReadCooldowns(WireReader reader)
        {
            byte count = reader.ReadByte();
            if (count == 0) return null;
            Dictionary<string, double> result =
                new Dictionary<string, double>(count);
            for (int i = 0; i < count; ++i)
                result[reader.ReadSkillId()] = reader.ReadSeconds();
            return result;
        }

        /// <summary>
        /// The count is checked against MaxHitCountsPerGroundEffect and written as a ushort. Each
        /// hit count is cast to short under checked, so a value outside -32768..32767 throws
        /// OverflowException.
        /// </summary>
        private static void WriteHitCounts(
            WireWriter writer,
            IReadOnlyList<GroundEffectHitCount> values)
        {
            WireReader.RequireWithinBudget(
                values.Count, GroundEffectSnapshotCodec.MaxHitCountsPerGroundEffect, "ground effect hit count count");
            writer.WriteUInt16(checked((ushort)values.Count));
            for (int i = 0; i < values.Count; ++i)
            {
                writer.WriteEntityId(values[i].TargetId);
                writer.WriteInt16(checked((short)values[i].HitCount));
            }
        }

        private static IReadOnlyList<GroundEffectHitCount> ReadHitCounts(
            WireReader reader)
        {
            ushort count = reader.ReadUInt16();
            // The budget is checked before allocating, so a count read from the packet cannot size
            // the array past the per-effect maximum.
            WireReader.RequireWithinBudget(
                count, GroundEffectSnapshotCodec.MaxHitCountsPerGroundEffect, "ground effect hit count count");
            GroundEffectHitCount[] result = new GroundEffectHitCount[count];
            for (int i = 0; i < count; ++i)
                result[i] = new GroundEffectHitCount(
                    reader.ReadEntityId(), reader.ReadInt16());
            return result;
        }

        /// <summary>
        /// Uses the same count-prefixed layout as hit counts: a ushort count with a budget check on
        /// both write and read, then each cell in list order.
        /// </summary>
        private static void WriteErasedCells(
            WireWriter writer,
            IReadOnlyList<Cell> values)
        {
            WireReader.RequireWithinBudget(
                values.Count, GroundEffectSnapshotCodec.MaxErasedCellsPerGroundEffect, "ground effect erased cell count");
            writer.WriteUInt16(checked((ushort)values.Count));
            for (int i = 0; i < values.Count; ++i)
                writer.WriteCell(values[i]);
        }

        private static IReadOnlyList<Cell> ReadErasedCells(WireReader reader)
        {
            ushort count = reader.ReadUInt16();
            // Checked before the array is allocated, as in ReadHitCounts.
            WireReader.RequireWithinBudget(
                count, GroundEffectSnapshotCodec.MaxErasedCellsPerGroundEffect, "ground effect erased cell count");
            Cell[] result = new Cell[count];
            for (int i = 0; i < count; ++i) result[i] = reader.ReadCell();
            return result;
        }
    }

    /// <summary>
    /// Holds one snapshot's complete field encoding and its offset table, and builds and caches a
    /// per-mask entry from them on demand.
    /// </summary>
    public sealed class EncodedFields
    {
        private readonly IdCatalogue _catalogue;
        private readonly int _id;
        private readonly byte[] _bytes;
        private readonly int[] _offsets;
        /// <summary>
        /// Built entries keyed by mask. Only masks that passed validation are stored, since an
        /// invalid mask throws before Add.
        /// </summary>
        private readonly Dictionary<uint, byte[]> _variants =
            new Dictionary<uint, byte[]>();

        internal EncodedFields(
            int id,
            byte[] bytes,
            int[] offsets,
            IdCatalogue catalogue)
        {
            _catalogue = catalogue; _id = id;
            _bytes = bytes; _offsets = offsets;
        }

        /// <summary>
        /// Returns the id, the mask and the concatenated slices for each set bit in ascending
        /// order. A cache hit is checked before validation and returns the very same array, so
        /// callers should not modify it.
        /// </summary>
        public byte[] Select(uint mask)
        {
            byte[] cached;
            if (_variants.TryGetValue(mask, out cached)) return cached;

            // The field count is one less than the offset count: 24 offsets give 0x7FFFFF for
            // entities, and 12 give 0x7FF for ground effects.
            uint full = (1u << (_offsets.Length - 1)) - 1u;
            if (mask == 0 || (mask & ~full) != 0)
                throw new ArgumentOutOfRangeException("mask");
            using (WireWriter writer = WireWriter.Rent(_catalogue))
            {
                writer.WriteInt32(_id);
                writer.WriteUInt32(mask);
                // For example, entity mask 0xA0 (bits 5 and 7) copies offsets[5]..offsets[6]
                // (current HP), then offsets[7]..offsets[8] (current SP). With the entry bit set,
                // bit 22 adds zero bytes.
                for (int i = 0; i < _offsets.Length - 1; ++i)
                    if ((mask & (1u << i)) != 0)
                        writer.WriteBytes(_bytes, _offsets[i],
                            _offsets[i + 1] - _offsets[i]);
                cached = writer.ToArray();
                _variants.Add(mask, cached);
                return cached;
            }
        }
    }
}
