/*
 * Builds an arena's terrain height field: CrownfallIsles adds a SkyIslandSurface built from the
 * layout and hints, and other arenas use the layout alone, ignoring the hints.
 */
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime {
    public static class ArenaTerrain {
        public static TerrainHeightField CreateHeightField(ArenaId arenaId,
                                                           ArenaLayout arena,
                                                           ArenaPresentationHints hints) {
            if (arenaId == ArenaId.CrownfallIsles) {
                return new TerrainHeightField(arena, new SkyIslandSurface(arena, hints));
            }
            return new TerrainHeightField(arena);
        }
    }
}
