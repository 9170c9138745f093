/*
 * Turns a WorldState into a SHA-256 fingerprint by hashing a canonical text of its fields, so
 * equal states give equal hex strings. AppendEntity writes one entity as an e{...} record with its
 * fields in a fixed order, using Num to print doubles and floats at round-trip precision in
 * invariant culture.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zalrotro.Simulation
{
    /// <summary>Canonical SHA-256 fingerprints for deterministic local sim validation.</summary>
    public static partial class WorldStateHash
    {
        public static string Compute(WorldState state)
        {
            // The canonical text is UTF-8 encoded so the same characters always yield the same
            // bytes before hashing.
            byte[] bytes = Encoding.UTF8.GetBytes(BuildCanonicalString(state));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64
                // characters; byte 0x0A prints as 0a.
                foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Appends one entity's fingerprint-relevant fields.
        /// </summary>
        private static void AppendEntity(StringBuilder text, EntitySnapshot entity)
        {
            text.Append("e{")
                .Append("id=").Append(entity.Id.Value).Append(',')
                .Append("kind=").Append(entity.Kind).Append(',')
                .Append("team=").Append(entity.Team).Append(',')
                .Append("cell=").Append(entity.CurrentCell.X).Append('/').Append(entity.CurrentCell.Y).Append(',')
                .Append("next=");
            // A missing next cell prints as none, which keeps an idle entity's text distinct from
            // one heading to a cell.
            if (entity.NextCell.HasValue)
                text.Append(entity.NextCell.Value.X).Append('/').Append(entity.NextCell.Value.Y);
            else
                text.Append("none");
            text.Append(',')
                .Append("edge=").Append(Num(entity.EdgeProgress)).Append(',')
                .Append("pos=").Append(Num(entity.Position.X)).Append('/').Append(Num(entity.Position.Y)).Append(',')
                .Append("hp=").Append(entity.CurrentHp).Append('/').Append(entity.MaxHp).Append(',')
                .Append("sp=").Append(entity.CurrentSp).Append('/').Append(entity.MaxSp).Append(',')
                .Append("cast=").Append(entity.CastingSkillId ?? "none").Append(',')
                .Append("castProgress=").Append(Num(entity.CastProgress)).Append(',')
                .Append("castTotal=").Append(Num(entity.CastTotalSeconds)).Append(',')
                .Append("skillDelayRemaining=").Append(Num(entity.SkillDelayRemainingSeconds)).Append(',')
                .Append("frozen=").Append(entity.IsFrozen).Append(',')
                .Append("frozenRemaining=").Append(Num(entity.FrozenRemainingSeconds)).Append(',')
                .Append("heldItem=").Append(entity.CurrentHeldItemId ?? "none").Append(',')
                .Append("statuses={");
            // Statuses are written in list order, so the same statuses in a different order give a
            // different hash.
            foreach (var status in entity.GenericStatuses)
                text.Append(status.StatusId).Append('=').Append(Num(status.RemainingSeconds)).Append(':')
                    .Append(status.Data).Append(';');
            text.Append("},")
                .Append("hidden=").Append(entity.IsHidden).Append(',')
                .Append("revealed=").Append(entity.IsRevealed).Append(',')
                .Append("cooldowns={");
            // Sorting keys ordinally makes the text independent of dictionary enumeration order
            // and of culture.
            foreach (var cd in entity.CooldownsRemainingSeconds.OrderBy(kv => kv.Key, StringComparer.Ordinal))
                text.Append(cd.Key).Append('=').Append(Num(cd.Value)).Append(';');
            text.Append('}');
            // The perf and lingers sections appear only when present, so an entity without them
            // adds no extra text.
            if (entity.PerformingSongId != null)
            {
                text.Append(",perf=").Append(entity.PerformingSongId).Append("{holes=");
                foreach (var h in entity.PerformingHoleOffsets)
                    text.Append(h.X).Append('/').Append(h.Y).Append(';');
                text.Append('}');
            }
            if (entity.SongLingers.Count > 0)
            {
                text.Append(",lingers={");
                foreach (var l in entity.SongLingers)
                    text.Append(l.StatusId).Append('=').Append(Num(l.RemainingSeconds)).Append(';');
                text.Append('}');
            }
            text.Append('}');
        }

        /// <summary>
        /// G17 prints enough digits to round-trip any double, so values differing in the last bit
        /// hash differently, and invariant culture keeps '.' as the separator.
        /// </summary>
        private static string Num(double value)
            => value.ToString("G17", CultureInfo.InvariantCulture);

        /// <summary>
        /// G9 is the round-trip width for float; 0.1f prints as 0.100000001.
        /// </summary>
        private static string Num(float value)
            => value.ToString("G9", CultureInfo.InvariantCulture);
    }
}
