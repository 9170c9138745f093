/*
 * Holds the live state of one simulation run: design data, rule tables, the entity map, the random
 * source, pending events and the current tick. All fields except Credit and Tick are readonly
 * after construction, though the Entities dictionary and the PendingEvents list are mutable
 * collections. The constructor fills in defaults for the optional speed buff ids and status rules.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Skills;

namespace Zalrotro.Simulation.Systems
{
    /// <summary>
    /// Live state for one simulation run.
    /// </summary>
    internal sealed class WorldContext
    {
        /// <summary>
        /// Used when the constructor receives no speed buff id list.
        /// </summary>
        internal static readonly string[] DefaultSpeedBuffStatusIds =
            new[] { "divineHaste", "flurry", "speedBuffTestOnly" };

        internal readonly SimulationConfig Config;
        internal readonly ArenaLayout Arena;
        internal readonly IReadOnlyDictionary<string, SkillDefinition> Skills;
        internal readonly Dictionary<EntityId, Entity> Entities;
        /// <summary>
        /// Starts empty; the list object stays the same and only its contents change.
        /// </summary>
        internal readonly List<Events.ISimEvent> PendingEvents = new List<Events.ISimEvent>();
        /// <summary>
        /// Typed as Random, so a DrawGuardRandom can be supplied to record draws.
        /// </summary>
        internal readonly Random Rng;
        internal readonly ElementTable ElementTable;
        internal readonly FreezeStatusDefinition FreezeStatus;
        internal readonly IReadOnlyDictionary<string, bool> StatusDispellability;
        internal readonly HashSet<string> SpeedBuffStatusIds;
        internal readonly StatusRuleTable StatusRules;
        internal readonly IReadOnlyList<HeldItemDefinition> HeldItems;
        internal readonly IReadOnlyDictionary<string, ISkillModule> SkillModulesByKind;
        /// <summary>
        /// The constructor does not set this, so it is null until assigned.
        /// </summary>
        internal CombatCreditSystem Credit;
        /// <summary>
        /// The constructor does not set this, so it starts at 0.
        /// </summary>
        internal long Tick;
        internal readonly ISkillWorldServices Services;

        internal WorldContext(
            SimulationConfig config,
            ArenaLayout arena,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            FreezeStatusDefinition freezeStatus,
            Random rng,
            IReadOnlyList<HeldItemDefinition> heldItems,
            IReadOnlyDictionary<string, ISkillModule> skillModulesByKind,
            ElementTable elementTable,
            IReadOnlyDictionary<string, bool> statusDispellability,
            ISkillWorldServices services,
            Dictionary<EntityId, Entity> entities,
            IReadOnlyCollection<string> speedBuffStatusIds = null,
            StatusRuleTable statusRules = null)
        {
            StatusRules = statusRules ?? StatusRuleTable.Empty;
            // The ids are copied into a new set with ordinal comparison, so later changes to the
            // passed collection do not reach it and ids match case-sensitively.
            SpeedBuffStatusIds = new HashSet<string>(
                speedBuffStatusIds ?? DefaultSpeedBuffStatusIds, StringComparer.Ordinal);
            // The caller's dictionary is stored by reference, not copied, so entities added or
            // removed through either reference are seen by both.
            Entities = entities;
            Config = config;
            Arena = arena;
            Skills = skills;
            FreezeStatus = freezeStatus;
            Rng = rng;
            HeldItems = heldItems;
            SkillModulesByKind = skillModulesByKind;
            ElementTable = elementTable;
            StatusDispellability = statusDispellability;
            Services = services;
        }
    }
}
