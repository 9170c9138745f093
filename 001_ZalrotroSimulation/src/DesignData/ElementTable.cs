/*
 * Turns a percent table keyed by an (attack, defense) element pair into a plain multiplier, with a
 * default percent for pairs the table lacks.
 */
using System.Collections.Generic;

namespace Zalrotro.Simulation.DesignData
{
    public sealed class ElementTable
    {
        private readonly IReadOnlyDictionary<(string attack, string defense), double> _multipliersPercent;
        private readonly double _defaultMultiplierPercent;

        public ElementTable(
            IReadOnlyDictionary<(string attack, string defense), double> multipliersPercent,
            double defaultMultiplierPercent)
        {
            _multipliersPercent = multipliersPercent;
            _defaultMultiplierPercent = defaultMultiplierPercent;
        }

        public double Multiplier(string attackElement, string defenseElement)
        {
            // A null or empty attack element skips both the table and the default and returns
            // exactly 1.0.
            if (string.IsNullOrEmpty(attackElement))
            {
                return 1.0;
            }

            // A null or empty defense element is looked up under the key "neutral" instead.
            string defense = string.IsNullOrEmpty(defenseElement) ? "neutral" : defenseElement;
            double percent = _multipliersPercent.TryGetValue((attackElement, defense), out double raw) ? raw : _defaultMultiplierPercent;
            // Converts percent to a factor: a stored 150 returns 1.5, and an absent pair returns
            // the default. Fallback has no entries and a default of 100, so it returns 1.0 for
            // every pair.
            return percent / 100.0;
        }

        public static readonly ElementTable Fallback = new ElementTable(
            new Dictionary<(string, string), double>(),
            defaultMultiplierPercent: 100);
    }
}
