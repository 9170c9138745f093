using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Maps a body's casting visual state onto the state its keypose class actually plays,
    /// depending on the class's author action kind and the casting skill's own action type.
    /// </summary>
    public static class KeyposeActionMap
    {
        public const string AttackActionType = "attack";
        public const string CastingActionType = "casting";

        /// <param name="castSkillActionType">The casting skill's own descriptor `actionType`, e.g. "attack";
        /// empty/unknown for a caller that does not pass it.</param>
        /// <param name="hasAttackStates">Whether the installed keypose class ships its own
        /// `attack-windup`/`attack-strike` states.</param>
        public static WarlockCastingVisualState Remap(KeyposeActionKind kind, WarlockCastingVisualState state, string castSkillActionType, bool hasAttackStates = false)
        {
            // Dead and Hurt pass through for every kind and skill type, ahead of any cast mapping.
            if (state == WarlockCastingVisualState.Dead)
            {
                return WarlockCastingVisualState.Dead;
            }

            if (state == WarlockCastingVisualState.Hurt)
            {
                return WarlockCastingVisualState.Hurt;
            }

            switch (kind)
            {
                case KeyposeActionKind.Cast:
                {
                    // A missing id keeps the cast mapping; a known id that is neither casting nor
                    // attack plays no cast pose.
                    bool knownCast = string.IsNullOrEmpty(castSkillActionType) || castSkillActionType == CastingActionType || castSkillActionType == AttackActionType;
                    switch (state)
                    {
                        case WarlockCastingVisualState.CastHold: return knownCast ? WarlockCastingVisualState.CastHold : WarlockCastingVisualState.None;
                        case WarlockCastingVisualState.CastRelease: return knownCast ? WarlockCastingVisualState.CastRelease : WarlockCastingVisualState.None;
                        // An interrupt reuses the cast-hold pose, since there is no separate
                        // interrupt pose.
                        case WarlockCastingVisualState.InterruptHold: return knownCast ? WarlockCastingVisualState.CastHold : WarlockCastingVisualState.None;
                        // Attack states play only where the class ships its own attack keyposes.
                        case WarlockCastingVisualState.AttackWindup:
                        case WarlockCastingVisualState.AttackStrike: return hasAttackStates ? state : WarlockCastingVisualState.None;
                        default: return WarlockCastingVisualState.None;
                    }
                }
                default:
                {
                    // A null or empty action type counts as not attack here, unlike
                    // PointingAction, so callers that pass none get no cast pose.
                    bool attackActionSkill = castSkillActionType == AttackActionType;
                    switch (state)
                    {
                        // Only attack-type skills play the cast poses on this kind.
                        case WarlockCastingVisualState.CastHold: return attackActionSkill ? WarlockCastingVisualState.CastHold : WarlockCastingVisualState.None;
                        case WarlockCastingVisualState.CastRelease: return attackActionSkill ? WarlockCastingVisualState.CastRelease : WarlockCastingVisualState.None;
                        case WarlockCastingVisualState.InterruptHold: return attackActionSkill ? WarlockCastingVisualState.CastHold : WarlockCastingVisualState.None;
                        // Attack states fall back to the cast poses on this kind, whatever the
                        // skill type.
                        case WarlockCastingVisualState.AttackWindup: return WarlockCastingVisualState.CastHold;
                        case WarlockCastingVisualState.AttackStrike: return WarlockCastingVisualState.CastRelease;
                        default: return WarlockCastingVisualState.None;
                    }
                }
            }
        }
    }

    /// <summary>Which keypose cast track a skill plays, per class.</summary>
    public static class KeyposeCastSets
    {
        private const string Strike = "cast-strike";
        private const string Gather = "cast-gather";
        private const string Nj = "cast-nj";

        /// <summary>classId -> skillId -> cast track id.</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Table = new Dictionary<string, Dictionary<string, string>>
        {
            {
                "Ascetic", new Dictionary<string, string>
                {
                    {"spiritShatter", Strike},
                    {"nirvanasJudgment", Nj},
                    {"gatherSpirit", Gather},
                    {"spiritConvergence", Gather},
                    {"awakening", Gather},
                    {"halo", Gather},
                    {"divineHaste", Gather},
                    {"flash", Gather},
                    {"windwall", Gather}
                }
            }
        };

        public static string VariantFor(string classId, string skillId, string defaultVariant)
        {
            // Classes or skills not in Table, and null ids, get defaultVariant.
            return classId != null && skillId != null && Table.TryGetValue(classId, out var m) && m.TryGetValue(skillId, out var v) ? v : defaultVariant;
        }

        public static IEnumerable<string> Variants(string classId, string defaultVariant)
        {
            // The default comes first and duplicates are removed. For Ascetic with default
            // "cast-strike" this gives cast-strike, cast-nj, cast-gather.
            return new[] { defaultVariant }.Concat(Table.TryGetValue(classId ?? "", out var m) ? m.Values : Enumerable.Empty<string>()).Distinct();
        }

        /// <summary>Index of the cast set whose skills include the skill; 0 (the default set) when none does.</summary>
        public static int GroupIndex(KeyposeCastSet[] sets, string skillId)
        {
            if (sets == null || skillId == null) { return 0; }
            // Starts at 1 because set 0 is the default and is returned anyway when nothing
            // matches; a set with null skillIds is skipped.
            for (int i = 1; i < sets.Length; i++)
            {
                if (sets[i].skillIds != null && Array.IndexOf(sets[i].skillIds, skillId) >= 0) { return i; }
            }
            return 0;
        }
    }
}
