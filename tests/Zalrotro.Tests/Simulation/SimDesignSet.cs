/*
 * Holds a small set of design-data JSON strings and turns them into simulation worlds through
 * DesignDataLoader. Config loads the formulas, optionally with one mode's rules. SandboxWorld
 * places player 1 next to a training dummy, and MatchWorld places two wizard-like players on
 * opposite teams in a walled arena. StepCollect advances a world tick by tick and gathers the
 * drained events. Both world builders use fixed RNG seeds, so a run with the same commands can be
 * repeated.
 */
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.Simulation
{
    /// <summary>A small design set in the shipped file shapes, loaded through DesignDataLoader.</summary>
    internal static class SimDesignSet
    {
        /// <summary>
        /// Formula values are wrapped as {"value": n}. At 20 ticks per second, prepPhaseSeconds 30
        /// is 600 ticks and roundSeconds 2 is 40 ticks, while bestOf 3 loads as two round wins
        /// needed.
        /// </summary>
        internal const string Formulas = @"{
  ""simulationTickRateHz"": {""value"": 20}, ""moveSpeedCellsPerSecond"": {""value"": 4},
  ""attackIntervalBaseMs"": {""value"": 1800}, ""attackIntervalReductionMsPerAgi"": {""value"": 12},
  ""attackIntervalMinMs"": {""value"": 400}, ""castTimeVariableScaleConstant"": {""value"": 1200},
  ""postCastWalkLockBaseMs"": {""value"": 300}, ""spRegenIntervalMs"": {""value"": 1000},
  ""motionUncancellableFloorMs"": {""value"": 150}, ""motionWalkCancellableRemainderBaseMs"": {""value"": 150},
  ""flinchDurationMs"": {""value"": 300}, ""hpRegenIntervalMs"": {""value"": 6000},
  ""potionHpBaseHeal"": {""value"": 100}, ""potionSpBaseRestore"": {""value"": 40},
  ""potionWeightUnits"": {""value"": 10}, ""potionHpWeightUnits"": {""value"": 10},
  ""minPotionUseIntervalMs"": {""value"": 100}, ""prepPhaseSeconds"": {""value"": 30},
  ""roundSeconds"": {""value"": 2}, ""suddenDeathSeconds"": {""value"": 2}, ""bestOf"": {""value"": 3}
}";

        /// <summary>
        /// Per-mode rules, keyed by MatchMode name. Only FreeForAll sets respawnSeconds,
        /// spawnProtectionSeconds, killTarget and matchSeconds, and its killTarget of 1 lets a
        /// single kill end a match.
        /// </summary>
        internal const string Modes = @"{
  ""Standard"": {""roundSeconds"": 2, ""bestOf"": 3, ""suddenDeathSeconds"": 2, ""assistWindowSeconds"": 10,
                 ""allowBodyOverlap"": false, ""allowDuplicateClassInTeam"": true},
  ""PartyPlay"": {""roundSeconds"": 2, ""bestOf"": 1, ""suddenDeathSeconds"": 2, ""assistWindowSeconds"": 10,
                  ""allowBodyOverlap"": false, ""allowDuplicateClassInTeam"": true},
  ""FreeForAll"": {""roundSeconds"": 60, ""bestOf"": 1, ""suddenDeathSeconds"": 30, ""assistWindowSeconds"": 10,
                   ""respawnSeconds"": 1, ""spawnProtectionSeconds"": 2, ""killTarget"": 1, ""matchSeconds"": 60,
                   ""allowBodyOverlap"": false, ""allowDuplicateClassInTeam"": true}
}";

        /// <summary>Legacy sandbox: the player at (1,1) and one training dummy at (3,1).</summary>
        internal const string Sandbox = @"{""width"": 12, ""height"": 8, ""playerSpawnCell"": [1, 1],
  ""blockedCells"": [[6, 6]], ""dummySpawnCells"": [[3, 1]]}";

        /// <summary>Grid arena with two spawn cells per team, left and right.</summary>
        internal const string MatchArena = @"{""width"": 10, ""height"": 5,
  ""legend"": {""."": {""kind"": ""floor"", ""height"": 0, ""surface"": ""ground""}, ""#"": {""kind"": ""wall"", ""prop"": ""wall""}},
  ""rows"": [""##########"", ""#........#"", ""#........#"", ""#........#"", ""##########""],
  ""playerSpawnCell"": [1, 2], ""teamSpawnCells"": {""A"": [[1, 1], [1, 3]], ""B"": [[8, 1], [8, 3]]}}";

        /// <summary>
        /// One archetype is shared by the sandbox player and both match players: all five main
        /// stats are 10, with maxHp 500, maxSp 200, a 1-cell attack range and a staff as the held
        /// item.
        /// </summary>
        internal const string Archetypes = @"{""wizardLike"": {
  ""baseLevel"": {""value"": 10}, ""str"": {""value"": 10}, ""agi"": {""value"": 10}, ""vit"": {""value"": 10},
  ""int"": {""value"": 10}, ""dex"": {""value"": 10}, ""luk"": {""value"": 1}, ""weaponAtk"": {""value"": 20},
  ""weaponMatk"": {""value"": 30}, ""maxHp"": {""value"": 500}, ""maxSp"": {""value"": 200}, ""def"": {""value"": 0},
  ""mdef"": {""value"": 0}, ""attackRangeCells"": {""value"": 1},
  ""heldItems"": {""value"": [{""id"": ""staff"", ""displayName"": ""Staff"", ""baseIntervalMs"": 1000, ""baseAtk"": 20, ""baseMatk"": 30}]},
  ""defaultHeldItemId"": {""value"": ""staff""}}}";

        /// <summary>
        /// The dummy's 1000 HP is the baseline the attack test checks damage against.
        /// </summary>
        internal const string Dummy = @"{""enemyDummy"": {""hp"": {""value"": 1000}, ""def"": {""value"": 0}, ""mdef"": {""value"": 0}}}";

        /// <summary>
        /// The note entry is not a skill and LoadSkills leaves it out. spellbolt.fire is a
        /// single-hit, unit-targeted bolt with range 9, a 500 ms base cast and a cost of 10 SP.
        /// Tests add extra skills by replacing the note line.
        /// </summary>
        internal const string Skills = @"{""note"": ""test set"",
  ""spellbolt.fire"": {""targetingType"": {""value"": ""unit""}, ""rangeCells"": {""value"": 9},
    ""baseCastTimeMs"": {""value"": 500}, ""minCastTimeMs"": {""value"": 0}, ""skillDelayMs"": {""value"": 0},
    ""cooldownMs"": {""value"": 0}, ""afterCastWalkDelayMs"": {""value"": 0}, ""spCost"": {""value"": 10},
    ""hitCount"": {""value"": 1}, ""matkRatioPercentPerHit"": {""value"": 100}}}";

        /// <summary>
        /// A warlock with baseHp 400 and one preset build of five 9s, summing to 45; the prep
        /// preview test compares against both.
        /// </summary>
        internal const string Classes = @"{""warlock"": {""baseHp"": {""value"": 400}, ""baseSp"": {""value"": 100},
  ""baseCarryCapacity"": {""value"": 100},
  ""heldItems"": {""value"": [{""id"": ""staff"", ""displayName"": ""Staff"", ""baseIntervalMs"": 1000, ""baseAtk"": 20}]},
  ""defaultHeldItemId"": {""value"": ""staff""}, ""skillIds"": {""value"": [""spellbolt.fire""]},
  ""presetBuilds"": {""value"": [{""id"": ""even"", ""displayName"": ""Even"",
    ""str"": {""value"": 9}, ""agi"": {""value"": 9}, ""vit"": {""value"": 9}, ""int"": {""value"": 9}, ""dex"": {""value"": 9}}]}}}";

        /// <summary>
        /// Entity 1 is the player in both worlds; entity 2 is the dummy in the sandbox and team B's
        /// player in a match.
        /// </summary>
        internal static readonly EntityId Player = new EntityId(1);
        internal static readonly EntityId Second = new EntityId(2);

        /// <summary>
        /// The file name passed here heads any DesignDataException message; modeRules, when given,
        /// is an entry taken from Modes.
        /// </summary>
        internal static SimulationConfig Config(ModeRules modeRules = null) =>
            DesignDataLoader.LoadSimulationConfig(Formulas, "formulas.json", modeRules);

        /// <summary>Player 1 in the sandbox with its training dummy (entity 2).</summary>
        internal static World SandboxWorld(int seed = 7, string skills = Skills) => World.Create(
            Config(),
            DesignDataLoader.LoadArenaLayout(Sandbox),
            DesignDataLoader.LoadWizardLikeArchetype(Archetypes),
            DesignDataLoader.LoadEnemyDummyStats(Dummy),
            DesignDataLoader.LoadSkills(skills),
            rngSeed: seed);

        /// <summary>A 1v1 match world: player 1 on team A at (1,1), player 2 on team B at (8,1).</summary>
        internal static World MatchWorld(MatchMode mode = MatchMode.Standard)
        {
            // Standard loads no mode entry and runs on the formula values alone; every other mode
            // looks up its own entry in Modes.
            ModeRules rules = mode == MatchMode.Standard ? null : DesignDataLoader.LoadModes(Modes)[mode];
            ArchetypeStats stats = DesignDataLoader.LoadWizardLikeArchetype(Archetypes);
            // Both slots share one ArchetypeStats instance, so the two players start from the same
            // stats.
            var roster = new List<PlayerRosterSlot>
            {
                new PlayerRosterSlot(Team.A, new Cell(1, 1), stats),
                new PlayerRosterSlot(Team.B, new Cell(8, 1), stats),
            };
            // Seed 3 is fixed so match runs replay the same way; this overload takes the roster
            // instead of dummy stats.
            return World.Create(Config(rules), DesignDataLoader.LoadArenaLayout(MatchArena), roster,
                skills: DesignDataLoader.LoadSkills(Skills), rngSeed: 3);
        }

        /// <summary>
        /// Drains after every tick rather than once at the end, so the list holds each tick's
        /// events in order. A tick count of zero or less returns an empty list and never steps.
        /// Events drained here are gone from the world, so a later DrainEvents sees only newer
        /// ones.
        /// </summary>
        internal static List<ISimEvent> StepCollect(World world, int ticks)
        {
            var events = new List<ISimEvent>();
            for (int i = 0; i < ticks; i++)
            {
                world.Step();
                events.AddRange(world.DrainEvents());
            }

            return events;
        }
    }
}
