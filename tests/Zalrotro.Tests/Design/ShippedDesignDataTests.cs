/*
 * Reads every design file shipped in 002's StreamingAssets through DesignDataLoader and checks
 * that the files agree with each other. Classes may name only known skills, each skill needs a vfx
 * entry, every class, skill, held-item and status id must encode through the wire catalogue, and
 * the keymap may bind only known skills. A second test builds a World for each class on each arena
 * and casts the class's whole kit in order. It fails on any refusal and on any skill that does not
 * complete. Both tests read files through DesignDir, which walks up from this source file on every
 * call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.Design
{
    /// <summary>The design files shipped in 002's StreamingAssets, read the way the client and server read them.</summary>
    public class ShippedDesignDataTests
    {
        /// <summary>
        /// Both tests cover these four arenas, and ArenaCatalog maps each id to its layout file.
        /// </summary>
        static readonly string[] ArenaIds = { "sandbox", "wardens-cross", "crownfall-isles", "ruined-town" };

        /// <summary>Walks up from this source file (test output may live outside the repo) to Zalrotro.sln.</summary>
        static string DesignDir([CallerFilePath] string sourceFile = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(sourceFile));
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Zalrotro.sln")))
            {
                dir = dir.Parent;
            }
            // If no parent folder holds Zalrotro.sln, dir ends as null and the test fails here
            // rather than on a missing file.
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, "002_ZalrotroPresentationRuntime", "StreamingAssets", "design");
        }

        static string Read(string relativePath) => File.ReadAllText(Path.Combine(DesignDir(), relativePath));

        [Fact]
        public void EveryShippedFile_LoadsThroughTheLoader()
        {
            var modes = DesignDataLoader.LoadModes(Read("modes.json"));
            foreach (MatchMode mode in modes.Keys)
            {
                // Load formulas.json once per mode listed in modes.json, so every mode's settings
                // go through the loader.
                DesignDataLoader.LoadSimulationConfig(Read("formulas.json"), "formulas.json", modes[mode]);
            }
            DesignDataLoader.LoadWizardLikeArchetype(Read("archetypes.json"));
            DesignDataLoader.LoadEnemyDummyStats(Read("dummy.json"));
            DesignDataLoader.LoadFreezeStatus(Read("statuses.json"));
            // The same statuses.json feeds four loaders, and each one must accept it.
            DesignDataLoader.LoadStatusDispellability(Read("statuses.json"));
            DesignDataLoader.LoadSpeedBuffStatusIds(Read("statuses.json"));
            DesignDataLoader.LoadStatusRules(Read("statuses.json"));
            DesignDataLoader.LoadElementTable(Read("elements.json"));
            DesignDataLoader.LoadCameraConfig(Read("camera.json"));
            KeymapConfig keymap = DesignDataLoader.LoadKeymapConfig(Read("keymap.json"));
            VfxSheet vfx = DesignDataLoader.LoadVfxSheet(Read("vfx.json"));
            var skills = DesignDataLoader.LoadSkills(Read("skills.json"));
            var classes = DesignDataLoader.LoadClasses(Read("classes.json"));
            foreach (string arenaId in ArenaIds)
            {
                string path = ArenaCatalog.DesignDataRelativePath(arenaId);
                // Each arena layout must list at least one dummy spawn cell, and its presentation
                // hints must load from the same file.
                Assert.NotEmpty(DesignDataLoader.LoadArenaLayout(Read(path), path).DummySpawnCells);
                DesignDataLoader.LoadArenaPresentationHints(Read(path), path);
            }

            // The hello's design hash and the wire catalogue come from the same files.
            var files = IdCatalogue.DesignFileNames(ArenaCatalog.DesignDataRelativePath(ArenaCatalog.DefaultArenaId))
                .ToDictionary(name => name, Read);
            IdCatalogue catalogue = IdCatalogue.FromDesignFiles(files);

            // Assert.Equal compares the key sequence, so classes.json must keep both these names
            // and this order.
            Assert.Equal(new[] { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" }, classes.Keys);
            foreach (ClassDefinition cls in classes.Values)
            {
                foreach (string skillId in cls.SkillIds)
                {
                    Assert.True(skills.ContainsKey(skillId), $"{cls.Id} lists unknown skill {skillId}");
                    Assert.True(vfx.Skills.ContainsKey(skillId), $"vfx.json has no entry for {skillId}");
                    // The encoded value is discarded. Only that encoding the id goes through
                    // matters here.
                    catalogue.Skills.Encode(skillId);
                }
                foreach (HeldItemDefinition item in cls.HeldItems)
                {
                    catalogue.HeldItems.Encode(item.Id);
                }
            }
            foreach (SkillDefinition skill in skills.Values)
            {
                // Gather the statuses a skill cures plus its toggle status. CuresStatusIds may be
                // null and ToggleStatusId may be null, and the Where drops the null entries.
                foreach (string statusId in (skill.CuresStatusIds ?? System.Array.Empty<string>()).Append(skill.ToggleStatusId).Where(id => id != null))
                {
                    catalogue.Statuses.Encode(statusId);
                }
            }
            // The reverse check: every skill the keymap binds must exist in skills.json.
            Assert.All(keymap.SkillKeysById.Keys, id => Assert.True(skills.ContainsKey(id), $"keymap binds unknown skill {id}"));
        }

        [Fact]
        public void EveryClass_CastsItsWholeKit_OnEveryArena()
        {
            var skills = DesignDataLoader.LoadSkills(Read("skills.json"));
            var classes = DesignDataLoader.LoadClasses(Read("classes.json"));
            string statuses = Read("statuses.json");
            foreach (string arenaId in ArenaIds)
            {
                string path = ArenaCatalog.DesignDataRelativePath(arenaId);
                ArenaLayout arena = DesignDataLoader.LoadArenaLayout(Read(path), path);
                foreach (ClassDefinition cls in classes.Values)
                {
                    // Both players use the stats of the class's first preset build.
                    ArchetypeStats stats = ClassBuildResolver.Resolve(cls, cls.PresetBuilds[0].Build);
                    Cell spawn = arena.PlayerSpawnCell;
                    // The caster sits on the arena's player spawn, and an ally of the same class
                    // stands one cell further along Y to receive ally-targeted skills.
                    var roster = new List<PlayerRosterSlot>
                    {
                        new PlayerRosterSlot(Team.A, spawn, stats),
                        new PlayerRosterSlot(Team.A, new Cell(spawn.X, spawn.Y + 1), stats),
                    };
                    World world = World.Create(
                        DesignDataLoader.LoadSimulationConfig(Read("formulas.json")), arena, roster,
                        DesignDataLoader.LoadEnemyDummyStats(Read("dummy.json")), skills,
                        DesignDataLoader.LoadFreezeStatus(statuses), 11,
                        DesignDataLoader.LoadElementTable(Read("elements.json")),
                        DesignDataLoader.LoadStatusDispellability(statuses),
                        DesignDataLoader.LoadSpeedBuffStatusIds(statuses),
                        DesignDataLoader.LoadStatusRules(statuses));
                    // Ids 1 and 2 are taken as the two roster slots in order and 3 as the dummy,
                    // which is how this test reads World.Create's numbering.
                    var caster = new EntityId(1);
                    var ally = new EntityId(2);
                    var dummy = new EntityId(3);
                    // Infinite SP keeps skill costs from refusing any cast in the kit.
                    world.Submit(new SetInfiniteSpCommand(caster, true));

                    var rejected = new List<SkillRejectedEvent>();
                    var completed = new List<string>();
                    foreach (string skillId in cls.SkillIds)
                    {
                        SkillDefinition skill = skills[skillId];
                        // For skills limited to certain held items, switch to the first of the
                        // class's items that the skill allows. If none fits, First throws and the
                        // test fails.
                        if (skill.AllowedHeldItemIds != null)
                        {
                            string held = cls.HeldItems.Select(h => h.Id).First(skill.AllowedHeldItemIds.Contains);
                            world.Submit(new SwitchHeldItemCommand(caster, held));
                        }
                        Cell dummyCell = world.State.GetEntity(dummy).CurrentCell;
                        Cell casterCell = world.State.GetEntity(caster).CurrentCell;
                        // Choose the target by the skill's targeting. Self skills target the
                        // caster. Ground "flash" targets two cells along X from the caster, and
                        // other ground skills target the dummy's cell. Unit skills target the ally
                        // for ally rules and the dummy for every other rule.
                        world.Submit(skill.TargetingType switch
                        {
                            SkillTargetingType.Self => new CastSelfSkillCommand(caster, skillId),
                            SkillTargetingType.Ground when skill.Kind == "flash" =>
                                new CastSkillAtCellCommand(caster, skillId, new Cell(casterCell.X + 2, casterCell.Y)),
                            SkillTargetingType.Ground => new CastSkillAtCellCommand(caster, skillId, dummyCell),
                            _ => new CastSkillCommand(caster, skillId,
                                skill.TargetRule is SkillTargetRule.AllyOrSelf or SkillTargetRule.AllyNotSelf ? ally : dummy),
                        });
                        // Until the cast lands or is refused, then two seconds more (the longest skill
                        // delay) and on while a song or Berserk holds the caster (both refuse other presses).
                        int before = completed.Count + rejected.Count;
                        // Each skill gets at most 1200 ticks. quiet counts consecutive ticks after
                        // the cast completed or was refused while nothing holds the caster.
                        // Example: a cast completing on tick 5 with no song sets quiet to 1, it
                        // reaches 40 on tick 44, and the loop moves on to the next skill.
                        for (int tick = 0, quiet = 0; tick < 1200; tick++)
                        {
                            world.Step();
                            foreach (ISimEvent e in world.DrainEvents())
                            {
                                if (e is CastCompletedEvent done && done.SkillId == skillId) completed.Add(skillId);
                                if (e is SkillRejectedEvent refused) rejected.Add(refused);
                            }
                            EntitySnapshot self = world.State.GetEntity(caster);
                            bool holding = self.PerformingSongId != null || self.GenericStatuses.Any(g => g.StatusId == "berserk");
                            // While a song or Berserk holds the caster, quiet drops back to 0 on
                            // every tick, so the 40-tick wait restarts once the hold ends.
                            quiet = completed.Count + rejected.Count > before && !holding ? quiet + 1 : 0;
                            if (quiet >= 40) break;
                        }
                    }

                    // Format refusals with arena, class, skill and reason, so a failure names
                    // exactly which cast was refused.
                    Assert.Empty(rejected.Select(r => $"{arenaId} {cls.Id} {r.SkillId}: {r.Reason}"));
                    // Completions must equal SkillIds in kit order. A skill that completes twice,
                    // or never, breaks the match.
                    Assert.Equal(cls.SkillIds, completed);
                }
            }
        }
    }
}
