using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Makes the imperative debug screens invisible, non-interactive and excluded from
    /// raycast routing when DebugPanelVisibility hides them. It does not disable or destroy
    /// either controller, preserving their hooks and explicit action runners.
    /// </summary>
    public sealed class DebugPanelGate : MonoBehaviour
    {
        private CanvasGroup _group;
        private bool _initialised;

        /// <summary>
        /// Adding the component a second time is skipped, so each panel subscribes only once.
        /// </summary>
        public static void Attach(GameObject panelRoot)
        {
            if (panelRoot == null || panelRoot.GetComponent<DebugPanelGate>() != null) return;
            // Init runs here as well as in Awake; the flag makes the second call do nothing.
            panelRoot.AddComponent<DebugPanelGate>().Init();
        }

        private void Awake() => Init();

        private void Init()
        {
            if (_initialised) return;
            _initialised = true;
            _group = GetComponent<CanvasGroup>();
            // The panel gets its own CanvasGroup so it can be hidden without disabling the
            // GameObject.
            if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            // Applies the current state before subscribing, so a panel created while hidden starts
            // hidden.
            Apply(DebugPanelVisibility.Visible);
            DebugPanelVisibility.Changed += Apply;
        }

        /// <summary>
        /// Unsubscribes so the static event holds no reference to a destroyed panel.
        /// </summary>
        private void OnDestroy() => DebugPanelVisibility.Changed -= Apply;

        private void Apply(bool visible)
        {
            _group.alpha = visible ? 1f : 0f;
            _group.interactable = visible;
            _group.blocksRaycasts = visible;
        }
    }
}
