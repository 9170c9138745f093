using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A self-dismissing result pill for the shop header row.
    /// Pure timing: callers pass "now"; <see cref="Tick"/> hides the pill once the hold
    /// window has passed.
    /// </summary>
    public sealed class ShopToast
    {
        /// <summary>
        /// The hold window, in the same units as the "now" values callers pass. For example, Show
        /// at 10.0 hides on the first Tick at 14.0 or later.
        /// </summary>
        public const double Seconds = 4.0;

        public ShopToast()
        {
            Root = new Label { name = "shop-toast", enableRichText = false, pickingMode = PickingMode.Ignore };
            Root.AddToClassList("shop-toast");
            Root.style.display = DisplayStyle.None;
        }

        /// <summary>Pill element - hosted by the owner's header, laid out inline with it.</summary>
        public Label Root { get; }

        public bool Shown => Root.style.display != DisplayStyle.None;

        /// <summary>Show <paramref name="text"/> for <see cref="Seconds"/> from <paramref name="now"/>.</summary>
        public void Show(string text, double now)
        {
            Root.text = text;
            Root.style.display = DisplayStyle.Flex;
            Root.BringToFront();
            // Calling Show again replaces the text and restarts the full window from the new
            // "now".
            _until = now + Seconds;
        }

        /// <summary>Hide once the hold window has passed; cheap to call every frame.</summary>
        public void Tick(double now)
        {
            // Checking Shown first keeps Tick a no-op once the pill is already hidden.
            if (Shown && now >= _until)
            {
                Hide();
            }
        }

        public void Hide()
        {
            Root.style.display = DisplayStyle.None;
        }

        private double _until;
    }
}
