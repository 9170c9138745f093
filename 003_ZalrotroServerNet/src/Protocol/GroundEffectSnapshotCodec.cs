/*
 * Serializes a ground-effect snapshot field by field and reads it back, checking list counts and
 * the seed byte along the way. WriteFull and ReadFull must keep the same field order, since
 * nothing on the wire names a field. AreEqual compares only the fields the wire carries, so a
 * snapshot can be checked against a decoded copy of itself. The two list comparers it uses can
 * also be called on their own.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    // Codec for the ground-effect fields of a snapshot.
    public static class GroundEffectSnapshotCodec
    {
        // Caps that let ReadFull reserve small, bounded capacities. These stay well
        // below the 65,535-entry ushort ceiling.
        internal const int MaxErasedCellsPerGroundEffect = 1024;
        internal const int MaxHitCountsPerGroundEffect = 1024;

        // seedIndex on the wire: 0 = none, otherwise seedIndex + 1. A byte > 3 is malformed.
        public static byte EncodeSeedIndex(int? seedIndex)
        {
            // Null is sent as 0, leaving 1 to 3 for seed indices 0 to 2; for example, seed index 2
            // is sent as 3.
            if (seedIndex == null)
            {
                return 0;
            }
            // The checked cast throws OverflowException when seedIndex + 1 falls outside 0 to 255,
            // rather than wrapping to another byte.
            return checked((byte)(seedIndex.Value + 1));
        }

        public static int? DecodeSeedIndex(byte b)
        {
            if (b > 3)
            {
                throw new MalformedPacketException("Invalid seed index.");
            }
            // Byte 0 decodes to null, and 1 to 3 decode to 0 to 2, the inverse of EncodeSeedIndex.
            return b == 0 ? null : b - 1;
        }

        // `time` is omitted by design (the protocol mirror can diverge from the
        // simulation).
        public static void WriteFull(WireWriter writer, GroundEffectSnapshot snapshot)
        {
            // Wire order is id, owner, team, skill, center, radius, seconds, shape, blocked count,
            // erased cells, hit counts, seed byte; ReadFull reads in exactly this sequence.
            writer.WriteInt32(snapshot.Id);
            writer.WriteEntityId(snapshot.OwnerId);
            writer.WriteTeam(snapshot.OwnerTeam);
            writer.WriteSkillId(snapshot.SkillId);
            writer.WriteCell(snapshot.CenterCell);
            writer.WriteInt32(snapshot.FootprintRadiusCells);
            writer.WriteSeconds(snapshot.RemainingSeconds);
            writer.WriteByte((byte)snapshot.Shape);
            writer.WriteInt32(snapshot.BlockedHitCount);
            // Counts go out as ushort prefixes with an unchecked cast, and ReadFull rejects any
            // count above 1024, so longer lists do not survive decoding.
            writer.WriteUInt16((ushort)snapshot.ErasedCells.Count);
            for (int i = 0; i < snapshot.ErasedCells.Count; i++)
            {
                writer.WriteCell(snapshot.ErasedCells[i]);
            }
            writer.WriteUInt16((ushort)snapshot.HitCounts.Count);
            for (int i = 0; i < snapshot.HitCounts.Count; i++)
            {
                GroundEffectHitCount hit = snapshot.HitCounts[i];
                writer.WriteEntityId(hit.TargetId);
                // Hit counts travel as 16-bit values; the checked cast throws instead of sending a
                // wrapped number when a count lies outside the short range.
                writer.WriteInt16(checked((short)hit.HitCount));
            }
            writer.WriteByte(EncodeSeedIndex(snapshot.SeedIndex));
        }

        public static GroundEffectSnapshot ReadFull(WireReader reader)
        {
            int id = reader.ReadInt32();
            EntityId ownerId = reader.ReadEntityId();
            Team ownerTeam = reader.ReadTeam();
            string skillId = reader.ReadSkillId();
            Cell centerCell = reader.ReadCell();
            int footprintRadiusCells = reader.ReadInt32();
            double remainingSeconds = reader.ReadSeconds();
            GroundEffectShape shape = (GroundEffectShape)reader.ReadByte();
            int blockedHitCount = reader.ReadInt32();

            ushort erasedCount = reader.ReadUInt16();
            // Validating the count before the list is built keeps the reserved capacity bounded by
            // the cap rather than by whatever ushort the packet claims.
            WireReader.RequireWithinBudget(erasedCount, MaxErasedCellsPerGroundEffect, "ground effect erased cell count");
            List<Cell> erasedCells = new List<Cell>(erasedCount);
            for (int i = 0; i < erasedCount; i++)
            {
                erasedCells.Add(reader.ReadCell());
            }

            ushort hitCountCount = reader.ReadUInt16();
            WireReader.RequireWithinBudget(hitCountCount, MaxHitCountsPerGroundEffect, "ground effect hit count count");
            List<GroundEffectHitCount> hitCounts = new List<GroundEffectHitCount>(hitCountCount);
            for (int i = 0; i < hitCountCount; i++)
            {
                EntityId targetId = reader.ReadEntityId();
                short hitCount = reader.ReadInt16();
                hitCounts.Add(new GroundEffectHitCount(targetId, hitCount));
            }

            // The seed byte comes last, so a bad value is only detected after every other field
            // has been read.
            int? seedIndex = DecodeSeedIndex(reader.ReadByte());

            // Visibility is always Everyone after a read and the argument after erasedCells is
            // always null, so those fields never compare equal to a non-default source and
            // AreEqual skips them.
            return new GroundEffectSnapshot(
                id,
                ownerId,
                skillId,
                centerCell,
                footprintRadiusCells,
                remainingSeconds,
                ownerTeam,
                EventVisibility.Everyone,
                hitCounts,
                shape,
                blockedHitCount,
                erasedCells,
                null,
                seedIndex);
        }

        // Field-wise equality. `time` is excluded by design, like WriteFull; remaining seconds compare as single precision.
        public static bool AreEqual(GroundEffectSnapshot a, GroundEffectSnapshot b)
        {
            // Scalar fields are checked first; the list comparisons run only when all of them
            // match.
            if (a.Id != b.Id
                || a.OwnerId != b.OwnerId
                || a.OwnerTeam != b.OwnerTeam
                || !WireValueComparer.StringEquals(a.SkillId, b.SkillId)
                || a.CenterCell != b.CenterCell
                || a.FootprintRadiusCells != b.FootprintRadiusCells
                || a.Shape != b.Shape
                || a.BlockedHitCount != b.BlockedHitCount
                || a.SeedIndex != b.SeedIndex
                || !WireValueComparer.FloatEquals((float)a.RemainingSeconds, (float)b.RemainingSeconds))
            {
                return false;
            }

            if (!ErasedCellsEqual(a.ErasedCells, b.ErasedCells))
            {
                return false;
            }

            return HitCountsEqual(a.HitCounts, b.HitCounts);
        }

        // Exact-order cell comparison.
        public static bool ErasedCellsEqual(IReadOnlyList<Cell> a, IReadOnlyList<Cell> b)
        {
            // A length mismatch ends the check before any element is indexed, which also keeps
            // b[i] within range.
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        // Exact-order hit-count comparison.
        internal static bool HitCountsEqual(IReadOnlyList<GroundEffectHitCount> a, IReadOnlyList<GroundEffectHitCount> b)
        {
            // As with erased cells, equal length is required first; then each pair must match on
            // both target and count at the same index.
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                GroundEffectHitCount aHit = a[i];
                GroundEffectHitCount bHit = b[i];
                if (aHit.TargetId != bHit.TargetId || aHit.HitCount != bHit.HitCount)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
