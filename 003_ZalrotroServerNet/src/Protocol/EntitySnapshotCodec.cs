/*
 * Writes one entity snapshot to a WireWriter field by field and reads it back from a WireReader in
 * exactly the same order, so WriteFull and ReadFull have to change together. Cooldowns go out
 * sorted by ordinal skill id. NextCooldown picks them one at a time from the dictionary instead of
 * building a sorted copy. Generic statuses carry an extra data byte only for the spirits status,
 * and a performing song adds signed-byte hole offsets. AreEqual and its helpers compare every wire
 * field, using WireValueComparer for bitwise float equality and scalar-aware string equality.
 * ReadFull rebuilds the world position from the cell pair and edge progress.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>
    /// Encodes/decodes a single EntitySnapshot into a payload buffer.
    /// Used inside both full snapshot ('every') and per-entity deltas.
    /// </summary>
    public static class EntitySnapshotCodec
    {
        /// <summary>Id of the generic status whose entries carry a <c>data</c> byte.</summary>
        internal const string SpiritsStatusId = "spirits";

        /// <summary>
        /// Serializes a full snapshot. Every field, no dirty flag suppression.
        /// </summary>
        public static void WriteFull(WireWriter writer, EntitySnapshot snapshot)
        {
            // This sequence is the wire layout. ReadFull reads the fields in the same order, so
            // any reordering or new field must be mirrored there or every later field is misread.
            writer.WriteEntityId(snapshot.Id);
            writer.WriteEntityKind(snapshot.Kind);
            writer.WriteTeam(snapshot.Team);
            writer.WriteCell(snapshot.CurrentCell);
            writer.WriteNullableCell(snapshot.NextCell);
            writer.WriteFloat(snapshot.EdgeProgress);
            writer.WriteInt32(snapshot.CurrentHp);
            writer.WriteInt32(snapshot.MaxHp);
            writer.WriteInt32(snapshot.CurrentSp);
            writer.WriteInt32(snapshot.MaxSp);
            writer.WriteNullableSkillId(snapshot.CastingSkillId);
            writer.WriteFloat(snapshot.CastProgress);
            writer.WriteSeconds(snapshot.CastTotalSeconds);
            writer.WriteBool(snapshot.IsFrozen);
            writer.WriteSeconds(snapshot.FrozenRemainingSeconds);
            writer.WriteSeconds(snapshot.SkillDelayRemainingSeconds);

            var cooldowns = snapshot.CooldownsRemainingSeconds;
            // The count goes out as a single byte, so it is checked against 255 first. Otherwise
            // the cast would wrap, and 256 cooldowns would be written as 0.
            WireReader.RequireWithinBudget(cooldowns.Count, byte.MaxValue, "cooldown count");
            writer.WriteByte((byte)cooldowns.Count);

            // Wire format stays a sequence sorted by ordinal skill id.
            string previousCooldownId = null;
            // Each pass emits the smallest key that is ordinally greater than the one before. Keys
            // {"b","a","c"} therefore go out as a, b, c. This takes O(n²) comparisons but needs no
            // sorted copy.
            for (int i = 0; i < cooldowns.Count; i++)
            {
                // Dictionary keys are distinct, so each strictly-greater search finds a new entry,
                // and exactly Count entries are emitted.
                KeyValuePair<string, double> cooldown = NextCooldown(cooldowns, previousCooldownId);
                writer.WriteSkillId(cooldown.Key);
                writer.WriteSeconds(cooldown.Value);
                previousCooldownId = cooldown.Key;
            }

            writer.WriteNullableHeldItemId(snapshot.CurrentHeldItemId);
            writer.WriteBool(snapshot.IsDead);
            writer.WriteBool(snapshot.IsFlinched);
            WriteGenericStatuses(writer, snapshot.GenericStatuses);
            writer.WriteBool(snapshot.IsStoned);
            WritePerforming(writer, snapshot.PerformingSongId, snapshot.PerformingHoleOffsets);
        }

        /// <summary>
        /// A null song id ends the block with nothing after it. Otherwise a count byte follows,
        /// then two bytes per hole, so holes must be non-null whenever songId is non-null.
        /// </summary>
        internal static void WritePerforming(
            WireWriter writer,
            string songId,
            IReadOnlyList<Cell> holes)
        {
            writer.WriteNullableSkillId(songId);
            if (songId == null)
            {
                return;
            }

            WireReader.RequireWithinBudget(
                holes.Count,
                byte.MaxValue,
                "performing hole count");
            writer.WriteByte((byte)holes.Count);
            for (int i = 0; i < holes.Count; i++)
            {
                // The checked sbyte cast throws OverflowException for an offset outside -128..127
                // instead of wrapping. The byte cast then keeps the two's-complement bits, so -1
                // is sent as 255.
                writer.WriteByte((byte)checked((sbyte)holes[i].X));
                writer.WriteByte((byte)checked((sbyte)holes[i].Y));
            }
        }

        /// <summary>
        /// The out list stays null both when there is no song and when the hole count is zero, so
        /// callers see null rather than an empty list in those cases.
        /// </summary>
        internal static string ReadPerforming(
            WireReader reader,
            out IReadOnlyList<Cell> holes)
        {
            string songId = reader.ReadNullableSkillId();
            holes = null;
            if (songId == null)
            {
                return null;
            }

            byte count = reader.ReadByte();
            WireReader.RequireWithinBudget(
                count,
                byte.MaxValue,
                "performing hole count");
            if (count == 0)
            {
                return songId;
            }

            var values = new Cell[count];
            for (int i = 0; i < count; i++)
            {
                // Reinterpreting the byte as sbyte restores the sign written by WritePerforming,
                // so 255 becomes -1.
                sbyte x = unchecked((sbyte)reader.ReadByte());
                sbyte y = unchecked((sbyte)reader.ReadByte());
                values[i] = new Cell(x, y);
            }

            holes = values;
            return songId;
        }

        /// <summary>
        /// When both song ids are null, the hole lists are never touched. Otherwise holes are
        /// compared by position, so the same offsets in a different order count as a change.
        /// </summary>
        internal static bool PerformingEqual(EntitySnapshot a, EntitySnapshot b)
        {
            if (!WireValueComparer.StringEquals(a.PerformingSongId, b.PerformingSongId))
            {
                return false;
            }

            if (a.PerformingSongId == null)
            {
                return true;
            }

            IReadOnlyList<Cell> left = a.PerformingHoleOffsets;
            IReadOnlyList<Cell> right = b.PerformingHoleOffsets;
            if (left.Count != right.Count)
            {
                return false;
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Statuses are written in list order. Only a status whose id is exactly "spirits" (ordinal
        /// ==) gets its data byte, and ReadGenericStatuses uses the same test to stay in step.
        /// </summary>
        internal static void WriteGenericStatuses(
            WireWriter writer,
            IReadOnlyList<GenericStatusSnapshot> statuses)
        {
            WireReader.RequireWithinBudget(statuses.Count, MaxStatuses, "generic status count");
            writer.WriteByte((byte)statuses.Count);
            for (int i = 0; i < statuses.Count; i++)
            {
                writer.WriteStatusId(statuses[i].StatusId);
                writer.WriteSeconds(statuses[i].RemainingSeconds);
                if (statuses[i].StatusId == SpiritsStatusId)
                {
                    // The unchecked cast keeps only the low 8 bits, so a Data of 300 is sent as
                    // 44.
                    writer.WriteByte(unchecked((byte)statuses[i].Data));
                }
            }
        }

        /// <summary>Maximum number of top-level statuses in one full snapshot.</summary>
        private const int MaxStatuses = 255;

        /// <summary>
        /// A zero count returns the shared empty array. Non-spirits statuses get Data 0 because no
        /// byte was written for them.
        /// </summary>
        internal static GenericStatusSnapshot[] ReadGenericStatuses(WireReader reader)
        {
            byte count = reader.ReadByte();
            WireReader.RequireWithinBudget(count, MaxStatuses, "generic status count");
            if (count == 0)
            {
                return Array.Empty<GenericStatusSnapshot>();
            }

            var values = new GenericStatusSnapshot[count];
            for (int i = 0; i < count; i++)
            {
                string id = reader.ReadStatusId();
                double remaining = reader.ReadSeconds();
                // Whether a data byte follows is decided from the id just read. If this test
                // disagreed with the writer's, every later field would shift by one byte.
                int data = id == SpiritsStatusId ? reader.ReadByte() : 0;
                values[i] = new GenericStatusSnapshot(id, remaining, data);
            }

            return values;
        }

        /// <summary>
        /// Reads a full snapshot.
        /// </summary>
        public static EntitySnapshot ReadFull(WireReader reader)
        {
            EntityId id = reader.ReadEntityId();
            EntityKind kind = reader.ReadEntityKind();
            Team team = reader.ReadTeam();
            Cell currentCell = reader.ReadCell();
            Cell? nextCell = reader.ReadNullableCell();
            float edgeProgress = reader.ReadFloat();
            int curHp = reader.ReadInt32();
            int maxHp = reader.ReadInt32();
            int curSp = reader.ReadInt32();
            int maxSp = reader.ReadInt32();
            string castingSkillId = reader.ReadNullableSkillId();
            float castProgress = reader.ReadFloat();
            double castTotal = reader.ReadSeconds();
            bool isFrozen = reader.ReadBool();
            double frozenRemaining = reader.ReadSeconds();
            double skillDelayRemaining = reader.ReadSeconds();

            // The dictionary stays null when the count is zero. A repeated skill id on the wire
            // overwrites the earlier value through the indexer.
            byte cdCount = reader.ReadByte();
            WireReader.RequireWithinBudget(cdCount, byte.MaxValue, "cooldown count");
            Dictionary<string, double> cds = null;
            for (int i = 0; i < cdCount; i++)
            {
                string skillId = reader.ReadSkillId();
                double remaining = reader.ReadSeconds();
                (cds ?? (cds = new Dictionary<string, double>()))[skillId] = remaining;
            }

            string currentHeldItemId = reader.ReadNullableHeldItemId();
            bool isDead = reader.ReadBool();
            bool isFlinched = reader.ReadBool();
            GenericStatusSnapshot[] statuses = ReadGenericStatuses(reader);
            bool isStoned = reader.ReadBool();
            string performingSongId = ReadPerforming(reader, out IReadOnlyList<Cell> holes);

            // World position is not on the wire. It is rebuilt from the current cell and next cell
            // with the edge progress, or from the current cell alone when there is no next cell.
            Vec2 worldPos = nextCell.HasValue
                ? Vec2.Lerp(currentCell, nextCell.Value, edgeProgress)
                : Vec2.FromCell(currentCell);

            // The literal arguments fill constructor parameters that have no wire field. Check
            // EntitySnapshot's parameter order before adding or moving any of them.
            return new EntitySnapshot(
                id, currentCell, nextCell, edgeProgress, worldPos, kind,
                curHp, maxHp, curSp, maxSp,
                castingSkillId, castProgress, isFrozen, frozenRemaining,
                castTotal, skillDelayRemaining,
                cds,
                currentHeldItemId,
                team,
                isDead,
                true,
                true,
                true,
                false,
                false,
                isFlinched,
                statuses,
                isStoned,
                performingSongId,
                holes,
                null);
        }

        /// <summary>
        /// Whether two snapshots are field-identical. Used by the snapshot
        /// builder to skip emitting delta fields that did not change.
        /// </summary>
        public static bool AreEqual(EntitySnapshot a, EntitySnapshot b)
        {
            // Covers every field WriteFull sends. Double-valued seconds are narrowed to float
            // before the bitwise compare, so two doubles that round to the same float count as
            // equal.
            if (a.Id != b.Id) return false;
            if (a.Kind != b.Kind) return false;
            if (a.Team != b.Team) return false;
            if (a.CurrentCell != b.CurrentCell) return false;
            if (a.NextCell != b.NextCell) return false;
            // Bitwise float equality treats 0.0 and -0.0 as different, and treats two NaNs with
            // the same bits as equal.
            if (!WireValueComparer.FloatEquals(a.EdgeProgress, b.EdgeProgress)) return false;
            if (a.IsDead != b.IsDead) return false;

            if (a.CurrentHp != b.CurrentHp) return false;
            if (a.MaxHp != b.MaxHp) return false;
            if (a.CurrentSp != b.CurrentSp) return false;
            if (a.MaxSp != b.MaxSp) return false;

            if (!WireValueComparer.StringEquals(a.CastingSkillId, b.CastingSkillId)) return false;
            if (!WireValueComparer.FloatEquals(a.CastProgress, b.CastProgress)) return false;
            if (!WireValueComparer.FloatEquals((float)a.CastTotalSeconds, (float)b.CastTotalSeconds)) return false;

            if (a.IsFrozen != b.IsFrozen) return false;
            if (!WireValueComparer.FloatEquals((float)a.FrozenRemainingSeconds, (float)b.FrozenRemainingSeconds)) return false;
            if (!WireValueComparer.FloatEquals((float)a.SkillDelayRemainingSeconds, (float)b.SkillDelayRemainingSeconds)) return false;

            if (!CooldownsEqual(a.CooldownsRemainingSeconds, b.CooldownsRemainingSeconds)) return false;

            if (!WireValueComparer.StringEquals(a.CurrentHeldItemId, b.CurrentHeldItemId)) return false;
            if (a.IsFlinched != b.IsFlinched) return false;
            if (!GenericStatusesEqual(a.GenericStatuses, b.GenericStatuses)) return false;
            if (a.IsStoned != b.IsStoned) return false;
            return PerformingEqual(a, b);
        }

        /// <summary>
        /// Lists are compared by position, so the same statuses in another order differ. The data
        /// value only matters for spirits, matching what gets written.
        /// </summary>
        internal static bool GenericStatusesEqual(
            IReadOnlyList<GenericStatusSnapshot> a,
            IReadOnlyList<GenericStatusSnapshot> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                if (!WireValueComparer.StringEquals(a[i].StatusId, b[i].StatusId)) return false;
                if (!WireValueComparer.FloatEquals(
                        (float)a[i].RemainingSeconds,
                        (float)b[i].RemainingSeconds))
                {
                    return false;
                }

                if (a[i].StatusId == SpiritsStatusId && a[i].Data != b[i].Data) return false;
            }
            return true;
        }

        /// <summary>
        /// Counts are checked first. When both maps are Dictionary instances with ordinal
        /// comparers, each key is looked up directly. Otherwise both are walked in sorted order.
        /// </summary>
        internal static bool CooldownsEqual(
            IReadOnlyDictionary<string, double> a,
            IReadOnlyDictionary<string, double> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            // The counts are already equal here, so a zero count means both maps are empty.
            if (ReferenceEquals(a, b) || a.Count == 0)
            {
                return true;
            }

            var left = a as Dictionary<string, double>;
            var right = b as Dictionary<string, double>;
            // Direct lookup is only used with ordinal comparers. A looser comparer, such as a
            // case-insensitive one, could match keys that StringEquals treats as different.
            if (left != null && right != null
                && IsOrdinal(left.Comparer)
                && IsOrdinal(right.Comparer))
            {
                bool equal = true;
                foreach (KeyValuePair<string, double> entry in left)
                {
                    // A missing key does not settle the result. Keys that differ ordinally can
                    // still be equal under StringEquals, such as a lone surrogate and U+FFFD, so
                    // the sorted walk decides.
                    if (!right.TryGetValue(entry.Key, out double remaining))
                    {
                        return SortedCooldownsEqual(a, b);
                    }
                    equal &= WireValueComparer.FloatEquals(
                        (float)entry.Value,
                        (float)remaining);
                }
                return equal;
            }

            return SortedCooldownsEqual(a, b);
        }

        /// <summary>
        /// Only these two exact instances qualify. Any other comparer, even an equivalent one,
        /// takes the sorted path.
        /// </summary>
        private static bool IsOrdinal(IEqualityComparer<string> comparer)
        {
            return ReferenceEquals(comparer, EqualityComparer<string>.Default)
                || ReferenceEquals(comparer, StringComparer.Ordinal);
        }

        /// <summary>
        /// Both maps are walked in lockstep in ascending ordinal key order, the same order the wire
        /// uses. The caller has already made the counts equal, so one loop bound serves both.
        /// </summary>
        private static bool SortedCooldownsEqual(
            IReadOnlyDictionary<string, double> a,
            IReadOnlyDictionary<string, double> b)
        {
            string previousA = null;
            string previousB = null;
            for (int i = 0; i < a.Count; i++)
            {
                KeyValuePair<string, double> left = NextCooldown(a, previousA);
                KeyValuePair<string, double> right = NextCooldown(b, previousB);
                if (!WireValueComparer.StringEquals(left.Key, right.Key)
                    || !WireValueComparer.FloatEquals(
                        (float)left.Value,
                        (float)right.Value))
                {
                    return false;
                }
                previousA = left.Key;
                previousB = right.Key;
            }
            return true;
        }

        /// <summary>
        /// Returns the entry with the smallest key strictly greater than previous, where null means
        /// start from the beginning. If no key qualifies, it returns the default pair, whose key is
        /// null.
        /// </summary>
        internal static KeyValuePair<string, double> NextCooldown(
            IReadOnlyDictionary<string, double> map,
            string previous)
        {
            KeyValuePair<string, double> next = default(KeyValuePair<string, double>);
            var concrete = map as Dictionary<string, double>;
            // Enumerating the concrete Dictionary uses its struct enumerator, which avoids boxing
            // an interface enumerator on every call.
            if (concrete != null)
            {
                foreach (KeyValuePair<string, double> entry in concrete)
                {
                    ConsiderCooldown(entry, previous, ref next);
                }
                return next;
            }

            foreach (KeyValuePair<string, double> entry in map)
            {
                ConsiderCooldown(entry, previous, ref next);
            }

            return next;
        }

        private static void ConsiderCooldown(
            KeyValuePair<string, double> entry,
            string previous,
            ref KeyValuePair<string, double> next)
        {
            // Keys at or before previous are skipped. With previous "b", both "a" and "b" are
            // ignored.
            if (previous != null && StringComparer.Ordinal.Compare(entry.Key, previous) <= 0)
            {
                return;
            }
            if (next.Key == null || StringComparer.Ordinal.Compare(entry.Key, next.Key) < 0)
            {
                next = entry;
            }
        }
    }
}
