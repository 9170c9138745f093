/*
 * Builds and parses the downstream Snapshot frame. EncodeSnapshot encodes each entity and ground
 * effect through FieldDeltaCodec with the full mask. EncodeBody then lays out five counted
 * sequences: changed entities, removed entities, changed effects, removed effects and event tick
 * groups. EncodeSnapshotHeader puts the header in front: type byte, server tick, baseline offset,
 * client sequence, role and followed entity. Because of this split, a caller can pass its own
 * pre-encoded body. TryDecodeSnapshot reads the same layout after the type byte, checks each count
 * against a budget, and requires complete entries in a full snapshot. It returns the field masks
 * alongside the entries.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;

namespace Zalrotro.Server.Net.Protocol
{
    public sealed class DecodedSnapshot
    {
        public long ServerTick { get; init; }
        public long BaselineTick { get; init; }
        /// <summary>BaselineTick below zero marks a full snapshot.</summary>
        public bool IsFull => BaselineTick < 0;
        public uint LastProcessedClientSeq { get; init; }
        public ViewerRole Role { get; init; }
        public EntityId? FollowedEntityId { get; init; }
        /// <summary>
        /// EntityFieldMasks lines up with ChangedEntities by index, so mask i tells which fields
        /// entity i holds.
        /// </summary>
        public IReadOnlyList<uint> EntityFieldMasks { get; init; } = Array.Empty<uint>();
        public IReadOnlyList<uint> GroundEffectFieldMasks { get; init; } = Array.Empty<uint>();
        public IReadOnlyList<EntitySnapshot> ChangedEntities { get; init; } = Array.Empty<EntitySnapshot>();
        public IReadOnlyList<EntityId> RemovedEntityIds { get; init; } = Array.Empty<EntityId>();
        public IReadOnlyList<GroundEffectSnapshot> ChangedGroundEffects { get; init; } = Array.Empty<GroundEffectSnapshot>();
        public IReadOnlyList<int> RemovedGroundEffectIds { get; init; } = Array.Empty<int>();
        public IReadOnlyList<TickEvents> EventsByTick { get; init; } = Array.Empty<TickEvents>();
    }

    public readonly struct TickEvents
    {
        public readonly long Tick;
        public readonly IReadOnlyList<ISimEvent> Events;
        public TickEvents(long tick, IReadOnlyList<ISimEvent> events) { Tick = tick; Events = events; }
    }

    public static class DownMessageCodec
    {
        /// <summary>
        /// These limits are checked only while decoding. Ground effect counts are bounded by
        /// MaxEntitiesPerMessage.
        /// </summary>
        private const int MaxEntitiesPerMessage = 4096;
        private const int MaxEventsPerMessage = 4096;
        private const int MaxEventTickGroupsPerMessage = 4096;
        private const int MaxGroundEffectsPerMessage = 4096;

        public static byte[] EncodeSnapshot(long serverTick, long baselineTick, uint lastProcessedClientSeq,
            IReadOnlyList<EntitySnapshot> changedEntities, IReadOnlyList<EntityId> removedEntityIds,
            IReadOnlyList<GroundEffectSnapshot> changedGroundEffects, IReadOnlyList<int> removedGroundEffectIds,
            IReadOnlyList<TickEvents> eventsByTick, ViewerRole role = ViewerRole.Player, EntityId? followedEntityId = null,
            IdCatalogue catalogue = null)
        {
            // Every entity is encoded with the full mask, whatever baselineTick is. Partial deltas
            // have to be built by the caller and passed to EncodeBody directly.
            var entries = new List<byte[]>(changedEntities.Count);
            foreach (var entity in changedEntities)
                entries.Add(FieldDeltaCodec.Encode(entity, catalogue).Select(FieldDeltaCodec.EntityFullMask));
            var effects = new List<byte[]>(changedGroundEffects.Count);
            foreach (var effect in changedGroundEffects)
                effects.Add(FieldDeltaCodec.Encode(effect, catalogue).Select(FieldDeltaCodec.GroundEffectFullMask));
            // EncodeBody runs first, as an argument, so a null catalogue throws
            // ArgumentNullException there.
            return EncodeSnapshotHeader(serverTick, baselineTick, lastProcessedClientSeq,
                EncodeBody(entries, removedEntityIds, effects, removedGroundEffectIds, eventsByTick, serverTick, catalogue),
                role, followedEntityId, catalogue);
        }

        /// <summary>The snapshot frame's own header around a pre-encoded body.</summary>
        public static byte[] EncodeSnapshotHeader(long serverTick, long baselineTick, uint lastProcessedClientSeq, byte[] body,
            ViewerRole role = ViewerRole.Player, EntityId? followedEntityId = null, IdCatalogue catalogue = null)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            writer.WriteByte((byte)DownMessageType.Snapshot);
            writer.WriteInt64(serverTick);
            // The baseline is written as an offset from serverTick. The decoder can only rebuild
            // it after it has read serverTick, which is why serverTick comes first.
            writer.WriteTickOffset(baselineTick, serverTick);
            writer.WriteUInt32(lastProcessedClientSeq);
            writer.WriteByte((byte)role);
            writer.WriteNullableEntityId(followedEntityId);
            // The body is appended with no length prefix. The decoder reads straight on from the
            // followed entity id.
            writer.WriteBytes(body, 0, body.Length);
            return writer.ToArray();
        }

        /// <summary>The snapshot frame's body: counts, packets and event tick groups.</summary>
        public static byte[] EncodeBody(
            IReadOnlyList<byte[]> changedEntities, IReadOnlyList<EntityId> removedEntityIds,
            IReadOnlyList<byte[]> changedGroundEffects, IReadOnlyList<int> removedGroundEffectIds,
            IReadOnlyList<TickEvents> eventsByTick, long serverTick = 0L, IdCatalogue catalogue = null)
        {
            using var writer = WireWriter.Rent(catalogue ?? throw new ArgumentNullException(nameof(catalogue)));
            // Every count is a UInt16, and the matching decode limits are 4096.
            writer.WriteUInt16((ushort)changedEntities.Count);
            for (int i = 0; i < changedEntities.Count; i++)
            {
                var entity = changedEntities[i];
                // Entries are written with no length prefix, so each pre-encoded packet must be
                // readable in full by FieldDeltaCodec.ReadEntity.
                writer.WriteBytes(entity, 0, entity.Length);
            }

            writer.WriteUInt16((ushort)removedEntityIds.Count);
            for (int i = 0; i < removedEntityIds.Count; i++)
            {
                var id = removedEntityIds[i];
                writer.WriteEntityId(id);
            }

            writer.WriteUInt16((ushort)changedGroundEffects.Count);
            for (int i = 0; i < changedGroundEffects.Count; i++)
            {
                var effect = changedGroundEffects[i];
                writer.WriteBytes(effect, 0, effect.Length);
            }

            writer.WriteUInt16((ushort)removedGroundEffectIds.Count);
            for (int i = 0; i < removedGroundEffectIds.Count; i++)
            {
                var id = removedGroundEffectIds[i];
                writer.WriteInt32(id);
            }

            writer.WriteUInt16((ushort)eventsByTick.Count);
            for (int i = 0; i < eventsByTick.Count; i++)
            {
                var group = eventsByTick[i];
                // The decoder resolves group ticks against the header's serverTick, so the same
                // value must be passed here. The default of 0 only matches a header whose
                // serverTick is 0.
                writer.WriteTickOffset(group.Tick, serverTick);
                writer.WriteUInt16((ushort)group.Events.Count);
                for (int j = 0; j < group.Events.Count; j++)
                {
                    var simEvent = group.Events[j];
                    SimEventCodec.Write(writer, simEvent);
                }
            }
            return writer.ToArray();
        }

        /// <summary>
        /// Decodes the snapshot payload following the DownMessageType byte:
        /// Long ServerTick, the baseline tick offset, LastProcessedClientSeq,
        /// Byte ViewerRole, NullableEntityId FollowedEntityId, then Seq changed
        /// entities, Seq removed entity ids, Seq changed ground effects, Seq
        /// Int32 removed ground effect ids, Seq event groups: tick offset, Seq
        /// events. Returns null when the type is not Snapshot.
        /// Throws MalformedPacketException on malformed data.
        /// </summary>
        public static DecodedSnapshot TryDecodeSnapshot(WireReader reader, DownMessageType type)
        {
            // The caller has already consumed the type byte. Null means "not a snapshot", not a
            // parse failure.
            if (type != DownMessageType.Snapshot) return null;
            long serverTick = reader.ReadInt64();
            // Needs serverTick, so the read order must match the header's write order.
            long baselineTick = reader.ReadTickOffset(serverTick);
            uint lastProcessedClientSeq = reader.ReadUInt32();
            // The role byte is cast without a defined-value check.
            var role = (ViewerRole)reader.ReadByte();
            var followed = reader.ReadNullableEntityId();

            ushort entityCount = reader.ReadUInt16();
            // The count is checked before the list is allocated, so a large count read from the
            // wire cannot reserve a huge buffer.
            WireReader.RequireWithinBudget(entityCount, MaxEntitiesPerMessage, "changed entity count");
            var entities = new List<EntitySnapshot>(entityCount);
            var entityMasks = new List<uint>(entityCount);
            for (int i = 0; i < entityCount; i++)
            {
                entities.Add(FieldDeltaCodec.ReadEntity(reader, out uint mask));
                // A negative baseline marks a full snapshot. Every entity entry must then pass
                // IsEntityEntry, and ground effects below must carry exactly GroundEffectFullMask.
                if (baselineTick < 0 && !FieldDeltaCodec.IsEntityEntry(mask))
                    throw new MalformedPacketException("Partial entity in full snapshot.");
                entityMasks.Add(mask);
            }

            ushort removedCount = reader.ReadUInt16();
            WireReader.RequireWithinBudget(removedCount, MaxEntitiesPerMessage, "removed entity count");
            var removed = new List<EntityId>(removedCount);
            for (int i = 0; i < removedCount; i++)
                removed.Add(reader.ReadEntityId());

            ushort effectCount = reader.ReadUInt16();
            // Ground effects reuse the entity budget of 4096.
            WireReader.RequireWithinBudget(effectCount, MaxEntitiesPerMessage, "changed ground effect count");
            var effects = new List<GroundEffectSnapshot>(effectCount);
            var effectMasks = new List<uint>(effectCount);
            for (int i = 0; i < effectCount; i++)
            {
                effects.Add(FieldDeltaCodec.ReadGroundEffect(reader, out uint mask));
                if (baselineTick < 0 && mask != FieldDeltaCodec.GroundEffectFullMask)
                    throw new MalformedPacketException("Partial Ground Effect in full snapshot.");
                effectMasks.Add(mask);
            }
            ushort removedEffectCount = reader.ReadUInt16();
            WireReader.RequireWithinBudget(removedEffectCount, MaxEntitiesPerMessage, "removed ground effect count");
            var removedEffects = new List<int>(removedEffectCount);
            for (int i = 0; i < removedEffectCount; i++)
                removedEffects.Add(reader.ReadInt32());

            ushort tickGroupCount = reader.ReadUInt16();
            WireReader.RequireWithinBudget(tickGroupCount, MaxEventTickGroupsPerMessage, "event tick group count");
            var eventGroups = new List<TickEvents>(tickGroupCount);
            for (int g = 0; g < tickGroupCount; g++)
            {
                // Event ticks are rebuilt relative to serverTick, and a result below zero is
                // rejected.
                long eventTick = reader.ReadTickOffset(serverTick);
                if (eventTick < 0) throw new MalformedPacketException("Negative Event tick.");
                ushort eventCount = reader.ReadUInt16();
                WireReader.RequireWithinBudget(eventCount, MaxEventsPerMessage, "event count");
                var events = new List<ISimEvent>(eventCount);
                for (int e = 0; e < eventCount; e++)
                    events.Add(SimEventCodec.Read(reader));
                eventGroups.Add(new TickEvents(eventTick, events));
            }

            // Each list keeps its wire order, and the masks match their entities and effects by
            // index.
            return new DecodedSnapshot
            {
                ServerTick = serverTick, BaselineTick = baselineTick, LastProcessedClientSeq = lastProcessedClientSeq,
                Role = role, FollowedEntityId = followed,
                EntityFieldMasks = entityMasks, GroundEffectFieldMasks = effectMasks, ChangedEntities = entities, RemovedEntityIds = removed,
                ChangedGroundEffects = effects, RemovedGroundEffectIds = removedEffects,
                EventsByTick = eventGroups
            };
        }
    }
}
