/*
 * Maps an arena id to its design-data file path; any id outside the four switch cases throws an
 * ArgumentException that lists the accepted ids.
 */
using System;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>
    /// Maps a bare arena id to its design-data catalog path.
    /// </summary>
    public static class ArenaCatalog
    {
        public const string DefaultArenaId = "wardens-cross";

        /// <summary>
        /// Sandbox maps to a root-level file, while the other three sit under arenas/ and are named
        /// after their id, e.g. ruined-town gives arenas/ruined-town.json.
        /// </summary>
        public static string DesignDataRelativePath(string arenaId) => arenaId switch
        {
            "sandbox" => "arena.json",
            "wardens-cross" => "arenas/wardens-cross.json",
            "crownfall-isles" => "arenas/crownfall-isles.json",
            "ruined-town" => "arenas/ruined-town.json",
            _ => throw new ArgumentException(
                $"arenaId must be one of sandbox|wardens-cross|crownfall-isles|ruined-town, was \"{arenaId}\".",
                nameof(arenaId)),
        };
    }
}
