using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Spawns a brief floating rejection popup over a unit when a skill it attempted is
    /// rejected by the rules core (out of range, on cooldown, …), when a Held Item switch
    /// is rejected, or when the input controller reports a refusal of its own ("no target
    /// there", "performing: stop the song first"). Subscribes to
    /// SimulationRunner.EventsDrained rather than owning its own tick loop.
    /// </summary>
    public sealed class SkillFeedbackController : MonoBehaviour
    {
        /// <summary>
        /// Warm orange-red tint so refusals read apart from the damage-number colours
        /// FloatingDamageNumber uses.
        /// </summary>
        private static readonly Color RejectColor = new Color(1f, 0.45f, 0.3f);

        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script. Used so the popup billboards the same way sprites/damage numbers do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Added on top of the sampled terrain height at the caster's cell, so the popup keeps this
        /// gap above slopes as well as flat ground.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) the popup spawns at — above the cast bar so the two never overlap.")]
        public float spawnHeight = 2.1f;

        /// <summary>
        /// Subscribing in Start rather than Awake relies on the scene-builder having assigned
        /// simulationRunner beforehand; a runner assigned later is never subscribed.
        /// </summary>
        private void Start()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained += HandleEvents;
            }
        }

        /// <summary>
        /// Must mirror the Start subscription; without it the runner keeps a delegate to a
        /// destroyed component and calls HandleEvents on it.
        /// </summary>
        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        private void HandleEvents(IReadOnlyList<Simulation.Events.ISimEvent> events)
        {
            foreach (var evt in events)
            {
                if (evt is SkillRejectedEvent rejected)
                {
                    // Skill rejections need the runner for the local id and design data; switch
                    // rejections below do not, because ShowAt does its own null check.
                    if (simulationRunner == null) continue;
                    // Order matters: the cheap ownership and quiet-reason filters run before
                    // DescribeReason, which may walk class data.
                    if (!ShouldShowRejection(rejected.CasterId, simulationRunner.LocalEntityId)) continue;
                    if (IsQuietReason(rejected.Reason)) continue;
                    ShowAt(rejected.CasterId, DescribeReason(rejected, simulationRunner.Skills, simulationRunner.Classes, LocalHeldItemId(simulationRunner)));
                }
                else if (evt is HeldItemSwitchRejectedEvent switchRejected)
                {
                    // Switch rejections skip the local-player filter, so any unit's refused switch
                    // shows a popup if its snapshot resolves.
                    ShowAt(switchRejected.EntityId, DescribeReason(switchRejected.Reason));
                }
            }
        }

        /// <summary>
        /// Client-local-only feedback — no simulation event exists for these; the input
        /// controller calls them directly.
        /// </summary>
        public void ShowNoTarget(Simulation.EntityId casterId) => ShowAt(casterId, "No target there");
        public void ShowPerforming(Simulation.EntityId casterId) => ShowAt(casterId, "Performing: stop the song first");

        private void ShowAt(Simulation.EntityId casterId, string message)
        {
            // The error sound plays only for the local player, and it plays even when the snapshot
            // lookup below fails and no popup appears.
            if (simulationRunner != null && casterId == simulationRunner.LocalEntityId)
            {
                UiSound.Play(UiSoundEvent.Error);
            }
            // No snapshot means no position to anchor to, so the popup is dropped silently.
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(casterId, out var caster))
            {
                return;
            }

            // Height is terrain at the caster's cell plus spawnHeight, e.g. terrain 0.5 with the
            // default 2.1 gives 2.6.
            var casterWorldPosition = GridWorldMapping.CellPositionToWorld(
                caster.Position,
                simulationRunner.SampleTerrainHeight(caster.Position) + spawnHeight);
            FloatingDamageNumber.SpawnText(message, RejectColor, casterWorldPosition, cameraRig);
        }

        /// <summary>
        /// A Wrong Held Item rejection names the Held Item the skill needs when it can be
        /// resolved from the class data; every other reason uses its generic wording.
        /// </summary>
        internal static string DescribeReason(
            SkillRejectedEvent rejected,
            IReadOnlyDictionary<string, SkillDefinition> skills,
            IReadOnlyDictionary<string, ClassDefinition> classes,
            string casterHeldItemId = null)
        {
            if (rejected.Reason == SkillRejectReason.WrongHeldItem)
            {
                // The caster's current Held Item is passed so the resolver can tailor the name; a
                // null result falls back to the generic wording.
                var neededName = ClassKitResolver.NeededHeldItemNames(skills, classes, rejected.SkillId, casterHeldItemId);
                return neededName != null ? "Needs the " + neededName : "Wrong Held Item";
            }
            // Every reason except WrongHeldItem is worded the same regardless of skill or class
            // data.
            return DescribeReason(rejected.Reason);
        }

        /// <summary>
        /// Reads the local player's snapshot for their current Held Item id — lookup only,
        /// never a simulation call; null if the snapshot isn't here yet.
        /// </summary>
        private static string LocalHeldItemId(SimulationRunner runner)
        {
            // Checking IsReady first keeps snapshot lookups off a runner that has not finished
            // starting.
            return runner.IsReady
                && runner.TryGetEntitySnapshot(runner.LocalEntityId, out var snapshot)
                ? snapshot.CurrentHeldItemId
                : null;
        }

        /// <summary>
        /// Internal (not private) so a headless test can assert the exact popup wording per
        /// reason without instantiating a MonoBehaviour.
        /// </summary>
        internal static string DescribeReason(SkillRejectReason reason)
        {
            switch (reason)
            {
                case SkillRejectReason.OutOfRange: return "Out of range";
                case SkillRejectReason.SkillDelay: return "Skill Delay";
                case SkillRejectReason.Cooldown: return "On Cooldown";
                case SkillRejectReason.InsufficientSp: return "Not enough SP";
                case SkillRejectReason.Busy: return "Already casting";
                // Both a missing target and a wrong-team target collapse to one message.
                case SkillRejectReason.UnknownTarget:
                case SkillRejectReason.InvalidTarget: return "Invalid target";
                case SkillRejectReason.UnknownSkill: return "Unknown skill";
                case SkillRejectReason.WrongTargetingType: return "Can't target that";
                case SkillRejectReason.Frozen: return "Frozen";
                case SkillRejectReason.Stunned: return "Stunned";
                case SkillRejectReason.NoLineOfSight: return "No line of sight";
                case SkillRejectReason.MustWalkAfterInterrupt: return "Must walk first";
                case SkillRejectReason.Motion: return "Still in motion";
                case SkillRejectReason.SameTeam: return "Can't target an ally";
                case SkillRejectReason.OverlapsBarrier: return "Can't overlap a Barrier or Windwall";
                case SkillRejectReason.BlockedByNullGround: return "Blocked by Null Ground";
                case SkillRejectReason.Petrifying: return "Petrified";
                case SkillRejectReason.WrongHeldItem: return "Wrong Held Item";
                case SkillRejectReason.TargetIsEnemy: return "Can't target an enemy";
                case SkillRejectReason.TargetIsSelf: return "Can't target yourself";
                case SkillRejectReason.NotBuiltYet: return "Not built yet";
                case SkillRejectReason.Performing: return "Performing: stop the song first";
                case SkillRejectReason.TargetFrozenOrStoned: return "Target is frozen or stoned";
                case SkillRejectReason.LinkCapReached: return "Cover is at its limit of allies";
                case SkillRejectReason.Berserk: return "Can't use skills while Berserk";
                case SkillRejectReason.TargetStoned: return "Target is stoned";
                case SkillRejectReason.SpiritsFull: return "Spirits full";
                case SkillRejectReason.NotEnoughSpirits: return "Not enough Spirits";
                case SkillRejectReason.PathBlocked: return "Path blocked";
                case SkillRejectReason.NotAwakened: return "Not Awakened";
                case SkillRejectReason.NoSeedCells: return "No room for seeds";
                case SkillRejectReason.NoActiveSeeds: return "No seeds planted";
                case SkillRejectReason.CrossingTooFar: return "Too far from the seeds";
                case SkillRejectReason.SeedsNotArmed: return "Seeds not armed yet";
                // A reason added to the enum without a case here still shows this generic text
                // rather than nothing.
                default: return "Skill failed";
            }
        }

        /// <summary>
        /// Popup wording for a blocked Held Item switch.
        /// </summary>
        internal static string DescribeReason(HeldItemSwitchRejectReason reason)
        {
            switch (reason)
            {
                case HeldItemSwitchRejectReason.Casting: return "Can't switch while casting";
                case HeldItemSwitchRejectReason.UnknownHeldItem: return "Unknown Held Item";
                case HeldItemSwitchRejectReason.NoHeldItems: return "No Held Items";
                case HeldItemSwitchRejectReason.Berserk: return "Can't switch while Berserk";
                default: return "Switch failed";
            }
        }

        /// <summary>
        /// Only rejections of the local player's own casts are shown.
        /// </summary>
        internal static bool ShouldShowRejection(Simulation.EntityId rejectedCasterId, Simulation.EntityId localEntityId)
        {
            // Equals rather than ==, so whatever equality EntityId defines is what decides
            // ownership.
            return rejectedCasterId.Equals(localEntityId);
        }

        /// <summary>
        /// Reasons never shown as a popup: skill delay, cooldown and already-casting
        /// rejections, which repeated key presses produce routinely.
        /// </summary>
        internal static bool IsQuietReason(SkillRejectReason reason)
        {
            // These three still reach HandleEvents; they are only filtered out before ShowAt, so
            // no sound or popup follows.
            return reason == SkillRejectReason.SkillDelay
                || reason == SkillRejectReason.Cooldown
                || reason == SkillRejectReason.Busy;
        }
    }
}
