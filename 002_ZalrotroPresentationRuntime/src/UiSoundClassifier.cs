using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    public static class UiSoundClassifier
    {
        public static readonly UiSoundEvent? None = null;

        // Exact element names → event. Any control not listed here and not caught by the
        // structural fallbacks below is silent (the click classifier must never turn into
        // a blanket button sound).
        private static readonly Dictionary<string, UiSoundEvent?> s_byName = new Dictionary<string, UiSoundEvent?>
        {
            // Confirm (deeper)
            { "prep-ready", UiSoundEvent.Confirm },
            { "prep-save-build", UiSoundEvent.Confirm },
            { "prep-name-save", UiSoundEvent.Confirm },
            { "keys-swap", UiSoundEvent.Confirm },
            { "confirm-leave", UiSoundEvent.Confirm },
            { "rs-confirm-yes", UiSoundEvent.Confirm },
            { "lobby-create", UiSoundEvent.Confirm },
            { "title-connect", UiSoundEvent.Confirm },
            { "title-address-save", UiSoundEvent.Confirm },
            { "rs-start", UiSoundEvent.OwnerStart },
            { "rs-copy", UiSoundEvent.CopyCode },
            // Cancel (softer)
            { "rs-back", UiSoundEvent.Cancel },
            { "room-leave", UiSoundEvent.Cancel },
            { "rs-leave", UiSoundEvent.Cancel },
            { "keys-swap-cancel", UiSoundEvent.Cancel },
            { "prep-name-cancel", UiSoundEvent.Cancel },
            { "prep-detail-close", UiSoundEvent.Cancel },
            { "rs-confirm-cancel", UiSoundEvent.Cancel },
            // Resolve → None by name (must never beep)
            { "esc-resume", None },
            { "esc-settings", None },
            { "esc-keys", None },
            { "esc-leave", None },
            { "esc-back", None },
            { "confirm-stay", None },
            { "title-gear", None },
            { "lobby-gear", None },
            { "rs-gear", None },
            { "prep-gear", None },
        };

        // Classes of button-like controls that have no name in s_byName.
        private static readonly string[] s_buttonClasses =
        {
            "prep-btn", "esc-btn", "esc-choice", "esc-step",
            "rs-seg-btn", "lb-btn", "prep-held-card",
        };

        /// <summary>
        /// The event for a click, or null. Climbs the ancestors of <paramref name="target"/>
        /// up to, but not including, <paramref name="stopAt"/>.
        /// </summary>
        public static UiSoundEvent? Classify(VisualElement target, VisualElement stopAt = null)
        {
            // The walk from the clicked element upward ends at the first rule that matches, so the
            // nearest named or styled ancestor wins over outer ones.
            for (var el = target; el != null && el != stopAt; el = el.parent)
            {
                // A name lookup beats all class rules on the same element, and a None entry ends
                // the walk silently instead of falling through to the button rule.
                if (!string.IsNullOrEmpty(el.name) && s_byName.TryGetValue(el.name, out UiSoundEvent? mapped))
                    return !mapped.HasValue || el.enabledInHierarchy ? mapped : UiSoundEvent.Error;

                // A disabled or taken class card reads as an invalid pick.
                if (el.ClassListContains("rs-class"))
                    return el.ClassListContains("rs-class-disabled") || el.ClassListContains("rs-class-taken")
                        ? UiSoundEvent.Error
                        : UiSoundEvent.ClassPick;

                if (el.ClassListContains("keys-tab")) return UiSoundEvent.TabSwitch;

                // Only a TextElement carries a label to read; an unrecognised label still gives a
                // plain Click.
                if (el.ClassListContains("prep-step") && el is TextElement step)
                    return StepDirection(step.text) ?? UiSoundEvent.Click;

                if (el.ClassListContains("prep-build-card")) return UiSoundEvent.PresetPick;

                // Generic buttons are checked last so the specific names and classes above take
                // precedence.
                if (el is Button || HasAnyClass(el, s_buttonClasses))
                    return el.enabledInHierarchy ? UiSoundEvent.Click : UiSoundEvent.Error;
            }
            // Nothing matched before stopAt or the root, so the click is silent.
            return None;
        }

        /// <summary>
        /// A prep-step button's direction, read straight off its label: stat-down
        /// prefixes "-" (U+002D) or "−" (U+2212), stat-up "+". Any other label
        /// returns None.
        /// </summary>
        public static UiSoundEvent? StepDirection(string text)
        {
            if (string.IsNullOrEmpty(text)) return None;
            char c = text[0];
            if (c == '+') return UiSoundEvent.StatUp;
            // Both the ASCII hyphen and the Unicode minus sign count, since either may appear as
            // the label.
            if (c == '-' || c == '\u2212') return UiSoundEvent.StatDown;
            return None;
        }

        private static bool HasAnyClass(VisualElement el, string[] classes)
        {
            foreach (var c in classes) if (el.ClassListContains(c)) return true;
            return false;
        }

        /// <summary>
        /// The document-level primary-button listener.
        /// </summary>
        public static void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button plays a sound; right and middle presses are ignored.
            if (evt.button != 0) return;
            // Targets that are not VisualElements cannot be classified.
            if (!(evt.target is VisualElement startElement)) return;
            // Stop the climb at this listener's own root.
            if (Classify(startElement, evt.currentTarget as VisualElement) is UiSoundEvent e)
                UiSound.Play(e);
        }
    }
}
