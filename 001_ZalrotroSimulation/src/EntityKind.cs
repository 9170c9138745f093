/*
 * Lists the two entity kinds, each with a fixed numeric value.
 */
namespace Zalrotro.Simulation
{
    public enum EntityKind
    {
        Player = 0,
        EnemyDummy = 1,
    }
}
