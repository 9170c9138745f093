using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The online capture routines (two clients in one match, each running the same flag) whose
    /// only body stood in a left-out piece: .ManaSwapAndNullGroundIterators' and .LaneBComboIterators'
    /// iterators and .AsceticAwakeningIterators' (followed here as plain coroutines over the nested
    /// state classes that hold their fields), .OtherVersion.OnlineCoverage's / .OtherVersion.OnlineSmokes'
    /// Shatter (mapped onto this code base's commands and events), or nowhere (the Warlock
    /// rig, written from its flag and the sibling rig and online routines).
    /// </summary>
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Online Mana Swap: both clients stand two cells apart at OnlineRallyCell; the one whose held
        /// item's class has Mana Swap is the caster (the other Player the target), walks two cells
        /// east of the target, casts Mana Swap through a real click on its cell, and both wait for
        /// the ManaSwapCompletedEvent: 1 shot on each client.
        /// </summary>
        private IEnumerator CaptureArcanistManaSwapOnlineCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeArcanistManaSwapOnline";
            if (simulationRunner == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }

            HideCaptureCovers();
            EntityId localId = default, other = default;
            bool foundOther = false;
            yield return FindOnlinePair(flag, new Cell(OnlineRallyCell.X - 1, OnlineRallyCell.Y), new Cell(OnlineRallyCell.X + 1, OnlineRallyCell.Y), (l, e, f) => { localId = l; other = e; foundOther = f; });
            bool isCaster = simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot own) && HasManaSwapSkillOwnClass(simulationRunner.Classes, own.CurrentHeldItemId);
            Debug.Log($"VisualSmokeController: {flag} this client's own role is {(isCaster ? "the Arcanist CASTER" : "the ally OBSERVER/TARGET")} (localId={localId.Value}).");
            var state = new ManaSwapAllyState { casterId = isCaster ? localId : other, allyId = isCaster ? other : localId };
            if (isCaster && foundOther && simulationRunner.TryGetEntitySnapshot(other, out EntitySnapshot target))
            {
                simulationRunner.SubmitCommand(new MoveCommand(localId, new Cell(target.CurrentCell.X + 2, target.CurrentCell.Y)));
            }
            yield return new WaitForSecondsRealtime(10f);

            // Zoomed fully out so both players stay in frame wherever they stand.
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);
            simulationRunner.EventsDrained += state.WatchSwap;
            if (isCaster && foundOther)
            {
                yield return new WaitForSecondsRealtime(2f);
                if (simulationRunner.TryGetEntitySnapshot(state.allyId, out EntitySnapshot ally))
                {
                    ICommand command = ClickCommandResolver.ResolveSkillCast(simulationRunner.State, localId, "manaSwap", ally.CurrentCell, false, null);
                    if (command != null)
                    {
                        Debug.Log($"VisualSmokeController: {flag} resolved a real click on the ally's own Cell {ally.CurrentCell} into {command.GetType().Name} — submitting.");
                        simulationRunner.SubmitCommand(command);
                    }
                    else
                    {
                        Debug.LogWarning($"VisualSmokeController: {flag} ClickCommandResolver.ResolveSkillCast returned null for the ally's own Cell — nothing to submit.");
                    }
                }
            }

            for (float waited = 0f; !state.swapLanded && waited < 12f; waited += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            simulationRunner.EventsDrained -= state.WatchSwap;
            if (!state.swapLanded)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} never observed a real ManaSwapCompletedEvent within 12s — capturing whatever is on screen anyway.");
            }
            else
            {
                int ownSpAfter = simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot after) ? after.CurrentSp : -1;
                Debug.Log($"VisualSmokeController: {flag} REAL ManaSwapCompletedEvent landed — this client's own role={(isCaster ? "CASTER" : "ALLY")}, own SP after={ownSpAfter}, decoded HasCasterSpAfter={state.hasCasterSpAfterSeen}, HasTargetSpAfter={state.hasTargetSpAfterSeen}.");
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "smoke_arcanist_manaswap_online_00_landed.png"));
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Ascetic Awakening online: both clients stand two cells apart; the lower entity id is the
        /// Ascetic and converges to five spirits (five-before shot), then casts Awakening
        /// (activation shot on the status landing, tint shot 2 s later): 3 shots on each client.
        /// </summary>
        private IEnumerator CaptureAsceticAwakeningOnlineCoverage(string outputDirectory) => CaptureAsceticOnlinePair(outputDirectory, shatter: false);

        /// <summary>
        /// Ascetic Shatter online: both clients stand two cells apart; the higher entity id is the
        /// victim and converges to five spirits (five-before shot), then the lower one casts Spirit
        /// Shatter on it (shatter shot on the Shattered spirits reaching 0, after shot 1.5 s later):
        /// 3 shots on each client.
        /// </summary>
        private IEnumerator CaptureAsceticShatterOnlineCoverage(string outputDirectory) => CaptureAsceticOnlinePair(outputDirectory, shatter: true);

        /// <summary>
        /// The two Ascetic online routines (Awakening, or Shatter when <paramref name="shatter"/>):
        /// the lower entity id acts, the spirits are the caster's in Awakening and the victim's in
        /// Shatter.
        /// </summary>
        private IEnumerator CaptureAsceticOnlinePair(string outputDirectory, bool shatter)
        {
            string flag = shatter ? "-visualSmokeAsceticShatterOnline" : "-visualSmokeAsceticAwakeningOnline";
            string stem = Path.Combine(outputDirectory, shatter ? "smoke_ascetic_shatter_" : "smoke_ascetic_awakening_");
            if (simulationRunner == null)
            {
                yield break;
            }

            HideCaptureCovers();
            // The closed-test UI is hidden for the whole run and shown again on every exit.
            SetClosedTestUiDisplayed(displayed: false);
            EntityId localId = default, enemyId = default;
            bool found = false;
            yield return FindOnlinePair(flag, new Cell(30, 35), new Cell(32, 35), (l, e, f) => { localId = l; enemyId = e; found = f; });
            if (!found)
            {
                SetClosedTestUiDisplayed(displayed: true);
                RestoreCaptureCovers();
                yield break;
            }

            yield return new WaitForSecondsRealtime(8f);
            bool acts = localId.Value < enemyId.Value;
            EntityId holderId = acts != shatter ? localId : enemyId;
            string role = shatter ? (acts ? "SHATTERER" : "VICTIM (holds the spirits)") : (acts ? "CASTER of Awakening" : "ENEMY viewer");
            Debug.Log($"VisualSmokeController: {flag} this client is the {role} localId={localId.Value}.");
            bool landedSeen = false;
            void WatchLanding(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (shatter && simEvent is SkillRejectedEvent rejected && rejected.CasterId.Equals(localId))
                    {
                        Debug.Log($"VisualSmokeController: {flag} rejection {rejected.SkillId} {rejected.Reason}.");
                    }

                    if (!shatter && simEvent is StatusAppliedEvent applied && applied.StatusId == "awakening" && applied.TargetId.Equals(holderId))
                    {
                        landedSeen = true;
                    }

                    if (shatter && simEvent is CounterChangedEvent counter && counter.TargetId.Equals(holderId) && counter.Reason == SpiritChangeReason.Shattered)
                    {
                        landedSeen = true;
                    }
                }
            }

            simulationRunner.EventsDrained += WatchLanding;
            yield return new WaitForSecondsRealtime(2f);
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(3f);
            // Infinite SP is set on both clients; only the spirit holder converges.
            simulationRunner.SubmitCommand(new SetInfiniteSpCommand(localId, true));
            if (localId.Equals(holderId))
            {
                simulationRunner.SubmitCommand(new CastSelfSkillCommand(localId, "spiritConvergence"));
            }
            yield return WaitUntilCondition(() => AsceticSpirits(this, holderId) == 5, 15f);
            Debug.Log($"VisualSmokeController: {flag} snapshot Spirits count={AsceticSpirits(this, holderId)} (wanted 5).");
            yield return new WaitForSecondsRealtime(1f);
            yield return CaptureAfterSettling(stem + "01_five_before.png");

            if (acts)
            {
                simulationRunner.SubmitCommand(shatter ? new CastSkillCommand(localId, "spiritShatter", holderId) : (ICommand)new CastSelfSkillCommand(localId, "awakening"));
            }
            // Shatter needs both: the event alone could be another target's, 0 alone an absent status.
            yield return WaitUntilCondition(() => landedSeen && (!shatter || AsceticSpirits(this, holderId) == 0), 15f);
            yield return null;
            // Taken directly, not through CaptureAfterSettling, to catch the landing frame.
            ScreenCapture.CaptureScreenshot(stem + (shatter ? "02_shattered.png" : "02_activation.png"));
            yield return new WaitForSecondsRealtime(shatter ? 1.5f : 2f);
            Debug.Log(shatter
                ? $"VisualSmokeController: {flag} shattered={landedSeen} victimSpirits={AsceticSpirits(this, holderId)}."
                : $"VisualSmokeController: {flag} snapshot Spirits count={AsceticSpirits(this, holderId)} awakenedInSnapshot={AsceticAwakened(this, holderId)}.");
            yield return CaptureAfterSettling(stem + (shatter ? "03_after.png" : "03_tint.png"));
            if (!shatter)
            {
                yield return new WaitForSecondsRealtime(0.5f);
            }
            simulationRunner.EventsDrained -= WatchLanding;
            SetClosedTestUiDisplayed(displayed: true);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// Late-join caster side: walks to LateGroundEffectsBarrierCell and casts Barrier, walks to
        /// LateGroundEffectsNullGroundCell and casts Null Ground over it, takes the zoomed-out
        /// reference view (1 shot), then recasts Barrier twice, 35 s apart, so a late viewer still
        /// finds live effects.
        /// </summary>
        private IEnumerator CaptureLateGroundEffectsCasterOnlineCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeArcanistLateGroundEffectsCaster";
            if (simulationRunner == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but simulationRunner wasn't wired — skipping.");
                yield break;
            }

            HideCaptureCovers();
            yield return WaitForOnlineConnection(flag, "proceeding anyway");
            var scope = new OwnGroundEffectsContext { owner = this };
            simulationRunner.EventsDrained += scope.TrackOwnSpawns;
            Debug.Log($"VisualSmokeController: ticket 13 caster walking to {LateGroundEffectsBarrierCell} to cast Barrier.");
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, LateGroundEffectsBarrierCell));
            yield return new WaitForSecondsRealtime(14f);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, "barrier", LateGroundEffectsBarrierCell));
            yield return WaitUntilCondition(() => scope.sawBarrierSpawn, 6f);
            Debug.Log(scope.sawBarrierSpawn
                ? $"VisualSmokeController: ticket 13 caster's own Barrier spawned at {LateGroundEffectsBarrierCell}."
                : "VisualSmokeController: ticket 13 caster's own Barrier never spawned within the timeout — continuing anyway.");

            Debug.Log($"VisualSmokeController: ticket 13 caster walking to {LateGroundEffectsNullGroundCell} to cast Null Ground.");
            simulationRunner.SubmitCommand(new MoveCommand(simulationRunner.LocalEntityId, LateGroundEffectsNullGroundCell));
            yield return new WaitForSecondsRealtime(8f);
            simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, "nullGround", LateGroundEffectsNullGroundCell));
            yield return WaitUntilCondition(() => scope.sawNullGroundSpawn, 8f);
            Debug.Log(scope.sawNullGroundSpawn
                ? $"VisualSmokeController: ticket 13 caster's own Null Ground spawned at {LateGroundEffectsNullGroundCell} — this must erode Barrier's own Cell {LateGroundEffectsBarrierCell} server-side now."
                : "VisualSmokeController: ticket 13 caster's own Null Ground never spawned within the timeout — continuing anyway.");
            simulationRunner.EventsDrained -= scope.TrackOwnSpawns;

            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory, "ticket13_caster_reference_view.png"));
            RestoreCaptureCovers();

            Debug.Log("VisualSmokeController: ticket 13 caster now idling (recasting Barrier periodically) so the late-viewer capture has a real window to connect and observe.");
            for (int recast = 1; recast <= 2; recast++)
            {
                yield return new WaitForSecondsRealtime(35f);
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(simulationRunner.LocalEntityId, "barrier", LateGroundEffectsBarrierCell));
                Debug.Log($"VisualSmokeController: ticket 13 caster recast Barrier at {LateGroundEffectsBarrierCell} (recast #{recast}) to keep it alive for the late viewer.");
            }
        }

        /// <summary>
        /// Warlock rig online: both clients stand two cells apart at OnlineRallyCell; the Warlock
        /// (its held item's class) is shot idle, walking, casting Ice Field, frozen and holding the
        /// two-hand staff, each shot on both clients (the local rig on one, the remote rig on the
        /// other), with the Warlock's box per shot in warlock-bbox.json: 5 shots on each client.
        /// </summary>
        private IEnumerator CaptureWarlockRigOnlineCoverage(string outputDirectory)
        {
            const string flag = "-visualSmokeWarlockRigOnline";
            if (simulationRunner == null || cameraRig == null)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but simulationRunner/cameraRig wasn't wired — skipping.");
                yield break;
            }

            HideCaptureCovers();
            EntityId localId = default, enemyId = default;
            bool found = false;
            yield return FindOnlinePair(flag, new Cell(OnlineRallyCell.X - 1, OnlineRallyCell.Y), new Cell(OnlineRallyCell.X + 1, OnlineRallyCell.Y), (l, e, f) => { localId = l; enemyId = e; found = f; });
            if (!found)
            {
                RestoreCaptureCovers();
                yield break;
            }

            yield return new WaitForSecondsRealtime(8f);
            simulationRunner.TryGetEntitySnapshot(localId, out EntitySnapshot own);
            bool isWarlock = ClassKitResolver.ClassIdOfOwn(simulationRunner.Classes, own.CurrentHeldItemId) == "Warlock";
            EntityId warlockId = isWarlock ? localId : enemyId;
            Debug.Log($"VisualSmokeController: {flag} this client {(isWarlock ? "is the WARLOCK (acts)" : "watches the remote WARLOCK")} localId={localId.Value}.");
            var boxes = new List<KeyValuePair<string, int[]>>();
            IEnumerator Shot(string key, bool settle)
            {
                if (settle)
                {
                    yield return null;
                    yield return null;
                }
                LogKeyposeShot(key);
                LogRemoteRigDirections(key);
                if (CantorTryGetScreenBox(warlockId, localId, out int[] box, false))
                {
                    boxes.Add(new KeyValuePair<string, int[]>(key, box));
                }
                ScreenCapture.CaptureScreenshot(Path.Combine(outputDirectory, key + ".png"));
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Zoomed fully out so the watcher keeps the Warlock in frame while it walks and casts.
            cameraRig.ResetToDefault();
            cameraRig.ApplyZoom(-1000f);
            yield return Shot("warlockonline_idle", true);

            simulationRunner.TryGetEntitySnapshot(warlockId, out EntitySnapshot start);
            if (isWarlock)
            {
                simulationRunner.SubmitCommand(new MoveCommand(localId, new Cell(start.CurrentCell.X, start.CurrentCell.Y + 4)));
            }
            yield return WaitUntilCondition(() => simulationRunner.TryGetEntitySnapshot(warlockId, out EntitySnapshot w) && w.IsMoving, 4f);
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("warlockonline_walk", false);
            yield return WaitUntilCondition(() => simulationRunner.TryGetEntitySnapshot(warlockId, out EntitySnapshot w) && !w.IsMoving, 8f);

            bool castStarted = false;
            void WatchCast(IReadOnlyList<ISimEvent> events)
            {
                foreach (ISimEvent simEvent in events)
                {
                    if (simEvent is CastStartedEvent started && started.CasterId.Equals(warlockId))
                    {
                        castStarted = true;
                    }
                }
            }

            simulationRunner.EventsDrained += WatchCast;
            if (isWarlock)
            {
                simulationRunner.SubmitCommand(new SetInfiniteSpCommand(localId, true));
                simulationRunner.SubmitCommand(new CastSkillAtCellCommand(localId, "iceField", new Cell(start.CurrentCell.X, start.CurrentCell.Y + 7)));
            }
            yield return WaitUntilCondition(() => castStarted, 5f);
            simulationRunner.EventsDrained -= WatchCast;
            if (!castStarted)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} no CastStartedEvent for the Warlock's iceField cast within the timeout — capturing whatever is on screen anyway.");
            }
            // The watcher draws the remote rig a snapshot buffer behind the event.
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("warlockonline_cast", false);
            yield return new WaitForSecondsRealtime(3f);

            if (isWarlock)
            {
                simulationRunner.SubmitCommand(new SetFrozenCommand(localId, 5d));
            }
            yield return new WaitForSecondsRealtime(1f);
            yield return Shot("warlockonline_frozen", true);
            if (isWarlock)
            {
                simulationRunner.SubmitCommand(new SetFrozenCommand(localId, 0d));
            }
            yield return new WaitForSecondsRealtime(1f);

            // A death in the round ends it and respawns everyone at once, so the last beat is the
            // held-item switch the remote body shows too.
            if (isWarlock)
            {
                simulationRunner.SubmitCommand(new SwitchHeldItemCommand(localId, "twoHandStaff"));
            }
            yield return WaitUntilCondition(() => simulationRunner.TryGetEntitySnapshot(warlockId, out EntitySnapshot w) && w.CurrentHeldItemId == "twoHandStaff", 5f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("warlockonline_set_two_hand", true);
            CantorWriteBoxFile(outputDirectory, "warlock-bbox.json", boxes);
            RestoreCaptureCovers();
        }

        /// <summary>
        /// A networked runner waits, up to 10 s of game time, for the connection; a timeout only
        /// logs (with <paramref name="onTimeout"/>).
        /// </summary>
        private IEnumerator WaitForOnlineConnection(string flag, string onTimeout)
        {
            for (float waited = 0f; simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected) && waited < 10f; waited += Time.deltaTime)
            {
                yield return null;
            }
            if (simulationRunner.IsNetworked && (simulationRunner.Network == null || !simulationRunner.Network.IsConnected))
            {
                Debug.LogWarning($"VisualSmokeController: {flag} requested but the connection never came up within the timeout — {onTimeout}.");
            }
        }

        /// <summary>The first Player that isn't <paramref name="localId"/>.</summary>
        private bool TryFindOtherPlayer(EntityId localId, out EntityId other)
        {
            foreach (EntitySnapshot entity in simulationRunner.State.Entities)
            {
                if (entity.Kind == EntityKind.Player && !entity.Id.Equals(localId))
                {
                    other = entity.Id;
                    return true;
                }
            }
            other = default;
            return false;
        }

        /// <summary>
        /// The online pair's opening, as the Ascetic online routines have it: waits for the
        /// connection and (up to 5 s) the local snapshot, walks Team A to <paramref name="teamACell"/>
        /// and the other team to <paramref name="teamBCell"/>, looks (up to 60 s) for the other Player
        /// and waits (up to 30 s) until both stand on their cells; hands the local id, the other id
        /// and whether it was found to <paramref name="onFound"/>.
        /// </summary>
        private IEnumerator FindOnlinePair(string flag, Cell teamACell, Cell teamBCell, Action<EntityId, EntityId, bool> onFound)
        {
            yield return WaitForOnlineConnection(flag, "proceeding anyway");
            EntitySnapshot local = default;
            for (float waited = 0f; !simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out local) && waited < 5f; waited += Time.deltaTime)
            {
                yield return null;
            }
            EntityId localId = simulationRunner.LocalEntityId;
            simulationRunner.SubmitCommand(new MoveCommand(localId, local.Team == Team.A ? teamACell : teamBCell));
            EntityId other = default;
            bool found = false;
            for (float waited = 0f; !(found = TryFindOtherPlayer(localId, out other)) && waited < 60f; waited += Time.unscaledDeltaTime)
            {
                yield return null;
            }
            if (!found)
            {
                Debug.LogWarning($"VisualSmokeController: {flag} found no second Player.");
            }
            else
            {
                // Both stand on their cells only once the other client's routine runs too, so the
                // two clients' timed steps start together.
                bool Standing(EntityId id) => simulationRunner.TryGetEntitySnapshot(id, out EntitySnapshot e) && !e.IsMoving
                    && e.CurrentCell.Equals(e.Team == Team.A ? teamACell : teamBCell);
                yield return WaitUntilCondition(() => Standing(localId) && Standing(other), 30f);
            }
            onFound(localId, other, found);
        }
    }
}
