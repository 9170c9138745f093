/*
 * Keeps the paint rig's hand and arm sprite variants and its staff and shield props in step with a
 * facing direction and a held-item set. ApplyVariant records each non-default variant in
 * _activeVariant and relabels the SpriteResolvers of that category under the rig. ApplyDirection
 * replays the recorded variants after a turn so they survive it. OnVariantEvent decodes
 * "category:variant" strings, sending arm categories to SetArmRaised and the rest to
 * SetHandVariant. OnStrike counts strikes and forwards each one to Strike subscribers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D.Animation;
using Zalrotro.Simulation;
using System.Linq;

namespace Zalrotro.Presentation.Runtime
{
    public sealed class RigPaintHeldItemController : MonoBehaviour
    {
        [SerializeField] private string currentDirection = "S";
        [SerializeField] private string heldItemSet = Unarmed;
        public const string Unarmed = "unarmed";
        public const string OneHandShield = "one_hand_shield";
        public const string DefaultVariant = "open";
        public const string ArmDefaultVariant = "normal";
        /// <summary>
        /// Only non-default variants are stored, keyed by category, so ApplyDirection replays just
        /// these overrides.
        /// </summary>
        private readonly Dictionary<string, string> _activeVariant = new Dictionary<string, string>();
        public string CurrentDirection => currentDirection;
        public string HeldItemSet => heldItemSet;

        public static void ApplyDirection(GameObject rigInstance, string direction)
        {
            var ctrl = rigInstance.GetComponent<RigPaintHeldItemController>();
            if (ctrl == null)
            {
                throw new InvalidOperationException("RigPaintHeldItemController.ApplyDirection: rigInstance has no RigPaintHeldItemController.");
            }

            ctrl.currentDirection = direction;
            // A copy is iterated because ApplyVariant writes back into this same dictionary.
            foreach (var (category, variant) in ctrl._activeVariant.ToList())
            {
                ctrl.ApplyVariant(category, variant);
            }
        }

        public void SetHeldItemSet(string newHeldItemSet)
        {
            heldItemSet = newHeldItemSet;
            // Only OneHandShield shows both props and sets both hands to "grip". Any other set
            // hides the props and returns the hands to "open".
            bool shieldedSet = newHeldItemSet == OneHandShield;
            SetPropActive("prop_staff", shieldedSet);
            SetPropActive("prop_shield", shieldedSet);
            ApplyVariant("hand_R", shieldedSet ? "grip" : DefaultVariant);
            ApplyVariant("hand_L", shieldedSet ? "grip" : DefaultVariant);
        }

        public void SetHandVariant(string hand, string variant) => ApplyVariant(hand, variant);

        public void SetArmRaised(string arm, bool raised)
        {
            // "arm_R" pairs with "hand_R". Every other arm name pairs with "hand_L".
            var otherHand = arm == "arm_R" ? "hand_R" : "hand_L";
            // Remembers the hand's current non-"raised" variant so lowering the arm restores it.
            // If "raised" is stored, it falls back to "open".
            var previousOther = _activeVariant.TryGetValue(otherHand, out var carried) && carried != "raised" ? carried : DefaultVariant;
            ApplyVariant(arm, raised ? "raised" : ArmDefaultVariant);
            ApplyVariant(otherHand, raised ? "raised" : previousOther);
        }

        public void OnVariantEvent(string encoded)
        {
            // Null becomes empty, which splits into one part. Any input without exactly one colon
            // is ignored.
            var parts = (encoded ?? string.Empty).Split(':');
            if (parts.Length != 2)
            {
                return;
            }

            var (category, variant) = (parts[0], parts[1]);
            if (category == "arm_L" || category == "arm_R")
            {
                // Any variant other than "raised" lowers the arm.
                SetArmRaised(category, variant == "raised");
                return;
            }

            SetHandVariant(category, variant);
        }

        public event Action Strike;
        public int StrikeCount { get; private set; }

        public void OnStrike()
        {
            // The count is raised before invoking, so handlers already see the new value.
            StrikeCount++;
            Strike?.Invoke();
        }

        private void ApplyVariant(string category, string variant)
        {
            // "open", "normal", null and empty all count as default. A default clears the stored
            // override and uses the bare direction label.
            bool isDefault = variant == DefaultVariant || variant == ArmDefaultVariant
                || string.IsNullOrEmpty(variant);
            if (isDefault)
            {
                _activeVariant.Remove(category);
            }
            else
            {
                _activeVariant[category] = variant;
            }

            // Sprite library labels are keyed by the mirror source direction,
            // so resolve it before building the label; every lookup below uses
            // this same resolved direction.
            string resolvedDirection = RigPaintRecolourController.MirrorSourceDirection.TryGetValue(
                currentDirection, out var sourceDirection) ? sourceDirection : currentDirection;
            // For example, direction "S" with variant "grip" gives "S_grip". A mirrored direction
            // uses its source direction instead.
            string label = isDefault ? resolvedDirection : resolvedDirection + "_" + variant;
            // Passing true includes inactive children, so resolvers on hidden props are relabelled
            // too.
            foreach (var resolver in GetComponentsInChildren<SpriteResolver>(true))
            {
                if (resolver.GetCategory() != category)
                {
                    continue;
                }

                var library = resolver.spriteLibrary;
                if (library == null || library.spriteLibraryAsset == null)
                {
                    continue;
                }
                var labelNames = library.spriteLibraryAsset.GetCategoryLabelNames(category);
                // If the asset has no label for this variant in the category, the bare direction
                // label is used instead.
                string availableLabel = labelNames.Contains(label) ? label : resolvedDirection;
                resolver.SetCategoryAndLabel(category, availableLabel);

                // Per-direction part sorting: a variant change can move a part
                // between z-slots, so it's re-pinned for the source direction
                // whenever the part has an explicit entry for it.
                var renderer = resolver.GetComponent<SpriteRenderer>();
                var sorting = resolver.GetComponent<RigPaintPartSorting>();
                if (renderer != null && sorting != null
                    && sorting.TryGet(resolvedDirection, out var order))
                {
                    renderer.sortingOrder = order;
                }
            }
        }

        private void SetPropActive(string partId, bool active)
        {
            // Searches the whole hierarchy, including inactive objects, by exact name and takes
            // the first match. A missing part is silently skipped.
            var part = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == partId);
            if (part != null)
            {
                part.gameObject.SetActive(active);
            }
        }
    }
}
