// Casts in a practice match: Unearth's cast circle and landing marker (CastCircleController,
// GroundCastTargetMarkerController), the cast bar while it casts (CastBarController), the SP it
// costs on the SP bar (SpBarController) and its burst (GroundBurstController); Truesight's
// instant cast flash (CastFlashController) and reveal pulse. Each is gone once the cast is over.
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation.Commands;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Vfx
{
    /// <summary>
    /// Tests in this collection share one ClientPlayer, and the constructor resets it before each
    /// test.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public sealed class CastVisualsTests
    {
        private readonly ClientPlayer _player;

        public CastVisualsTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void Casts_DrawTheirCircleBarAndFlash_UntilTheCastIsOver()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Warlock");
            // Controller looks under the Visuals root first, then under Bars.
            Transform circle = PracticeMatch.Controller("CastCircle");
            Transform marker = PracticeMatch.Controller("GroundCastTargetMarker");
            Transform burst = PracticeMatch.Controller("GroundBurst");
            Transform flash = PracticeMatch.Controller("CastFlash");
            CastBarController castBar = PracticeMatch.Controller("CastBar").GetComponent<CastBarController>();
            // The width of the SP bar's Fill stands in for the SP left. It is read before the cast
            // so the cost can be compared afterwards.
            RectTransform spFill = (RectTransform)PracticeMatch.Controller("SpBar").GetComponentsInChildren<Transform>().First(t => t.name == "Fill");
            float fullSp = spFill.sizeDelta.x;

            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, "unearth", match.DummyCell));
            // The test waits up to 60 frames for the cast bar to appear, collecting the names of
            // the circle's and the marker's children meanwhile.
            var seen = PracticeMatch.Run(60, _ => castBar.VisibleBarCount > 0, circle, marker);
            Assert.Equal(1, castBar.VisibleBarCount);
            // The wait ends only when the burst has been seen and all three controllers are empty.
            // Run does not fail on a timeout, so the asserts below check the end state.
            seen.UnionWith(PracticeMatch.Run(80, now => now.Any(n => n.StartsWith("UnearthBurst_"))
                && circle.childCount + marker.childCount + burst.childCount == 0, circle, marker, burst));
            Assert.Contains(seen, n => n.StartsWith("CastCircle_"));
            Assert.Contains(seen, n => n.StartsWith("GroundCastTargetMarker_"));
            Assert.Contains(seen, n => n.StartsWith("UnearthBurst_"));
            Assert.Equal(0, circle.childCount + marker.childCount + burst.childCount);
            Assert.Equal(0, castBar.VisibleBarCount);
            // A narrower fill shows that Unearth spent SP.
            Assert.True(spFill.sizeDelta.x < fullSp);

            match.Runner.SubmitCommand(new CastSelfSkillCommand(match.Me, "truesight"));
            // "Count > 1" needs both the flash and the pulse to have been seen. The empty set
            // checked before the first frame never stops the wait early.
            seen = PracticeMatch.Run(60, now => now.Count > 1 && flash.childCount + burst.childCount == 0, flash, burst);
            Assert.Contains(seen, n => n.StartsWith("CastFlash_truesight_"));
            Assert.Contains("TruesightPulse", seen);
            Assert.Equal(0, flash.childCount + burst.childCount);
            Assert.Empty(_player.Errors);
        }
    }
}
