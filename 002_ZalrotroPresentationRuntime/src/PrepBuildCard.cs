using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One card in the Build tab's saved-build list as pure data, with the right-edge stat
    /// bars ready to draw.
    /// </summary>
    public readonly struct PrepBuildCard
    {
        /// <summary>Opaque card key.</summary>
        public readonly string Key;
        public readonly string Name;
        /// <summary>The right-edge stat bars.</summary>
        public readonly int[] Stats;
        /// <summary>Sub-line text, e.g. "POW 18 · VIT 26 · DEX 10 · AGI 12 · MAG 12".</summary>
        public readonly string Summary;
        /// <summary>
        /// Whether this card is a saved build.
        /// </summary>
        public readonly bool Saved;

        /// <summary>
        /// The stats array is stored by reference, so later changes to it show on the card.
        /// </summary>
        public PrepBuildCard(string key, string name, int[] stats, string summary, bool saved)
        {
            Key = key;
            Name = name;
            Stats = stats;
            Summary = summary;
            Saved = saved;
        }
    }
}
