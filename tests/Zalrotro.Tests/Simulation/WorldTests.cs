/*
 * Checks the simulation end to end from the test design set. It covers loading and refusing design
 * files, moves and attacks over ticks, casts and cast recovery, status removal, per-viewer event
 * filtering, repeatable state hashes and build checks in prep. Each test builds its own World
 * through SimDesignSet, submits commands and advances with Step or StepCollect. It then reads
 * World.State snapshots, drained events or submit flags. Cast refusals and applied builds are
 * visible right after Submit, while damage, kills and cast completion need ticks to pass.
 */
using System.Linq;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;

namespace Zalrotro.Tests.Simulation
{
    public class WorldTests
    {
        [Fact]
        public void DesignSet_Loads()
        {
            SimulationConfig config = SimDesignSet.Config();
            var modes = DesignDataLoader.LoadModes(SimDesignSet.Modes);
            var skills = DesignDataLoader.LoadSkills(SimDesignSet.Skills);
            var classes = DesignDataLoader.LoadClasses(SimDesignSet.Classes);
            ArenaLayout arena = DesignDataLoader.LoadArenaLayout(SimDesignSet.MatchArena);

            Assert.Equal(20, config.TickRateHz);
            // bestOf 3 becomes two round wins needed to take the match.
            Assert.Equal(2, config.RoundsToWin);
            Assert.Equal(1, modes[MatchMode.FreeForAll].KillTarget);
            Assert.Equal(SkillTargetingType.Unit, skills["spellbolt.fire"].TargetingType);
            // The skills file's note key is skipped rather than loaded as a skill.
            Assert.DoesNotContain("note", skills.Keys);
            Assert.Equal(9, classes["warlock"].PresetBuilds[0].Build.Dex);
            // Team spawn cells keep the order they have in the arena file.
            Assert.Equal(new[] { new Cell(8, 1), new Cell(8, 3) }, arena.GetTeamSpawnCells(Team.B));
            // Cell (0,0) is a '#' in the top row, which the legend marks as wall.
            Assert.False(arena.IsWalkable(new Cell(0, 0)));
        }

        [Fact]
        public void DesignSet_BadFile_IsRefusedWithItsContext()
        {
            // A string where rangeCells needs a number is refused. The message names the file and
            // the JSON path down to the bad value.
            string badSkill = SimDesignSet.Skills.Replace(@"""rangeCells"": {""value"": 9}", @"""rangeCells"": {""value"": ""far""}");
            var wrongType = Assert.Throws<DesignDataException>(() => DesignDataLoader.LoadSkills(badSkill));
            Assert.StartsWith("skills.json: spellbolt.fire.rangeCells.value", wrongType.Message);

            // Truncated JSON is refused as well, and the file name passed in heads the message.
            var broken = Assert.Throws<DesignDataException>(() => DesignDataLoader.LoadClasses("{\"warlock\": ", "classes.json"));
            Assert.StartsWith("classes.json: ", broken.Message);

            // An even bestOf of 4 parses as JSON but is still refused, with the message naming
            // bestOf.value.
            string evenBestOf = SimDesignSet.Formulas.Replace(@"""bestOf"": {""value"": 3}", @"""bestOf"": {""value"": 4}");
            var rule = Assert.Throws<DesignDataException>(() => DesignDataLoader.LoadSimulationConfig(evenBestOf));
            Assert.StartsWith("formulas.json: bestOf.value", rule.Message);
        }

        [Fact]
        public void World_TicksMovesAndAttacks()
        {
            World world = SimDesignSet.SandboxWorld();
            EntityId dummy = SimDesignSet.Second;
            Assert.Equal(EntityKind.EnemyDummy, world.State.GetEntity(dummy).Kind);

            // The move from (1,1) to (1,4) is 3 cells, about 0.75 s or 15 ticks at 4 cells per
            // second, well within the 40 ticks stepped.
            world.Submit(new MoveCommand(SimDesignSet.Player, new Cell(1, 4)));
            SimDesignSet.StepCollect(world, 40);
            Assert.Equal(40, world.State.Tick);
            Assert.Equal(new Cell(1, 4), world.State.GetEntity(SimDesignSet.Player).CurrentCell);

            // The dummy at (3,1) is outside the 1-cell attack range from (1,4), so the 80 ticks (4
            // s) also have to cover closing that gap before a hit lands.
            world.Submit(new AttackCommand(SimDesignSet.Player, dummy));
            var events = SimDesignSet.StepCollect(world, 80);
            // Only basic-attack damage is looked at here; skill hits are filtered out.
            var hit = events.OfType<DamageDealtEvent>().First(e => e.Source == DamageSource.BasicAttack);
            Assert.Equal(dummy, hit.TargetId);
            Assert.True(world.State.GetEntity(dummy).CurrentHp < 1000);
        }

        [Fact]
        public void CastCommand_ReachesItsSkill()
        {
            World world = SimDesignSet.SandboxWorld();
            int spBefore = world.State.GetEntity(SimDesignSet.Player).CurrentSp;

            // The cast is accepted at Submit; the 500 ms base cast and its hit then complete
            // within 40 ticks (2 s).
            world.Submit(new CastSkillCommand(SimDesignSet.Player, "spellbolt.fire", SimDesignSet.Second));
            Assert.False(world.LastSubmitWasARejectedSkillCast);
            var events = SimDesignSet.StepCollect(world, 40);

            Assert.Contains(events, e => e is CastCompletedEvent);
            var hit = events.OfType<DamageDealtEvent>().Single(e => e.Source == DamageSource.Skill);
            Assert.Equal(SimDesignSet.Second, hit.TargetId);
            Assert.True(hit.Amount > 0);
            // Only a drop in SP is checked, not the exact 10-point spCost.
            Assert.True(world.State.GetEntity(SimDesignSet.Player).CurrentSp < spBefore);
        }

        [Fact]
        public void Recovery_AfterACast_IsThePostCastWalkLockScaledByAgi()
        {
            // AGI 10 scales the 300 ms walk lock and the 150 ms remainder by 0.775, so recovery
            // ends about 0.35 s after the cast completes and a cast 0.3 s later is refused.
            World world = SimDesignSet.SandboxWorld();
            world.Submit(new CastSkillCommand(SimDesignSet.Player, "spellbolt.fire", SimDesignSet.Second));
            int ticks = 0;
            while (!SimDesignSet.StepCollect(world, 1).OfType<CastCompletedEvent>().Any()) Assert.True(++ticks < 40);
            SimDesignSet.StepCollect(world, 6);

            world.Submit(new CastSkillCommand(SimDesignSet.Player, "spellbolt.fire", SimDesignSet.Second));
            // The refusal is known at Submit, with reason Motion, so no Step is needed to see it.
            Assert.True(world.LastSubmitWasARejectedSkillCast);
            Assert.Contains(world.DrainEvents(), e => e is SkillRejectedEvent { Reason: SkillRejectReason.Motion });
        }

        [Fact]
        public void SetStatus_WithZeroDuration_EndsATimedSlowCarrierWithItsSlow()
        {
            // Inserts a weightOfSin skill right after the note entry. It deals no damage (matk
            // ratio 0) and applies a 30% move slow for 6000 ms.
            string skills = SimDesignSet.Skills.Replace(@"""note"": ""test set"",", @"""note"": ""test set"",
  ""weightOfSin"": {""targetingType"": {""value"": ""unit""}, ""rangeCells"": {""value"": 9},
    ""baseCastTimeMs"": {""value"": 500}, ""minCastTimeMs"": {""value"": 0}, ""skillDelayMs"": {""value"": 0},
    ""cooldownMs"": {""value"": 0}, ""afterCastWalkDelayMs"": {""value"": 0}, ""spCost"": {""value"": 10},
    ""kind"": {""value"": ""weightOfSin""}, ""hitCount"": {""value"": 1}, ""matkRatioPercentPerHit"": {""value"": 0},
    ""durationMs"": {""value"": 6000}, ""slowMovePercent"": {""value"": 30}},");
            World world = SimDesignSet.SandboxWorld(skills: skills);
            world.Submit(new CastSkillCommand(SimDesignSet.Player, "weightOfSin", SimDesignSet.Second));
            // Twenty ticks (1 s) cover the 500 ms base cast. The target then carries a status with
            // id slowMove, not the skill's own id.
            SimDesignSet.StepCollect(world, 20);
            Assert.Contains(world.State.GetEntity(SimDesignSet.Second).GenericStatuses, s => s.StatusId == "slowMove");

            // A zero duration given for weightOfSin ends that status and its slowMove on the next
            // Step, long before the 6 s would run out.
            world.Submit(new SetStatusCommand(SimDesignSet.Second, "weightOfSin", 0));
            world.Step();
            Assert.DoesNotContain(world.State.GetEntity(SimDesignSet.Second).GenericStatuses, s => s.StatusId == "slowMove");
        }

        [Fact]
        public void Events_AreFilteredPerViewer()
        {
            World world = SimDesignSet.MatchWorld();
            // A build with 21 in one stat is refused at Submit, and killing player 2 adds a kill
            // event, so one batch holds both.
            world.Submit(new SubmitBuildCommand(SimDesignSet.Player, new PlayerBuild(21, 1, 1, 1, 1)));
            world.Submit(new SetHealthCommand(SimDesignSet.Second, 0));
            world.Step();
            var events = world.DrainEvents();
            Assert.Contains(events, e => e is BuildRejectedEvent);

            // The build refusal reaches only its own player: team B's player and spectators do not
            // get it, while the enemy does see the kill.
            var own = EventVisibilityFilter.FilterForViewer(events, SimDesignSet.Player, Team.A);
            var enemy = EventVisibilityFilter.FilterForViewer(events, SimDesignSet.Second, Team.B);
            var spectator = EventVisibilityFilter.FilterForSpectator(events);

            Assert.Contains(own, e => e is BuildRejectedEvent);
            Assert.DoesNotContain(enemy, e => e is BuildRejectedEvent);
            Assert.DoesNotContain(spectator, e => e is BuildRejectedEvent);
            Assert.Contains(enemy, e => e is PlayerKilledEvent);
        }

        [Fact]
        public void SameInputs_GiveSameStateHash()
        {
            // Each run builds a fresh sandbox with seed 11 and the same cast and attack, differing
            // only in the move target. The result joins the state hash with the latent-state
            // description.
            string Run(Cell moveTo)
            {
                World world = SimDesignSet.SandboxWorld(seed: 11);
                world.Submit(new MoveCommand(SimDesignSet.Player, moveTo));
                SimDesignSet.StepCollect(world, 30);
                world.Submit(new CastSkillCommand(SimDesignSet.Player, "spellbolt.fire", SimDesignSet.Second));
                world.Submit(new AttackCommand(SimDesignSet.Player, SimDesignSet.Second));
                SimDesignSet.StepCollect(world, 60);
                return WorldStateHash.Compute(world.State) + "|" + world.DescribeLatentState();
            }

            // Equal inputs must give equal strings, while moving to (4,3) instead of (2,3) must
            // change them.
            Assert.Equal(Run(new Cell(2, 3)), Run(new Cell(2, 3)));
            Assert.NotEqual(Run(new Cell(2, 3)), Run(new Cell(4, 3)));
        }

        [Fact]
        public void PrepPreview_MatchesTheAppliedBuild_AndInvalidBuildsAreRefused()
        {
            // The classes are set on the world before SetClassCommand names warlock.
            ClassDefinition warlock = DesignDataLoader.LoadClasses(SimDesignSet.Classes)["warlock"];
            World world = SimDesignSet.MatchWorld();
            world.Classes = DesignDataLoader.LoadClasses(SimDesignSet.Classes);
            world.Submit(new SetClassCommand(SimDesignSet.Player, "warlock"));
            // This build sums to 45, the same total as the preset's five 9s.
            var build = new PlayerBuild(5, 5, 20, 11, 4);

            // The preview is computed apart from the world, from the class, the build, the first
            // held item and the world's config. It must equal what SubmitBuildCommand applies at
            // once, without a Step.
            PrepStatPreview.Readout preview = PrepStatPreview.Compute(warlock, build, warlock.HeldItems[0], world.Config);
            world.Submit(new SubmitBuildCommand(SimDesignSet.Player, build));
            EntitySnapshot applied = world.State.GetEntity(SimDesignSet.Player);

            Assert.Equal(preview.MaxHp, applied.MaxHp);
            Assert.Equal(preview.MaxSp, applied.MaxSp);
            Assert.True(preview.MaxHp > warlock.BaseHp);
            // 20+20+2+2+2 is 46, one over the 45 of the builds above, and is over budget. A stat
            // of 0 is out of range even though its total of 36 is lower.
            Assert.Equal(BuildRejectReason.OverBudget, World.ValidateBuild(new PlayerBuild(20, 20, 2, 2, 2)));
            Assert.Equal(BuildRejectReason.StatOutOfRange, World.ValidateBuild(new PlayerBuild(0, 9, 9, 9, 9)));

            // Once prep has ended, even the Fallback build is refused with NotInPrepPhase.
            world.Submit(new EndPrepCommand());
            world.Submit(new SubmitBuildCommand(SimDesignSet.Player, PlayerBuild.Fallback));
            var rejected = world.DrainEvents().OfType<BuildRejectedEvent>().Single();
            Assert.Equal(BuildRejectReason.NotInPrepPhase, rejected.Reason);
        }
    }
}
