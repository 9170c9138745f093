/*
 * Derives a unit's attack numbers from its current held item. RecomputeNormalAttackStats stores an
 * attack interval and Atk on the entity, using the item and the build's unbuffed AGI and STR.
 * EffectiveAtk reuses that stored Atk unless buffs are active and then applies the berserk and
 * provoke multipliers. The two lookup builders turn a held-item list into a set or dictionary
 * keyed by id.
 */
namespace Zalrotro.Simulation.Combat
{
    using System.Collections.Generic;
    using Zalrotro.Simulation.DesignData;
    using Zalrotro.Simulation.Statuses;

    internal static class HeldItemRules
    {
        internal static HashSet<string> HeldItemIdsOf(IReadOnlyList<HeldItemDefinition> heldItems)
        {
            var result = new HashSet<string>();
            // A null list yields an empty set, and repeated ids collapse into one entry.
            if (heldItems != null)
            {
                foreach (HeldItemDefinition heldItem in heldItems)
                {
                    result.Add(heldItem.Id);
                }
            }

            return result;
        }

        internal static Dictionary<string, HeldItemDefinition> HeldItemDefinitionsByIdOf(IReadOnlyList<HeldItemDefinition> heldItems)
        {
            var result = new Dictionary<string, HeldItemDefinition>();
            if (heldItems != null)
            {
                foreach (HeldItemDefinition heldItem in heldItems)
                {
                    // With duplicate ids, the later definition replaces the earlier one.
                    result[heldItem.Id] = heldItem;
                }
            }

            return result;
        }

        internal static bool TryGetCurrentHeldItem(Entity entity, out HeldItemDefinition heldItem)
        {
            heldItem = null;
            return entity.CurrentHeldItemId != null
                && entity.HeldItemDefinitionsById.TryGetValue(entity.CurrentHeldItemId, out heldItem);
        }

        internal static int EffectiveAtk(Entity entity, double elapsedSeconds)
        {
            double berserkMult = StatusSystem.BerserkAtkMultiplier(entity, elapsedSeconds);
            int hitDamage;
            // Damage is rebuilt from the item only while a stat or base-attack buff is active,
            // adding the buff's attack bonus and using buffed STR. Without a current held item,
            // the stored Atk is used even under buffs.
            if ((StatBuffs.HasAny(entity, elapsedSeconds) || BaseAttackBuffs.HasAny(entity, elapsedSeconds))
                && TryGetCurrentHeldItem(entity, out HeldItemDefinition heldItem))
            {
                hitDamage = NormalAttackFormulas.ComputeHitDamage(
                    heldItem.BaseAtk + BaseAttackBuffs.AtkBonus(entity, elapsedSeconds),
                    StatBuffs.EffectiveStr(entity, elapsedSeconds),
                    flatBonus: 0);
            }
            else
            {
                hitDamage = entity.Atk;
            }

            double atkMult = berserkMult * ProvokedRules.AtkMultiplier(entity, elapsedSeconds);
            // A multiplier product of exactly 1 leaves the value untouched. Otherwise the result
            // is floored with a minimum of 1, so 57 at ×1.5 gives 85, and 57 at ×0.01 still gives
            // 1.
            if (atkMult != 1.0)
            {
                return System.Math.Max(1, (int)System.Math.Floor(hitDamage * atkMult));
            }

            return hitDamage;
        }

        internal static int SharpenBonus(Entity entity, double elapsedSeconds)
        {
            if (!entity.Statuses.TryGet("sharpen", out Statuses.StatusInstance status)
                || !status.IsActive(elapsedSeconds))
            {
                return 0;
            }

            return status.Data;
        }

        internal static void RecomputeNormalAttackStats(Entity entity, double elapsedSeconds)
        {
            // Without a held item, the previously stored interval and Atk are left as they are.
            if (!TryGetCurrentHeldItem(entity, out HeldItemDefinition heldItem))
            {
                return;
            }

            entity.AttackIntervalSeconds = NormalAttackFormulas.ComputeAttackIntervalSeconds(
                heldItem.BaseIntervalMs,
                entity.Build.Agi,
                hasFlurryOrBerserk: false);
            entity.Atk = NormalAttackFormulas.ComputeHitDamage(heldItem.BaseAtk, entity.Build.Str, flatBonus: 0);
        }
    }
}
