// Statuses in a practice match: Overcharge's aura on the caster (BuffAuraVisualsController) and
// its icon in the buff bar of the selected unit (BuffBarController), Mudsnare's slow on the dummy
// (OnUnitStatusVisualsController) and Frostlock's ice casing (FrozenStatusController); each shown
// while the simulation holds the status and removed when it expires.
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Vfx
{
    [Collection(ClientCollection.Name)]
    public sealed class StatusVisualsTests
    {
        private readonly ClientPlayer _player;

        public StatusVisualsTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void Statuses_ShowOnTheirUnit_WhileTheSimulationHoldsThem()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Warlock");
            Transform aura = PracticeMatch.Controller("BuffAuraVisuals");
            Transform buffBar = PracticeMatch.Controller("BuffBar");
            // The shipped VFX sheet puts no skill in the buff bar (level C); the test lists one.
            buffBar.GetComponent<BuffBarController>().handledSkillIds.Add("overcharge");
            match.Duration("overcharge", 1500);
            match.Runner.SubmitCommand(new CastSelfSkillCommand(match.Me, "overcharge"));
            var seen = PracticeMatch.Run(20, _ => aura.childCount > 0, aura);
            StandInPlayer.RunFrames(1);
            Assert.Contains("OverchargeAura", seen);
            Assert.Contains(buffBar.GetComponentsInChildren<Transform>(), t => t.name == "BuffIcon_overcharge");
            PracticeMatch.Run(40, _ => aura.childCount == 0, aura);
            Assert.Equal(0, aura.childCount);
            Assert.DoesNotContain(buffBar.GetComponentsInChildren<Transform>(), t => t.name == "BuffIcon_overcharge");

            Transform onUnit = PracticeMatch.Controller("OnUnitStatusVisuals");
            match.Duration("mudsnare", 1000);
            match.Runner.SubmitCommand(new CastSkillAtCellCommand(match.Me, "mudsnare", match.DummyCell));
            seen = PracticeMatch.Run(60, _ => onUnit.childCount > 0, onUnit);
            seen.UnionWith(PracticeMatch.Run(60, _ => onUnit.childCount == 0, onUnit));
            Assert.Contains(seen, n => n.StartsWith("StatusOverlay_"));
            Assert.Equal(0, onUnit.childCount);

            Transform frozen = PracticeMatch.Controller("FrozenStatus");
            match.Runner.SubmitCommand(new SetTuningValueCommand(TuningParameter.SkillFreezeDurationBaseMs, 1000, "frostlock"));
            match.Runner.SubmitCommand(new CastSkillCommand(match.Me, "frostlock", match.Dummy.Id));
            seen = PracticeMatch.Run(60, _ => frozen.childCount > 0, frozen);
            seen.UnionWith(PracticeMatch.Run(80, _ => frozen.childCount == 0, frozen));
            Assert.Contains(seen, n => n.StartsWith("IceCasing_"));
            Assert.Equal(0, frozen.childCount);
            Assert.Empty(_player.Errors);
        }
    }
}
