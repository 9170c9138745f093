/*
 * Enums for Ascetic and Cantor cast visuals and HardCcKind states, plus fixed sorting orders for
 * the blizzard storm's layers.
 */
namespace Zalrotro.Presentation.Runtime.Vfx
{
  public enum AsceticCastKind
  {
    Gather,
    Converge,
    Shatter,
    Nirvana,
  }

  public enum AsceticCastStage
  {
    Casting,
    Release,
    Collapse,
  }

  public static class BlizzardStormPhases
  {
    /// <summary>
    /// As sorting orders, higher draws on top: bars at 6 over front at 5 over back at -1.
    /// </summary>
    public const int BackSortingOrder = -1;
    public const int FrontSortingOrder = 5;
    public const int BarsSortingOrder = 6;
  }

  public enum CantorAnchor
  {
    Feet,
    Chest,
    Head,
    Overhead,
    WeaponSide,
    CasterToTarget,
    CasterHead,
  }

  public enum CantorLayerKind
  {
    Sprite,
    AuraCard,
  }

  public enum HardCcKind
  {
    Frozen,
    Stone,
    Stun,
  }
}
