namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Globalization;
    using System.Text;

    // The metadata packet: what the uploader knew about the session when
    // the report was cut. Every field is optional: a client that could not
    // observe a value omits it rather than inventing one.
    public sealed class ReportMeta
    {
        // String constants rather than an enum so a report from a slightly
        // newer client round-trips: readers take the keys they know.
        public const string KeyClientVersion="clientVersion";
        public const string KeyOs="os";
        public const string KeyGpu="gpu";
        public const string KeyScreen="screen";
        public const string KeyMatchId="matchId";
        public const string KeyRound="round";
        public const string KeyMatchTime="matchTimeSeconds";
        public const string KeyTick="tick";
        public const string KeyClass="class";

        public string ClientVersion{ get; set; }
        public string Os{ get; set; }
        public string Gpu{ get; set; }
        public string Screen{ get; set; }
        public string MatchId{ get; set; }
        public int? Round{ get; set; }
        public int? MatchTimeSeconds{ get; set; }
        public long? Tick{ get; set; }
        public string Class{ get; set; }

        // Small hand-written JSON rather than a dependency: flat
        // string/number fields only, escaped just enough to be a valid
        // document. Numbers are written invariant so a culture with a
        // comma decimal separator cannot produce invalid JSON.
        public string ToJson()
        {
            var sb=new StringBuilder("{");
            bool first=true;
            void S(string key,string value)
            {
                // A null field is left out entirely rather than written as JSON null.
                if(value==null) return;
                if(!first) sb.Append(',');
                first=false;
                // Keys are written without escaping. That works only because every key is one of
                // the constants above.
                sb.Append('"').Append(key).Append("\":");
                AppendJsonString(sb,value);
            }
            void N(string key,long? value)
            {
                if(value==null) return;
                if(!first) sb.Append(',');
                first=false;
                sb.Append('"').Append(key).Append("\":")
                  .Append(value.Value.ToString(CultureInfo.InvariantCulture));
            }
            S(KeyClientVersion,ClientVersion);
            S(KeyOs,Os);
            S(KeyGpu,Gpu);
            S(KeyScreen,Screen);
            S(KeyMatchId,MatchId);
            N(KeyRound,Round);
            N(KeyMatchTime,MatchTimeSeconds);
            N(KeyTick,Tick);
            S(KeyClass,Class);
            sb.Append('}');
            return sb.ToString();
        }

        static void AppendJsonString(StringBuilder sb,string value)
        {
            sb.Append('"');
            foreach(var c in value)
            {
                switch(c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if(c<0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
