using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Simulation.Skills
{
    /// <summary>
    /// Null Ground — a ground effect (<see cref="SkillTargetingType.Ground"/>) that erases other ground
    /// effects' cells when it spawns (<see cref="OnGroundEffectSpawned"/>): the owner's earlier Null Ground
    /// is expired, then every other active ground effect loses the cells it shares with the new area. An
    /// overlapping Null Ground loses the cells of the new area widened by one ring instead. It never targets
    /// characters (<see cref="CanGroundEffectTarget"/> returns <c>false</c>).
    /// </summary>
    internal sealed class NullGroundModule : SkillModuleBase
    {
        public const string DefaultKind = "nullGround";
        public override string Kind => DefaultKind;
        public override bool Supports(SkillTargetingType targetingType) => targetingType == SkillTargetingType.Ground;

        public override void OnGroundEffectSpawned(GroundEffect effect, SkillDefinition skill, Entity caster, double elapsedSeconds, ISkillWorldServices services)
        {
            // A new cast replaces the owner's earlier Null Ground.
            foreach (GroundEffect prior in services.QueryAllActiveGroundEffects(effect))
            {
                // Only the same owner and the same skill count. Another player's Null Ground stays
                // and is trimmed by the pass below.
                if (prior.OwnerId == caster.Id && prior.SkillId == skill.Id)
                {
                    services.ExpireGroundEffectNow(prior, elapsedSeconds);
                }
            }

            HashSet<Cell> creationSet = GroundEffectShapeMath.BuildCellSet(effect.CenterCell, effect.FootprintRadiusCells, effect.Shape);
            // This is the footprint widened by one ring and used only for overlapping Null
            // Grounds. For example, radius 2 gives a set built at radius 3.
            HashSet<Cell> newRingCells = GroundEffectShapeMath.BuildCellSet(effect.CenterCell, effect.FootprintRadiusCells + 1, effect.Shape);
            // This runs after the expiry pass. Whether expired effects still show up in this
            // second query depends on ExpireGroundEffectNow taking effect immediately.
            foreach (GroundEffect other in services.QueryAllActiveGroundEffects(effect))
            {
                HashSet<Cell> otherSet = GroundEffectShapeMath.BuildCellSet(other.CenterCell, other.FootprintRadiusCells, other.Shape);
                bool overlaps = false;
                // The overlap test is made only for the same skill. Other skills always lose just
                // the plain creation set.
                if (other.SkillId == skill.Id)
                {
                    // Another Null Ground overlapping the new area also loses the cells of the wider ring.
                    foreach (Cell cell in creationSet)
                    {
                        if (otherSet.Contains(cell))
                        {
                            overlaps = true;
                            break;
                        }
                    }
                }
                foreach (Cell cellToErase in overlaps ? newRingCells : creationSet)
                {
                    // Only cells the other effect actually holds are erased, so
                    // EraseGroundEffectCell never receives a foreign cell.
                    if (otherSet.Contains(cellToErase))
                    {
                        services.EraseGroundEffectCell(other, cellToErase, elapsedSeconds);
                    }
                }
            }
        }

        public override bool CanGroundEffectTarget(
            GroundEffect effect,
            SkillDefinition skill,
            Entity target,
            double elapsedSeconds,
            ISkillWorldServices services)
        {
            // Null Ground works only at spawn and never touches characters.
            return false;
        }
    }
}
