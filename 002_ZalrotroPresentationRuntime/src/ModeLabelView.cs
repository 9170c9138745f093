/*
 * Builds the bottom spectate/follow label in UI Toolkit and fills it from a ModeLabelState. The
 * constructor assembles one decorated panel holding a prefix, name and class line, a key-cap row
 * and a hidden hint label, and every element ignores pointer picking. Bind either hides the layer,
 * fills it for free spectating with three key caps, or fills it for following a teammate. Every
 * visible Bind rebuilds the key-cap row through SetKeys.
 */
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // 관전 모드 하단 라벨: 관전 중 / 따라보는 아군 이름·직업과 조작 키캡 줄. 아군이 없으면 '아군 없음'.
    public sealed class ModeLabelView
    {
        public const string RootName = "mode-label-layer";

        public VisualElement Root { get; }
        public Label Prefix { get; }
        public Label Name { get; }
        public Label Class { get; }
        public Label Hint { get; }
        /// 키캡 줄 — CAP+KEYTEXT 쌍으로.
        public VisualElement Keys { get; }

        public ModeLabelView()
        {
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("mode-layer");

            var label = new VisualElement { name = "mode-label", pickingMode = PickingMode.Ignore };
            label.AddToClassList("hud-panel");
            label.AddToClassList("mode-label");

            // 한 줄 압축: [관전 중] [이름] · 직업
            var line = new VisualElement { name = "mode-line", pickingMode = PickingMode.Ignore };
            line.AddToClassList("mode-line");
            Prefix = Make("mode-prefix", "mode-prefix");
            Name = Make("mode-name", "mode-name");
            Class = Make("mode-class", "mode-class");
            Hint = Make("mode-hint", "mode-hint");
            // 힌트 라벨은 숨김(바인딩은 무해하게 유지).
            Hint.style.display = DisplayStyle.None;
            // 키캡+라벨 줄 — 이름 줄 아래에 붙는다.
            Keys = new VisualElement { name = "mode-keys", pickingMode = PickingMode.Ignore };
            Keys.AddToClassList("mode-keys");
            line.Add(Prefix);
            line.Add(Name);
            line.Add(Class);
            label.Add(line);
            label.Add(Keys);
            label.Add(Hint);
            // Root's child is the wrapper returned by UiPanelDecor.Wrap around the panel, not the
            // panel itself.
            Root.Add(UiPanelDecor.Wrap(label, 5f, 0.55f));
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Shared label factory with rich text turned off, so texts such as unit names are shown
        /// literally rather than parsed as markup.
        /// </summary>
        private static Label Make(string name, string cls)
        {
            var l = new Label { name = name, pickingMode = PickingMode.Ignore };
            l.enableRichText = false;
            l.AddToClassList(cls);
            return l;
        }

        public void Bind(in ModeLabelState state)
        {
            // When not visible the method returns right after hiding, so texts and key caps from
            // the last visible Bind stay in place.
            Root.style.display = state.Visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!state.Visible) return;

            if (state.IsSpectating)
            {
                Prefix.text = Loc.T("mode.spectating");
                Name.text = "";
                Class.text = "";
                Hint.text = Loc.T("mode.hintSpectate");
                // 조작 요약: 이동 / 점프 / 줌.
                SetKeys(("WASD", Loc.T("mode.hint.move")),
                    ("1–0", Loc.T("mode.hint.jump")),
                    ("wheel", Loc.T("mode.hint.zoom")));
                return;
            }

            Prefix.text = Loc.T("mode.watching");
            // A null or empty name means no teammate to follow: Name shows the no-teammate text
            // with the mode-name-empty class, and Class stays empty.
            bool named = !string.IsNullOrEmpty(state.Name);
            Name.text = named ? state.Name : Loc.T("mode.noTeammate");
            Name.EnableInClassList("mode-name-empty", !named);
            // Class shows only alongside a real name; with abbreviation X it reads "· X", and
            // without one it is empty.
            Class.text = named && !string.IsNullOrEmpty(state.ClassAbbreviation) ? "· " + state.ClassAbbreviation : "";
            Hint.text = Loc.T("mode.hintFollow");
            SetKeys(("<  >", Loc.T("mode.hint.switch")));
        }

        private void SetKeys(params (string cap, string key)[] pairs)
        {
            // Clearing first leaves exactly the given pairs. Each pair appends a cap label and
            // then its description label, so n pairs give 2n children.
            Keys.Clear();
            foreach (var (cap, key) in pairs)
            {
                var capLabel = new Label(cap) { pickingMode = PickingMode.Ignore };
                capLabel.enableRichText = false;
                capLabel.AddToClassList("mode-cap");
                var keyLabel = new Label(key) { pickingMode = PickingMode.Ignore };
                keyLabel.enableRichText = false;
                keyLabel.AddToClassList("mode-keytext");
                Keys.Add(capLabel);
                Keys.Add(keyLabel);
            }
        }
    }
}
