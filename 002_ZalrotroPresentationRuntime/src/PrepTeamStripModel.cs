using System;
using System.Collections.Generic;
using System.Globalization;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One *other* human teammate as the prep-phase team strip needs them — the pure,
    /// scene-free view-model behind the strip's row of avatar cards.
    /// A teammate may still be loading once prep begins, so one can be roster-known yet
    /// disconnected: that is the "loading…" avatar, dimmed with a seconds-to-give-up reading.
    /// </summary>
    public readonly struct PrepTeammate
    {
        public readonly int PlayerId;
        public readonly string Nickname;
        public readonly string ClassId;
        /// <summary>Kit catalog id of the locked hold — null until that teammate's share arrives.</summary>
        public readonly string HeldItemId;
        public readonly int HpPotions;
        public readonly int SpPotions;
        /// <summary>Whether this teammate's share has arrived.</summary>
        public readonly bool HasShare;
        /// <summary>The build (or <see cref="PlayerBuild.Fallback"/> until the share arrives).</summary>
        public readonly PlayerBuild Build;
        /// <summary>The teammate's ready flag (false while disconnected or until they set it).</summary>
        public readonly bool Ready;
        /// <summary>
        /// False for a roster-known teammate still loading or dropped; drives the dimmed avatar and
        /// the countdown.
        /// </summary>
        public readonly bool Connected;
        /// <summary>Seconds until the reconnect window closes — meaningful only while <see cref="Connected"/> is false.</summary>
        public readonly int ReconnectSeconds;
        /// <summary>The teammate's roster sex.</summary>
        public readonly CharacterSex Sex;

        /// <summary>
        /// Sex defaults to Male when the caller does not pass one.
        /// </summary>
        public PrepTeammate(
            int playerId, string nickname, string classId, string heldItemId,
            int hp, int sp, bool hasShare, PlayerBuild build, bool ready, bool connected,
            int reconnectSeconds, CharacterSex sex = CharacterSex.Male)
        {
            PlayerId = playerId;
            Nickname = nickname;
            ClassId = classId;
            HeldItemId = heldItemId;
            HpPotions = hp;
            SpPotions = sp;
            HasShare = hasShare;
            Build = build;
            Ready = ready;
            Connected = connected;
            ReconnectSeconds = reconnectSeconds;
            Sex = sex;
        }
    }

    /// <summary>
    /// Pure derivation of the team strip's row — no scene references. The reconnect window is
    /// measured from when that teammate dropped, not when the client first learned of the state
    /// (hence the <c>secondsSinceDisconnect</c> input).
    /// </summary>
    public static class PrepTeamStripModel
    {
        /// <summary>The reconnect window's length in seconds — the absence timer's cap.</summary>
        public const double ReconnectWindowSeconds = 90;
        /// <summary>The ceiling on teammates the strip shows.</summary>
        public const int MaxTeammates = 4;

        /// <summary>
        /// Rebuilds <paramref name="into"/> from the roster: everyone else on
        /// <paramref name="viewerTeam"/>, in roster order. Share/ready/reconnect data is looked up
        /// by player id — anything not yet received stays at its "unknown" default.
        /// <paramref name="shares"/> and <paramref name="flags"/> may be null (nothing arrived yet).
        /// </summary>
        public static void Compute(
            IReadOnlyList<MatchRosterEntry> roster, Team viewerTeam, int selfPlayerId,
            IReadOnlyDictionary<int, PrepShareEntry> shares, IReadOnlyList<ReadyFlag> flags,
            Func<int, double> secondsSinceDisconnect, List<PrepTeammate> into)
        {
            // The caller's list is reused across frames, so it is emptied first; a null roster
            // leaves an empty strip.
            into.Clear();
            if (roster == null)
            {
                return;
            }
            // The strip has a fixed number of teammate slots.
            for (int i = 0; i < roster.Count && into.Count < MaxTeammates; i++)
            {
                MatchRosterEntry e = roster[i];
                // Skips the other team and the viewer, so only other teammates fill the slots;
                // skipped entries do not use up a slot.
                if (e.Team != viewerTeam || e.PlayerId == selfPlayerId)
                {
                    continue;
                }
                // Default keeps the out value defined when shares is null and TryGetValue never
                // runs.
                PrepShareEntry s = default(PrepShareEntry);
                bool hasShare = shares != null && shares.TryGetValue(e.PlayerId, out s);
                bool ready = false;
                if (flags != null)
                {
                    // Linear scan; the first flag for a player wins, and a teammate with no flag
                    // reads not ready.
                    for (int j = 0; j < flags.Count; j++)
                    {
                        if (flags[j].PlayerId == e.PlayerId) { ready = flags[j].Ready; break; }
                    }
                }
                // -1 marks "no countdown" for connected teammates. A null elapsed-time callback
                // counts as zero elapsed, giving the full 90.
                int reconnectSeconds = e.Connected
                    ? -1
                    : ReconnectLeft(secondsSinceDisconnect != null ? secondsSinceDisconnect(e.PlayerId) : 0);
                into.Add(new PrepTeammate(
                    e.PlayerId, NameLabel.Display(e), e.ClassId,
                    hasShare ? s.HeldItemId : null,
                    hasShare ? s.HpPotions : 0,
                    hasShare ? s.SpPotions : 0,
                    hasShare,
                    hasShare ? s.Build : PlayerBuild.Fallback,
                    ready && e.Connected,
                    e.Connected, reconnectSeconds, e.Sex));
            }
        }

        /// <summary>Seconds left in a disconnected teammate's reconnect window: the cap minus the
        /// elapsed time since the drop, floored at 0 (whole seconds, rounded up — the reading reads
        /// "90" until a full second has actually elapsed).</summary>
        public static int ReconnectLeft(double secondsSinceDisconnect)
        {
            // Negative elapsed time is clamped to 0 so the reading never exceeds the cap. Example:
            // 0.4 s elapsed gives ceil(89.6) = 90; 89.2 s gives 1; 95 s gives 0.
            return (int)Math.Max(0, Math.Ceiling(ReconnectWindowSeconds - Math.Max(0, secondsSinceDisconnect)));
        }

        /// <summary>"M:SS" clock reading for the prep center stack — always two seconds
        /// digits ("2:00", "0:05").</summary>
        public static string Clock(int seconds)
        {
            // Negative input clamps to "0:00". Minutes are not capped, so 3725 seconds reads
            // "62:05"; invariant culture keeps the digits ASCII regardless of locale.
            seconds = Math.Max(0, seconds);
            return (seconds / 60).ToString(CultureInfo.InvariantCulture) + ":" + (seconds % 60).ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
