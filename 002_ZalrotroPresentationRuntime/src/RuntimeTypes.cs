/*
 * Declares the shared vocabulary of the presentation runtime. It covers enums for account, lobby,
 * room, shop, HUD, audio and key-binding states, small flag-and-value structs, backend interfaces
 * for sound and token storage, and fixed Warlock casting timings. None of it holds behaviour:
 * other code fills the structs and switches on the enums. No enum gives explicit values, so each
 * member's number is its position counting from 0, and inserting a member shifts every later one.
 * A defaulted field or default(T) takes the first member, which is why many of these enums open
 * with None, Unknown or Invalid.
 */
using System;
using System.Collections.Generic;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Presentation.Runtime
{
  /// <summary>
  /// None is 0, so a fresh or defaulted field means no failure; nothing in the type ranks the other
  /// causes against each other.
  /// </summary>
  public enum AccountFailure
  {
    None,
    Unauthorized,
    NotBetaTester,
    Banned,
    ProviderBusy,
    ServiceDown,
    BetaRequiresDiscord,
    NeedsTos,
    PendingDelete,
    Cancelled,
    TimedOut,
    Denied,
    PortsBusy,
    LoginFailed,
    NotConfigured,
    ReauthRequired,
    UnderAge,
    SignupExpired,
    TosChanged,
    NicknameInvalid,
    NicknameBanned,
    NicknameTaken,
    NicknameLocked,
    RenamesDisabled,
    Refused,
    OtherAccount,
    SessionChanged,
    IdentityInUse,
    AlreadyLinked,
    LastLink,
    DiscordRequired,
    NotLinked,
    VersionConflict,
    TooLarge,
    RateLimited,
    OfferChanged,
    InsufficientGems,
    WalletBlocked,
    IdempotencyConflict,
    NotOwned,
    AlreadyOwned,
    InsufficientShards,
    PaymentsUnavailable,
    UnknownOffer,
    NotAllowed,
    SlotConflict,
    UnknownOrder,
    NoRenameCard,
    BadBirthYear,
    ThirteenRequired,
    GuardianRequired,
    RenameRequired,
  }

  public enum AccountGate
  {
    None,
    Signup,
    Terms,
    Warnings,
    Rename,
  }

  public enum AccountNotice
  {
    None,
    DeletionRequested,
    DeletionCancelled,
  }

  public enum AccountPage
  {
    None,
    Terms,
    Age,
    Nickname,
    Warnings,
    Waiting,
    Panel,
    Delete,
    Report,
    Blocks,
    Profile,
    Privacy,
  }

  /// <summary>
  /// Unknown, not SignedOut, is the default, so a phase that was never set stays distinct from one
  /// known to be signed out.
  /// </summary>
  public enum AccountPhase
  {
    Unknown,
    Checking,
    SignedOut,
    WaitingBrowser,
    Exchanging,
    SignedIn,
    SignupRequired,
    NeedsTos,
  }

  /// <summary>
  /// Invalid is the default, so an age that was never checked reads as invalid rather than Ok.
  /// </summary>
  public enum AgeStatus
  {
    Invalid,
    TooYoung,
    Ok,
  }

  /// <summary>
  /// There is no None member, so the default value is WardensCross and an unset arena field still
  /// names a real arena.
  /// </summary>
  public enum ArenaId
  {
    WardensCross,
    Sandbox,
    CrownfallIsles,
    RuinedTown,
  }

  public enum AudioBus
  {
    Master,
    Sfx,
    Ui,
  }

  public enum BannerKind
  {
    None,
    Countdown,
    RoundWon,
    RoundLost,
    TeamWinsRound,
    SuddenDeath,
    MatchEnd,
  }

  public enum CinderCue
  {
    Plant,
    WindUp,
    Strike,
    Fizzle,
    Hit600,
    Crossing1800,
  }

  public enum CinderPreviewKind
  {
    Seed,
    Blocked,
    Ray,
    Overlap,
    Invalid,
  }

  public enum DeleteStage
  {
    Confirm,
    Reauth,
    Working,
  }

  public enum EscAction
  {
    None,
    CancelArmedSkill,
    CancelChatTyping,
    CancelPingGesture,
    CloseOverlay,
    OpenMenu,
  }

  public enum EscScreen
  {
    Closed,
    Main,
    Settings,
    Keybindings,
    LeaveConfirm,
  }

  public enum FrontendScreen
  {
    Title,
    Lobby,
    Room,
  }

  public enum HostedMatchOutcome
  {
    Stay,
    ReturnToRoom,
    ReturnToLobby,
    Disconnected,
    Rejected,
  }

  public enum HudMode
  {
    Player,
    DeadFollower,
    Spectator,
  }

  /// <summary>
  /// TryGetRenderPosition uses the bool-plus-out Try pattern; by that convention the out position
  /// only counts when it returns true.
  /// </summary>
  public interface IRemotePlayerVisualsSource
  {
    bool IsReady { get; }
    EntityId LocalEntityId { get; }
    IEnumerable<EntitySnapshot> AllEntities { get; }
    bool TryGetRenderPosition(EntityId id, out Vec2 position);
    float SampleTerrainHeight(Vec2 position);
    IVfxViewerContext ViewerContext { get; }
  }

  /// <summary>
  /// Start returns an int handle that SetGain and Stop take, so a sound started with loop true can
  /// only be adjusted or ended through the handle kept from Start; HasClip and ClipSeconds take the
  /// same stem key.
  /// </summary>
  public interface ISkillSoundBackend
  {
    bool HasClip(string stem);
    float ClipSeconds(string stem);
    int Start(string stem, float gain, float pan, float pitch, bool loop);
    void SetGain(int handle, float gain);
    void Stop(int handle);
  }

  /// <summary>
  /// TrySave reports success as a bool, while TryLoad hands back the token string itself with no
  /// separate flag for absence.
  /// </summary>
  public interface ITokenVault
  {
    bool TrySave(string token);
    string TryLoad();
    void Delete();
  }

  public interface IUiSoundBackend
  {
    bool HasClip(string clipId);
    void Play(string clipId, float volume, float pitch);
  }

  public enum KeyScreenMessage
  {
    None,
    Reserved,
    UnknownKey,
    Duplicate,
    Applied,
    Swapped,
    ResetDone,
  }

  public enum KeyposeActionKind
  {
    Cast,
    Attack,
  }

  public enum LegalBlockKind
  {
    Heading,
    SubHeading,
    Paragraph,
    Bullet,
    Quote,
    Rule,
  }

  public enum LegalDoc
  {
    Terms,
    Privacy,
  }

  public enum LegalLanguage
  {
    Thai,
    English,
  }

  /// <summary>
  /// Every flag defaults to false and Message to null, so a default value reports no change and no
  /// message.
  /// </summary>
  public struct LobbyFlowUpdate
  {
    public bool Disconnected;
    public bool EnteredRoom;
    public bool RoomChanged;
    public bool LeftRoom;
    public string Message;
    public bool MessageIsError;
    public bool ServerUpdating;
  }

  /// <summary>
  /// Being a struct, assignment copies the flags and counts, but Errors is a reference, so copies
  /// share one list; LastClosed is nullable, so a snapshot can carry no close reason at all.
  /// </summary>
  public struct LobbySnapshot
  {
    public bool TransportDisconnected;
    public bool ServerUpdating;
    public bool HasRoom;
    public int RoomStateCount;
    public int RoomClosedCount;
    public RoomCloseReason? LastClosed;
    public IReadOnlyList<(LobbyRequestKind, LobbyError)> Errors;
  }

  public enum LoginProvider
  {
    Discord,
    Google,
  }

  public enum LoopbackOutcome
  {
    Code,
    Denied,
    TimedOut,
    Cancelled,
  }

  public enum NicknameState
  {
    Empty,
    Invalid,
    Waiting,
    Checking,
    Available,
    Taken,
    Locked,
    Banned,
    Unreachable,
  }

  public enum OrderState
  {
    Open,
    Quarantined,
    Expired,
    Refunded,
    PartlyRefunded,
    ChargedBack,
    Unknown,
  }

  /// <summary>
  /// HP and SP each get a Has flag, a fraction and a text; a default value has both flags false.
  /// </summary>
  public struct OwnFrameState
  {
    public bool HasHp;
    public bool HasSp;
    public float HpFraction;
    public float SpFraction;
    public string HpText;
    public string SpText;
  }

  public enum PingOccupant
  {
    None,
    Enemy,
    Ally,
  }

  /// <summary>
  /// Count and CountText are separate fields and nothing here derives one from the other, so
  /// whoever fills the cell sets both.
  /// </summary>
  public struct PotionCellState
  {
    public int Count;
    public string CountText;
    public bool Locked;
  }

  /// <summary>
  /// Applied is member 0, so a defaulted outcome reads as success.
  /// </summary>
  public enum RebindOutcome
  {
    Applied,
    NeedsSwapConfirm,
    ReservedKey,
    UnknownKey,
    Unchanged,
  }

  public enum ReturnAction
  {
    None,
    Reconnect,
    Title,
  }

  /// <summary>
  /// Serializable with public fields, so Unity's serializer stores action, direction and frames
  /// under these exact names; renaming one drops data already saved under the old name.
  /// </summary>
  [Serializable]
  public struct RoActionFrames
  {
    public string action;
    public int direction;
    public UnityEngine.Sprite[] frames;
  }

  public enum RoomChatKind
  {
    System,
    Player,
    Spectator,
  }

  public enum RoomRowAction
  {
    Join,
    Spectate,
    Watch,
    Full,
  }

  public enum RoomSeat
  {
    None,
    TeamA,
    TeamB,
    Spectator,
    Ffa,
  }

  public enum ShopEntry
  {
    Summon,
    Gems,
    Wardrobe,
    Items,
  }

  public enum ShopPendingKind
  {
    None,
    Pull,
    Order,
    Rename,
    Exchange,
  }

  public enum ShopTab
  {
    Shop,
    Inventory,
  }

  public enum SideRelation
  {
    Ally,
    Enemy,
    TeamA,
    TeamB,
  }

  public enum SignupStep
  {
    Terms,
    Age,
    Nickname,
  }

  public enum SkillKind
  {
    Attack,
    Control,
    Support,
  }

  /// <summary>
  /// Shaped like Dictionary TryGetValue, so the TryGetValue method group of a
  /// Dictionary&lt;EntityId, EntitySnapshot&gt; converts to it directly.
  /// </summary>
  public delegate bool SnapshotLookup(EntityId id, out EntitySnapshot snapshot);

  public struct SoundContext
  {
    public float DistanceCells;
    public float ScreenDx;
    public bool Own;
  }

  public enum SoundKind
  {
    Play,
    LoopStart,
    LoopStop,
    StopAll,
  }

  /// <summary>
  /// Subject and Cell are both nullable, so a request can name an entity, a cell, both or neither;
  /// Kind defaults to Play, so a zero-filled request is a play request.
  /// </summary>
  public struct SoundRequest
  {
    public SoundKind Kind;
    public string CueId;
    public string LoopKey;
    public EntityId? Subject;
    public Cell? Cell;
    public double StartAt;
    public int Count;
    public float MaxSeconds;
  }

  public enum StatusPolarity
  {
    Buff,
    Debuff,
  }

  public enum TeammateFrameKind
  {
    Live,
    LastKnown,
    Down,
    HpHidden,
  }

  public enum TitlePhase
  {
    Idle,
    Connecting,
    Rejected,
    UpdateNeeded,
    Connected,
  }

  public enum TypedAddress
  {
    Keep,
    Save,
    Invalid,
  }

  public enum UiSoundEvent
  {
    Click,
    Confirm,
    Cancel,
    Error,
    WindowOpen,
    WindowClose,
    TabSwitch,
    StatUp,
    StatDown,
    PresetPick,
    ClassPick,
    PlayerJoin,
    PlayerLeave,
    OwnerStart,
    CopyCode,
    ChatIn,
    Ping,
    CountdownTick,
    CountdownGo,
    RoundWon,
    RoundLost,
    SuddenDeath,
    Bo3End,
  }

  /// <summary>
  /// Equipped is the default, so an unset tile reads as equipped.
  /// </summary>
  public enum WardrobeTileState
  {
    Equipped,
    Owned,
    GetShards,
    FromSummon,
  }

  /// <summary>
  /// CastReleaseHoldSeconds alone is double, so arithmetic that mixes it with the float timings
  /// widens to double.
  /// </summary>
  public static class WarlockCastingConstants
  {
    public const string CastHoldStateName = "CastHold";
    public const string CastReleaseStateName = "CastRelease";
    public const string WalkStateName = "Walk";
    public const string IdleStateName = "Idle";
    public const float EnterCastHoldSeconds = 0.12f;
    public const float EnterCastReleaseSeconds = 0.08f;
    public const float ExitCastSeconds = 0.12f;
    public const double CastReleaseHoldSeconds = 0.25;
    public const string ReadyStateName = "Ready";
    public const float EnterReadySeconds = 0.12f;
    public const float ExitReadySeconds = 0.12f;
    /// <summary>
    /// Positive infinity, so any finite elapsed time compared against it stays below it.
    /// </summary>
    public const float DefaultCombatWindowSeconds = float.PositiveInfinity;
    public const string HurtStateName = "Hurt";
    public const float EnterHurtSeconds = 0.05f;
    public const float ExitHurtSeconds = 0.12f;
    public const float HurtClipSeconds = 0.45f;
    /// <summary>
    /// Peak plus hold is 0.12 + 0.18 = 0.30 s, within the 0.45 s of HurtClipSeconds.
    /// </summary>
    public const float HurtRecoilPeakSeconds = 0.12f;
    public const float HurtRecoilHoldSeconds = 0.18f;
    public const float HurtTiltDegrees = 4f;
    public const float HurtKnockbackGamePx = 2.5f;
    public const string DeadStateName = "Dead";
    public const string AttackWindupStateName = "AttackWindup";
    public const string AttackStrikeStateName = "AttackStrike";
    public const string FlashDepartStateName = "FlashDepart";
    public const string AttackStrikeSpeedParameterName = "AttackStrikeSpeed";
    public const float UnpredictedStrikeStartFraction = 0.7f;
  }

  public enum WaterFireCue
  {
    PoolFill,
    Erupt,
    VentWarning,
    VentBurst,
    VentPuff,
    Freeze,
    Slow,
    VentCommit,
    VentShatter,
  }
}
