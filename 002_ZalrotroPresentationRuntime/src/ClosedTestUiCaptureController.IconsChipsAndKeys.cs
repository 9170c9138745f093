/*
 * Scripted capture runs that drive the local player through the simulation and save named
 * screenshots, one coroutine per scenario. Each run first waits for the skill bar, then submits
 * commands to `simulationRunner` for statuses, class or held item, casts or settings. It waits
 * either fixed real-time delays or polled conditions on `_bar` or entity snapshots, calls `Shot`
 * with a tag, and ends with `Application.Quit`. `_tag` selects variants inside a run, and the
 * order of commands and waits is what puts the intended state on screen for each shot.
 */
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        // ---- Phase A: the status icon wall (6 statuses + frozen) ----
        private System.Collections.IEnumerator RunIconWall()
        {
            // Every run begins here so the skill bar and its status chips exist before any command
            // or chip count is checked.
            yield return WaitSkillBar();
            var self = simulationRunner.LocalEntityId;
            (string id, double dur)[] demo =
            {
                ("overcharge", 45), ("blessedArms", 120), ("divineHaste", 30),
                ("ironWill", 15), ("awakening", 170), ("slowMove", 20)
            };
            foreach (var (id, dur) in demo)
                simulationRunner.SubmitCommand(new SetStatusCommand(self, id, dur));
            simulationRunner.SubmitCommand(new SetFrozenCommand(self, 25));
            // Polls the bar's chip list for up to 6 seconds; the label names the condition being
            // waited for.
            yield return WaitUntil(() => _bar.Chips.Count >= 7, 6.0f, "7 status chips");
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("icons_a");
            // The two stills are 2 seconds apart, so the chips show their countdowns at two
            // different points with nothing else changed.
            yield return new WaitForSecondsRealtime(2.0f);
            yield return Shot("icons_b");
            Application.Quit();
        }

        // ---- Held-item art ------------------------------------------------------------------
        // One still per class kit, then the held-item swaps through the live commands.
        private System.Collections.IEnumerator RunHeldItems()
        {
            yield return WaitSkillBar();
            var self = simulationRunner.LocalEntityId;
            // Taken before any class command, so it shows whatever kit the local entity starts
            // with.
            yield return Shot("held_warlock");
            (string cls, string swap, string tag)[] kits =
            {
                ("Arcanist", null, "held_arcanist"),
                ("Cantor", null, "held_cantor_bible"),
                ("Cantor", "mic", "held_cantor_mic"),
                ("Templar", null, "held_templar_1h"),
                ("Templar", "twoHandSword", "held_templar_2h"),
                ("Ascetic", null, "held_ascetic")
            };
            // Entries run in order, and a swap entry acts on the class set just before it: the mic
            // follows the Cantor entry and the two-hand sword follows the Templar entry.
            foreach (var (cls, swap, tag) in kits)
            {
                // A null swap means a class change; a non-null swap changes only the held item of
                // the current class.
                if (swap == null)
                {
                    simulationRunner.SubmitCommand(new SetClassCommand(self, cls));
                    // Class changes get 1.2 s and item swaps 1.5 s of real time to settle before
                    // the shot.
                    yield return new WaitForSecondsRealtime(1.2f);
                }
                else
                {
                    simulationRunner.SubmitCommand(new SwitchHeldItemCommand(self, swap));
                    yield return new WaitForSecondsRealtime(1.5f);
                }

                yield return Shot(tag);
            }

            Application.Quit();
        }

        // ---- Key bars per class kit ----
        private System.Collections.IEnumerator RunChips12()
        {
            yield return WaitSkillBar();
            yield return new WaitForSecondsRealtime(1.0f);
            // Same pattern as the held-item run, but the shots here frame the key bars: starting
            // kit, then Cantor, then Cantor with the mic.
            yield return Shot("warlock13");
            simulationRunner.SubmitCommand(new SetClassCommand(simulationRunner.LocalEntityId, "Cantor"));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("cantor_bible11");
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(simulationRunner.LocalEntityId, "mic"));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("cantor_mic4");
            Application.Quit();
        }

        // ---- Phase B: the full status bar (12 chips), or camera yaws for the "stone" tag ----
        private System.Collections.IEnumerator RunChips13()
        {
            yield return WaitSkillBar();
            var self = simulationRunner.LocalEntityId;
            // The "stone" tag turns this run into a camera sweep; the status-bar sequence below
            // runs only for other tags.
            if (_tag == "stone") {
                var rig = FindFirstObjectByType<CameraRigController>();
                float[] yawsBars = { 90f, 180f, 270f };
                foreach (float yb in yawsBars) {
                    rig.SetYawDegrees(yb);
                    yield return new WaitForSecondsRealtime(0.5f);
                    // The eleven statuses are resubmitted with duration 20 at each yaw, so every
                    // angle's shot shows them freshly set rather than partly run down.
                    foreach (var id in new[] { "halo", "divineHaste", "overcharge", "sharpen", "ironWill", "slowMove",
                                 "weightOfSin", "slowCast", "stun", "rooted", "revealed" })
                        simulationRunner.SubmitCommand(new SetStatusCommand(self, id, 20));
                    yield return new WaitForSecondsRealtime(0.6f);
                    // The yaw is formatted without decimals, giving the tags yaw_90, yaw_180 and
                    // yaw_270.
                    yield return Shot($"yaw_{yb:0}");
                }
                Application.Quit();
                // Ends the coroutine here so the non-stone sequence never runs after the quit
                // request.
                yield break;
            }
            var demo = new[] { "halo", "divineHaste", "overcharge", "sharpen", "ironWill", "slowMove",
                "weightOfSin", "slowCast", "stun", "rooted", "revealed" };
            var durs = new double[] { 38, 26, 14, 6, 31, 20, 10, 34, 8, 17, 24 };
            // Everything is first set to 40 so all chips appear; the staggered durations are
            // applied only after the chips are present.
            foreach (var id in demo) simulationRunner.SubmitCommand(new SetStatusCommand(self, id, 40));
            simulationRunner.SubmitCommand(new SetFrozenCommand(self, 40));
            yield return WaitUntil(() => _bar.Chips.Count >= 12, 6.0f, "12 status chips");
            yield return new WaitForSecondsRealtime(0.4f);
            // `demo` and `durs` are paired by index and both hold 11 entries, so for example halo
            // gets 38 and sharpen gets 6, giving visibly different bar fills.
            for (var i = 0; i < demo.Length; i++)
                simulationRunner.SubmitCommand(new SetStatusCommand(self, demo[i], durs[i]));
            // Frozen is reset to 12, within the spread of the other durations.
            simulationRunner.SubmitCommand(new SetFrozenCommand(self, 12));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Shot("bars_a");
            yield return new WaitForSecondsRealtime(2.0f);
            yield return Shot("bars_b");
            Application.Quit();
        }

        // ---- Templar key bars and a live rebind ------------------------------------------------
        private System.Collections.IEnumerator RunKeys()
        {
            yield return WaitSkillBar();
            // ---- Templar one-hand + shield --------------------------------------------------------
            simulationRunner.SubmitCommand(new SetClassCommand(simulationRunner.LocalEntityId, "Templar"));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("templar_sword_shield");
            // ---- Templar two-handed sword -------------------------------------------------------
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(simulationRunner.LocalEntityId, "twoHandSword"));
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("templar_two_hand");
            // ---- rebind cover to J ----------------------------------------------------------------
            simulationRunner.SubmitCommand(new SwitchHeldItemCommand(simulationRunner.LocalEntityId, "oneHandSwordShield"));
            // Key sets for the Templar are built from its class definition and the skill table and
            // handed to `TryRebind`.
            var keysSets = SkillKeyLayout.Sets(simulationRunner.Classes["Templar"], simulationRunner.Skills);
            UnityEngine.Debug.Log($"ClosedTestUiCaptureController: keysbar rebind {LocalProfile.Model.TryRebind("Templar", "cover", "J", keysSets).Outcome}");
            // The rebind is saved so the profile holds it while the shot is taken.
            LocalProfile.SaveKeybindings();
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Shot("templar_cover_J");
            // restore defaults
            LocalProfile.Model.ResetClass("Templar");
            LocalProfile.SaveKeybindings();
            Application.Quit();
        }

        // ---- Shout party component ----
        private System.Collections.IEnumerator RunShoutParty()
        {
            yield return WaitSkillBar();
            var self = simulationRunner.LocalEntityId;
            // pick the dummy: the first enemy unit in the entity registry
            EntitySnapshot dummy = default;
            bool hasDummy = false;
            foreach (var e in simulationRunner.AllEntities)
                if (e.Kind == EntityKind.EnemyDummy) { dummy = e; hasDummy = true; break; }
            simulationRunner.SubmitCommand(new SetClassCommand(self, "Arcanist"));
            yield return new WaitForSecondsRealtime(1.0f);
            // Logs the dummy's cell, or "-" when none was found, next to the local entity's cell.
            UnityEngine.Debug.Log($"ClosedTestUiCaptureController: shout dummy={hasDummy} at {(hasDummy ? dummy.CurrentCell.ToString() : "-")} me={OwnCell()}");
            // instant-cast skill on the dummy
            simulationRunner.SubmitCommand(new CastSkillCommand(self, "manaBurn", dummy.Id));
            // Waits up to 30 s for the mana burn status to show on the local player before
            // shooting.
            yield return WaitUntil(() => PlayerStatusOf(self, "manaBurn") > 0, 30f, "mana burn went off");
            yield return new WaitForSecondsRealtime(0.25f);
            yield return Shot("shout_instant_manaburn");
            yield return new WaitForSecondsRealtime(1.5f);
            // cast-time skill: the shout stays silent
            int wide = OwnCell().X + 3;
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(self, "nullGround", new Cell(wide, OwnCell().Y)));
            // The shot is taken as soon as the local entity's cast of it shows progress, while the
            // cast is still running.
            yield return WaitUntil(() => simulationRunner.TryGetEntitySnapshot(self, out EntitySnapshot c) && c.CastingSkillId == "nullGround" && c.CastProgress > 0f, 8f, "cast half way");
            yield return Shot("shout_casttime_nullground_no_shout");
            yield return new WaitForSecondsRealtime(6f); // let the cast finish
            // toggle on press: the Templar's shield wall shouts when switched on...
            simulationRunner.SubmitCommand(new SetClassCommand(self, "Templar"));
            yield return new WaitForSecondsRealtime(1.5f);
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(self, "shieldWall"));
            yield return new WaitForSecondsRealtime(0.35f);
            yield return Shot("shout_toggle_on_shieldwall");
            yield return new WaitForSecondsRealtime(2.0f);
            // ...and not when switched off
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(self, "shieldWall"));
            yield return new WaitForSecondsRealtime(0.35f);
            yield return Shot("shout_toggle_off_shieldwall_no_shout");
            UnityEngine.Debug.Log("ClosedTestUiCaptureController: offline shout capture finished.");
            Application.Quit();
        }

        // ---- Team rims on/off (Settings toggle; vfx palette flag) --------------------------------
        private System.Collections.IEnumerator RunTeamRimsOff()
        {
            yield return WaitSkillBar();
            var menu = FindFirstObjectByType<EscMenuController>();
            // Any tag containing "off" turns team rims off; every other tag turns them on, and the
            // same flag picks the screenshot names.
            var off = _tag.Contains("off");
            menu.SetTeamRims(!off);
            var self = simulationRunner.LocalEntityId;
            yield return new WaitForSecondsRealtime(1.0f);
            // self-cast aura
            simulationRunner.SubmitCommand(new CastSelfSkillCommand(self, "overcharge"));
            yield return new WaitForSecondsRealtime(0.9f);
            yield return Shot(off ? "a_overcharge_off" : "a_overcharge_on");
            // barrier at an offset cell
            yield return WaitUntil(() => _bar.Model.DelayFraction <= 0f, 10f, "delay 1");
            // `CastAtOffset` is called with offset 3, 4 for the barrier.
            CastAtOffset("barrier", 3, 4);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Shot(off ? "b_barrier_off" : "b_barrier_on");
            // wait the bar away, then the ice field ground effect
            yield return WaitUntil(() => _bar.Model.DelayFraction <= 0f, 10f, "delay 2");
            yield return new WaitForSecondsRealtime(1.5f);
            // The ice field is placed at offset 5, -2, then given 5.5 s before its shot.
            CastAtOffset("iceField", 5, -2);
            yield return new WaitForSecondsRealtime(5.5f);
            // Logs the palette's effect-rim flag beside the tag-derived value, so the log shows
            // whether the setting took effect.
            UnityEngine.Debug.Log($"ClosedTestUiCaptureController: teamrims off={off} flag={VfxTeamColorPalette.EffectRimsOn}");
            yield return Shot(off ? "c_blizzard_off" : "c_blizzard_on");
            // settings submenu with the Team rims toggle
            menu.OpenSettings();
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot(off ? "settings_rims_off" : "settings_rims_on");
            Application.Quit();
        }
    }
}
