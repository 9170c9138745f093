// Ground effects in a practice match, cast from the host's start and after the training panel's
// class switch: the Warlock's Ice Field storm (GroundEffectVisualsController) and Barrier fixture
// (GenericGroundEffectVisualsController), the Arcanist's Stillwater pool (StillwaterVisualsController)
// and Cinder Loom's seeds, telegraph and strike (CinderStrikeVisualsController). Each is made when
// the simulation spawns the effect and removed once it ends.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Vfx
{
    /// <summary>
    /// Tests in this collection share one ClientPlayer, and the constructor resets it before each
    /// test.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public sealed class GroundEffectVisualsTests
    {
        private readonly ClientPlayer _player;

        public GroundEffectVisualsTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        /// <summary>
        /// This casts a ground skill and returns every child name the controller held while its
        /// effect appeared and went away.
        /// </summary>
        private static HashSet<string> CastAndPlayOut(PracticeMatch match, string skillId, Cell cell, Transform controller)
        {
            // With 0.1 s frames, a 1000 ms duration ends the effect in about 10 frames, well
            // inside the 120-frame wait.
            match.Duration(skillId, 1000);
            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, skillId, cell));
            // The test waits up to 80 frames for the effect to appear, then up to 120 frames for
            // it to be removed.
            HashSet<string> seen = PracticeMatch.Run(80, _ => controller.childCount > 0, controller);
            seen.UnionWith(PracticeMatch.Run(120, _ => controller.childCount == 0, controller));
            // Run returns on a timeout without failing, so this assert is what catches an effect
            // that never ended.
            Assert.Equal(0, controller.childCount);
            return seen;
        }

        [Fact]
        public void GroundSkills_OfTwoClasses_DrawTheirEffects_AndRemoveThemWhenTheyEnd()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Warlock");
            // Every ground skill in this test targets the dummy's cell.
            Cell target = match.DummyCell;

            Assert.Contains(CastAndPlayOut(match, "iceField", target, PracticeMatch.Controller("GroundEffectVisuals")),
                n => n.StartsWith("Storm_"));
            Assert.Contains(CastAndPlayOut(match, "barrier", target, PracticeMatch.Controller("GenericGroundEffectVisuals")),
                n => n.StartsWith("GroundFixture_barrier_"));

            // SwitchClass submits the class and then a reset, and runs two frames before the
            // Arcanist's casts.
            match.SwitchClass("Arcanist");
            Assert.Contains(CastAndPlayOut(match, "stillwater", target, PracticeMatch.Controller("StillwaterVisuals")),
                n => n.StartsWith("StillwaterPool_"));

            Transform cinder = PracticeMatch.Controller("CinderStrikeVisuals");
            // Plant has to come first; Ignite, cast after the seeds exist, brings the telegraph
            // and the strike.
            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, "cinderLoomPlant", target));
            HashSet<string> seen = PracticeMatch.Run(60, _ => cinder.childCount > 0, cinder);
            StandInPlayer.RunFrames(6); // the seeds arm and the skill delay passes
            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, "cinderLoomIgnite", target));
            // The wait ends only after a strike has been seen and the controller is empty again.
            seen.UnionWith(PracticeMatch.Run(100, now => now.Any(n => n.StartsWith("CinderStrike_")) && cinder.childCount == 0, cinder));
            Assert.Contains(seen, n => n.StartsWith("CinderSeed_"));
            Assert.Contains(seen, n => n.StartsWith("CinderWarning_"));
            Assert.Contains(seen, n => n.StartsWith("CinderStrike_"));
            Assert.Equal(0, cinder.childCount);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void StillwaterPool_PlaysItsFillSound_WithTheSkillSoundPlayerPresent()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Arcanist");
            Transform stillwater = PracticeMatch.Controller("StillwaterVisuals");
            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, "stillwater", match.DummyCell));
            // Only the wait matters here; the returned names are not used.
            PracticeMatch.Run(80, _ => stillwater.childCount > 0, stillwater);
            Assert.NotNull(SkillSoundPlayer.Current);
            // The fill sound plays from the AudioSource on the controller's own object, not from a
            // child of it.
            AudioSource fill = stillwater.GetComponent<AudioSource>();
            Assert.True(fill != null && fill.isPlaying);
            Assert.Empty(_player.Errors);
        }
    }
}
