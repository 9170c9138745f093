using System;
using System.Collections;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.UI;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Arcade damage numbers + miss/block pop-ups.
    /// Converts this-frame sim events (heal, blocked attack, shield absorb, damage
    /// dealt, ground-effect blocked hit) into floating digits/pop-ups above the struck
    /// entity's head, billboarded toward the camera.
    ///
    /// The reject popup (AttackBlockedEvent) reads "Blocked", and healing
    /// shows as a "+Y" number.
    /// </summary>
    /// <remarks>
    /// Never submits SimCommand — purely a read-only renderer consuming this-frame events.
    /// Stacked numbers on the same target get their own position from
    /// <see cref="DamageNumberSlots"/>, so several can coexist above the same head.
    /// </remarks>
    public sealed class DamageNumbersController : MonoBehaviour
    {
        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Assigned by the editor scene-builder script. Used so numbers billboard the same way sprites do.</summary>
        [Tooltip("Assigned by the editor scene-builder script. Used so numbers billboard the same way sprites do.")]
        public CameraRigController cameraRig;

        /// <summary>
        /// Assigned by the editor scene-builder script: Lilita One (the damage digits and
        /// Miss). Null falls back to the built-in font.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script: Lilita One (the damage digits and Miss). Null falls back to the built-in font.")]
        public Font numberFont;

        /// <summary>
        /// Assigned by the editor scene-builder script: Nunito ExtraBold (short reject
        /// popups). Null falls back to the built-in font.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script: Nunito ExtraBold (short reject popups). Null falls back to the built-in font.")]
        public Font textFont;

        /// <summary>
        /// Height above the ground (world units = Cells) a damage number spawns at, above
        /// the head, cast bar and shout, so the digits never cover them.
        /// </summary>
        [Tooltip("Height above the ground (world units = Cells) a damage number spawns at, above the head, cast bar and shout, so the digits never cover them.")]
        public float spawnHeight = 4.35f;

        /// <summary>
        /// Seconds each successive same-target hit within one drained batch is
        /// delayed by, so multi-hit damage reads as a stacked sequence instead of one
        /// overlapping blob.
        /// </summary>
        [Tooltip("A2/F4: seconds each successive same-target hit within one drained batch is delayed by, so multi-hit damage reads as a stacked sequence instead of one overlapping blob.")]
        public float hitStaggerSeconds = 0.12f;

        /// <summary>
        /// Test seams: when set, SpawnHook replaces the real spawn (and skips any stagger delay),
        /// TerrainHeightHook replaces terrain sampling in PlaceFor, and ClockHook replaces
        /// Time.time for slot timing.
        /// </summary>
        internal Action<DamageNumberSpec, Vector3, float> SpawnHook;
        internal Func<Cell, float> TerrainHeightHook;
        internal Func<float> ClockHook;

        /// <summary>
        /// Per-batch count of damage numbers already shown on each target; cleared at the start of
        /// every HandleEvents call, so staggering never carries across drained batches.
        /// </summary>
        private readonly Dictionary<EntityId, int> _hitIndexByTarget = new Dictionary<EntityId, int>();

        private readonly DamageNumberSlots _slots = new DamageNumberSlots();

        /// <summary>
        /// Fonts are static on FloatingDamageNumber, so the last controller to wake sets them for
        /// every spawned number.
        /// </summary>
        private void Awake()
        {
            // The numeral font is picked at spawn time (ChooseFont), so it must
            // be published before the first Spawn - not left to ApplyFonts().
            FloatingDamageNumber.NumberFont = numberFont;
            FloatingDamageNumber.TextFont = textFont;
        }

        private void Start()
        {
            // Without a runner nothing subscribes and no numbers ever appear; OnDestroy mirrors
            // this guard so the unsubscribe matches.
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained += HandleEvents;
            }
        }

        private void OnDestroy()
        {
            if (simulationRunner != null)
            {
                simulationRunner.EventsDrained -= HandleEvents;
            }
        }

        /// <summary>
        /// Alternates the drift side per hit: target 4 gives +1, -1, +1 for hit indexes 0, 1, 2,
        /// and target 5 starts on -1, so neighbouring entities don't all lean the same way.
        /// </summary>
        internal static float SideFor(EntityId target, int hitIndex)
        {
            // Masking with 1 keeps the parity test correct even if the sum is negative, where % 2
            // would give -1.
            return ((target.Value + hitIndex) & 1) == 0 ? 1f : -1f;
        }

        private float Now
        {
            get { return ClockHook != null ? ClockHook() : Time.time; }
        }

        private float TerrainAt(Cell cell)
        {
            if (TerrainHeightHook != null)
            {
                return TerrainHeightHook(cell);
            }

            return simulationRunner != null ? simulationRunner.SampleTerrainHeight(cell) : 0f;
        }

        /// <summary>
        /// Places a number above a whole cell: the slot's x offset runs along the camera's
        /// screen-right (yaw about the vertical axis) so stacked numbers spread sideways on screen
        /// whatever the view angle; before the rig is ready, yaw 0 uses world right.
        /// </summary>
        private Vector3 PlaceFor(Cell cell, int slot)
        {
            Vector2 offset = DamageNumberSlots.OffsetFor(slot);
            float yaw = cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f;
            Vector3 screenRight = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            return GridWorldMapping.CellCenterToWorld(
                       cell,
                       TerrainAt(cell) + spawnHeight + offset.y)
                   + (screenRight * offset.x);
        }

        /// <summary>
        /// Event types are checked in a fixed order and each branch ends with continue, so one
        /// event yields at most one pop-up.
        /// </summary>
        internal void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            _hitIndexByTarget.Clear();

            foreach (ISimEvent e in events)
            {
                if (e is HealedEvent heal)
                {
                    if (ShouldShowHealNumber(heal))
                    {
                        ShowOnEntity(DamageNumberSpec.Heal(heal.Amount), heal.TargetId);
                    }

                    continue;
                }

                if (e is AttackBlockedEvent blocked)
                {
                    // Only the exact skill id "parry" picks the parry variant; any other id,
                    // including null, gets the plain blocked pop-up.
                    ShowOnEntity(DamageNumberSpec.Blocked(blocked.SkillId == "parry"), blocked.TargetId);
                    continue;
                }

                if (e is ShieldAbsorbedEvent absorbed)
                {
                    if (ShouldShowAbsorbNumber(absorbed))
                    {
                        ShowOnEntity(DamageNumberSpec.Absorb(absorbed.Absorbed), absorbed.TargetId);
                    }

                    continue;
                }

                if (e is DamageDealtEvent damage)
                {
                    if (ShouldShowDamageNumber(damage))
                    {
                        // Only damage numbers count toward the stagger index; heals, absorbs and
                        // misses on the same target always spawn immediately with index 0.
                        int HitIndex = _hitIndexByTarget.TryGetValue(damage.TargetId, out int prior) ? prior : 0;
                        _hitIndexByTarget[damage.TargetId] = HitIndex + 1;
                        // The slot is taken at event time, not when a delayed number actually
                        // spawns, so staggered hits already own distinct positions.
                        int slot = _slots.Next(damage.TargetId, Now);
                        // The spec is told whether the struck target is the local player.
                        bool playerHit = simulationRunner != null &&
                            damage.TargetId == simulationRunner.LocalEntityId;
                        Show(
                            DamageNumberSpec.From(damage, playerHit),
                            PlaceFor(damage.TargetCell, slot),
                            SideFor(damage.TargetId, HitIndex),
                            HitIndex * hitStaggerSeconds);
                    }

                    continue;
                }

                // A ground-effect block has no amount check and always shows a Miss at the event's
                // own cell, with no stagger.
                if (e is GroundEffectBlockedHitEvent groundBlocked)
                {
                    int slot = _slots.Next(groundBlocked.TargetId, Now);
                    Show(
                        DamageNumberSpec.Miss(),
                        PlaceFor(groundBlocked.Cell, slot),
                        SideFor(groundBlocked.TargetId, 0),
                        0f);
                }
            }
        }

        /// <summary>
        /// Pure, headless-testable policy predicate: only a heal that carries
        /// an amount and ACTUALLY restored HP (amount above zero) gets a number.
        /// </summary>
        internal static bool ShouldShowHealNumber(HealedEvent heal)
        {
            // Both checks are needed: an event without an amount may still carry a value, and a
            // heal on a full-HP target reports 0.
            return heal.HasAmount && heal.Amount > 0;
        }

        /// <summary>
        /// Policy predicate: a 0-amount <c>DamageDealtEvent</c> (for example a heal skill
        /// used on a full-HP friendly target) must NOT spawn a floating "0" number.
        /// </summary>
        internal static bool ShouldShowDamageNumber(DamageDealtEvent damage)
        {
            return damage.Amount > 0;
        }

        /// <summary>
        /// Pure, headless-testable policy predicate: the shared hurt reaction keys off
        /// the same rule as <see cref="ShouldShowDamageNumber"/>, not fresh logic — a
        /// zero-amount hit must not play a hurt state either.
        /// </summary>
        internal static bool ShouldPlayHurt(DamageDealtEvent damage)
        {
            return ShouldShowDamageNumber(damage);
        }

        /// <summary>
        /// Pure, headless-testable policy predicate: a shield absorb of zero spawns NO
        /// floating number, mirroring <see cref="ShouldShowHealNumber"/>.
        /// </summary>
        internal static bool ShouldShowAbsorbNumber(ShieldAbsorbedEvent absorbed)
        {
            return absorbed.Absorbed > 0;
        }

        /// <summary>
        /// Pure, headless-testable policy predicate: the rejected-damage pop-up
        /// label for a blocked attack, so the skillId -> spec label mapping is testable
        /// without touching Unity.
        /// </summary>
        internal static string BlockLabel(AttackBlockedEvent blocked)
        {
            return DamageNumberSpec.Blocked(blocked.SkillId == "parry").Text;
        }

        private void ShowOnEntity(DamageNumberSpec spec, EntityId target)
        {
            // An entity with no render position (e.g. already removed) silently gets no pop-up
            // rather than one at the origin.
            if (simulationRunner == null || !simulationRunner.TryGetRenderPosition(target, out Vec2 cell))
            {
                return;
            }

            int slot = _slots.Next(target, Now);
            Vector2 offset = DamageNumberSlots.OffsetFor(slot);
            float yaw = cameraRig != null && cameraRig.IsReady ? cameraRig.YawDegrees : 0f;
            Vector3 screenRight = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            // Unlike PlaceFor, this uses the entity's fractional render position (a moving
            // target's interpolated spot), and samples terrain straight from the runner, bypassing
            // TerrainHeightHook.
            Vector3 worldPosition = GridWorldMapping.CellPositionToWorld(
                                         cell,
                                         simulationRunner.SampleTerrainHeight(cell) + spawnHeight + offset.y)
                                    + (screenRight * offset.x);
            Show(spec, worldPosition, SideFor(target, 0), 0f);
        }

        private void Show(DamageNumberSpec spec, Vector3 worldPosition, float side, float delaySeconds)
        {
            if (SpawnHook != null)
            {
                SpawnHook(spec, worldPosition, side);
                return;
            }

            // Zero or negative delay spawns in the same frame; the first hit of a batch has delay
            // 0.
            if (delaySeconds <= 0f)
            {
                FloatingDamageNumber.Spawn(spec, worldPosition, cameraRig, side);
                return;
            }

            // The coroutine is owned by this component, so destroying or disabling it drops any
            // not-yet-spawned numbers.
            StartCoroutine(SpawnDelayed(spec, worldPosition, side, delaySeconds));
        }

        private IEnumerator SpawnDelayed(
            DamageNumberSpec spec,
            Vector3 worldPosition,
            float side,
            float delaySeconds)
        {
            // Scaled game time: a 0.12 s stagger stretches while the game is slowed and never
            // elapses while time scale is 0.
            yield return new WaitForSeconds(delaySeconds);
            FloatingDamageNumber.Spawn(spec, worldPosition, cameraRig, side);
        }
    }
}
