using System;
using System.Collections.Generic;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// The Skill Lab — a pure C#, Unity-free catalogue browser and cast tester. The viewer picks a class and a skill, sets a Stat Build, turns Halo, Canticle, Quickening Rite, the two-hand staff, a caster Slow and a target Freeze on or off, and the session stages the buffs as support casts on the same World (each a real cast by the support unit) before the main cast goes in.
    ///
    /// Canticle is a song that lingers, so turning Canticle off flags the lab to Reset once before the next cast.
    /// </summary>
    public sealed class SkillLabSession
    {
        /// <summary>The class the lab selects before the viewer picks one.</summary>
        public const string DefaultCasterClassId = "Warlock";

        private const string HaloStatusId = "halo";
        private const string QuickeningRiteStatusId = "quickeningRite";
        private const string SlowCastStatusId = "slowCast";
        private const string FrozenStatusId = "freeze";
        private const string HaloSkillId = "halo";
        private const string CanticleSkillId = "canticle";
        private const string QuickeningRiteSkillId = "quickeningRite";
        private const string SlowSourceSkillId = "mudsnare";
        private const double StatusSeconds = 120d;                 // a lab scenario outlives any cast
        private const double BuffStepTimeoutSeconds = 15d;         // one support step that never completes would otherwise hold Submit forever

        public static readonly EntityId CasterId = new EntityId(1);
        public static readonly EntityId SupportId = new EntityId(2);
        public static readonly EntityId AllyId = new EntityId(3);

        private readonly ISkillLabWorld _world;
        private readonly Func<string, string> _nameOf;
        private SkillLabCastResult _pending;
        private PlayerBuild? _appliedBuild;                        // the build last submitted, corrected by the World's BuildApplied/BuildRejected events
        private PlayerBuild? _buildBeforeSubmit;                   // what was applied before the last submit — restored when the World rejects it
        private int _dex;
        private int _agi;
        private bool _halo;
        private bool _canticle;
        private bool _quickening;
        private bool _twoHandRequested;        // the viewer's wish — TwoHandStaffOn says the truth (a class may not own a 2H item)
        private bool _slow;
        private bool _targetFrozen;
        private bool _canticleStale;                     // Canticle was toggled off — Reset once before the next cast
        // Support casts are queued as steps and cast one at a time; the main cast is submitted from Pump once the last step has landed. A step that is rejected or never lands aborts before the main cast is submitted.
        private bool _prepRunning;
        private Zalrotro.Simulation.DesignData.SkillDefinition _pendingSkill;
        private bool _mainSubmitted;
        private long _mainDeadlineTick;
        private bool _targetAlly;
        private readonly HashSet<string> _notBuilt = new HashSet<string>(); // skills the World rejected as NotBuilt — shown disabled with the reason
        private bool _usePreset = true;
        private readonly HashSet<string> _targetStatusIds = new HashSet<string>();   // generic statuses to apply to the target (e.g. Scapegoat)
        private readonly List<BuffStep> _steps = new List<BuffStep>();               // the prep queued for the pending cast, cast one at a time

        private sealed class BuffStep
        {
            public string SkillId;
            public bool Begun;        // the support cast was submitted
            public bool Completed;    // CastCompletedEvent seen for the support
            public long FirstTick = -1L;   // the tick the step was first pumped, for the timeout
        }

        public SkillLabSession(ISkillLabWorld world, Func<string, string> nameOf = null)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _nameOf = nameOf ?? (id => id);
            SelectedClassId = DefaultCasterClassId;
        }

        /// <summary>The caster's DEX allocation. Read-only: SetBuild and UsePreset are the only ways to change it.</summary>
        public int Dex { get { return _dex; } }
        /// <summary>The caster's AGI allocation — see Dex. Read-only.</summary>
        public int Agi { get { return _agi; } }

        /// <summary>True while the caster uses its class's preset build.</summary>
        public bool UsePresetBuild { get { return _usePreset; } }

        /// <summary>The caster's build as last submitted and accepted by the World, or null before any build has been set.</summary>
        public PlayerBuild? AppliedBuild { get { return _appliedBuild; } }

        /// <summary>Why the World refused the last build submit (seen on the Build Rejected event), or null — cleared by every accepted build. A rejected submit also restores the build applied before it.</summary>
        public BuildRejectReason? BuildRejected { get; private set; }

        /// <summary>The selected class's first preset build, or the fallback build when it has none.</summary>
        public PlayerBuild PresetBuild { get { return PresetBuildOf(SelectedClassId); } }

        private PlayerBuild PresetBuildOf(string classId)
        {
            ClassDefinition ClassDef;
            if (_world.Classes != null && _world.Classes.TryGetValue(classId, out ClassDef) && ClassDef.PresetBuilds.Count > 0) return ClassDef.PresetBuilds[0].Build;   // first preset is the resting build
            return PlayerBuild.Fallback;
        }

        /// <summary>Composes a preset with viewer-chosen DEX/AGI points. DEX and AGI are clamped to [1, 20]; while the build spends more than 40 points, the highest of STR and VIT gives a point first, then INT, none dropping below 1.</summary>
        public static PlayerBuild ComposeBuild(PlayerBuild preset, int dex, int agi)
        {
            var Dex = Math.Max(1, Math.Min(20, dex));
            var Agi = Math.Max(1, Math.Min(20, agi));
            var Str = preset.Str; var Vit = preset.Vit; var IntStat = preset.IntStat;
            var Result = new PlayerBuild(Str, Agi, Vit, IntStat, Dex);
            // Example: STR 9, VIT 9, INT 9 with DEX 20 and AGI 20 sums to 67 if PointsSpent is
            // their total; STR and VIT are trimmed alternately while they are the highest, and INT
            // only once it is strictly above both.
            while (Result.PointsSpent > 40)
            {
                // trim the higher of STR/VIT first, INT last
                if (Str >= Vit && Str >= IntStat && Str > 1) Str--;
                else if (Vit >= IntStat && Vit > 1) Vit--;
                else if (IntStat > 1) IntStat--;
                else break;
                Result = new PlayerBuild(Str, Agi, Vit, IntStat, Dex);
            }
            return Result;
        }

        /// <summary>Switches the caster to a hand-set build: the class preset with the supplied DEX/AGI, composed by ComposeBuild.</summary>
        public void SetBuild(int dex, int agi)
        {
            _usePreset = false;
            // The same [1, 20] clamp as ComposeBuild, so Dex and Agi report what the composed
            // build will use.
            _dex = Math.Max(1, Math.Min(20, dex));
            _agi = Math.Max(1, Math.Min(20, agi));
        }

        /// <summary>Reverts the caster to its class's preset build, ignoring any hand-typed DEX/AGI. Re-reads the selected class's preset, so SelectClass calls this too.</summary>
        public void UsePreset()
        {
            _usePreset = true;
            var Preset = PresetBuild;
            _dex = Preset.Dex;
            _agi = Preset.Agi;
        }

        /// <summary>The build the World should hold right now: the class preset, or the preset composed with the current DEX/AGI allocation.</summary>
        private PlayerBuild TargetBuild()
        {
            if (!_usePreset) return ComposeBuild(PresetBuild, _dex, _agi);
            return PresetBuild;
        }

        private void ApplyBuild()
        {
            // One submit per distinct target build: an identical build is never re-submitted.
            var Build = TargetBuild();
            // Comparing all five stats, not the struct itself, keeps equal builds from submitting
            // twice.
            if (_appliedBuild != null && SameBuild(_appliedBuild.Value, Build)) return;
            // The previous build is saved before the submit so a BuildRejectedEvent can restore
            // it.
            _buildBeforeSubmit = _appliedBuild;
            _world.Submit(new SubmitBuildCommand(CasterId, Build));
            // The build is recorded as applied before the World answers; BuildApplied or
            // BuildRejected corrects it later.
            _appliedBuild = Build;
        }

        private static bool SameBuild(PlayerBuild a, PlayerBuild b)
        {
            return a.Str == b.Str && a.Agi == b.Agi && a.Vit == b.Vit && a.IntStat == b.IntStat && a.Dex == b.Dex;
        }

        /// <summary>True while the caster is set to be Halo'd.</summary>
        public bool HaloOn { get { return _halo; } }
        /// <summary>True while the caster is set to be the recipient of a Canticle.</summary>
        public bool CanticleOn { get { return _canticle; } }
        /// <summary>True while the caster is set to carry Quickening Rite.</summary>
        public bool QuickeningRiteOn { get { return _quickening; } }
        /// <summary>True while the caster is slowed.</summary>
        public bool CasterSlowOn { get { return _slow; } }
        /// <summary>True while the target is set to be Frozen for the next cast.</summary>
        public bool TargetFrozenOn { get { return _targetFrozen; } }
        /// <summary>True while the caster is set to wield its class's two-hand staff. A class that owns no 2H item never reports one.</summary>
        public bool TwoHandStaffOn { get { return _twoHandRequested && TwoHandStaffItemId(SelectedClassId) != null; } }
        /// <summary>True while a status with this id is set on the target.</summary>
        public bool IsTargetStatusOn(string statusId) { return _targetStatusIds.Contains(statusId); }

        /// <summary>The class's first held item that grants the two-hand staff cast reduction, or null when the class owns no such item.</summary>
        public string TwoHandStaffItemId(string classId)
        {
            ClassDefinition ClassDef;
            if (classId == null || _world.Classes == null || !_world.Classes.TryGetValue(classId, out ClassDef) || ClassDef.HeldItems == null) return null;
            foreach (var Item in ClassDef.HeldItems) if (Item.GrantsTwoHandStaffCastReduction) return Item.Id;
            return null;
        }

        /// <summary>True when the class owns a two-hand staff; otherwise reason says why not.</summary>
        public bool TwoHandStaffAvailable(string classId, out string reason)
        {
            if (TwoHandStaffItemId(classId) != null) { reason = null; return true; }
            reason = "no 2H item";
            return false;
        }

        public void SetHalo(bool on)
        {
            _halo = on;
            // Clearing Halo submits a zero-second status so the next cast sees no Halo; turning it
            // on only takes effect as a support step at the next cast.
            if (!on) _world.Submit(new SetStatusCommand(CasterId, HaloStatusId, 0));   // the condition applies at cast time, so an already-applied Halo must be cleared now
        }

        public void SetCanticle(bool on)
        {
            _canticle = on;
            // The song cannot be cleared by a status command, so the lab is Reset before the next
            // cast instead.
            if (!on) _canticleStale = true;   // the song lingers; the next cast Resets the lab first
        }

        public void SetQuickeningRite(bool on)
        {
            _quickening = on;
            if (!on) _world.Submit(new SetStatusCommand(CasterId, QuickeningRiteStatusId, 0));
        }

        /// <summary>Switches the caster to hold its class's two-hand staff. Refused (returns false) when the class has no 2H item.</summary>
        public bool SetTwoHandStaff(bool on)
        {
            string Reason;
            // A refused request also clears an earlier wish, so TwoHandStaffOn stays false for
            // this class.
            if (on && !TwoHandStaffAvailable(SelectedClassId, out Reason)) { _twoHandRequested = false; return false; }
            _twoHandRequested = on; return true;
        }

        public void SetCasterSlow(bool on)
        {
            _slow = on;
            _world.Submit(SlowCommand(on));
        }

        private SetAreaSlowCommand SlowCommand(bool on)
        {
            SkillDefinition SlowDef;
            // Turning the slow off, or missing data for the slow skill, submits zero percentages,
            // which clears the aura.
            if (!on || _world.Skills == null || !_world.Skills.TryGetValue(SlowSourceSkillId, out SlowDef)) return new SetAreaSlowCommand(CasterId, SlowSourceSkillId, 0, 0, 0);   // clear
            // Read the slow values from the skill the lab uses as its slow aura.
            return new SetAreaSlowCommand(CasterId, SlowSourceSkillId, SlowDef.SlowMovePercent, SlowDef.SlowCastTimePercent, SlowDef.SlowAttackIntervalPercent);
        }

        public void SetTargetFrozen(bool on)
        {
            _targetFrozen = on;
            // Freeze is cleared on both the dummy and the ally because either may have been the
            // target.
            if (!on) foreach (var Target in TargetCandidates()) _world.Submit(new SetFrozenCommand(Target, 0));
        }

        /// <summary>Sets a generic status on the target. Applied at cast time; spell-damage passives read it.</summary>
        public void SetTargetStatus(string statusId, bool on)
        {
            if (string.IsNullOrEmpty(statusId)) return;
            if (on) _targetStatusIds.Add(statusId);
            else { _targetStatusIds.Remove(statusId); foreach (var Target in TargetCandidates()) _world.Submit(new SetStatusCommand(Target, statusId, 0)); }
        }

        /// <summary>Every unit a target status may sit on — the dummy (when present), then the ally — so a cleanup covers both.</summary>
        private IEnumerable<EntityId> TargetCandidates()
        {
            var Dummy = DummyId; if (Dummy != null) yield return Dummy.Value; yield return AllyId;
        }

        /// <summary>Which side is watching the Skill Lab.</summary>
        public SkillLabViewerSide Viewer { get; private set; }

        /// <summary>Switches which side the lab shows the World from.</summary>
        public void SetViewer(SkillLabViewerSide side)
        {
            Viewer = side;
            _world.SetViewerTeam(SkillLabViewer.TeamOf(side));
        }

        /// <summary>The class the viewer has selected.</summary>
        public string SelectedClassId { get; private set; }

        /// <summary>The selected skill — reset to the class's first skill whenever the class changes or the selection is not one of its skills. Null when the class has no skills.</summary>
        public string SelectedSkillId { get; private set; }

        /// <summary>True while a cast is in flight — or while its support steps are pending. Gates the UI's cast button and the class/skill pickers.</summary>
        public bool IsBusy { get { return _pending != null && !_pending.Finished; } }

        /// <summary>The outcome of the last cast this session submitted — Breakdown is set when the main cast heads to the World, the World-driven fields when its events land. A UI should listen on CastFinished rather than polling.</summary>
        public SkillLabCastResult LastResult { get; private set; }

        /// <summary>Raised once a cast's outcome is read (main cast completed, interrupted, rejected, timed out, or a support step failed).</summary>
        public event Action<SkillLabCastResult> CastFinished;

        /// <summary>The lab's dummy — the lowest-id monster entity, or null when there is none. Re-reads the World's entity table every call.</summary>
        public EntityId? DummyId
        {
            get
            {
                EntityId? Result = null;
                foreach (var Entity in _world.State.Entities)
                {
                    if (Entity.Kind != EntityKind.EnemyDummy) continue;
                    // The lowest id wins, so the same monster is picked on every call while the
                    // entity table is unchanged.
                    if (Result == null || Entity.Id.Value < Result.Value.Value) Result = Entity.Id;
                }
                return Result;
            }
        }

        /// <summary>Gives the caster, the support and the ally infinite SP, selects the selected class's first skill and takes its preset build.</summary>
        public void Initialize()
        {
            foreach (var Id in new[] { CasterId, SupportId, AllyId }) _world.Submit(new SetInfiniteSpCommand(Id, true));
            var Skills = SkillsOf(SelectedClassId);
            SelectedSkillId = Skills.Count > 0 ? Skills[0].Id : null;
            // The preset is taken as applied without a submit, so ApplyBuild sends nothing until
            // the target build differs.
            _appliedBuild = PresetBuild;
            if (_usePreset) UsePreset();
        }

        /// <summary>Selects a class by id. A class change switches the caster's class, drops any pending cast and resets the skill selection to the class's first skill. Returns false on an unknown class.</summary>
        public bool SelectClass(string classId)
        {
            if (classId == null || _world.Classes == null || !_world.Classes.ContainsKey(classId)) return false;
            if (classId != SelectedClassId)
            {
                _world.Submit(new SetClassCommand(CasterId, classId));
                // Dropping _pending leaves the old cast unreported: no CastFinished fires for it.
                SelectedClassId = classId; SelectedSkillId = null; _pending = null;     // dropping the wait for the previous class's cast
                _prepRunning = false; _mainSubmitted = false; _steps.Clear();          // the previous class's own support sequence is void
                // The World's build is assumed to become the new class's preset; ApplyBuild
                // compares against that.
                _appliedBuild = PresetBuild;
                if (_usePreset) UsePreset();
            }
            // Also runs when the class is unchanged, which re-validates a stale or null skill
            // selection.
            if (SelectedSkillId == null || !OwnsSkill(classId, SelectedSkillId))
            {
                var Skills = SkillsOf(classId);
                SelectedSkillId = Skills.Count > 0 ? Skills[0].Id : null;
            }
            return true;
        }

        /// <summary>Selects a skill of the selected class. Returns false when the id is not one of that class's own skills.</summary>
        public bool SelectSkill(string skillId)
        {
            if (!OwnsSkill(SelectedClassId, skillId)) return false;
            SelectedSkillId = skillId;
            return true;
        }

        private bool OwnsSkill(string classId, string skillId)
        {
            ClassDefinition ClassDef;
            if (classId == null || skillId == null || _world.Classes == null || !_world.Classes.TryGetValue(classId, out ClassDef)) return false;
            foreach (var Own in ClassDef.SkillIds) if (Own == skillId) return true;
            return false;
        }

        /// <summary>Catalogue of a class's skills in its skillIds order, each reporting whether it is castable and why not. Unknown class → empty list.</summary>
        public IReadOnlyList<SkillLabSkillInfo> SkillsOf(string classId)
        {
            var Result = new List<SkillLabSkillInfo>();
            ClassDefinition ClassDef;
            if (classId == null || _world.Classes == null || !_world.Classes.TryGetValue(classId, out ClassDef)) return Result;
            foreach (var Id in ClassDef.SkillIds)
            {
                var Info = new SkillLabSkillInfo { Id = Id, Name = _nameOf(Id) };
                SkillDefinition SkillDef;
                if (_world.Skills != null && _world.Skills.TryGetValue(Id, out SkillDef))
                {
                    Info.Targeting = SkillDef.TargetingType; Info.BaseCastMs = SkillDef.BaseCastTimeMs;
                    Info.SkillDelayMs = SkillDef.SkillDelayMs; Info.CooldownMs = SkillDef.CooldownMs;
                    // A skill the World once rejected as NotBuilt stays disabled for the rest of
                    // the session.
                    if (_notBuilt.Contains(Id)) { Info.Castable = false; Info.Reason = "not built yet"; }
                }
                else { Info.Castable = false; Info.Reason = "no design data"; }
                Result.Add(Info);
            }
            return Result;
        }

        /// <summary>Starts a cast (IsBusy is true before this returns): any enabled support buffs the caster lacks are queued as support casts (Halo, then Canticle, then Quickening Rite), and the main cast goes into the World once the last has landed. Returns false while another cast is pending, or when the cast was aborted at once (the result carries the message and CastFinished has fired).</summary>
        public bool Cast(string skillId = null)
        {
            if (skillId == null) skillId = SelectedSkillId;
            if (IsBusy) return false;
            var Result = new SkillLabCastResult { ClassId = SelectedClassId, SkillId = skillId };
            LastResult = Result; _pending = Result;
            _prepRunning = false; _mainSubmitted = false; _steps.Clear();
            SkillDefinition SkillDef;
            // Every abort path still sets LastResult and fires CastFinished, so a failed start is
            // reported like any other finished cast.
            if (skillId == null || !OwnsSkill(SelectedClassId, skillId) || _world.Skills == null || !_world.Skills.TryGetValue(skillId, out SkillDef)) return Abort(Result, $"unknown skill for {SelectedClassId}");
            Zalrotro.Simulation.EntitySnapshot CasterEntity = default;
            if (!_world.State.TryGetEntity(CasterId, out CasterEntity)) return Abort(Result, "no caster");
            _pendingSkill = SkillDef;
            // a pending reset runs before this cast, then the cast is pending again
            if (_canticleStale) { _canticleStale = false; ResetLab(); _pending = Result; LastResult = Result; }
            ApplyBuild();
            // The caster is re-read after the reset and the build submit so the buff checks below
            // see the current statuses rather than the snapshot taken before them.
            if (!_world.State.TryGetEntity(CasterId, out CasterEntity)) return Abort(Result, "no caster");
            // Steps are queued in a fixed order, Halo, then Canticle, then Quickening Rite, and a
            // buff the caster already carries adds no step.
            if (_halo && !HasStatus(CasterEntity, HaloStatusId)) _steps.Add(new BuffStep { SkillId = HaloSkillId });
            if (_canticle && !HasSongEffect(CasterEntity, CanticleSkillId)) _steps.Add(new BuffStep { SkillId = CanticleSkillId });
            if (_quickening && !HasStatus(CasterEntity, QuickeningRiteStatusId)) _steps.Add(new BuffStep { SkillId = QuickeningRiteSkillId });
            _prepRunning = true;
            Pump();
            // A non-null LabMessage means Abort ran inside this call; a successful start leaves it
            // null.
            return Result.LabMessage == null;   // Abort has already fired CastFinished — the caller treats false as "done, with a message"
        }

        /// <summary>The prerequisite loop: begin the next step when the support is ready, advance when its effect is recorded, submit the main cast when none are left. OnEvents calls this after every World step.</summary>
        private void Pump()
        {
            Zalrotro.Simulation.EntitySnapshot CasterEntity = default;
            while (_prepRunning && _pending != null && !_pending.Finished)
            {
                // No steps left means every buff is in place, so the loop ends by submitting the
                // main cast; an empty queue straight from Cast submits it in the same call.
                if (_steps.Count == 0) { _prepRunning = false; SubmitMain(); return; }
                var Step = _steps[0];
                var Now = _world.State.Tick;
                if (Step.FirstTick < 0) Step.FirstTick = Now;
                // The timeout is measured in ticks times TickSeconds from the tick the step was
                // first pumped, so a step retried after a busy reject keeps its original start;
                // with 15 s and 0.05 s ticks the step aborts once more than 300 ticks have passed.
                if ((Now - Step.FirstTick) * _world.TickSeconds > BuffStepTimeoutSeconds) { AbortPrep($"support {Step.SkillId} timed out"); return; }
                if (!Step.Begun)
                {
                    // A support still casting or under skill delay would have the step rejected,
                    // so the step waits here and Pump retries after the next World step.
                    if (!SupportReady()) return;
                    BeginStep(Step);                          // may abort, or is requeued after a recoverable reject
                    // Pump returns after a begin, so at most one support cast is submitted per
                    // call; the step's completion is only read from later events.
                    return;
                }
                // A begun step waits for its CastCompletedEvent, which ReadCastEvents records
                // before Pump runs again.
                if (!Step.Completed) return;
                // A song's linger entry may not have landed by the tick its CastCompletedEvent was read — hold the step open until the effect is observable; the timeout guard above still bounds the wait.
                if (Step.SkillId == CanticleSkillId && _world.State.TryGetEntity(CasterId, out CasterEntity) && !HasSongEffect(CasterEntity, CanticleSkillId)) return;
                // Only a completed step whose effect is observable leaves the queue, and the loop
                // then moves straight on to the next step in the same call.
                _steps.RemoveAt(0);
            }
        }

        /// <summary>True when the support is neither casting nor under a skill delay.</summary>
        private bool SupportReady()
        {
            Zalrotro.Simulation.EntitySnapshot SupportEntity = default;
            if (!_world.State.TryGetEntity(SupportId, out SupportEntity)) return false;
            return !SupportEntity.IsCasting && SupportEntity.SkillDelayRemainingSeconds <= 1e-9;
        }

        private void BeginStep(BuffStep step)
        {
            var State = _world.State;
            SkillDefinition SkillDef;
            if (_world.Skills == null || !_world.Skills.TryGetValue(step.SkillId, out SkillDef)) { AbortPrep($"no design data for {step.SkillId}"); return; }
            Zalrotro.Simulation.EntitySnapshot SupportEntity = default, CasterEntity = default;
            if (!State.TryGetEntity(SupportId, out SupportEntity) || !State.TryGetEntity(CasterId, out CasterEntity)) { AbortPrep("no support"); return; }
            // put a held item the skill allows in the support's hand
            if (SkillDef.AllowedHeldItemIds != null && SkillDef.AllowedHeldItemIds.Count > 0 && !Contains(SkillDef.AllowedHeldItemIds, SupportEntity.CurrentHeldItemId))
                _world.Submit(new SwitchHeldItemCommand(SupportId, SkillDef.AllowedHeldItemIds[0]));
            ICommand Begin;
            if (SkillDef.TargetingType == SkillTargetingType.Self) Begin = new CastSelfSkillCommand(SupportId, step.SkillId);
            else Begin = ClickCommandResolver.ResolveSkillCast(State, SupportId, step.SkillId, CasterEntity.CurrentCell, _world.Skills);
            if (Begin == null) { AbortPrep($"the support cannot aim {step.SkillId} at the caster"); return; }
            // Begun is set before submitting so that a reject event for this step can reset it.
            step.Begun = true;
            _world.Submit(Begin);
        }

        private void AbortPrep(string message)
        {
            _prepRunning = false; _steps.Clear();
            // A prep that is aborted after the result already finished does not report twice.
            if (_pending != null && !_pending.Finished) { _pending.LabMessage = message; Finish(_pending); }
        }

        private void SubmitMain()
        {
            var State = _world.State;
            var Result = _pending;
            SkillDefinition SkillDef = _pendingSkill;
            Zalrotro.Simulation.EntitySnapshot CasterEntity = default;
            if (!State.TryGetEntity(CasterId, out CasterEntity)) { Abort(Result, "no caster"); return; }
            var DesiredHand = DesiredHeldItem(SkillDef, CasterEntity);
            // The hand switch, the slow and the target statuses are all submitted before the main
            // cast so they are in place when it starts.
            if (DesiredHand != null && DesiredHand != CasterEntity.CurrentHeldItemId) _world.Submit(new SwitchHeldItemCommand(CasterId, DesiredHand));
            // Re-submits the slow when the status is missing, which a reset clears.
            if (_slow && !HasStatus(CasterEntity, SlowCastStatusId)) _world.Submit(SlowCommand(true));   // re-arm the caster's slow when it is missing (e.g. after a reset)
            ICommand Main;
            Zalrotro.Simulation.Grid.Cell Cell;
            EntityId? Target;
            Zalrotro.Simulation.EntitySnapshot TargetEntity = default;
            switch (SkillDef.TargetingType)
            {
                case SkillTargetingType.Ground:
                    if (!TryGroundCell(State, CasterEntity, SkillDef, out Cell)) { Abort(Result, "no target cell"); return; }
                    Main = new CastSkillAtCellCommand(CasterId, SkillDef.Id, Cell);
                    break;
                case SkillTargetingType.Self:
                    Main = new CastSelfSkillCommand(CasterId, SkillDef.Id);
                    break;
                default:   // Unit
                    Target = UnitTarget(SkillDef.TargetRule);
                    if (Target == null || !State.TryGetEntity(Target.Value, out TargetEntity)) { Abort(Result, "no target unit"); return; }
                    Main = ClickCommandResolver.ResolveSkillCast(State, CasterId, SkillDef.Id, TargetEntity.CurrentCell, _world.Skills);
                    if (Main == null) { Abort(Result, "no target unit"); return; }
                    break;
            }
            ApplyTargetStatuses(SkillDef, State);
            Zalrotro.Simulation.EntitySnapshot CasterForBreakdown = default;
            // The breakdown uses the caster as seen before the main command is submitted.
            if (_world.State.TryGetEntity(CasterId, out CasterForBreakdown)) Result.Breakdown = SkillLabBreakdown.Compute(BreakdownInput(SkillDef, CasterForBreakdown));
            // _mainSubmitted is set before Submit so events raised during it are read as the main
            // cast's.
            _mainSubmitted = true;
            // The deadline allows twice the base cast time plus 8 s, converted to ticks and
            // rounded up; for a 2000 ms cast at 0.05 s per tick that is (2 × 2 + 8) / 0.05 = 240
            // ticks. The Max guard keeps a zero TickSeconds from dividing by zero.
            _mainDeadlineTick = _world.State.Tick + (long)Math.Ceiling(((SkillDef.BaseCastTimeMs / 1000.0) * 2.0 + 8.0) / Math.Max(1e-6, _world.TickSeconds));
            _world.Submit(Main);
        }

        /// <summary>The held item the caster should switch to for this cast, or null to keep its hand: the class's two-hand staff when requested and allowed; an allowed item (the class's own first) when the current one is not allowed; the class's default item when the staff is held but no longer requested.</summary>
        private string DesiredHeldItem(SkillDefinition skill, Zalrotro.Simulation.EntitySnapshot caster)
        {
            var AllowedIds = skill.AllowedHeldItemIds;
            bool Allowed(string id) { return AllowedIds == null || AllowedIds.Count == 0 || Contains(AllowedIds, id); }
            var TwoHandItem = TwoHandStaffItemId(SelectedClassId);
            // The staff wins only while requested and allowed by the skill; otherwise the current
            // hand is checked.
            if (TwoHandItem != null && _twoHandRequested && Allowed(TwoHandItem)) return TwoHandItem;
            ClassDefinition ClassDef;
            if (!Allowed(caster.CurrentHeldItemId))
            {
                if (_world.Classes.TryGetValue(SelectedClassId, out ClassDef) && ClassDef.HeldItems != null)
                {
                    foreach (var Id in AllowedIds)
                        foreach (var Item in ClassDef.HeldItems)
                            if (Item.Id == Id) return Id;
                }
                // No class item matches, so the skill's first allowed id is used even if the class
                // does not hold it.
                return AllowedIds[0];
            }
            // A staff still in hand after the request is dropped goes back to the class default.
            if (TwoHandItem != null && !_twoHandRequested && caster.CurrentHeldItemId == TwoHandItem && _world.Classes.TryGetValue(SelectedClassId, out ClassDef) && ClassDef.DefaultHeldItemId != null && Allowed(ClassDef.DefaultHeldItemId)) return ClassDef.DefaultHeldItemId;
            return null;
        }

        /// <summary>The cell a Ground cast strikes: position skills aim three cells along X from the caster; everything else aims at the ally or the dummy.</summary>
        private bool TryGroundCell(Zalrotro.Simulation.WorldState state, Zalrotro.Simulation.EntitySnapshot caster, SkillDefinition skill, out Zalrotro.Simulation.Grid.Cell cell)
        {
            cell = default;
            // Position skills aim three cells along X, and the result is never checked for
            // reachability.
            if (skill.IsPositionSkill) { cell = new Zalrotro.Simulation.Grid.Cell(caster.CurrentCell.X + 3, caster.CurrentCell.Y); return true; }
            EntityId? Pick = _targetAlly ? AllyId : DummyId;
            Zalrotro.Simulation.EntitySnapshot Picked = default;
            if (Pick != null && state.TryGetEntity(Pick.Value, out Picked)) { cell = Picked.CurrentCell; return true; }
            return false;
        }

        private void ApplyTargetStatuses(Zalrotro.Simulation.DesignData.SkillDefinition skill, Zalrotro.Simulation.WorldState state)
        {
            EntityId? To = StatusTargetFor(skill);
            Zalrotro.Simulation.EntitySnapshot Entity = default;
            if (To == null || !state.TryGetEntity(To.Value, out Entity)) return;
            // A previous cast may have thawed it, so Freeze is re-applied for 120 s when missing.
            if (_targetFrozen && !Entity.IsFrozen) _world.Submit(new SetFrozenCommand(To.Value, StatusSeconds));   // a previous cast may have thawed it
            foreach (var StatusId in _targetStatusIds) if (!HasStatus(Entity, StatusId)) _world.Submit(new SetStatusCommand(To.Value, StatusId, StatusSeconds));
        }

        private EntityId? StatusTargetFor(SkillDefinition skill)
        {
            // Unit skills follow the targeting rule; ground and self skills use the ally or the
            // dummy per TargetAlly.
            return skill.TargetingType == SkillTargetingType.Unit ? UnitTarget(skill.TargetRule) : (_targetAlly ? AllyId : DummyId);
        }

        // ---- Expected-breakdown inputs ----

        /// <summary>The expectation's inputs for one main cast: the skill, the applied build, Quickening Rite, the caster's slow, Halo's DEX bonus, the caster's held item and the cast and delay reductions of the friendly songs on the caster.</summary>
        private SkillLabBreakdownInput BreakdownInput(SkillDefinition skill, Zalrotro.Simulation.EntitySnapshot caster)
        {
            // The slow percentage comes from the same slow skill the lab uses as its aura, and is
            // 0 without the status.
            var Input = new SkillLabBreakdownInput { Skill = skill, Build = _appliedBuild ?? PresetBuild, QuickeningRite = HasStatus(caster, QuickeningRiteStatusId), SlowCastPercent = HasStatus(caster, SlowCastStatusId) && _world.Skills.TryGetValue(SlowSourceSkillId, out var SlowDef) ? SlowDef.SlowCastTimePercent : 0 };
            if (HasStatus(caster, HaloStatusId) && _world.Skills.TryGetValue(HaloSkillId, out var HaloDef)) Input.HaloDexBonus = HaloDef.StatBonusDex;
            if (caster.CurrentHeldItemId != null && _world.Classes.TryGetValue(SelectedClassId, out var ClassDef) && ClassDef.HeldItems != null)
                foreach (var HeldItem in ClassDef.HeldItems) if (HeldItem.Id == caster.CurrentHeldItemId) { Input.HeldItem = HeldItem; break; }
            // Friendly song reductions add up, so two songs at 10% each give a 0.2 fraction.
            foreach (var Pair in _world.Skills) { var Tile = Pair.Value; if (Tile.IsSong && !Tile.SongAffectsEnemies && HasSongEffect(caster, Tile.Id)) { Input.SongCastReductionFraction += Tile.SongCastTimeReductionPercent / 100.0; Input.SongDelayReductionFraction += Tile.SongSkillDelayReductionPercent / 100.0; } }   // every friendly song on the caster at cast time
            return Input;
        }

        private static bool HasStatus(Zalrotro.Simulation.EntitySnapshot unit, string statusId)
        {
            // Freeze is tracked as a flag, not a generic status, so its id is checked separately.
            if (statusId == FrozenStatusId && unit.IsFrozen) return true;
            var Statuses = unit.GenericStatuses;
            if (Statuses == null) return false;
            for (var I = 0; I < Statuses.Count; I++) if (Statuses[I].StatusId == statusId) return true;
            return false;
        }

        /// <summary>True while a song lingers on the unit, or a living teammate performing it stands within the song's footprint radius.</summary>
        private bool HasSongEffect(Zalrotro.Simulation.EntitySnapshot unit, string songId)
        {
            var Lingers = unit.SongLingers;
            if (Lingers != null)
                for (var I = 0; I < Lingers.Count; I++) if (Lingers[I].StatusId.StartsWith(songId, StringComparison.Ordinal)) return true;
            SkillDefinition SongDef;
            if (!_world.Skills.TryGetValue(songId, out SongDef)) return false;
            foreach (var Performer in _world.State.Entities)
                if (Performer.PerformingSongId == songId && !Performer.IsDead && Performer.Team == unit.Team && Performer.CurrentCell.ChebyshevDistanceTo(unit.CurrentCell) <= SongDef.FootprintRadiusCells) return true;
            return false;
        }

        // ---- Replica events ----

        public void OnEvents(IReadOnlyList<ISimEvent> events)
        {
            if (events != null)
            {
                foreach (var Event in events)
                {
                    if (Event is BuildAppliedEvent Applied)
                    {
                        if (!Applied.EntityId.Equals(CasterId)) continue;
                        _appliedBuild = Applied.Build;
                        BuildRejected = null;
                        continue;
                    }
                    if (Event is BuildRejectedEvent Rejected)
                    {
                        if (!Rejected.EntityId.Equals(CasterId)) continue;
                        BuildRejected = Rejected.Reason;
                        // Restores the build held before the last submit; the World kept that one.
                        _appliedBuild = _buildBeforeSubmit;   // the World still holds the last accepted build
                    }
                }
                if (_pending != null && !_pending.Finished) ReadCastEvents(events);
            }
            if (_pending == null || _pending.Finished) return;
            if (_prepRunning) { Pump(); return; }
            // The deadline is checked only after the main cast is submitted and the prep has
            // ended.
            if (_mainSubmitted && _world.State.Tick > _mainDeadlineTick) { _mainSubmitted = false; Abort(_pending, "the World gave no result for the cast (timed out)"); }   // a cast the World never reported outcome for would strand the session forever
        }

        private void ReadCastEvents(IReadOnlyList<ISimEvent> events)
        {
            Zalrotro.Simulation.EntitySnapshot Caster = default;
            var Result = _pending;
            foreach (var Event in events)
            {
                // Only the front step reads support events, and only once begun; events for later
                // steps are ignored.
                if (_prepRunning && _steps.Count > 0 && _steps[0].Begun)
                {
                    var Step = _steps[0];
                    if (Event is CastCompletedEvent Landed && Landed.CasterId.Equals(SupportId) && Landed.SkillId == Step.SkillId)
                    { Step.Completed = true; continue; }
                    if (Event is SkillRejectedEvent Declined && Declined.CasterId.Equals(SupportId) && Declined.SkillId == Step.SkillId)
                    {
                        // a support that was still busy retries the step; any other rejection aborts the cast with its reason
                        if (Declined.Reason == Zalrotro.Simulation.Events.SkillRejectReason.SkillDelay || Declined.Reason == Zalrotro.Simulation.Events.SkillRejectReason.Motion || Declined.Reason == Zalrotro.Simulation.Events.SkillRejectReason.Busy) { Step.Begun = false; continue; }
                        AbortPrep($"support {Step.SkillId} rejected: {Declined.Reason}"); return;
                    }
                }
                if (_mainSubmitted)
                {
                    if (Event is SkillRejectedEvent Rejected && Rejected.CasterId.Equals(CasterId) && Rejected.SkillId == Result.SkillId)
                    {
                        Result.Rejected = Rejected.Reason;
                        // Remembers NotBuilt so SkillsOf shows the skill disabled.
                        if (Rejected.Reason == Zalrotro.Simulation.Events.SkillRejectReason.NotBuiltYet) _notBuilt.Add(Result.SkillId);
                        _mainSubmitted = false; Finish(Result); return;
                    }
                    if (Event is CastStartedEvent Started && Started.CasterId.Equals(CasterId) && Started.SkillId == Result.SkillId)
                    {
                        Result.Started = true;
                        Result.CastMs = Started.CastDurationSeconds * 1000.0;
                        // prefer the caster's own cast total when it is casting
                        if (_world.State.TryGetEntity(CasterId, out Caster) && Caster.IsCasting) Result.CastMs = Caster.CastTotalSeconds * 1000.0;
                        continue;
                    }
                    if (Event is CastInterruptedEvent Interrupted && Interrupted.CasterId.Equals(CasterId) && Interrupted.SkillId == Result.SkillId)
                    {
                        Result.Interrupted = true;
                        _mainSubmitted = false; Finish(Result); return;
                    }
                    if (Event is CastCompletedEvent Completed && Completed.CasterId.Equals(CasterId) && Completed.SkillId == Result.SkillId)
                    {
                        Result.Completed = true;
                        Result.Fizzled = Completed.Fizzled;
                        if (_world.State.TryGetEntity(CasterId, out Caster))
                        {
                            // Delay and cooldown are read right after completion, so they show the
                            // full remaining values.
                            Result.SkillDelayMs = Caster.SkillDelayRemainingSeconds * 1000.0;
                            Result.CooldownMs = Caster.CooldownsRemainingSeconds.TryGetValue(Result.SkillId, out var Remaining) ? Remaining * 1000.0 : 0;
                        }
                        _mainSubmitted = false; Finish(Result); return;
                    }
                }
            }
        }

        /// <summary>Resets the World, re-grants infinite SP to the caster, the support and the ally, and drops any pending cast wait without raising CastFinished.</summary>
        public void ResetLab()
        {
            _world.Submit(new ResetCommand());
            foreach (var Id in new[] { CasterId, SupportId, AllyId }) _world.Submit(new SetInfiniteSpCommand(Id, true));
            // No CastFinished is raised for a cast dropped here.
            _pending = null; _prepRunning = false; _mainSubmitted = false; _steps.Clear();
            _canticleStale = false;
        }

        private void Finish(SkillLabCastResult result)
        {
            LastResult = result;
            CastFinished?.Invoke(result);
        }

        private bool Abort(SkillLabCastResult result, string message)
        {
            result.LabMessage = message;
            Finish(result);
            return false;
        }

        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            for (var I = 0; I < list.Count; I++) if (list[I] == value) return true;
            return false;
        }

        private EntityId? UnitTarget(SkillTargetRule rule)
        {
            // Friendly and Support rules always target the ally; other rules target the dummy
            // unless TargetAlly is set.
            return !_targetAlly && rule != SkillTargetRule.AllyNotSelf && rule != SkillTargetRule.AllyOrSelf ? DummyId : AllyId;
        }

        /// <summary>True while skills resolve against the ally instead of the dummy. Friendly and support skills always target the ally.</summary>
        public bool TargetAlly { get { return _targetAlly; } }
        public void SetTargetAlly(bool ally) { _targetAlly = ally; }
    }
}
