// The local Held Item marker in a practice match (HeldItemMarkerController): it draws the Held
// Item the simulation reports, and a switch makes it flash white and settle on the new item.
using UnityEngine;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation.Commands;
using Zalrotro.Tests.Client;

namespace Zalrotro.Tests.Vfx
{
    [Collection(ClientCollection.Name)]
    public sealed class HeldItemMarkerTests
    {
        private readonly ClientPlayer _player;

        public HeldItemMarkerTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void HeldItemSwitch_FlashesTheMarker_AndShowsTheNewItem()
        {
            using PracticeMatch match = PracticeMatch.Start(_player, "Warlock");
            HeldItemMarkerController controller = PracticeMatch.Controller("HeldItemMarker").GetComponent<HeldItemMarkerController>();
            SpriteRenderer icon = controller.transform.Find("HeldItemMarker/Staff").GetComponent<SpriteRenderer>();
            StandInPlayer.RunFrames(1);
            Assert.True(icon.gameObject.activeInHierarchy);
            Assert.Same(controller.staffAndShieldSprite, icon.sprite);

            match.Runner.SubmitCommand(new SwitchHeldItemCommand(match.Me, "twoHandStaff"));
            Assert.True(StandInPlayer.RunUntil(() => icon.sprite == controller.twoHandStaffSprite, 10));
            Assert.Equal(Color.white, icon.color);
            StandInPlayer.RunFrames(5);
            Assert.NotEqual(Color.white, icon.color);
            Assert.Empty(_player.Errors);
        }
    }
}
