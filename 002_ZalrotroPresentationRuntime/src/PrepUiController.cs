/*
 * Runs the prep-phase panel of a networked match. Each frame, Update decides visibility from the
 * runner's readiness, the viewer role, the loaded content and the HUD's phase. While the panel is
 * shown, it picks a draft for the assigned class, rebinds content when dirty flags are set, and
 * refreshes the teammate boxes and the ready bar. View events edit the PrepDraft and send build,
 * loadout or held-item commands through the SimulationRunner; build and loadout are only sent
 * during an undecided Prep phase. Saved builds are read into a BuildsFile at Start and written
 * back through LocalProfile after every save, overwrite or delete.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation.Combat;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The networked prep panel: the local player's own character build in the centre, the teammates'
    /// compact boxes beside it, and the shared timer + ready bar below. It reads the match state from
    /// the HUD and the <see cref="SimulationRunner"/> and sends the player's choices as prep commands.
    /// </summary>
    public sealed class PrepUiController : MonoBehaviour
    {
        /// <summary>
        /// Start has no scene-search fallback for this reference, unlike uiRoot, hud, chat and
        /// escMenu, and the wiring and submit paths use it without a null check.
        /// </summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;

        [Tooltip("Assigned by the editor scene-builder script. Source of the match phase and the timer.")]
        public ClosedTestHudController hud;

        [Tooltip("Assigned by the editor scene-builder script. Its box is docked in the right gap during Prep.")]
        public ChatController chat;

        [Tooltip("Assigned by the editor scene-builder script. The gear button opens its menu.")]
        public EscMenuController escMenu;

        /// <summary>
        /// Set by Start and cleared in OnDestroy only while it still points at this instance, so
        /// EscCaptured reads whichever instance started last.
        /// </summary>
        private static PrepUiController s_instance;

        public PrepPanelView View { get; private set; }
        public PrepDraft Draft { get; private set; }
        public bool IsPanelShown { get; private set; }

        // The frame in which an Esc/cancel closed the name prompt or the detail popup.
        private int _escFrame = -1;

        // The teammate detail popup's player (-1 = none). A click on the open one closes it.
        private int _detailPlayerId = -1;

        /// <summary>True while the name prompt or a teammate detail is open, or an Esc path consumed
        /// this frame.</summary>
        public static bool EscCaptured
        {
            get
            {
                // Comparing the stored frame with Time.frameCount keeps Esc captured for the rest
                // of the frame in which the prompt or popup closed, even though neither is open
                // any more; on the next frame it reads false.
                return s_instance != null && s_instance.IsPanelShown
                    && (s_instance.View.IsNamePromptOpen || s_instance.View.IsDetailOpen
                        || s_instance._escFrame == Time.frameCount);
            }
        }

        /// <summary>
        /// Starts true so that the first shown frame binds builds, stats, items and potions;
        /// handlers set it after every draft change, and Rebuild clears it.
        /// </summary>
        private bool _dirty = true;
        /// <summary>
        /// Marks the teammate strip and detail popup for rebinding; set by selection changes, Esc,
        /// a changed content hash and SetShown(true).
        /// </summary>
        private bool _stripDirty = true;
        /// <summary>
        /// Maps a player id to the unscaled time when that player was first seen disconnected;
        /// removed again once the roster shows the player connected.
        /// </summary>
        private readonly Dictionary<int, double> _disconnectedAt = new Dictionary<int, double>();
        /// <summary>
        /// Handed to PrepTeamStripModel.Compute as its output argument, then hashed and bound;
        /// Teammates exposes the same list.
        /// </summary>
        private readonly List<PrepTeammate> _mates = new List<PrepTeammate>();
        /// <summary>
        /// These four lists are reused: each is cleared before it is refilled during a rebuild.
        /// </summary>
        private readonly List<PrepBuildCard> _savedCards = new List<PrepBuildCard>();
        private readonly List<PrepBuildCard> _presetCards = new List<PrepBuildCard>();
        private readonly List<PrepHeldCard> _heldCards = new List<PrepHeldCard>();
        private readonly List<PrepSkillRow> _skillRows = new List<PrepSkillRow>();
        private readonly PrepLoadoutSync _loadoutSync = new PrepLoadoutSync();
        private BuildsFile _builds;
        private ClassDefinition _classDef;
        /// <summary>
        /// Makes only the first class pick submit the whole draft; later re-picks for another class
        /// do not auto-submit.
        /// </summary>
        private bool _autoSubmitted;
        /// <summary>
        /// Content hash of the last teammate list that triggered a strip rebuild.
        /// </summary>
        private int _stripHash;
        /// <summary>
        /// Compared by reference, so disconnect tracking runs only when the runner hands out a
        /// different roster object.
        /// </summary>
        private IReadOnlyList<MatchRosterEntry> _seenRoster;
        private bool _subscribed;

        public IReadOnlyList<PrepTeammate> Teammates { get { return _mates; } }
        /// <summary>
        /// Counters that are only incremented here, once per first-pick auto-submit and once per
        /// round-start held-item resend.
        /// </summary>
        public int AutoSubmitCount { get; private set; }
        public int HeldItemResendCount { get; private set; }
        public PrepDerived LastDerived { get; private set; }
        /// <summary>
        /// Static mirror of IsPanelShown, written by SetShown and reset in OnDestroy when the
        /// destroyed panel was showing.
        /// </summary>
        public static bool PanelActive { get; private set; }

        /// <summary>
        /// Unscaled time keeps disconnect durations growing even when the game's time scale is
        /// zero.
        /// </summary>
        private static double Now { get { return Time.unscaledTimeAsDouble; } }

        private void Start()
        {
            s_instance = this;
            // Falls back to the scene's shared root; without an overlay root there is nowhere to
            // attach the view.
            if (uiRoot == null) { uiRoot = ClosedTestUiRoot.Instance; }
            if (uiRoot == null || uiRoot.OverlayRoot == null)
            {
                Debug.LogWarning("PrepUiController: no ClosedTestUiRoot in the scene, the prep panel stays hidden.");
                // Disabling the component stops Update, so the view is never created or shown;
                // OnDestroy still runs and skips the null View.
                enabled = false;
                return;
            }
            if (hud == null) { hud = UnityEngine.Object.FindAnyObjectByType<ClosedTestHudController>(); }
            if (chat == null) { chat = UnityEngine.Object.FindAnyObjectByType<ChatController>(); }
            if (escMenu == null) { escMenu = UnityEngine.Object.FindAnyObjectByType<EscMenuController>(); }
            View = new PrepPanelView();
            // Added hidden; only SetShown(true) from Update makes it visible.
            View.Root.style.display = DisplayStyle.None;
            uiRoot.OverlayRoot.Add(View.Root);
            UiToolkitFocus.Register(View.Root);
            // Handlers are attached before the builds load, but they only act once EnsureClass has
            // produced a Draft, which happens in a later Update.
            Wire();
            LocalProfile.EnsureLoaded();
            // Without a profile store the panel works on an empty in-memory BuildsFile, and
            // PersistBuilds still hands it to LocalProfile.SaveBuilds.
            _builds = LocalProfile.ProfileStore != null ? LocalProfile.ProfileStore.LoadBuilds() : new BuildsFile();
        }

        private void OnDestroy()
        {
            if (s_instance == this) { s_instance = null; }
            // The static panel flag and the camera shift are reset only if this panel set them, so
            // a hidden panel leaves another instance's state alone.
            if (IsPanelShown)
            {
                PanelActive = false;
                CameraRigController.ScreenShiftNdc = 0f;
            }
            if (View != null) { UiToolkitFocus.Unregister(View.Root); }
            // Unsubscribes only if Update ever subscribed, which matches the late-bound
            // subscription.
            if (_subscribed && simulationRunner != null) { simulationRunner.EventsDrained -= OnEvents; }
        }

        // Wiring. A stat step first clamps the potions to the new capacity, then submits. ---------------------

        private void Wire()
        {
            View.StatStepped += (i, d) =>
            {
                // A refused step changes nothing and sends nothing.
                if (Draft == null || !Draft.TryAdjustStat(i, d)) { return; }
                // Derived() runs after the stat change, so MaxPotions already reflects the new
                // stats; clamped is true when the potion counts had to drop.
                bool clamped = Draft.ClampPotionsToCapacity(Derived().Readout.MaxPotions,
                    simulationRunner.Config.PotionHpWeightUnits, simulationRunner.Config.PotionWeightUnits);
                SubmitBuild();
                // The loadout is resent when clamping changed the potions, and also whenever stat
                // index 0 (saved as str) changed, even without a clamp.
                if (clamped || i == 0) { SubmitLoadout(); }
                _dirty = true;
            };
            View.HeldItemChosen += ChooseHeldItem;
            View.PotionStepped += (isHp, d) =>
            {
                // The draft checks the step against the current capacity and the configured potion
                // weights; a false result means no change and no command.
                if (Draft == null || !Draft.TryAdjustPotions(isHp, d, Derived().Readout.MaxPotions,
                        simulationRunner.Config.PotionHpWeightUnits, simulationRunner.Config.PotionWeightUnits))
                {
                    return;
                }
                SubmitLoadout();
                _dirty = true;
            };
            View.FillClicked += isHp =>
            {
                // Fill and clear follow the same pattern: the loadout is submitted only when the
                // draft reports a change.
                if (Draft == null || !Draft.FillPotions(isHp, Derived().Readout.MaxPotions,
                        simulationRunner.Config.PotionHpWeightUnits, simulationRunner.Config.PotionWeightUnits))
                {
                    return;
                }
                SubmitLoadout();
                _dirty = true;
            };
            View.ClearClicked += () =>
            {
                if (Draft == null || !Draft.ClearPotions()) { return; }
                SubmitLoadout();
                _dirty = true;
            };
            View.BuildLoaded += LoadByKey;
            View.BuildOverwritten += OverwriteSaved;
            View.BuildDeleted += DeleteSaved;
            View.SaveClicked += () =>
            {
                if (Draft == null) { return; }
                // The "saved:" prefix is six characters, so a draft loaded from "saved:Duel"
                // preselects "Duel"; preset or unmarked drafts get a default name from
                // SavedBuildBook instead.
                string preselect = Draft.SourceKey != null && Draft.SourceKey.StartsWith("saved:", StringComparison.Ordinal)
                    ? Draft.SourceKey.Substring(6) : null;
                View.ShowNamePrompt(preselect
                    ?? SavedBuildBook.DefaultName(_builds, Draft.ClassId, Loc.T("prep.name.default")));
            };
            // Both prompt outcomes record the frame for EscCaptured before the prompt closes.
            View.NameCancelled += () => { _escFrame = Time.frameCount; View.HideNamePrompt(); };
            View.NameConfirmed += raw =>
            {
                _escFrame = Time.frameCount;
                SaveCurrentAs(raw);
                View.HideNamePrompt();
            };
            // The ready toggle goes straight to the runner with no InPrep gate.
            View.ReadyClicked += () => simulationRunner?.SubmitReadyToggle();
            View.GearClicked += () => escMenu?.OpenMenu();
            View.TeammateClicked += ToggleTeammate;
            // Clearing the selection and marking the strip dirty makes the next RebuildStrip call
            // hide the popup.
            View.DetailClosed += () => { _detailPlayerId = -1; _stripDirty = true; };
        }

        /// <summary>Switch the held weapon: updates the draft, drops its saved-build mark and submits
        /// the new item.</summary>
        public void ChooseHeldItem(string id)
        {
            // Choosing the already-held item is a no-op, so no duplicate command is sent.
            if (Draft == null || Draft.HeldItemId == id) { return; }
            Draft.HeldItemId = id;
            // The draft no longer matches any saved or preset card, so no card stays marked as the
            // source.
            Draft.SourceKey = null;
            // Unlike build and loadout, the held-item submit has no phase gate.
            SubmitHeldItem();
            _dirty = true;
        }

        /// <summary>
        /// A click toggles that player's detail popup; clicking the open one closes it.
        /// </summary>
        public void ToggleTeammate(int playerId)
        {
            // For example, with player 3's detail open, clicking 3 sets -1 (closed) and clicking 5
            // switches the popup to 5.
            _detailPlayerId = _detailPlayerId == playerId ? -1 : playerId;
            _stripDirty = true;
        }

        // Submission. Build and loadout are sent only during the Prep phase.

        private PrepDerived Derived()
        {
            // Recomputed from the current class, config and draft on every call, so a call made
            // right after a draft edit sees the new values.
            return PrepDerived.Compute(_classDef, simulationRunner.Config, Draft);
        }

        private bool InPrep
        {
            get
            {
                // No prep submits once the match has a winner.
                return hud != null && hud.CurrentView.Known
                    && hud.CurrentView.Phase == MatchPhase.Prep
                    && !hud.CurrentView.MatchWinner.HasValue;
            }
        }

        private void SubmitBuild()
        {
            if (!InPrep) { return; }
            simulationRunner.SubmitPrepCommand(new SubmitBuildCommand(simulationRunner.LocalEntityId, Draft.ToBuild()));
        }

        private void SubmitLoadout()
        {
            if (!InPrep) { return; }
            // The loadout sync is told before the command goes out; OnEvents later passes incoming
            // events to the same object.
            _loadoutSync.NoteSubmitted();
            simulationRunner.SubmitPrepCommand(new SubmitLoadoutCommand(simulationRunner.LocalEntityId,
                Draft.HpPotions, Draft.SpPotions));
        }

        /// <summary>Submits the drafted held item, if any.</summary>
        private void SubmitHeldItem()
        {
            // An empty item id sends nothing; the lack of a phase check lets the round-start
            // resend reuse this path.
            if (string.IsNullOrEmpty(Draft.HeldItemId)) { return; }
            simulationRunner.SubmitPrepCommand(
                new SwitchHeldItemCommand(simulationRunner.LocalEntityId, Draft.HeldItemId));
        }

        /// <summary>
        /// Submits the whole draft: build, loadout and held item.
        /// </summary>
        private void SubmitAll()
        {
            // Sent in a fixed order: build, loadout, then held item. Outside Prep the first two
            // return early and only the held item goes out.
            SubmitBuild();
            SubmitLoadout();
            SubmitHeldItem();
        }

        private void LoadByKey(string key)
        {
            // Loading needs a class because both key forms resolve against the current class
            // definition.
            if (_classDef == null) { return; }
            PrepDraft draft = null;
            // Keys are "saved:<name>" (six-character prefix) or "preset:<id>" (seven-character
            // prefix); "preset:default", for instance, looks up the preset with Id "default".
            if (key.StartsWith("saved:", StringComparison.Ordinal))
            {
                SavedBuild build = SavedBuildBook.Find(_builds, _classDef.Id, key.Substring(6));
                if (build != null)
                {
                    draft = PrepAutoSubmit.FromSaved(_classDef, simulationRunner.Config, build);
                }
            }
            else if (key.StartsWith("preset:", StringComparison.Ordinal))
            {
                string presetId = key.Substring(7);
                for (int i = 0; i < _classDef.PresetBuilds.Count; i++)
                {
                    // The first preset with a matching Id wins.
                    if (_classDef.PresetBuilds[i].Id == presetId)
                    {
                        draft = PrepAutoSubmit.FromPreset(_classDef, simulationRunner.Config, i);
                        break;
                    }
                }
            }
            // An unknown prefix, a missing saved build or an unmatched preset leaves the current
            // draft untouched.
            if (draft == null) { return; }
            // The loaded draft replaces the edited one entirely and is submitted whole.
            Draft = draft;
            SubmitAll();
            _dirty = true;
        }

        // Save / Overwrite / Delete ------------------------------------------------------

        private SavedBuild ToSaved(string name)
        {
            // Stat indices 0 to 4 map to str, agi, vit, intStat and dex; the same order is read
            // back when building cards from saved builds.
            return new SavedBuild
            {
                classId = Draft.ClassId,
                name = name,
                str = Draft.Stats[0], agi = Draft.Stats[1], vit = Draft.Stats[2], intStat = Draft.Stats[3], dex = Draft.Stats[4],
                heldItemId = Draft.HeldItemId,
                hpPotions = Draft.HpPotions, spPotions = Draft.SpPotions,
            };
        }

        private void SaveCurrentAs(string raw)
        {
            // If TrySave refuses the name or entry, nothing is marked or persisted.
            if (Draft == null || !SavedBuildBook.TrySave(_builds, ToSaved(raw))) { return; }
            // The key is built from the cleaned name rather than the raw input, so the source mark
            // uses the same name form SavedBuildBook cleans to.
            Draft.SourceKey = PrepAutoSubmit.SavedKey(SavedBuildBook.CleanName(raw));
            PersistBuilds();
        }

        private void OverwriteSaved(string name)
        {
            // Only an existing build of the draft's class can be overwritten.
            if (Draft == null || SavedBuildBook.Find(_builds, Draft.ClassId, name) == null) { return; }
            if (SavedBuildBook.TrySave(_builds, ToSaved(name)))
            {
                Draft.SourceKey = PrepAutoSubmit.SavedKey(name);
            }
            // The builds are persisted even when TrySave returns false.
            PersistBuilds();
        }

        private void DeleteSaved(string name)
        {
            if (Draft == null || !SavedBuildBook.Delete(_builds, Draft.ClassId, name)) { return; }
            // If the deleted build was the draft's source, the mark is dropped so no removed card
            // shows as active.
            if (Draft.SourceKey == PrepAutoSubmit.SavedKey(name)) { Draft.SourceKey = null; }
            PersistBuilds();
        }

        private void PersistBuilds()
        {
            // Marking dirty rebinds the saved-build cards on the next shown frame.
            LocalProfile.SaveBuilds(_builds);
            _dirty = true;
        }

        // Event mirrors ------------------------------------------------------------------

        private void OnEvents(IReadOnlyList<ISimEvent> events)
        {
            // When the sync's Apply returns true for the local entity's events, the panel is
            // marked for a rebind.
            if (_loadoutSync.Apply(events, simulationRunner.LocalEntityId, Draft))
            {
                _dirty = true;
            }
            // At every Active start the drafted held item is resent once if it is not the class default.
            for (int i = 0; i < events.Count; i++)
            {
                // Only MatchPhaseChangedEvent entries whose phase is Round trigger the resend; two
                // such events in one batch resend twice.
                if (events[i] is MatchPhaseChangedEvent phase && phase.Phase == MatchPhase.Round)
                {
                    ResendHeldItemAtRoundStart();
                }
            }
        }

        private void ResendHeldItemAtRoundStart()
        {
            // Nothing is resent without a draft or class, for an empty item id, or when the draft
            // holds the class's default item.
            if (Draft == null || _classDef == null || string.IsNullOrEmpty(Draft.HeldItemId)
                || Draft.HeldItemId == _classDef.DefaultHeldItemId)
            {
                return;
            }
            if (simulationRunner == null || !simulationRunner.IsReady) { return; }
            SubmitHeldItem();
            HeldItemResendCount++;
        }

        // Frame sync ---------------------------------------------------------------------

        private void Update()
        {
            // View is null until Start has run, so this guards an Update that comes before Start.
            if (View == null) { return; }
            bool show = ShouldShow();
            // Visibility is settled first, so a phase change that hides the panel runs
            // SetShown(false) before any early return.
            if (show != IsPanelShown) { SetShown(show); }
            // Late-bound subscription once the networked runner is ready.
            if (!_subscribed && simulationRunner != null && simulationRunner.IsReady && simulationRunner.IsNetworked)
            {
                simulationRunner.EventsDrained += OnEvents;
                _subscribed = true;
            }
            if (!show) { return; }
            EnsureClass();
            // The draft stays null until the network assigns a class id that exists in the loaded
            // classes.
            if (Draft == null) { return; }
            if (_dirty) { Rebuild(); }
            UpdateTeam();
            // Esc closes an open detail popup.
            if (View.IsDetailOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                _detailPlayerId = -1;
                _escFrame = Time.frameCount;
                _stripDirty = true;
            }
            if (_stripDirty) { RebuildStrip(); }
            // The timer and ready bar are rebound every shown frame, with no dirty flag.
            View.BindBar(PrepBarState.Compute(hud.CurrentView, simulationRunner.ReadyState,
                simulationRunner.NetworkPlayerId));
        }

        /// <summary>All show gates in one place: a ready networked runner, a role that gets the panel,
        /// loaded design content, and the Prep phase.</summary>
        private bool ShouldShow()
        {
            // Without the runner's Network the role cannot be read, so the panel is hidden.
            if (simulationRunner == null || !simulationRunner.IsReady || !simulationRunner.IsNetworked
                || simulationRunner.Network == null)
            {
                return false;
            }
            if (!PrepShowRule.RoleGetsPanel(simulationRunner.Network.Role)) { return false; }
            // Never show without loaded classes and config.
            if (simulationRunner.Classes == null || simulationRunner.Config == null) { return false; }
            // With every other gate passed, the phase decides.
            return InPrep;
        }

        private void SetShown(bool show)
        {
            IsPanelShown = show;
            // The static flag follows the instance flag so other code can read it without a
            // reference to this panel.
            PanelActive = show;
            View.Root.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            DockChat(show);
            // The banner lane moves under this panel while it is shown.
            if (hud != null && hud.Banners != null) { hud.Banners.Root.EnableInClassList("banner-prep-lane", show); }
            // The chat box stays pinned while the panel is up.
            if (chat != null) { chat.Model.Pinned = show; }
            // The duel view shifts while the panel is up.
            CameraRigController.ScreenShiftNdc = show ? 0.36f : 0f;
            if (!show)
            {
                // Hiding closes the prompt and popup and clears the selection, so reopening in a
                // later prep starts with both closed.
                View.HideNamePrompt();
                View.HideDetail();
                _detailPlayerId = -1;
            }
            else
            {
                // Content may have changed while the panel was hidden, so both views are rebound
                // on the next shown frame.
                _dirty = true;
                _stripDirty = true;
            }
        }

        /// <summary>The chat box lives in the 3D HUD subtree but must stay available during prep, so
        /// while docked the HUD surface is hidden and the chat box is placed into the panel's chat slot.
        /// Undocked, its inline placement is cleared and the HUD surface shows again.</summary>
        private void DockChat(bool dock)
        {
            // The cast is needed because the conditional mixes a Visibility value with
            // StyleKeyword.Null; setting Null removes the inline value so the stylesheet value
            // applies again.
            if (uiRoot.HudRoot != null) { uiRoot.HudRoot.style.visibility = dock ? (StyleEnum<Visibility>)Visibility.Hidden : StyleKeyword.Null; }
            VisualElement chatRoot = chat != null && chat.View != null ? chat.View.Root : null;
            if (chatRoot == null) { return; }
            chatRoot.EnableInClassList("chat-prep-dock", dock);
            if (dock)
            {
                Rect slot = PrepPanelView.ChatSlot;
                chatRoot.style.visibility = Visibility.Visible;
                chatRoot.style.left = slot.x;
                chatRoot.style.top = slot.y;
                chatRoot.style.width = slot.width;
                chatRoot.style.height = slot.height;
                // With bottom set to Auto, top and height alone place the box in the slot.
                chatRoot.style.bottom = StyleKeyword.Auto;
            }
            else
            {
                // Undocking resets every inline property that docking set, leaving placement to
                // the stylesheet.
                chatRoot.style.visibility = StyleKeyword.Null;
                chatRoot.style.left = StyleKeyword.Null;
                chatRoot.style.top = StyleKeyword.Null;
                chatRoot.style.width = StyleKeyword.Null;
                chatRoot.style.height = StyleKeyword.Null;
                chatRoot.style.bottom = StyleKeyword.Null;
            }
        }

        private void EnsureClass()
        {
            string classId = simulationRunner.Network.AssignedClassId;
            ClassDefinition def;
            // Returns without a draft when no class is assigned yet or the id is not among the
            // loaded classes.
            if (string.IsNullOrEmpty(classId) || !simulationRunner.Classes.TryGetValue(classId, out def)) { return; }
            // The same definition with an existing draft keeps the player's edits; a different
            // definition replaces the draft.
            if (ReferenceEquals(_classDef, def) && Draft != null) { return; }
            _classDef = def;
            // Pick chooses the starting draft from the class, config and the player's saved
            // builds.
            Draft = PrepAutoSubmit.Pick(def, simulationRunner.Config, _builds);
            // A fresh pick re-seeds the loadout echo tracking; the first pick is submitted whole.
            _loadoutSync.AdoptIntoFreshPick(Draft);
            if (!_autoSubmitted)
            {
                _autoSubmitted = true;
                AutoSubmitCount++;
                SubmitAll();
            }
            _dirty = true;
        }

        // Content binding (rebuilt on a model edge only) ---------------------------

        private void Rebuild()
        {
            // The flag is cleared first, so a handler that marks the panel dirty during binding
            // triggers another rebuild on the next frame.
            _dirty = false;
            PrepDerived derived = Derived();
            LastDerived = derived;
            string className = Loc.TDyn("class." + _classDef.Id);

            _savedCards.Clear();
            List<SavedBuild> classSaved = SavedBuildBook.ForClass(_builds, _classDef.Id);
            // Each saved build of this class becomes a card keyed "saved:" plus its name, with
            // stats and a summary computed from a draft made from that build.
            foreach (SavedBuild b in classSaved)
            {
                PrepDraft d = PrepAutoSubmit.FromSaved(_classDef, simulationRunner.Config, b);
                _savedCards.Add(new PrepBuildCard(PrepAutoSubmit.SavedKey(b.name), b.name, d.Stats,
                    PrepDerived.SummaryLine(_classDef, simulationRunner.Config, d), true));
            }
            _presetCards.Clear();
            for (int i = 0; i < _classDef.PresetBuilds.Count; i++)
            {
                PrepDraft d = PrepAutoSubmit.FromPreset(_classDef, simulationRunner.Config, i);
                BuildPreset p = _classDef.PresetBuilds[i];
                // The preset with Id "default" gets a localized label instead of its display name.
                string display = Loc.T("prep.preset.name", ("name", p.Id == "default"
                    ? Loc.T("prep.preset.default")
                    : p.DisplayName));
                _presetCards.Add(new PrepBuildCard(PrepAutoSubmit.PresetKey(p.Id), display, d.Stats,
                    Loc.T("prep.preset.summary", ("pts", d.PointsSpent), ("budget", PrepPanelController.TotalBudget)), false));
            }
            // Passing the draft's source key lets the view mark the card the draft came from.
            View.BindBuilds(className, classSaved.Count, _savedCards, _presetCards, Draft.SourceKey);
            View.BindStats(Draft, derived);

            _heldCards.Clear();
            foreach (HeldItemDefinition item in _classDef.HeldItems)
            {
                _heldCards.Add(new PrepHeldCard(item.Id, item.DisplayName, HeldItemText(item),
                    item.Id == _classDef.DefaultHeldItemId));
            }
            View.BindHeldItems(_heldCards, Draft.HeldItemId);
            string skillKey = _classDef.Id + "|" + Draft.HeldItemId;
            // Skill rows depend only on the class and held item, so a key like
            // "classId|heldItemId" rebuilds them when either changes and skips them for stat or
            // potion edits.
            if (_builtClassId != skillKey) { _builtClassId = skillKey; BuildSkillRows(); }
            View.BindPotions(Draft, derived.Readout,
                PrepWeightState.Compute(derived.Readout, Draft, simulationRunner.Config));
        }

        private string HeldItemText(HeldItemDefinition item)
        {
            List<string> parts = new List<string>();
            // Shield and two-hand text are collected first; the two-hand line always shows a fixed
            // 10.
            if (item.HasShield) { parts.Add(Loc.T("prep.item.shield", ("pct", Mathf.RoundToInt((float)simulationRunner.Config.ShieldDamageReductionPercent)))); }
            if (item.GrantsTwoHandStaffCastReduction) { parts.Add(Loc.T("prep.item.twoHand", ("pct", Mathf.RoundToInt(10f)))); }
            // An item with neither trait shows its base attack and interval instead.
            if (parts.Count == 0) { return Loc.T("prep.item.stats", ("atk", item.BaseAtk), ("ms", item.BaseIntervalMs)); }
            return string.Join(" ", parts);
        }

        private string _builtClassId;
        private void BuildSkillRows()
        {
            _skillRows.Clear();
            // The profile is loaded and the design applied before the effective per-class skill
            // bindings are read below.
            LocalProfile.EnsureLoaded();
            LocalProfile.ApplyDesign(simulationRunner.Classes, simulationRunner.Skills);
            // Before a draft exists, the class's default held item selects the row.
            List<string> row = SkillKeyLayout.Row(_classDef, Draft?.HeldItemId ?? _classDef.DefaultHeldItemId, simulationRunner.Skills);
            List<KeyValuePair<string, string>> unlocks = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < row.Count; i++)
            {
                string current = LocalProfile.Model.Effective(_classDef.Id, row[i]);
                // Only skills with a non-null effective binding become unlock pairs.
                if (current != null) { unlocks.Add(new KeyValuePair<string, string>(row[i], current)); }
            }
            IReadOnlyList<SkillSlotDef> slots = SkillBarModel.BuildSlots(_classDef.SkillIds, unlocks,
                simulationRunner.Skills, id => SkillBarView.UnwrapName(Loc.TDyn("skill." + id + ".short")),
                SkillBarModel.HotkeyLabel);
            foreach (SkillSlotDef s in slots)
            {
                string desc = Loc.Contains("skill." + s.SkillId + ".desc") ? Loc.TDyn("skill." + s.SkillId + ".desc") : "";
                // A dash hotkey label means the slot has no key.
                _skillRows.Add(new PrepSkillRow(s.HotkeyLabel == "–" ? "" : s.HotkeyLabel, s.Name,
                    s.SpCost > 0 ? Loc.T("prep.skill.sp", ("n", s.SpCost)) : "–", desc, UiSkillCatalog.KindClass(s.Kind)));
            }
            View.BindSkills(_skillRows);
        }

        private void UpdateTeam()
        {
            var roster = simulationRunner.Roster;
            // Disconnect tracking runs only on a new roster object; per-frame team computation
            // below runs every time.
            if (!ReferenceEquals(roster, _seenRoster))
            {
                _seenRoster = roster;
                // A new roster: track since when each player has been disconnected.
                for (int i = 0; i < roster.Count; i++)
                {
                    int id = roster[i].PlayerId;
                    // Reconnecting clears the entry; a player already tracked keeps the first-seen
                    // time, so later rosters do not restart the count.
                    if (roster[i].Connected) { _disconnectedAt.Remove(id); }
                    else if (!_disconnectedAt.ContainsKey(id)) { _disconnectedAt[id] = Now; }
                }
            }
            ReadyStateMessage ready = simulationRunner.ReadyState;
            PrepTeamStripModel.Compute(roster, simulationRunner.ViewerTeam, simulationRunner.NetworkPlayerId,
                simulationRunner.PrepShares, ready != null ? ready.OwnTeamFlags : null,
                id => _disconnectedAt.TryGetValue(id, out double since) ? Now - since : 0d, _mates);

            // Content hash (selection never affects these boxes — the detail popup is separate).
            int hash = 17;
            foreach (PrepTeammate m in _mates)
            {
                PrepTeammate mm = m;
                hash = hash * 31 + mm.PlayerId;
                hash = hash * 31 + mm.HpPotions;
                hash = hash * 31 + mm.SpPotions;
                // Ready, Connected and HasShare occupy separate bits (1, 2, 4), so every
                // combination hashes differently.
                hash = hash * 31 + (mm.Ready ? 1 : 0) + (mm.Connected ? 2 : 0) + (mm.HasShare ? 4 : 0);
                hash = hash * 31 + mm.ReconnectSeconds;
                hash = hash * 31 + (mm.HeldItemId != null ? mm.HeldItemId.GetHashCode() : 0);
                // The five stats are weighted by powers of 21 (1, 21, 441, 9261, 194481) before
                // being added; any hash change marks the strip for rebinding.
                hash = hash * 31 + mm.Build.Str + mm.Build.Agi * 21 + mm.Build.Vit * 441
                    + mm.Build.IntStat * 9261 + mm.Build.Dex * 194481;
            }
            if (hash != _stripHash)
            {
                _stripHash = hash;
                _stripDirty = true;
            }
        }

        private void RebuildStrip()
        {
            // Cleared first so that a selection or Esc change arriving later marks it dirty again.
            _stripDirty = false;
            View.BindStrip(_mates, id => Loc.TDyn("class." + id + ".abbr"), id => Loc.TDyn("class." + id),
                HeldItemName);
            // Detail popup: binds the selected player's shared class, build and item; hidden otherwise.
            if (_detailPlayerId >= 0)
            {
                // Nullable because PrepTeammate is a value type; it stays null when the selected
                // player is no longer in the list.
                PrepTeammate? mate = null;
                foreach (PrepTeammate m in _mates)
                {
                    if (m.PlayerId == _detailPlayerId) { mate = m; break; }
                }
                // The popup is bound only for a listed player who has shared a build of a known
                // class; otherwise it is hidden.
                if (mate != null && mate.Value.HasShare
                    && simulationRunner.Classes.TryGetValue(mate.Value.ClassId, out ClassDefinition cls))
                {
                    PrepTeammate m = mate.Value;
                    HeldItemDefinition item = PrepDerived.FindItem(cls, m.HeldItemId);
                    PrepStatPreview.Readout pre = PrepStatPreview.Compute(cls, m.Build, item, simulationRunner.Config);
                    View.BindDetail(m, Loc.TDyn("class." + m.ClassId), Loc.TDyn("class." + m.ClassId + ".abbr"),
                        item != null ? item.DisplayName : "", PrepDerived.Thousands(pre.MaxHp), PrepDerived.Thousands(pre.MaxSp),
                        pre.MaxPotions.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    return;
                }
            }
            View.HideDetail();
        }

        /// <summary>The held item is identified by id only; the display name resolves from any
        /// class's catalog in the loaded design.</summary>
        private string HeldItemName(string heldItemId)
        {
            if (string.IsNullOrEmpty(heldItemId)) { return ""; }
            // Searches every class's items, and the first matching id gives the name.
            foreach (ClassDefinition c in simulationRunner.Classes.Values)
            {
                foreach (HeldItemDefinition item in c.HeldItems)
                {
                    if (item.Id == heldItemId) { return item.DisplayName; }
                }
            }
            return heldItemId; // content not yet loaded; the raw id is still truthful
        }
    }

    /// <summary>Pure-logic edge of the show/hide rule, tested without a panel.</summary>
    public static class PrepShowRule
    {
        /// <summary>Only players get the prep panel.</summary>
        public static bool RoleGetsPanel(ViewerRole role)
        {
            // Every other role is refused, so ShouldShow keeps the panel hidden for them.
            return role == ViewerRole.Player;
        }
    }
}
