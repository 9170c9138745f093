using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Decides what a plain click on the ground does once no enemy stands on the clicked cell
    /// (see <see cref="ClickCommandResolver.Resolve"/>). A drawn body under the pointer wins over
    /// the ground behind it: an enemy or barrier body becomes an attack, an ally's body walks to
    /// the cell the ally stands on; otherwise the player walks to the clicked cell.
    /// </summary>
    public static class PathArbitration
    {
        /// <summary>Null when the acting entity is missing or dead.</summary>
        public static ICommand? Resolve(WorldState state, EntityId actingEntity, Cell clickedCell, UnitPickInput? pick)
        {
            if (!state.TryGetEntity(actingEntity, out EntitySnapshot acting) || acting.IsDead)
            {
                return null;
            }

            if (pick?.Candidates is not null)
            {
                EntityId? picked = UnitPicker.Pick(pick.Candidates, pick.ScreenPoint, pick.CursorCell,
                    id => !id.Equals(actingEntity) && state.TryGetEntity(id, out EntitySnapshot s) && UnitPicker.IsPickable(acting, s));
                if (picked is EntityId pickedId && state.TryGetEntity(pickedId, out EntitySnapshot body))
                {
                    if (body.Kind == EntityKind.EnemyDummy || (body.Team != acting.Team && !body.IsDead))
                    {
                        return new AttackCommand(actingEntity, pickedId);
                    }
                    if (body.Kind == EntityKind.Player && !body.IsDead)
                    {
                        return new MoveCommand(actingEntity, body.CurrentCell);
                    }
                }
            }

            return new MoveCommand(actingEntity, clickedCell);
        }
    }
}
