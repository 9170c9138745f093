/*
 * Holds one room chat entry: its kind, text and sender public id, with both strings starting
 * empty.
 */
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class RoomChatLine
    {
        public RoomChatKind Kind;
        public string Text = "";
        public string SenderPublicId = "";
    }
}
