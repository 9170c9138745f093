/*
 * Holds one weapon appearance as a set of per-direction sprites (S, SW, W, NW, N), plus optional
 * over-the-head segments for the same five directions. Two lookups map a direction code to the
 * matching sprite and return null for any other code. WarlockWeaponSocket.ApplySkin uses
 * ForDirectionCode for its main renderer and OverHeadForDirectionCode for its over-head renderer.
 */
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One weapon appearance -- a per-direction sprite set (mirrors
    /// <c>WarlockFacingSmoothing.DirectionCode</c>'s S/SW/W/NW/N set; there is no E/SE/NE
    /// variant to store). Pairs with a <see cref="WarlockWeaponSocket"/>'s own
    /// <see cref="WarlockWeaponSocket.weaponRole"/> -- a staff socket only ever accepts a staff
    /// skin, never a shield one.
    /// </summary>
    [CreateAssetMenu(menuName = "Zalrotro/Warlock Rig/Weapon Skin", fileName = "WeaponSkin")]
    public sealed class WarlockWeaponSkin : ScriptableObject
    {
        /// <summary>
        /// ApplySkin compares roles exactly, and only when both sides are non-empty, so a skin left
        /// empty here is accepted by any socket.
        /// </summary>
        [Tooltip("\"staff\" or \"shield\" -- must match the WarlockWeaponSocket.weaponRole it "
            + "is assigned to (WarlockWeaponSocket.ApplySkin logs a warning and no-ops otherwise, "
            + "the same defensive mismatch-guard convention this codebase already uses elsewhere "
            + "for id-keyed lookups).")]
        public string weaponRole;

        [Tooltip("A short label for this skin (e.g. \"A\"/\"B\", or a real item name once weapons "
            + "have one) -- purely descriptive, read by tests/tools, never by the socket's own "
            + "sprite lookup.")]
        public string skinId;

        /// <summary>
        /// A null main sprite makes ApplySkin reject this whole skin for that direction, not just
        /// leave one renderer blank.
        /// </summary>
        public Sprite south;
        public Sprite southWest;
        public Sprite west;
        public Sprite northWest;
        public Sprite north;

        [Header("Over-the-head segment (front directions only; null = none)")]
        [Tooltip("The staff segment the approved rig draws OVER the head in a front direction "
            + "(rig.json weapons.staff.head_order.s_split_px: the part of the SAME rest-pose "
            + "sprite farther than s_split from the grip toward the tip). Drawn by a second "
            + "renderer on the same weapon bone (WarlockWeaponSocket.overHeadRenderer), sorted just "
            + "above the head. Null for every direction whose approved draw order has no "
            + "split.")]
        public Sprite southOverHead;
        public Sprite southWestOverHead;
        public Sprite westOverHead;
        public Sprite northWestOverHead;
        public Sprite northOverHead;

        /// <summary>
        /// Codes match exactly and case-sensitively; "s" or "E" yields null, which the socket
        /// assigns directly, clearing its over-head renderer.
        /// </summary>
        public Sprite OverHeadForDirectionCode(string directionCode)
            => directionCode switch
            {
                "S" => southOverHead,
                "SW" => southWestOverHead,
                "W" => westOverHead,
                "NW" => northWestOverHead,
                "N" => northOverHead,
                _ => null,
            };

        /// <summary>
        /// A null result here makes ApplySkin warn and leave currentSkin and every renderer
        /// unchanged.
        /// </summary>
        public Sprite ForDirectionCode(string directionCode)
            => directionCode switch
            {
                "S" => south,
                "SW" => southWest,
                "W" => west,
                "NW" => northWest,
                "N" => north,
                _ => null,
            };
    }
}
