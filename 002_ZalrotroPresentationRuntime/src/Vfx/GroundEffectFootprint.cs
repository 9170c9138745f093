using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// The footprint radius (Chebyshev cells; the marker draws a 2k+1 square) each
    /// known ground effect is drawn at.
    /// </summary>
    public static class GroundEffectFootprint
    {
        /// <summary>
        /// DefaultRadiusCells is a const, so using it here before its declaration is fine.
        /// </summary>
        static readonly Dictionary<string, int> RadiusBySkillId =
            new Dictionary<string, int>
            {
                { "iceField", DefaultRadiusCells }, { "barrier", 0 }, { "windwall", 1 },
                { "mudsnare", 2 }, { "nullGround", 5 }, { "canticle", DefaultRadiusCells },
                { "requiem",  DefaultRadiusCells }, { "unearth", 2 },
                { "truesight", 3 }, { "starfall", 3 },
                { "unweave", 1 }, { "gravityAnchor", 0 },
            };

        /// <summary>The fallback radius for a skill the table doesn't name.</summary>
        public const int DefaultRadiusCells = 3;

        /// <summary>
        /// The drawn footprint for a known ground effect, or <see cref="DefaultRadiusCells"/>
        /// for a skill this table has never named.
        /// </summary>
        public static int RadiusCellsFor(string skillId) =>
            RadiusBySkillId.TryGetValue(skillId, out int r) ? r : DefaultRadiusCells;
    }
}
