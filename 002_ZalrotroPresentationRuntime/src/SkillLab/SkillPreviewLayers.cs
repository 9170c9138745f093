using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
  // <summary>
  // Which LAYER a preview renderer is drawn in, so burn, rubble and pillars sit where the skill puts them
  // instead of floating over the target. Pure floors + classification, so the rule is asserted without a GameObject.
  // </summary>
  public static class SkillPreviewLayers
  {
    /// <summary>
    /// Renderer tops below the terrain line plus a quarter cell count as ground; e.g. terrain 2.0
    /// puts the cut at 2.25.
    /// </summary>
    public const float GroundTopCells = 0.25f;

    // "ground" is the layer that interlocks with the caster's feet and the grass; "target" puts
    // the burn/rubble/freeze inside the dummy; "caster" puts a stun or a breaking platform under the caster;
    // "over" is free-hanging shapes.
    public static readonly string[] LayerNames = { "hidden", "ground", "target", "caster", "over" };

    // ground → target → caster → over: the player's body stays readable and nothing covers the target.
    public static readonly PreviewLayer[] DrawOrder =
    {
      PreviewLayer.Ground, PreviewLayer.Target, PreviewLayer.Caster, PreviewLayer.Over,
    };

    public static string NameOf(PreviewLayer layer)
    {
      // Indexes by enum value, so LayerNames must stay in PreviewLayer declaration order.
      return LayerNames[(int)layer];
    }

    /// <summary>
    /// Order matters: hidden wins over everything, a foot ring under either unit stays ground, and
    /// caster beats target when both flags are set.
    /// </summary>
    public static PreviewLayer Classify(in PreviewRendererFacts f)
    {
      if (f.IsHiddenSet) return PreviewLayer.Hidden;
      if (f.IsFootRing && (f.UnderCaster || f.UnderTarget)) return PreviewLayer.Ground;
      if (f.UnderCaster) return PreviewLayer.Caster;
      if (f.UnderTarget) return PreviewLayer.Target;
      return f.BoundsMaxY < f.TerrainY + GroundTopCells ? PreviewLayer.Ground : PreviewLayer.Over;
    }
  }
}
