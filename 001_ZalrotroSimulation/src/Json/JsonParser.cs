/*
 * Turns design-data JSON text into a tree of JsonValue nodes. Parse lets JsonDocument read the
 * text and wraps its syntax errors. Convert then walks the element tree recursively, building
 * dictionaries for objects, lists for arrays, and plain double, string or bool payloads for
 * leaves. A path string grows as Convert descends, so a later error names the exact spot in the
 * source.
 */
using System.Collections.Generic;
using System.Text.Json;
using Zalrotro.Simulation.DesignData;

namespace Zalrotro.Simulation.Json
{
    /// <summary>
    /// Strict JSON reader for design data. Parsing is handed to System.Text.Json; a malformed
    /// text or a repeated key throws a DesignDataException naming the source.
    /// </summary>
    public static class JsonParser
    {
        public static JsonValue Parse(string json, string sourceName)
        {
            // Only JsonException is caught and rewrapped; a DesignDataException thrown by Convert,
            // such as a duplicate key, passes through unchanged.
            try
            {
                using JsonDocument document = JsonDocument.Parse(json ?? string.Empty);
                // The root's path is the source name itself, so every nested path starts with it.
                return Convert(document.RootElement, sourceName);
            }
            catch (JsonException e)
            {
                throw new DesignDataException($"{sourceName}: invalid JSON: {e.Message}");
            }
        }

        /// <summary>
        /// Builds each child's path from the parent's, e.g. source "units.json" gives
        /// "units.json.hp" for a member and "units.json.list[0]" for an array's first item.
        /// </summary>
        static JsonValue Convert(JsonElement element, string path)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var members = new Dictionary<string, JsonValue>();
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        // JsonDocument itself accepts repeated property names, so this check is
                        // what makes a second "hp" in one object an error instead of a silent
                        // overwrite.
                        if (members.ContainsKey(property.Name))
                        {
                            throw new DesignDataException($"{path}: duplicate key '{property.Name}'.");
                        }
                        members.Add(property.Name, Convert(property.Value, $"{path}.{property.Name}"));
                    }
                    return new JsonValue(JsonType.Object, members);
                case JsonValueKind.Array:
                    var items = new List<JsonValue>();
                    foreach (JsonElement item in element.EnumerateArray())
                    {
                        // items.Count is read before the Add, so it equals the index of the item
                        // being converted.
                        items.Add(Convert(item, $"{path}[{items.Count}]"));
                    }
                    return new JsonValue(JsonType.Array, items);
                case JsonValueKind.String:
                    return new JsonValue(JsonType.String, element.GetString());
                case JsonValueKind.Number:
                    // Every number is kept as a double; whole-number checks happen later in
                    // JsonValue.RequireInt.
                    return new JsonValue(JsonType.Number, element.GetDouble());
                case JsonValueKind.True:
                    return new JsonValue(JsonType.Bool, true);
                case JsonValueKind.False:
                    return new JsonValue(JsonType.Bool, false);
                default:
                    // Reached for a JSON null literal; the payload is null and no Require*
                    // accessor accepts it.
                    return new JsonValue(JsonType.Null, null);
            }
        }
    }
}
