using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    // Loads status and held-item icons out of the Resources bank. "" is not a
    // key and returns null.
    public static class HudIconCatalog
    {
        public static Sprite LoadStatus(string statusId)
        {
            // Null and "" return null without calling Resources.
            return string.IsNullOrEmpty(statusId)
                ? null
                : Resources.Load<Sprite>("StatusIcons/" + statusId);
        }

        public static Sprite LoadHeldItem(string heldItemId)
        {
            return string.IsNullOrEmpty(heldItemId)
                ? null
                : Resources.Load<Sprite>("HeldItemIcons/" + heldItemId);
        }
    }
}
