using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalrotro.Presentation.Runtime
{
    // One row of the player's own match history.
    public sealed class ProfileMatch
    {
        public string MatchId = "";
        public long EndedAt;
        public string Mode = "";
        public string Arena = "";
        public string ClassId = "";
        public string Outcome = "";
        public int Kills;
        public int Deaths;
        public bool Rated;
    }

    public sealed class PlayerProfile
    {
        public string PublicId = "";
        public string Nickname = "";
        // Empty means unranked.
        public string Rank = "";
        public bool BetaTester;
        public int RatedGames;
        public int RatedWins;
        public IReadOnlyList<ProfileMatch> Matches = Array.Empty<ProfileMatch>();
        public bool HasRank => !string.IsNullOrEmpty(Rank);
    }

    // Display text for profile-sized data. Stored values stay ASCII ids; only
    // this class turns them into localized text.
    public static class ProfileText
    {
        public static string RankName(string rank)
        {
            // An empty rank shows the "none" text; any other rank without a key shows the id as
            // is.
            return string.IsNullOrEmpty(rank) ? Loc.T("profile.rank.none") : Known("rank." + rank, rank);
        }

        public static string Outcome(string outcome)
        {
            return Known("profile.outcome." + outcome, outcome);
        }

        public static string Mode(string mode)
        {
            return Known("profile.mode." + mode, mode);
        }

        // Server ids are kebab-case (`stygia-vault`); Loc keys use camelCase. A map
        // id without a key falls back to itself rather than a blank banner.
        public static string Arena(string arena)
        {
            string key = "room.map."
                + System.Text.RegularExpressions.Regex.Replace(arena ?? "", "-(.)", m => m.Groups[1].Value.ToUpperInvariant());
            return Known(key, arena);
        }

        public static string Class(string classId)
        {
            return Known("class." + classId, classId);
        }

        // `yyyy-MM-dd`, never locale-dependent. Clamped rather than trusted, so an
        // out-of-range value degrades to a clamped label instead of an exception.
        public static string Date(long unixSeconds)
        {
            DateTimeOffset t = DateTimeOffset.FromUnixTimeSeconds(
                Math.Max(0L, Math.Min(unixSeconds, 253402300799L)));
            return t.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public static string Record(PlayerProfile p)
        {
            return Loc.T("profile.record", ("games", p.RatedGames), ("wins", p.RatedWins));
        }

        public static string Line(ProfileMatch m)
        {
            return Loc.T("profile.match",
                ("date", Date(m.EndedAt)),
                ("mode", Mode(m.Mode)),
                ("arena", Arena(m.Arena)),
                ("class", Class(m.ClassId)),
                ("outcome", Outcome(m.Outcome)),
                ("kills", m.Kills),
                ("deaths", m.Deaths));
        }

        private static string Known(string key, string fallback)
        {
            // Keys are checked first so an unknown id shows the raw id rather than whatever
            // Loc.TDyn returns for a missing key.
            return Loc.Keys.Contains(key) ? Loc.TDyn(key) : fallback;
        }
    }

    // Report reason ids, together with their loc keys.
    public static class ReportReasons
    {
        public static readonly string[] All =
        {
            "cheating", "abuse_chat", "offensive_name", "afk_feeding", "other",
        };

        public static string LocKey(string reason)
        {
            return "report.reason." + reason;
        }
    }

    // One open report-form draft: which reason is picked and what free text has
    // been typed. `Reason` starts empty, so a reason must be picked before
    // sending. `EditText` strips control characters (newlines stay) and caps
    // the length.
    public sealed class ReportDraft
    {
        public const int MaxTextChars = 500;

        public string Reason { get; private set; } = "";
        public string Text { get; private set; } = "";
        public string TargetPublicId { get; }
        public string TargetNickname { get; }
        public bool Sending { get; set; }

        public ReportDraft(string targetPublicId, string targetNickname)
        {
            TargetPublicId = targetPublicId ?? "";
            TargetNickname = targetNickname ?? "";
        }

        public bool CanSend => Reason.Length > 0 && TargetPublicId.Length > 0 && !Sending;

        public void Pick(string reason)
        {
            // A reason outside ReportReasons.All is ignored, leaving the previous pick in place.
            if (Array.IndexOf(ReportReasons.All, reason) < 0)
                return;
            Reason = reason;
        }

        public void EditText(string raw)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in raw ?? "")
            {
                // The cap counts kept characters, so stripped control characters do not use up the
                // 500.
                if (sb.Length >= MaxTextChars)
                    break;
                // Newline is the only control character kept; "\r" and tabs are dropped, so "\r\n"
                // input becomes "\n".
                if (!char.IsControl(c) || c == '\n')
                    sb.Append(c);
            }
            Text = sb.ToString();
        }
    }

    // One settings snapshot as whole-document strings, so one value can be
    // compared with what is on disk and with what the account last saved.
    // `Equals` is a plain string comparison on purpose.
    public sealed class SyncedDocs : System.IEquatable<SyncedDocs>
    {
        public readonly string Keybindings;
        public readonly string Builds;
        public readonly string ClassSex;
        // False when there is nothing worth syncing yet: no class/sex picks, no
        // builds and no key overrides.
        public readonly bool HasContent;

        public SyncedDocs(string keybindings, string builds, string classSex, bool hasContent)
        {
            Keybindings = keybindings;
            Builds = builds;
            ClassSex = classSex;
            HasContent = hasContent;
        }

        public static SyncedDocs Read(LocalProfileStore store, System.Collections.Generic.List<ClassSexPick> picks)
        {
            KeybindingsFile k = store.LoadKeybindings();
            BuildsFile b = store.LoadBuilds();
            picks = picks ?? new System.Collections.Generic.List<ClassSexPick>();
            string pickJson = "[";
            for (int i = 0; i < picks.Count; i++)
            {
                // Picks are serialised one by one and joined by hand because JsonUtility.ToJson
                // cannot write a bare list as a top-level array.
                pickJson += (i > 0 ? "," : "") + UnityEngine.JsonUtility.ToJson(picks[i]);
            }
            pickJson += "]";
            // HasContent only says whether local data is worth pushing; Equals ignores it.
            bool content = picks.Count > 0 || b.builds.Length != 0;
            foreach (ClassKeyOverrides ov in k.classes)
            {
                if (ov != null && ov.overrides.Length != 0)
                    content = true;
            }
            return new SyncedDocs(
                UnityEngine.JsonUtility.ToJson(k),
                UnityEngine.JsonUtility.ToJson(b),
                pickJson,
                content);
        }

        public static SyncedDocs Of(AccountReply settings)
        {
            // Server-side documents are marked without content, so HasContent is only meaningful
            // on a snapshot made by Read.
            return new SyncedDocs(settings.SettingsKeybindings, settings.SettingsBuilds, settings.SettingsClassSex, false);
        }

        public string ToBody()
        {
            // The stored strings are spliced in as raw JSON values; each must already be valid
            // JSON or the body is malformed.
            return "{\"keybindings\":" + Keybindings + ",\"builds\":" + Builds + ",\"classSex\":" + ClassSex + "}";
        }

        // Parses each document on its own guard: a blob this build does not
        // recognise costs that one document, not the whole pull.
        public void WriteTo(LocalProfileStore store)
        {
            KeybindingsFile k = TryParse<KeybindingsFile>(Keybindings);
            if (k != null)
            {
                // Missing arrays in a pulled document are replaced with empty ones so later code
                // can iterate them without null checks.
                k.classes = k.classes ?? new ClassKeyOverrides[0];
                foreach (ClassKeyOverrides ov in k.classes)
                {
                    if (ov != null)
                        ov.overrides = ov.overrides ?? new KeyOverride[0];
                }
                store.SaveKeybindings(k);
            }

            BuildsFile b = TryParse<BuildsFile>(Builds);
            if (b != null)
                store.SaveBuilds(b);

            // A sub-wrapper over `picks` rather than a top-level JSON array:
            // `JsonUtility.FromJson` cannot
            // deserialise an array at the document's own top level.
            SexDoc sex = TryParse<SexDoc>("{\"picks\":" + ClassSex + "}");
            if (sex != null)
                store.SaveClassSex(sex.picks);
        }

        [System.Serializable]
        private sealed class SexDoc
        {
            public System.Collections.Generic.List<ClassSexPick> picks = new System.Collections.Generic.List<ClassSexPick>();
        }

        private static T TryParse<T>(string json) where T : class
        {
            try
            {
                // An empty or null document is skipped rather than saved, so the matching local
                // file is left as it was.
                return string.IsNullOrEmpty(json) ? null : UnityEngine.JsonUtility.FromJson<T>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool Equals(SyncedDocs other)
        {
            return other != null
                && Keybindings == other.Keybindings
                && Builds == other.Builds
                && ClassSex == other.ClassSex;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SyncedDocs);
        }

        public override int GetHashCode()
        {
            // XOR of the three hashes: equal snapshots always hash equal, consistent with the
            // ordinal string Equals.
            return (Keybindings ?? "").GetHashCode() ^ (Builds ?? "").GetHashCode() ^ (ClassSex ?? "").GetHashCode();
        }
    }

    // One open privacy-request draft: which kind, why, and the details.
    // `Kind` starts empty on purpose.
    public sealed class PrivacyDraft
    {
        public string Kind { get; private set; } = "";  // one of PrivacyKinds.All
        public string Reason { get; private set; } = "";
        public string Text { get; private set; } = "";
        public bool Sending { get; set; }
        public bool Sent { get; set; }                  // terminal "sent" state

        /// <summary>
        /// Once Sent is set the draft cannot be sent again.
        /// </summary>
        public bool CanSend => Kind.Length > 0 && !Sending && !Sent;

        public void Pick(string kind)
        {
            // A kind outside PrivacyKinds.All is ignored, so Kind only ever holds a listed id or
            // stays empty.
            if (Array.IndexOf(PrivacyKinds.All, kind) < 0)
                return;
            Kind = kind;
        }

        // Same control-character filter as `ReportDraft.EditText`.
        public void EditText(string raw)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in raw ?? "")
            {
                // The same cap as ReportDraft.MaxTextChars, counted after control
                // characters are dropped.
                if (sb.Length >= ReportDraft.MaxTextChars)
                    break;
                if (!char.IsControl(c) || c == '\n')
                    sb.Append(c);
            }
            Text = sb.ToString();
        }
    }

    // The privacy-request kinds the picker offers, together with their loc keys.
    public static class PrivacyKinds
    {
        public static readonly string[] All =
        {
            "access", "correction", "deletion", "objection", "withdraw", "other",
        };

        public static string LocKey(string kind)
        {
            return "privacy.kind." + kind;
        }
    }
}
