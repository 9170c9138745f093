// Hits in a practice match: a Fire Bolt's projectile and burst (HitVisualsController), the damage
// numbers over the dummy (DamageNumbersController), and the local HP bar (HpBarController) after a
// debug hit; each made from the runner's events and gone once the hit has played out.
using System.Linq;
using UnityEngine;
using Zalrotro.Simulation.Commands;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Vfx
{
    [Collection(ClientCollection.Name)]
    public sealed class HitVisualsTests
    {
        private readonly ClientPlayer _player;

        public HitVisualsTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        private static int FloatingNumbers() =>
            Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.parent == null && t.name.StartsWith("FloatingText_"));

        [Fact]
        public void FireBolt_DrawsItsProjectileAndDamageNumbers_ThenClearsThem()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Warlock");
            Transform hits = PracticeMatch.Controller("HitVisuals");
            int numbers = 0;

            match.Runner.SubmitCommand(new CastSkillCommand(match.Me, "spellbolt.fire", match.Dummy.Id));
            var seen = PracticeMatch.Run(60, _ => (numbers = System.Math.Max(numbers, FloatingNumbers())) > 0 && hits.childCount == 0, hits);

            Assert.Contains("Volley_spellbolt.fire", seen);
            Assert.True(numbers > 0);
            Assert.True(StandInPlayer.RunUntil(() => FloatingNumbers() == 0 && hits.childCount == 0, 60));

            RectTransform fill = (RectTransform)PracticeMatch.Controller("HpBar").GetComponentsInChildren<Transform>().First(t => t.name == "Fill");
            float full = fill.sizeDelta.x;
            match.Runner.SubmitCommand(new DebugHitCommand(match.Me, 100));
            StandInPlayer.RunFrames(2);
            Assert.InRange(fill.sizeDelta.x, 0.01f, full - 0.01f);
            Assert.Empty(_player.Errors);
        }
    }
}
