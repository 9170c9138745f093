using System.Collections;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Reads skill key input and submits the local player's commands through
    /// SimulationRunner. Never runs validation or prediction itself. Bindings come from
    /// design/keymap.json and the local profile, resolved against the local player's class
    /// and current Held Item.
    /// </summary>
    public sealed class SkillInputController : MonoBehaviour
    {
        [Tooltip("Assigned by the editor scene-builder script (Warlock ticket 01) — the local player's own class kit (Classes/Skills) and current Held Item resolve which of design/keymap.json's own generic skill bindings are actually live this session.")]
        public SimulationRunner simulationRunner;

        /// <summary>
        /// Frame of the most recent Esc press that cancelled an armed skill, so other
        /// components can tell that press was already consumed.
        /// </summary>
        public int EscCancelFrame { get; private set; } = -1;
        /// <summary>
        /// Null means nothing armed. Set by HandleKeyDown, cleared by a self cast, right-click,
        /// Esc, ClearArmedSkill, or a row refresh that drops its slot.
        /// </summary>
        public string ArmedSkillId { get; private set; }

        public bool ArmedSkillIsGroundTargeted
        {
            get
            {
                return ArmedSkillId != null
                    && simulationRunner != null && simulationRunner.Skills != null
                    && simulationRunner.Skills.TryGetValue(ArmedSkillId, out var skill)
                    && skill.TargetingType == SkillTargetingType.Ground;
            }
        }

        private bool _ready;
        /// <summary>
        /// True once LoadAndInit has completed — the keymap has been loaded and the first
        /// bindings applied. Never cleared.
        /// </summary>
        public bool IsReady => _ready;

        /// <summary>
        /// The live skill bindings in row order, rebuilt on every applied refresh.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, KeyCode>> OrderedBindings => _orderedBindings;
        private readonly List<KeyValuePair<string, KeyCode>> _orderedBindings = new List<KeyValuePair<string, KeyCode>>();

        /// <summary>
        /// Skill id → key lookup, built alongside _orderedBindings.
        /// </summary>
        private readonly Dictionary<string, KeyCode> _effective = new Dictionary<string, KeyCode>();

        /// <summary>The current row of skill ids — reused across refreshes rather than allocated per change.</summary>
        private readonly List<string> _row = new List<string>();

        /// <summary>
        /// Incremented on every applied refresh, so anything caching off OrderedBindings
        /// can tell the bindings changed.
        /// </summary>
        public int BindingsVersion { get; private set; }

        // Last-applied state (class, model version, Held Item) — only a change reapplies.
        private string _bindingsClassId;
        /// <summary>
        /// -1 never matches a real model version, so the first unforced refresh also rebuilds.
        /// </summary>
        private int _bindingsModelVersion = -1;
        private string _rowHeldItemId;

        public bool PressSkill(string skillId)
        {
            // A null id is mapped to the empty string because Dictionary lookups throw on a null
            // key.
            if (!_ready || !_effective.TryGetValue(skillId ?? "", out var key))
            {
                return false;
            }
            // Goes through the same path as a physical key press, so the first row skill on that
            // key wins, not necessarily skillId.
            HandleKeyDown(key);
            return true;
        }

        public bool TryGetKeyCodeForSkill(string skillId, out KeyCode keyCode)
        {
            return _effective.TryGetValue(skillId ?? "", out keyCode);
        }

        private void Start()
        {
            StartCoroutine(LoadAndInit());
        }

        private IEnumerator LoadAndInit()
        {
            string json = null, loadError = null;
            // LoadText is a coroutine; callbacks fill json or loadError when it finishes, and on
            // error the controller never becomes ready.
            yield return DesignDataService.LoadText("design/keymap.json", t => json = t, e => loadError = e);
            if (loadError != null) { Debug.LogError(loadError); yield break; }

            KeymapConfig keymap;
            try { keymap = DesignDataLoader.LoadKeymapConfig(json, "keymap.json"); }
            catch (DesignDataException e) { Debug.LogError($"SkillInputController: design data failed to load: {e.Message}"); yield break; }

            // Registers the keymap's Held Item switch key as a profile default before the first
            // refresh reads effective keys.
            var defaults = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("heldItemSwitch", keymap.HeldItemSwitchKey) };
            LocalProfile.AddDefaults(defaults);
            // Forced so the first build happens even if the class, version and Held Item match the
            // initial cached state.
            RefreshBindings(force: true);
            // Set only after the first bindings exist, so Update and PressSkill never see a
            // half-built row.
            _ready = true;
        }

        /// <summary>
        /// Rebuilds the bindings row when the class, the profile model's version or the
        /// current Held Item changed, or always when forced — so calling it speculatively
        /// costs little.
        /// </summary>
        public void RefreshBindings(bool force = false)
        {
            LocalProfile.EnsureLoaded();
            string classId = LocalProfile.ClassIdOf(simulationRunner);
            // Published before the change check, so CurrentClassId stays current even when no
            // rebuild follows.
            LocalProfile.CurrentClassId = classId;
            var model = LocalProfile.Model;
            string heldItemId = null;
            if (simulationRunner != null && simulationRunner.IsReady
                && simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var localSnapshot))
            {
                heldItemId = localSnapshot.CurrentHeldItemId;
            }
            // Skip only when all three inputs match the last applied set.
            if (!force
                && classId == _bindingsClassId
                && model.Version == _bindingsModelVersion
                && heldItemId == _rowHeldItemId)
            {
                return;
            }
            _bindingsClassId = classId;
            _bindingsModelVersion = model.Version;
            _rowHeldItemId = heldItemId;

            // Without class data the row is left empty, so every binding is cleared and no skill
            // key responds.
            _row.Clear();
            if (simulationRunner != null && simulationRunner.Classes != null)
            {
                LocalProfile.ApplyDesign(simulationRunner.Classes, simulationRunner.Skills);
                // ApplyDesign may change the model's version — re-read it so the next
                // refresh doesn't reapply needlessly.
                _bindingsModelVersion = model.Version;
                // The row follows the Held Item's class, which may differ from classId; keys still
                // come from classId's profile entries.
                _row.AddRange(SkillKeyLayout.Row(
                    ClassKitResolver.ClassOfHeldItem(simulationRunner.Classes, heldItemId),
                    heldItemId, simulationRunner.Skills));
            }
            _effective.Clear();
            _orderedBindings.Clear();
            for (int i = 0; i < _row.Count; i++)
            {
                var key = model.Effective(classId, _row[i]);
                // A row skill with no key or an unparseable key name is left out of both lookups
                // rather than failing the refresh.
                if (key != null && System.Enum.TryParse<KeyCode>(key, false, out var parsed))
                {
                    _effective[_row[i]] = parsed;
                    _orderedBindings.Add(new KeyValuePair<string, KeyCode>(_row[i], parsed));
                }
            }
            // Compares the armed skill's slot, so an armed follow-up stage survives as long as its
            // parent slot stays in the row.
            if (ArmedSkillId != null && !_row.Contains(SkillStages.SlotOf(simulationRunner != null ? simulationRunner.Skills : null, ArmedSkillId)))
            {
                ArmedSkillId = null;
            }
            BindingsVersion++;
        }

        private void Update()
        {
            if (_ready)
            {
                // Runs before the readiness checks below so bindings track Held Item and profile
                // changes even while commands are blocked.
                RefreshBindings();
            }
            if (!_ready || simulationRunner == null || !simulationRunner.IsReady) return;
            if (!simulationRunner.CanIssueCommands) return;

            // Don't react to keys while a text field has focus.
            if (DebugUiKit.IsTypingInField()) return;

            // Row order decides which skill handles a key shared by several; only one key press is
            // handled per frame.
            if (simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var snapshot))
            {
                foreach (var skillId in _row)
                {
                    if (_effective.TryGetValue(skillId, out var key) && Input.GetKeyDown(key))
                    {
                        HandleKeyDown(key);
                        return;
                    }
                }
            }

            if (ArmedSkillId != null)
            {
                // Right-click and Esc both disarm; only Esc records the frame, so other components
                // can skip handling that same Esc.
                if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
                {
                    if (Input.GetKeyDown(KeyCode.Escape))
                    {
                        EscCancelFrame = Time.frameCount;
                    }
                    ArmedSkillId = null;
                }
            }
        }

        public void HandleKeyDown(KeyCode keyCode)
        {
            if (simulationRunner == null || !simulationRunner.TryGetEntitySnapshot(simulationRunner.LocalEntityId, out var snapshot))
            {
                return;
            }

            // The first row skill bound to this key: a self-targeted skill is cast at once,
            // any other is armed (its follow-up stage while own seeds are live).
            foreach (var skillId in _row)
            {
                if (!(_effective.TryGetValue(skillId, out var key) && key == keyCode))
                {
                    continue;
                }
                // Self-targeted skills need no target selection, so they submit immediately and
                // disarm any previous skill.
                if (simulationRunner.Skills != null
                    && simulationRunner.Skills.TryGetValue(skillId, out var boundSkill)
                    && boundSkill.TargetingType == SkillTargetingType.Self)
                {
                    simulationRunner.SubmitCommand(new CastSelfSkillCommand(simulationRunner.LocalEntityId, skillId));
                    ArmedSkillId = null;
                    return;
                }

                // Only slots with a follow-up consult live seeds; with own live seeds the
                // follow-up stage is armed instead of the slot skill.
                ArmedSkillId = simulationRunner.Skills != null
                    && simulationRunner.Skills.TryGetValue(skillId, out var slot)
                    && slot.FollowUpSkillId != null
                    ? SkillStages.PickStage(simulationRunner.Skills, skillId, simulationRunner.LocalLiveSeeds().Count > 0)
                    : skillId;
                return;
            }
        }
        
        public void ClearArmedSkill() => ArmedSkillId = null;
    }
}
