/*
 * Drives the live simulation through scripted Arcanist skill scenarios and saves screenshots at
 * chosen moments. The Silencing Word capture hides the tuning and prep panels and cycles the prep
 * panel to the Arcanist class. It then walks the player next to the first dummy, has the dummy
 * cast "decoherence" at the player, and has the player answer with "silencingWord", capturing the
 * dummy's cast, the player's mid-cast and the interruption. Each phase attaches a handler to
 * simulationRunner.EventsDrained, waits in unscaled time up to a timeout, detaches it, and
 * captures anyway on timeout. The combo capture dispatches on a --combo argument, sharing one
 * ArcanistComboScope whose recorded moments anchor its Shot calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        /// <summary>
        /// Needs prepPanel, simulationRunner and at least one arena dummy spawn cell; without them
        /// it logs a warning and ends before touching any UI or camera state.
        /// </summary>
        private IEnumerator CaptureArcanistSilencingWordCoverage( string outputDirectory )
        {
            if( prepPanel == null || simulationRunner == null )
            {
                Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistSilencingWord requested but prepPanel/simulationRunner wasn't wired — skipping." );
                yield break;
            }
            if( simulationRunner.Arena == null || simulationRunner.Arena.DummySpawnCells.Count == 0 )
            {
                Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistSilencingWord requested but the arena has no dummySpawnCells — skipping." );
                yield break;
            }

            // The panels are hidden so the screenshots show only the arena. After this point no
            // step ends the coroutine early: every later failure only logs and carries on, so the
            // restore block at the end is reached.
            if( tuningPanel != null )
            {
                if( tuningPanel.PanelRoot != null )
                {
                    tuningPanel.PanelRoot.SetActive( false );
                }
                if( tuningPanel.gridOverlay != null )
                {
                    tuningPanel.gridOverlay.SetActive( false );
                }
            }
            if( prepPanel.PanelRoot != null )
            {
                prepPanel.PanelRoot.SetActive( false );
            }
            cameraRig.ResetToDefault();

            // Cycling is capped at 8 so a class list without "Arcanist" cannot loop forever; if
            // Arcanist is three steps away, DebugCycleClass runs three times and the class check
            // ends the loop.
            const int maxCycles = 8;
            for( int cycles = 0; prepPanel.CurrentClassId != "Arcanist" && cycles < maxCycles; cycles++ )
            {
                prepPanel.DebugCycleClass();
            }
            if( prepPanel.CurrentClassId != "Arcanist" )
            {
                Debug.LogWarning( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord never reached Arcanist within {0} cycles (ended on {1}) — capturing whatever is on screen anyway.", maxCycles, prepPanel.CurrentClassId ) );
            }

            // Waits in unscaled seconds, so a paused or slowed Time.timeScale does not stretch it;
            // every timeout loop below also counts Time.unscaledDeltaTime for the same reason.
            yield return new WaitForSecondsRealtime( 0.3f );

            var localId = World.PlayerEntityId;
            // Only the first dummy spawn cell is used, both as the camera focus point and as the
            // spot the player walks toward.
            Cell targetCell = simulationRunner.Arena.DummySpawnCells[0];
            // FirstOrDefault plus .Id means that if no dummy entity exists, either a
            // default Id is used or a null reference is thrown, depending on whether
            // EntitySnapshot is a struct or a class.
            var dummyId = simulationRunner.Sim.State.Entities.FirstOrDefault( ( EntitySnapshot e ) => e.Kind == EntityKind.EnemyDummy ).Id;

            // The camera target is swapped to a temporary GameObject at the cell centre; the
            // previous target is restored and the object destroyed at the end.
            Transform previousTarget = cameraRig.target;
            GameObject focus = new GameObject( string.Format( "VisualSmoke_Focus_SilencingWord_{0}_{1}", targetCell.X, targetCell.Y ) );
            focus.transform.position = GridWorldMapping.CellCenterToWorld( targetCell, 0f );
            cameraRig.target = focus.transform;
            cameraRig.ResetToDefault();

            // The player is sent to the cell one row below the target (Y - 1). The wait stops once
            // within Chebyshev distance 2, so a player at (5,8) with the target at (5,10) already
            // ends it.
            simulationRunner.SubmitCommand( new MoveCommand( localId, new Cell( targetCell.X, targetCell.Y - 1 ) ) );
            float walked = 0f;
            // The loop also stops if the player snapshot cannot be found; then walked stays under
            // 15 and no warning is logged.
            while( walked < 15f && simulationRunner.TryGetEntitySnapshot( localId, out EntitySnapshot player ) && player.CurrentCell.ChebyshevDistanceTo( targetCell ) > 2 )
            {
                yield return null;
                walked += Time.unscaledDeltaTime;
            }
            if( walked >= 15f )
            {
                Debug.LogWarning( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord: the player never reached the Dummy within {0}s — capturing whatever is on screen anyway.", 15f ) );
            }

            // Infinite SP is switched on for the dummy before it is ordered to cast decoherence at
            // the player.
            simulationRunner.SubmitCommand( new SetInfiniteSpCommand( dummyId, true ) );

            bool dummyCastStarted = false;
            // The handler detaches itself on the first matching event. The unconditional removal
            // after the wait loop covers the timeout path, and removing a handler that is no
            // longer attached does nothing.
            void OnDummyCastEvents( IReadOnlyList<ISimEvent> events )
            {
                for( int i = 0; i < events.Count; i++ )
                {
                    if( events[i] is CastStartedEvent started && started.CasterId == dummyId && started.SkillId == "decoherence" )
                    {
                        dummyCastStarted = true;
                        simulationRunner.EventsDrained -= OnDummyCastEvents;
                        break;
                    }
                }
            }
            // Subscribing before submitting the command ensures a CastStartedEvent drained right
            // after the submit is not missed.
            simulationRunner.EventsDrained += OnDummyCastEvents;
            simulationRunner.SubmitCommand( new CastSkillCommand( dummyId, "decoherence", localId ) );
            float dummyWaited = 0f;
            while( !dummyCastStarted && dummyWaited < 5f )
            {
                yield return null;
                dummyWaited += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= OnDummyCastEvents;
            if( !dummyCastStarted )
            {
                Debug.LogWarning( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord never observed a real CastStartedEvent(\"decoherence\") on the Dummy within {0}s — capturing whatever is on screen anyway.", 5f ) );
            }
            // The capture runs whether or not the cast start was seen, so the file always exists
            // for the run.
            yield return CaptureAfterSettling( Path.Combine( outputDirectory, "smoke_arcanist_silencingword_00_dummy_casting.png" ) );

            // The second phase has the player cast silencingWord at the dummy, which at this point
            // should be mid-way through its decoherence cast.
            bool castStarted = false;
            void OnSilencingWordEvents( IReadOnlyList<ISimEvent> events )
            {
                for( int i = 0; i < events.Count; i++ )
                {
                    if( events[i] is CastStartedEvent started && started.CasterId == localId && started.SkillId == "silencingWord" )
                    {
                        castStarted = true;
                        simulationRunner.EventsDrained -= OnSilencingWordEvents;
                        break;
                    }
                }
            }
            simulationRunner.EventsDrained += OnSilencingWordEvents;
            simulationRunner.SubmitCommand( new CastSkillCommand( localId, "silencingWord", dummyId ) );
            float castWaited = 0f;
            while( !castStarted && castWaited < 6f )
            {
                yield return null;
                castWaited += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= OnSilencingWordEvents;
            if( !castStarted )
            {
                Debug.LogWarning( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord never observed a real CastStartedEvent(\"silencingWord\") within {0}s — capturing whatever is on screen anyway.", 6f ) );
            }
            yield return CaptureAfterSettling( Path.Combine( outputDirectory, "smoke_arcanist_silencingword_01_midcast.png" ) );

            // This phase submits no command; it only waits up to 6 s for the dummy's decoherence
            // to report CastInterruptedEvent.
            bool dummyCastInterrupted = false;
            void OnDummyInterruptEvents( IReadOnlyList<ISimEvent> events )
            {
                for( int i = 0; i < events.Count; i++ )
                {
                    if( events[i] is CastInterruptedEvent interrupted && interrupted.CasterId == dummyId && interrupted.SkillId == "decoherence" )
                    {
                        dummyCastInterrupted = true;
                        simulationRunner.EventsDrained -= OnDummyInterruptEvents;
                        break;
                    }
                }
            }
            simulationRunner.EventsDrained += OnDummyInterruptEvents;
            float interruptWaited = 0f;
            while( !dummyCastInterrupted && interruptWaited < 6f )
            {
                yield return null;
                interruptWaited += Time.unscaledDeltaTime;
            }
            simulationRunner.EventsDrained -= OnDummyInterruptEvents;
            // The flag is logged at info level in both outcomes, so a run's log always records
            // whether the interrupt was seen.
            Debug.Log( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord mid-capture — dummyCastInterrupted={0}.", dummyCastInterrupted ) );
            if( !dummyCastInterrupted )
            {
                Debug.LogWarning( string.Format( "VisualSmokeController: -visualSmokeArcanistSilencingWord never observed a real CastInterruptedEvent(\"decoherence\") on the Dummy within {0}s — capturing whatever is on screen anyway.", 6f ) );
            }
            yield return CaptureAfterSettling( Path.Combine( outputDirectory, "smoke_arcanist_silencingword_02_interrupted.png" ) );

            // Restores the camera target and re-enables the panels hidden at the start.
            cameraRig.target = previousTarget;
            Destroy( focus );
            if( tuningPanel != null )
            {
                if( tuningPanel.PanelRoot != null )
                {
                    tuningPanel.PanelRoot.SetActive( true );
                }
                if( tuningPanel.gridOverlay != null )
                {
                    tuningPanel.gridOverlay.SetActive( true );
                }
            }
            if( prepPanel.PanelRoot != null )
            {
                prepPanel.PanelRoot.SetActive( true );
            }
        }

        /// <summary>
        /// Accepts combos "a", "c" and "d" here; "b" is handed entirely to RunArcanistVfxComboB,
        /// which skips the mana-capture preparation and the scope's event tracking below.
        /// </summary>
        private IEnumerator CaptureArcanistVfxCombo( string outputDirectory )
        {
            ArcanistComboScope run = new ArcanistComboScope();
            run.owner = this;
            run.outputDirectory = outputDirectory;
            run.combo = ArcanistComboArg();
            if( run.combo != "a" && run.combo != "b" && run.combo != "c" && run.combo != "d" )
            {
                Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistVfxCombo needs --combo=a|b|c|d (got " + ( run.combo ?? "none" ) + ") — skipping." );
                yield break;
            }
            if( run.combo == "b" )
            {
                yield return RunArcanistVfxComboB( run.outputDirectory );
                yield break;
            }

            run.state = new ArcanistManaCaptureState();
            // Preparation reports success through state.Ready; if it is not ready the coroutine
            // ends before subscribing any handler.
            yield return ArcanistManaCapturePrepare( "-visualSmokeArcanistVfxCombo", run.state, 4 );
            if( !run.state.Ready )
            {
                yield break;
            }

            run.playerId = World.PlayerEntityId;
            run.targetBoxes = new List<KeyValuePair<string, int[]>>();
            run.casterBoxes = new List<KeyValuePair<string, int[]>>();
            // A value of -1 means "not yet observed"; each branch checks for < 0 before using a
            // time as a Shot anchor.
            run.rootedAt = -1f;
            run.rootedEndAt = -1f;
            run.nullGroundAt = -1f;
            run.decoherenceAt = -1f;
            run.barrierAt = -1f;
            run.truesightAt = -1f;
            run.unearthAt = -1f;
            run.nullGroundStarted = false;
            // One handler stays subscribed for the whole combo and is removed just before the
            // boxes are written.
            simulationRunner.EventsDrained += run.OnEventsDrained;

            // The baseline shots use scaled Time.time as their anchor, taken at 0.1 s and 0.5 s
            // offsets.
            float clearAt = Time.time;
            yield return run.Shot( "clear-p-a", clearAt, 0.1f );
            yield return run.Shot( "clear-p-b", clearAt, 0.5f );

            if( run.combo == "a" )
            {
                // Combo a: Gravity Anchor on the dummy's cell, then up to 6 s for the dummy to be
                // rooted.
                simulationRunner.SubmitCommand( new CastSkillAtCellCommand( run.playerId, "gravityAnchor", run.state.DummyCell ) );
                yield return ArcanistWaitUntil( run.IsDummyRooted, 6f );
                if( run.rootedAt < 0f )
                {
                    Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistVfxCombo combo a: the Dummy was never rooted." );
                }
                else
                {
                    yield return run.Shot( "caught", run.rootedAt, 0.5f );
                }

                // Null Ground targets two columns left of the dummy, so a dummy at (7,4) gives
                // (5,4).
                Cell nullGroundCell = new Cell( run.state.DummyCell.X - 2, run.state.DummyCell.Y );
                // The cast is resubmitted every 0.25 s of real time, at most 12 times (about 3 s),
                // until the scope reports nullGroundStarted.
                for( int attempt = 0; !run.nullGroundStarted && attempt < 12; attempt++ )
                {
                    simulationRunner.SubmitCommand( new CastSkillAtCellCommand( run.playerId, "nullGround", nullGroundCell ) );
                    yield return new WaitForSecondsRealtime( 0.25f );
                }
                yield return ArcanistWaitUntil( run.HasNullGroundLanded, 6f );
                if( run.nullGroundAt < 0f )
                {
                    Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistVfxCombo combo a: Null Ground never landed." );
                }
                else
                {
                    yield return run.Shot( "erase-0.12", run.nullGroundAt, 0.12f );
                    yield return run.Shot( "erase-0.4", run.nullGroundAt, 0.4f );
                }

                yield return ArcanistWaitUntil( run.HasRootedEnded, 6f );
                // Logs the gap between the root ending and Null Ground landing; for example, 12.40
                // and 10.15 log "2.25", and a missing time logs "?".
                Debug.Log( "VisualSmokeController: -visualSmokeArcanistVfxCombo combo a: rooted ended " + ( run.rootedEndAt >= 0f && run.nullGroundAt >= 0f ? ( run.rootedEndAt - run.nullGroundAt ).ToString( "0.00" ) : "?" ) + " s after the Null Ground landed." );
                if( run.rootedEndAt >= 0f )
                {
                    yield return run.Shot( "release", run.rootedEndAt, 0.1f );
                }
            }
            else if( run.combo == "c" )
            {
                // Combo c: overcharge and halo are set on the dummy for 60, then stonePetrifying
                // for 5; petrifiedAt is taken when the commands are submitted.
                foreach( string status in new string[] { "overcharge", "halo" } )
                {
                    simulationRunner.SubmitCommand( new SetStatusCommand( run.state.DummyId, status, 60d ) );
                }
                simulationRunner.SubmitCommand( new SetStatusCommand( run.state.DummyId, "stonePetrifying", 5d ) );
                float petrifiedAt = Time.time;
                yield return run.Shot( "petrifying", petrifiedAt, 0.6f );

                simulationRunner.SubmitCommand( new CastSkillCommand( run.playerId, "decoherence", run.state.DummyId ) );
                // Decoherence must complete within 6 s; if it does not, both crumble shots are
                // skipped and only a warning is logged.
                yield return ArcanistWaitUntil( run.HasDecoherenceCompleted, 6f );
                if( run.decoherenceAt < 0f )
                {
                    Debug.LogWarning( "VisualSmokeController: -visualSmokeArcanistVfxCombo combo c: Decoherence never completed (the Petrifying may have ended first)." );
                }
                else
                {
                    yield return run.Shot( "crumble-0.1", run.decoherenceAt, 0.35f );
                    yield return run.Shot( "crumble-0.4", run.decoherenceAt, 0.65f );
                }
            }
            else
            {
                // Combo d: Barrier, Truesight and Unearth are cast in turn with 3 s real-time
                // gaps. A cast that never lands only skips its own shot, and one summary warning
                // lists which ones landed.
                simulationRunner.SubmitCommand( new CastSkillAtCellCommand( run.playerId, "barrier", new Cell( run.state.DummyCell.X - 2, run.state.DummyCell.Y ) ) );
                yield return ArcanistWaitUntil( run.HasBarrierLanded, 6f );
                if( run.barrierAt >= 0f )
                {
                    yield return run.Shot( "barrier-0.7", run.barrierAt, 0.7f );
                }
                yield return new WaitForSecondsRealtime( 3f );

                simulationRunner.SubmitCommand( new CastSelfSkillCommand( run.playerId, "truesight" ) );
                yield return ArcanistWaitUntil( run.HasTruesightLanded, 8f );
                if( run.truesightAt >= 0f )
                {
                    yield return run.Shot( "truesight-0.4", run.truesightAt, 0.4f );
                }
                yield return new WaitForSecondsRealtime( 3f );

                simulationRunner.SubmitCommand( new CastSkillAtCellCommand( run.playerId, "unearth", run.state.DummyCell ) );
                yield return ArcanistWaitUntil( run.HasUnearthLanded, 8f );
                if( run.unearthAt >= 0f )
                {
                    yield return run.Shot( "unearth-0.7", run.unearthAt, 0.7f );
                }

                if( run.barrierAt < 0f || run.truesightAt < 0f || run.unearthAt < 0f )
                {
                    Debug.LogWarning( string.Format( "VisualSmokeController: {0} combo d: a cast never completed (barrier {1}, truesight {2}, unearth {3}).", "-visualSmokeArcanistVfxCombo", run.barrierAt >= 0f, run.truesightAt >= 0f, run.unearthAt >= 0f ) );
                }
            }

            // Unsubscribing before the write stops further drained events from changing the scope
            // while the boxes are saved.
            simulationRunner.EventsDrained -= run.OnEventsDrained;
            ArcanistWriteBoxes( run.outputDirectory, run.targetBoxes, run.casterBoxes );
            // Waits half a second of real time before the mana capture state is finished.
            yield return new WaitForSecondsRealtime( 0.5f );
            ArcanistManaCaptureFinish( run.state );
        }
    }
}
