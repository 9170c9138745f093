using System;
using System.Collections.Generic;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
  // <summary>
  // One standing capture: the class and skill it plays, where its target stands and how much extra room
  // the camera gives it.
  // </summary>
  public sealed class PreviewCapture
  {
    public string ClassId;
    public string SkillId;
    public PreviewTargetKind TargetKind;
    public SkillTargetingType Targeting;
    public bool Instant;
    public bool Hurt;
    public float ExtraRightCells;
    public float ExtraLeftCells;
    public float ExtraHeightCells;
    public bool TightSelf;

    /// <summary>
    /// Class and skill joined by a slash, e.g. "Warlock/hurt"; unique while ids hold no slash.
    /// </summary>
    public string Key { get { return ClassId + "/" + SkillId; } }
  }

  // <summary>
  // The standing captures: one per ACTIVE skill, plus one hurt reaction per class
  // (<see cref="PreviewCapture"/> is pure logic so it joins the batch without a GameObject).
  // </summary>
  public static class SkillPreviewPlan
  {
    // A zero-cast skill lands into the loop at once; pad it to a readable still.
    public const double ShortCastFloorMs = 2500d;

    /// <summary>
    /// Shares the skill id slot, so a filter entry "Class:hurt" selects the hurt capture.
    /// </summary>
    public const string HurtSkillId = "hurt";

    // One selector entry: SKILLLAB_ONLY=Warlock takes every capture of the class; =Warlock:hurt takes one.
    public readonly struct PreviewFilterEntry
    {
      public readonly string ClassId;
      // null = every capture of the class (file order).
      public readonly string SkillId;
      public PreviewFilterEntry(string classId, string skillId) { ClassId = classId; SkillId = skillId; }
    }

    // The classes captured, in this order; a class missing from the exported data is skipped.
    public static readonly string[] ClassOrder = { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };

    // One self-cast hurt capture per class present in the data.
    public static List<PreviewCapture> BuildHurt(
      IReadOnlyDictionary<string, ClassDefinition> classes,
      IReadOnlyList<PreviewFilterEntry> only = null)
    {
      List<PreviewCapture> list = new List<PreviewCapture>();
      // A null class map yields an empty list rather than throwing.
      for (int i = 0; classes != null && i < ClassOrder.Length; i++)
      {
        if (!classes.ContainsKey(ClassOrder[i])) continue;
        // Hurt captures pass through the same filter as skills under the fixed id "hurt".
        if (!Matches(only, ClassOrder[i], HurtSkillId)) continue;
        list.Add(new PreviewCapture
        {
          ClassId = ClassOrder[i],
          SkillId = HurtSkillId,
          Targeting = SkillTargetingType.Self,
          TargetKind = PreviewTargetKind.None,
          Instant = true,
          Hurt = true,
        });
      }
      return list;
    }

    // A capture that extends past the standing layout asks the camera for this much more horizontal
    // room (cells).
    public static float ExtraRightCellsOf(string skillId)
    {
      // The spellbolt captures throw their effect well past the defender; 5 cells from the caster keep it in frame.
      if (skillId.StartsWith("spellbolt", StringComparison.Ordinal))
      {
        // Added to per-skill offsets in Build, so the Ascetic Flash total can go negative.
        return 5f;
      }
      return 0f;
    }

    // Ground skills aim at the dummy, self-casts have no target, and the rest follow the design's target
    // rule: an ally rule captures on the ally, anything else on the dummy.
    public static PreviewTargetKind TargetKindOf(SkillDefinition skill)
    {
      if (skill.TargetingType == SkillTargetingType.Ground) return PreviewTargetKind.Dummy;
      if (skill.TargetingType == SkillTargetingType.Self) return PreviewTargetKind.None;
      // Only Ally and AllyOrSelf rules pick the ally; every other rule, including unknown ones,
      // falls back to the dummy.
      return skill.TargetRule == SkillTargetRule.AllyOrSelf || skill.TargetRule == SkillTargetRule.AllyNotSelf
        ? PreviewTargetKind.Ally
        : PreviewTargetKind.Dummy;
    }

    // "only", when given, keeps just the matching captures (full skill id, e.g. "spellbolt").
    public static List<PreviewCapture> Build(
      IReadOnlyDictionary<string, ClassDefinition> classes,
      IReadOnlyDictionary<string, SkillDefinition> skills,
      IReadOnlyList<PreviewFilterEntry> only = null)
    {
      List<PreviewCapture> list = new List<PreviewCapture>();
      for (int i = 0; classes != null && i < ClassOrder.Length; i++)
      {
        if (!classes.TryGetValue(ClassOrder[i], out ClassDefinition cls)) continue;
        // Captures follow ClassOrder, then the class's own skill order; ids absent from the skill
        // map are skipped.
        for (int s = 0; s < cls.SkillIds.Count; s++)
        {
          // A null skill map skips every skill instead of throwing.
          if (skills == null || !skills.TryGetValue(cls.SkillIds[s], out SkillDefinition skill)) continue;
          if (!Matches(only, ClassOrder[i], cls.SkillIds[s])) continue;
          list.Add(new PreviewCapture
          {
            ClassId = ClassOrder[i],
            SkillId = cls.SkillIds[s],
            Targeting = skill.TargetingType,
            TargetKind = TargetKindOf(skill),
            Instant = skill.BaseCastTimeMs <= 0,
            ExtraRightCells =
              ExtraRightCellsOf(cls.SkillIds[s])
              + (ClassOrder[i] == "Ascetic" && cls.SkillIds[s] == "nirvanasJudgment" ? 2.5f : 0f)
              + (ClassOrder[i] == "Ascetic" && cls.SkillIds[s] == "flash" ? -3.5f : 0f),
            // Extra room west of the caster: Spirit Convergence takes one and a half cells, and the targeted
            // Arcanist and Templar skills take two and a half so their effect stays in frame.
            ExtraLeftCells =
              (ClassOrder[i] == "Ascetic" && cls.SkillIds[s] == "spiritConvergence" ? 1.5f : 0f)
              + ((ClassOrder[i] == "Arcanist" || ClassOrder[i] == "Templar")
                && (skill.TargetingType != SkillTargetingType.Ground
                  && skill.TargetingType != SkillTargetingType.Self)
                ? 2.5f : 0f),
            // Nirvana's Judgment hangs its wedge high above the caster, Flash charges low across the centre line.
            ExtraHeightCells =
              (ClassOrder[i] == "Ascetic" && cls.SkillIds[s] == "nirvanasJudgment" ? 8f : 0f)
              + (ClassOrder[i] == "Ascetic" && cls.SkillIds[s] == "flash" ? -5f : 0f)
              // Null Ground and Shield Wall raise the aim cell to where their shapes sit; otherwise the
              // Templar's untyped-target skills take a cell and a half.
              + (cls.SkillIds[s] == "nullGround" ? 3f
                : cls.SkillIds[s] == "shieldWall" ? 2.6f
                : ClassOrder[i] == "Templar" && skill.TargetingType == default(SkillTargetingType) ? 1.5f
                : 0f),
            TightSelf = ClassOrder[i] == "Templar" && skill.TargetingType == SkillTargetingType.Self,
          });
        }
      }
      return list;
    }

    // SKILLLAB_ONLY: comma- or semicolon-separated entries, "Class:skill" or a bare "Class" for all of it.
    public static List<PreviewFilterEntry> ParseOnly(string text)
    {
      // Null means no filter, so blank or separator-only text keeps every capture.
      if (string.IsNullOrWhiteSpace(text)) return null;
      List<PreviewFilterEntry> entries = new List<PreviewFilterEntry>();
      string[] parts = text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
      for (int i = 0; i < parts.Length; i++)
      {
        string entry = parts[i].Trim();
        if (entry.Length == 0) continue;
        int sep = entry.IndexOf(':');
        // No colon selects the whole class; "Class:" gives an empty skill id, which matches no
        // skill.
        if (sep < 0) entries.Add(new PreviewFilterEntry(entry, null));
        else entries.Add(new PreviewFilterEntry(entry.Substring(0, sep).Trim(), entry.Substring(sep + 1).Trim()));
      }
      return entries.Count > 0 ? entries : null;
    }

    public static bool Matches(IReadOnlyList<PreviewFilterEntry> only, string classId, string skillId)
    {
      if (only == null) return true;
      for (int i = 0; i < only.Count; i++)
      {
        // Class compares case-insensitively, skill id exactly.
        if (string.Equals(only[i].ClassId, classId, StringComparison.OrdinalIgnoreCase)
          && (only[i].SkillId == null || only[i].SkillId == skillId))
          return true;
      }
      return false;
    }
  }
}
