/*
 * Handles carry capacity and potion loadout math, where capacity is counted as a number of
 * SP-weight potions and HP potions may weigh differently.
 */
namespace Zalrotro.Simulation.Combat
{
    using System;

    internal static class WeightFormulas
    {
        public const double CarryCapacityStrDivisor = 19.0;

        public static double CarryCapacityWeight(int classBaseCapacityWeight, int str)
        {
            // Each STR point above 1 adds a nineteenth of the base, so STR 20 doubles it.
            return classBaseCapacityWeight * (1.0 + (str - 1) / CarryCapacityStrDivisor);
        }

        public static int MaxPotionCount(int classBaseCapacityWeight, int str, double potionWeightUnits)
        {
            return (int)Math.Floor((CarryCapacityWeight(classBaseCapacityWeight, str) / potionWeightUnits) + 1e-9);
        }

        public static double LoadoutWeight(int hp, int sp, double hpW, double spW)
        {
            return ((long)hp * hpW) + ((long)sp * spW);
        }

        public static bool Fits(int capacityPotions, int hp, int sp, double hpW, double spW)
            => hp >= 0 && sp >= 0 && LoadoutWeight(hp, sp, hpW, spW) <= capacityPotions * spW + 1e-9;

        public static int MaxCount(int capacityPotions, bool hp, int otherCount, double hpW, double spW)
        {
            double w = hp ? hpW : spW, o = hp ? spW : hpW;
            // Returns how many of one kind still fit beside otherCount of the other: with capacity
            // 10, SP weight 1, HP weight 2 and 4 SP potions, there is room for 3 HP.
            return Math.Max(0, (int)Math.Floor((capacityPotions * spW - otherCount * o) / w + 1e-9));
        }

        public static (int hp, int sp) ScaleToCapacity(int capacityPotions, int hp, int sp, double hpW, double spW)
        {
            hp = Math.Max(0, hp);
            sp = Math.Max(0, sp);
            if (Fits(capacityPotions, hp, sp, hpW, spW))
            {
                return (hp, sp);
            }

            // An oversized loadout is shrunk in proportion, HP is floored, then SP is refilled to
            // the remaining room: 6 HP and 4 SP (weight 16, capacity 10) scale by 0.625 to 3 HP,
            // then 4 SP.
            double scale = Math.Max(0, capacityPotions) * spW / LoadoutWeight(hp, sp, hpW, spW);
            int scaledHp = (int)Math.Floor(hp * scale + 1e-9);
            return (scaledHp, MaxCount(capacityPotions, hp: false, scaledHp, hpW, spW));
        }
    }
}
