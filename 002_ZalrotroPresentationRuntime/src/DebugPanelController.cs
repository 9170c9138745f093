using System.Collections.Generic;
using System.Text;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Events;
using UnityEngine;
using UnityEngine.UI;
namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Presentation-only debug stats overlay: DPS
    /// (5s rolling window), Hits/sec (same 5s window), Cast Time (current cast progress
    /// as elapsed/total seconds), Skill Delay (the local entity's
    /// <see cref="EntitySnapshot.SkillDelayRemainingSeconds"/>), per-skill cooldown
    /// text (this entity's held weapon's own class group via
    /// <see cref="ClassKitResolver.SkillIdsOfOwnClass"/>), the simulation's last tuning
    /// refusal, the pending Cinder tuning count (read from the live
    /// <see cref="SimulationRunner.Sim"/>), SP, and the armed skill.
    /// </summary>
    /// <remarks>
    /// DPS/Hits-per-sec use a rolling window of recent DamageDealtEvents whose
    /// AttackerId is your OWN entity (hooked to <see cref="SimulationRunner.EventsDrained"/>),
    /// cleared on <see cref="WorldResetEvent"/>. Never submits SimCommand.
    /// </remarks>
    public sealed class DebugPanelController : MonoBehaviour
    {
        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        /// <summary>Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.</summary>
        [Tooltip("Assigned by the editor scene-builder script. The Screen Space Overlay canvas this panel is built under.")]
        public Transform uiRoot;

        /// <summary>
        /// Assigned by the editor
        /// scene-builder script. Drives the "Armed:" line below (skillInput.ArmedSkillId
        /// — null-safe, so a scene that never wires this simply omits the line).
        /// </summary>
        [Tooltip("Fable/agent ruling (ticket 01 review should_fix 1): assigned by the editor scene-builder script. Drives the new 'Armed:' line below (skillInput.ArmedSkillId) — null-safe, so a scene that never wires this simply omits the line.")]
        public SkillInputController skillInput;

        /// <summary>
        /// Both DPS and hits/sec divide by this full window even just after start or a reset, so
        /// they ramp up over the first 5 seconds instead of spiking.
        /// </summary>
        private const float RollingWindowSeconds = 5f;

        /// <summary>
        /// Entries are enqueued in increasing Time.time order, which lets Update trim only from the
        /// front.
        /// </summary>
        private readonly Queue<(float Time, int Amount)> _recentHits = new Queue<(float Time, int Amount)>();
        private readonly StringBuilder _builder = new StringBuilder(256);
        private Text _text;

        private void Awake()
        {
            BuildHierarchy();
        }

        private void Start()
        {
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

        private void BuildHierarchy()
        {
            GameObject panel = DebugUiKit.CreatePanel(
                "DebugPanel",
                uiRoot,
                new Vector2(0f, 1f),
                new Vector2(0f, 1f),
                new Vector2(12f, -12f),
                260f);
            // Visibility of the panel is handed to DebugPanelGate.
            DebugPanelGate.Attach(panel);
            DebugUiKit.CreateLabel(panel.transform, "Debug", 16, FontStyle.Bold);
            _text = DebugUiKit.CreateLabel(panel.transform, "", 14, FontStyle.Normal);
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            foreach (ISimEvent e in events)
            {
                if (e is DamageDealtEvent dmg)
                {
                    // Only hits dealt by the local entity count; damage taken is ignored.
                    if (simulationRunner != null && dmg.AttackerId.Equals(simulationRunner.LocalEntityId))
                    {
                        // Stamped with the frame time the batch was drained, not the sim tick of
                        // the hit.
                        _recentHits.Enqueue((Time.time, dmg.Amount));
                    }
                }
                else if (e is WorldResetEvent)
                {
                    // A world reset discards the window so old hits don't inflate DPS in the new
                    // world.
                    _recentHits.Clear();
                }
            }
        }

        private void Update()
        {
            if (simulationRunner == null || !simulationRunner.IsReady)
            {
                return;
            }

            float now = Time.time;

            // Hits exactly 5 s old are kept; older ones drop. Trimming runs before the snapshot
            // check so the queue still shrinks when there is no local entity.
            while (_recentHits.Count > 0 && now - _recentHits.Peek().Time > RollingWindowSeconds)
            {
                _recentHits.Dequeue();
            }

            int totalInWindow = 0;
            foreach ((float Time, int Amount) hit in _recentHits)
            {
                totalInWindow += hit.Amount;
            }

            // E.g. hits of 20 and 30 within the window give 50 / 5 = 10.0 DPS and 2 / 5 = 0.40
            // hits/sec.
            float dps = totalInWindow / RollingWindowSeconds;
            float hitsPerSecond = _recentHits.Count / RollingWindowSeconds;

            // Without a local entity the text is left as it was, not blanked.
            if (!simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out EntitySnapshot here))
            {
                return;
            }

            _builder.Clear();
            _builder.Append("DPS: ").Append(dps.ToString("0.0")).Append("   Hits/sec: ").Append(hitsPerSecond.ToString("0.00")).Append('\n');

            if (here.IsCasting)
            {
                // Progress is a fraction of the cast: 0.4 of a 2.5 s cast shows 1.00s / 2.50s.
                double elapsed = here.CastProgress * here.CastTotalSeconds;
                _builder.Append("Cast Time: ").Append(elapsed.ToString("0.00")).Append("s / ").Append(here.CastTotalSeconds.ToString("0.00")).Append("s (").Append(here.CastingSkillId).Append(")\n");
            }
            else
            {
                _builder.Append("Cast Time: -\n");
            }

            _builder.Append("Skill Delay: ").Append(here.SkillDelayRemainingSeconds.ToString("0.00")).Append("s\n");
            foreach (string skillId in ClassKitResolver.SkillIdsOfOwnClass(simulationRunner.Classes, here.CurrentHeldItemId))
            {
                // A skill absent from the cooldown map is shown as 0.00s, i.e. ready.
                double remaining = here.CooldownsRemainingSeconds.TryGetValue(skillId, out double cd) ? cd : 0d;
                _builder.Append(skillId).Append(" CD: ").Append(remaining.ToString("0.00")).Append("s\n");
            }

            if (simulationRunner.Sim != null)
            {
                if (simulationRunner.Sim.LastTuningRefusal != null)
                {
                    _builder.Append(simulationRunner.Sim.LastTuningRefusal).Append('\n');
                }

                if (simulationRunner.Sim.PendingCinderTuningCount > 0)
                {
                    _builder.Append("Cinder tuning pending: ").Append(simulationRunner.Sim.PendingCinderTuningCount).Append(" (applies when no seeds/cast/strike)\n");
                }
            }

            _builder.Append("SP: ").Append(here.CurrentSp).Append(" / ").Append(here.MaxSp);

            // Single-line append at the END so the
            // player can see which skill the armed-cast mode is about to commit.
            if (skillInput != null)
            {
                _builder.Append("\nArmed: ").Append(skillInput.ArmedSkillId ?? "(none)");
            }

            // Rebuilt every frame into a reused builder to avoid growing a new one each Update.
            _text.text = _builder.ToString();
        }
    }
}
