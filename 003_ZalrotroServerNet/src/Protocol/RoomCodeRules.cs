namespace Zalrotro.Server.Net.Protocol
{
    using System;
    using System.Text;

    // The ONE definition of what a room code may contain or be, shared by
    // the host game and the hub.
    //
    // A host that normalizes one way and a hub that normalizes another
    // makes "create" succeed in one and fail in the other, with no error,
    // just silence. Both sides must take the identical path.
    public static class RoomCodeRules
    {
        // The ambiguous characters (O/0, I/1/L) are simply excluded.
        public const string Alphabet="ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        public const int Length=6;

        /// <summary>
        /// This expects an already uppercased character. Lowercase letters are not in Alphabet.
        /// </summary>
        public static bool IsAllowed(char upper)=>Alphabet.IndexOf(upper)>=0;

        // Uppercase, keep the allowed characters, cap at Length. Returns
        // "" for anything with nothing usable left in it.
        public static string Normalize(string raw)
        {
            if(string.IsNullOrEmpty(raw)) return "";
            var sb=new StringBuilder(Length);
            foreach(var c in raw)
            {
                var candidate=char.ToUpperInvariant(c);
                if(!IsAllowed(candidate)) continue;
                sb.Append(candidate);
                // Characters after the sixth usable one are dropped. "ab-cd ef gh" becomes
                // "ABCDEF".
                if(sb.Length==Length) break;
            }
            return sb.ToString();
        }

        // Exactly six allowed characters.
        public static bool IsComplete(string normalized)=>
            normalized!=null&&normalized.Length==Length;
    }
}
