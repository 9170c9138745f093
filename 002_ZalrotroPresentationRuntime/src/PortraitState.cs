/*
 * Holds, as a read-only value, the nine values of one roster portrait disc: the player's id and
 * names, their class and body, their side relation, and whether they are alive, connected and the
 * viewer.
 */
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>One class disc of a roster portrait strip.</summary>
    public readonly struct PortraitState
    {
        public readonly int PlayerId;
        public readonly string Nickname;
        public readonly string Abbreviation;
        public readonly string ClassId;
        public readonly CharacterSex Sex;
        public readonly SideRelation Relation;
        public readonly bool Alive;
        public readonly bool Connected;
        public readonly bool IsSelf;

        public PortraitState(int playerId, string nickname, string abbreviation, string classId, CharacterSex sex,
            SideRelation relation, bool alive, bool connected, bool isSelf)
        {
            PlayerId = playerId;
            // Null strings are stored as empty, so Nickname, Abbreviation and ClassId are not null
            // once this constructor has run.
            Nickname = nickname ?? "";
            Abbreviation = abbreviation ?? "";
            ClassId = classId ?? "";
            Sex = sex;
            Relation = relation;
            Alive = alive;
            Connected = connected;
            IsSelf = isSelf;
        }
    }
}
