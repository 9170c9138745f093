/*
 * Plain data types that make up one computed room-screen snapshot, with no behaviour of their own.
 * RoomScreenController rebuilds a fresh RoomScreenState through RoomScreenModel.Compute on every
 * room snapshot and on RefreshSafety, then binds it onto the view. The controller also reads a few
 * viewer fields back, such as Seat, ViewerClassId, ViewerIsOwner, Waiting and ViewerSex, to pick
 * the next request. RoomMatchResult is kept on the controller across rebinds and passed into each
 * recompute.
 */
using System.Collections.Generic;
using Zalrotro.Server.Net.Protocol;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// One free-for-all seat row. The string fields default to empty rather than null, so the view
    /// can show them without null checks.
    /// </summary>
    public sealed class RoomFfaRow
    {
        public int PlayerId;
        public string Nickname = "";
        public string ClassId = "";
        public string ClassName = "";
        public string ClassAbbr = "";
        public string SpriteName;
        public bool HasClass;
        public CharacterSex Sex;
        public string SexMark = "";
        public int PartyId;
        public string PartyTag = "";
        public bool IsBot;
        public bool IsYou;
        public bool IsOwner;
        public bool CanKick;
        public bool CanMove;
        public bool CanReport;
        public bool IsBlocked;
        public string PublicId = "";
    }

    /// <summary>
    /// One team seat, placed by Team and Index. The controller numbers teams 0 for TeamA and 1 for
    /// TeamB, and its slot indexes run below RoomStateData.SlotsPerTeam.
    /// </summary>
    public sealed class RoomSlotState
    {
        public int Team;
        public int Index;

        public bool IsOpen;
        public int PlayerId;
        public string Nickname = "";
        public string ClassId = "";
        public string ClassName = "";
        public string ClassAbbr = "";
        public string SpriteName;
        public bool HasClass;
        public CharacterSex Sex;
        public string SexMark = "";
        public bool ShowNoClassIcon;
        public bool IsBot;
        public bool IsYou;
        public bool IsOwner;

        public bool CanTake;
        public bool CanMove;
        public bool CanKick;
        public int MoveTargetTeam;
        public bool CanReport;
        public bool IsBlocked;
        public string OpenHint = "";
        public string PublicId = "";
    }

    public sealed class RoomSpectatorChip
    {
        public bool IsFree;

        public int PlayerId;
        public string Nickname = "";
        public string Initials = "";
        public bool IsYou;
        public bool CanMove;
        public bool CanKick;
        public bool CanReport;
        public bool IsBlocked;
        public string PublicId = "";
    }

    public sealed class RoomClassCard
    {
        public string ClassId = "";
        public string Name = "";
        public string Abbr = "";
        public string SpriteName;
        public bool Selected;
        public bool Enabled;
        public bool TakenByTeammate;
        public string TakenBy = "";
        public string SubText = "";
    }

    public sealed class RoomSexButton
    {
        public CharacterSex Sex;
        public string Label = "";
        public bool Selected;
        public bool Enabled;
    }

    public sealed class RoomOption<T>
    {
        public T Value;
        public string Label = "";
        public bool Selected;
    }

    /// <summary>
    /// Replaced whole on every recompute, so a value set on an old instance is gone after the next
    /// snapshot or safety refresh.
    /// </summary>
    public sealed class RoomScreenState
    {
        public RoomSeat Seat;
        /// <summary>
        /// Starts at -1 before any team is set.
        /// </summary>
        public int ViewerTeam = -1;
        /// <summary>
        /// Empty means no class picked. The controller treats the empty-to-class change at
        /// pick-timeout as a server autofill. It also compares this value with the last asked pick,
        /// so a remembered body is requested once per pick.
        /// </summary>
        public string ViewerClassId = "";
        public bool ViewerIsOwner;
        /// <summary>
        /// AskRememberedSex sends a remembered body only while this is true.
        /// </summary>
        public bool Waiting;
        public bool CanRename;

        public string RoomName = "";
        public string VisibilityText = "";
        public string OwnerLine = "";
        public string Code = "";
        public string PlayersText = "";
        public string SpectatorsText = "";
        public string BannerText;

        public RoomMode Mode;
        public bool IsFfa;
        public bool BotFillVisible;
        public bool BotFillOn;
        public string BotFillReadOnlyText = "";
        public List<RoomFfaRow> FfaRows = new List<RoomFfaRow>();
        public string FfaCountText = "";
        public int FfaOpenSeats;
        public List<RoomOption<RoomMode>> ModeOptions = new List<RoomOption<RoomMode>>();
        public List<RoomOption<int>> PartyOptions = new List<RoomOption<int>>();
        public int ViewerPartyId;

        /// <summary>
        /// Two rows, one per team. Each inner array is filled by the compute step, not here.
        /// </summary>
        public RoomSlotState[][] Slots = new RoomSlotState[2][];
        public string[] TeamCountText = new string[2];

        public List<RoomSpectatorChip> SpectatorChips = new List<RoomSpectatorChip>();
        public bool SpectatorMoveVisible;
        public bool SpectatorMoveEnabled;
        public string SpectatorMoveLabel = "";
        public string SpectatorMoveDisabledReason = "";

        public List<RoomClassCard> ClassCards = new List<RoomClassCard>();
        public string ClassCaption = "";
        /// <summary>
        /// Handed to WantedSex as the current body when choosing whether to request the remembered
        /// one.
        /// </summary>
        public CharacterSex ViewerSex;
        public List<RoomSexButton> SexButtons = new List<RoomSexButton>();

        public bool SettingsEditable;
        public List<RoomOption<RoomMap>> MapOptions = new List<RoomOption<RoomMap>>();
        public string MapHint = "";
        public List<RoomOption<bool>> VisibilityOptions = new List<RoomOption<bool>>();
        public List<RoomOption<int>> PrepOptions = new List<RoomOption<int>>();
        public string FormatText = "";

        public bool ShuffleVisible;
        public bool ShuffleEnabled;
        public bool StartVisible;
        public bool StartEnabled;
        public string StartLabel = "";
        public string StartReason = "";

        public bool Matched;
        public int PickSecondsLeft;

        public string MatchedSummary = "";

        public bool BannerViewerWon;
        /// <summary>
        /// Defaults to true. The controller's AskLeave confirms on every leave regardless of this
        /// flag.
        /// </summary>
        public bool LeaveNeedsConfirm = true;
    }


    /// <summary>A finished hosted match as the room screen reads it: who won, the score, what ended
    /// it. Field names mirror <see cref="RoomMatchReturnData"/> on purpose — the view reads this
    /// type, and the transport carries a lossless mapping between them.</summary>
    public sealed class RoomMatchResult
    {
        /// <summary>
        /// Stays -1 until a winning team is set.
        /// </summary>
        public int WinnerTeam = -1;
        public int ScoreA;
        public int ScoreB;
        /// <summary>
        /// Starts as an empty array, so readers can loop over it without a null check.
        /// </summary>
        public int[] WinnerPlayerIds = new int[0];
        public bool Surrendered;
        public RoomMode Mode;
    }
}
