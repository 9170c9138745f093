namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Collections.Generic;

    // The report's inner container: concatenated tagged sections, each
    // prefixed by its u32 declared length.
    public static class ReportContainer
    {
        public const int SectionHeaderBytes=5; // tag byte + u32 length

        public static byte[] Build(IReadOnlyList<KeyValuePair<ReportSectionTag,byte[]>> sections)
        {
            var total=0;
            // Each section costs 5 header bytes plus its body. Two sections of 10 and 0 bytes give
            // a total of 25. A sum over int.MaxValue would overflow.
            foreach(var s in sections) total+=SectionHeaderBytes+s.Value.Length;
            var result=new byte[total];
            var at=0;
            foreach(var s in sections)
            {
                result[at++]=(byte)s.Key;
                var len=(uint)s.Value.Length;
                // The length is written little-endian, which is the order TryParse reads it back
                // in.
                result[at++]=(byte)len;
                result[at++]=(byte)(len>>8);
                result[at++]=(byte)(len>>16);
                result[at++]=(byte)(len>>24);
                Buffer.BlockCopy(s.Value,0,result,at,s.Value.Length);
                at+=s.Value.Length;
            }
            return result;
        }

        // Null on a malformed stream, with the reason in error. A repeated
        // section is refused rather than silently ignored.
        public static Dictionary<ReportSectionTag,byte[]> TryParse(byte[] stream,out string error)
        {
            var sections=new Dictionary<ReportSectionTag,byte[]>();
            var at=0;
            while(at<stream.Length)
            {
                if(stream.Length-at<SectionHeaderBytes) { error="truncated section header"; return null; }
                var tag=stream[at];
                if(!Enum.IsDefined(typeof(ReportSectionTag),tag)) { error=$"unknown section tag {tag}"; return null; }
                // The length is assembled in a long so a u32 value of 2^31 or more stays positive,
                // and the comparison below stays correct.
                var len=(long)stream[at+1]|(long)stream[at+2]<<8|(long)stream[at+3]<<16|(long)stream[at+4]<<24;
                at+=SectionHeaderBytes;
                // Since len can be no larger than the remaining bytes, the int casts below cannot
                // overflow.
                if(len>stream.Length-at) { error="section runs past the end of the stream"; return null; }
                var section=(ReportSectionTag)tag;
                if(sections.ContainsKey(section)) { error=$"repeated section {section}"; return null; }
                var body=new byte[len];
                Buffer.BlockCopy(stream,at,body,0,(int)len);
                sections[section]=body;
                at+=(int)len;
            }
            error="";
            return sections;
        }

        // The file extension for a picture section's payload, by magic
        // rather than by trusting a declared type.
        public static string ImageExtension(byte[] data)
        {
            if(data.Length>=8&&data[0]==0x89&&data[1]=='P'&&data[2]=='N'&&data[3]=='G'
                &&data[4]==0x0D&&data[5]==0x0A&&data[6]==0x1A&&data[7]==0x0A) return "png";
            if(data.Length>=3&&data[0]==0xFF&&data[1]==0xD8&&data[2]==0xFF) return "jpg";
            // Null means the format was not recognized. The caller decides what to do with it.
            return null;
        }
    }
}
