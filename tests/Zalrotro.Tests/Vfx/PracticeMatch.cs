// A practice match in the Warden's Cross arena scene as the client builds it (SceneBuilder), run
// by the engine stand-in's player: commands go in through the runner, the simulation's events come
// out of it to the visuals controllers, and the test reads the GameObjects each controller makes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Vfx
{
    internal sealed class PracticeMatch : IDisposable
    {
        /// <summary>A tenth of a second a frame: two simulation ticks, so an effect plays out in few frames.</summary>
        private const float FrameSeconds = 0.1f;

        private PracticeMatch(SimulationRunner runner)
        {
            Runner = runner;
        }

        public SimulationRunner Runner { get; }

        public EntityId Me => Runner.LocalEntityId;

        /// <summary>Enters practice as training does; <paramref name="scenePath"/> null is the training arena.</summary>
        public static PracticeMatch Start(ClientPlayer player, string classId, string scenePath = null)
        {
            StandInPlayer.FixedFrameDelta = FrameSeconds;
            SimulationRunner.StartPractice = scenePath == null;
            SimulationRunner.PracticeClassId = classId;
            ArenaSelection.Current = ArenaId.WardensCross;
            player.Load(scenePath ?? ArenaSelection.ScenePath(ArenaId.WardensCross));
            SimulationRunner runner = Object.FindAnyObjectByType<SimulationRunner>();
            Assert.True(StandInPlayer.RunUntil(() => runner.IsReady, 100));
            return new PracticeMatch(runner);
        }

        /// <summary>The training panel's class switch: the class, then a restart.</summary>
        public void SwitchClass(string classId)
        {
            Runner.SubmitCommand(new SetClassCommand(Me, classId));
            Runner.SubmitCommand(new ResetCommand());
            StandInPlayer.RunFrames(2);
        }

        public EntitySnapshot Dummy =>
            Runner.State.Entities.Where(e => e.Kind == EntityKind.EnemyDummy).OrderBy(e => e.Id.Value).First();

        public Cell DummyCell => Dummy.CurrentCell;

        /// <summary>The live tuning panel's skill duration, so an effect ends within a test.</summary>
        public void Duration(string skillId, double ms) =>
            Runner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillDurationMs, ms, skillId));

        /// <summary>A visuals controller's object under the scene's Visuals or Bars root.</summary>
        public static Transform Controller(string name) =>
            GameObject.Find("Visuals").transform.Find(name) ?? GameObject.Find("Bars").transform.Find(name);

        /// <summary>
        /// Runs frames until <paramref name="until"/> holds for the names seen so far (at most
        /// <paramref name="maxFrames"/>), and returns the names of every child the watched
        /// controllers held meanwhile.
        /// </summary>
        public static HashSet<string> Run(int maxFrames, Func<HashSet<string>, bool> until, params Transform[] watched)
        {
            var seen = new HashSet<string>();
            for (int i = 0; i < maxFrames && !until(seen); i++)
            {
                StandInPlayer.RunFrames(1);
                foreach (Transform controller in watched)
                {
                    for (int c = 0; c < controller.childCount; c++) seen.Add(controller.GetChild(c).name);
                }
            }
            return seen;
        }

        public void Dispose()
        {
            StandInPlayer.FixedFrameDelta = 1f / 60f;
        }
    }
}
