using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zalrotro.Server.Net;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The frontend scene root: the title form, the lobby and the room screen. It
    /// owns the screens and the connection state across them.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The connection is started by the title Connect, handed to
    /// <see cref="FrontendSession"/> once welcomed, and polled here each frame to
    /// drive the screens.
    /// </para>
    /// </remarks>
    public sealed class FrontendController : MonoBehaviour
    {
        /// <summary>Seconds to wait for the welcome before calling the server unreachable.</summary>
        public const float ConnectTimeoutSeconds = 8f;

        /// <summary>
        /// How often to re-request the room list while the lobby is open. The list
        /// is only sent on request, so the lobby has to ask for it.
        /// </summary>
        public const float RoomListRefreshSeconds = 5f;

        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;
        [Tooltip("Assigned by the editor scene-builder script. The baked server address and download URL.")]
        public ClosedTestConfig config;

        [Tooltip("Assigned by the editor scene-builder script. The Room screen's chibi concept sprites (Presentation/UI/RoomArt).")]
        public Sprite[] roomSprites;

        [Tooltip("Assigned by the editor scene-builder script. The settings screen behind the gear (ticket 06), in settings-only mode.")]
        public EscMenuController settingsMenu;

        bool _showFieldErrors;
        ServerAddress _server;
        LiteNetLibClientTransport _transport;
        LobbyClient _client;
        float _connectStarted;
        Coroutine _connectRoutine;
        string _downloadFallback = "";

        /// <summary>The cosmetic loadout sent with the current connection; empty when no connection is live.</summary>
        public IReadOnlyList<string> ConnectedLoadout { get; private set; } = new string[0];

        /// <summary>
        /// The pure lobby flow — screen changes, and every notice worth showing.
        /// </summary>
        readonly LobbyFlowTracker _flow = new LobbyFlowTracker();
        int _listSeen;
        float _listRequestedAt;
        float _listArrivedAt;
        float _cardRefreshAt;
        float _connectedAt;

        /// <summary>
        /// The gated connection held for a starting match, until the arena loads or
        /// the controller is destroyed.
        /// </summary>
        GatedClientTransport _pendingGate;

        string _pendingArena;
        LobbyClient _subscribedTo;

        /// <summary>The update check; null when this build has no update service.</summary>
        TitleUpdateCoordinator _updates;

        AccountClient _accounts;
        AccountClientConfig _accountConfig;
        AccountScreensController _screens;

        /// <summary>A shop bar pressed while signed out; consumed on sign-in or dropped after five minutes.</summary>
        ShopEntry? _shopIntent;
        float _shopIntentUntil;

        /// <summary>Last bound bar states — a rebind only on a change.</summary>
        string _titleBarKey;
        string _lobbyBarKey;
        string _roomBarKey;
        string _roomLoadoutKey;

        /// <summary>Copy the party code once the server confirms the created party.</summary>
        bool _copyAfterCreate;

        /// <summary>Last bound matchmaking version, search start, and the active found version.</summary>
        int _mmVersion = -1;

        float _mmSearchStart = -1f;
        float _mmFoundAt;
        MatchFoundData _mmFoundVersionShown;

        /// <summary>
        /// Account model version shown last (-1 when never) — a change re-renders
        /// the account surfaces.
        /// </summary>
        int _accountVersionShown = -1;

        /// <summary>Whether the practice modal was opened from the lobby.</summary>
        bool _trainingFromLobby;

        public TitleView Title { get; private set; }
        public TitleModel TitleState { get; private set; }
        public LobbyView Lobby { get; private set; }
        public LobbyModel LobbyState { get; private set; }
        public RoomScreenView RoomView { get; private set; }
        public ServerNoticeBannerView NoticeBanner { get; private set; }
        public RoomScreenController Room { get; private set; }
        public FrontendScreen CurrentScreen { get; private set; }

        /// <summary>
        /// True when a legacy launch was forwarded to the legacy scene instead of
        /// showing the frontend.
        /// </summary>
        public bool ForwardedToLegacy { get; private set; }

        /// <summary>
        /// Opens the settings menu behind the gear in the title and lobby top bars.
        /// </summary>
        public void OpenSettings()
        {
            if (settingsMenu == null || settingsMenu.View == null)
            {
                return;
            }

            // Settings sheets over the title and lobby, never under them.
            settingsMenu.View.Root.BringToFront();
            settingsMenu.OpenSettings();
        }

        void Start()
        {
            _accountConfig = AccountRuntime.ConfigFor(config, System.Environment.GetCommandLineArgs());
            LaunchRoute route = LaunchRouting.Decide(System.Environment.GetCommandLineArgs());
            // Legacy forwarding needs both the legacy route and the account config allowing it;
            // the frontend is never built then.
            if (route.IsLegacy && AccountRuntime.LegacyLaunchAllowed(_accountConfig, AccountRuntime.DevFlagsAllowed))
            {
                ForwardedToLegacy = true;
                UnityEngine.SceneManagement.SceneManager.LoadScene(route.ScenePath);
                return;
            }

            if (uiRoot == null)
            {
                uiRoot = ClosedTestUiRoot.Instance;
            }
            LocalProfile.EnsureLoaded();

            SettingsFile settings = LocalProfile.Settings;
            // Ensure the per-install client key now and save it when it was created.
            if (ClientKeys.EnsureKey(settings))
            {
                LocalProfile.SaveSettings();
            }

            (string addressValue, string downloadFallback) =
                config != null ? config.Resolved() : ("", "");
            _server = ServerAddressResolver.Resolve(
                System.Environment.GetCommandLineArgs(), settings.serverAddress, addressValue);
            _downloadFallback = downloadFallback;
            _accounts = AccountRuntime.GetOrCreate(_accountConfig);
            TitleState = new TitleModel
            {
                Nickname = settings.nickname,
                TestCode = settings.testCode,
                AccountMode = _accounts != null,
            };

            Title = new TitleView();
            Title.SetFields(settings.nickname, settings.testCode, _server.ToString());
            Title.SetServerLine(Loc.T("title.serverLine", ("address", _server.ToString())));
            Title.ConnectClicked += OnConnectClicked;
            Title.PracticeClicked += () => OpenTraining(fromLobby: false);
            TrainingConfirm = new TrainingConfirmView();
            TrainingConfirm.CancelClicked += TrainingConfirm.Close;
            TrainingConfirm.EnterClicked += OnTrainingEnter;
            Title.AddressSaved += OnAddressSaved;
            Title.AddressEdited += OnAddressEdited;
            Title.OpenDownloadClicked += () => SafeUrl.TryOpen(string.IsNullOrEmpty(TitleState.DownloadUrl) ? _downloadFallback : TitleState.DownloadUrl);
            Title.FieldsEdited += OnFieldsEdited;
            Title.GearClicked += OpenSettings;
            Title.QuitClicked += QuitGame;
            Title.Bind(TitleState);
            uiRoot.MenuRoot.Add(Title.Root);
            uiRoot.MenuRoot.Add(TrainingConfirm.Root);
            Reconnect = new TrainingReconnectView();
            Reconnect.RetryClicked += OnConnectClicked;
            Reconnect.TitleClicked += () => ReturnToTitle(null);
            uiRoot.MenuRoot.Add(Reconnect.Root);

            // The menu root itself takes no pointer events; only its children do.
            uiRoot.MenuRoot.pickingMode = PickingMode.Ignore;

            StartAccounts();
            StartUpdater();

            if (LaunchRouting.ReturnedToFrontend)
            {
                StartCoroutine(UnloadMatchLeftovers());
            }

            // One-shot notice carried back from a match, and the practice return.
            string notice = FrontendSession.ReturnNotice;
            bool noticeError = FrontendSession.ReturnNoticeIsError;
            FrontendSession.ReturnNotice = null;
            FrontendSession.InHostedMatch = false;
            ReturnAction trainingNext = TrainingSession.Decide(
                TrainingSession.Returning,
                TrainingSession.FromLobby,
                CanUseTitleActions,
                _updates != null && _updates.LocksPlay);
            // The training decision above is taken before the marker is cleared; clearing it first
            // would always decide for a fresh start.
            if (TrainingSession.Returning)
            {
                // Clear the marker as soon as the frontend is active again so the
                // decision cannot replay later.
                TrainingSession.Returning = false;
                TrainingSession.FromLobby = false;
            }

            // A practice return handles the screen itself, so the match-return paths below are
            // skipped even when the action only returns.
            if (trainingNext != ReturnAction.None)
            {
                if (trainingNext == ReturnAction.Reconnect)
                {
                    TrainingSession.ReconnectPending = true;
                    OnConnectClicked();
                }
                return;
            }

            // A live session means a match handed the connection back; it is re-subscribed so the
            // next match start is caught.
            if (FrontendSession.IsActive)
            {
                // A returning match player comes back here with the connection intact.
                Subscribe(FrontendSession.Client);
                // Backdating the connect time by 10s puts the card past its 3-second warm-up at
                // once.
                _connectedAt = Time.realtimeSinceStartup - 10f; // notices are live
                TitleState.OnWelcomed();
                ShowLobby(notice, noticeError);
            }
            else if (notice != null)
            {
                TitleState.OnDisconnected(notice);
                Title.Bind(TitleState);
            }
            else if (LaunchRouting.ReturnedToFrontend
                     && (_accounts != null
                         ? _accounts.Model.CanPlay
                         : !TitleModel.IsFirstRun(settings.nickname, settings.testCode)))
            {
                // A match that returned without a notice reconnects straight away.
                OnConnectClicked();
            }
        }

        bool CanUseTitleActions => (_accounts == null || _accounts.Model.CanPlay)
                                    && (_updates == null || !_updates.LocksPlay);

        /// <summary>
        /// Starts the update check when this build has an update service.
        /// </summary>
        void StartUpdater()
        {
            Updater.UpdateService service = Updater.UpdateService.ForThisBuild(
                message => UnityEngine.Debug.Log(TokenRedactor.Mask(message)));
            if (service == null)
            {
                return;
            }
            _updates = new TitleUpdateCoordinator(
                this, Title, service, _downloadFallback, QuitGame,
                message => UnityEngine.Debug.Log(TokenRedactor.Mask(message)));
            _updates.Begin(System.Environment.GetCommandLineArgs());
        }

        /// <summary>
        /// Wires the account UI and starts the session restore; does nothing when
        /// accounts are off for this build.
        /// </summary>
        void StartAccounts()
        {
            if (_accounts == null)
            {
                return;
            }

            Title.SetAccountMode(true);
            // The remember toggle is read at click time, not at wiring time.
            Title.LoginClicked += provider => Observe(_accounts.LoginAsync(provider, Title.RememberToggle.value));
            Title.LoginCancelClicked += _accounts.CancelLogin;
            Title.RetryClicked += () => Observe(_accounts.StartupAsync());
            Title.FormLinkClicked += () => SafeUrl.TryOpen(_accounts.Model.FormUrl);
            Title.LogoutClicked += () => StartCoroutine(LogoutRoutine(false));

            AccountScreensView screens = new AccountScreensView();
            uiRoot.MenuRoot.Add(screens.Root);
            _screens = new AccountScreensController(
                _accounts,
                screens,
                () => Time.realtimeSinceStartupAsDouble,
                () => DateTimeOffset.UtcNow);
            _screens.LogoutRequested += (bool everywhere) => StartCoroutine(LogoutRoutine(everywhere));
            uiRoot.MenuRoot.Add(_screens.ShopCtl.View.Root);
            _screens.ShopCtl.IsConnected = () => _client != null;
            _screens.ReportReceived += () => Room?.OnMessage(Loc.T("report.received"), false);
            Title.AccountClicked += _screens.OpenPanel;
            Title.ShopBar.OpenRequested += OnShopRequested;

            RefreshAccountView();
            // A restore is started only from SignedOut or a model never checked (Unknown, launch);
            // any other phase is already in progress or done.
            if (_accounts.Model.Phase is AccountPhase.SignedOut or AccountPhase.Unknown)
            {
                Observe(_accounts.StartupAsync());
            }
        }

        /// <summary>Block/unblock entry point shared by every surface, with its feedback.</summary>
        void ChangeBlock(string publicId, string nickname, bool block)
        {
            Observe(ChangeBlockAsync(publicId, nickname, block));
        }

        async Task ChangeBlockAsync(string publicId, string nickname, bool block)
        {
            if (_accounts == null)
            {
                return;
            }
            AccountReply reply = block
                ? await _accounts.BlockAsync(publicId, nickname)
                : await _accounts.UnblockAsync(publicId);
            if (reply.Ok)
            {
                Room?.RefreshSafety();
                BindLobby();
            }
            else
            {
                Room?.OnMessage(reply.Failure == AccountFailure.RateLimited
                    ? Loc.T("room.block.full")
                    : Loc.T("room.block.failed"), true);
            }
        }

        /// <summary>A shop bar was pressed: signed-out presses record the intent and return to the title; signed-in presses open the tab.</summary>
        void OnShopRequested(ShopEntry entry)
        {
            if (_screens == null)
            {
                return;
            }
            // A signed-in press clears any stored intent so an older one cannot open later.
            if (_accounts.Model.CanPlay)
            {
                _shopIntent = null;
                Observe(_screens.OpenShopAsync(entry));
            }
            else
            {
                _shopIntent = entry;
                // A signed-out press is held for 300 seconds (five minutes) waiting for sign-in.
                _shopIntentUntil = Time.realtimeSinceStartup + 300f;
                if (CurrentScreen != FrontendScreen.Title)
                {
                    ReturnToTitle(null);
                }
            }
        }

        /// <summary>Consume a carried intent (expired ones are dropped), then push every bar's current state to its view — only on a change.</summary>
        void RefreshShopBars()
        {
            if (_accounts == null || _screens == null)
            {
                return;
            }
            if (_shopIntent.HasValue)
            {
                ShopEntry carried = _shopIntent.Value;
                // The expiry is checked before sign-in, so an intent past its five minutes is
                // dropped even if sign-in just finished.
                if (Time.realtimeSinceStartup > _shopIntentUntil)
                {
                    _shopIntent = null;
                }
                else if (_accounts.Model.CanPlay)
                {
                    _shopIntent = null;
                    Observe(_screens.OpenShopAsync(carried));
                }
            }

            // Outside a room, or while the room waits, the shop is fully usable.
            RoomScreenState roomState = Room?.State;
            // No room state counts as ready, as does a room still waiting.
            bool ready = roomState == null || roomState.Waiting;
            // The shop is usable only with no pending match, and in the room only while it waits.
            _screens.ShopCtl.SetContext(_pendingGate == null && (ready || CurrentScreen != FrontendScreen.Room));

            ShopTopBarState titleBar = _screens.BarState(true);
            if (titleBar.Key != _titleBarKey)
            {
                _titleBarKey = titleBar.Key;
                Title.ShopBar.Bind(titleBar);
            }
            // The lobby bar reuses the title bar state; it has its own key so it binds the first
            // time the lobby exists.
            if (Lobby != null && titleBar.Key != _lobbyBarKey)
            {
                _lobbyBarKey = titleBar.Key;
                Lobby.ShopBar.Bind(titleBar);
            }
            if (RoomView != null)
            {
                // Outside the waiting state the room gets the restricted bar state.
                ShopTopBarState roomBar = ready ? titleBar : _screens.BarState(false);
                if (roomBar.Key != _roomBarKey)
                {
                    _roomBarKey = roomBar.Key;
                    RoomView.ShopBar.Bind(roomBar);
                }
                RefreshRoomLoadout(ready);
            }
        }

        /// <summary>The room's loadout row, read from the loaded shop state; rebound only when the row, its eligibility or the room state changes.</summary>
        void RefreshRoomLoadout(bool roomOk)
        {
            ShopFlow shop = _screens.Shop;
            // A stale shop is treated like none, so the row hides instead of showing old data.
            ShopFlow state = shop != null && !shop.Stale ? shop : null;
            bool eligible = false;
            string row = !_accounts.Model.CanPlay || state?.Shop == null
                ? null
                : ShopWardrobe.RoomRow(
                    state.Shop, ConnectedLoadout, state.Inventory?.Equipped, Room?.State?.ViewerClassId, out eligible);
            // The key joins row, eligibility and room state; a change in any one rebinds.
            string key = row + "|" + eligible + "|" + roomOk;
            if (key == _roomLoadoutKey)
            {
                return;
            }
            _roomLoadoutKey = key;
            RoomView.SetLoadoutRow(row, eligible, roomOk);
        }

        /// <summary>
        /// Re-render every account surface from the client's model.
        /// </summary>
        void RefreshAccountView()
        {
            // The version is recorded first so Update does not re-render the same version again.
            _accountVersionShown = _accounts.Model.Version;
            Title.BindAccount(_accounts.Model, _accountConfig);
            Title.Bind(TitleState);
            _screens?.Refresh();
            // Signing out anywhere but the title sends the player back to it.
            if (_accounts.Model.Phase == AccountPhase.SignedOut && CurrentScreen != FrontendScreen.Title)
            {
                // A session ending away from the title ends any waiting screen too.
                _screens?.EndWaiting();
                ReturnToTitle(null);
            }
        }

        /// <summary>Fire-and-forget the account requests, logging any failure.</summary>
        static void Observe(Task task)
        {
            // Only faulted tasks are logged; canceled and successful ones pass silently, and
            // messages are masked before logging.
            task.ContinueWith(t => UnityEngine.Debug.LogError(
                "Account: " + TokenRedactor.Mask(t.Exception?.GetBaseException().Message)),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Logout: end the session locally at once, wait for the account logout
        /// (on every device when asked), then return to the title.
        /// </summary>
        IEnumerator LogoutRoutine(bool everywhere)
        {
            // The session ends at once, before the logout reply, so no lobby traffic continues
            // meanwhile.
            FrontendSession.End();
            _screens?.EndWaiting();
            Task done = _accounts.LogoutAsync(everywhere);
            while (!done.IsCompleted)
            {
                yield return null;
            }
            ReturnToTitle(null);
            RefreshAccountView();
        }

        /// <summary>
        /// The account service refused the game token: show its message while
        /// still signed in, otherwise abandon the connect.
        /// </summary>
        void OnAccountRefusal(AccountReply reply)
        {
            UiSound.Play(UiSoundEvent.Error);
            _screens?.EndWaiting();
            // Still signed in means the refusal is shown as a message; otherwise the sign-in state
            // already explains it.
            if (_accounts.Model.CanPlay)
            {
                TitleState.OnDisconnected(AccountMessages.Text(
                    reply.Failure, reply.BanUntil, reply.BanReason));
            }
            else
            {
                TitleState.OnConnectAbandoned();
            }
            RefreshAccountView();
        }

        void BuildLobbyViews()
        {
            // The lobby and room views are built once and kept for the controller's life.
            if (Lobby != null)
            {
                return;
            }
            LobbyState = new LobbyModel();
            Lobby = new LobbyView();
            Lobby.RefreshClicked += RequestRoomList;
            Lobby.FilterChanged += v => { LobbyState.SetFilter(v); BindLobby(); };
            Lobby.RowClicked += (code, action) => PressRow(code, action);
            Lobby.JoinCodeClicked += (code, spectator) => PressJoinCode(code, spectator);
            Lobby.BlocksSource = () => _accounts?.Blocks;
            Lobby.ReportOwnerClicked += (id, nick) => _screens?.OpenReport(id, nick);
            Lobby.BlockOwnerClicked += ChangeBlock;
            Lobby.CreateClicked += (name, isPublic) => PressCreate(name, isPublic);
            if (_screens != null)
            {
                // With accounts, the nickname button opens the account panel.
                Lobby.ChangeButton.text = Loc.T("account.panel.open");
                Lobby.ChangeNicknameClicked += _screens.OpenPanel;
            }
            else
            {
                Lobby.ChangeNicknameClicked += () => ReturnToTitle(null);
            }
            Lobby.GearClicked += OpenSettings;
            Lobby.ShopBar.OpenRequested += OnShopRequested;
            Lobby.QuitClicked += QuitGame;
            Lobby.CodeEdited += code =>
            {
                LobbyState.SetCode(code);
                if (LobbyState.Message != null)
                {
                    LobbyState.SetMessage(null);
                    BindLobby();
                }
            };
            WireMatchmaking(Lobby.Matchmaking);
            Lobby.TrainingClicked += () => OpenTraining(fromLobby: true);
            Lobby.RoomNameEdited += name => LobbyState.SetCreateName(name);
            Lobby.VisibilityChosen += v => { LobbyState.CreatePublic = v; BindLobby(); };
            uiRoot.MenuRoot.Add(Lobby.Root);

            RoomArt.Register(roomSprites);
            RoomView = new RoomScreenView();
            Room = new RoomScreenController(RoomView, () => FrontendSession.Client)
            {
                OpenSettings = OpenSettings,
                LeaveConfirmed = PressLeave,
                Blocks = () => _accounts?.Blocks,
                ReportRequested = (id, nick) => _screens?.OpenReport(id, nick),
                ProfileRequested = id => { if (_screens != null) { Observe(_screens.OpenProfileAsync(id)); } },
                BlockRequested = ChangeBlock,
            };
            RoomView.ShopBar.OpenRequested += OnShopRequested;
            RoomView.LoadoutChangeClicked += () =>
            {
                // Open the wardrobe on the room's current class.
                _screens.ShopCtl.WardrobeClass = Room?.State?.ViewerClassId ?? "";
                OnShopRequested(ShopEntry.Wardrobe);
            };
            uiRoot.MenuRoot.Add(RoomView.Root);
            NoticeBanner = new ServerNoticeBannerView();
            uiRoot.MenuRoot.Add(NoticeBanner.Root);
        }

        void ShowOnly(FrontendScreen screen)
        {
            CurrentScreen = screen;
            // Practice is a modal over a home screen; it closes when the gate no
            // longer lets it stay on the new screen.
            if (TrainingConfirm != null && TrainingConfirm.Shown
                && !TrainingGate.KeepModal(_trainingFromLobby, screen, CanUseTitleActions))
            {
                TrainingConfirm.Close();
            }
            Title.Root.style.display = screen == FrontendScreen.Title ? DisplayStyle.Flex : DisplayStyle.None;
            if (Lobby != null)
            {
                Lobby.Root.style.display = screen == FrontendScreen.Lobby ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (RoomView != null)
            {
                RoomView.Root.style.display = screen == FrontendScreen.Room ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The server notice banner is hidden whenever the title shows.
            if (NoticeBanner != null && screen == FrontendScreen.Title)
            {
                NoticeBanner.SetShown(false);
            }
        }

        void ShowLobby(string notice, bool isError)
        {
            LobbyClient client = FrontendSession.Client;
            if (client == null)
            {
                ReturnToTitle(null);
                return;
            }
            BuildLobbyViews();
            LobbyState.Nickname = string.IsNullOrEmpty(client.Nickname)
                ? LocalProfile.Settings.nickname
                : client.Nickname;
            LobbyState.SetMessage(notice, isError);
            if (client.Rooms != null)
            {
                LobbyState.SetRooms(client.Rooms);
            }
            // The list counter and arrival time are reset here so the next frame does not treat
            // the current list as new.
            _listSeen = client.RoomListCount;
            _listArrivedAt = Time.realtimeSinceStartup;
            // Resync sets the tracker to the current state so the screen change is not reported
            // again.
            _flow.Resync(Snapshot(client));

            // Already in a room: go straight to the room screen.
            if (client.Room != null)
            {
                ShowRoom();
                return;
            }

            ShowOnly(FrontendScreen.Lobby);
            RequestRoomList();
            BindLobby();
            RefreshMatchmaking(force: true);
            RefreshTraining();
        }

        /// <summary>Enter the room screen.</summary>
        void ShowRoom()
        {
            BuildLobbyViews();
            if (FrontendSession.Client?.Room == null)
            {
                return;
            }
            Room.Enter();
            ShowOnly(FrontendScreen.Room);
        }

        /// <summary>Leaving waits for the server to agree.</summary>
        public void PressLeave()
        {
            // The tracker is told first so the leave the server confirms is read as chosen, not as
            // a kick.
            _flow.MarkLeaving();
            FrontendSession.Client?.LeaveRoom();
        }

        static LobbySnapshot Snapshot(LobbyClient c)
        {
            return new LobbySnapshot
            {
                TransportDisconnected = c.TransportDisconnected,
                ServerUpdating = HasUpdatingNotice(c),
                HasRoom = c.Room != null,
                RoomStateCount = c.RoomStateCount,
                RoomClosedCount = c.RoomClosedCount,
                LastClosed = c.LastClosed,
                Errors = c.Errors,
            };
        }

        static bool HasUpdatingNotice(LobbyClient c)
        {
            foreach (ValueTuple<ServerNoticeKind, string> notice in c.ServerNotices)
            {
                if (notice.Item1 == ServerNoticeKind.Updating)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>One list request, also the retry after an error notice.</summary>
        public void RequestRoomList()
        {
            FrontendSession.Client?.ListRooms();
            _listRequestedAt = Time.realtimeSinceStartup;
        }

        /// <summary>Join the row's room, as a spectator for Spectate and Watch; a full row does nothing.</summary>
        public void PressRow(string code, RoomRowAction action)
        {
            if (action == RoomRowAction.Full)
            {
                return;
            }
            LobbyState.SetMessage(null);
            FrontendSession.Client?.JoinRoom(code, action == RoomRowAction.Spectate || action == RoomRowAction.Watch);
        }

        /// <summary>The custom-code path: an invalid code never sends a request.</summary>
        public void PressJoinCode(string code, bool asSpectator)
        {
            string normalized = CodeEntryModel.Normalize(code);
            // Codes are normalized before the check and the normalized code is the one sent.
            if (!CodeEntryModel.CanSubmit(normalized))
            {
                return;
            }
            LobbyState.SetMessage(null);
            FrontendSession.Client?.JoinRoom(normalized, asSpectator);
        }

        /// <summary>Create a room under the typed name; an unusable name shows the lobby error instead of sending.</summary>
        public void PressCreate(string name, bool isPublic)
        {
            LobbyState.SetCreateName(name);
            // The typed name is stored first so the check and the resolved name use it.
            if (!LobbyState.CanCreate)
            {
                LobbyState.SetMessage(LobbyMessages.Error(LobbyError.InvalidName), true);
                BindLobby();
                return;
            }
            LobbyState.SetMessage(null);
            FrontendSession.Client?.CreateRoom(LobbyState.CreateNameResolved(), isPublic);
        }

        /// <summary>Opens the practice modal, from the lobby when the lobby is showing.</summary>
        public void PressTraining()
        {
            OpenTraining(fromLobby: CurrentScreen == FrontendScreen.Lobby);
        }

        public void PressConnect()
        {
            OnConnectClicked();
        }

        public TrainingConfirmView TrainingConfirm { get; private set; }
        public TrainingReconnectView Reconnect { get; private set; }

        /// <summary>
        /// Shows, updates or hides the practice reconnect card, and clears the
        /// pending reconnect once the card is hidden.
        /// </summary>
        void RefreshReconnect()
        {
            if (Reconnect == null)
            {
                return;
            }
            ReconnectCardState state = TrainingReconnectModel.Compute(
                TrainingSession.ReconnectPending,
                TitleState.Phase,
                CanUseTitleActions,
                _screens != null && _screens.WaitingShown);
            // A hidden card always clears the pending reconnect, including the case where it was
            // never shown.
            if (state == ReconnectCardState.Hidden)
            {
                TrainingSession.ReconnectPending = false;
            }
            if (state != Reconnect.State)
            {
                // The title's own message is hidden while the failed card shows, so the failure is
                // not shown twice.
                Title.SuppressMessage(state == ReconnectCardState.Failed);
                Reconnect.Apply(state);
                if (state != ReconnectCardState.Hidden)
                {
                    Reconnect.Root.BringToFront();
                }
            }
        }

        /// <summary>While set, the practice modal is not closed by the per-frame gate check.</summary>
        public bool CaptureKeepTrainingModal { get; set; }

        (bool ok, string reason) TrainingGateNow(bool fromLobby) =>
            !fromLobby
                ? TrainingGate.Compute(CanUseTitleActions, true, false, false, false, false)
                : TrainingGateFromLobby();

        (bool ok, string reason) TrainingGateFromLobby()
        {
            LobbyClient c = FrontendSession.Client;
            if (c == null)
            {
                return TrainingGate.Compute(CanUseTitleActions, false, false, false, false, false);
            }
            return TrainingGate.Compute(
                CanUseTitleActions,
                c.IsWelcomed && !c.TransportDisconnected,
                c.Room != null,
                c.Party != null && c.Party.Code.Length > 0,
                c.Queue?.State is QueueState q && q != QueueState.Idle,
                c.RequestSettling || c.Found != null || _pendingGate != null || FrontendSession.PendingMatch != null);
        }

        /// <summary>Pushes the practice button's enabled state and reason to the lobby.</summary>
        void RefreshTraining()
        {
            if (Lobby == null) return;
            (bool ok, string reason) = TrainingGateNow(fromLobby: true);
            Lobby.SetTraining(ok, reason);
        }

        void OpenTraining(bool fromLobby)
        {
            if (!TrainingGateNow(fromLobby).ok) return;
            _trainingFromLobby = fromLobby;
            TrainingConfirm.Open(LocalProfile.Settings.lastPlayedClassId, LocalProfile.Settings);
            TrainingConfirm.Root.BringToFront();
        }

        void OnTrainingEnter(string classId, CharacterSex sex)
        {
            (bool ok, string reason) = TrainingGateNow(_trainingFromLobby);
            // The gate is checked again on Enter, since the state may have changed while the modal
            // was open.
            if (!ok)
            {
                TrainingConfirm.SetBlocked(reason);
                return;
            }
            TrainingConfirm.Close();
            TrainingSession.Enter(classId, sex, _trainingFromLobby);
        }

        void OnConnectClicked()
        {
            // Connect does nothing while sign-in or a locking update forbids play.
            if (!CanUseTitleActions)
            {
                return;
            }
            _updates?.ClearTransient();
            _showFieldErrors = true;
            TitleState.Nickname = Title.NicknameField.value;
            TitleState.TestCode = Title.TestCodeField.value;

            string address = Title.AddressField.value;
            TypedAddress decision = ServerAddress.Decide(address, _server);
            if (decision == TypedAddress.Invalid)
            {
                // Never guess: name the mistake and keep every field as typed.
                UiSound.Play(UiSoundEvent.Error);
                Title.SetAdvancedShown(true);
                Title.SetServerLine(Loc.T("title.addressInvalid"));
                return;
            }
            // A changed valid address is saved before connecting so the connect uses it.
            if (decision == TypedAddress.Save)
            {
                OnAddressSaved(address);
            }

            if (!TitleState.BeginConnect())
            {
                UiSound.Play(UiSoundEvent.Error);
                Title.Bind(TitleState, showFieldErrors: true);
                return;
            }
            Title.Bind(TitleState, showFieldErrors: true);

            // Only one connect runs at a time; a new one stops the previous attempt.
            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
            }
            _connectRoutine = StartCoroutine(ConnectRoutine());
        }

        /// <summary>
        /// After returning from a match, wait a second and release the assets the
        /// match left behind.
        /// </summary>
        static IEnumerator UnloadMatchLeftovers()
        {
            // The one-second wait lets the returning scene settle before unused assets are
            // released.
            yield return new WaitForSecondsRealtime(1f);
            yield return Resources.UnloadUnusedAssets();
        }

        IEnumerator ConnectRoutine()
        {
            // Load the design data first; its hash is sent with the hello.
            var files = new Dictionary<string, string>();
            string loadError = null;
            foreach (string name in IdCatalogue.DesignFileNames(ArenaSelection.DesignDataRelativePath(ArenaId.WardensCross)))
            {
                yield return DesignDataService.LoadText(
                    "design/" + name, text => files[name] = text, e => loadError = e);
                // The first failed file stops loading; the rest are not read.
                if (loadError != null)
                {
                    break;
                }
            }
            if (loadError != null)
            {
                UnityEngine.Debug.LogError("FrontendController: " + loadError);
                TitleState.OnUnreachable();
                UiSound.Play(UiSoundEvent.Error);
                Title.Bind(TitleState, showFieldErrors: true);
                yield break;
            }
            string designHash = IdCatalogue.FromDesignFiles(files).DesignHash;

            // With accounts, fetch a game token and the equipped loadout first; a
            // rejected token gets one retry with a fresh one.
            int attempts = _accounts == null ? 1 : 2;
            string nickname = "";
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                byte[] gameToken = null;
                string[] loadout = null;
                if (_accounts != null)
                {
                    Task<AccountReply> tokenTask = _accounts.GameTokenAsync();
                    while (!tokenTask.IsCompleted)
                    {
                        yield return null;
                    }
                    // A faulted token task is treated as the service being down.
                    AccountReply reply = tokenTask.IsFaulted
                        ? AccountReply.Fail(AccountFailure.ServiceDown)
                        : tokenTask.Result;
                    if (!reply.Ok)
                    {
                        OnAccountRefusal(reply);
                        yield break;
                    }
                    gameToken = reply.GameToken;
                    // Use the loaded shop's inventory when fresh, otherwise fetch it.
                    ShopFlow fromShop = _screens?.Shop;
                    InventoryData flowed = fromShop != null && !fromShop.Stale
                        ? fromShop.Inventory
                        : null;
                    string[] shopLoadout = flowed?.Equipped.ToArray();
                    if (shopLoadout == null)
                    {
                        Task<AccountReply> inventoryTask = _accounts.InventoryAsync();
                        while (!inventoryTask.IsCompleted)
                        {
                            yield return null;
                        }
                        // A failed inventory fetch connects with an empty loadout instead of
                        // failing the connect.
                        shopLoadout = inventoryTask.IsFaulted || !inventoryTask.Result.Ok
                            ? new string[0]
                            : inventoryTask.Result.Inventory.Equipped.ToArray();
                    }
                    loadout = shopLoadout;
                }

                // Tearing down first clears any earlier attempt's client and resets
                // ConnectedLoadout, which is then set to this attempt's loadout before the new
                // client exists.
                TearDownConnection();
                ConnectedLoadout = loadout ?? new string[0];
                nickname = TitleState.Nickname.Trim();
                // TryNormalize writes its out value over nickname whatever it returns, so the trimmed
                // nickname is replaced by its normalized form.
                Zalrotro.Server.Net.Protocol.NicknameRules.TryNormalize(nickname, out nickname);
                _transport = new LiteNetLibClientTransport(_server.Host, _server.Port);
                _client = new LobbyClient(_transport, nickname, TitleState.TestCode.Trim(),
                    ClientKeys.ToBytes(LocalProfile.Settings.clientKey), designHash)
                {
                    Log = message => UnityEngine.Debug.Log(TokenRedactor.Mask(message)),
                    GameToken = gameToken,
                    ClientBuildId = ClosedTestConfig.RunningBuildId(),
                };
                _client.ProtocolVersionOverride = ProtocolOverrideFromArgs();
                Subscribe(_client);
                _client.Connect();
                _connectStarted = Time.realtimeSinceStartup;

                bool retryWithFreshChallenge = false;
                while (true)
                {
                    _client.PollEvents();
                    if (_client.IsWelcomed)
                    {
                        OnWelcomed(nickname);
                        yield break;
                    }
                    if (_client.WasRejected)
                    {
                        HelloRejectReason reason = _client.RejectReason ?? HelloRejectReason.MalformedHandshake;
                        // Only TokenInvalid earns a second attempt, and only with accounts on
                        // (attempts is 2 then); every other reject, or a second token reject, ends
                        // the routine.
                        if (reason == HelloRejectReason.TokenInvalid && attempt + 1 < attempts)
                        {
                            // One retry with a fresh game token.
                            retryWithFreshChallenge = true;
                            break;
                        }
                        if (reason == HelloRejectReason.ServerUpdating
                            || reason == HelloRejectReason.AuthStateStale)
                        {
                            // Server locked: drop the transport and show the
                            // waiting screen, which reconnects later.
                            if (_screens != null)
                            {
                                TearDownConnection();
                                TitleState.OnConnectAbandoned();
                                Title.Bind(TitleState);
                                _screens.BeginWaiting(
                                    OnConnectClicked,
                                    reason == HelloRejectReason.AuthStateStale);
                                yield break;
                            }
                        }
                        if (reason == HelloRejectReason.UnknownPlayerOrBadToken && _accounts != null)
                        {
                            // Fire-and-forget local sign-out.
                            _accounts.LogoutAsync(everywhere: false);
                        }
                        _screens?.EndWaiting();
                        // The server's link (else the fallback) is read before teardown so the
                        // reject message can still offer the download link.
                        string fallback = string.IsNullOrEmpty(_client.RejectDownloadUrl) ? _downloadFallback : _client.RejectDownloadUrl;
                        TearDownConnection();
                        TitleState.OnRejected(reason, fallback);
                        UiSound.Play(UiSoundEvent.Error);
                        Title.Bind(TitleState, showFieldErrors: true);
                        if (RejectMessages.NeedsUpdate(reason))
                        {
                            _updates?.OnServerMismatch();
                        }
                        yield break;
                    }
                    // Both a dropped transport and a handshake slower than ConnectTimeoutSeconds
                    // (8s after Connect) end the attempt as unreachable; the timer restarts on
                    // each attempt, so a token retry gets its own full 8 seconds.
                    if (_client.TransportDisconnected || Time.realtimeSinceStartup - _connectStarted > ConnectTimeoutSeconds)
                    {
                        _screens?.EndWaiting();
                        TearDownConnection();
                        TitleState.OnUnreachable();
                        UiSound.Play(UiSoundEvent.Error);
                        Title.Bind(TitleState, showFieldErrors: true);
                        yield break;
                    }
                    yield return null;
                }
                // Leaving the inner loop without the retry flag never happens today, since every
                // other exit yields break; the check keeps a plain break from starting another
                // attempt.
                if (!retryWithFreshChallenge)
                {
                    yield break;
                }
            }
        }

        /// <summary>Force a protocol version from the command line.</summary>
        static byte? ProtocolOverrideFromArgs()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            // The loop stops one short so the value after the flag always exists.
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "-uiProtocolVersion" && byte.TryParse(args[i + 1], out byte v))
                {
                    return v;
                }
            }
            return null;
        }

        /// <summary>The welcome arrived: keep the connection and enter the lobby.</summary>
        void OnWelcomed(string nickname)
        {
            // A successful connect ends any pending practice reconnect.
            TrainingSession.ReconnectPending = false;

            // With accounts the nickname comes from the account, so local settings are left
            // untouched.
            if (_accounts == null)
            {
                // Local launches remember nickname/code for the next run.
                SettingsFile s = LocalProfile.Settings;
                s.nickname = nickname;
                s.testCode = TitleState.TestCode.Trim();
                LocalProfile.SaveSettings();
            }
            _screens?.EndWaiting();

            // Begin must run before ShowLobby, which reads FrontendSession.Client and returns to
            // the title when it is null.
            FrontendSession.Begin(_transport, _client, _server);
            _connectedAt = Time.realtimeSinceStartup;
            // Ownership moved to the session; this object only polls.
            _transport = null;
            _client = null;
            TitleState.OnWelcomed();
            Title.Bind(TitleState, showFieldErrors: true);
            // A match can start before the welcome arrives; the gate is then already held and the
            // lobby is skipped.
            if (_pendingGate != null)
            {
                // A match started during the handshake: load the arena now.
                BeginMatch();
                return;
            }
            ShowLobby(null, false);
        }

        /// <summary>Stop any in-flight connect attempt before starting another.</summary>
        void TearDownConnection()
        {
            ConnectedLoadout = new string[0];
            try
            {
                _client?.Disconnect();
            }
            catch (Exception)
            {
            }
            _client = null;
            _transport = null;
        }

        void Update()
        {
            if (_accounts != null && _accountVersionShown != _accounts.Model.Version)
            {
                RefreshAccountView();
            }
            _screens?.Tick();
            if (TrainingConfirm != null && TrainingConfirm.Shown
                && !CaptureKeepTrainingModal && !TrainingGate.KeepModal(_trainingFromLobby, CurrentScreen, CanUseTitleActions))
            {
                TrainingConfirm.Close();
            }
            RefreshShopBars();
            RefreshReconnect();

            if (!FrontendSession.IsActive)
            {
                return;
            }

            LobbyClient c = FrontendSession.Client;
            c.PollEvents();
            // A pending match wins over every screen update: the arena is loaded on the first poll
            // after the start notice.
            if (_pendingGate != null)
            {
                BeginMatch();
                return;
            }
            // The title has no lobby to drive, but the session is still polled above so a match
            // start is not missed.
            if (CurrentScreen == FrontendScreen.Title || Lobby == null)
            {
                return;
            }

            RememberOwnClass(c);
            // The flow tracker compares this snapshot with the last one and reports each
            // transition once.
            LobbyFlowUpdate flow = _flow.Update(Snapshot(c));

            // The server-updating banner shows only while still connected.
            NoticeBanner?.SetShown(flow.ServerUpdating && !flow.Disconnected);

            if (flow.Disconnected)
            {
                UiSound.Play(UiSoundEvent.Error);
                // Account notices replace the generic disconnect message.
                string message = flow.Message;
                // Every notice is checked and the last account notice in the list wins over the
                // generic message.
                foreach (ValueTuple<ServerNoticeKind, string> notice in c.ServerNotices)
                {
                    if (notice.Item1 == ServerNoticeKind.AccountBanned)
                    {
                        message = Loc.T("account.notice.banned");
                    }
                    else if (notice.Item1 == ServerNoticeKind.SessionEnded)
                    {
                        message = Loc.T("account.error.sessionExpired");
                    }
                    else if (notice.Item1 == ServerNoticeKind.LoggedInElsewhere)
                    {
                        message = Loc.T("account.notice.loggedInElsewhere");
                    }
                }
                ReturnToTitle(message);
                return;
            }
            if (flow.EnteredRoom)
            {
                ShowRoom();
            }
            else if (flow.LeftRoom)
            {
                if (flow.MessageIsError && flow.Message != null)
                {
                    UiSound.Play(UiSoundEvent.Error);
                }
                ShowLobby(flow.Message, flow.MessageIsError);
            }
            else
            {
                // Room state is forwarded only while the room screen shows; entering the room
                // rebuilds it through Room.Enter instead.
                if (CurrentScreen == FrontendScreen.Room && flow.RoomChanged && c.Room != null)
                {
                    Room.OnRoomState(c.Room);
                }
                if (flow.Message != null)
                {
                    if (CurrentScreen == FrontendScreen.Room)
                    {
                        Room.OnMessage(flow.Message, flow.MessageIsError);
                    }
                    else
                    {
                        if (flow.MessageIsError)
                        {
                            UiSound.Play(UiSoundEvent.Error);
                        }
                        LobbyState.SetMessage(flow.Message, flow.MessageIsError);
                        BindLobby();
                    }
                }
            }

            if (CurrentScreen == FrontendScreen.Room)
            {
                Room.Poll();
            }
            if (CurrentScreen != FrontendScreen.Lobby)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // A changed list counter means a new list arrived, which also delays the timed refresh
            // since the request time stays put only until the next request.
            if (c.RoomListCount != _listSeen)
            {
                _listSeen = c.RoomListCount;
                _listArrivedAt = now;
                LobbyState.SetRooms(c.Rooms);
                BindLobby();
            }
            else if (now - _listRequestedAt >= RoomListRefreshSeconds)
            {
                RequestRoomList();
            }
            // The connection card and the "updated" age are refreshed twice a second, not every
            // frame.
            if (now - _cardRefreshAt >= 0.5f)
            {
                _cardRefreshAt = now;
                RefreshCard();
            }
            RefreshMatchmaking();
            RefreshTraining();
        }

        void RememberOwnClass(LobbyClient c)
        {
            if (c.Room == null)
            {
                return;
            }
            Own(c, c.Room.TeamA);
            Own(c, c.Room.TeamB);
            Own(c, c.Room.FfaPlayers);
        }

        static void RememberLastPlayed(string classId)
        {
            SettingsFile s = LocalProfile.Settings;
            // Unknown classes and unchanged ones do not touch or save the settings.
            if (s.lastPlayedClassId == classId || Array.IndexOf(RoomScreenModel.ClassOrder, classId) < 0)
            {
                return;
            }
            s.lastPlayedClassId = classId;
            LocalProfile.SaveSettings();
        }

        void Own(LobbyClient c, IEnumerable<RoomMember> team)
        {
            // Every team is scanned, so the last match for this player wins.
            foreach (RoomMember m in team)
            {
                if (m != null && m.PlayerId == c.PlayerId && !string.IsNullOrEmpty(m.ClassId))
                {
                    FrontendSession.LastOwnClass = m.ClassId;
                    FrontendSession.LastOwnSex = m.Sex;
                    RememberLastPlayed(m.ClassId);
                }
            }
        }

        // ===================================================================== matchmaking

        void WireMatchmaking(MatchmakingPanel mm)
        {
            mm.FindClicked += () =>
            {
                QueueState? q = FrontendSession.Client?.Queue?.State;
                // The same button toggles: any non-idle queue state leaves, idle or no queue
                // enters.
                if (q is QueueState s && s != QueueState.Idle)
                {
                    FrontendSession.Client.QueueLeave();
                }
                else
                {
                    FrontendSession.Client?.QueueEnter();
                }
            };
            mm.CancelClicked += () => FrontendSession.Client?.QueueLeave();
            Lobby.SearchCancelClicked += () => FrontendSession.Client?.QueueLeave();
            mm.PlayNowClicked += () =>
            {
                LobbyClient c = FrontendSession.Client;
                if (c == null)
                {
                    return;
                }
                // Enter the queue first when not already in it.
                if (c.Queue == null || c.Queue.State == QueueState.Idle)
                {
                    c.QueueEnter();
                }
                c.QueuePlayWithBots();
            };
            mm.CopyCodeClicked += CopyPartyCode;
            mm.JoinPartyClicked += code => { if (code.Length > 0) { FrontendSession.Client?.PartyJoin(code); } };
            mm.LeavePartyClicked += () => FrontendSession.Client?.PartyLeave();
            mm.KickClicked += id => FrontendSession.Client?.PartyKick(id);
            mm.AcceptClicked += () => FrontendSession.Client?.AnswerMatch(true);
            mm.DeclineClicked += () => FrontendSession.Client?.AnswerMatch(false);
        }

        /// <summary>Create a party first when solo, copying only after the server confirms it.</summary>
        void CopyPartyCode()
        {
            LobbyClient c = FrontendSession.Client;
            if (c == null)
            {
                return;
            }
            if (c.Party != null)
            {
                GUIUtility.systemCopyBuffer = c.Party.Code;
                Lobby.Matchmaking.ShowCopied();
                return;
            }
            // While queued no party is created, so the copy does nothing; the code is copied later
            // in RefreshMatchmaking once the party exists.
            if (c.Queue == null || c.Queue.State == QueueState.Idle)
            {
                _copyAfterCreate = true;
                c.PartyCreate();
            }
        }

        /// <summary>Rebind the matchmaking panel when the queue version changes, and tick the search and match-found timers.</summary>
        void RefreshMatchmaking(bool force = false)
        {
            LobbyClient c = FrontendSession.Client;
            if (c == null || Lobby == null)
            {
                return;
            }
            MatchmakingPanel mm = Lobby.Matchmaking;
            float now = Time.realtimeSinceStartup;

            if (force || _mmVersion != c.QueueVersion)
            {
                _mmVersion = c.QueueVersion;
                MatchmakingState state = MatchmakingState.Compute(
                    c.Queue, c.Party, c.PlayerId, !c.TransportDisconnected,
                    LobbyState.Nickname, FrontendSession.LastOwnClass, FrontendSession.LastOwnSex);
                // The search start is set once when searching begins and kept across queue
                // updates, so the timer does not restart on every version change.
                if (state.Searching && _mmSearchStart < 0f)
                {
                    _mmSearchStart = now;
                }
                else if (!state.Searching)
                {
                    _mmSearchStart = -1f;
                }
                mm.Bind(state);
                Lobby.SetMatchmaking(state);
                if (_copyAfterCreate && c.Party != null)
                {
                    _copyAfterCreate = false;
                    GUIUtility.systemCopyBuffer = c.Party.Code;
                    mm.ShowCopied();
                }
                // The found timer restarts only when a different Found object arrives; the same
                // one keeps its start time.
                _mmFoundAt = MatchFoundTimer.StartFor(_mmFoundVersionShown, c.Found, _mmFoundAt, now);
                _mmFoundVersionShown = c.Found;
            }

            if (_mmSearchStart >= 0f)
            {
                // Elapsed search time is shown in whole seconds, e.g. 12.7s since the start shows
                // 12.
                int searched = Mathf.FloorToInt(now - _mmSearchStart);
                mm.SetElapsed(searched);
                Lobby.SetSearchElapsed(searched);
            }
            // Remaining accept time rounds up, so with a 10s timeout and 9.2s gone the panel shows
            // 1 until it reaches zero.
            mm.ShowFound(c.Found, c.FoundAnswered,
                c.Found == null ? 0 : Mathf.CeilToInt(c.Found.TimeoutSeconds - (now - _mmFoundAt)));
        }

        void BindLobby()
        {
            if (Lobby == null)
            {
                return;
            }
            Lobby.SelfPublicId = _accounts?.Model.Account?.PublicId ?? "";
            Lobby.Bind(LobbyState);
            RefreshCard();
        }

        void RefreshCard()
        {
            LobbyClient c = FrontendSession.Client;
            Lobby.SetConnection(c != null && !c.TransportDisconnected, FrontendSession.PingMs,
                settled: Time.realtimeSinceStartup - _connectedAt > 3f);
            Lobby.SetUpdated(LobbyModel.UpdatedText(Time.realtimeSinceStartup - _listArrivedAt));
        }

        /// <summary>Return to the title, carrying an optional notice (a disconnect message).</summary>
        void ReturnToTitle(string message)
        {
            // A return must never leave a practice reconnect pending.
            TrainingSession.ReconnectPending = false;
            FrontendSession.End();
            SettingsFile settings = LocalProfile.Settings;
            // A fresh title model drops any connect state; the fields come from saved settings.
            TitleState = new TitleModel
            {
                Nickname = settings.nickname,
                TestCode = settings.testCode,
                AccountMode = _accounts != null,
            };
            if (message != null)
            {
                TitleState.OnDisconnected(message);
            }
            // The lobby's tab is reset so a later lobby opens on it.
            Lobby?.ShowTab(true);
            Title.SetFields(TitleState.Nickname, TitleState.TestCode, _server.ToString());
            Title.Bind(TitleState);
            ShowOnly(FrontendScreen.Title);
        }

        void OnDestroy()
        {
            if (_connectRoutine != null)
            {
                StopCoroutine(_connectRoutine);
            }
            // Unsubscribing keeps a live session client from calling a destroyed controller.
            if (_subscribedTo != null)
            {
                _subscribedTo.MatchStarting -= OnMatchStarting;
            }
            _subscribedTo = null;
            // A gate held but never handed to the arena is disposed with the controller.
            _pendingGate?.Dispose();
            _pendingGate = null;
        }

        void Subscribe(LobbyClient client)
        {
            // Only one client is subscribed at a time; the old one is detached first.
            if (_subscribedTo != null)
            {
                _subscribedTo.MatchStarting -= OnMatchStarting;
            }
            _subscribedTo = client;
            if (client != null)
            {
                client.MatchStarting += OnMatchStarting;
            }
        }

        /// <summary>
        /// A match is starting: hold the live transport behind a gate and remember
        /// the arena, to be loaded on the next poll.
        /// </summary>
        void OnMatchStarting(string arenaId)
        {
            // During the handshake the controller still owns the transport; after the welcome it
            // belongs to the session, so either may carry a match start.
            LiteNetLibClientTransport transport = _transport ?? FrontendSession.Transport;
            if (transport == null)
            {
                return;
            }
            // A second start notice replaces the held gate, disposing the first so only one gated
            // transport is ever held.
            _pendingGate?.Dispose();
            _pendingGate = new GatedClientTransport(transport);
            _pendingArena = arenaId;
            // The shop is locked as soon as a match is pending, ahead of the next RefreshShopBars.
            _screens?.ShopCtl.SetContext(false);
        }

        /// <summary>Load the arena the host chose, over the held, gated connection.</summary>
        void BeginMatch()
        {
            // The pending fields are cleared before any check, so a failed or unknown arena is
            // never retried on the next frame.
            GatedClientTransport gate = _pendingGate;
            string arenaId = _pendingArena;
            _pendingGate = null;
            _pendingArena = null;
            LobbyClient client = FrontendSession.Client;
            if (gate == null || client == null)
            {
                return;
            }
            // The arena id goes through the same parser as the command line, so both accept the
            // same spellings.
            if (!ArenaSelection.TryResolveFromArgs(new[] { "--arena=" + arenaId }, out ArenaId id))
            {
                // An unknown arena fails loudly instead of falling back to a default.
                UnityEngine.Debug.LogError(
                    "FrontendController: the host chose an unknown arena \"" + arenaId + "\".");
                // With an unknown arena the gate is disposed here; on success it moves into the
                // handover and the arena scene owns it.
                gate.Dispose();
                return;
            }

            FrontendSession.PendingMatch = new HostedMatchHandover
            {
                Gate = gate,
                ArenaId = arenaId,
                PlayerId = client.PlayerId,
                RoomStateCountAtStart = client.RoomStateCount,
                RoomClosedCountAtStart = client.RoomClosedCount,
            };
            FrontendSession.InHostedMatch = true;
            ArenaSelection.Current = id;
            UnityEngine.Debug.Log(
                "FrontendController: match starting on " + arenaId + " (player " + client.PlayerId
                + "), loading the arena over the lobby connection.");
            SceneManager.LoadScene(ArenaSelection.ScenePath(id));
        }

        void OnFieldsEdited()
        {
            TitleState.Nickname = Title.NicknameField.value;
            TitleState.TestCode = Title.TestCodeField.value;
            TitleState.OnEdited();
            _updates?.ClearTransient();
            Title.Bind(TitleState, showFieldErrors: _showFieldErrors);
        }

        /// <summary>
        /// The server line for a typed address: the saved address when blank, the
        /// parsed one when valid, and null when the text does not parse.
        /// </summary>
        public static string LiveServerLine(string raw, ServerAddress saved)
        {
            // A blank typed address keeps the saved one; only text that does not parse returns
            // null.
            if (!string.IsNullOrWhiteSpace(raw) && !ServerAddress.TryParse(raw, out saved))
            {
                return null;
            }
            return Loc.T("title.serverLine", ("address", saved.ToString()));
        }

        void OnAddressEdited(string raw)
        {
            string line = LiveServerLine(raw, _server);
            if (line != null)
            {
                Title.SetServerLine(line);
            }
        }

        void OnAddressSaved(string raw)
        {
            // Clearing the address falls back to the command line and config values.
            if (string.IsNullOrWhiteSpace(raw))
            {
                LocalProfile.Settings.serverAddress = "";
                LocalProfile.SaveSettings();
                _server = ServerAddressResolver.Resolve(
                    System.Environment.GetCommandLineArgs(), "",
                    config != null ? config.Resolved().Item1 : "");
            }
            else if (ServerAddress.TryParse(raw, out ServerAddress parsed))
            {
                LocalProfile.Settings.serverAddress = parsed.ToString();
                LocalProfile.SaveSettings();
                _server = parsed;
            }
            else
            {
                // A typed-but-invalid address keeps the field open and names the mistake.
                Title.SetAdvancedShown(true);
                Title.SetServerLine(Loc.T("title.addressInvalid"));
                return;
            }
            Title.SetFields(TitleState.Nickname, TitleState.TestCode, _server.ToString());
            Title.SetServerLine(Loc.T("title.serverLine", ("address", _server.ToString())));
            Title.SetAdvancedShown(false);
        }

        /// <summary>The frontend's Quit.</summary>
        static void QuitGame() => AppQuit.Now();
    }
}
