/*
 * Lists the two potion types, each with a fixed numeric value.
 */
namespace Zalrotro.Simulation
{
    public enum PotionType
    {
        Hp = 0,
        Sp = 1,
    }
}
