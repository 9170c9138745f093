/*
 * Lists the two teams, each with a fixed numeric value.
 */
namespace Zalrotro.Simulation
{
    public enum Team
    {
        A = 0,
        B = 1,
    }
}
