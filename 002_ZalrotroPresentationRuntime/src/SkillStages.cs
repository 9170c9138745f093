using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Pure static helpers for staged skills, shared by the input controller and the
    /// views so headless tests drive this exact code.
    ///
    /// • LOGICAL KIT — follow-up stage skills are left out of the kit the player sees.
    /// • SLOT — a follow-up stage belongs to the slot of the skill it is a stage of.
    /// • PICK — with own live seeds, a slot key resolves to the slot skill's follow-up;
    ///   otherwise to the slot skill itself.
    /// • ARM / SEEDS — remaining arm time of planted seeds and the list of own live seeds.
    /// </summary>
    public static class SkillStages
    {
        /// <summary>
        /// Null dictionaries or ids count as not a stage, never throwing.
        /// </summary>
        public static bool IsFollowUpStage(IReadOnlyDictionary<string, SkillDefinition> skills, string skillId)
            => skills != null && skillId != null && skills.TryGetValue(skillId, out var def) && def.StageOfSkillId != null;

        /// <summary>
        /// The kit without its follow-up stage skills. A filtered COPY, never a mutation,
        /// so no caller can lose a skill by writing back through it. Returns the input
        /// untouched when there is nothing to strip.
        /// </summary>
        public static IReadOnlyList<string> LogicalKit(IReadOnlyList<string> kit, IReadOnlyDictionary<string, SkillDefinition> skills)
        {
            if (kit == null || skills == null) return kit;
            List<string> logical = null;
            for (int i = 0; i < kit.Count; i++)
            {
                // Lazily copies: nothing is allocated until the first stage is found, then the
                // earlier entries are back-filled.
                if (!IsFollowUpStage(skills, kit[i])) { logical?.Add(kit[i]); continue; }
                if (logical == null)
                {
                    logical = new List<string>(kit.Count);
                    for (int j = 0; j < i; j++) logical.Add(kit[j]);
                }
            }
            // Returns the same instance when nothing was stripped, so callers may get the input
            // list itself.
            return logical ?? kit;
        }

        /// <summary>The kit slot a skill belongs to: a follow-up stage sits on the slot of
        /// the skill it is a stage of. Any other skill answers itself.</summary>
        public static string SlotOf(IReadOnlyDictionary<string, SkillDefinition> skills, string skillId)
            => skills != null && skillId != null && skills.TryGetValue(skillId, out var def) && def.StageOfSkillId != null
                ? def.StageOfSkillId : skillId;

        /// <summary>The skill that would cast from a slot key right now (live seeds → its
        /// follow-up, else the slot skill itself). Pure.</summary>
        public static string PickStage(IReadOnlyDictionary<string, SkillDefinition> skills, string slotSkillId, bool hasLiveSeeds)
            => hasLiveSeeds && skills != null && slotSkillId != null
                && skills.TryGetValue(slotSkillId, out var def) && def.FollowUpSkillId != null
                    ? def.FollowUpSkillId : slotSkillId;

        /// <summary>Remaining arm seconds of just-planted seeds, from the first seed's own
        /// countdown. 0 = already armed / no seeds.</summary>
        public static double ArmRemainingSeconds(SkillDefinition plant, IReadOnlyList<GroundEffectSnapshot> seeds)
        {
            if (plant == null || seeds == null || seeds.Count == 0) return 0d;
            // Elapsed is life minus remaining, e.g. SeedLifeMs 10000 with 7.5 s left gives 2.5 s;
            // with SeedArmSeconds 4 that leaves 1.5 s.
            var elapsed = plant.SeedLifeMs / 1000d - seeds[0].RemainingSeconds;
            // Clamped at zero so armed seeds never report negative time.
            return System.Math.Max(0d, plant.SeedArmSeconds - elapsed);
        }

        /// <summary>Own live seeds (index ascending) — the read shared by the input
        /// controller, the game view, and the pins. Pure.</summary>
        public static List<GroundEffectSnapshot> LiveOwnSeeds(IEnumerable<GroundEffectSnapshot> effects, Simulation.EntityId owner)
        {
            var live = new List<GroundEffectSnapshot>(3);
            if (effects == null) return live;
            foreach (var effect in effects)
            {
                // A tiny epsilon treats seeds at effectively zero time left as expired.
                if (!effect.SeedIndex.HasValue || !effect.OwnerId.Equals(owner) || effect.RemainingSeconds <= 1e-9)
                    continue;
                // A seed whose own center cell has been erased no longer counts as live.
                bool onOwnFlame = false;
                foreach (var cell in effect.ErasedCells) onOwnFlame |= cell.Equals(effect.CenterCell);
                if (onOwnFlame) continue;
                live.Add(effect);
            }
            // Sorted by SeedIndex so callers see seeds in plant order whatever order the effects
            // arrive in.
            live.Sort((a, b) => a.SeedIndex.Value.CompareTo(b.SeedIndex.Value));
            return live;
        }
    }
}
