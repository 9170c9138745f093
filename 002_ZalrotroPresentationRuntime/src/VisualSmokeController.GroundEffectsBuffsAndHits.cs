using System.Collections;
using System.IO;
using Zalrotro.Presentation.Runtime.Vfx;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    public sealed partial class VisualSmokeController : MonoBehaviour
    {
        // KNOWN COST: grows by a header capture + one more '-batchmode' relaunch per new
        // coverage mode added.
        private IEnumerator CaptureGroundEffectsCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGroundEffects requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            // Poll for up to 5 seconds of scaled frame time for the gallery to report ready. Each
            // frame subtracts Time.deltaTime, so at 60 fps the loop runs about 300 frames before
            // giving up.
            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            // A timeout does not abort the mode. The shots are still taken so the run yields a
            // file set, and the warning marks them as possibly blank.
            if (!vfxGallery.IsReady)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeGroundEffects requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            }

            // Give the gallery one extra frame after IsReady before the camera and the first
            // fixture are staged.
            yield return null;

            // Keep the rig's current target so it can be handed back at the end. Every capture
            // mode retargets the same cameraRig.
            Transform originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_GroundEffectsFocus");
            // Put the focus object on the gallery cell's center. The height comes from the terrain
            // sample when a simulation runner is present, and is 0 otherwise, so the camera frames
            // the cell's real surface.
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            // Retarget before ResetToDefault so the default framing is computed around the gallery
            // cell and not the previous target.
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            // Every shot starts from the own-team view with no taint correction. Later enemy-view
            // shots switch this and always switch it back before going on.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);

            // --- A: the ground zones (fixtures, bare VFX — no ambient bed yet; that's B) ---
            yield return CaptureGroundFixtureBothArtSets("nullGround", "00_nullground", outputDirectory);
            // Each fixture call leaves the disc expired, so the next fixture starts from its rest
            // state.
            yield return CaptureGroundFixtureBothArtSets("mudsnare", "01_mudsnare", outputDirectory);
            yield return CaptureGroundFixtureBothArtSets("barrier", "02_barrier", outputDirectory);
            yield return CaptureGroundFixtureBothArtSets("windwall", "03_windwall", outputDirectory);

            // --- A: the Songs (StatusApplied/StatusEnded harness, not a ground zone) ---
            yield return CaptureSongAuraBothArtSets("canticle", "04_canticle", outputDirectory);
            // The song helper ends its status itself, so the auras do not carry over into the
            // oneshot shots below.
            yield return CaptureSongAuraBothArtSets("requiem", "05_requiem", outputDirectory);

            // --- A: two oneshot VFX (single art set — no visible Ro beat controls a headerless
            //     compositor/particle effect) ---
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);

            // Only RoOriginal is active from here on. The two helpers above leave the art set on
            // Redrawn, which is why it is reset just before this.
            vfxGallery.SelectSkill("unearth");
            vfxGallery.FireGroundSpawn();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_06_unearth_burst.png"));

            vfxGallery.SelectSkill("starfall");
            vfxGallery.FireGroundSpawn();
            // The meteor shadow is fired after the ground spawn and is captured before the impact,
            // so 07a and 07b show the two beats in order.
            vfxGallery.FireMeteorShadow();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_07a_starfall_shadow.png"));
            // The impact is fired on the same spawn without a reset, so the splash frame still has
            // whatever the shadow left behind.
            vfxGallery.FireMeteorImpact();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_07b_starfall_splash.png"));
            // Reset after each one-shot block so leftover particles do not leak into the next
            // skill's frame.
            yield return ResetAndWait();

            // --- A: truesight's one-shot route (a timed pulse — its bed is not this capture) ---
            vfxGallery.SelectSkill("truesight");
            // Truesight goes through the cast-start route and not FireGroundSpawn. Its pulse is
            // timed from the cast itself.
            vfxGallery.FireCastStart();
            // The pulse is short and fixed (VfxGalleryController.TruesightPulseSeconds) —
            // sample it mid-pulse, just after it fully expands, before RestoreGroundRestState().
            yield return new WaitForSecondsRealtime(0.25f);
            // The 0.25 s wait is in realtime, so time scaling cannot move the sample out of the
            // pulse.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_08_truesight_pulse.png"));
            yield return ResetAndWait();

            // Unweave runs its burst on its own here, before the overlap scenarios reuse it.
            vfxGallery.SelectSkill("unweave");
            vfxGallery.FireGroundSpawn();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_09_unweave_burst.png"));
            yield return ResetAndWait();

            // --- C: overlap/erosion interaction shots (each FireOverlapDemo* accumulates;
            //     ClearGroundOverlapDemo() resets the set between scenarios) ---
            vfxGallery.ClearGroundOverlapDemo();

            // Blizzard goes down first as the base layer. Each scenario below erodes it further.
            vfxGallery.FireOverlapDemoBlizzard();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_10_overlap_blizzard.png"));

            // the caster's own Null Ground lands in the same cell —
            // Blizzard's art visibly erodes away in the overlap.
            vfxGallery.FireOverlapDemoNullGroundMine();
            // Each overlap shot adds to the previous ones without clearing, so 11 shows Blizzard
            // plus the caster's Null Ground together.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_11_overlap_nullground_erodes_blizzard.png"));

            // an enemy's Null Ground instead — theirs is pinned to render at half strength
            // (see vfxSpec.groundEffects[nullGround].opponentStrengthFactor in sim-combat.md).
            vfxGallery.FireOverlapDemoNullGroundEnemy();
            // Frame 12 builds on 11's state and adds the enemy Null Ground on top.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_12_overlap_enemy_nullground_partial_erosion.png"));

            // Unweave's liberate lands on the same Blizzard cell — a visible patch of untouched
            // ground surviving both Null Grounds.
            vfxGallery.FireOverlapDemoUnweave();
            // outlive Unweave's own timed burst (its particle-system TTL (~0.6s) plus the
            // controller's HOLE_SECONDS window) before sampling — this frame checks the
            // settled hole itself, not the burst's own arrival.
            yield return new WaitForSecondsRealtime(1f);
            // Sampled about 1 s after the liberate, so this frame shows the lasting hole and not
            // the burst arriving.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_13_overlap_unweave_hole.png"));

            // Clear the accumulated overlap set explicitly. ResetAndWait follows, but the demo set
            // is cleared through its own call.
            vfxGallery.ClearGroundOverlapDemo();
            yield return ResetAndWait();

            // --- A implicit rim: viewer-mode flip ---
            vfxGallery.SelectSkill("nullGround");
            // Back to RoOriginal before the viewer-mode flip below.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            // Null Ground is spawned while the view is still own-team. The view flips only after
            // the spawn, so the rim change is caused by the viewer flip alone.
            vfxGallery.FireGroundSpawn();
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: true, spectator: false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_groundeffects_14_nullground_enemyview_theirs_rim.png"));
            // Go back to own-team view before expiring, so the next mode inherits the default
            // viewer.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);

            // Expire the disc and give the camera back to its original target before the focus
            // object is destroyed. Destroying it first would leave the rig pointing at a dead
            // transform.
            vfxGallery.FireGroundExpire();
            cameraRig.target = originalTarget;
            Object.Destroy(focusGo);
        }

        // Mirrors CaptureBothArtSets's own RO Original/Redrawn pairing, but for an authored
        // ground-effect fixture instead of a lifecycle replay: one Spawn, captured under
        // each art set in turn.
        private IEnumerator CaptureGroundFixtureBothArtSets(
            string skillId, string shotSuffix, string outputDirectory)
        {
            // The skill is selected once and a single spawn serves both art sets. The Redrawn
            // frame below re-renders the same live disc instead of spawning again.
            vfxGallery.SelectSkill(skillId);

            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.FireGroundSpawn();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_groundeffects_{shotSuffix}_ro_original.png"));

            // The art set is switched with no new spawn, so both files show one instance and can
            // be compared directly.
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_groundeffects_{shotSuffix}_redrawn.png"));

            // Restore the disc's transform/visibility/marker for the next scenario (see
            // ObjectLifetimeBeatController's own restore-state doc).
            vfxGallery.FireGroundExpire();
        }

        // Song's own StatusApplied/StatusEnded harness (see CaptureBothArtSets's own doc for
        // the same SetSettleTime-driven hold rationale) —
        // CaptureGroundEffectsCoverage captures their baseline presentation alone; the Song
        // interaction/Truesight grammar is what this adds.
        private IEnumerator CaptureSongAuraBothArtSets(
            string statusId, string shotSuffix, string outputDirectory)
        {
            // The art set is set before the skill is selected, so the status applies under
            // RoOriginal first. The helper leaves the set on Redrawn.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.SelectSkill(statusId);
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_groundeffects_{shotSuffix}_ro_original.png"));
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_groundeffects_{shotSuffix}_redrawn.png"));
            // End the status so the aura does not stay on into the next song or oneshot.
            vfxGallery.FireStatusEnded();
        }

        // KNOWN COST: grows by a header capture + one more '-batchmode' relaunch per new
        // coverage mode added.
        private IEnumerator CaptureBuffsCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBuffs requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            // Wait for the real VFX sheet to finish loading (see CaptureRoyalGuardCoverage's own
            // identical wait for the full rationale) — without it the first Select/Applied fires
            // against an uninitialized VFX system and captures a blank frame.
            float timeoutSeconds = 5f;
            // The same 5-second ready poll as the other modes. If it times out, the captures still
            // run.
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            if (!vfxGallery.IsReady)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeBuffs requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            }

            Transform originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_BuffsFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);

            // --- Every SheenVfx-mapped buff, applied ---
            int index = 1;
            // Each buff gets its own reset. The index starts at 1 and is zero-padded, giving names
            // such as smoke_buffs_01_x_applied.png. The fixed names from 06 on assume SheenBuffIds
            // has at most five entries, because otherwise the numbers would clash.
            foreach (string buffId in SheenBuffIds)
            {
                yield return ResetAndWait();
                vfxGallery.SelectSkill(buffId);
                vfxGallery.FireStatusApplied();
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_buffs_{index:00}_{buffId}_applied.png"));
                index++;
            }

            yield return ResetAndWait();
            vfxGallery.SelectSkill("sanctifiedShield");
            vfxGallery.FireStatusApplied();
            // The art set is switched after the status applies, so the Redrawn frame re-renders an
            // instance applied under RoOriginal. It is restored right away for the shots that
            // follow.
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_06_sanctifiedShield_redrawn.png"));
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);

            yield return ResetAndWait();
            vfxGallery.SelectSkill("awakening");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_07_awakening_applied.png"));

            yield return ResetAndWait();
            vfxGallery.SelectSkill("berserk");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_08_berserk_applied.png"));

            // --- Cover both-ends link, viewer-flip check ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("cover");
            // CoverLinkAnchorPosition anchors this end at the placeholder self's cell — see
            // VfxGalleryController's own doc for why legacy bindingSide's strict "Self" never
            // matched a real send's own peer-relative "Caster".
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_09_cover_link_myteam.png"));

            // Same live link, re-rendered from the enemy view with no reapply, so 09 and 10 differ
            // only by viewer.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: true, spectator: false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_10_cover_link_enemyview.png"));
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);

            vfxGallery.FireStatusEnded();

            // --- Spirits stack counter ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("spirits");
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_11_spirits_count1.png"));

            // Two more applies bring the live count from 1 to 3. Two after that bring it to 5.
            vfxGallery.FireStatusApplied();
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_12_spirits_count3.png"));

            vfxGallery.FireStatusApplied();
            vfxGallery.FireStatusApplied();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_13_spirits_count5.png"));

            vfxGallery.FireStatusEnded();
            vfxGallery.FireStatusEnded();
            vfxGallery.FireStatusEnded();
            // Two instances are still live here (Applied x5, Ended x3) — grab the stack-2 frame,
            // then clear the remainder before SelectCaster below (see FireStatusEnded's own
            // active-caster-plays-the-cast-beat rule).
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_14_spirits_count2.png"));
            // Two more ends take the count from 2 to 0, so no Spirits instance is still live when
            // the buff-bar block selects the caster.
            vfxGallery.FireStatusEnded();
            vfxGallery.FireStatusEnded();

            // --- Buff bar: selecting the caster shows the active-buff bar,
            //     with bar column 0 mirroring the Sheen card (same sprite/frame). ---
            // Deselect first so this begins from a known unselected baseline rather than
            // inheriting whatever selection state an earlier coverage mode left behind.
            yield return ResetAndWait();
            // The caster is selected only after Halo applies, so the bar opens with the buff
            // already in it.
            vfxGallery.DeselectCaster();
            vfxGallery.SelectSkill("halo");
            vfxGallery.FireStatusApplied();
            vfxGallery.SelectCaster();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_15_buffbar_selected.png"));

            // Deselecting with the buff still live shows that the bar hides on deselect and not
            // because the buff ended.
            vfxGallery.DeselectCaster();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_16_buffbar_deselected.png"));

            vfxGallery.FireStatusEnded();

            // --- Buff bar column stacking: distinct buffs accumulate up
            //     to the 5-column cap WITHOUT evicting the existing column-0 Sheen card (see
            //     VfxGalleryController.FireBuffBarStackDemo and presentation-vfx.json's
            //     seOverrides[effectstate_sheen]). ---
            yield return ResetAndWait();
            vfxGallery.FireBuffBarStackDemo();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_17_buffbar_5stack.png"));
            // The stack demo has its own clear, and the caster is deselected so the Sanctified
            // Shield check below starts unselected.
            vfxGallery.ClearBuffBarStackDemo();
            vfxGallery.DeselectCaster();

            // --- Sanctified Shield art spec (bindingSide: Caster, two aligned clips): placed on
            //     the CASTER's cell (the caster itself being the cell placed), viewer flip shows
            //     it staying on its own cell regardless of viewer. ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("sanctifiedShield");
            vfxGallery.FireStatusApplied();
            // The viewer flips after applying, so the shield should stay on the caster's cell in
            // the enemy-view frame.
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: true, spectator: false);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                "smoke_buffs_18_sanctifiedShield_enemyview.png"));
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);
            vfxGallery.FireStatusEnded();

            // Restore the camera target before destroying the focus object.
            cameraRig.target = originalTarget;
            Object.Destroy(focusGo);
        }

        // KNOWN COST: grows by a header capture + one more '-batchmode' relaunch per new
        // coverage mode added.
        private IEnumerator CaptureHitsCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHits requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            float timeoutSeconds = 5f;
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            if (!vfxGallery.IsReady)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeHits requested but the VFX sheet never finished loading within the timeout — capturing whatever is on screen anyway.");
            }

            Transform originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_HitsFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            vfxGallery.SetViewerModeForSmokeCapture(enemyTeam: false, spectator: false);

            int index = 1;

            // --- The already-verified authored stand-ins, re-rendered through the same
            //     timed cast-circle + impact-arrival lifecycle. ---
            // Sample each skill's FX at its own authored arrival beat
            // (VfxHitVisibility.PeakDelaySecondsFor), not the bare apply/cast anchor — Flash and
            // Decoherence have no authored approaching or melt bed, so sampling at the cast
            // start captured a perfectly blank frame before this fix.
            foreach (string skillId in new[]
            {
                "heal",
                "deliverance",
                "nirvanasJudgment",
                "sweepingBlow",
                "divineHaste",
                "halo",
                "blessedArms",
                "quickeningRite",
            })
            {
                // Each skill starts from a reset gallery. The wait after the cast uses scaled time
                // and comes from the skill's own peak delay, so the frame lands on its arrival.
                yield return ResetAndWait();
                vfxGallery.SelectSkill(skillId);
                vfxGallery.FireCastStart();
                vfxGallery.FireCastEnd();
                yield return new WaitForSeconds(VfxHitVisibility.PeakDelaySecondsFor(skillId));
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_hits_{index:00}_{skillId}.png"));
                index++;
            }

            // --- Nirvana's Judgment Redrawn: the frame-by-frame gesture
            //     art (gesture_f000001.png..gesture_f000528.png at bundle.source.sidecar/0/) in
            //     place of the horizontal fan-out strip, driven off the same castStart/castEnd
            //     lifecycle — the RO Original hold capture right below stays as the diff partner. ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("nirvanasJudgment");
            // Switch to Redrawn before casting so the whole lifecycle plays under that art set,
            // then switch back once it is captured.
            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return new WaitForSeconds(VfxHitVisibility.PeakDelaySecondsFor("nirvanasJudgment"));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_nirvanasJudgment_redrawn.png"));
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            index++;

            // --- Nirvana's Judgment-vs-Heal confusion check (the
            //     "distinct enough to not be mistaken for healing" verification): two units casting
            //     both spells on opposite cells lets a single capture show LoS-legibility too —
            //     Heal's effect on one unit and Nirvana's burst+strip on the other must be
            //     immediately distinguishable at a glance. ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("nirvanasJudgment");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return new WaitForSeconds(
                VfxHitVisibility.PeakDelaySecondsFor("nirvanasJudgment"));
            // Heal is cast while Nirvana's Judgment is still at its peak, with no reset between
            // them, so one frame holds both effects.
            vfxGallery.SelectSkill("heal");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_nirvanasJudgment_vs_heal_peak.png"));
            index++;

            // --- Beat grammars: c22 arrival/dissolve (Frostlock/Decoherence)
            //     vs c23 broken-lock+removal-burst (Silencing Word). For the two arrival/dissolve
            //     beats, deliberately samples at the BASS inflection (spinCycles apex — half of
            //     bundle.vfxSpec.groundspawn.lifetimeSeconds, i.e. the first descent's own
            //     bottom, as close to touchdown as this format samples) rather than the generic
            //     apply/hit anchors every earlier capture in this coverage uses: the cast lands
            //     mid-descent by design (c22's own dropHeightMeters) and is only at its apex near
            //     touchdown, so this format's own 0 anchors — or even Godot's own new end-of-
            //     lifetime dissolve, measured alone — both left a motionless parked prop rather
            //     than the spinning drop-and-land that is actually required. ---
            float halfTravel = 0.2f;  // IceFieldRuntimeVfxFormat's default (0.4s) / 2
            // The first pass over these skills samples at a fixed 0.2 s after the cast ends, in
            // the middle of the flight.
            foreach (string skillId in new[]
            {
                "frostlock", "decoherence", "silencingWord", "manaBurn",
                "fossilize", "trashTalk", "spiritShatter",
            })
            {
                yield return ResetAndWait();
                vfxGallery.SelectSkill(skillId);
                vfxGallery.FireCastStart();
                vfxGallery.FireCastEnd();
                yield return new WaitForSeconds(halfTravel);
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_hits_{index:00}_{skillId}_midflight.png"));
                index++;
            }

            // Re-verify Flash/Decoherence's own authored arrival beat post c22: still the
            // same peak separation A/B as before (EffectState-rgb.json rootTranslation's
            // lock-prop-cf hold gives Decoherence the same ~20-frame ease-in as Flash, and
            // Trash Talk's own pre-authored approaching-grammar follow-up showed the arrival
            // difference closes almost completely by the Frostlock lock beat's own hold) —
            // these must still be visibly distinguishable at the arrival beat proper
            // (RO apply anchor + the Godot translate/rotate timeline's own completion), not
            // only mid-flight.
            foreach (string skillId in new[]
            {
                "frostlock", "decoherence", "silencingWord", "manaBurn",
                "fossilize", "trashTalk", "spiritShatter",
            })
            {
                // The second pass over the same skills waits 0.4 s plus each skill's peak delay.
                // With a 0.3 s delay, that is 0.7 s, well after the 0.2 s mid-flight sample.
                yield return ResetAndWait();
                vfxGallery.SelectSkill(skillId);
                vfxGallery.FireCastStart();
                vfxGallery.FireCastEnd();
                yield return new WaitForSeconds(
                    0.4f + VfxHitVisibility.PeakDelaySecondsFor(skillId));
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_hits_{index:00}_{skillId}_arrival.png"));
                index++;
            }

            // --- New feedback-status effects (not in the redrawable
            //     ability set): Weight of Sin waits out its authored peak delay, Mana Swap is
            //     captured straight off the cast. ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("weightOfSin");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return new WaitForSeconds(VfxHitVisibility.PeakDelaySecondsFor("weightOfSin"));
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_weightOfSin.png"));
            index++;

            yield return ResetAndWait();
            vfxGallery.SelectSkill("manaSwap");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            // Mana Swap is captured with no peak wait. CaptureAfterSettling's own settle time is
            // the only delay.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_manaSwap.png"));
            index++;

            // --- New interrupt feedback (the spell-lost text already ships here —
            //     no Godot-format interrupt card existed before to
            //     iterate) ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("flash");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_flash.png"));
            index++;

            // --- Stacking-aura-count grammar: Spirits' own 3-stage mirror lights
            //     two new orbiter positions per gained stack (2 → 4 → 6 → 8), not the generic
            //     1:1 aura-per-stack a count-aware cast (e.g. Hallelujah's between-count
            //     grammar) uses. geff_star_07:offset[1-5]'s own per-stage starmine BASE
            //     gating (each stage's own 3 orbiter offsets only become renderable at or above
            //     that stage's own minimum count) is verified separately below, not just the
            //     final stage's gain count — see also bundle.vfxSpec.activeEffects[0] (spirits'
            //     own 3-stage-2-to-count curve). ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("gatherSpirit");
            // Three casts are chained with no yield or reset between them, so all three land in
            // one frame and the count reaches 3 before the capture.
            for (int i = 0; i < 3; i++)
            {
                vfxGallery.FireCastStart();
                vfxGallery.FireCastEnd();
            }

            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_gatherSpirit_count3.png"));
            index++;

            // --- Seed of Life/Spirit Convergence seed-then-mass grammar — the
            //     authored +4-per-cast ceiling's own full +20 arrival fits the count=5
            //     cosmeticCasterAuraLoop ceiling exactly. count is reused as the live
            //     accumulated-base counter between casts, so this coverage owns it
            //     exclusively (resets to 0 at entry). ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("spiritConvergence");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_spiritConvergence_count5.png"));
            index++;

            // --- Spirit Shatter: one skill, two directly-observable count outcomes on
            //     the same cast-then-impact beat — three feed values reach each demonstrated
            //     outcome: count=2 holds both seeds through the cast beat and drops both back
            //     toward (but never below — presentation-vfx.json's casterAuraArchetype) their
            //     own single-seed base on impact (seeds stay rendered, offset back to seedFloor
            //     — lock-spirit-cf's own single-seed frame is built to hold exactly this);
            //     count=10 bursts a full 6-particle ring on the same impact beat. Fewer than
            //     both feed values is the "shatter reliably capped" guard this coverage
            //     asserts against. Count reuses the same accumulated-base contract again —
            //     this coverage owns count exclusively from here on (resets to 0 at entry,
            //     matching spiritConvergence's own reset above). ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("spiritShatter");
            vfxGallery.FireCastStart();
            vfxGallery.FireCastEnd();
            // The impact beat (actionFeedback's own 7/15-frame burst, presentation-vfx.json's
            // skillEffects[...spiritShatter.starVictimDamage]) lands well after FireCastEnd, not
            // inside CaptureAfterSettling's default PresetSampleSecondsFor window – wait first.
            yield return new WaitForSeconds(0.5f);
            // Wait 0.5 s, because the impact beat lands after the cast ends and outside the
            // default sample window.
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_spiritShatter.png"));
            index++;

            // --- Third ceiling sub-case — handled transient-integrity here
            //     (above) rather than deferred:
            //     two swaps propagate into the coverage's own sample sets. ---
            yield return ResetAndWait();
            // Two swaps are fired with no reset between them, so the second frame shows the state
            // left by the first.
            vfxGallery.FireHeldItemSwap();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_heldItemSwap_1.png"));
            index++;

            vfxGallery.FireHeldItemSwap();
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_heldItemSwap_2.png"));
            index++;

            // --- Defensive-tell flash-panels, in isolation —
            //     ActionReaction (damage/missed) isn't paired with these two
            //     enemy-attack-origin actions in this coverage at all, so only the new
            //     channel's own clip is visible (no double-hit expansion/underflash panel
            //     stacking the skillId-keyed sub-flash would have folded in). ---
            yield return ResetAndWait();
            vfxGallery.SelectSkill("shieldBlock");
            // The defensive reaction is fired alone, without a cast. The 0.2 s wait puts the frame
            // inside the flash.
            vfxGallery.FireDefensiveReaction();
            yield return new WaitForSeconds(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_shieldBlock_flash.png"));
            index++;

            yield return ResetAndWait();
            vfxGallery.SelectSkill("parry");
            vfxGallery.FireDefensiveReaction();
            yield return new WaitForSeconds(0.2f);
            yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                $"smoke_hits_{index:00}_parry_flash.png"));

            cameraRig.target = originalTarget;
            UnityEngine.Object.Destroy(focusGo);
        }

        /// <summary>
        /// Shared reset between scenarios. The extra frame lets the reset visuals take effect
        /// before the next Select or Fire call.
        /// </summary>
        private IEnumerator ResetAndWait()
        {
            // Reset rather than destroy — see VfxGalleryController.ResetGalleryVisuals's own
            // doc for the VfxInstanceRunner-accumulation crash this avoids.
            vfxGallery.ResetGalleryVisuals();
            // One frame is enough here. Callers that need longer holds add their own waits after
            // this.
            yield return null;
        }

        private IEnumerator CaptureFreezeRedrawnCoverage(string outputDirectory)
        {
            // This mode only flips the art set and delegates the rest, so it checks tuningPanel
            // and not vfxGallery.
            if (tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFreezeRedrawn requested but tuningPanel wasn't wired — skipping.");
                yield break;
            }

            tuningPanel.SetArtSet(VfxArtSet.Redrawn);
            yield return CaptureFreezeCoverage(outputDirectory, "_redrawn");
            // Return to RoOriginal so later modes start from the default art set.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
        }

        // The gallery-
        // driven twin of CaptureFreezeCoverage's own TestFacingFreezeController-driven path —
        // drives a real recurring-blizzard footprint plus
        // a real frostlock cast, then a real targeted Frozen (StatusApplied/StatusEnded replay,
        // same as the sanctifiedShield/buff coverage above) rather than hand-positioned
        // footprints around a second unit, and captures each beat (cast fields, freeze
        // landing, mid-channel hold, lock break) per art set.
        private IEnumerator CaptureFrozenMergeCoverage(string outputDirectory)
        {
            if (vfxGallery == null || tuningPanel == null)
            {
                Debug.LogWarning("VisualSmokeController: -visualSmokeFrozenMerge requested but vfxGallery/tuningPanel wasn't wired — skipping.");
                yield break;
            }

            // Wait for the real sprite atlas to load rather than capturing unconditionally
            // (see CaptureRoyalGuardCoverage's own identical wait for the full rationale).
            float timeoutSeconds = 5f;
            // Unlike the other modes, a timeout here is not logged. Capture goes ahead silently.
            while (!vfxGallery.IsReady && timeoutSeconds > 0f)
            {
                timeoutSeconds -= Time.deltaTime;
                yield return null;
            }

            Transform originalTarget = cameraRig.target;
            var focusGo = new GameObject("VisualSmoke_FrozenMergeFocus");
            focusGo.transform.position = GridWorldMapping.CellCenterToWorld(
                vfxGallery.GalleryCell,
                vfxGallery.realSimulationRunner != null
                    ? vfxGallery.realSimulationRunner.SampleTerrainHeight(vfxGallery.GalleryCell)
                    : 0f);
            cameraRig.target = focusGo.transform;
            cameraRig.ResetToDefault();
            tuningPanel.SelectVfxTab();

            var artSets = new[]
            {
                (VfxArtSet.RoOriginal, "rooriginal"),
                (VfxArtSet.Redrawn, "redrawn"),
            };

            // The five beats below run once per art set, and the label puts the set into each file
            // name.
            foreach (var (artSet, label) in artSets)
            {
                tuningPanel.SetArtSet(artSet);

                yield return ResetAndWait();
                vfxGallery.SelectSkill("iceField");
                vfxGallery.FireCastStart();
                // Field-only beat (its own castcircle visible, no frostlock cast-circle yet) -
                // blizzard's whole cast spans castStart with no ends-time of its own.
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_frozenmerge_{label}_00_blizzard_castcircle.png"));
                // The cast ends and gets a frame before the reset, so the Blizzard cast is not
                // left open when frostlock is selected.
                vfxGallery.FireCastEnd();
                yield return null;

                yield return ResetAndWait();
                vfxGallery.SelectSkill("frostlock");
                vfxGallery.FireCastStart();
                // Cast beat - luring-snowflakes-cf's own grammar, on top of the Blizzard field
                // still visible behind it.
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_frozenmerge_{label}_01_frostlock_castcircle.png"));
                vfxGallery.FireCastEnd();
                yield return null;

                yield return ResetAndWait();
                vfxGallery.SelectSkill("frozen");
                vfxGallery.FireStatusApplied();
                // Just landed - the real frozen-state-cf spinning-ice land beat
                // (vfxSpec.statusEffects[].overlays.onApply, one-shot, duration-gated against
                // whatever applied.durationSeconds the gallery's Frozen test header applies
                // this tick rather than reading a footprint length directly - a
                // trap resolved via the shared gate in VfxGalleryController).
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_frozenmerge_{label}_02_frostlock_frozen_applied.png"));

                // Realtime wait of 2 s into the Frozen loop before the mid-channel frame.
                yield return new WaitForSecondsRealtime(2f);
                // Mid-channel, unbroken - the bundle's own frozen-state-cf loop still running
                // (gallery Frozen test header's own loopDurationSeconds: -1 matches real
                // simulation's unbounded-while-ticks-last indefinite loop).
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_frozenmerge_{label}_03_frostlock_frozen_halfmelted.png"));

                // End with the broken variant so the lock-break grammar plays. The 0.12 s realtime
                // wait lets it begin before sampling.
                vfxGallery.FireStatusEndedBroken();
                yield return new WaitForSecondsRealtime(0.12f);
                // LockBreak grammar - settled well past the one-shot lock
                // break if any until the next set's own ResetGalleryVisuals().
                yield return CaptureAfterSettling(Path.Combine(outputDirectory,
                    $"smoke_frozenmerge_{label}_04_frostlock_frozen_break.png"));
            }

            // Leave RoOriginal active and the gallery reset, then reframe the camera before
            // handing the target back and destroying the focus object.
            tuningPanel.SetArtSet(VfxArtSet.RoOriginal);
            yield return ResetAndWait();
            cameraRig.ResetToDefault();
            cameraRig.target = originalTarget;
            Object.Destroy(focusGo);
        }
    }
}
