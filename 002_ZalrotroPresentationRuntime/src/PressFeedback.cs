using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Press feedback for clickable presentation elements that are
    /// not Buttons. While the left pointer button is held, the nearest
    /// ancestor carrying one of the known classes gets the pressed class.
    /// Releasing or cancelling the pointer removes it again. The gear icon is
    /// a non-pickable child added to a button.</summary>
    public static class PressFeedback
    {
        public const string PressedClass = "is-pressed";

        static readonly string[] s_classes =
        {
            "prep-btn", "esc-btn", "esc-choice", "esc-step", "prep-step",
            "prep-build-card", "prep-held-card", "rs-class", "rs-slot-takeable",
            "keys-tab", "chat-tab", "key-row", "esc-it", "lb-row",
            "slot-cell", "pot"
        };

        /// <summary>
        /// Only one element carries the pressed class at a time; this holds it so the class can be
        /// removed on release.
        /// </summary>
        static VisualElement s_pressed;

        public static void AddGearIcon(VisualElement button)
        {
            // Ignore picking keeps the icon from becoming the pointer target, so clicks still land
            // on the button itself.
            var gear = new VisualElement { pickingMode = PickingMode.Ignore };
            gear.AddToClassList("gear-icon");
            button.Add(gear);
        }

        /// <summary>Install the press feedback on a layer root.</summary>
        public static void Attach(VisualElement layerRoot)
        {
            // TrickleDown registration sees the press before any child handler can stop
            // propagation, so the pressed look appears even on elements that consume the event.
            layerRoot.RegisterCallback<PointerDownEvent>(OnDown, TrickleDown.TrickleDown);
            layerRoot.RegisterCallback<PointerUpEvent>(_ => Clear(), TrickleDown.TrickleDown);
            layerRoot.RegisterCallback<PointerCancelEvent>(_ => Clear(), TrickleDown.TrickleDown);
        }

        static void OnDown(PointerDownEvent evt)
        {
            // The previous press is cleared first, so a second pointer-down without an up in
            // between never leaves two elements marked.
            Clear();
            if (evt.button != 0)
            {
                return;
            }
            // Walks from the hit element up to the root, so a press on a label inside a card marks
            // the card; the first known class found wins.
            for (VisualElement e = evt.target as VisualElement; e != null; e = e.parent)
            {
                if (e is Button)
                {
                    return; // a USS class can never move a Button's press state
                }
                foreach (string cls in s_classes)
                {
                    if (e.ClassListContains(cls))
                    {
                        if (!e.enabledInHierarchy)
                        {
                            return; // disabled elements show no press
                        }
                        s_pressed = e;
                        e.AddToClassList(PressedClass);
                        return;
                    }
                }
            }
        }

        static void Clear()
        {
            s_pressed?.RemoveFromClassList(PressedClass);
            s_pressed = null;
        }
    }
}
