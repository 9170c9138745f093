// Visuals that follow a unit: the Cantor's Canticle song floor (SongAuraVisualsController), the
// Ascetic's spirit spheres (CounterVisualsController), both in practice after the training
// panel's class switch, and the Templar's Cover tether to an ally (LinkVisualsController) in the
// Skill Lab's offline world, the one with allies. Each is made from the runner's events and
// removed when the song, the spirits or the link end.
using System.Linq;
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Vfx
{
    [Collection(ClientCollection.Name)]
    public sealed class LinkSongCounterVisualsTests
    {
        private readonly ClientPlayer _player;

        public LinkSongCounterVisualsTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void SongSpiritsAndCover_FollowTheirUnit_UntilTheyEnd()
        {
            using (PracticeMatch match = PracticeMatch.Start(_player, "Cantor"))
            {
                Transform songs = PracticeMatch.Controller("SongAuraVisuals");
                match.Runner.SubmitCommand(new SwitchHeldItemCommand(match.Me, "mic"));
                match.Duration("canticle", 1500);
                match.Runner.SubmitCommand(new CastSelfSkillCommand(match.Me, "canticle"));
                var seen = PracticeMatch.Run(30, _ => songs.childCount > 0, songs);
                seen.UnionWith(PracticeMatch.Run(80, _ => songs.childCount == 0, songs));
                Assert.Contains("SongFloor_canticle", seen);
                Assert.Equal(0, songs.childCount);

                match.SwitchClass("Ascetic");
                Transform counter = PracticeMatch.Controller("CounterVisuals");
                match.Duration("gatherSpirit", 1500);
                match.Runner.SubmitCommand(new CastSelfSkillCommand(match.Me, "gatherSpirit"));
                seen = PracticeMatch.Run(30, _ => counter.childCount > 0, counter);
                Assert.True(StandInPlayer.RunUntil(() => counter.GetComponentsInChildren<Transform>().Any(t => t.name.StartsWith("Orb_")), 20));
                seen.UnionWith(PracticeMatch.Run(80, _ => counter.childCount == 0, counter));
                Assert.Contains(seen, n => n.StartsWith("Counter_"));
                Assert.Equal(0, counter.childCount);
            }

            using (PracticeMatch lab = PracticeMatch.Start(_player, null, ArenaSelection.SkillLabScenePath))
            {
                Transform links = PracticeMatch.Controller("LinkVisuals");
                EntityId ally = lab.Runner.State.Entities.First(e => e.Kind == EntityKind.Player && e.Id != lab.Me).Id;
                lab.SwitchClass("Templar");
                lab.Duration("cover", 1500);
                lab.Runner.SubmitCommand(new CastSkillCommand(lab.Me, "cover", ally));
                var seen = PracticeMatch.Run(30, _ => links.childCount > 0, links);
                seen.UnionWith(PracticeMatch.Run(80, _ => links.childCount == 0, links));
                Assert.Contains(seen, n => n.StartsWith("Link_cover_"));
                Assert.Equal(0, links.childCount);
            }
            Assert.Empty(_player.Errors);
        }
    }
}
