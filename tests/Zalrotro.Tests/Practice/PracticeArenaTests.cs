// Practice as the title's Enter training starts it (TrainingSession.Enter): the arena scene the
// SceneBuilder builds, run by the engine stand-in's player loop, with the SimulationRunner stepping
// a local world. Input goes in through StandInPlayer as a user's mouse and keys would.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Practice
{
    /// <summary>
    /// The collection shares one ClientPlayer fixture across these tests, and xUnit does not run
    /// tests in the same collection in parallel.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public sealed class PracticeArenaTests
    {
        private readonly ClientPlayer _player;
        private readonly SimulationRunner _runner;
        private readonly List<ISimEvent> _events = new List<ISimEvent>();

        /// <summary>
        /// xUnit builds a new instance per test, so each test resets the player and enters a fresh
        /// practice arena.
        /// </summary>
        public PracticeArenaTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
            // The title's Practice, the Warlock card and Enter training load the arena scene.
            _player.Load(LaunchRouting.FrontendScenePath);
            Assert.True(UiStandInInput.ClickByNameOrText("title-practice"));
            Assert.True(UiStandInInput.ClickByNameOrText("training-confirm-Warlock"));
            Assert.True(UiStandInInput.ClickByNameOrText("training-confirm-enter"));
            StandInPlayer.RunFrames(1);
            _runner = Object.FindAnyObjectByType<SimulationRunner>();
            // Allows up to 300 frames for both the runner and the skill input to report ready
            // before any input is sent.
            Assert.True(StandInPlayer.RunUntil(() => _runner.IsReady && Object.FindAnyObjectByType<SkillInputController>().IsReady, 300));
            Assert.True(_runner.IsPracticeWorld);
            // Every drained batch of simulation events is kept, so tests can assert on anything
            // that happened since entry.
            _runner.EventsDrained += e => _events.AddRange(e);
        }

        /// <summary>
        /// Re-reads the snapshot on every access, so polling conditions see the current state.
        /// </summary>
        private EntitySnapshot Local => Snapshot(_runner.LocalEntityId);

        private EntitySnapshot Snapshot(EntityId id)
        {
            Assert.True(_runner.TryGetEntitySnapshot(id, out EntitySnapshot snapshot));
            return snapshot;
        }

        /// <summary>A left click on the ground at the cell, where the main camera draws it.</summary>
        private void ClickCell(Cell cell)
        {
            // Projects the cell centre at its sampled terrain height, so the click lands on the
            // drawn ground and not below it.
            Vector3 screen = Camera.main.WorldToScreenPoint(
                GridWorldMapping.CellCenterToWorld(cell, _runner.SampleTerrainHeight(cell)));
            StandInPlayer.MouseClick(new Vector2(screen.x, screen.y));
        }

        [Fact]
        public void ClickOnTheGround_MovesThePlayerThere()
        {
            Cell target = new Cell(Local.CurrentCell.X + 3, Local.CurrentCell.Y + 1);

            ClickCell(target);

            // The player must both arrive on the target cell and stop moving within 120 frames.
            Assert.True(StandInPlayer.RunUntil(() => Local.CurrentCell == target && !Local.IsMoving, 120));
            Assert.Contains(_events, e => e is EntityMovedEvent);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void SkillKeyThenClick_CastsTheSkill_AndAClickOnNothingSaysSo()
        {
            SkillInputController skillInput = Object.FindAnyObjectByType<SkillInputController>();
            Assert.True(skillInput.TryGetKeyCodeForSkill("spellbolt.fire", out KeyCode key));
            // The dummy's snapshot is taken before any cast, so its HP serves as the baseline for
            // the damage check.
            EntitySnapshot dummy = _runner.AllEntities.First(e => e.Kind == EntityKind.EnemyDummy);

            // Armed, a click on empty ground finds no target: the client's own feedback, no command.
            StandInPlayer.KeyPress(key);
            StandInPlayer.RunFrames(2);
            Assert.Equal("spellbolt.fire", skillInput.ArmedSkillId);
            ClickCell(new Cell(Local.CurrentCell.X, Local.CurrentCell.Y + 3));
            StandInPlayer.RunFrames(2);
            Assert.Null(skillInput.ArmedSkillId);
            // The no-target feedback is found by the name of the floating text object.
            Assert.Contains(Object.FindObjectsByType<FloatingDamageNumber>(FindObjectsSortMode.None),
                f => f.name == "FloatingText_No target there");
            Assert.DoesNotContain(_events, e => e is CastStartedEvent);

            StandInPlayer.KeyPress(key);
            StandInPlayer.RunFrames(2);
            ClickCell(dummy.CurrentCell);

            // Waits until the dummy's HP drops below the value captured at the start.
            Assert.True(StandInPlayer.RunUntil(() => Snapshot(dummy.Id).CurrentHp < dummy.CurrentHp, 300));
            Assert.Contains(_events, e => e is CastStartedEvent c && c.SkillId == "spellbolt.fire" && c.TargetId == dummy.Id);
            Assert.Contains(_events, e => e is DamageDealtEvent d && d.TargetId == dummy.Id);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void TrainingPanel_RestartResetsTheWorld_AndLeaveGoesBackToTheTitle()
        {
            Assert.True(StandInPlayer.RunUntil(() => UiStandInInput.FindByNameOrText("training-restart") != null, 60));
            // H, the offline debug hit, takes a little of the player's HP.
            StandInPlayer.KeyPress(KeyCode.H);
            Assert.True(StandInPlayer.RunUntil(() => Local.CurrentHp < Local.MaxHp, 30));

            Assert.True(UiStandInInput.ClickByNameOrText("training-restart"));
            StandInPlayer.RunFrames(2);

            // Two frames after Restart, HP is already back at its maximum.
            Assert.Equal(Local.MaxHp, Local.CurrentHp);
            Assert.Contains(_events, e => e is WorldResetEvent);

            Assert.True(UiStandInInput.ClickByNameOrText("training-leave"));
            StandInPlayer.RunFrames(2);
            Assert.Equal(LaunchRouting.FrontendScenePath, SceneManager.GetActiveScene().path);
            Assert.NotNull(UiStandInInput.FindByNameOrText("title-practice"));
            Assert.Empty(_player.Errors);
        }
    }
}
