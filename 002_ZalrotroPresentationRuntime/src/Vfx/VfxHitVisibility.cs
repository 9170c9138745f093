using System.Collections.Generic;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime.Vfx
{
    /// <summary>
    /// Which one-shot hit a completed cast draws (flash teleport, spellbolt volley, projectile or
    /// instant burst), matched by skill id, and the built-in hit profile of the skills the generic
    /// lanes draw.
    /// </summary>
    public static class VfxHitVisibility
    {
        public const string FlashSkillId = "flash";
        public const string ManaSwapSkillId = "manaSwap";
        public const string SpellboltSkillId = "spellbolt";

        /// <summary>
        /// Skills whose hit travels from the caster to a target unit (the sheet's "projectileBeam"
        /// hit). Mana Swap is kept apart: it is a two-way exchange, see <see cref="IsManaSwap"/>.
        /// </summary>
        private static readonly HashSet<string> ProjectileSkillIdSet = new HashSet<string>
        {
            "frostlock",
            "steamVent",
            "decoherence",
            "silencingWord",
            "fossilize",
            "manaBurn",
            "heal",
            "deliverance",
            "doublePenance",
            "weightOfSin",
            "sweepingBlow",
            "trashTalk",
            "spiritShatter",
            "nirvanasJudgment",
        };

        /// <summary>Skills whose hit is a burst at the target with no travel (the sheet's "burstImpact" hit).</summary>
        private static readonly HashSet<string> InstantBurstSkillIdSet = new HashSet<string>
        {
            "truesight",
        };

        /// <summary>One skill's hit presentation for the built-in lanes.</summary>
        public sealed class HitVisualProfile
        {
            public Color Color;

            /// <summary>Multiplies HitVisualsController.BaseBurstSizeCells.</summary>
            public float SizeScale = 1f;

            public bool Additive;

            /// <summary>RO source frames for a flipbook hit; null draws the procedural soft disc.</summary>
            public RoHitArt Art;
        }

        /// <summary>A hit drawn from RO source frames, played once over its total duration.</summary>
        public sealed class RoHitArt
        {
            public string ExtractionFolder;
            public string[] FramePaths;
            public double TotalDurationMs;
        }

        /// <summary>Built-in profiles of the skills the generic projectile and burst lanes draw.</summary>
        public static readonly IReadOnlyDictionary<string, HitVisualProfile> Profiles =
            new Dictionary<string, HitVisualProfile>
            {
                ["steamVent"] = new HitVisualProfile { Color = new Color(1f, 0.55f, 0.3f, 0.9f), SizeScale = 1f, Additive = true },
                ["truesight"] = new HitVisualProfile { Color = new Color(1f, 0.85f, 0.4f, 0.85f), SizeScale = 1.4f, Additive = true },
            };

        public static bool IsFlash(string skillId) => skillId == FlashSkillId;

        public static bool IsManaSwap(string skillId) => skillId == ManaSwapSkillId;

        /// <summary>The bare "spellbolt" id and every namespaced element, e.g. "spellbolt.water".</summary>
        public static bool IsSpellbolt(string skillId) =>
            skillId == SpellboltSkillId || skillId.StartsWith(SpellboltSkillId + ".", System.StringComparison.Ordinal);

        public static bool IsProjectileSkill(string skillId) =>
            IsSpellbolt(skillId) || ProjectileSkillIdSet.Contains(skillId);

        public static bool IsInstantBurstSkill(string skillId) =>
            InstantBurstSkillIdSet.Contains(skillId);

        /// <summary>
        /// Seconds after a cast completes at which its hit stands at its arrival beat: the flight
        /// of a travelling shot (at the near-end travel clamp, the range of the gallery's caster
        /// and target), the blow of a close-range strike, the middle of a Cantor burst; 0 for a
        /// hit drawn at once.
        /// </summary>
        public static float PeakDelaySecondsFor(string skillId)
        {
            switch (skillId)
            {
                case FrostlockShotPhases.SkillId: return FrostlockShotPhases.TravelSeconds;
                case "decoherence": return ArcanistShotPhases.MinTravelSeconds;
                case "silencingWord": return SilencingWordPhases.MinTravelSeconds;
                case "fossilize": return FossilizePhases.MinTravelSeconds;
                case "manaBurn": return ManaBurnPhases.BurstStartSeconds;
                case "trashTalk": return TrashTalkPhases.ArrivalSeconds;
                case "spiritShatter": return SpiritShatterArc.TravelSeconds;
                case NirvanaReleasePhases.SkillId: return NirvanaReleasePhases.HitDelay;
                case SweepingBlowPhases.SkillId: return SweepingBlowPhases.ImpactStart;
            }
            return CantorBurstRecipes.TryGet(skillId, out CantorBurstRecipe recipe) ? recipe.TotalSeconds * 0.5f : 0f;
        }

        /// <summary>The spellbolt hit tinted by its cast element; an unknown element draws neutral.</summary>
        public static HitVisualProfile ProfileForSpellbolt(string element)
        {
            Color color = element switch
            {
                "fire" => new Color(1f, 0.45f, 0.25f, 0.9f),
                "water" => new Color(0.35f, 0.6f, 1f, 0.9f),
                "wind" => new Color(0.55f, 1f, 0.6f, 0.9f),
                "earth" => new Color(0.8f, 0.62f, 0.35f, 0.9f),
                _ => new Color(1f, 1f, 0.85f, 0.9f),
            };
            // Earth is the one element drawn alpha-blended, as its cast ring is.
            return new HitVisualProfile { Color = color, SizeScale = 1f, Additive = element != "earth" };
        }
    }
}
