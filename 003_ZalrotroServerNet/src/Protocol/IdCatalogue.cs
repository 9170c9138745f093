using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Zalrotro.Simulation.Json;

namespace Zalrotro.Server.Net.Protocol
{
    // One name table: dense IDs in the ordinal order of their names. ID 0 is never assigned.
    public sealed class IdTable
    {
        private readonly string[] _names;
        private readonly Dictionary<string, uint> _ids = new Dictionary<string, uint>(StringComparer.Ordinal);

        internal IdTable(System.Collections.Generic.IEnumerable<string> names)
        {
            // Duplicates collapse and names are sorted ordinally, so IDs depend only on the set of
            // names and not on the input order. For example, {"b","a","a"} gives a=1 and b=2.
            _names = names.Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            for (int i = 0; i < _names.Length; i++)
            {
                // After sorting, an empty name can only be at index 0, but the check covers every
                // entry anyway.
                if (string.IsNullOrEmpty(_names[i]))
                {
                    throw new ArgumentException("Empty catalogue ID.");
                }
                _ids.Add(_names[i], (uint)(i + 1));
            }
        }

        public uint Encode(string name)
        {
            if (!_ids.TryGetValue(name, out uint id))
            {
                throw new MalformedPacketException("Unknown catalogue name: " + name + ".");
            }
            return id;
        }

        public string Decode(uint id)
        {
            // ID 0 and any ID past the table are rejected; valid IDs run from 1 to Count.
            if (id == 0 || id > (uint)_names.Length)
            {
                throw new MalformedPacketException($"Unknown catalogue ID: {id}.");
            }
            return _names[(int)id - 1];
        }
    }

    // Sent Skill, Status, and HeldItem IDs resolve here. A packet with an unknown name is rejected instead of becoming garbage data.
    public sealed class IdCatalogue
    {
        public IdTable Skills { get; }
        public IdTable Statuses { get; }
        public IdTable HeldItems { get; }
        public string DesignHash { get; }

        public IdCatalogue(string designHash, IEnumerable<string> skills, IEnumerable<string> statuses, IEnumerable<string> heldItems)
        {
            // Only 64 lowercase hex chars are accepted; uppercase hex throws, so hashes must be
            // produced by ComputeHash's "x2" formatting.
            if (designHash == null || designHash.Length != 64 || designHash.Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')))
            {
                throw new ArgumentException("Expected lowercase SHA-256 design hash.", nameof(designHash));
            }
            DesignHash = designHash;
            Skills = new IdTable(skills);
            Statuses = new IdTable(statuses);
            HeldItems = new IdTable(heldItems);
        }

        // The design files that make up the catalogue, the arena file given by its relative path.
        public static IReadOnlyList<string> DesignFileNames(string arenaRelativePath) => new[]
        {
            "formulas.json", arenaRelativePath, "classes.json", "dummy.json", "skills.json", "statuses.json", "elements.json"
        };

        // Each name table comes from the file that declares it: skills.json is the skill catalogue, statuses.json the status list,
        // held items the union of every "heldItems" list in any design file. The "note" member is excluded from every list.
        public static IdCatalogue FromDesignFiles(IReadOnlyDictionary<string, string> files)
        {
            // Throws KeyNotFoundException if skills.json or statuses.json is missing from the
            // dictionary.
            IEnumerable<string> Keys(string name) => JsonParser.Parse(files[name], name).RequireObjectMembers(name).Where(r => r.Key != "note").Select(s => s.Key);
            HashSet<string> heldItems = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> file in files)
            {
                // Every file is scanned, and every file must parse as a top-level JSON object.
                foreach (KeyValuePair<string, JsonValue> record in JsonParser.Parse(file.Value, file.Key).RequireObjectMembers(file.Key))
                {
                    if (record.Key == "note" || !record.Value.TryGetField("heldItems", out JsonValue items))
                    {
                        continue;
                    }
                    foreach (JsonValue item in items.RequireField("value", "heldItems").RequireArray("heldItems"))
                    {
                        heldItems.Add(item.RequireField("id", "held item").RequireString("held item id"));
                    }
                }
            }
            // The hash covers every file passed in, including any not listed in DesignFileNames.
            return new IdCatalogue(ComputeHash(files), Keys("skills.json"), Keys("statuses.json"), heldItems);
        }

        // SHA-256 over all design files with their names and lengths. Client and server must load exactly the same files.
        public static string ComputeHash(IReadOnlyDictionary<string, string> files)
        {
            StringBuilder builder = new StringBuilder();
            // Ordinal sorting makes the hash independent of dictionary enumeration order and
            // culture.
            foreach (KeyValuePair<string, string> file in files.OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                builder.Append(file.Key).Append('#').Append(Encoding.UTF8.GetByteCount(file.Value).ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(file.Value).Append('\u0001');
            }
            using SHA256 sha = SHA256.Create();
            StringBuilder hexBuilder = new StringBuilder(64);
            foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString())))
            {
                hexBuilder.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return hexBuilder.ToString();
        }
    }
}
