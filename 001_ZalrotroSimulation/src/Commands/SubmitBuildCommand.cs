/*
 * Pairs a player id with a stat build; it is applied only in the prep phase and after
 * ValidateBuild accepts it.
 */
namespace Zalrotro.Simulation.Commands
{
    /// <summary>Submits a player's stat build.</summary>
    public readonly struct SubmitBuildCommand : ICommand
    {
        public readonly EntityId EntityId;
        public readonly PlayerBuild Build;

        public SubmitBuildCommand(EntityId entityId, PlayerBuild build)
        {
            EntityId = entityId;
            Build = build;
        }
    }
}
