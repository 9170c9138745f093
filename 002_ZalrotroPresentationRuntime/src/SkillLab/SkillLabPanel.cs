/*
 * Builds the Skill Lab's HUD panel lazily: Update waits until the controller reports the lab ready
 * and the HUD root exists, then builds every control once and from then on keeps the busy state
 * and the loop readout in step with the controller each frame. Buttons and toggles call the
 * session or the loop, and the calls that change the selection, the build or the preset then call
 * ShowState, which redraws the labels and rebuilds the skill list from the session. The cast
 * result arrives through the controller's CastFinished event, which is subscribed when the panel
 * is built and removed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime.SkillLab
{
    /// <summary>
    /// The Skill Lab's panel on the HUD layer: the class pick, the class's skills (a skill that
    /// can't be cast shows why), Cast once, Loop and Stop, the caster's build, the lab toggles and
    /// the readout of the last cast. Built once the lab's session is up; every control calls the
    /// session or the loop of <see cref="lab"/>.
    /// </summary>
    public sealed class SkillLabPanel : MonoBehaviour
    {
        [Tooltip("Assigned by SceneBuilder: the lab this panel drives.")]
        public SkillLabController lab;

        [Tooltip("Assigned by SceneBuilder: the UI Toolkit layers; the panel sits on the HUD layer.")]
        public ClosedTestUiRoot uiRoot;

        private VisualElement _panel;
        private VisualElement _classes;
        private VisualElement _skills;
        private VisualElement _readout;
        private Label _selected;
        private Label _build;
        private Label _loopState;
        private Label _status;
        private Button _cast;
        private Toggle _loop;
        private Toggle _twoHand;
        private TextField _dex;
        private TextField _agi;
        private TextField _statusId;

        /// <summary>
        /// Read through lab on each use, so lambdas that go through it reach whatever session the
        /// controller holds when they run.
        /// </summary>
        private SkillLabSession Session => lab.Session;

        private void Update()
        {
            if (_panel == null)
            {
                // Until every piece exists the panel stays unbuilt and nothing below runs; once
                // built, _panel is never null again, so Build runs only once.
                if (lab == null || !lab.IsLabReady || uiRoot == null || uiRoot.HudRoot == null) return;
                Build();
            }
            // The loop runs in the controller: its switch, phase and count are read every frame, and
            // the pickers and Cast wait while a cast is in flight.
            bool busy = Session.IsBusy;
            _classes.SetEnabled(!busy);
            _skills.SetEnabled(!busy);
            _cast.SetEnabled(!busy);
            // Set without notify, so mirroring the controller's flag does not fire the toggle's
            // callback and call SetLoop again every frame.
            _loop.SetValueWithoutNotify(lab.Loop.LoopEnabled);
            _loopState.text = Loc.T("skillLab.loop.state", ("phase", lab.Loop.Current), ("casts", lab.Loop.CastCount));
        }

        private void OnDestroy()
        {
            // A panel that was never built never subscribed to CastFinished and has no element to
            // remove.
            if (_panel == null) return;
            lab.CastFinished -= OnCastFinished;
            _panel.RemoveFromHierarchy();
        }

        /// <summary>
        /// Children are appended to _panel in the order they are created here, so this order is the
        /// top-to-bottom layout; the event subscription, the HUD attach and the first ShowState
        /// come last, once every label exists.
        /// </summary>
        private void Build()
        {
            _panel = new VisualElement { name = "skilllab-panel" };
            _panel.style.position = Position.Absolute;
            _panel.style.right = 8;
            _panel.style.top = 8;
            _panel.style.width = 340;
            _panel.style.backgroundColor = new Color(0f, 0f, 0f, 0.72f);
            _panel.Add(new Label(Loc.T("skillLab.title")));
            _classes = Row();
            foreach (string id in RoomScreenModel.ClassOrder)
            {
                // Copied per iteration so each button's lambda keeps its own id.
                string classId = id;
                _classes.Add(Btn("skilllab-class-" + classId, Loc.TDyn("class." + classId), () => { Session.SelectClass(classId); ShowState(); }));
            }
            _selected = Add(new Label());
            _skills = Add(new VisualElement());

            VisualElement actions = Row();
            // The loop is given unscaled time, so the game's time scale does not shift its timing.
            _cast = Btn("skilllab-cast", Loc.T("skillLab.cast"), () => lab.Loop.Press(Time.unscaledTimeAsDouble, false));
            actions.Add(_cast);
            _loop = Switch(actions, "skilllab-loop", Loc.T("skillLab.loop"), on => lab.Loop.SetLoop(on, Time.unscaledTimeAsDouble));
            // A method group here binds to the Loop instance present at build time, whereas the
            // lambdas above read lab.Loop on each click.
            actions.Add(Btn("skilllab-stop", Loc.T("skillLab.stop"), lab.Loop.Stop));
            _loopState = Add(new Label());

            VisualElement build = Row();
            _dex = Field(build, "skilllab-dex", "DEX");
            _agi = Field(build, "skilllab-agi", "AGI");
            build.Add(Btn("skilllab-build-set", Loc.T("skillLab.build.set"), SetBuild));
            build.Add(Btn("skilllab-build-preset", Loc.T("skillLab.build.preset"), () => { Session.UsePreset(); ShowState(); }));
            _build = Add(new Label());

            // These method groups likewise bind to the session present at build time.
            Switch(_panel, "skilllab-halo", Loc.T("skillLab.halo"), Session.SetHalo);
            Switch(_panel, "skilllab-canticle", Loc.T("skillLab.canticle"), Session.SetCanticle);
            Switch(_panel, "skilllab-quickening", Loc.T("skillLab.quickeningRite"), Session.SetQuickeningRite);
            // Kept in a field because ShowState enables it, relabels it and sets its value.
            _twoHand = Switch(_panel, "skilllab-twohand", Loc.T("skillLab.twoHand"), on => Session.SetTwoHandStaff(on));
            Switch(_panel, "skilllab-slow", Loc.T("skillLab.slow"), Session.SetCasterSlow);
            Switch(_panel, "skilllab-frozen", Loc.T("skillLab.frozen"), Session.SetTargetFrozen);
            VisualElement status = Row();
            _statusId = Field(status, "skilllab-status", Loc.T("skillLab.status"));
            status.Add(Btn("skilllab-status-toggle", Loc.T("skillLab.status.toggle"), ToggleStatus));
            _status = Add(new Label());

            _readout = Add(new VisualElement { name = "skilllab-readout" });
            lab.CastFinished += OnCastFinished;
            uiRoot.HudRoot.Add(_panel);
            ShowState();
        }

        /// <summary>Lists a class's skills as buttons that select them; a skill that can't be cast is disabled and shows its reason.</summary>
        public void Refresh(IReadOnlyList<SkillLabSkillInfo> skills)
        {
            // The list is rebuilt from scratch each call; an empty list leaves no skill buttons.
            _skills.Clear();
            foreach (SkillLabSkillInfo info in skills)
            {
                // Copied so each button's lambda selects its own skill.
                string id = info.Id;
                Button button = Btn("skilllab-skill-" + id,
                    info.Castable ? info.Name : Loc.T("skillLab.skill.blocked", ("skill", info.Name), ("reason", info.Reason)),
                    () => { Session.SelectSkill(id); ShowState(); });
                button.SetEnabled(info.Castable);
                _skills.Add(button);
            }
        }

        /// <summary>The selection, the build and the two-hand staff as the session holds them, and the class's skills.</summary>
        private void ShowState()
        {
            string classId = Session.SelectedClassId;
            // For class "x" and skill "y" the lookups use the keys "class.x" and "skill.y.short".
            _selected.text = Loc.T("skillLab.selected", ("class", Loc.TDyn("class." + classId)), ("skill", Loc.TDyn("skill." + Session.SelectedSkillId + ".short")));
            _build.text = Loc.T(Session.UsePresetBuild ? "skillLab.build.usingPreset" : "skillLab.build.usingSet", ("dex", Session.Dex), ("agi", Session.Agi));
            _twoHand.SetEnabled(Session.TwoHandStaffAvailable(classId, out string reason));
            // The label follows whether a reason came back, not the availability flag itself.
            _twoHand.label = reason == null ? Loc.T("skillLab.twoHand") : Loc.T("skillLab.twoHand.none", ("reason", reason));
            // Without notify, so redrawing does not call SetTwoHandStaff.
            _twoHand.SetValueWithoutNotify(Session.TwoHandStaffOn);
            Refresh(Session.SkillsOf(classId));
        }

        /// <summary>
        /// For DEX "12" and an empty AGI field this calls SetBuild(12, Session.Agi); both fields
        /// are then cleared and the build label redrawn.
        /// </summary>
        private void SetBuild()
        {
            // An empty or unreadable field keeps the stat it stands for.
            Session.SetBuild(int.TryParse(_dex.value, out int dex) ? dex : Session.Dex, int.TryParse(_agi.value, out int agi) ? agi : Session.Agi);
            _dex.value = "";
            _agi.value = "";
            ShowState();
        }

        private void ToggleStatus()
        {
            // Trimmed so stray spaces do not make a different id; an empty id is still passed to
            // the session, but its label is cleared.
            string id = _statusId.value.Trim();
            // Flips whatever state the session reports for this id, and the label reads that state
            // back after the change.
            Session.SetTargetStatus(id, !Session.IsTargetStatusOn(id));
            _status.text = id.Length == 0 ? "" : Loc.T(Session.IsTargetStatusOn(id) ? "skillLab.status.on" : "skillLab.status.off", ("status", id));
        }

        private void OnCastFinished(SkillLabCastResult result)
        {
            // The readout is taken from the controller: a heading with the skill's short name,
            // then one label per line it reports.
            SkillLabReadout readout = lab.Readout;
            _readout.Clear();
            _readout.Add(new Label(Loc.T("skillLab.readout", ("skill", Loc.TDyn("skill." + readout.SkillId + ".short")))));
            foreach (string line in readout.Lines()) _readout.Add(new Label(line));
            // A cast the World turned down as not built marks its skill in the list.
            Refresh(Session.SkillsOf(Session.SelectedClassId));
        }

        /// <summary>
        /// Appends to the panel root and returns the same element with its own type, so callers can
        /// keep it in a typed field.
        /// </summary>
        private T Add<T>(T element) where T : VisualElement
        {
            _panel.Add(element);
            return element;
        }

        private VisualElement Row()
        {
            VisualElement row = Add(new VisualElement());
            row.style.flexDirection = FlexDirection.Row;
            return row;
        }

        private static Button Btn(string name, string text, Action click)
        {
            // Rich text is off, so markup in localized text or skill names is shown as written.
            return new Button(click) { name = name, text = text, enableRichText = false };
        }

        private static Toggle Switch(VisualElement parent, string name, string label, Action<bool> set)
        {
            var toggle = new Toggle(label) { name = name };
            // Fires on user changes and on notifying value sets, not on SetValueWithoutNotify.
            toggle.RegisterValueChangedCallback(e => set(e.newValue));
            parent.Add(toggle);
            return toggle;
        }

        /// <summary>
        /// Adds a labelled text field to the given parent; its value is read only when the matching
        /// button is clicked.
        /// </summary>
        private static TextField Field(VisualElement parent, string name, string label)
        {
            var field = new TextField(label) { name = name };
            parent.Add(field);
            return field;
        }
    }
}
