using System;

namespace Zalrotro.Simulation.DesignData
{
    /// <summary>Thrown when a design-data package fails validation (bad JSON, unknown ids, missing refs).</summary>
    public sealed class DesignDataException : Exception
    {
        /// <summary>
        /// Only a message is carried; there is no inner exception or failing id field.
        /// </summary>
        public DesignDataException(string message)
            : base(message)
        {
        }
    }
}
