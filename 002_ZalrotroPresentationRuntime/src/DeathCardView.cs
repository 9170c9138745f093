/*
 * Builds a UI Toolkit death card (a title and a subtitle on one plate) and fades it through Bind.
 * The constructor creates the tree hidden. Each Bind call picks the normal or final-round
 * subtitle, shows the layer only while alpha is above zero, and writes alpha as the plate's
 * opacity.
 */
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    // 사망 연출: 제목+부제 카드 하나를 alpha로 페이드. 마지막 라운드면 부제를 바꾼다.
    public sealed class DeathCardView
    {
        private readonly VisualElement _plate;
        private readonly Label _sub;

        public VisualElement Root { get; }

        public DeathCardView()
        {
            Root = new VisualElement { name = "death-card-layer", pickingMode = PickingMode.Ignore };
            Root.AddToClassList("banner-layer");
            Root.AddToClassList("death-layer");

            _plate = new VisualElement { name = "death-card", pickingMode = PickingMode.Ignore };
            _plate.AddToClassList("banner");
            _plate.AddToClassList("ban-lost");
            _plate.AddToClassList("death-card");

            var title = new Label(Loc.T("death.title"))
            {
                name = "death-title",
                pickingMode = PickingMode.Ignore
            };
            title.enableRichText = false;
            title.AddToClassList("font-title");
            title.AddToClassList("banner-b1");

            _sub = new Label(Loc.T("death.sub"))
            {
                name = "death-sub",
                pickingMode = PickingMode.Ignore
            };
            _sub.enableRichText = false;
            _sub.AddToClassList("banner-b2");

            _plate.Add(title);
            _plate.Add(_sub);
            Root.Add(_plate);
            // Starts hidden, so nothing shows until Bind receives a positive alpha.
            Root.style.display = DisplayStyle.None;
        }

        public string SubText => _sub.text;

        public void Bind(float alpha, bool finalRound = false)
        {
            string sub = Loc.T(finalRound ? "death.subFinal" : "death.sub");
            // The text is assigned only when it differs, so repeated Bind calls with the same
            // round flag leave the label untouched.
            if (_sub.text != sub) _sub.text = sub;
            // Alpha 0 gives DisplayStyle.None and takes the layer out of layout. A positive value
            // such as 0.3 gives Flex, with plate opacity 0.3.
            DisplayStyle display = alpha > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            if (Root.style.display != display) Root.style.display = display;
            _plate.style.opacity = alpha;
        }
    }
}
