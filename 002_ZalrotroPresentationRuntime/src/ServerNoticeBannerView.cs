using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The strip across the top of the front end that says the server is about to update. Shown
    /// while a connected lobby client holds the Updating notice; hidden on the title.
    /// </summary>
    public sealed class ServerNoticeBannerView
    {
        public const string RootName = "server-notice-banner";
        private readonly Label _text;

        public VisualElement Root { get; }
        public bool Shown { get; private set; }

        public ServerNoticeBannerView()
        {
            // The banner never takes clicks, so the screen under it stays usable.
            Root = new VisualElement { name = RootName, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("notice-banner");
            _text = new Label(Loc.T("notice.serverUpdating")) { pickingMode = PickingMode.Ignore, enableRichText = false };
            _text.AddToClassList("notice-banner-text");
            _text.AddToClassList("font-body");
            Root.Add(_text);
            SetShown(false);
        }

        public string Text => _text.text;

        public void SetShown(bool shown)
        {
            Shown = shown;
            Root.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
