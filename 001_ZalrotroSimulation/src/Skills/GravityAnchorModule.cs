/*
 * Ground webs that root the first non-allied living unit standing in them, with the caster limited
 * to three active webs. Spawning a web scans the caster's other webs and expires the oldest when
 * the limit is reached. Each web records its caught target, which presence ticks set once and cell
 * erasure clears, removing the root.
 */
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
namespace Zalrotro.Simulation.Skills
{
    internal sealed class GravityAnchorModule : SkillModuleBase
    {
        public const string DefaultKind = "gravityAnchor";

        /// <summary>
        /// Webs are counted per caster and per skill id, not across all skills.
        /// </summary>
        private const int MaxActiveWebsPerCaster = 3;

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
        }

        /// <summary>
        /// Webs never take direct hits; they act only through presence ticks.
        /// </summary>
        public override bool CanGroundEffectTarget(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            return false;
        }

        // Casting a new web retires the caster's oldest active web once the cap is
        // reached. Every web the caster has out counts, even if nobody is standing in it.
        public override void OnGroundEffectSpawned(
            GroundEffect effect,
            SkillDefinition skill,
            Entity caster,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            GroundEffect oldest = null;
            int count = 0;
            foreach (GroundEffect candidate in services.QueryAllActiveGroundEffects(effect))
            {
                if (candidate.OwnerId != caster.Id)
                {
                    continue;
                }
                if (candidate.SkillId != skill.Id)
                {
                    continue;
                }
                // Webs whose center cell is no longer active are not counted.
                if (!candidate.IsCellActive(candidate.CenterCell))
                {
                    continue;
                }
                count++;
                // Example: if the scan finds webs spawned at 1s, 2s and 4s, count reaches 3 and
                // the 1s web is expired.
                if (oldest == null || candidate.SpawnedAtSeconds < oldest.SpawnedAtSeconds)
                {
                    oldest = candidate;
                }
            }
            if (count >= MaxActiveWebsPerCaster && oldest != null)
            {
                services.ExpireGroundEffectNow(oldest, elapsedSeconds);
            }
        }

        // Root, not damage: at most one root per web, reset only when the web itself
        // disappears (`OnGroundEffectCellErased`); a target who leaves the cell keeps
        // the root.
        public override void OnGroundEffectPresenceTick(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            bool isInside,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (!isInside)
            {
                return;
            }
            if (effect.CaughtTargetId.HasValue)
            {
                return;
            }
            if (target.IsDead)
            {
                return;
            }
            if (TeamRules.IsAlly(target.Team, effect.OwnerTeam))
            {
                return;
            }
            // The target is recorded before the root is applied, so the web cannot catch anyone
            // again.
            effect.CaughtTargetId = target.Id;
            services.ApplyStatus(
                target,
                "rooted",
                skill.RootDurationMs / 1000.0,
                effect.OwnerId,
                elapsedSeconds,
                0
            );
        }

        // Erasing the web's cell releases its caught target.
        public override void OnGroundEffectCellErased(
            GroundEffect effect,
            SkillDefinition skill,
            Grid.Cell cell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            if (!effect.CaughtTargetId.HasValue)
            {
                return;
            }
            EntityId caughtId = effect.CaughtTargetId.Value;
            // Cleared before the entity lookup, so the web releases its slot even when the entity
            // is gone.
            effect.CaughtTargetId = null;
            Entity victim = services.TryGetEntity(caughtId);
            if (victim == null)
            {
                return;
            }
            services.RemoveStatus(
                victim,
                "rooted",
                StatusExpireReason.GroundEffectErased,
                elapsedSeconds
            );
        }
    }
}
