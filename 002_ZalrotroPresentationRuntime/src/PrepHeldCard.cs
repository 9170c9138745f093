using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One catalog card in the Hold tab's list — the catalog entry as data
    /// plus its current default marker.
    /// </summary>
    public readonly struct PrepHeldCard
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Desc;
        /// <summary>
        /// Marks the catalog entry currently set as the default hold.
        /// </summary>
        public readonly bool IsDefault;

        /// <summary>
        /// Fields are stored as given; no lookup happens here.
        /// </summary>
        public PrepHeldCard(string id, string name, string desc, bool isDefault)
        {
            Id = id;
            Name = name;
            Desc = desc;
            IsDefault = isDefault;
        }
    }
}
