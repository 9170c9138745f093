using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One teammate frame. <see cref="HpFraction"/> is 0..1 for a known HP; on
    /// <see cref="TeammateFrameKind.LastKnown"/> a negative value means no HP was ever seen.
    /// </summary>
    public readonly struct TeammateFrameState
    {
        public readonly EntityId EntityId;
        public readonly string Nickname;
        public readonly string Abbreviation;
        public readonly string ClassId;
        public readonly CharacterSex Sex;
        public readonly bool Connected;
        public readonly TeammateFrameKind Kind;
        public readonly float HpFraction;

        public TeammateFrameState(EntityId entityId, string nickname, string abbreviation, string classId,
            CharacterSex sex, bool connected, TeammateFrameKind kind, float hpFraction)
        {
            EntityId = entityId;
            Nickname = nickname ?? "";
            Abbreviation = abbreviation ?? "";
            ClassId = classId ?? "";
            Sex = sex;
            Connected = connected;
            Kind = kind;
            HpFraction = hpFraction;
        }
    }
}
