/*
 * Builds the in-practice side panel with a collapse tab, one button per class, a free SP toggle,
 * restart and leave buttons, and a help line, and wires every control to a TrainingPanelModel. The
 * constructor assembles the tree once and subscribes Refresh to the model's Changed event. From
 * then on, each model change re-applies collapsed state, readiness, the current class, portraits
 * and the tab caption. Clicks flow one way, from the controls to model methods, and the model's
 * change notification brings the view back in line. Dispose must be called to detach from the
 * model.
 */
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class TrainingPanelView
    {
        private readonly TrainingPanelModel _model;
        /// <summary>
        /// Keyed by class id in the order of RoomScreenModel.ClassOrder. Each entry keeps the
        /// button and the portrait element inside it, so Refresh can restyle both.
        /// </summary>
        private readonly Dictionary<string, (Button button, VisualElement face)> _classes =
            new Dictionary<string, (Button, VisualElement)>();
        private readonly Label _leaveHelp;

        public VisualElement Host { get; }
        public VisualElement Panel { get; }
        public Button Tab { get; }
        /// <summary>
        /// Indexes the dictionary directly, so an id that is not in RoomScreenModel.ClassOrder
        /// throws KeyNotFoundException.
        /// </summary>
        public Button ClassButton(string id) => _classes[id].button;
        public Toggle FreeSpToggle { get; }
        public Button RestartButton { get; }
        public Button LeaveButton { get; }
        public Button CollapseButton { get; }

        public TrainingPanelView(TrainingPanelModel model, bool fromLobby)
        {
            _model = model;
            // The host ignores picking, so clicks over its empty area pass through to whatever
            // lies beneath. Only the Panel, which uses Position, and the buttons catch input.
            Host = new VisualElement { name = "training-panel-host", pickingMode = PickingMode.Ignore };
            Host.AddToClassList("trp-host");

            // Tab and Panel are siblings under Host. Refresh shows exactly one of them depending
            // on the model's Collapsed flag.
            Tab = new Button(() => model.SetCollapsed(false)) { name = "training-panel-tab" };
            Tab.text = Loc.T("training.panel.tab");
            Tab.enableRichText = false;
            Tab.AddToClassList("trp-tab");
            Tab.AddToClassList("font-title");
            Host.Add(Tab);

            Panel = new VisualElement { name = "training-panel", pickingMode = PickingMode.Position };
            Panel.AddToClassList("trp-panel");
            Host.Add(Panel);

            var head = Row("trp-head");
            head.Add(Lbl(Loc.T("training.panel.title"), "trp-title", "font-title"));
            head.Add(Lbl(Loc.T("training.panel.offline"), "trp-pill", "font-body"));
            var spacer = new VisualElement { pickingMode = PickingMode.Ignore };
            spacer.style.flexGrow = 1;
            head.Add(spacer);
            CollapseButton = new Button(() => model.SetCollapsed(true)) { name = "training-panel-collapse" };
            CollapseButton.text = "–";
            CollapseButton.enableRichText = false;
            CollapseButton.AddToClassList("trp-collapse");
            CollapseButton.AddToClassList("font-title");
            head.Add(CollapseButton);
            Panel.Add(head);

            Panel.Add(Lbl(Loc.T("training.panel.class"), "trp-section", "font-body"));
            var ring = Row("trp-classes");
            foreach (string id in RoomScreenModel.ClassOrder)
            {
                string classId = id;
                // Each button's lambda captures its own classId, so a click switches to that
                // class.
                var button = new Button(() => model.Switch(classId)) { name = "training-class-" + classId };
                button.enableRichText = false;
                button.AddToClassList("trp-class");
                var face = new VisualElement { pickingMode = PickingMode.Ignore };
                face.AddToClassList("trp-face");
                button.Add(face);
                button.Add(Lbl(Loc.TDyn("class." + classId), "trp-class-name", "font-body"));
                _classes[classId] = (button, face);
                ring.Add(button);
            }
            Panel.Add(ring);
            Panel.Add(Lbl(Loc.T("training.panel.switchNote"), "trp-note", "font-body"));

            FreeSpToggle = new Toggle(Loc.T("training.panel.freeSp")) { name = "training-free-sp" };
            FreeSpToggle.AddToClassList("trp-toggle");
            FreeSpToggle.AddToClassList("font-body");
            // Refresh writes the toggle with SetValueWithoutNotify, so this callback fires only on
            // user input. The equality check still keeps a value the model already holds from
            // being sent back to it.
            FreeSpToggle.RegisterValueChangedCallback(e =>
            {
                if (e.newValue != model.FreeSp) model.SetFreeSp(e.newValue);
            });
            Panel.Add(FreeSpToggle);

            var actions = Row("trp-actions");
            RestartButton = new Button(model.Restart) { name = "training-restart" };
            RestartButton.text = Loc.T("training.panel.restart");
            RestartButton.enableRichText = false;
            RestartButton.AddToClassList("trp-btn");
            RestartButton.AddToClassList("font-title");
            LeaveButton = new Button(model.Leave) { name = "training-leave" };
            LeaveButton.text = Loc.T("training.panel.leave");
            LeaveButton.enableRichText = false;
            LeaveButton.AddToClassList("trp-btn");
            LeaveButton.AddToClassList("trp-btn-dark");
            LeaveButton.AddToClassList("font-title");
            actions.Add(RestartButton);
            actions.Add(LeaveButton);
            Panel.Add(actions);

            // The help text is chosen once at construction from fromLobby and is not updated by
            // Refresh.
            _leaveHelp = Lbl(Loc.T(fromLobby ? "training.panel.help.lobby" : "training.panel.help.title"),
                             "trp-note", "font-body");
            Panel.Add(_leaveHelp);

            // The query covers only descendants of Panel. Tab sits outside Panel and the toggle is
            // not a Button, so both are made unfocusable separately.
            Panel.Query<Button>().ForEach(b => b.focusable = false);
            FreeSpToggle.focusable = false;
            Tab.focusable = false;

            // The model holds this subscription until Dispose removes it. The immediate Refresh
            // call brings the new view in line with the model's current state.
            model.Changed += Refresh;
            Refresh();
        }

        public string LeaveHelpText => _leaveHelp.text;

        /// <summary>
        /// When the model is not ready, every class button, the toggle, restart and leave are
        /// disabled, no class is marked current, and the tab shows its plain caption.
        /// </summary>
        public void Refresh()
        {
            bool ready = _model.Ready;
            Panel.style.display =
                _model.Collapsed ? DisplayStyle.None : DisplayStyle.Flex;
            Tab.style.display =
                _model.Collapsed ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (var kv in _classes)
            {
                bool current = ready && kv.Key == _model.CurrentClass;
                // The current class reads as its pressed face and takes no click: switching to it would do nothing.
                kv.Value.button.SetEnabled(ready && !current);
                kv.Value.button.EnableInClassList("trp-class-on", current);
                // Per class, not the global "Sex", and sourced from the player's resolved sex for that
                // class; fluttering between classes of different sex is expected.
                ClassPortraits.Apply(
                    kv.Value.face, kv.Key, _model.SexOf(kv.Key));
            }
            FreeSpToggle.SetValueWithoutNotify(_model.FreeSp);
            FreeSpToggle.SetEnabled(ready);
            RestartButton.SetEnabled(ready);
            LeaveButton.SetEnabled(ready);
            // For example, when ready with current class "x", the caption is the tab text, " · ",
            // and the localized "class.x". An empty CurrentClass keeps the plain caption.
            Tab.text = ready && _model.CurrentClass.Length > 0
                ? Loc.T("training.panel.tab") + " · " + Loc.TDyn("class." + _model.CurrentClass)
                : Loc.T("training.panel.tab");
        }

        public void Dispose()
        {
            _model.Changed -= Refresh;
        }

        private static VisualElement Row(string cls)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList(cls);
            return e;
        }

        /// <summary>
        /// Builds a label that ignores picking and renders its text literally, with rich text off,
        /// then adds each given style class.
        /// </summary>
        private static Label Lbl(string text, params string[] classes)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            foreach (var c in classes) l.AddToClassList(c);
            return l;
        }
    }
}
