using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// A swappable weapon slot on one direction's rig instance. Holds the SpriteRenderer that
    /// renders this socket's own bone (staff_grip/shield_grip), plus the per-direction identity
    /// (<see cref="directionCode"/>) and weapon role (<see cref="weaponRole"/>) needed to pick the
    /// right sprite from a <see cref="WarlockWeaponSkin"/>. Any equipment/loadout system can call
    /// <see cref="ApplySkin"/> -- no XP/inventory logic lives here, and this class never assumes
    /// who holds a reference to it (Inspector/editor-tool assignment, or a presenter script).
    ///
    /// DrawOrder is NOT per socket: it is driven from the per-direction table in
    /// rig.json (weapons.staff.draw_order_by_direction, with weapons.shield.* for the
    /// shield), packed into the RigPrefabSet asset and applied by
    /// WarlockRigBuilder.ApplyAcceptedRigDefaults.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public sealed class WarlockWeaponSocket : MonoBehaviour
    {
        [Tooltip("Assigned by the editor rig builder. Must match the direction this socket's own "
            + "rig instance was built for (S/SW/W/NW/N) -- which of the skin asset's 5 sprites "
            + "to use.")]
        public string directionCode;

        [Tooltip("Assigned by the editor rig builder. \"staff\" or \"shield\" -- must match the "
            + "assigned WarlockWeaponSkin's own weaponRole.")]
        public string weaponRole;

        [Tooltip("The currently-equipped skin. Assigned by the editor rig builder at build time (a "
            + "default skin); reassignable later as pure data (Inspector or code) with no other "
            + "change needed.")]
        public WarlockWeaponSkin currentSkin;

        [Tooltip("Assigned by the editor rig builder when this direction's approved draw order "
            + "splits the weapon around the head (one_hand_shield SW/W): a second SpriteRenderer "
            + "on a child of this SAME bone, sorted just above the head, showing the skin's "
            + "over-the-head segment. Null when this direction has no split.")]
        public SpriteRenderer overHeadRenderer;

        [Tooltip("Assigned by the editor rig builder: extra per-skin renderers on this bone (the "
            + "casting action's staff_front segments). ApplySkin swaps each to the sprite built "
            + "for the new skin.")]
        public SkinBoundRenderer[] skinBoundRenderers;

        private SpriteRenderer _renderer;

        /// <summary>
        /// Cached lazily so ApplySkin works even when called before Awake.
        /// </summary>
        private SpriteRenderer Renderer => _renderer != null ? _renderer : _renderer = GetComponent<SpriteRenderer>();

        private void Awake()
        {
            if (currentSkin != null)
            {
                ApplySkin(currentSkin);
            }
        }

        public void ApplySkin(WarlockWeaponSkin skin)
        {
            if (skin == null)
            {
                return;
            }

            // The check is skipped when either role is empty, so an unlabelled socket or skin
            // accepts any skin.
            if (!string.IsNullOrEmpty(weaponRole) && !string.IsNullOrEmpty(skin.weaponRole)
                && skin.weaponRole != weaponRole)
            {
                Debug.LogWarning(
                    $"WarlockWeaponSocket({name}): skin '{skin.name}' has weaponRole '{skin.weaponRole}', "
                    + $"expected '{weaponRole}' -- not applied.");
                return;
            }

            var sprite = skin.ForDirectionCode(directionCode);
            if (sprite == null)
            {
                Debug.LogWarning(
                    $"WarlockWeaponSocket({name}): skin '{skin.name}' has no sprite for direction '{directionCode}' "
                    + "-- not applied.");
                return;
            }

            // The skin is recorded only after both checks pass, so a rejected skin leaves the
            // previous skin and sprite in place.
            currentSkin = skin;
            Renderer.sprite = sprite;
            if (overHeadRenderer != null)
            {
                // Set even when the result is null, which clears a segment left over from the
                // previous skin.
                overHeadRenderer.sprite = skin.OverHeadForDirectionCode(directionCode);
            }

            if (skinBoundRenderers == null)
            {
                return;
            }

            foreach (var bound in skinBoundRenderers)
            {
                if (bound?.renderer == null || bound.skins == null || bound.sprites == null)
                {
                    continue;
                }

                // Matched by reference on the position in skins; a skin not listed, or an index
                // past sprites, leaves that renderer's sprite unchanged.
                var index = System.Array.IndexOf(bound.skins, skin);
                if (index >= 0 && index < bound.sprites.Length)
                {
                    bound.renderer.sprite = bound.sprites[index];
                }
            }
        }

        /// <summary>
        /// One extra renderer on this bone with a sprite per skin, matched by index.
        /// </summary>
        [System.Serializable]
        public sealed class SkinBoundRenderer
        {
            public SpriteRenderer renderer;
            public WarlockWeaponSkin[] skins;
            public Sprite[] sprites;
        }
    }
}
