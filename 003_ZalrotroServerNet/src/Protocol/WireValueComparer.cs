/*
 * Provides the equality tests the snapshot codec uses to decide whether a value changed. Floats
 * are compared by exact bit pattern. Strings are compared as sequences of Unicode scalars, with
 * any unpaired surrogate counted as U+FFFD.
 */
using System;

namespace Zalrotro.Server.Net.Protocol
{
    internal static class WireValueComparer
    {
        /// <summary>
        /// Because the comparison is bitwise, 0.0 and -0.0 differ, and identical NaN bit patterns
        /// are equal.
        /// </summary>
        internal static bool FloatEquals(float a, float b)
        {
            return BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);
        }

        // Compares strings by Unicode scalar; unpaired surrogates count as U+FFFD.
        internal static bool StringEquals(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.Ordinal))
            {
                return true;
            }
            if (a == null || b == null)
            {
                return false;
            }

            int left = 0;
            int right = 0;
            while (left < a.Length && right < b.Length)
            {
                if (NextScalar(a, ref left) != NextScalar(b, ref right))
                {
                    return false;
                }
            }
            // Both strings must be fully consumed, so a string is not equal to a longer one that
            // merely starts with it.
            return left == a.Length && right == b.Length;
        }

        private static int NextScalar(string value, ref int index)
        {
            char first = value[index++];
            if (!char.IsSurrogate(first))
            {
                return first;
            }
            // Only a high surrogate followed by a low surrogate combines into one code point. A
            // lone low surrogate, or a high surrogate at the end or before a non-low char, yields
            // 0xFFFD.
            if (char.IsHighSurrogate(first)
                && index < value.Length
                && char.IsLowSurrogate(value[index]))
            {
                return char.ConvertToUtf32(first, value[index++]);
            }
            return 0xFFFD;
        }
    }
}
