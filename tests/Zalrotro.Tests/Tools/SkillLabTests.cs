// The Skill Lab scene as SceneBuilder builds it: SkillLabController waits for the runner and the
// redrawn-art preloader, then its session casts through the runner (ISkillLabWorld) at the dummy;
// -skillPreviewExport (the host's first scene for that flag) exports a capture and quits.
using System;
using System.IO;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Presentation.Runtime.SkillLab;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Tests.Client;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Tools
{
    /// <summary>
    /// Every test in this collection gets the one shared ClientPlayer. xUnit builds a new instance
    /// of this class for each test and disposes it afterwards, so the constructor's Reset runs
    /// before each test and Dispose puts the art set back after each one.
    /// </summary>
    [Collection(ClientCollection.Name)]
    public sealed class SkillLabTests : IDisposable
    {
        private readonly ClientPlayer _player;

        public SkillLabTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        /// <summary>The lab selects the redrawn art set for the session; later tests start from the default.</summary>
        public void Dispose() => VfxArtSetService.SelectedArtSet = VfxArtSet.RoOriginal;

        [Fact]
        public void SkillLab_StandsTheCasterInFrontOfTheDummy_AndCastsAtIt()
        {
            _player.Load(ArenaSelection.SkillLabScenePath);
            // Ready is read from the type, before any controller is looked up. The wait allows up
            // to 300 frames, because the lab only reports ready once the runner and the art
            // preloader are both done.
            Assert.True(StandInPlayer.RunUntil(() => SkillLabController.Ready, 300));
            SkillLabController lab = Object.FindAnyObjectByType<SkillLabController>();
            WorldState state = lab.runner.State;
            Assert.True(state.TryGetEntity(SkillLabSession.CasterId, out EntitySnapshot caster));
            // The caster must stand on the cell that SkillLabLayout computes for the runner's own
            // arena, not on a cell fixed in the test.
            Assert.Equal(SkillLabLayout.CasterCell(lab.runner.Arena), caster.CurrentCell);

            SkillLabCastResult result = null;
            // The handler is attached before Cast is called, so a cast that finishes in the same
            // step as it starts is still captured.
            lab.CastFinished += r => result = r;
            Assert.True(lab.Session.Cast(lab.Session.SelectedSkillId));
            Assert.True(StandInPlayer.RunUntil(() => result != null, 600));
            // On failure, the lab's own message becomes the assertion text.
            Assert.True(result.Completed, result.LabMessage);
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void SkillLabPanel_CastsThePickedSkill_AndShowsItsReadout()
        {
            _player.Load(ArenaSelection.SkillLabScenePath);
            // The cast button only exists once the panel has been built, so the test waits for it
            // before clicking anything.
            Assert.True(StandInPlayer.RunUntil(() => UiStandInInput.FindByNameOrText("skilllab-cast") != null, 300));
            // The order is class, then skill, then cast; the skill button is looked up among the
            // buttons the class click leaves.
            Assert.True(UiStandInInput.ClickByNameOrText("skilllab-class-Cantor"));
            Assert.True(UiStandInInput.ClickByNameOrText("skilllab-skill-heal"));
            Assert.True(UiStandInInput.ClickByNameOrText("skilllab-cast"));
            VisualElement readout = UiStandInInput.FindByNameOrText("skilllab-readout");
            // The text "cooldown" shows that the readout has been filled in after the cast.
            Assert.True(StandInPlayer.RunUntil(() => UiStandInInput.DumpText(readout).Contains("cooldown"), 600));
            // skills.json: heal casts in 500 ms less the Cantor preset's DEX 7 (15%), with no cooldown.
            Assert.Contains("cast  425 ms", UiStandInInput.DumpText(readout));
            Assert.Contains("cooldown  0 ms", UiStandInInput.DumpText(readout));
            Assert.Empty(_player.Errors);
        }

        [Fact]
        public void SkillPreviewExport_WritesTheCapture_AndQuits()
        {
            // A GUID in the folder name keeps each run's export separate, and the finally block
            // removes the folder.
            string dir = Path.Combine(Path.GetTempPath(), "zalrotro-preview-" + Guid.NewGuid().ToString("N"));
            try
            {
                // These flags export only Warlock:hurt, for the "ours" viewer, and skip the
                // reference shot.
                using (var tool = new ToolLaunch(SkillPreviewExporter.FlagExport, dir, SkillPreviewExporter.FlagOnly, "Warlock:hurt",
                    SkillPreviewExporter.FlagViewers, "ours", SkillPreviewExporter.FlagNoRef))
                {
                    // The BeforeSceneLoad methods run, then the scene loads, then the
                    // AfterSceneLoad methods run, in the same order as the player's boot.
                    ToolLaunch.RunLoadMethods(typeof(SkillPreviewExporter), RuntimeInitializeLoadType.BeforeSceneLoad);
                    _player.Load(ArenaSelection.SkillLabScenePath);
                    ToolLaunch.RunLoadMethods(typeof(SkillPreviewExporter), RuntimeInitializeLoadType.AfterSceneLoad);
                    // This is true only if the exporter called Application.Quit within 1000 frames
                    // or three minutes. ToolLaunch refuses the quit, so the player keeps running.
                    Assert.True(tool.RunUntilQuit(1000));
                }
                Assert.StartsWith("Warlock/hurt ours ok", File.ReadAllText(Path.Combine(dir, "export-summary.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "Warlock", "hurt", "ours", "capture.json")));
                Assert.Empty(_player.Errors);
            }
            finally
            {
                // This is reset whether the test passed or failed, so later tests read design data
                // with no text transform.
                DesignDataService.TextTransform = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SkillPreviewExport_ReferenceOfAnInstantCast_IsValidJson()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalrotro-preview-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Templar cover is instant: no cast bar is measured, so the reference shot adds no fields.
                using (var tool = new ToolLaunch(SkillPreviewExporter.FlagExport, dir, SkillPreviewExporter.FlagOnly, "Templar:cover",
                    SkillPreviewExporter.FlagViewers, "ours"))
                {
                    // Without FlagNoRef, this run also takes the reference shot that the checks
                    // below read.
                    ToolLaunch.RunLoadMethods(typeof(SkillPreviewExporter), RuntimeInitializeLoadType.BeforeSceneLoad);
                    _player.Load(ArenaSelection.SkillLabScenePath);
                    ToolLaunch.RunLoadMethods(typeof(SkillPreviewExporter), RuntimeInitializeLoadType.AfterSceneLoad);
                    Assert.True(tool.RunUntilQuit(2000));
                }
                // The ref line is searched for anywhere in the summary, not only at its start.
                Assert.Contains("Templar/cover ref ok", File.ReadAllText(Path.Combine(dir, "export-summary.txt")));
                using JsonDocument reference = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "ref", "Templar.json")));
                // The file must parse as JSON and report 400 for landMsAfterRelease.
                Assert.Equal(400, reference.RootElement.GetProperty("landMsAfterRelease").GetInt32());
                Assert.Empty(_player.Errors);
            }
            finally
            {
                DesignDataService.TextTransform = null;
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }
    }
}
