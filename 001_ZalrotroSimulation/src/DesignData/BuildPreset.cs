namespace Zalrotro.Simulation.DesignData
{
    /// <summary>
    /// v3: a named, server-blessed build entry in a class's preset list. Lets
    /// auto-crusher (and similar fixed-build sims) ask for "the dex-agi crusher"
    /// by id rather than hardcoding stat values. Display names + ids stay
    /// together in server config.
    /// </summary>
    public sealed class BuildPreset
    {
        /// <summary>
        /// Id is the key sims look a preset up by; DisplayName is for display.
        /// </summary>
        public readonly string     Id;
        public readonly string     DisplayName;
        public readonly PlayerBuild Build;

        public BuildPreset(string id, string displayName, PlayerBuild build)
        {
            Id          = id;
            DisplayName = displayName;
            Build       = build;
        }
    }
}
