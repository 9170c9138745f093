/*
 * Runs three coroutine smoke captures for the Templar on the partial VisualSmokeController, each
 * saving screenshots into outputDirectory through CaptureAfterSettling. Each one hides the capture
 * covers, resets the camera rig, drives the game through the skill input's hotkey path or by
 * submitting simulation commands, waits in unscaled real time, and restores the covers at the end.
 * Every early yield break happens before HideCaptureCovers, so covers are restored only on paths
 * that hid them. The online capture derives its role from the local entity id and counts drained
 * events in a StaleSmokeStatusObserver. The shield-wall capture measures whole cells walked
 * against elapsed unscaled time.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// `-visualSmokeTemplar`: switches the prep panel to the Templar, presses
        /// the real skill hotkeys and swaps held items, capturing the labels and
        /// wrong-item feedback along the way.
        /// </summary>
        private IEnumerator CaptureTemplarCoverage(string outputDirectory)
        {
            // The guard exits before any covers are hidden or the camera is touched, so nothing
            // needs restoring on this path.
            if (prepPanel == null || skillInput == null || simulationRunner == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeTemplar requested but prepPanel/skillInput/simulationRunner weren't wired - skipping.");
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            // The class is cycled at most 8 times; if "Templar" is not reached by then, the run
            // goes on with whatever class is current. For example, a class three steps away takes
            // three DebugCycleClass calls.
            for (int cycles = 0; prepPanel.CurrentClassId != "Templar" && cycles < 8; cycles++)
            {
                prepPanel.DebugCycleClass();
            }
            // WaitForSecondsRealtime ignores Time.timeScale, so these pauses hold even if the game
            // is paused or slowed.
            yield return new WaitForSecondsRealtime(0.5f);

            // The panel is shown only around the first screenshot and hidden again before the
            // hotkey presses and item swaps.
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(true);
            }
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_00_sword_shield_rig_label.png"));
            if (prepPanel.PanelRoot != null)
            {
                prepPanel.PanelRoot.SetActive(false);
            }

            EntityId localId = simulationRunner.LocalEntityId;
            StringBuilder bound = new StringBuilder();
            // Builds one log line showing which of the eleven skill ids have a key, for example
            // "cover=<key> shieldWall=UNBOUND ", with a trailing space after each pair.
            foreach (string skillId in new string[] { "cover", "shieldWall", "mirrorShield", "shieldBlock", "berserk", "sweepingBlow", "parry", "sharpen", "flurry", "trashTalk", "ironWill" })
            {
                KeyCode key;
                bound.Append(skillId).Append('=').Append(skillInput.TryGetKeyCodeForSkill(skillId, out key) ? key.ToString() : "UNBOUND").Append(' ');
            }
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplar hotkeys bound: {0}", bound));

            KeyCode coverKey;
            // Each hotkey step is skipped entirely when the skill has no binding, so its
            // screenshot is simply not written.
            if (skillInput.TryGetKeyCodeForSkill("cover", out coverKey))
            {
                // HandleKeyDown goes through the same input handling a real key press would.
                // ArmedSkillId is read after 0.3s and cleared after the capture, so the berserk
                // press below starts with nothing armed.
                skillInput.HandleKeyDown(coverKey);
                yield return new WaitForSecondsRealtime(0.3f);
                Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplar armed '{0}' via the real Cover hotkey {1}.", skillInput.ArmedSkillId, coverKey));
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_01_cover_hotkey_armed.png"));
                skillInput.ClearArmedSkill();
            }

            KeyCode berserkKey;
            if (skillInput.TryGetKeyCodeForSkill("berserk", out berserkKey))
            {
                // Berserk is pressed while the sword-and-shield item is still held; the screenshot
                // name records the expected wrong-item feedback asking for the two-hand item.
                skillInput.HandleKeyDown(berserkKey);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_02_wrong_item_needs_two_hand.png"));
            }

            // The swap is a simulation command, not a hotkey. The first capture, about 0.15s
            // later, is meant to catch the swap flash, and the second, after a further 0.6s,
            // catches the settled label.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(localId, "twoHandSword"));
            yield return new WaitForSecondsRealtime(0.15f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_03_two_hand_swap_flash.png"));
            yield return new WaitForSecondsRealtime(0.6f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_04_two_hand_label.png"));

            KeyCode shieldWallKey;
            if (skillInput.TryGetKeyCodeForSkill("shieldWall", out shieldWallKey))
            {
                // Shield wall is pressed while the two-hand sword is held, mirroring the berserk
                // case in reverse.
                skillInput.HandleKeyDown(shieldWallKey);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_05_wrong_item_needs_sword_shield.png"));
            }

            // Swapping back to sword and shield closes the run with the original label; the 0.8s
            // wait lets it settle first.
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(localId, "oneHandSwordShield"));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_06_sword_shield_label_again.png"));

            RestoreCaptureCovers();
        }

        /// <summary>
        /// `-visualSmokeTemplarCrossLaneOnline`: each of three networked clients plays
        /// its role (attacker, warlock, coverer) through a cover link, a sweeping blow
        /// on the covered ally and a mirror shield against the sweep, then logs the
        /// events it saw.
        /// </summary>
        private IEnumerator CaptureTemplarCrossLaneOnlineCoverage(string outputDirectory)
        {
            // The observer is created before the null check. Its counters and log are reset
            // further down, just before it is subscribed.
            StaleSmokeStatusObserver tally = new StaleSmokeStatusObserver();
            tally.owner = this;
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();

            float waited = 0f;
            // The connection wait only applies to networked runs and gives up after 20s. After a
            // timeout the capture carries on regardless, as does the 10s snapshot wait below.
            while (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) && waited < 20f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            waited = 0f;
            EntitySnapshot localSnapshot;
            while (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out localSnapshot) && waited < 10f)
            {
                yield return null;
                waited += Time.unscaledDeltaTime;
            }

            EntityId localId = simulationRunner.LocalEntityId;
            // Roles are fixed to entity ids 1, 2 and 3. Any local id other than 1 or 2 becomes
            // "coverer"; for example, id 5 gives the prefix "smoke_templar10_online_coverer".
            tally.attacker = new EntityId(1);
            tally.warlock = new EntityId(2);
            tally.coverer = new EntityId(3);
            string role = localId.Value == 1 ? "attacker" : localId.Value == 2 ? "warlock" : "coverer";
            string prefix = "smoke_templar10_online_" + role;
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplarCrossLaneOnline this client is the {0}, localId={1}.", role, localId.Value));

            // Counters start at zero on each run. The subscription is removed again just before
            // the summary is logged.
            tally.linkSeen = false;
            tally.mirrorSeen = false;
            tally.coveredHits = 0;
            tally.warlockHits = 0;
            tally.pushes = 0;
            tally.reflects = 0;
            tally.log = new List<string>();
            simulationRunner.EventsDrained += tally.OnEventsDrained;

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            float spawnWait = 0f;
            // Counts Player-kind entities each frame until at least three exist or 60s pass; a
            // timeout still proceeds to the baseline capture.
            while (spawnWait < 60f)
            {
                int adventurers = 0;
                foreach (EntitySnapshot snapshot in simulationRunner.State.Entities)
                {
                    if (snapshot.Kind == EntityKind.Player)
                    {
                        adventurers++;
                    }
                }
                if (adventurers >= 3)
                {
                    break;
                }
                yield return null;
                spawnWait += Time.unscaledDeltaTime;
            }

            yield return new WaitForSecondsRealtime(5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, prefix + "_0_before.png"));

            // Each command branch runs only on the client whose local id matches that role, so the
            // three clients together issue the whole sequence.
            if (localId.Equals(tally.coverer))
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(tally.coverer, "cover", tally.warlock));
            }
            if (localId.Equals(tally.attacker))
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(tally.attacker, "twoHandSword"));
                // The attacker takes the two-hand sword and moves one X to the left of the
                // warlock's current cell. For example, a warlock at (10,4) sends the attacker to
                // (9,4).
                Cell warlockCell = tally.CellOf(tally.warlock);
                simulationRunner.SubmitCommand(new MoveCommand(tally.attacker, new Cell(warlockCell.X - 1, warlockCell.Y)));
            }

            float phaseWait = 0f;
            // Waits up to 30s for the observer to see the cover link. A fixed 5s pause follows
            // before the sweep, whether or not the link was seen.
            while (!tally.linkSeen && phaseWait < 30f)
            {
                yield return null;
                phaseWait += Time.unscaledDeltaTime;
            }
            yield return new WaitForSecondsRealtime(5f);

            if (localId.Equals(tally.attacker))
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(tally.attacker, "sweepingBlow", tally.warlock));
            }

            phaseWait = 0f;
            // The sweep capture waits until the observer has counted at least one covered hit, or
            // until 30s have passed.
            while (tally.coveredHits == 0 && phaseWait < 30f)
            {
                yield return null;
                phaseWait += Time.unscaledDeltaTime;
            }
            yield return new WaitForSecondsRealtime(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, prefix + "_1_sweeping_on_covered_ally.png"));
            yield return new WaitForSecondsRealtime(2.5f);

            if (localId.Equals(tally.coverer))
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(tally.coverer, "mirrorShield"));
            }

            phaseWait = 0f;
            while (!tally.mirrorSeen && phaseWait < 30f)
            {
                yield return null;
                phaseWait += Time.unscaledDeltaTime;
            }

            // The attacker repositions beside the coverer using the same X - 1 rule, after the
            // mirror shield is seen or its 30s wait runs out.
            if (localId.Equals(tally.attacker))
            {
                Cell covererCell = tally.CellOf(tally.coverer);
                simulationRunner.SubmitCommand(new MoveCommand(tally.attacker, new Cell(covererCell.X - 1, covererCell.Y)));
            }
            yield return new WaitForSecondsRealtime(5f);

            if (localId.Equals(tally.attacker))
            {
                simulationRunner.SubmitCommand(new CastSkillCommand(tally.attacker, "sweepingBlow", tally.coverer));
            }

            phaseWait = 0f;
            // The final capture waits for the first counted reflect, so it lands on the mirror
            // shield meeting the second sweep.
            while (tally.reflects == 0 && phaseWait < 30f)
            {
                yield return null;
                phaseWait += Time.unscaledDeltaTime;
            }
            yield return new WaitForSecondsRealtime(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, prefix + "_2_mirror_vs_sweeping.png"));
            yield return new WaitForSecondsRealtime(1f);

            // Unsubscribing before logging means the reported counts can no longer change while
            // they are being written out.
            simulationRunner.EventsDrained -= tally.OnEventsDrained;
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplarCrossLaneOnline {0}: link={1} coveredHits={2} hitsOnWarlock={3} pushes={4} mirror={5} reflects={6}.",
                role, tally.linkSeen, tally.coveredHits, tally.warlockHits, tally.pushes, tally.mirrorSeen, tally.reflects));
            // Each client logs only the events its own observer recorded.
            foreach (string line in tally.log)
            {
                Debug.Log("VisualSmokeController: -visualSmokeTemplarCrossLaneOnline event: " + line);
            }

            RestoreCaptureCovers();
        }

        /// <summary>
        /// `-visualSmokeTemplarShieldWall`: raises the shield wall, walks the Templar
        /// one way with it up and back with it down, and logs both walks so the slow
        /// walk can be compared with the normal one.
        /// </summary>
        private IEnumerator CaptureTemplarShieldWall(string outputDirectory)
        {
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);

            EntityId templar = simulationRunner.LocalEntityId;
            // Infinite SP is switched on so that both shieldWall casts and the walks do not depend
            // on the Templar's SP.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(templar, true));
            yield return new WaitForSecondsRealtime(1f);

            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldWall"));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_shieldwall_00_aura.png"));

            EntitySnapshot slowSnapshot = default(EntitySnapshot);
            // If the Templar's entity is not found, the start is default(Cell), and the 12-cell
            // target is measured from that default instead.
            Cell slowStart = simulationRunner.State.TryGetEntity(templar, out slowSnapshot) ? slowSnapshot.CurrentCell : default(Cell);
            simulationRunner.SubmitCommand(new MoveCommand(templar, new Cell(slowStart.X + 12, slowStart.Y)));
            float slowStartTime = Time.unscaledTime;
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_templar_shieldwall_01_slow_walk.png"));

            // The slow timing is read after the screenshot has been taken, so slowSeconds includes
            // the time spent in CaptureAfterSettling. slowCells is a whole-cell difference; for
            // example, a start X of 5 and a current X of 8 give 3.
            float slowSeconds = Time.unscaledTime - slowStartTime;
            double slowCells = CurrentCellX(templar) - slowStart.X;
            yield return new WaitForSecondsRealtime(2.5f);

            // The second cast of the same self skill is what lowers the wall before the return
            // walk.
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(templar, "shieldWall"));
            yield return new WaitForSecondsRealtime(1f);

            EntitySnapshot normalSnapshot = default(EntitySnapshot);
            Cell normalStart = simulationRunner.State.TryGetEntity(templar, out normalSnapshot) ? normalSnapshot.CurrentCell : default(Cell);
            // The return walk heads 12 cells left, so normalCells is computed as start minus
            // current to stay positive. For example, a start X of 17 and a current X of 12 give 5.
            simulationRunner.SubmitCommand(new MoveCommand(templar, new Cell(normalStart.X - 12, normalStart.Y)));
            float normalStartTime = Time.unscaledTime;
            yield return new WaitForSecondsRealtime(1f);

            // No capture happens during the normal walk, so its duration covers only the 1s wait.
            // The log prints cells and seconds for both walks so the two speeds can be compared
            // per second.
            float normalSeconds = Time.unscaledTime - normalStartTime;
            double normalCells = normalStart.X - CurrentCellX(templar);
            Debug.Log(string.Format("VisualSmokeController: -visualSmokeTemplarShieldWall slow walk {0} Cells in {1:F2}s, normal walk {2} Cells in {3:F2}s (whole-Cell positions; want slow about 70% of normal).",
                slowCells, slowSeconds, normalCells, normalSeconds));

            RestoreCaptureCovers();
        }
    }
}
