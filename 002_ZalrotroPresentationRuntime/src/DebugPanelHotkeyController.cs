/*
 * Flips debug overlay visibility on the frame the toggle key goes down, unless a text field has
 * focus.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Presentation-only Hide Debug Info toggle.</summary>
    public sealed class DebugPanelHotkeyController : MonoBehaviour
    {
        private void Update()
        {
            HandleKey(Input.GetKeyDown(DebugPanelVisibility.ToggleKey), DebugUiKit.IsTypingInField());
        }

        internal static bool HandleKey(bool toggleKeyPressed, bool typing)
        {
            if (!toggleKeyPressed || typing) return false;
            // Toggle can still leave panels hidden when debug info is not allowed.
            DebugPanelVisibility.Toggle();
            return true;
        }
    }
}
