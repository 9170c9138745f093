using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Skills whose live visuals already draw their own cast, so the generic cast circle or cast
    /// flash never doubles up on them.
    /// </summary>
    public static class VfxLiveSkills
    {
        /// <summary>Timed casts with their own circle at the caster's feet (<see cref="AsceticCastVisuals"/>).</summary>
        public static List<string> BespokeCastCircleSkillIds() => new List<string>
        {
            "gatherSpirit", "spiritConvergence", "spiritShatter", "nirvanasJudgment",
        };

        /// <summary>Instant casts with their own cast-moment visual: Truesight's pulse and the songs' note ring (GroundBurstController).</summary>
        public static List<string> OwnCastFlashSkillIds() => new List<string>
        {
            "truesight", "canticle", "requiem",
        };
    }
}
