/*
 * Holds one parsed node as a type tag plus an untyped payload whose runtime type follows the tag:
 * a string-keyed dictionary for objects, a list for arrays, or a double, string, bool or null.
 * Each accessor checks the tag before casting the payload, so the casts rely on JsonParser pairing
 * tag and payload consistently. A mismatch raises DesignDataException with the caller's context
 * string, and Describe renders the offending value for that message.
 */
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Json
{
    /// <summary>
    /// One parsed JSON value. Every Require* accessor throws a DesignDataException whose message
    /// starts with the caller's context when the value is not of the asked kind.
    /// </summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Payload whose runtime type must match Type; it is only ever read through the tag-checked
        /// accessors and Describe.
        /// </summary>
        readonly object? value;

        /// <summary>
        /// Callers must pass a payload of the type the tag implies, or the casts in the accessors
        /// fail.
        /// </summary>
        internal JsonValue(JsonType type, object? value)
        {
            Type = type;
            this.value = value;
        }

        public JsonType Type { get; }

        /// <summary>
        /// The error message differs by kind: a missing key on an object, versus a non-object asked
        /// for a field.
        /// </summary>
        public JsonValue RequireField(string name, string context)
        {
            if (TryGetField(name, out JsonValue? field))
            {
                return field!;
            }
            throw new DesignDataException(Type == JsonType.Object
                ? $"{context}: missing field '{name}'."
                : $"{context}: expected an object with field '{name}', was {Describe()}.");
        }

        /// <summary>
        /// Returns false, without throwing, both for an object lacking the key and for any value
        /// that is not an object.
        /// </summary>
        public bool TryGetField(string name, out JsonValue? field)
        {
            if (Type == JsonType.Object && ((Dictionary<string, JsonValue>)value!).TryGetValue(name, out JsonValue? found))
            {
                field = found;
                return true;
            }
            field = null;
            return false;
        }

        public double RequireNumber(string context)
        {
            if (Type != JsonType.Number)
            {
                throw new DesignDataException($"{context}: expected a number, was {Describe()}.");
            }
            return (double)value!;
        }

        public int RequireInt(string context)
        {
            double number = RequireNumber(context);
            // Accepts only whole numbers inside the int range, e.g. 3.0 returns 3, while 3.5 or
            // 3e10 throws; the cast below cannot overflow once these checks pass.
            if (number != System.Math.Floor(number) || number < int.MinValue || number > int.MaxValue)
            {
                throw new DesignDataException($"{context}: expected an integer, was {number.ToString(CultureInfo.InvariantCulture)}.");
            }
            return (int)number;
        }

        public bool RequireBool(string context)
        {
            if (Type != JsonType.Bool)
            {
                throw new DesignDataException($"{context}: expected true or false, was {Describe()}.");
            }
            return (bool)value!;
        }

        public string RequireString(string context)
        {
            if (Type != JsonType.String)
            {
                throw new DesignDataException($"{context}: expected a string, was {Describe()}.");
            }
            return (string)value!;
        }

        public IReadOnlyList<JsonValue> RequireArray(string context)
        {
            if (Type != JsonType.Array)
            {
                throw new DesignDataException($"{context}: expected an array, was {Describe()}.");
            }
            // Returns the stored list itself through a read-only view rather than a copy.
            return (List<JsonValue>)value!;
        }

        /// <summary>Object members in file order.</summary>
        public IReadOnlyDictionary<string, JsonValue> RequireObjectMembers(string context)
        {
            if (Type != JsonType.Object)
            {
                throw new DesignDataException($"{context}: expected an object, was {Describe()}.");
            }
            return (Dictionary<string, JsonValue>)value!;
        }

        /// <summary>
        /// Gives the value for error text: a number in invariant form such as 2.5, a string in
        /// quotes, true or false, and otherwise the lowercased tag name, such as "object", "array"
        /// or "null".
        /// </summary>
        string Describe() => Type switch
        {
            JsonType.Number => ((double)value!).ToString(CultureInfo.InvariantCulture),
            JsonType.String => $"\"{value}\"",
            JsonType.Bool => (bool)value! ? "true" : "false",
            _ => Type.ToString().ToLowerInvariant(),
        };
    }
}
