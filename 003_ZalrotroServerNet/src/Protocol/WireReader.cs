/*
 * Reads protocol values in sequence from a byte buffer, advancing one cursor and throwing
 * MalformedPacketException on truncated, out-of-range or non-canonical input. Whether an
 * IdCatalogue is present switches the encoding. With one, UInt16, Int32, UInt32 and Int64 are
 * varints (signed ones zigzagged), and skill, status and held-item ids are table indices. Without
 * one, those integers are fixed-width and ids are short strings. Int16 and float are fixed-width
 * in both modes. Every read must mirror the writer's field order and mode, since nothing on the
 * wire marks either.
 */
namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Text;
    using Zalrotro.Simulation;
    using Zalrotro.Simulation.Grid;
    public sealed class WireReader
    {
        /// <summary>
        /// throwOnInvalidBytes makes bad UTF-8 raise DecoderFallbackException instead of yielding
        /// replacement characters; the string readers turn that into MalformedPacketException.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier:false,throwOnInvalidBytes:true);

        readonly byte[] _buffer;
        int _position;

        public IdCatalogue? Catalogue { get; }

        public WireReader(byte[] buffer,IdCatalogue? catalogue=null)
        {
            _buffer=buffer;
            Catalogue=catalogue;
        }

        public bool HasMore=>_position<_buffer.Length;

        void RequireBytes(int count)
        {
            // Checked before every indexed read, so a short buffer surfaces as a malformed packet
            // with its offset instead of an IndexOutOfRangeException.
            if(_position+count>_buffer.Length)
                throw new MalformedPacketException(
                    $"packet truncated: needed {count} more byte(s) at offset {_position}, only {_buffer.Length-_position} available.");
        }

        // A peer-declared count/length gets checked against what is left
        // BEFORE something is sized from it or a loop runs on it. A claimed
        // count is the cheapest lie a malformed packet can tell.
        public static void RequireWithinBudget(int value,int maxInclusive,string what)
        {
            // The bound is inclusive, so a count equal to maxInclusive passes and only a count
            // above it, or a negative one, throws.
            if(value<0||value>maxInclusive)
                throw new MalformedPacketException($"{what} out of range: {value} (max {maxInclusive}).");
        }

        public byte ReadByte()
        {
            RequireBytes(1);
            return _buffer[_position++];
        }

        public bool ReadBool()=>ReadByte()!=0;

        public byte[] ReadBytes(int count)
        {
            if(count<0)
                throw new MalformedPacketException($"ReadBytes: negative count {count}.");
            RequireBytes(count);
            var result=new byte[count];
            Buffer.BlockCopy(_buffer,_position,result,0,count);
            _position+=count;
            return result;
        }

        public short ReadInt16()
        {
            RequireBytes(2);
            var v=BitConverter.ToInt16(_buffer,_position);
            _position+=2;
            return v;
        }

        public ushort ReadUInt16()
        {
            // In catalogue mode a UInt16 is a varint; 70000 decodes as a valid varint but is
            // refused here.
            if(Catalogue!=null)
            {
                var v=ReadVarUInt32();
                if(v>ushort.MaxValue) throw new MalformedPacketException("UInt16 overflow.");
                return(ushort)v;
            }
            RequireBytes(2);
            var u=BitConverter.ToUInt16(_buffer,_position);
            _position+=2;
            return u;
        }

        public int ReadInt32()
        {
            if(Catalogue!=null)
            {
                var z=ReadVarUInt32();
                // Zigzag decode, where the low bit carries the sign: z=3 gives 1 ^ -1 = -2, and
                // z=4 gives 2 ^ 0 = 2.
                return(int)(z>>1)^-(int)(z&1);
            }
            RequireBytes(4);
            var v=BitConverter.ToInt32(_buffer,_position);
            _position+=4;
            return v;
        }

        public uint ReadUInt32()
        {
            if(Catalogue!=null) return ReadVarUInt32();
            RequireBytes(4);
            var u=BitConverter.ToUInt32(_buffer,_position);
            _position+=4;
            return u;
        }

        public long ReadInt64()
        {
            if(Catalogue!=null)
            {
                var z=ReadVarUInt64();
                // Same zigzag mapping as ReadInt32, over 64 bits.
                return(long)(z>>1)^-(long)(z&1);
            }
            RequireBytes(8);
            var v=BitConverter.ToInt64(_buffer,_position);
            _position+=8;
            return v;
        }

        public float ReadFloat()
        {
            RequireBytes(4);
            var v=BitConverter.ToSingle(_buffer,_position);
            _position+=4;
            return v;
        }

        public uint ReadVarUInt32()
        {
            var v=ReadVarUInt64();
            if(v>uint.MaxValue) throw new MalformedPacketException("UInt32 varint overflow.");
            return(uint)v;
        }

        public ulong ReadVarUInt64()
        {
            ulong v=0;
            // Base-128 with the lowest seven bits first; a set high bit means another byte
            // follows, and at most ten bytes are read.
            for(var shift=0;shift<70;shift+=7)
            {
                var b=ReadByte();
                // The tenth byte lands at bit 63, where only one payload bit fits, so any value
                // above 1 would overflow 64 bits.
                if(shift==63&&b>1) throw new MalformedPacketException("Varint overflow.");
                v|=(ulong)(b&0x7F)<<shift;
                if((b&0x80)==0)
                {
                    // A final zero byte after the first adds nothing, so 0x80 0x00 for 0 is
                    // refused; each value has exactly one accepted encoding.
                    if(shift>0&&b==0)
                        throw new MalformedPacketException("Noncanonical varint.");
                    return v;
                }
            }
            throw new MalformedPacketException("Unterminated varint.");
        }

        public long ReadTickOffset(long messageTick)
        {
            if(Catalogue==null)
                return ReadInt64();
            var encoded=ReadVarUInt64();
            // A negative message tick, or an offset reaching before tick 0, is refused before the
            // subtraction.
            if(messageTick<0||encoded>(ulong)messageTick+1)
                throw new MalformedPacketException("Tick offset out of range.");
            // Offset 0 stands for -1; otherwise the result is messageTick minus (offset-1). With
            // messageTick 100, an offset of 1 gives 100, 101 gives 0, and 102 was already refused.
            return encoded==0?-1:messageTick-((long)encoded-1);
        }

        string ReadId(IdTable? table,bool nullable)
        {
            // Without a catalogue the id is its own text. With one it is a varint index into the
            // given table, where 0 means null only for the nullable readers.
            if(Catalogue==null)
                return nullable?ReadNullableShortString()!:ReadShortString();
            var i=ReadVarUInt32();
            if(i==0&&nullable)
                return null!;
            return table!.Decode(i);
        }

        public string ReadSkillId() => ReadId(Catalogue?.Skills,nullable:false);

        public string? ReadNullableSkillId() => ReadId(Catalogue?.Skills,nullable:true);

        public string ReadStatusId() => ReadId(Catalogue?.Statuses,nullable:false);

        public string ReadHeldItemId() => ReadId(Catalogue?.HeldItems,nullable:false);

        public string? ReadNullableHeldItemId() => ReadId(Catalogue?.HeldItems,nullable:true);

        public double ReadSeconds() => ReadFloat();

        // EntityId and Team are typed in the shared simulation, so the
        // primitives above (int, byte) are not assignable to them without
        // an explicit step. Named accessors per kind rather than one
        // generic ReadEnum<T>, so there is no cast to get wrong at a call
        // site.
        public EntityId ReadEntityId() => new EntityId(ReadInt32());

        public Team ReadTeam() => (Team)ReadByte();

        public EntityKind ReadEntityKind() => (EntityKind)ReadByte();

        public Cell ReadCell()
        {
            var col=ReadInt16();
            var row=ReadInt16();
            return new Cell(col,row);
        }

        /// <summary>
        /// One bool presence byte comes before the value; false returns null without reading a
        /// cell.
        /// </summary>
        public Cell? ReadNullableCell()=>ReadBool()?ReadCell():null;

        public EntityId? ReadNullableEntityId()=>ReadBool()?ReadEntityId():null;

        public string ReadShortString()
        {
            var len=ReadByte();
            // The length byte caps a short string at 255 UTF-8 bytes, and the cursor moves only
            // after decoding succeeds.
            RequireBytes(len);
            string result;
            try
            {
                result=StrictUtf8.GetString(_buffer,_position,len);
            }
            catch(DecoderFallbackException e)
            {
                throw new MalformedPacketException("ReadShortString: invalid UTF-8",e);
            }
            _position+=len;
            return result;
        }

        public string? ReadNullableShortString()=>ReadBool()?ReadShortString():null;

        // Text longer than a 255-byte string can carry travels
        // u16-length-prefixed. A declared length is checked against the
        // budget BEFORE anything is sized from it.
        public string ReadBoundedString(int maxBytes)
        {
            // The length is a fixed two bytes without a catalogue and a varint with one, since it
            // goes through ReadUInt16.
            var len=ReadUInt16();
            if(len>maxBytes)
                throw new MalformedPacketException($"ReadBoundedString: {len} bytes declared, over the {maxBytes} limit.");
            RequireBytes(len);
            string result;
            try
            {
                result=StrictUtf8.GetString(_buffer,_position,len);
            }
            catch(DecoderFallbackException e)
            {
                throw new MalformedPacketException("ReadBoundedString: invalid UTF-8",e);
            }
            _position+=len;
            return result;
        }
    }
}
