/*
 * Identity value for simulation entities: a wrapper around an int whose equality, hashing and text
 * form all come from that one Value.
 */
using System;

namespace Zalrotro.Simulation
{
    public readonly struct EntityId : IEquatable<EntityId>
    {
        public readonly int Value;
        public EntityId(int value) => Value = value;
        public bool Equals(EntityId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        /// <summary>
        /// Hashing returns the raw Value, so ids that compare equal also hash equally.
        /// </summary>
        public override int GetHashCode() => Value;
        public static bool operator ==(EntityId a, EntityId b) => a.Equals(b);
        public static bool operator !=(EntityId a, EntityId b) => !a.Equals(b);
        public override string ToString() => $"Entity#{Value}";
    }
}
