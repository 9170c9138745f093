using System;
using System.IO;
using System.Collections.Concurrent;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Server.Net.Protocol
{
    /// <summary>Raised when a packet body violates the codec contract.</summary>
    public sealed class MalformedPacketException : Exception
    {
        public MalformedPacketException(string message) : base(message)
        {
        }

        public MalformedPacketException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Little-endian binary writer over a reusable memory stream. Writers are pooled: <see cref="Rent"/> takes
    /// one and <see cref="Dispose"/> hands it back.
    /// </summary>
    public sealed class WireWriter : IDisposable
    {
        /// <summary>
        /// A process-wide bag, so rented writers may be reused by any thread after Dispose.
        /// </summary>
        private static readonly ConcurrentBag<WireWriter> Pool = new();

        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        /// <summary>
        /// Sized to the largest short string, 255 bytes. WriteShortString checks the length before
        /// filling it, so it never overflows.
        /// </summary>
        private readonly byte[] _stringBuffer = new byte[byte.MaxValue];
        private bool _rented;

        public WireWriter(IdCatalogue? catalogue = null)
        {
            Catalogue = catalogue;
            _stream = new MemoryStream(256);
            // leaveOpen keeps the stream usable after the BinaryWriter is done with it. The pooled
            // writer is never disposed, only reset.
            _writer = new BinaryWriter(_stream, Encoding.UTF8, leaveOpen: true);
        }

        /// <summary>When present, integers and ids are written in compact varint form; null keeps the fixed-width form.</summary>
        public IdCatalogue? Catalogue { get; private set; }

        /// <summary>Rent from the process pool. Dispose returns it.</summary>
        public static WireWriter Rent(IdCatalogue? catalogue = null)
        {
            // Pooled writers are built without a catalogue. The catalogue is set on every rent so
            // a previous renter's setting never carries over.
            WireWriter writer = Pool.TryTake(out WireWriter? r) ? r : new WireWriter();
            writer.Catalogue = catalogue;
            writer._rented = true;
            return writer;
        }

        /// <summary>Returns a rented writer to the pool. A second Dispose is a no-op.</summary>
        public void Dispose()
        {
            if (!_rented)
            {
                return;
            }
            // Clearing the flag first makes a second Dispose return early, so the same writer is
            // never added to the pool twice.
            _rented = false;
            Catalogue = null;
            _stream.SetLength(0);
            _stream.Position = 0;
            // A stream that grew past 1 MiB is left for the GC, so one huge message does not pin
            // that memory in the pool.
            if (_stream.Capacity <= 1024 * 1024)
            {
                Pool.Add(this);
            }
        }

        /// <summary>The bytes written so far, without copying.</summary>
        public int Length => (int)_stream.Length;

        /// <summary>Exactly the written bytes - a copy, safe to hand to a send call.</summary>
        public byte[] ToArray() => _stream.ToArray();

        /// <summary>Raw byte passthrough.</summary>
        public void WriteBytes(byte[] bytes, int offset, int count) => _writer.Write(bytes, offset, count);

        public void WriteByte(byte value) => _writer.Write(value);

        public void WriteBool(bool value) => _writer.Write(value);

        public void WriteInt16(short value) => _writer.Write(value);

        /// <summary>Historical fixed form, or canonically varint when a peer catalogue is present.</summary>
        public void WriteUInt16(ushort value)
        {
            if (Catalogue is not null) { WriteVarUInt32(value); return; }
            _writer.Write(value);
        }

        /// <summary>Historical fixed form, or zigzag varint when a peer catalogue is present.</summary>
        public void WriteInt32(int value)
        {
            // Zigzag maps small signed values to small unsigned ones: 0→0, -1→1, 1→2, -2→3. That
            // keeps negative ids short instead of taking 5 bytes.
            if (Catalogue is not null) { WriteVarUInt32(unchecked((uint)((value << 1) ^ (value >> 31)))); return; }
            _writer.Write(value);
        }

        public void WriteUInt32(uint value)
        {
            if (Catalogue is not null) { WriteVarUInt32(value); return; }
            _writer.Write(value);
        }

        public void WriteInt64(long value)
        {
            if (Catalogue is not null) { WriteVarUInt64(unchecked((ulong)((value << 1) ^ (value >> 63)))); return; }
            _writer.Write(value);
        }

        public void WriteFloat(float value) => _writer.Write(value);

        public void WriteVarUInt32(uint value) => WriteVarUInt64(value);
        public void WriteVarUInt64(ulong value)
        {
            // Seven bits per byte, least significant group first, with the high bit set on every
            // byte except the last. For example 300 becomes 0xAC 0x02.
            while (value >= 0x80UL) { WriteByte(unchecked((byte)(value | 0x80UL))); value >>= 7; }
            WriteByte(unchecked((byte)value));
        }

        /// <summary>Canonical elapsed tick, with -1 unchanged; historical peers write the absolute tick.</summary>
        public void WriteTickOffset(long tick, long messageTick)
        {
            if (Catalogue is null) { WriteInt64(tick); return; }
            // Encoded as messageTick - tick + 1, so 0 is reserved for -1. For example, tick 97 in
            // message 100 is sent as 4, while -1 is sent as 0. Future ticks and values below -1
            // are rejected.
            if (messageTick < 0 || tick < -1 || tick > messageTick) throw new ArgumentOutOfRangeException(nameof(tick));
            WriteVarUInt64(tick == -1 ? 0UL : unchecked((ulong)(messageTick - tick + 1)));
        }

        private void WriteId(string? value, IdTable? table, bool nullable)
        {
            if (Catalogue is null) { if (nullable) WriteNullableShortString(value); else WriteShortString(value!); return; }
            // In catalogue form a nullable null is sent as 0, so table codes for real ids are
            // presumed to start at 1.
            WriteVarUInt32(value == null && nullable ? 0U : table!.Encode(value!));
        }

        public void WriteSkillId(string? value) => WriteId(value, Catalogue?.Skills, false);
        public void WriteNullableSkillId(string? value) => WriteId(value, Catalogue?.Skills, true);
        public void WriteStatusId(string? value) => WriteId(value, Catalogue?.Statuses, false);
        public void WriteHeldItemId(string? value) => WriteId(value, Catalogue?.HeldItems, false);
        public void WriteNullableHeldItemId(string? value) => WriteId(value, Catalogue?.HeldItems, true);

        /// <summary>Duration fields as float32.</summary>
        public void WriteSeconds(double value) => _writer.Write((float)value);

        public void WriteEntityId(EntityId id) => WriteInt32(id.Value);

        public void WriteTeam(Team team) => WriteByte((byte)team);

        public void WriteEntityKind(EntityKind kind) => WriteByte((byte)kind);

        /// <summary>A grid cell as two little-endian int16; a coordinate out of int16 range throws.</summary>
        public void WriteCell(Cell cell)
        {
            // checked makes an out-of-range coordinate throw instead of wrapping to another cell.
            WriteInt16(checked((short)cell.X));
            WriteInt16(checked((short)cell.Y));
        }

        /// <summary>A presence flag, then the cell when present.</summary>
        public void WriteNullableCell(Cell? cell)
        {
            WriteBool(cell.HasValue);
            if (cell.HasValue)
            {
                WriteCell(cell.Value);
            }
        }

        public void WriteNullableEntityId(EntityId? id)
        {
            WriteBool(id.HasValue);
            if (id.HasValue)
            {
                WriteEntityId(id.Value);
            }
        }

        /// <summary>Length-prefixed UTF-8 (no terminator). No silent truncation: over 255 UTF-8 bytes throws.</summary>
        public void WriteShortString(string value)
        {
            // The byte count is measured before encoding, so an oversize string throws before
            // anything reaches the stream and the buffer is never overrun.
            int byteCount = Encoding.UTF8.GetByteCount(value);
            if (byteCount > byte.MaxValue)
            {
                throw new ArgumentException($"WriteShortString: \"{value}\" is {byteCount} UTF8 bytes, over the 255 limit.");
            }
            Encoding.UTF8.GetBytes(value, 0, value.Length, _stringBuffer, 0);
            _writer.Write(unchecked((byte)byteCount));
            _writer.Write(_stringBuffer, 0, byteCount);
        }

        /// <summary>UInt16 byte count + UTF-8 body, capped at the caller's byte limit.</summary>
        public void WriteBoundedString(string value, int maxBytes)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > maxBytes)
            {
                throw new ArgumentException($"WriteBoundedString: {bytes.Length} UTF8 bytes, over the {maxBytes} limit.");
            }
            // In catalogue mode the length goes out as a varint, not a fixed two bytes. maxBytes
            // above 65535 would let the ushort cast wrap.
            WriteUInt16((ushort)bytes.Length);
            _writer.Write(bytes, 0, bytes.Length);
        }

        public void WriteNullableShortString(string? value)
        {
            WriteBool(value != null);
            if (value != null)
            {
                WriteShortString(value);
            }
        }
    }
}
