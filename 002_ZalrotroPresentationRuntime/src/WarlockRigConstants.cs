using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Names shared by the AI skin authoring pipeline (Editor/WarlockSkinAuthoring and the
    /// pack/push tools) and the runtime rig code. Everything here must resolve to the same
    /// string at editor authoring time and in a built game.
    /// </summary>
    public static class WarlockRigConstants
    {
        /// <summary>
        /// Set by AssetBundleClips so the rig's idle state plays a looping clip and everything
        /// else (walk, attack, die, stun, freeze, cast) a one-shot. Hand-made controllers simply
        /// never declare a parameter of this name, so their driving Entry branches stay inert.
        /// </summary>
        public const string IdleBoolParameterName = "Idle";

        // Canonical 8-direction order — SkinAtlasLoader.DirectionNames and WarlockSpriteProvider
        // both index 0..7 in exactly these positions.
        public const int SouthDirectionIndex = 0;
        /// <summary>
        /// These values are array indices shared with loaders and providers; renumbering any of
        /// them breaks every packed atlas row.
        /// </summary>
        public const int SouthWestDirectionIndex = 1;
        public const int WestDirectionIndex = 2;
        public const int NorthWestDirectionIndex = 3;
        public const int NorthDirectionIndex = 4;
        public const int NorthEastDirectionIndex = 5;
        public const int EastDirectionIndex = 6;
        public const int SouthEastDirectionIndex = 7;

        /// <summary>
        /// The five directions the generator draws by hand; E/NE/SE are mirrors and can never
        /// become their own prompt. Authoring reads packed frames with
        /// <see cref="CanonicalDrawnDirection"/> so no character can pack prompt-mirrored
        /// (wrong-handed) sprites on the mirrored side.
        /// </summary>
        public static readonly string[] DrawnDirectionCodes = { "S", "SW", "W", "NW", "N" };

        /// <summary>
        /// Canonical drawn direction per facing: identity for the five drawn sides, and for the
        /// mirrored E/NE/SE the drawn side it was flipped from (vertical axis), frame for frame
        /// — same array, same index, different code. SE→SW, E→W, NE→NW, exactly mirrored order.
        /// </summary>
        public static int CanonicalDrawnDirection(int direction)
        {
            // Each mirrored facing maps to its horizontal counterpart on the same row pair, e.g.
            // 7→1, 6→2, 5→3; out-of-range values pass through unchanged.
            switch (direction)
            {
                case SouthEastDirectionIndex: return SouthWestDirectionIndex;
                case EastDirectionIndex: return WestDirectionIndex;
                case NorthEastDirectionIndex: return NorthWestDirectionIndex;
                default: return direction;
            }
        }

        /// <summary>True for a facing with no drawn row of its own (runtime flips it).</summary>
        public static bool IsMirroredDirection(int direction)
        {
            // Must stay consistent with CanonicalDrawnDirection: exactly the three facings it
            // remaps are treated as flipped.
            return direction == NorthEastDirectionIndex
                || direction == EastDirectionIndex
                || direction == SouthEastDirectionIndex;
        }

        /// <summary>
        /// Authoring set for the held weapon — the one definition shared by the batch pipeline
        /// (WarlockSkinAuthoring.SetForHeldItemId) and the live rig. Nothing held reads as
        /// unarmed; an unmapped item reads as a one-hander.
        /// </summary>
        public static string SetForHeldItemId(string heldItemId)
        {
            // Both null and an empty id count as nothing held.
            if (string.IsNullOrEmpty(heldItemId)) return "unarmed";
            // This exact-match check runs before the substring test because this id contains no
            // "twoHand" but still needs the two-handed set.
            if (heldItemId == "knuckle") return "two_hand";
            // Warlock staves are all two-handed ("twoHand*"); every other weapon is one-hand + prop.
            return heldItemId.IndexOf("twoHand", System.StringComparison.OrdinalIgnoreCase) >= 0 ? "two_hand" : "one_hand_shield";
        }
    }

    /// <summary>
    /// A skin rig's Unity objects, produced by the AI skin source step (a scene build in the
    /// editor, asset-bundle prefabs at runtime) and consumed by the SpriteResolver.
    /// </summary>
    [System.Serializable]
    public sealed class WarlockRigHandle
    {
        /// <summary>
        /// Rig root transform that the rest of the handle hangs under; the Animator receives the
        /// Idle parameter above.
        /// </summary>
        public Transform root;
        public Animator animator;

        /// <summary>Body + held-item overlay, sibling order = draw order.</summary>
        public SpriteRenderer[] renderers;
    }

    /// <summary>
    /// One selectable action-state rig slot with up to two display skins (OLD / AI) and up to
    /// two weapon sets. Every (skin × set) combination shares the same rig length — File ▸ Build
    /// Skin Rigs ▸ Action States builds that grid — and F7/F6 swap the shown combination in
    /// place, least disturbance.
    /// </summary>
    [System.Serializable]
    public sealed class ActionSkinSlot
    {
        /// <summary>
        /// Matched exactly, with no case folding.
        /// </summary>
        public string id;
        [Tooltip("True when an OLD (hand-made) rig exists to compare with: F7 then cycles OLD / AI / OLD | AI. False: AI only.")]
        public bool hasReference;

        /// <summary>rigs[set * SkinsPerSet + skin], skin 0 = OLD, 1 = AI.</summary>
        public WarlockRigHandle[] rigs;
    }
}
