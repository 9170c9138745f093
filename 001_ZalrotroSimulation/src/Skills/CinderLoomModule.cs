/*
 * Runs a two-stage ground skill. A plant cast spawns one seed ground effect per non-wall offset
 * cell, each tagged with its offset index. A later ignite cast, whose StageOfSkillId names the
 * plant skill, finds the caster's live seeds and launches a strike through them. ValidSeedCells
 * and LiveOwnSeeds are shared by targeting checks and cast completion, so both stages agree on
 * which cells and seeds count. The SeedIndex tag links the stages: only tagged effects are found
 * as seeds, and the index maps a seed back to its offset.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    internal sealed class CinderLoomModule : SkillModuleBase
    {
        public const string DefaultKind = "cinderLoom";

        public override string Kind => DefaultKind;

        public override bool Supports(SkillTargetingType targetingType)
        {
            return targetingType == SkillTargetingType.Ground;
        }

        /// <summary>
        /// Returns each offset cell around origin that is not a wall, paired with its offset index
        /// so the index stays stable when walls skip some offsets.
        /// </summary>
        internal static List<(int Index, Cell Cell)> ValidSeedCells(
            SkillDefinition plant,
            Cell origin,
            ISkillWorldServices services
        )
        {
            var valid = new List<(int Index, Cell Cell)>(3);
            for (int i = 0; i < plant.SeedOffsets.Count; i++)
            {
                var cell = new Cell(origin.X + plant.SeedOffsets[i].X,
                    origin.Y + plant.SeedOffsets[i].Y);
                if (services.IsWallCell(cell))
                {
                    continue;
                }
                valid.Add((i, cell));
            }
            return valid;
        }

        /// <summary>
        /// Collects the owner's seeds that are unexpired and whose center cell is still active,
        /// sorted by SeedIndex so element 0 is the lowest-index live seed.
        /// </summary>
        internal static List<GroundEffect> LiveOwnSeeds(
            Entity owner,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            var seeds = new List<GroundEffect>(3);
            foreach (var effect in services.QueryAllActiveGroundEffects(null))
            {
                if (effect.SeedIndex == null)
                {
                    continue;
                }
                if (!effect.OwnerId.Equals(owner.Id))
                {
                    continue;
                }
                // The 1e-9 margin treats a seed as expired at its expiry time even if
                // floating-point time lands just below it.
                if (elapsedSeconds + 1e-9 >= effect.ExpiresAtSeconds)
                {
                    continue;
                }
                if (!effect.IsCellActive(effect.CenterCell))
                {
                    continue;
                }
                seeds.Add(effect);
            }
            seeds.Sort(delegate(GroundEffect a, GroundEffect b)
            {
                return a.SeedIndex.Value.CompareTo(b.SeedIndex.Value);
            });
            return seeds;
        }

        public override SkillRejectReason? ValidateTargeting(
            Entity caster,
            SkillDefinition skill,
            Entity target,
            Cell? targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // Plant stage: a target cell whose offsets all land on walls would plant nothing, so
            // the cast is refused.
            if (skill.SeedOffsets != null
                && targetCell.HasValue
                && ValidSeedCells(skill, targetCell.Value, services).Count == 0)
            {
                return SkillRejectReason.NoSeedCells;
            }
            // A skill without StageOfSkillId is a plant stage and needs no seed checks.
            if (skill.StageOfSkillId == null)
            {
                return null;
            }
            var seeds = LiveOwnSeeds(caster, elapsedSeconds, services);
            if (seeds.Count == 0)
            {
                return SkillRejectReason.NoActiveSeeds;
            }
            // This looks up the skill named by StageOfSkillId, the plant definition, which holds
            // the arm delay, crossing reach and seed offsets.
            SkillDefinition ignite = services.LookupSkill(skill.StageOfSkillId);
            // Arming is measured from the lowest-index live seed's spawn time plus SeedArmSeconds.
            if (elapsedSeconds + 1e-9 < seeds[0].SpawnedAtSeconds + ignite.SeedArmSeconds)
            {
                return SkillRejectReason.SeedsNotArmed;
            }
            if (!targetCell.HasValue)
            {
                return null;
            }
            // Reach is Chebyshev distance from the seed group's origin. Example: origin (5,5) and
            // crossing (8,6) give max(3,1) = 3, accepted when CrossingMaxChebyshev is 3 or more.
            Cell origin = GroupOrigin(ignite, seeds[0]);
            Cell crossing = targetCell.Value;
            bool withinReach =
                Math.Max(Math.Abs(crossing.X - origin.X),
                    Math.Abs(crossing.Y - origin.Y)) <= ignite.CrossingMaxChebyshev;
            return withinReach ? null : (SkillRejectReason?)SkillRejectReason.CrossingTooFar;
        }

        /// <summary>
        /// Recovers the plant-cast origin by subtracting the seed's offset from its center.
        /// Example: seed at (7,4) with offset (2,-1) gives origin (5,4+1) = (5,5).
        /// </summary>
        private static Cell GroupOrigin(SkillDefinition plant, GroundEffect seed)
        {
            Cell offset = plant.SeedOffsets[seed.SeedIndex.Value];
            return new Cell(seed.CenterCell.X - offset.X, seed.CenterCell.Y - offset.Y);
        }

        public override void OnPositionCastCompleted(
            Entity caster,
            SkillDefinition skill,
            Cell targetCell,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // A skill without SeedOffsets is taken as the ignite stage.
            if (skill.SeedOffsets == null)
            {
                CompleteIgnite(caster, skill, targetCell, elapsedSeconds, services);
                return;
            }
            foreach (var seed in ValidSeedCells(skill, targetCell, services))
            {
                int index = seed.Index;
                Cell cell = seed.Cell;
                GroundEffect effect = services.SpawnGroundEffect(
                    caster,
                    skill,
                    cell,
                    elapsedSeconds,
                    null,
                    0
                );
                // Setting SeedIndex is what makes LiveOwnSeeds and GroupOrigin recognize this
                // effect as a seed.
                effect.SeedIndex = index;
            }
        }

        private static void CompleteIgnite(
            Entity caster,
            SkillDefinition ignite,
            Cell crossing,
            double elapsedSeconds,
            ISkillWorldServices services
        )
        {
            // Ignite re-reads live seeds at completion; if none remain, the cast does nothing.
            var seeds = LiveOwnSeeds(caster, elapsedSeconds, services);
            if (seeds.Count == 0)
            {
                return;
            }
            SkillDefinition plant = services.LookupSkill(ignite.StageOfSkillId);
            // The strike is overcharged if the casting itself is overcharged or any live seed is.
            bool overcharge = caster.CastIsOvercharged;
            foreach (GroundEffect seed in seeds)
            {
                overcharge = overcharge || seed.IsOvercharged;
            }
            services.LaunchCinderStrike(
                caster,
                ignite,
                crossing,
                seeds,
                plant.StrikeDelayTicks,
                overcharge
            );
        }

        /// <summary>
        /// Seeds never hit entities directly; their effect comes only through the ignite strike.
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
    }
}
