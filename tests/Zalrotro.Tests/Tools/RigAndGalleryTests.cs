// The rig and animation checks, the VFX Gallery and the viewer mode, from the scenes SceneBuilder
// builds: the Warlock rig debug host on an arena player (-keypose*), the frame clip test loop
// (-animFramesBase), the gallery panel firing its events through the gallery's own controllers and
// the arena HUD's mode label.
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Tools
{
    [Collection(ClientCollection.Name)]
    public sealed class RigAndGalleryTests
    {
        private readonly ClientPlayer _player;

        public RigAndGalleryTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void Keypose_RigDebugHostStepsThePlayersRig_AndF6LeavesSideBySide_F5F7StepTheArt()
        {
            SceneBuilder.UseWarlockRigDebug = true;
            try
            {
                using (new ToolLaunch("-keyposeSideBySide"))
                {
                    _player.Load(ArenaSelection.ScenePath(ArenaSelection.Current));
                }
                WarlockRigDebugController rig = Object.FindAnyObjectByType<WarlockRigDebugController>();
                Assert.True(rig.SideBySide);
                SimulationRunner runner = rig.simulationRunner;
                Assert.True(StandInPlayer.RunUntil(() => runner.IsReady && rig.rigs.Any(r => r.root.gameObject.activeSelf), 120));
                Assert.False(rig.playerSpriteRenderer.enabled);
                // Side by side, the OLD (unarmed) copy stands one spacing to the left of the player.
                WarlockRigHandle shown = Shown(rig);
                Assert.Contains(shown, rig.rigs);
                Assert.True(Vector3.Distance(rig.transform.position, shown.root.position) > rig.sideBySideSpacing * 0.9f);

                // F6 leaves side by side: the held item's set (staff and shield) on the player.
                StandInPlayer.KeyPress(KeyCode.F6);
                StandInPlayer.RunFrames(2);
                Assert.False(rig.SideBySide);
                shown = Shown(rig);
                Assert.Contains(shown, rig.oneHandShieldRigs);
                Assert.True(Vector3.Distance(rig.transform.position, shown.root.position) < 0.01f);

                // A cast steps the rig into its cast pose.
                Assert.True(runner.State.TryGetEntity(World.PlayerEntityId, out EntitySnapshot me));
                runner.SubmitCommand(new CastSkillAtCellCommand(World.PlayerEntityId, "iceField", new Cell(me.CurrentCell.X + 2, me.CurrentCell.Y)));
                Assert.True(StandInPlayer.RunUntil(() => rig.LastVisualState != WarlockCastingVisualState.None, 120));

                // F5 steps the art to CUT-AI, F7 the cast art to AI-06b: each draws its own set's rig.
                StandInPlayer.KeyPress(KeyCode.F5);
                StandInPlayer.RunFrames(2);
                Assert.Contains(rig.cutAiRigs, Drawn);
                StandInPlayer.KeyPress(KeyCode.F7);
                StandInPlayer.RunFrames(2);
                Assert.Contains(rig.castAiRigs, Drawn);
                Assert.Empty(_player.Errors);
            }
            finally
            {
                SceneBuilder.UseWarlockRigDebug = false;
            }
        }

        private static WarlockRigHandle Shown(WarlockRigDebugController rig) =>
            new[] { rig.rigs, rig.oneHandShieldRigs, rig.twoHandRigs }.SelectMany(set => set)
                .Single(Drawn);

        private static bool Drawn(WarlockRigHandle h) => h.root.gameObject.activeInHierarchy && h.renderers.All(r => r.enabled);

        [Fact]
        public void AnimFramesBase_FrameClipLoopPlaysTheBaseRigs_AndCyclesDirections()
        {
            using (new ToolLaunch("-animFramesBase"))
            {
                _player.Load(SceneBuilder.FrameClipTestScenePath);
            }
            FrameClipTestLoop loop = Object.FindAnyObjectByType<FrameClipTestLoop>();
            Assert.True(loop.useBase && loop.legacyFlow);
            StandInPlayer.RunFrames(2);
            Transform shown = loop.transform.Cast<Transform>().Single(t => t.gameObject.activeSelf);
            Assert.Equal("S", shown.name);
            Assert.StartsWith("Warlock_base_", shown.GetComponent<Animator>().runtimeAnimatorController.name);

            // One pass per direction: the next one shows SW.
            StandInPlayer.RunFrames(Mathf.CeilToInt(FrameClipTestLoop.PassSeconds(loop.clipSeconds) / Time.deltaTime));
            Assert.Equal("SW", loop.transform.Cast<Transform>().Single(t => t.gameObject.activeSelf).name);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void VfxGallery_FiresItsEventsThroughTheGallerysOwnControllers()
        {
            _player.Load(ArenaSelection.GalleryScenePath(ArenaId.Sandbox));
            VfxGalleryController gallery = Object.FindAnyObjectByType<VfxGalleryController>();
            StandInPlayer.RunFrames(3);

            Assert.True(UiStandInInput.ClickByNameOrText("Cast Start"));
            StandInPlayer.RunFrames(2);
            Assert.True(gallery.galleryCastCircle.transform.childCount > 0);
            Assert.True(UiStandInInput.ClickByNameOrText("Ground Spawn"));
            StandInPlayer.RunFrames(2);
            Assert.True(gallery.galleryGroundEffectVisuals.transform.childCount > 0);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void ViewerMode_MountsItsLabelOnTheHud_AndFollowsTheRunnersRole()
        {
            _player.Load(ArenaSelection.ScenePath(ArenaSelection.Current));
            ViewerModeController viewer = Object.FindAnyObjectByType<ViewerModeController>();
            Assert.True(StandInPlayer.RunUntil(() => viewer.simulationRunner.IsReady, 120));
            StandInPlayer.RunFrames(1);

            Assert.Same(viewer.uiRoot.HudRoot, viewer.Label.Root.parent);
            Assert.Same(viewer.uiRoot.HudRoot, viewer.DeathCard.Root.parent);
            // Offline the viewer plays: the player's HUD, no mode label.
            Assert.Equal(HudMode.Player, viewer.Mode);
            Assert.False(viewer.CurrentLabel.Visible);
            Assert.Empty(_player.Errors);
        }
    }
}
