using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Shared suppression signals for the two down-poll hotkey scripts
    /// (CameraRigController, ExpressionController), which read the legacy
    /// Input Manager and cannot tell whether a player is typing into the HUD's
    /// Toolkit fields or hovering its controls. Each UI root registers its
    /// UIDocument rootVisualElement here; callers query the union.
    /// </summary>
    public static class UiToolkitFocus
    {
        /// <summary>
        /// Roots are kept in registration order, and queries walk newest first.
        /// </summary>
        private static readonly List<VisualElement> s_roots = new();

        public static void Register(VisualElement root)
        {
            // Null and duplicate registrations are ignored, so registering twice is harmless.
            if (root != null && !s_roots.Contains(root)) s_roots.Add(root);
        }

        public static void Unregister(VisualElement root) => s_roots.Remove(root);

        public static void Clear() => s_roots.Clear();

        internal static int RegisteredCount => s_roots.Count;

        /// Screen space has a bottom-left origin; UI Toolkit panel coordinates
        /// have a top-left origin. RuntimePanelUtils.ScreenToPanel owns any
        /// Screen Space - Overlay or render-texture mapping.
        public static bool IsPointerOverPickableElement(Vector2 screenPosition)
        {
            // Roots that have no panel yet, or are detached, are skipped rather than removed.
            for (int i = s_roots.Count - 1; i >= 0; i--)
            {
                var panel = s_roots[i]?.panel;
                if (panel == null) continue;
                // Flip y into top-left origin before mapping. A screen y of 0 becomes
                // Screen.height.
                var point = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPosition.x, Screen.height - screenPosition.y));
                // Any pickable element counts, including containers that are not buttons.
                if (panel.Pick(point) != null) return true;
            }
            return false;
        }

        public static bool IsTextFieldFocused()
        {
            for (int i = s_roots.Count - 1; i >= 0; i--)
            {
                var panel = s_roots[i]?.panel;
                if (panel == null) continue;
                if (IsTextInput(panel.focusController?.focusedElement)) return true;
            }
            return false;
        }

        public static bool IsTextInput(Focusable focused)
        {
            if (focused is TextField) return true;
            // Read-only text editors do not count as typing.
            if (focused is ITextEdition edition) return !edition.isReadOnly;
            // Covers focus that sits on an inner child of a TextField.
            return focused is VisualElement element && element.GetFirstAncestorOfType<TextField>() != null;
        }
    }
}
