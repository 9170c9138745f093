/*
 * Wraps Random so that each overridden draw also feeds a running FNV-1a digest. Two runs with the
 * same seed and the same sequence of draws end with equal DrawCount and DrawDigest, so a
 * difference shows that the draws diverged.
 */
using System;

namespace Zalrotro.Simulation.Systems
{
    /// <summary>
    /// Diagnostic RNG. Every normal <see cref="Random"/> draw updates
    /// a deterministic FNV-1a digest and total draw count.
    /// </summary>
    public sealed class DrawGuardRandom : Random
    {
        private const ulong FnvOffset = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        public long DrawCount { get; private set; }
        public ulong DrawDigest { get; private set; } = FnvOffset;

        public DrawGuardRandom(int seed) : base(seed) { }

        /// <summary>
        /// Mixes in the kind tag first, then all 8 bytes of value, lowest byte first, so equal
        /// values from different overloads give different digests.
        /// </summary>
        private void Record(byte kind, ulong value)
        {
            DrawCount++;
            var digest = DrawDigest;
            digest = (digest ^ kind) * FnvPrime;
            for (var b = 0; b < 8; b++)
            {
                digest = (digest ^ (byte)(value >> (8 * b))) * FnvPrime;
            }
            DrawDigest = digest;
        }

        public override int Next()
        {
            var value = base.Next();
            Record(1, (uint)value);
            return value;
        }

        public override int Next(int maxValue)
        {
            var value = base.Next(maxValue);
            Record(2, (uint)value);
            return value;
        }

        public override int Next(int minValue, int maxValue)
        {
            var value = base.Next(minValue, maxValue);
            Record(3, (uint)value);
            return value;
        }

        public override double NextDouble()
        {
            var value = base.NextDouble();
            // The raw IEEE 754 bits are hashed, so any difference between two doubles changes the
            // digest.
            Record(4, (ulong)BitConverter.DoubleToInt64Bits(value));
            return value;
        }

        public override void NextBytes(byte[] buffer)
        {
            base.NextBytes(buffer);
            foreach (var b in buffer)
            {
                // Each byte is recorded separately, so a 16-byte buffer adds 16 to DrawCount and
                // an empty buffer adds nothing.
                Record(5, b);
            }
        }
    }
}
