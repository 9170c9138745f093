/*
 * Base for token payloads; each reports its audience and writes itself.
 */
namespace Zalrotro.Server.Net.Protocol
{
    public abstract record TokenPayload
    {
        public abstract TokenAudience Audience{ get; }
        internal abstract void Write(Wire.Writer w);
    }
}
