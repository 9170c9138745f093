namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One kill-feed row as plain text: the killer, the skill and the victim, each side with its
    /// relation to the viewer. A kill without a killer reads "victim fell". <see cref="Alpha"/>
    /// fades the row out.
    /// </summary>
    public readonly struct KillLine
    {
        public readonly bool HasKiller;
        public readonly string Killer;
        public readonly string KillerClassId;
        public readonly SideRelation KillerRelation;
        /// <summary>The catalogue skill id, or "attack" for a basic attack.</summary>
        public readonly string SkillId;
        /// <summary>The skill's display name.</summary>
        public readonly string Skill;
        public readonly string Victim;
        public readonly SideRelation VictimRelation;
        public readonly int AssistCount;
        public readonly float Alpha;

        public KillLine(bool hasKiller, string killer, string killerClassId, SideRelation killerRelation,
            string skillId, string skill, string victim, SideRelation victimRelation, int assistCount, float alpha)
        {
            HasKiller = hasKiller;
            Killer = killer ?? "";
            KillerClassId = killerClassId ?? "";
            KillerRelation = killerRelation;
            SkillId = skillId;
            Skill = skill ?? "";
            Victim = victim ?? "";
            VictimRelation = victimRelation;
            AssistCount = assistCount;
            Alpha = alpha;
        }
    }
}
