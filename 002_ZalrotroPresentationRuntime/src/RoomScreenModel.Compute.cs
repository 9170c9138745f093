/*
 * Builds a complete, display-ready description of the pre-match room screen from a server room
 * mirror and the viewer's player id. The only side effect is looking up localized text through
 * Loc. Compute is the single entry point: it finds the viewer's seat with FindSeat, fills the
 * header, banner and counts, then builds FFA rows or two fixed-length team slot arrays, spectator
 * chips, the self-move control, class cards, sex buttons and settings. Later steps read fields
 * that earlier ones wrote on the shared RoomScreenState (Seat, ViewerTeam, ViewerClassId,
 * ViewerSex, ViewerPartyId, BannerText), so the call order matters. Standard mode is two teams of
 * SlotsPerTeam seats; every other mode is handled as free-for-all over FfaPlayers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Presentation.Runtime
{
/// <summary>
/// Pure state engine for the pre-match room screen. No UnityEngine, no globals:
/// <see cref="Compute" /> derives the entire screen state from one RoomStateData mirror plus
/// the viewer's player id, so every state — waiting, full teams, spectator, own team, start
/// readiness, match start — can be driven by constructing mirrors directly.
/// </summary>
public static class RoomScreenModel
{
    /// <summary>
    /// Display order for class cards. OrderClasses sorts server-supplied ids by this list, and
    /// ComputeClassCards falls back to it when no ids are passed.
    /// </summary>
    public static readonly string[] ClassOrder =
        { "Warlock", "Arcanist", "Cantor", "Templar", "Ascetic" };

    /// <summary>
    /// Preparation times in seconds offered in the settings dropdown. A room whose PrepSeconds is
    /// not in this list gets no selected option.
    /// </summary>
    public static readonly int[] PrepChoices = { 30, 45, 60 };

    /// <summary>
    /// Computed once when the type is initialized. ComputeSettings copies these arrays into a new
    /// list before inserting into it, so the shared arrays stay unchanged.
    /// </summary>
    public static readonly RoomMap[] MapChoicesStandard = RoomMapRules.Allowed(RoomMode.Standard);

    public static readonly RoomMap[] MapChoicesFfa = RoomMapRules.Allowed(RoomMode.FreeForAll);

    /// <summary>
    /// Used only to fill the FFA format text; nothing here enforces these limits.
    /// </summary>
    public const int FfaKillTarget = 20;
    public const int FfaMinutes = 10;

    /// <summary>Sprite name for a class; null for classes without one.</summary>
    public static string SpriteFor(string classId, CharacterSex sex = CharacterSex.Male)
    {
        // Checked before the switch because female Ascetic is the only class and sex pair with its
        // own sprite; every other class uses one sprite for both sexes.
        if (classId == "Ascetic" && sex == CharacterSex.Female) return "ascetic-female-front";
        switch (classId)
        {
            case "Warlock": return "warlock-s-staff-shield";
            case "Arcanist": return "arcanist-concept-front";
            case "Cantor": return "cantor-concept-front";
            case "Templar": return "templar-concept-front";
            case "Ascetic": return "ascetic-concept-front";
            // Unknown class ids, including ids this client has no entry for, get no sprite.
            default: return null;
        }
    }

    public static string MapName(RoomMap map)
    {
        switch (map)
        {
            case RoomMap.WardensCross: return Loc.T("room.map.wardensCross");
            case RoomMap.CrownfallIsles: return Loc.T("room.map.crownfallIsles");
            case RoomMap.RuinedTown: return Loc.T("room.map.ruinedTown");
            // Every map not named above, including the random choice, gets the random label.
            default: return Loc.T("room.map.random");
        }
    }

    /// <summary>Avatar badge text: the first two characters of the display name.</summary>
    public static string Initials(string nickname)
    {
        // A null or empty name gets "?"; otherwise up to two characters are taken and uppercased,
        // e.g. "ab" gives "AB" and "x" gives "X".
        if (string.IsNullOrEmpty(nickname)) return "?";
        int n = Math.Min(2, nickname.Length);
        return nickname.Substring(0, n).ToUpperInvariant();
    }

    /// <summary>Banner text for the previous round's outcome, or null if there isn't one.</summary>
    public static string BannerFor(RoomMatchResult result, RoomStateData room = null)
    {
        // A null result means there was no previous round, so no banner is shown.
        if (result == null) return null;
        // FFA banners list the winners by nickname: no winners gives the "none" text, one gives
        // "won", and two or more give "draw" with the names joined by commas.
        if (result.Mode == RoomMode.FreeForAll)
        {
            var names = new List<string>();
            foreach (var id in result.WinnerPlayerIds)
                names.Add(NicknameOf(room, id));
            if (names.Count == 0) return Loc.T("room.banner.ffaNone");
            return Loc.T(names.Count == 1 ? "room.banner.ffaWon" : "room.banner.ffaDraw",
                ("names", string.Join(", ", names)));
        }
        // Only a WinnerTeam of 0 or 1 names a team. Any other value leaves winner null, and the
        // banner is then decided by the score.
        string winner = result.WinnerTeam == 0 ? Loc.T("room.teamA")
            : result.WinnerTeam == 1 ? Loc.T("room.teamB") : null;
        if (winner != null)
            return Loc.T(result.Surrendered ? "room.banner.surrendered" : "room.banner.won",
                ("a", result.ScoreA), ("b", result.ScoreB), ("team", winner));
        // With no named winner the higher score wins, e.g. ScoreA 2, ScoreB 1, WinnerTeam -1 gives
        // the team A "won" banner; equal scores give the draw banner.
        if (result.ScoreA == result.ScoreB)
            return Loc.T("room.banner.draw", ("a", result.ScoreA), ("b", result.ScoreB));
        string t = result.ScoreA > result.ScoreB ? Loc.T("room.teamA") : Loc.T("room.teamB");
        return Loc.T("room.banner.won", ("a", result.ScoreA), ("b", result.ScoreB), ("team", t));
    }

    /// <summary>
    /// Searches FFA players, team A, team B and spectators in that order. Returns "?" when room is
    /// null or the id is in none of the lists, e.g. a winner who has since left.
    /// </summary>
    private static string NicknameOf(RoomStateData room, int playerId)
    {
        if (room != null)
        {
            foreach (var m in room.FfaPlayers)
                if (m != null && m.PlayerId == playerId) return m.Nickname;
            foreach (var m in room.TeamA)
                if (m != null && m.PlayerId == playerId) return m.Nickname;
            foreach (var m in room.TeamB)
                if (m != null && m.PlayerId == playerId) return m.Nickname;
            foreach (var m in room.Spectators)
                if (m != null && m.PlayerId == playerId) return m.Nickname;
        }
        return "?";
    }

    /// <summary>
    /// The out values give FFA players team 0 and their index in FfaPlayers, and Standard players
    /// team 0 or 1 and their slot. Spectators and absent players get -1 for both, and Compute
    /// treats team &gt;= 0 as "seated player".
    /// </summary>
    public static RoomSeat FindSeat(RoomStateData room, int playerId, out int team, out int index)
    {
        team = -1;
        index = -1;
        // Every non-Standard mode is searched as FFA.
        if (room.Mode != RoomMode.Standard)
        {
            for (int i = 0; i < room.FfaPlayers.Count; i++)
            {
                RoomMember m = room.FfaPlayers[i];
                if (m != null && m.PlayerId == playerId)
                {
                    team = 0;
                    index = i;
                    return RoomSeat.Ffa;
                }
            }
            foreach (RoomMember m in room.Spectators)
                if (m != null && m.PlayerId == playerId) return RoomSeat.Spectator;
            return RoomSeat.None;
        }
        for (int t = 0; t < 2; t++)
        {
            IReadOnlyList<RoomMember> members = t == 0 ? room.TeamA : room.TeamB;
            // Only the first SlotsPerTeam entries are scanned. A member stored beyond that is not
            // found here and falls through to the spectator search.
            for (int s = 0; s < RoomStateData.SlotsPerTeam; s++)
            {
                // A null or short team list reads as empty slots rather than throwing.
                RoomMember m = members != null && s < members.Count ? members[s] : null;
                if (m != null && m.PlayerId == playerId)
                {
                    team = t;
                    index = s;
                    return t == 0 ? RoomSeat.TeamA : RoomSeat.TeamB;
                }
            }
        }
        foreach (RoomMember m in room.Spectators)
            if (m != null && m.PlayerId == playerId) return RoomSeat.Spectator;
        return RoomSeat.None;
    }

    /// <summary>Player-slot capacity; spectators never count against it.</summary>
    public static int Capacity(RoomStateData room)
    {
        // Capacity is 20 seats in FFA and 10 in Standard, which is two teams of 5.
        return room.Mode != RoomMode.Standard ? RoomStateData.FfaSlots : 2 * RoomStateData.SlotsPerTeam;
    }

    /// <summary>Occupied player slots in the mirror.</summary>
    public static int PlayerCount(RoomStateData room)
    {
        // Only non-null entries count. FFA counts the whole list; Standard counts at most
        // SlotsPerTeam entries per team, the same window FindSeat scans.
        int n = 0;
        if (room.Mode != RoomMode.Standard)
        {
            foreach (var m in room.FfaPlayers)
                if (m != null) n++;
            return n;
        }
        for (int t = 0; t < 2; t++)
        {
            IReadOnlyList<RoomMember> team = t == 0 ? room.TeamA : room.TeamB;
            if (team == null) continue;
            for (int s = 0; s < RoomStateData.SlotsPerTeam && s < team.Count; s++)
                if (team[s] != null) n++;
        }
        return n;
    }

    /// <summary>Start-button wording + enabled state. Both sides need players and every
    /// player a class; rooms with bot fill may start with one side empty.</summary>
    public static string StartRule(RoomStateData room, out bool enabled)
    {
        // Non-Standard modes are judged by parties and solo players rather than by teams.
        if (room.Mode != RoomMode.Standard) return StartRuleFfa(room, out enabled);
        // counts[0] is team A and counts[1] is team B. noClass counts seated members who have no
        // class chosen.
        var counts = new int[2];
        int noClass = 0;
        for (int t = 0; t < 2; t++)
        {
            IReadOnlyList<RoomMember> team = t == 0 ? room.TeamA : room.TeamB;
            if (team == null) continue;
            for (int s = 0; s < RoomStateData.SlotsPerTeam && s < team.Count; s++)
            {
                RoomMember m = team[s];
                if (m == null) continue;
                counts[t]++;
                if (string.IsNullOrEmpty(m.ClassId)) noClass++;
            }
        }
        // An empty side is acceptable ONLY with bot fill (a fully empty room stays invalid).
        bool solo = room.BotFill && counts[0] + counts[1] > 0;
        // e.g. with bot fill on, 2 players on A and 0 on B gives solo = true and passes this
        // check; with bot fill off, the same room gets the need-both-teams message.
        if (counts[0] == 0 || counts[1] == 0)
        {
            if (!solo)
            {
                enabled = false;
                return Loc.T("room.start.needBothTeams");
            }
        }
        // Checked after the team rule, so a room failing both rules shows the team message first.
        if (noClass > 0)
        {
            enabled = false;
            return Loc.T(noClass == 1 ? "room.start.needClassOne" : "room.start.needClassMany", ("n", noClass));
        }
        enabled = true;
        // The bot wording wins whenever seats remain for bots, e.g. 3 vs 2 with bot fill gives
        // readyBots; without bot fill the same room gives readyShortHanded with a=3, b=2.
        if (room.BotFill && counts[0] + counts[1] < 2 * RoomStateData.SlotsPerTeam)
            return Loc.T("room.start.readyBots");
        if (counts[0] != counts[1])
            return Loc.T("room.start.readyShortHanded", ("a", counts[0]), ("b", counts[1]));
        return Loc.T("room.start.ready");
    }

    private static string StartRuleFfa(RoomStateData room, out bool enabled)
    {
        var sides = new HashSet<int>();     // a party is one side; a solo player is their own
        int count = 0;
        int noClass = 0;
        foreach (RoomMember m in room.FfaPlayers)
        {
            if (m == null) continue;
            count++;
            // Solo players are keyed by their negated player id, so solo id 3 becomes -3 and stays
            // apart from party handle 3. e.g. solos 7 and 9 plus two members of party 1 give sides
            // {-7, -9, 1}, which counts as 3.
            sides.Add(m.PartyId == 0 ? -m.PlayerId : m.PartyId);
            if (string.IsNullOrEmpty(m.ClassId)) noClass++;
        }
        // One solo player, or a single party with everyone in it, cannot start.
        if (sides.Count < 2)
        {
            enabled = false;
            return Loc.T("room.start.needTwoOpponents");
        }
        if (noClass > 0)
        {
            enabled = false;
            return Loc.T(noClass == 1 ? "room.start.needClassOne" : "room.start.needClassMany", ("n", noClass));
        }
        enabled = true;
        return Loc.T("room.start.readyFfa", ("n", count), ("sides", sides.Count));
    }

    /// <summary>
    /// classIds is the optional server class list for the cards. blocks is optional; without it no
    /// member gets report or blocked flags.
    /// </summary>
    public static RoomScreenState Compute(
        RoomStateData room, int viewerPlayerId, RoomMatchResult lastResult = null,
        IReadOnlyList<string> classIds = null, BlockList blocks = null)
    {
        var s = new RoomScreenState();
        s.Waiting = room.Status == RoomStatusKind.Waiting;
        // Ownership is matched by id whatever the seat, so the owner can be a spectator and still
        // get the owner controls.
        s.ViewerIsOwner = room.OwnerPlayerId == viewerPlayerId;
        int team, index;
        s.Seat = FindSeat(room, viewerPlayerId, out team, out index);
        s.ViewerTeam = team;
        s.Mode = room.Mode;
        s.IsFfa = room.Mode != RoomMode.Standard;

        // Header + owner panel.
        s.RoomName = room.Name;
        s.CanRename = s.ViewerIsOwner && s.Waiting;
        s.VisibilityText = room.IsPublic ? Loc.T("lobby.create.public") : Loc.T("lobby.create.private");
        s.Code = room.Code;
        // The owner line shows the localized "you" text to the owner, and the owner's nickname to
        // everyone else.
        string ownerName = s.ViewerIsOwner ? Loc.T("room.ownerYou") : OwnerNickname(room);
        s.OwnerLine = Loc.T(s.IsFfa ? "room.ownerLine.ffa" : "room.ownerLine", ("name", ownerName));
        if (room.Matched)
        {
            // Matchmade rooms hide the invite UI.
            s.OwnerLine = Loc.T("mm.room.ownerLine");
            // Blanking the code keeps the invite code out of matchmade rooms.
            s.Code = "";
        }

        int players = PlayerCount(room);
        s.PlayersText = players + "/" + Capacity(room);
        // Uses the raw length of the spectator list, while PlayersText counts only occupied seats.
        s.SpectatorsText = room.Spectators.Count + "/" + RoomStateData.MaxSpectators;

        // Result banner: shown only while waiting in the room after a match.
        s.BannerText = s.Waiting ? BannerFor(lastResult, room) : null;
        // FFA: the viewer won if their id is among the winners. Standard: the viewer's team must
        // equal WinnerTeam, or the higher-scoring team when WinnerTeam is negative. A tie maps to
        // -1 and never matches, and spectators (team -1) never win.
        if (lastResult != null && s.BannerText != null)
        {
            s.BannerViewerWon = lastResult.Mode == RoomMode.FreeForAll
                ? Enumerable.Contains(lastResult.WinnerPlayerIds, viewerPlayerId)
                : team >= 0 && (lastResult.WinnerTeam >= 0
                    ? lastResult.WinnerTeam
                    : (lastResult.ScoreA > lastResult.ScoreB ? 0
                        : lastResult.ScoreB > lastResult.ScoreA ? 1 : -1)) == team;
        }

        // The viewer's own class, sex and party are copied from their seat for the class cards,
        // sex buttons and party dropdown. FindSeat matches only non-null FFA members, so this row
        // exists.
        if (team >= 0 && s.IsFfa)
        {
            s.ViewerClassId = room.FfaPlayers[index].ClassId ?? "";
            s.ViewerSex = room.FfaPlayers[index].Sex;
            s.ViewerPartyId = room.FfaPlayers[index].PartyId;
        }
        else if (team >= 0)
        {
            RoomMember me = (team == 0 ? room.TeamA : room.TeamB)[index];
            s.ViewerClassId = me?.ClassId ?? "";
            // A missing Standard member falls back to the sex value 0 and an empty class.
            s.ViewerSex = (CharacterSex)(me != null ? (byte)me.Sex : (byte)0);
        }
        // FFA rows are built here; the team loop below then gives FFA rooms empty slot arrays.
        if (s.IsFfa) ComputeFfaRows(s, room, viewerPlayerId, blocks);

        // Team blocks (up to 5 seats each; Standard only).
        for (int t = 0; t < 2; t++)
        {
            // FFA still gets empty arrays and blank count texts, so consumers can index both teams
            // without null checks.
            if (s.IsFfa) { s.Slots[t] = new RoomSlotState[0]; s.TeamCountText[t] = ""; continue; }
            IReadOnlyList<RoomMember> members = t == 0 ? room.TeamA : room.TeamB;
            s.Slots[t] = new RoomSlotState[RoomStateData.SlotsPerTeam];
            int filled = 0;
            for (int i = 0; i < RoomStateData.SlotsPerTeam; i++)
            {
                RoomMember m = members != null && i < members.Count ? members[i] : null;
                // MoveTargetTeam is always the other team: 0 for team B slots, 1 for team A slots.
                var slot = new RoomSlotState { Team = t, Index = i, MoveTargetTeam = 1 - t };
                if (m == null)
                {
                    slot.IsOpen = true;
                    // Anyone in the room, player or spectator, may take an open seat while the
                    // room is waiting, except in matchmade rooms.
                    slot.CanTake = s.Waiting && s.Seat != RoomSeat.None && !room.Matched;
                    // The bot-fill hint replaces the normal hint while waiting, even for viewers
                    // who cannot take the seat.
                    slot.OpenHint = (s.Waiting && room.BotFill)
                        ? Loc.T("room.openSlotBot")
                        : (slot.CanTake ? Loc.T("room.openSlotHint") : "");
                }
                else
                {
                    filled++;
                    slot.PlayerId = m.PlayerId;
                    slot.Nickname = NameLabel.Display(m);
                    slot.IsBot = m.IsBot;
                    slot.ClassId = m.ClassId ?? "";
                    slot.HasClass = slot.ClassId.Length > 0;
                    slot.Sex = m.Sex;
                    // The sex mark is shown only once a class is chosen, since sex is a choice
                    // made per class.
                    slot.SexMark = slot.HasClass ? SexMark(m.Sex) : "";
                    slot.ShowNoClassIcon = !slot.HasClass;
                    slot.IsYou = m.PlayerId == viewerPlayerId;
                    slot.IsOwner = m.PlayerId == room.OwnerPlayerId;
                    if (slot.HasClass)
                    {
                        slot.ClassName = Loc.TDyn("class." + slot.ClassId);
                        slot.ClassAbbr = Loc.TDyn("class." + slot.ClassId + ".abbr");
                        slot.SpriteName = SpriteFor(slot.ClassId, m.Sex);
                    }
                    else slot.ClassName = Loc.T("room.noClassShort");
                    // The owner may move any member, including themselves, but the kick option
                    // never appears on the owner's own slot.
                    slot.CanMove = s.ViewerIsOwner && s.Waiting;
                    slot.CanKick = s.ViewerIsOwner && s.Waiting && !slot.IsYou;
                    SafetyFlags(blocks, m, slot.IsYou, out slot.PublicId, out slot.CanReport, out slot.IsBlocked);
                }
                s.Slots[t][i] = slot;
            }
            // e.g. three occupied seats give "3/" followed by SlotsPerTeam.
            s.TeamCountText[t] = filled + "/" + RoomStateData.SlotsPerTeam;
        }

        // Spectator chips: exactly 5 slots.
        for (int i = 0; i < RoomStateData.MaxSpectators; i++)
        {
            // Always exactly MaxSpectators chips. Positions past the list or holding null become
            // free chips, and entries beyond MaxSpectators are not shown.
            RoomMember m = i < room.Spectators.Count ? room.Spectators[i] : null;
            if (m == null) { s.SpectatorChips.Add(new RoomSpectatorChip { IsFree = true }); continue; }
            s.SpectatorChips.Add(new RoomSpectatorChip
            {
                PlayerId = m.PlayerId, Nickname = NameLabel.Display(m), Initials = Initials(m.Nickname),
                IsYou = m.PlayerId == viewerPlayerId,
                CanMove = s.ViewerIsOwner && s.Waiting,
                CanKick = s.ViewerIsOwner && s.Waiting && m.PlayerId != viewerPlayerId,
            });
            // Reads back the chip just added so SafetyFlags can fill its public id, report and
            // blocked fields.
            RoomSpectatorChip sc = s.SpectatorChips[s.SpectatorChips.Count - 1];
            SafetyFlags(blocks, m, sc.IsYou, out sc.PublicId, out sc.CanReport, out sc.IsBlocked);
        }

        // Self-move control (not waiting -> greyed with a reason).
        ComputeSpectatorMove(s, room, players);

        // Class cards (teammate conflicts only).
        ComputeClassCards(s, room, viewerPlayerId, classIds);
        // Sex buttons depend on ViewerClassId and ViewerSex set above.
        ComputeSexButtons(s);
        // Settings read BannerText, so they must be computed after the banner.
        ComputeSettings(s, room);
        return s;
    }

    // ---- safety / report / block flags ---------------------------------

    /// <summary>Public id + the safety control flags for one member: the viewer and bots
    /// carry no safety controls, and reporting needs a public account id.</summary>
    private static void SafetyFlags(
        BlockList blocks, RoomMember m, bool isYou,
        out string publicId, out bool canReport, out bool isBlocked)
    {
        // Reporting needs a block list, someone other than the viewer, a non-bot and a non-empty
        // public id.
        publicId = m.PublicId ?? "";
        canReport = blocks != null && !isYou && !m.IsBot && publicId.Length > 0;
        // isBlocked can be true only when reporting is possible, so the viewer and bots are never
        // shown as blocked.
        isBlocked = canReport && blocks.IsBlocked(publicId);
    }

    // ---- FFA -----------------------------------------------------------

    private static void ComputeFfaRows(RoomScreenState s, RoomStateData room, int viewerId, BlockList blocks)
    {
        // open counts null entries in FfaPlayers. The count text uses the number of filled rows
        // against FfaSlots.
        int open = 0;
        foreach (RoomMember m in room.FfaPlayers)
        {
            if (m == null) { open++; continue; }
            var row = new RoomFfaRow
            {
                PlayerId = m.PlayerId, Nickname = NameLabel.Display(m), IsBot = m.IsBot, ClassId = m.ClassId ?? "",
                PartyId = m.PartyId, PartyTag = m.PartyId > 0 ? Loc.T("room.party.tag", ("n", m.PartyId)) : "",
                IsYou = m.PlayerId == viewerId, IsOwner = m.PlayerId == room.OwnerPlayerId,
                HasClass = (m.ClassId ?? "").Length > 0,
                Sex = m.Sex, SexMark = (m.ClassId ?? "").Length > 0 ? SexMark(m.Sex) : "",
            };
            if (row.HasClass)
            {
                row.ClassName = Loc.TDyn("class." + row.ClassId);
                row.ClassAbbr = Loc.TDyn("class." + row.ClassId + ".abbr");
                row.SpriteName = SpriteFor(row.ClassId, row.Sex);
            }
            else row.ClassName = Loc.T("room.noClassShort");
            // Moving members between seats is not offered in FFA; the owner can only kick.
            row.CanMove = false;
            row.CanKick = s.ViewerIsOwner && s.Waiting && !row.IsYou;
            SafetyFlags(blocks, m, row.IsYou, out row.PublicId, out row.CanReport, out row.IsBlocked);
            s.FfaRows.Add(row);
        }
        s.FfaOpenSeats = open;
        s.FfaCountText = s.FfaRows.Count + "/" + RoomStateData.FfaSlots;
    }

    /// <summary>Party dropdown for the viewer's own row.</summary>
    private static void ComputePartyOptions(RoomScreenState s, RoomStateData room)
    {
        // Only a seated FFA player gets a party dropdown, and only while the room is waiting.
        if (!s.IsFfa || !s.Waiting || s.Seat != RoomSeat.Ffa) return;
        var counts = new Dictionary<int, int>();
        foreach (RoomMember m in room.FfaPlayers)
        {
            if (m == null || m.PartyId <= 0) continue;
            // Counts the members of each positive party handle; 0 means solo and is skipped.
            counts[m.PartyId] = counts.TryGetValue(m.PartyId, out int c) ? c + 1 : 1;
        }
        // The solo choice always comes first and is selected when the viewer has no party.
        s.PartyOptions.Add(new RoomOption<int>
        {
            Value = 0, Label = Loc.T("room.party.solo"), Selected = s.ViewerPartyId == 0,
        });
        var handles = new List<int>(counts.Keys);
        handles.Sort();
        foreach (int h in handles)
        {
            bool mine = h == s.ViewerPartyId;
            // A party at MaxPartySize is hidden unless it is the viewer's own, so the current
            // choice stays listed.
            if (!mine && counts[h] >= RoomStateData.MaxPartySize) continue;   // full: not joinable
            s.PartyOptions.Add(new RoomOption<int>
            {
                Value = h, Label = Loc.T("room.party.join", ("n", h), ("count", counts[h])), Selected = mine,
            });
        }
        // A "new party" option is offered unless the viewer is already alone in a party. It takes
        // the lowest handle from 1 to MaxPartyId that is not in use, e.g. parties 1 and 3 give
        // handle 2; if every handle is used, no option is added. The viewer's own positive party
        // was counted above, so the lookup finds it.
        if (!(s.ViewerPartyId != 0 && counts[s.ViewerPartyId] == 1))
            for (int h = 1; h <= RoomStateData.MaxPartyId; h++)
            {
                // Lowest unused handle = a fresh party.
                if (!counts.ContainsKey(h))
                {
                    s.PartyOptions.Add(new RoomOption<int>
                    {
                        Value = h, Label = Loc.T("room.party.new"), Selected = false,
                    });
                    break;
                }
            }
    }

    /// <summary>
    /// Same search order as NicknameOf, but for the owner. Returns "?" when the owner is in none of
    /// the lists.
    /// </summary>
    private static string OwnerNickname(RoomStateData room)
    {
        foreach (RoomMember m in room.FfaPlayers)
            if (m != null && m.PlayerId == room.OwnerPlayerId) return m.Nickname;
        foreach (RoomMember m in room.TeamA)
            if (m != null && m.PlayerId == room.OwnerPlayerId) return m.Nickname;
        foreach (RoomMember m in room.TeamB)
            if (m != null && m.PlayerId == room.OwnerPlayerId) return m.Nickname;
        foreach (RoomMember m in room.Spectators)
            if (m != null && m.PlayerId == room.OwnerPlayerId) return m.Nickname;
        return "?";
    }

    private static void ComputeSpectatorMove(RoomScreenState s, RoomStateData room, int players)
    {
        // Hidden for viewers who are not in the room and in matchmade rooms.
        if (s.Seat == RoomSeat.None || room.Matched) return;
        s.SpectatorMoveVisible = true;
        // A spectator's control moves them to the players, and a seated player's moves them to the
        // spectators.
        bool toPlayers = s.Seat == RoomSeat.Spectator;
        s.SpectatorMoveLabel = Loc.T(toPlayers ? "room.moveToPlayers" : "room.moveToSpectators");
        if (!s.Waiting) { s.SpectatorMoveDisabledReason = Loc.T("room.move.inMatch"); return; }
        // A full player area blocks the move with wording chosen by mode; a full spectator area
        // blocks the move the other way.
        if (toPlayers && players >= Capacity(room))
        {
            s.SpectatorMoveDisabledReason = Loc.T(room.Mode == RoomMode.Standard ? "room.move.playersFull" : "room.move.ffaFull");
            return;
        }
        if (!toPlayers && room.Spectators.Count >= RoomStateData.MaxSpectators)
        {
            s.SpectatorMoveDisabledReason = Loc.T("room.move.spectatorsFull");
            return;
        }
        s.SpectatorMoveEnabled = true;
    }

    private static void ComputeClassCards(RoomScreenState s, RoomStateData room, int viewerId,
        IReadOnlyList<string> classIds)
    {
        // Caption precedence: a running match locks the cards, then the spectator caption, then
        // the FFA caption, then the Standard caption.
        s.ClassCaption = Loc.T(!s.Waiting ? "room.classes.locked"
            : s.Seat == RoomSeat.Spectator ? "room.classes.spectator"
            : s.IsFfa ? "room.classes.captionFfa" : "room.classes.caption");
        // The server list is used when it is non-empty, otherwise the built-in ClassOrder.
        List<string> ordered = classIds != null && classIds.Count > 0
            ? OrderClasses(classIds) : new List<string>(ClassOrder);
        // Only a seated Standard viewer has teammates to clash with; FFA and spectators see no
        // taken cards.
        IReadOnlyList<RoomMember> teammates = s.IsFfa ? null
            : s.ViewerTeam == 0 ? room.TeamA : s.ViewerTeam == 1 ? room.TeamB : null;
        foreach (string cls in ordered)
        {
            var card = new RoomClassCard
            {
                ClassId = cls, Name = Loc.TDyn("class." + cls), Abbr = Loc.TDyn("class." + cls + ".abbr"),
                SpriteName = SpriteFor(cls, cls == s.ViewerClassId ? s.ViewerSex : ClassSexRules.DefaultOf(cls)),
                Selected = s.ViewerClassId == cls,
            };
            // The first teammate, other than the viewer, holding this class marks the card taken
            // and names them.
            if (teammates != null)
                foreach (RoomMember m in teammates)
                    if (m != null && m.ClassId == cls && m.PlayerId != viewerId)
                    { card.TakenByTeammate = true; card.TakenBy = m.Nickname; break; }
            // Picking needs a waiting room and a seated viewer. In a matchmade room it also needs
            // the pick timer not to be at zero.
            bool seated = s.Waiting && s.ViewerTeam >= 0 && (!room.Matched || room.PickSecondsLeft != 0);
            // Subtext precedence: the viewer's own pick, then taken by a teammate, then locked,
            // then free.
            if (card.Selected) card.SubText = Loc.T("room.class.yourPick");
            else if (card.TakenByTeammate) card.SubText = Loc.T("room.class.taken", ("name", card.TakenBy));
            else if (!s.Waiting) card.SubText = Loc.T("room.class.locked");
            else card.SubText = Loc.T("room.class.free");
            // Spectators see the cards too; only seated players may pick.
            card.Enabled = seated && !card.TakenByTeammate;
            s.ClassCards.Add(card);
        }
    }

    /// <summary>
    /// Female gets ♀; every other value gets ♂.
    /// </summary>
    public static string SexMark(CharacterSex sex) => sex == CharacterSex.Female ? "♀" : "♂";

    private static void ComputeSexButtons(RoomScreenState s)
    {
        // Buttons can be enabled only for a seated viewer with a class while waiting. Each one
        // also needs ClassSexRules to allow that sex for the class.
        bool eligible = s.Waiting && s.ViewerTeam >= 0 && s.ViewerClassId.Length > 0;
        foreach (CharacterSex sex in new[] { CharacterSex.Male, CharacterSex.Female })
            s.SexButtons.Add(new RoomSexButton
            {
                Sex = sex,
                Label = SexMark(sex) + " " + Loc.T(sex == CharacterSex.Female ? "room.sex.female" : "room.sex.male"),
                Selected = s.ViewerClassId.Length > 0 && s.ViewerSex == sex,
                Enabled = eligible && ClassSexRules.Has(s.ViewerClassId, sex),
            });
    }

    // ---- settings ------------------------------------------------------

    private static List<string> OrderClasses(IReadOnlyList<string> classIds)
    {
        // Classes from ClassOrder come first in that order, then any remaining ids in server
        // order, e.g. ["Templar", "Foo", "Warlock"] gives Warlock, Templar, Foo.
        var ordered = new List<string>();
        foreach (string c in ClassOrder)
            foreach (string id in classIds)
                if (id == c) ordered.Add(id);
        foreach (string id in classIds)
            if (!ordered.Contains(id)) ordered.Add(id);   // classes the client predates
        return ordered;
    }

    private static void ComputeSettings(RoomScreenState s, RoomStateData room)
    {
        s.SettingsEditable = s.ViewerIsOwner && s.Waiting;
        // A copy of the allowed list, so the insert below never touches the shared arrays.
        var maps = new List<RoomMap>(room.Mode == RoomMode.Standard ? MapChoicesStandard : MapChoicesFfa);
        // A current map outside the allowed list is inserted before the last entry, so the room's
        // actual map still appears and shows as selected.
        if (!maps.Contains(room.Map)) maps.Insert(maps.Count - 1, room.Map);
        foreach (RoomMap map in maps)
            s.MapOptions.Add(new RoomOption<RoomMap> { Value = map, Label = MapName(map), Selected = room.Map == map });
        // The map hint is shown only in Standard; FFA gets an empty string.
        s.MapHint = room.Mode == RoomMode.Standard ? Loc.T("room.setting.mapHint5v5") : "";

        s.VisibilityOptions.Add(new RoomOption<bool> { Value = true, Label = Loc.T("lobby.create.public"), Selected = room.IsPublic });
        s.VisibilityOptions.Add(new RoomOption<bool> { Value = false, Label = Loc.T("lobby.create.private"), Selected = !room.IsPublic });

        foreach (int sec in PrepChoices)
            s.PrepOptions.Add(new RoomOption<int>
            {
                Value = sec,
                Label = Loc.T("room.prepSeconds", ("n", sec)),
                Selected = room.PrepSeconds == sec,
            });

        s.ModeOptions.Add(new RoomOption<RoomMode> { Value = RoomMode.Standard, Label = Loc.T("room.mode.standard"), Selected = room.Mode == RoomMode.Standard });
        s.ModeOptions.Add(new RoomOption<RoomMode> { Value = RoomMode.FreeForAll, Label = Loc.T("room.mode.freeForAll"), Selected = room.Mode == RoomMode.FreeForAll });
        ComputePartyOptions(s, room);

        s.FormatText = s.IsFfa
            ? Loc.T("room.format.ffa", ("kills", FfaKillTarget), ("minutes", FfaMinutes))
            : Loc.T("room.format.bo3");
        s.ShuffleVisible = s.ViewerIsOwner;
        s.ShuffleEnabled = s.ViewerIsOwner && s.Waiting;

        s.StartVisible = s.ViewerIsOwner;
        // The start reason is computed for every viewer, but the button is enabled only for the
        // owner, while waiting, when StartRule allows it.
        s.StartReason = StartRule(room, out bool canStart);
        s.StartEnabled = s.ViewerIsOwner && s.Waiting && canStart;
        // Any recorded score or a shown banner turns the label into "rematch".
        bool replay = room.ScoreA + room.ScoreB > 0 || s.BannerText != null;
        s.StartLabel = Loc.T(replay ? "room.rematch" : "room.start");
        s.BotFillOn = room.BotFill;
        s.BotFillVisible = s.ViewerIsOwner && s.Waiting && room.Mode == RoomMode.Standard;
        s.BotFillReadOnlyText = !s.ViewerIsOwner && room.Mode == RoomMode.Standard && room.BotFill
            ? Loc.T("room.botFill.readOnly") : "";
        // Shortened start wording when the button is ready to fire.
        if (canStart && !s.IsFfa && !room.BotFill && s.StartLabel == Loc.T("room.start"))
        {
            // The shortened label replaces the plain start label only when the teams differ, e.g.
            // 4 vs 3 gives startShort with a=4, b=3.
            int a = room.TeamA.Count(m => m != null);
            int b = room.TeamB.Count(m => m != null);
            if (a != b) s.StartLabel = Loc.T("room.startShort", ("a", a), ("b", b));
        }
        // Once the match runs, the owner sees the in-match reason instead of the start rule.
        if (s.ViewerIsOwner && !s.Waiting) s.StartReason = Loc.T("room.start.inMatch");

        s.Matched = room.Matched;
        s.PickSecondsLeft = room.PickSecondsLeft;
        if (room.Matched)
        {
            // Humans are counted on both teams, and the remaining seats out of 2 * SlotsPerTeam
            // are passed as bots; with five-seat teams, 7 humans leave 3 bots.
            int humans = room.TeamA.Count(m => m != null && !m.IsBot) + room.TeamB.Count(m => m != null && !m.IsBot);
            s.MatchedSummary = MatchmakingText.Composition(humans, 2 * RoomStateData.SlotsPerTeam - humans);
        }
    }
}
}
