using System;
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Drives the in-game skill bar. It has one slot per equipped class skill with a
    /// hotkey label, the skill icons, the delay and cast chips, the held item cell,
    /// the class's own frame, the status chips and the HP and SP potion cells.
    ///
    /// It reads the local player's loadout (ordered skills, potion counts and held
    /// item) and the local snapshot (delay, cooldowns, sp, held item, cast name). A
    /// click goes through the same path as the keys (SkillInputController /
    /// PotionInputController). A spectator has no local skill input, so the bar
    /// stays hidden.
    /// </summary>
    public sealed class SkillBarController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        [Tooltip("Assigned by the editor scene-builder script. Source of the key bindings and the armed skill.")]
        public SkillInputController skillInput;

        [Tooltip("Assigned by the editor scene-builder script. A click on a potion cell uses the potion.")]
        public PotionInputController potionInput;

        [Tooltip("Assigned by the editor scene-builder script. Source of the Sudden Death flag (the potion lock).")]
        public ClosedTestHudController hud;

        /// <summary>The bar view (visible in the match once built).</summary>
        public SkillBarView View { get; private set; }
        /// <summary>The slot model (built once per held item / binding version).</summary>
        public SkillBarModel Model { get; private set; }
        /// <summary>The own frame state last bound to the view — a test probe.</summary>
        public OwnFrameState Frame { get; private set; }
        /// <summary>The visible status chips (tests read this).</summary>
        public IReadOnlyList<StatusChip> Chips => _chips;

        private string _builtClassAbbreviation = "";
        private string _builtClassName = "";
        private string _builtNickname;
        private string _builtClassId;
        private Zalrotro.Server.Net.Protocol.CharacterSex _builtSex;
        private string _builtHeldItemId;
        private int _builtBindingsVersion = -1;
        private readonly SkillBarEventTracker _events = new SkillBarEventTracker();

        private readonly List<StatusChip> _chips = new List<StatusChip>();
        private readonly StatusTimeFractions _fractions = new StatusTimeFractions();
        private readonly List<float> _fractionList = new List<float>();
        private Func<string, string> _statusLabelOf;
        private readonly Dictionary<string, string> _statusLabels = new Dictionary<string, string>();
        private string _shownHeldItemId;
        private KeyCode _shownHeldKey;

        private void Start()
        {
            if (uiRoot == null) uiRoot = Zalrotro.Presentation.Runtime.ClosedTestUiRoot.Instance;
            if (uiRoot == null || uiRoot.HudRoot == null)
            {
                Debug.LogWarning("SkillBarController: no ClosedTestUiRoot in the scene, the skill bar stays empty.");
                enabled = false;
                return;
            }

            View = new SkillBarView();
            // Hidden until Update confirms a ready, non-spectating local entity with a built
            // model, so the bar never flashes empty for a frame.
            View.Root.style.display = DisplayStyle.None;
            uiRoot.HudRoot.Add(View.Root);
            View.SlotClicked += OnSlotClicked;
            View.PotionClicked += OnPotionClicked;
            // The method group is cached once so Update does not allocate a new delegate every
            // frame when passing the label lookup.
            _statusLabelOf = StatusLabel;

            if (simulationRunner != null)
            {
                // Unsubscribed in OnDestroy, so the runner never calls back into a destroyed
                // component.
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

        private void OnSlotClicked(string skillId)
        {
            if (skillInput != null) skillInput.PressSkill(skillId);
        }

        private void OnPotionClicked(bool hp)
        {
            if (potionInput != null) potionInput.UsePotion(hp ? PotionType.Hp : PotionType.Sp);
        }

        private void HandleEvents(IReadOnlyList<ISimEvent> events)
        {
            if (simulationRunner == null) return;
            // NOTE: Time.unscaledTimeAsDouble, NOT Time.unscaledTime (see PrepScreenController).
            _events.Apply(events, simulationRunner.LocalEntityId, UnityEngine.Time.unscaledTimeAsDouble, Model);
        }

        private void Update()
        {
            if (View == null) return;
            if (simulationRunner == null || !simulationRunner.IsReady
                || !simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var local)
                || IsSpectator())
            {
                SetVisible(false);
                return;
            }
            // This may return without building (input not ready, no class table, empty row). Model
            // then stays null and the bar is hidden further down.
            EnsureBuilt(in local);

            View.SetPotionKeys(SkillBarModel.HotkeyLabel(PotionInputController.HpPotionKey.ToString()),
                SkillBarModel.HotkeyLabel(PotionInputController.SpPotionKey.ToString()));

            var heldKey = LocalProfile.KeyFor(LocalProfile.CurrentClassId, "heldItemSwitch", KeyCode.Z);
            // The held item cell is rebound only when the item or its switch key changed, not
            // every frame.
            if (local.CurrentHeldItemId != _shownHeldItemId || heldKey != _shownHeldKey)
            {
                _shownHeldItemId = local.CurrentHeldItemId;
                _shownHeldKey = heldKey;
                View.BindHeldItem(HudIconCatalog.LoadHeldItem(_shownHeldItemId),
                    ClassKitResolver.HeldItemDisplayName(simulationRunner.Classes, _shownHeldItemId) ?? _shownHeldItemId,
                    SkillBarModel.HotkeyLabel(heldKey.ToString()));
            }

            // The frame's plate names the player (HUD3); networked the roster may
            // resolve after the bar was built.
            if (Model != null && simulationRunner.IsNetworked)
            {
                var nickname = OwnNickname();
                var sex = OwnSex();
                // Networked, the roster can resolve after EnsureBuilt, so the nickname first
                // captured there may be a placeholder. It is compared every frame until it
                // changes.
                if (nickname != _builtNickname || sex != _builtSex)
                {
                    _builtNickname = nickname;
                    _builtSex = sex;
                    View.SetFrameIdentity(_builtClassAbbreviation, nickname, _builtClassName, _builtClassId, sex);
                }
            }

            if (Model == null)
            {
                SetVisible(false);
                return;
            }
            SetVisible(true);
            // This runs after the model exists, because the class is resolved from
            // _builtHeldItemId, which EnsureBuilt sets.
            SubmitOfflineDefaultLoadout();

            var now = UnityEngine.Time.unscaledTimeAsDouble;
            var suddenDeath = hud != null && hud.CurrentView.Known && hud.CurrentView.Phase == MatchPhase.SuddenDeath;
            var armedId = skillInput != null ? skillInput.ArmedSkillId : null;

            // SKL-10: a "+" follow-up is ARMED only while its seed is live — without
            // one it cannot fire (the server rejects it: NoTarget), so the bar dims
            // it the way a plus row dims on another held item, and its cooldown
            // overlay is the re-arm wait (the longest-armed seed decides).
            bool? hasSeeds = null;
            // The armed slot answers from its own stage. Every other slot shares one lazily
            // computed "any live seed" flag, so LocalLiveSeeds is queried at most once for this
            // check per frame.
            bool FollowUpActive(string slotId)
            {
                if (armedId != null && SkillStages.SlotOf(simulationRunner.Skills, armedId) == slotId)
                    return SkillStages.IsFollowUpStage(simulationRunner.Skills, armedId);
                // hasSeeds caches the first answer, so every later slot in this frame reuses it.
                return hasSeeds ?? (hasSeeds = simulationRunner.LocalLiveSeeds().Count > 0).Value;
            }

            var cooldowns = local.CooldownsRemainingSeconds;
            if (simulationRunner.Skills != null)
            {
                foreach (var slot in Model.Slots)
                {
                    if (!simulationRunner.Skills.TryGetValue(slot.SkillId, out var row)
                        || row.FollowUpSkillId == null) continue;
                    // The arm wait is how long until a follow-up can fire again. It is merged into
                    // the follow-up's cooldown so the overlay shows the larger value, for example
                    // a 1.5 s cooldown and a 3 s arm wait show as 3 s.
                    var armRemaining = SkillStages.ArmRemainingSeconds(row, simulationRunner.LocalLiveSeeds());
                    if (armRemaining <= 0d) continue;
                    // The merge copies the snapshot's dictionary instead of writing into it. The
                    // copy then replaces cooldowns, so a later slot merges on top of the earlier
                    // ones.
                    var merged = new Dictionary<string, double>();
                    if (cooldowns != null) foreach (var kv in cooldowns) merged[kv.Key] = kv.Value;
                    merged.TryGetValue(row.FollowUpSkillId, out var existing);
                    merged[row.FollowUpSkillId] = Math.Max(existing, armRemaining);
                    cooldowns = merged;
                }
            }

            var input = new SkillBarInput(
                local.SkillDelayRemainingSeconds,
                cooldowns,
                local.HasSp, local.CurrentSp,
                armedId,
                local.CurrentHeldItemId,
                suddenDeath,
                OfflineKnown(_events.HpPotionCount), OfflineKnown(_events.SpPotionCount),
                now, FollowUpActive);
            Model.Update(in input);

            View.BindSlots(Model);
            View.BindPotions(Model);
            string delaySourceName = null;
            // The delay source may be a skill no longer on the bar, for example after a held item
            // switch. It then has no name and the chip shows only the time.
            if (Model.DelaySourceSkillId != null && Model.TryGetIndex(Model.DelaySourceSkillId, out var delaySourceIndex))
            {
                delaySourceName = SkillBarView.UnwrapName(Model.Slots[delaySourceIndex].Name);
            }
            View.BindDelayChip(Model.DelaySeconds, delaySourceName);
            var cast = CastChipText.For(armedId, local.CastingSkillId);
            View.BindCastChip(cast.Item1, cast.Item2, cast.Item3);

            Frame = OwnFrameModel.Compute(local.HasHp, local.CurrentHp, local.MaxHp,
                local.HasSp, local.CurrentSp, local.MaxSp);
            View.BindFrame(Frame);
            OwnStatusModel.Compute(local.IsFrozen, local.IsStoned, local.GenericStatuses, _statusLabelOf, _chips,
                local.FrozenRemainingSeconds);
            View.BindStatusChips(_chips);
            _fractions.Update(_chips, _fractionList);
            View.BindStatusFractions(_fractionList);
        }

        /// <summary>
        /// Offline there is no match payload, so no loadout event arrives and the
        /// tracker keeps its -1 sentinel. Once the offline default loadout has been
        /// submitted, an unknown count is reported as 0; networked, and offline before
        /// the submission, the count is passed on as it is.
        /// </summary>
        private int OfflineKnown(int count)
        {
            // -1 means unknown. It is turned into 0 only offline and only once the default loadout
            // has gone out, since no LoadoutAppliedEvent ever arrives offline.
            if (count >= 0 || simulationRunner.IsNetworked || _offlineLoadoutClassId == null) return count;
            return 0;
        }

        // Offline the class's first preset build is submitted as the loadout once the
        // bar is built for that class. Networked the server assigns the loadout.
        private string _offlineLoadoutClassId;

        private void SubmitOfflineDefaultLoadout()
        {
            // A known hp count means a loadout was already applied, so nothing is submitted again.
            if (simulationRunner.IsNetworked || _events.HpPotionCount >= 0 || simulationRunner.Classes == null) return;
            var classId = ClassKitResolver.ClassIdOfOwn(simulationRunner.Classes, _builtHeldItemId);
            // Submitted at most once per class. A class with no preset builds submits nothing and
            // its counts stay unknown.
            if (classId == null || classId == _offlineLoadoutClassId
                || !simulationRunner.Classes.TryGetValue(classId, out var cls)
                || cls.PresetBuilds == null || cls.PresetBuilds.Count == 0) return;
            _offlineLoadoutClassId = classId;
            var preset = PrepAutoSubmit.FromPreset(cls, simulationRunner.Config, 0);
            simulationRunner.SubmitCommand(new SubmitLoadoutCommand(
                simulationRunner.LocalEntityId, preset.HpPotions, preset.SpPotions));
        }

        // HudModeResolver grants the bar only where there is local skill input.
        private bool IsSpectator() => !HudModeResolver.WidgetsFor(simulationRunner.HudMode).SkillBar;

        private void SetVisible(bool visible)
        {
            // Hide any open skill tip with its bar (S2b): the tooltip is parented to
            // the HUD root, outside this panel, and would otherwise outlive the bar.
            if (!visible) View.HideSkillTip();
            var displayStyle = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The style is written only when it changes, to avoid needless UI Toolkit restyles
            // every frame.
            if (View.Root.style.display != displayStyle) View.Root.style.display = displayStyle;
        }

        /// <summary>
        /// (Re)build the slot model when the local's held item changes or its bindings move.
        /// </summary>
        private void EnsureBuilt(in EntitySnapshot local)
        {
            if (skillInput == null || !skillInput.IsReady || simulationRunner.Classes == null) return;
            // A rebuild happens only on a new held item or a new binding version. Otherwise the
            // model, with its flash and cast state, is kept.
            if (local.CurrentHeldItemId == _builtHeldItemId
                && skillInput.BindingsVersion == _builtBindingsVersion
                && Model != null)
            {
                return;
            }

            var classes = simulationRunner.Classes;
            var ownClass = ClassKitResolver.ClassOfHeldItem(classes, local.CurrentHeldItemId);
            // The row is COMPLETE (SKL-08a): base skill plus every documented
            // "+" follow-up.
            var ids = SkillKeyLayout.Row(ownClass, local.CurrentHeldItemId, simulationRunner.Skills);
            // Never serve the bar an empty row.
            if (ids.Count == 0 && string.IsNullOrEmpty(local.CurrentHeldItemId)) return;

            var bindings = new List<KeyValuePair<string, string>>(skillInput.OrderedBindings.Count);
            foreach (var kv in skillInput.OrderedBindings) bindings.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.ToString()));
            // The source row's class is authoritative — it does not depend on the entity
            // roster having resolved by now (CLS-10).
            var classId = ClassKitResolver.ClassIdOfOwn(classes, local.CurrentHeldItemId);
            // Networked, the assigned class decides the icon set.
            if (simulationRunner.IsNetworked && simulationRunner.Network != null
                && !string.IsNullOrEmpty(simulationRunner.Network.AssignedClassId))
            {
                classId = simulationRunner.Network.AssignedClassId;
            }
            var slots = SkillBarModel.BuildSlots(
                ids, bindings, simulationRunner.Skills,
                id => Loc.TDyn("skill." + id + ".short"),
                SkillBarModel.HotkeyLabel);
            // Plus-row names for the rejection toast (SKL-12b).
            var skills = simulationRunner.Skills;
            var followUps = SkillBarModel.BuildFollowUps(ids, skills,
                id => Loc.TDyn("skill." + id + ".short"));
            // The model's allow check closes over this skill table snapshot. A changed table takes
            // effect only on the next rebuild.
            Model = new SkillBarModel(slots,
                (skillId, held) => ItemAllowsSkill(skills, skillId, held),
                followUps);

            View.BuildSlots(slots, skillId => SkillIconCatalog.Load(classId, skillId));
            if (classId != null)
            {
                _builtClassAbbreviation = Loc.TDyn("class." + classId + ".abbr");
                _builtClassName = Loc.TDyn("class." + classId);
            }
            else
            {
                _builtClassAbbreviation = "";
                _builtClassName = "";
            }
            _builtNickname = OwnNickname();
            _builtClassId = classId;
            _builtSex = OwnSex();
            View.SetFrameIdentity(_builtClassAbbreviation, _builtNickname, _builtClassName, classId, _builtSex);
            _builtHeldItemId = local.CurrentHeldItemId;
            _builtBindingsVersion = skillInput.BindingsVersion;
        }

        private CharacterSex OwnSex()
            => KeyposeClassResolver.ResolveSex(
                simulationRunner.LocalEntityId,
                simulationRunner.IsNetworked ? simulationRunner.Roster : null,
                true,
                simulationRunner.OfflineSex);

        private string OwnNickname()
        {
            // Offline there is no roster; the plate shows the localized offline name.
            if (!simulationRunner.IsNetworked) return Loc.T("frame.offlineName");
            // Linear scan: ≤5 entries, allocation-free.
            var roster = simulationRunner.Roster;
            for (int i = 0; i < roster.Count; i++)
            {
                if (roster[i].PlayerId == simulationRunner.NetworkPlayerId) return roster[i].Nickname;
            }
            // If the roster has no entry for this player yet, a numbered fallback name is shown.
            // Update replaces it once the roster resolves.
            return Loc.T("frame.playerName", ("id", simulationRunner.NetworkPlayerId));
        }

        /// <summary>Allows every skill on every held item.</summary>
        public static bool ItemAllowsSkill(string skillId, string heldItemId)
            => true;

        /// <summary>
        /// A skill that lists its allowed held items is allowed only on those; a skill
        /// without such a list, or without a skill table, is always allowed.
        /// </summary>
        public static bool ItemAllowsSkill(IReadOnlyDictionary<string, SkillDefinition> skills, string skillId, string heldItemId)
        {
            // A null skill id, an unknown skill, or no allow list all count as allowed. An empty
            // allow list allows nothing.
            if (skills == null || skillId == null || !skills.TryGetValue(skillId, out var row)
                || row.AllowedHeldItemIds == null) return true; // no table (offline) → always allowed
            foreach (var allowed in row.AllowedHeldItemIds)
            {
                if (allowed == heldItemId) return true;
            }
            return false;
        }

        private string StatusLabel(string statusId)
        {
            // Each status label is localized once and then cached for the lifetime of the
            // component.
            if (!_statusLabels.TryGetValue(statusId, out var label))
            {
                label = Loc.TDyn("status." + statusId);
                _statusLabels[statusId] = label;
            }
            return label;
        }
    }
}
