// The offline world the combo captures stage their units in: with -visualSmokeTemplarCoverVfx (and
// the lane B / cross-class combos) on the command line the player gets ally 2 on its team, so the
// Templar's Cover links to it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Tests.Client;
using Zalrotro.Tests.Tools;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Smoke
{
    [Collection(ClientCollection.Name)]
    public sealed class ComboCaptureWorldTests
    {
        private readonly ClientPlayer _player;

        public ComboCaptureWorldTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void TemplarCoverVfxWorld_HasAnAllyTheTemplarCovers()
        {
            using var tool = new ToolLaunch("-visualSmokeTemplarCoverVfx");
            _player.Load(ArenaSelection.WardensCrossScenePath);
            var runner = Object.FindAnyObjectByType<SimulationRunner>();
            Assert.True(StandInPlayer.RunUntil(() => runner.IsReady, 300));
            var events = new List<ISimEvent>();
            runner.EventsDrained += e => events.AddRange(e);

            runner.SubmitCommand(new SetClassCommand(World.PlayerEntityId, "Templar"));
            runner.SubmitCommand(new CastSkillCommand(World.PlayerEntityId, "cover", new EntityId(2)));
            StandInPlayer.RunUntil(() => events.OfType<LinkAppliedEvent>().Any(), 300);

            Assert.Contains(events, e => e is LinkAppliedEvent link && link.OwnerId == World.PlayerEntityId && link.TargetId == new EntityId(2));
        }
    }
}
