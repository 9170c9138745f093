/*
 * Runs scripted screenshot captures in a Unity client. Coroutines wait on match or frontend state,
 * move the camera or the local body, then write PNGs into the output folder and usually quit the
 * application. The online keypose run finds a gather cell for the local body from the arena and
 * its roster slot. It then points the camera at each remote rig and polls that rig's applied
 * casting state to catch walk, hold and release frames, and ends with a crowd shot. The dead run
 * waits for remote players to die and shoots each one from four yaws. The frontend loop plays
 * owner, guest or resume roles, passing the room code between processes through a text file, and a
 * static loop stage of 1 switches it to the after-match path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class ClosedTestUiCaptureController : MonoBehaviour
    {
        /// <summary>
        /// The file name joins the tag, a running counter formatted to two digits and advanced on
        /// every call, and the given name; tag "a", counter 3 and name "lobby" give a_03_lobby.png.
        /// After the shot, the name is passed on to MaybeButtonAtlas.
        /// </summary>
        private IEnumerator FrontendShot(string name)
        {
            // The screen is only fully rendered at end of frame, so capturing earlier could read
            // an incomplete image.
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            string path = Path.Combine(_out, $"{_tag}_{_shot++:00}_{name}.png");
            File.WriteAllBytes(path, tex.EncodeToPNG());
            // The captured texture is an engine object that is not freed by garbage collection, so
            // each shot would otherwise keep its texture alive.
            Destroy(tex);
            Debug.Log($"ClosedTestUiCaptureController: shot {path} ({Screen.width}x{Screen.height})");
            yield return MaybeButtonAtlas(name);
        }

        // [frontend-hovertip] Skill-bar button hover help: the tip of each picked cell
        // is shown through the SkillBarView and shot as tip_<label>.
        private IEnumerator RunOfflineHoverTip()
        {
            yield return WaitSkillBar();
            SkillBarView v = _bar.View;
            int n = v.Slots.Count;
            // The picks cover the third slot, both ends of the first row, and the first and last
            // slots after it; if FirstRowCount gave 5 for 10 slots, the slots would be 3, 0, 4, 5
            // and 9.
            int row1 = SkillBarView.FirstRowCount(n);

            var picks = new (string label, int slot)[]
            {
                ("mid", 3),
                ("left", 0),
                ("right", row1 - 1),
                ("lowleft", row1),
                ("lowright", n - 1)
            };

            yield return new WaitForSecondsRealtime(1f);
            foreach (var (label, slot) in picks)
            {
                // Picks past the slot count are skipped, so with three slots the "mid" pick (slot
                // 3) and the second-row picks are dropped.
                if (slot >= n) continue;
                v.ShowSkillTip(v.Slots[slot].SkillId);
                // Five frames pass before the tip is read, so its text and resolved visibility in
                // the log match what the shot shows.
                for (int f = 0; f < 5; f++) yield return null;
                Debug.Log($"ClosedTestUiCaptureController: hovertip {label} slot={v.Slots[slot].SkillId} text='{v.SkillTip.text}' visible={v.SkillTip.resolvedStyle.visibility}");
                yield return Shot($"tip_{label}");
            }

            v.HideSkillTip();
            Application.Quit();
        }

        /// <summary>
        /// Uses the first extra spawn cell when there is one; otherwise the arena middle by integer
        /// division, so a 31 by 21 arena gives (15, 10).
        /// </summary>
        private Cell KeyposeGatherCenter()
        {
            ArenaLayout arena = simulationRunner.Arena;
            if (arena.ExtraSpawnCells.Count <= 0)
                return new Cell(arena.Width / 2, arena.Height / 2);
            return arena.ExtraSpawnCells[0];
        }

        /// <summary>
        /// Searches squares of growing radius 0 to 11 and returns the first in-bounds walkable
        /// cell, scanning each square by dx and then dy, so the left column wins over other cells
        /// at the same radius. Each square rescans the cells of the smaller ones. If nothing within
        /// radius 11 qualifies, the wanted cell comes back unchanged even if it is blocked.
        /// </summary>
        private Cell KeyposeWalkableNear(Cell wanted)
        {
            ArenaLayout arena = simulationRunner.Arena;
            for (int r = 0; r < 12; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dy = -r; dy <= r; dy++)
                    {
                        var cell = new Cell(wanted.X + dx, wanted.Y + dy);
                        if (arena.InBounds(cell) && arena.IsWalkable(cell)) return cell;
                    }
                }
            }
            return wanted;
        }

        /// <summary>
        /// The slot is clamped into the offset table, so a slot beyond the table uses the last
        /// offset. The extra dx is added before the int cast truncates toward zero, so an X offset
        /// of 2.5 with dx 8 gives 10.
        /// </summary>
        private Cell KeyposeSlotCell(int slot, float dx = 0f)
        {
            Cell center = KeyposeGatherCenter();
            Vec2 offset = KeyposeSlotOffsets[Mathf.Clamp(slot, 0, KeyposeSlotOffsets.Length - 1)];
            return KeyposeWalkableNear(new Cell(center.X + (int)(offset.X + dx), center.Y + (int)offset.Y));
        }

        /// <summary>
        /// Returns null when no roster member has this id.
        /// </summary>
        private string KeyposeClassOf(EntityId id)
        {
            foreach (var m in simulationRunner.Roster)
            {
                if (m.EntityId.Equals(id)) return m.ClassId;
            }
            return null;
        }

        /// <summary>
        /// Counts roster positions in enumeration order; an id that is not found falls back to 0,
        /// sharing the first member's slot.
        /// </summary>
        private int KeyposeSlotOf(EntityId id)
        {
            int slot = 0;
            foreach (var m in simulationRunner.Roster)
            {
                if (m.EntityId.Equals(id)) return slot;
                slot++;
            }
            return 0;
        }

        /// <summary>
        /// Self-targeted skills are only considered when the first pass, which excludes them, finds
        /// nothing.
        /// </summary>
        private SkillDefinition KeyposePickSkill(string classId, string heldItemId, string wantedActionType)
            => KeyposePickSkill(classId, heldItemId, wantedActionType, false)
               ?? KeyposePickSkill(classId, heldItemId, wantedActionType, true);

        /// <summary>
        /// A skill qualifies if it exists, permits the held item (a null allow list permits any),
        /// has the wanted action type, is not a unit skill aimed at allies, and is not
        /// self-targeted unless allowed. The first one with a base cast time of at least 500 ms
        /// wins at once; otherwise the first qualifying skill is the fallback. With 200 ms and 800
        /// ms skills in that order, the 800 ms skill is returned.
        /// </summary>
        private SkillDefinition KeyposePickSkill(string classId, string heldItemId, string wantedActionType, bool allowSelf)
        {
            // Returns null when the class table is missing, the class is unknown or the class has
            // no skill list.
            if (simulationRunner.Classes == null
                || !simulationRunner.Classes.TryGetValue(classId, out var cls)
                || cls.SkillIds == null) return null;

            SkillDefinition fallback = null;
            foreach (string skillId in cls.SkillIds)
            {
                if (!simulationRunner.Skills.TryGetValue(skillId, out var skill) || skill == null) continue;
                if (skill.AllowedHeldItemIds != null && !skill.AllowedHeldItemIds.Contains(heldItemId)) continue;
                if (skill.ActionType != wantedActionType) continue;
                if (skill.TargetingType == SkillTargetingType.Unit
                    && (skill.TargetRule == SkillTargetRule.AllyNotSelf || skill.TargetRule == SkillTargetRule.AllyOrSelf)) continue;
                if (!allowSelf && skill.TargetingType == SkillTargetingType.Self) continue;
                if (skill.BaseCastTimeMs >= 500d) return skill;
                if (fallback == null) fallback = skill;
            }
            return fallback;
        }

        /// <summary>
        /// Picks the closest other player entity by Manhattan cell distance; the strict comparison
        /// keeps the earlier entity on ties. From (2,2), entities at (5,2) and (3,4) are both 3
        /// away, so the first one listed wins. Returns false when the caller's own snapshot is
        /// missing or no other player exists.
        /// </summary>
        private bool KeyposeNearestEnemy(EntityId me, out EntitySnapshot best)
        {
            best = default;
            if (!simulationRunner.TryGetEntitySnapshot(me, out var self)) return false;
            bool found = false;
            float bestDistance = float.MaxValue;
            foreach (var e in simulationRunner.AllEntities)
            {
                if (e.Kind != EntityKind.Player || e.Id.Equals(me)) continue;
                int distance = Mathf.Abs(e.CurrentCell.X - self.CurrentCell.X) + Mathf.Abs(e.CurrentCell.Y - self.CurrentCell.Y);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = e;
                    found = true;
                }
            }
            return found;
        }

        private IEnumerator KeyposeShot(string name, WarlockCharacterRigController rig)
        {
            yield return new WaitForEndOfFrame();
            Texture2D tex = ScreenCapture.CaptureScreenshotAsTexture();
            // There is no counter in this name, so shooting the same name twice overwrites the
            // earlier file.
            string path = Path.Combine(_out, $"kpo_{name}.png");
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Destroy(tex);
            // A null rig, as in the crowd shot, still gets a shot, but its log fields show null or
            // "?".
            var controller = rig != null;
            // The direction name is only looked up when the rig's last direction index lies inside
            // the name table.
            string dir = controller && rig.LastResolvedDirection >= 0
                && rig.LastResolvedDirection < RoDirectionalSpriteAnimator.DirectionNames.Length
                ? RoDirectionalSpriteAnimator.DirectionNames[rig.LastResolvedDirection] : "?";
            Debug.Log($"ClosedTestUiCaptureController: KPO {name} class={(controller ? rig.ActiveClassId : null)} skin={(controller ? rig.ActiveSkinId : null)} visual={(controller ? rig.LastVisualState.ToString() : "?")} applied={(controller ? rig.LastAppliedAiState.ToString() : "?")} dir={dir} mounts={controller && rig.MountHandles != null} yaw={UnityEngine.Object.FindFirstObjectByType<CameraRigController>().YawDegrees:0} file={path}");
        }

        /// <summary>
        /// Moving means the render position shifted by more than 0.01 in Manhattan distance since
        /// the previous call. The last position is updated on every successful read, so repeated
        /// calls compare consecutive frames. If the position cannot be read, the result is false
        /// and last is left as it was.
        /// </summary>
        private bool KeyposeIsMoving(EntityId id, ref Vec2 last)
        {
            if (!simulationRunner.TryGetRenderPosition(id, out var p)) return false;
            bool moving = Mathf.Abs(p.X - last.X) + Mathf.Abs(p.Y - last.Y) > 0.01f;
            last = p;
            return moving;
        }

        /// <summary>
        /// Clear means no other roster member's render position lies within Manhattan distance 1.6;
        /// an unreadable own position counts as not clear.
        /// </summary>
        private bool KeyposeIsClear(EntityId id)
        {
            if (!simulationRunner.TryGetRenderPosition(id, out var p)) return false;
            foreach (var m in simulationRunner.Roster)
            {
                if (m.EntityId.Equals(id)) continue;
                if (simulationRunner.TryGetRenderPosition(m.EntityId, out var q)
                    && Mathf.Abs(p.X - q.X) + Mathf.Abs(p.Y - q.Y) < 1.6f) return false;
            }
            return true;
        }

        // Shoots the local body standing and walking, then every remote body standing,
        // walking and in its cast poses, and finally the whole crowd.
        private IEnumerator RunOnlineKeypose()
        {
            yield return WaitReady();
            var cam = FindFirstObjectByType<CameraRigController>();
            var remotes = FindFirstObjectByType<RemotePlayerVisualsController>();
            var localRig = FindFirstObjectByType<WarlockCharacterRigController>();
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 60f, "the 5-player roster");
            yield return WaitUntil(() => hud.CurrentView.Phase == MatchPhase.Round, 120f, "the round");

            EntityId me = simulationRunner.LocalEntityId;
            string myClass = KeyposeClassOf(me);
            Debug.Log($"ClosedTestUiCaptureController: keypose me={me.Value} class={myClass} remotes={remotes != null} camera={cam != null}");
            // The original camera target is kept so it can be restored after the crowd shot.
            Transform originalTarget = cam.target;
            float defaultYaw = cam.YawDegrees;

            // The local body walks to its own slot cell, and the four seconds give it time to
            // arrive before the standing shot.
            simulationRunner.SubmitCommand(new MoveCommand(me, KeyposeSlotCell(KeyposeSlotOf(me), 0f)));
            yield return new WaitForSecondsRealtime(4f);
            cam.ApplyZoom(2f);
            // Prefers a rig with no watched entity, falling back to the rig found before the
            // round.
            localRig = FindLocalRig(localRig);
            yield return KeyposeShot($"{myClass}_local", localRig);

            // The same slot shifted eight cells along X gives a walk target, and the shot one
            // second later catches the body mid-walk.
            simulationRunner.SubmitCommand(new MoveCommand(me, KeyposeSlotCell(KeyposeSlotOf(me), 8f)));
            yield return new WaitForSecondsRealtime(1f);
            yield return KeyposeShot($"{myClass}_local_walk", localRig);
            // Turning the yaw by 180 degrees shoots the same walk from the opposite side.
            cam.SetYawDegrees(defaultYaw + 180f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return KeyposeShot($"{myClass}_local_walk_y180", localRig);
            cam.SetYawDegrees(defaultYaw);

            var others = new List<(EntityId id, string classId)>();
            foreach (var m in simulationRunner.Roster)
            {
                if (!m.EntityId.Equals(me)) others.Add((m.EntityId, m.ClassId));
            }

            // The condition stays false while the remote visuals controller is missing or any
            // remote lacks a rig.
            yield return WaitUntil(() =>
            {
                foreach (var o in others)
                {
                    if (remotes == null || !remotes.TryGetRigController(o.id, out var r) || r == null) return false;
                }
                return true;
            }, 90f, "all four remote bodies");

            foreach (var (id, classId) in others)
            {
                remotes.TryGetRigController(id, out var rig);
                // Each remote body becomes the camera target in turn, with short settle waits
                // before the two standing shots.
                cam.target = rig.transform;
                yield return new WaitForSecondsRealtime(0.8f);
                cam.SetYawDegrees(defaultYaw);
                yield return new WaitForSecondsRealtime(0.3f);
                yield return KeyposeShot($"{classId}_remote_y0", rig);
                cam.SetYawDegrees(defaultYaw + 180f);
                yield return new WaitForSecondsRealtime(0.4f);
                yield return KeyposeShot($"{classId}_remote_y180", rig);
                cam.SetYawDegrees(defaultYaw);

                // The walk search runs for up to 25 seconds of real time. A frame counts only when
                // the body moves, more than 0.3 s have passed, no casting state is applied and no
                // other body is close. The time check skips the first frames, whose comparison
                // starts from the default zero vector. If nothing matches, the walk shot is still
                // taken after the timeout and logged with walk=False.
                var last = default(Vec2);
                bool gotWalk = false;
                float t = 0f;
                while (t < 25f && !gotWalk)
                {
                    yield return null;
                    if (KeyposeIsMoving(id, ref last) && t > 0.3f
                        && rig.LastAppliedAiState == WarlockCastingVisualState.None && KeyposeIsClear(id))
                    {
                        yield return new WaitForSecondsRealtime(0.25f);
                        gotWalk = true;
                    }
                    t += Time.unscaledDeltaTime;
                }
                yield return KeyposeShot($"{classId}_remote_walk", rig);

                bool gotK1 = false;
                bool gotK2 = false;
                // Templar gets a second pass with the camera turned 180 degrees and a _y180 suffix
                // on both file names.
                int passes = classId == "Templar" ? 2 : 1;
                for (int pass = 0; pass < passes; pass++)
                {
                    cam.SetYawDegrees(defaultYaw + pass * 180f);
                    string suffix = pass == 0 ? "" : "_y180";
                    bool k1 = false;
                    bool k2 = false;
                    t = 0f;
                    // Each pass polls for up to 60 seconds. The release pose only counts after a
                    // hold pose was shot, so a release seen first is ignored; the loop stops after
                    // the first release shot.
                    while (t < 60f && !k2)
                    {
                        yield return null;
                        if (!k1 && rig.LastAppliedAiState == WarlockCastingVisualState.CastHold)
                        {
                            yield return KeyposeShot($"{classId}_remote_k1{suffix}", rig);
                            k1 = true;
                        }
                        else if (k1 && rig.LastAppliedAiState == WarlockCastingVisualState.CastRelease)
                        {
                            yield return KeyposeShot($"{classId}_remote_k2{suffix}", rig);
                            k2 = true;
                        }
                        t += Time.unscaledDeltaTime;
                    }
                    // Results are combined across passes, so the log reports a pose as caught if
                    // any pass caught it.
                    gotK1 |= k1;
                    gotK2 |= k2;
                }
                cam.SetYawDegrees(defaultYaw);
                Debug.Log($"ClosedTestUiCaptureController: keypose {classId} walk={gotWalk} k1={gotK1} k2={gotK2}");
            }

            // The crowd target is a new object at the mean position of every remote rig found plus
            // the local rig, or the origin if none exist; two rigs at x 0 and x 4 give x 2.
            Transform crowd = new GameObject("KeyposeCrowdTarget").transform;
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (var (id, _) in others)
            {
                if (remotes.TryGetRigController(id, out var r))
                {
                    sum += r.transform.position;
                    count++;
                }
            }
            if (localRig != null)
            {
                sum += localRig.transform.position;
                count++;
            }
            crowd.position = count > 0 ? sum / count : Vector3.zero;
            cam.target = crowd;
            cam.SetYawDegrees(defaultYaw);
            // The zoom step here is negative, the opposite sign of the step used for the close
            // shots.
            cam.ApplyZoom(-8f);
            yield return new WaitForSecondsRealtime(1f);
            yield return KeyposeShot("crowd", null);
            // The camera returns to the original target from before the run.
            cam.target = originalTarget;
            Debug.Log("ClosedTestUiCaptureController: online-keypose capture finished.");
            Application.Quit();
        }

        private IEnumerator RunOnlineDead()
        {
            yield return WaitReady();
            var cam = FindFirstObjectByType<CameraRigController>();
            var remotes = FindFirstObjectByType<RemotePlayerVisualsController>();
            yield return WaitUntil(() => simulationRunner.Roster.Count >= 5, 60f, "the 5-player roster");

            EntityId me = simulationRunner.LocalEntityId;
            // The default yaw is stored so each dead body can be shot at 0, 90, 180 and 270
            // degrees from it and the yaw reset afterward.
            float defaultYaw = cam.YawDegrees;
            cam.ApplyZoom(2f);
            // Shots are keyed by class id, so a second dead body of an already shot class is
            // skipped.
            var shot = new HashSet<string>();
            float t0 = Time.realtimeSinceStartup;
            // The limits are only checked between full roster sweeps, so one sweep can shoot more
            // than two bodies or run past 300 seconds. Sweeps repeat every half second.
            while (Time.realtimeSinceStartup - t0 < 300f && shot.Count < 2)
            {
                foreach (var m in simulationRunner.Roster)
                {
                    if (m.EntityId.Equals(me) || shot.Contains(m.ClassId)) continue;
                    // A member needs a readable dead snapshot and a rig before it is shot; the
                    // local player is never shot here.
                    if (!simulationRunner.TryGetEntitySnapshot(m.EntityId, out var snap) || !snap.IsDead) continue;
                    if (remotes == null || !remotes.TryGetRigController(m.EntityId, out var rig) || rig == null) continue;

                    Debug.Log($"ClosedTestUiCaptureController: online-dead {m.ClassId} dead after {Time.realtimeSinceStartup - t0:F0}s");
                    cam.target = rig.transform;
                    yield return new WaitForSecondsRealtime(1.2f);
                    for (int k = 0; k < 4; k++)
                    {
                        cam.SetYawDegrees(defaultYaw + k * 90f);
                        yield return new WaitForSecondsRealtime(0.4f);
                        yield return KeyposeShot($"dead_{m.ClassId}_y{k}", rig);
                    }
                    cam.SetYawDegrees(defaultYaw);
                    shot.Add(m.ClassId);
                }
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Debug.Log("ClosedTestUiCaptureController: online-dead finished, dead bodies shot: " + string.Join(",", shot));
            Application.Quit();
        }

        /// <summary>
        /// The first rig found without a watched entity id counts as the local one. The search
        /// order is unsorted, so with several such rigs the choice is not fixed. The hint is
        /// returned when none match.
        /// </summary>
        private WarlockCharacterRigController FindLocalRig(WarlockCharacterRigController hint)
        {
            foreach (var rig in FindObjectsByType<WarlockCharacterRigController>(FindObjectsSortMode.None))
            {
                if (!rig.watchedEntityId.HasValue) return rig;
            }
            return hint;
        }

        private IEnumerator RunFrontendLoop(FrontendController fe, string rightCode, string mode)
        {
            // Any mode other than owner or resume plays the guest role.
            bool owner = mode == "frontend-loop-owner";
            bool resume = mode == "frontend-loop-resume";

            // At loop stage 1 the run only waits to be back in the room with a result banner,
            // shoots it and quits.
            if (s_loopStage == 1)
            {
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 20f, "back in the room");
                yield return WaitUntil(() => fe.Room.LastResult != null && fe.Room.State != null
                    && fe.Room.State.BannerText != null, 10f, "the result banner");
                yield return new WaitForSecondsRealtime(0.8f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[loop:back] banner='{fe.Room.State.BannerText}' startLabel='{fe.Room.State.StartLabel}' room={FrontendSession.Client.Room.Code} status={FrontendSession.Client.Room.Status}");
                yield return FrontendShot(owner ? "owner_back_in_room" : "guest_back_in_room");
                yield return new WaitForSecondsRealtime(3f);
                Debug.Log("ClosedTestUiCaptureController: loop capture finished (back in the room).");
                Application.Quit();
                yield break;
            }

            // The nickname depends on the role, and the test code comes from the caller.
            fe.Title.NicknameField.value = owner ? "Lune" : "Rook";
            fe.Title.TestCodeField.value = rightCode;
            yield return new WaitForSecondsRealtime(0.3f);
            fe.PressConnect();

            // The resume role stops once the client is in the hosted match, leaving the frontend
            // to load the arena.
            if (resume)
            {
                yield return WaitUntil(() => FrontendSession.InHostedMatch, 30f, "resumed into the running match");
                Debug.Log("ClosedTestUiCaptureController: frontend[loop:resume] Connect pressed, the Frontend is loading the arena.");
                yield break;
            }

            yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Lobby, 20f, "lobby screen");
            LobbyClient client = FrontendSession.Client;
            // Owner and guest run in separate processes and share the room code through this file
            // in the output folder.
            string codeFile = Path.Combine(_out, "room-code.txt");

            if (owner)
            {
                fe.PressCreate("Lune's room", true);
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "created room");
                File.WriteAllText(codeFile, client.Room.Code);
                fe.Room.PressClass("Warlock");
                // The owner waits for at least two players and one spectator. Every occupied seat
                // on both teams must also have a non-empty class before settings are sent, a shot
                // is taken and the match is started.
                yield return WaitUntil(() => client.Room != null
                    && RoomScreenModel.PlayerCount(client.Room) >= 2
                    && client.Room.Spectators.Count >= 1
                    && client.Room.TeamA.Concat(client.Room.TeamB).All(m => m == null || m.ClassId.Length > 0),
                    90f, "guest and spectator seated with classes");
                client.OwnerSettings(RoomMap.WardensCross, true, 60);
                yield return new WaitForSecondsRealtime(1f);
                Debug.Log($"ClosedTestUiCaptureController: frontend[loop:room] start enabled={fe.RoomView.StartButton.enabledSelf} players='{fe.RoomView.PlayersText}'");
                yield return FrontendShot("owner_room_ready");
                client.OwnerStart();
            }
            else
            {
                // The guest waits until the file holds at least four characters, then joins with
                // the trimmed code.
                yield return WaitUntil(() => File.Exists(codeFile) && File.ReadAllText(codeFile).Length >= 4, 90f, "the room code");
                fe.PressJoinCode(File.ReadAllText(codeFile).Trim(), false);
                yield return WaitUntil(() => fe.CurrentScreen == FrontendScreen.Room, 10f, "joined");
                fe.Room.PressClass("Arcanist");
                // The guest waits until the room state reports its chosen class back.
                yield return WaitUntil(() => fe.Room.State != null && fe.Room.State.ViewerClassId == "Arcanist", 10f, "guest class");
            }

            // Both roles end here without quitting, because the match then loads over the lobby
            // connection.
            yield return WaitUntil(() => FrontendSession.InHostedMatch, 120f, "the match to start");
            Debug.Log("ClosedTestUiCaptureController: frontend[loop] MatchStarting handled, loading the arena over the lobby connection.");
        }
    }
}
