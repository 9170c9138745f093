/*
 * Turns a world state into one text string for hashing. The tick comes first, then each entity,
 * then each ground effect. Each ground effect lists its hit counts sorted by target id, then its
 * erased cells. Each record ends with ';', so neighbouring records cannot run together.
 */
using System.Linq;
using System.Text;

namespace Zalrotro.Simulation
{
    public static partial class WorldStateHash
    {
        /// <summary>
        /// The text that is hashed: the tick, every entity in id order, then every ground effect
        /// in id order, so dictionary order never changes the fingerprint.
        /// </summary>
        public static string BuildCanonicalString(WorldState state)
        {
            var text = new StringBuilder();
            text.Append("tick=").Append(state.Tick).Append(';');
            foreach (EntitySnapshot entity in state.Entities.OrderBy(e => e.Id.Value))
            {
                AppendEntity(text, entity);
                text.Append(';');
            }

            foreach (GroundEffectSnapshot effect in state.GroundEffects.OrderBy(g => g.Id))
            {
                text.Append("g{id=").Append(effect.Id)
                    .Append(",owner=").Append(effect.OwnerId.Value)
                    .Append(",skill=").Append(effect.SkillId)
                    .Append(",center=").Append(effect.CenterCell.X).Append('/').Append(effect.CenterCell.Y)
                    .Append(",radius=").Append(effect.FootprintRadiusCells)
                    .Append(",shape=").Append(effect.Shape)
                    .Append(",remaining=").Append(Num(effect.RemainingSeconds))
                    .Append(",blocked=").Append(effect.BlockedHitCount)
                    .Append(",hits={");
                // Hit counts are sorted by target id, so their order in the snapshot cannot change
                // the text.
                foreach (GroundEffectHitCount hit in effect.HitCounts.OrderBy(h => h.TargetId.Value))
                    text.Append(hit.TargetId.Value).Append('=').Append(hit.HitCount).Append(';');
                text.Append("},erased={");
                // Erased cells are written in the order the snapshot holds them, so the same cells
                // in a different order give a different string and hash.
                foreach (var cell in effect.ErasedCells)
                    text.Append(cell.X).Append('/').Append(cell.Y).Append(';');
                // The first brace closes the erased list and the second closes the effect record.
                text.Append("}};");
            }

            return text.ToString();
        }
    }
}
