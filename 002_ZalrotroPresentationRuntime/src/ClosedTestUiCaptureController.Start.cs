using System;
using System.Collections;
using System.IO;
using System.Linq;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Match;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Reads <c>-uiCapture &lt;mode&gt;</c>, <c>-uiCaptureOutput &lt;dir&gt;</c> (default
        /// persistentDataPath/ui-capture) and <c>-uiCaptureTag &lt;tag&gt;</c>, the prefix of every
        /// PNG name. In the Frontend scene (no runner wired) only the frontend-* modes run; in an
        /// arena the mode's HUD run starts once the match is ready. Without the flag the controller
        /// turns itself off.
        /// </summary>
        private void Start()
        {
            string mode = GetArg("-uiCapture");
            if (mode == null)
            {
                enabled = false;
                return;
            }

            _out = GetArg("-uiCaptureOutput") ?? Path.Combine(Application.persistentDataPath, "ui-capture");
            _tag = GetArg("-uiCaptureTag") ?? _tag;
            Directory.CreateDirectory(_out);
            Debug.Log($"ClosedTestUiCaptureController: mode {mode} tag {_tag} into {_out}.");
            if (simulationRunner == null)
            {
                // A HUD mode passes through the Frontend scene on its way to the arena.
                if (mode.StartsWith(LaunchRouting.FrontendCapturePrefix, StringComparison.Ordinal))
                {
                    StartCoroutine(RunFrontendScene(mode));
                }
                else if (mode.StartsWith("training", StringComparison.Ordinal))
                {
                    // The training panel is built only in a practice world.
                    SimulationRunner.StartPractice = true;
                }
            }
            else
            {
                StartCoroutine(RunArena(mode));
            }
        }

        private IEnumerator RunFrontendScene(string mode)
        {
            yield return RunFrontend(mode);
            // The training flow's third leg, back in the lobby, is its last.
            if (_flowStage == 2)
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// The arena half of a capture: the match leg of a frontend mode, or an offline or online
        /// HUD mode. Runs that end without quitting are quit here, except the legs that go back to
        /// the Frontend scene.
        /// </summary>
        private IEnumerator RunArena(string mode)
        {
            if (mode.StartsWith("frontend-trainingflow", StringComparison.Ordinal))
            {
                yield return RunTrainingFlowRoom(mode.EndsWith("-fail", StringComparison.Ordinal));
                yield break;
            }

            if (mode.StartsWith("frontend-loop", StringComparison.Ordinal))
            {
                // The match is walked to its end: every seat readies up in each prep and the
                // owner's leg kills the other side's player each round (the server stand-in takes
                // the kill with --debug-commands); the Frontend scene after it shoots the room
                // with the result.
                s_loopStage = 1;
                StartCoroutine(LoopReadyUpEveryPrep());
                yield return WaitReady();
                while (mode == "frontend-loop-owner" && simulationRunner.Network.MatchEnd == null)
                {
                    yield return WaitUntil(() => simulationRunner.Network.MatchEnd != null || hud.CurrentView.Phase == MatchPhase.Round
                        && simulationRunner.Roster.Any(r => r.Team != simulationRunner.ViewerTeam && r.Alive), 120f, "a round");
                    if (simulationRunner.Network.MatchEnd == null)
                    {
                        MatchRosterEntry foe = simulationRunner.Roster.First(r => r.Team != simulationRunner.ViewerTeam && r.Alive);
                        yield return KillPlayer(foe.EntityId, simulationRunner.LocalEntityId, OwnKills);
                        yield return WaitUntil(() => simulationRunner.Network.MatchEnd != null || hud.CurrentView.Phase != MatchPhase.Round,
                            30f, "the round end");
                    }
                }
                yield break;
            }

            IEnumerator run = RunFor(mode);
            if (run == null)
            {
                Debug.LogError($"ClosedTestUiCaptureController: no capture mode '{mode}'.");
                Application.Quit();
                yield break;
            }

            yield return run;
            Application.Quit();
        }

        private IEnumerator RunFor(string mode)
        {
            switch (mode)
            {
                // Legs of frontend modes that go on into a match.
                case "frontend-practice": return RunPracticeGame();
                case "frontend-botfill": return RunBotFillMatch();
                // Offline HUD.
                case "castchip": return Run();
                case "offline": return RunOfflineSkillBar();
                case "hovertip": return RunOfflineHoverTip();
                case "training": return RunOfflineTrainingPanel();
                case "training-esc": return RunOfflineTrainingEsc();
                case "icons": return RunIconWall();
                case "held": return RunHeldItems();
                case "chips12": return RunChips12();
                case "chips13": return RunChips13();
                case "keysbar": return RunKeys();
                case "shout": return RunShoutParty();
                case "teamrims": return RunTeamRimsOff();
                case "hover-names": return RunHoverNames();
                // Online HUD.
                case "online": return RunOnline();
                case "online-cast": return RunOnlineCast();
                case "online-idle": return RunOnlineIdleBot();
                case "online-esc": return RunOnlineEsc();
                case "online-keypose": return RunOnlineKeypose();
                case "online-dead": return RunOnlineDead();
                case "online-dead-follow": return RunOnlineDeadFollow();
                case "online-ffa": return RunOnlineFfa();
                case "online-spectator": return RunOnlineSpectator();
                case "online-skillbar": return CaptureSkillBar();
                case "team-board": return RunOnlineTeamBoard();
                case "party": return Prepare();
                case "prep": return RunOnlinePrep();
                case "prep-enemy": return RunOnlinePrepEnemy();
                case "prep-bot": return RunOnlinePrepRound2Bot();
                case "prep-class": return RunOnlinePrepClass();
                case "prep-garm": return PrepareTwoRoundsAsGarm();
                case "prep-r2": return PrepareTwoRoundsForSpectator();
                case "hp06": return RunHealFromAfar();
                case "combined": return RunCombinedHud();
                default: return null;
            }
        }

        /// <summary>A match screenshot: the frontend shot, then the skill bar and roster HUD logs.</summary>
        private IEnumerator Shot(string name)
        {
            yield return FrontendShot(name);
            LogSkillBar();
            LogRosterHud(name);
        }

        /// <summary>Waits for the runner, and online for the server's HelloAck (the seat and entity).</summary>
        private IEnumerator WaitReady()
        {
            yield return WaitUntil(() => simulationRunner.IsReady && (!simulationRunner.IsNetworked || simulationRunner.Network.IsConnected),
                120f, "the match to be ready");
        }

        /// <summary>Logs the skill bar after each drain that carried events.</summary>
        private void SubscribeLog()
        {
            simulationRunner.EventsDrained += events =>
            {
                if (events.Count > 0)
                {
                    LogSkillBar();
                }
            };
        }

        /// <summary>
        /// The victim drops to 1 HP and the killer attacks it, so the kill is the killer's; waits
        /// until <paramref name="count"/> rises.
        /// </summary>
        private IEnumerator KillPlayer(EntityId victim, EntityId killer, Func<int> count)
        {
            int before = count();
            Debug.Log($"ClosedTestUiCaptureController: kill entity {victim.Value} by {killer.Value}, count {before}.");
            simulationRunner.SubmitCommand(new SetHealthCommand(victim, 1));
            simulationRunner.SubmitCommand(new AttackCommand(killer, victim));
            yield return WaitUntil(() => count() > before, 30f, "the kill of entity " + victim.Value);
        }

        /// <summary>The cooldown left on the entity's skill: above 0 once a cast of it has gone off.</summary>
        private double PlayerStatusOf(EntityId id, string skillId)
        {
            return simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot s) && s.CooldownsRemainingSeconds != null
                && s.CooldownsRemainingSeconds.TryGetValue(skillId, out double left) ? left : 0d;
        }

        // The sex buttons of every class: an own room, each class picked, each body it allows
        // pressed and shot.
        private IEnumerator RunFrontendRoomSex(FrontendController fe, string rightCode)
        {
            fe.Title.NicknameField.value = "Lune";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");
            fe.PressCreate("Lune's room", true);
            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "created room");
            foreach (string cls in RoomScreenModel.ClassOrder)
            {
                fe.Room.PressClass(cls);
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == cls, 10f, "class " + cls);
                foreach (CharacterSex sex in fe.Room.State.SexButtons.Where(b => b.Enabled).Select(b => b.Sex).ToList())
                {
                    fe.Room.PressSex(sex);
                    yield return WaitUntil(() => fe.Room.State.ViewerSex == sex, 10f, cls + " " + sex);
                    yield return new WaitForSecondsRealtime(0.5f);
                    Debug.Log($"ClosedTestUiCaptureController: frontend[room-sex] {cls} buttons="
                        + string.Join("|", fe.Room.State.SexButtons.Select(x => x.Label + (x.Enabled ? "" : "(off)") + (x.Selected ? "*" : ""))));
                    yield return FrontendShot("sex_" + cls.ToLowerInvariant() + "_" + sex.ToString().ToLowerInvariant());
                }
            }
        }

        /// <summary>
        /// With ZALROTRO_BUTTON_ATLAS set, the clickable elements first seen on this screen are
        /// shot once per state into that folder, and each one's path, signature, screen box and
        /// clipping parent go to atlas.jsonl there.
        /// </summary>
        private IEnumerator MaybeButtonAtlas(string name)
        {
            if (string.IsNullOrEmpty(AtlasDir))
            {
                yield break;
            }

            var fresh = AtlasItems().Where(i => _atlased.Add(Sig(i.e))).ToList();
            if (fresh.Count == 0)
            {
                yield break;
            }

            Directory.CreateDirectory(AtlasDir);
            foreach (var (state, bit) in AtlasStates)
            {
                foreach (var (e, _) in fresh)
                {
                    SetPseudo(e, bit);
                    if (state == "noglyph")
                    {
                        HideGlyphs(e, true);
                    }
                }

                yield return new WaitForEndOfFrame();
                Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
                string file = $"{_tag}_{_atlasShot++:000}_{name}_{state}.png";
                File.WriteAllBytes(Path.Combine(AtlasDir, file), tex.EncodeToPNG());
                Destroy(tex);
                File.AppendAllLines(Path.Combine(AtlasDir, "atlas.jsonl"), fresh.Select(i =>
                {
                    // Panel units to screen pixels, from the document root's width.
                    float w = i.doc.rootVisualElement.worldBound.width;
                    float k = w > 0f ? Screen.width / w : 1f;
                    return $"{{\"file\":\"{J(file)}\",\"state\":\"{state}\",\"path\":\"{J(PathOf(i.e))}\",\"sig\":\"{J(Sig(i.e))}\",\"box\":\"{R(i.e.worldBound, k)}\",\"clip\":\"{J(Overflow(i.e))}\"}}";
                }));
                foreach (var (e, _) in fresh)
                {
                    SetPseudo(e, 0);
                }

                HideGlyphs(null, false);
            }

            Debug.Log($"ClosedTestUiCaptureController: atlas {name} items={fresh.Count} into {AtlasDir}");
        }
    }
}
