namespace Zalrotro.Simulation.Events
{
    /// <summary>
    /// An incoming attack paused for a defensive-reaction window (design.md §3.8.2).
    /// Discloses that the target has the window open, not what is chosen inside it.
    /// </summary>
    public readonly struct DefensiveReactionEvent : ISimEvent
    {
        /// <summary>
        /// Shows only that the window opened; the choice inside it is not disclosed.
        /// </summary>
        public readonly EntityId DefenderId;
        public readonly string SkillId;

        public EventVisibility Visibility => EventVisibility.Everyone;

        public DefensiveReactionEvent(EntityId defenderId, string skillId)
        {
            DefenderId = defenderId;
            SkillId = skillId;
        }
    }
}
