/*
 * Declares the Skill Lab world interface, which exposes state, design data, command submission and
 * tick length, plus preview enums and the facts struct that SkillPreviewLayers.Classify turns into
 * a layer.
 */
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
  public interface ISkillLabWorld
  {
    bool IsReady { get; }
    WorldState State { get; }
    IReadOnlyDictionary<string, SkillDefinition> Skills { get; }
    IReadOnlyDictionary<string, ClassDefinition> Classes { get; }
    void Submit(ICommand command);
    double TickSeconds { get; }
    void SetViewerTeam(Team? team);
  }

  /// <summary>
  /// The order must match SkillPreviewLayers.LayerNames, which NameOf indexes by this enum's
  /// integer value.
  /// </summary>
  public enum PreviewLayer
  {
    Hidden,
    Ground,
    Target,
    Caster,
    Over,
  }

  /// <summary>
  /// Classify checks IsHiddenSet, then foot ring, caster and target; otherwise, for example,
  /// BoundsMaxY 1.1 against TerrainY 1.0 is below 1.25, so Ground.
  /// </summary>
  public struct PreviewRendererFacts
  {
    public bool IsHiddenSet;
    public bool UnderCaster;
    public bool UnderTarget;
    public bool IsFootRing;
    public float BoundsMaxY;
    public float TerrainY;
  }

  public enum PreviewTargetKind
  {
    Dummy,
    Ally,
    None,
  }

  public enum SkillLabViewerSide
  {
    Ours,
    Theirs,
  }
}
