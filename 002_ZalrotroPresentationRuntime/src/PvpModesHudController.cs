/*
 * Each frame this reads the latest score and match-end messages from the runner's network session,
 * passes them through the static models, and binds the resulting state structs to the top bar,
 * respawn overlay and scoreboard views. Start builds those views and the report modal on the UI
 * root's layers, and routes scoreboard report and block clicks to the modal and the account
 * client. Without a ready networked runner, or in Standard mode, Hide resets the views.
 * Spawn-protected entities get pulsing sprite rings drawn from a pool, and PvpRank supplies the
 * shared ordering and rank rule.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Match;
using UnityEngine;
using UnityEngine.UIElements;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>The PvP-modes view (READ-ONLY projection of MatchScore / MatchEnd):
    /// the Last Kill Wins top bar, the death overlay with the server countdown,
    /// the spawn-protection shimmer, and the live / final scoreboard. In Arena
    /// mode every view hides.</summary>
    public sealed class PvpModesHudController : MonoBehaviour
    {
        /// <summary>
        /// Used whenever the config or its mode rules are missing, or the configured target is zero
        /// or negative.
        /// </summary>
        public const int DefaultKillTarget = 20;

        /// <summary>The scoreboard key: Tab unless the player rebinds it.</summary>
        public static KeyCode ScoreboardKey => LocalProfile.KeyFor(LocalProfile.CurrentClassId, "scoreboard", KeyCode.Tab);

        /// <summary>Assigned by the editor scene-builder script.</summary>
        [Tooltip("Assigned by the editor scene-builder script.")]
        public SimulationRunner simulationRunner;
        [Tooltip("Assigned by the editor scene-builder script.")]
        public ClosedTestUiRoot uiRoot;
        /// <summary>Assigned by the editor scene-builder script. Source of the
        /// viewer's team.</summary>
        [Tooltip("Assigned by the editor scene-builder script. Source of the viewer's team.")]
        public ClosedTestHudController hud;
        /// <summary>Assigned by the editor scene-builder script. Optional:
        /// the scoreboard key is ignored while typing a chat line.</summary>
        [Tooltip("Assigned by the editor scene-builder script. Optional: the scoreboard key is ignored while typing a chat line.")]
        public ChatController chat;

        /// <summary>Requests the report modal for a scoreboard row's clicked victim.</summary>
        public Action<string, string> ReportRequested;

        /// <summary>
        /// The views are created only in Start, so they stay null when Start bails out; Update
        /// relies on Bar being null to do nothing.
        /// </summary>
        public FfaTopBarView Bar { get; private set; }
        public RespawnOverlayView Respawn { get; private set; }
        public ScoreboardView Board { get; private set; }
        /// <summary>
        /// When true, the live board shows without the key being held, though a final board still
        /// takes precedence.
        /// </summary>
        public bool ForceScoreboard { get; set; }
        /// <summary>
        /// Exposes the list that Update refills every frame, so callers see only the current
        /// frame's protected entities.
        /// </summary>
        public IReadOnlyList<EntityId> ProtectedEntities => _protected;

        void Start()
        {
            // Falls back to the singleton when the scene builder left the field unassigned.
            if (uiRoot == null)
            {
                uiRoot = ClosedTestUiRoot.Instance;
            }
            // Without both layers the component disables itself, so Update and the shimmer pool
            // never run.
            if (uiRoot == null || uiRoot.HudRoot == null || uiRoot.OverlayRoot == null)
            {
                Debug.LogWarning("PvpModesHudController: no ClosedTestUiRoot in the scene, the mode HUD stays empty.");
                enabled = false;
                return;
            }
            Bar = new FfaTopBarView();
            Respawn = new RespawnOverlayView();
            Board = new ScoreboardView();
            uiRoot.HudRoot.Add(Bar.Root);
            uiRoot.HudRoot.Add(Respawn.Root);
            uiRoot.OverlayRoot.Add(Board.Root);
            // The modal asks through a lambda rather than capturing the current provider, so a
            // later reassignment of ClientProvider is still honoured.
            Report = new MatchReportModal { ClientProvider = () => ClientProvider?.Invoke() };
            uiRoot.MenuRoot.Add(Report.Root);
            // The board's handler invokes ReportRequested at click time, so reassigning this
            // delegate later reroutes scoreboard report clicks.
            ReportRequested = Report.Open;
            Board.ReportClicked += (id, nick) => ReportRequested?.Invoke(id, nick);
            Board.BlockClicked += OnBlockClicked;
        }

        public MatchReportModal Report { get; private set; }

        /// <summary>True after a block or unblock request the server refused.</summary>
        public bool BlockFailed { get; private set; }

        /// <summary>
        /// The task is discarded: the click handler does not wait, and the outcome only shows up
        /// through BlockFailed.
        /// </summary>
        void OnBlockClicked(string publicId, string nickname, bool block) => _ = ChangeBlockAsync(publicId, nickname, block);

        async Task ChangeBlockAsync(string publicId, string nickname, bool block)
        {
            AccountClient client = ClientProvider?.Invoke();
            if (client == null)
            {
                // With no client, nothing is sent and BlockFailed keeps its previous value.
                return;
            }
            AccountReply result = block
                ? await client.BlockAsync(publicId, nickname)
                : await client.UnblockAsync(publicId);
            // Each completed request overwrites the flag, so it reflects only the most recent
            // reply.
            BlockFailed = !result.Ok;
        }

        void Update()
        {
            if (Bar == null)
            {
                return;
            }
            // Score and end messages are read only from a ready, networked runner; otherwise net
            // stays null and everything hides below.
            NetworkSession net = simulationRunner != null && simulationRunner.IsReady && simulationRunner.IsNetworked
                ? simulationRunner.Network
                : null;
            MatchScoreMessage score = net?.Score;
            MatchEndMessage end = net?.MatchEnd;
            if (net == null || score == null || score.Mode == MatchMode.Standard)
            {
                Hide();
                return;
            }
            int self = simulationRunner.NetworkPlayerId;
            IReadOnlyList<MatchRosterEntry> roster = simulationRunner.Roster;
            // A non-positive reported rate falls back to 20 Hz, so at that rate 30 ticks left
            // shows as 2 seconds.
            double rate = net.ServerTickRateHz > 0 ? net.ServerTickRateHz : 20;
            long tick = net.LastAppliedTick;
            int killTarget = simulationRunner.Config != null && simulationRunner.Config.ModeRules != null
                             && simulationRunner.Config.ModeRules.KillTarget > 0
                ? simulationRunner.Config.ModeRules.KillTarget
                : DefaultKillTarget;

            Team? viewerTeam = hud != null ? hud.ViewerTeam : null;
            BarState = FfaTopBarModel.Compute(score, self, killTarget);
            Bar.Bind(BarState);
            // Once the match-end message exists, the respawn overlay is cleared so no countdown
            // covers the results.
            RespawnStateNow = end != null ? RespawnState.None : RespawnOverlayModel.Compute(score, self, tick, rate);
            Respawn.Bind(RespawnStateNow);
            // Refills _protected in place, and UpdateShimmer then draws its rings from that list.
            RespawnOverlayModel.ProtectedEntities(score, roster, tick, _protected);

            // Esc closes the report sheet.
            if (Report != null && MatchReportModal.IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Report.Close();
            }

            // Holding the scoreboard key is ignored while a chat line is being typed or the report
            // sheet is open.
            bool chatTyping = (chat != null && chat.Model != null && chat.Model.IsTyping) || MatchReportModal.IsOpen;
            // Order of precedence: a final board when the match has ended, then the live board
            // when forced or the key is held, otherwise hidden.
            if (end != null)
            {
                BoardState = ScoreboardModel.Final(end, roster, self, viewerTeam, _abbreviationOf, ClientProvider?.Invoke()?.Blocks);
            }
            else if (ForceScoreboard || (!chatTyping && Input.GetKey(ScoreboardKey)))
            {
                BoardState = ScoreboardModel.Live(score, roster, self, viewerTeam, _abbreviationOf, ScoreboardKey.ToString(), ClientProvider?.Invoke()?.Blocks);
            }
            else
            {
                BoardState = ScoreboardState.Hidden;
            }
            BindBoard(BoardState);

            // Set every frame, so the damage numbers come back as soon as the final board stops
            // being visible.
            FloatingDamageNumber.Hidden = HidesFloatingText(BoardState);
            UpdateShimmer();
        }

        internal void BindBoard(in ScoreboardState state)
        {
            AccountClient client = ClientProvider?.Invoke();
            // Recomputed on every bind, so the report button follows sign-in changes without extra
            // wiring.
            Board.ReportEnabled = ReportRequested != null && client != null && client.Model.IsSignedIn;
            Board.Bind(state);
        }

        /// <summary>The match is over: the results scoreboard covers the scene,
        /// so the floating damage numbers are suppressed.</summary>
        public static bool HidesFloatingText(in ScoreboardState board) => board.Visible && board.Final;

        void OnDisable()
        {
            // The suppression flag is shared by all damage numbers, so it is reset here to stop it
            // staying on after this controller stops.
            FloatingDamageNumber.Hidden = false;
            Report?.Teardown();
        }

        void OnDestroy()
        {
            // Detaches every root this controller added, so destroying it leaves nothing behind in
            // the UI layers.
            Report?.Teardown();
            Report?.Root.RemoveFromHierarchy();
            Bar?.Root.RemoveFromHierarchy();
            Respawn?.Root.RemoveFromHierarchy();
            Board?.Root.RemoveFromHierarchy();
        }

        public int ShimmerCount { get; private set; }

        void UpdateShimmer()
        {
            // Counts rings placed this frame; the pool entries from this index on are deactivated
            // afterwards.
            int used = 0;
            if (simulationRunner != null && simulationRunner.IsReady)
            {
                var cam = Camera.main;
                // Oscillates between 0 and 1 about once every 0.9 s, giving a scale from 1.6 to
                // 1.85 and an alpha from 0.38 to 0.68.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 7f);
                for (int i = 0; i < _protected.Count; i++)
                {
                    // Entities with no render position are skipped without using up a ring.
                    if (!simulationRunner.TryGetRenderPosition(_protected[i], out var cell))
                    {
                        continue;
                    }
                    // The pool grows lazily and is never shrunk, and its rings are parented to
                    // this object so they move with it.
                    while (_shimmers.Count <= used)
                    {
                        var go = new GameObject("SpawnProtectionShimmer");
                        go.transform.SetParent(transform, false);
                        var sr = go.AddComponent<SpriteRenderer>();
                        sr.sprite = SoftDiscSprite.GetShared();
                        sr.sortingOrder = 5;
                        _shimmers.Add(sr);
                    }
                    SpriteRenderer ring = _shimmers[used];
                    ring.gameObject.SetActive(true);
                    // The ring sits 0.65 units above the sampled terrain height at the entity's
                    // cell.
                    ring.transform.position = GridWorldMapping.CellPositionToWorld(
                        cell, simulationRunner.SampleTerrainHeight(cell) + 0.65f);
                    if (cam != null)
                    {
                        // Copying the camera's rotation turns the flat sprite to face the viewer.
                        ring.transform.rotation = cam.transform.rotation;
                    }
                    ring.transform.localScale = Vector3.one * (1.6f + 0.25f * pulse);
                    ring.color = new Color(1f, 0.93f, 0.55f, 0.38f + 0.3f * pulse);
                    used++;
                }
            }
            for (int i = used; i < _shimmers.Count; i++)
            {
                if (_shimmers[i] != null)
                {
                    _shimmers[i].gameObject.SetActive(false);
                }
            }
            ShimmerCount = used;
        }

        void Hide()
        {
            // The views are rebound only while something is still shown, which saves rebinding
            // each frame; the protected list and rings are still cleared every time.
            if (BarState.Visible || RespawnStateNow.Waiting || RespawnStateNow.Protected || BoardState.Visible)
            {
                BarState = FfaTopBarState.Hidden;
                RespawnStateNow = RespawnState.None;
                BoardState = ScoreboardState.Hidden;
                Bar.Bind(BarState);
                Respawn.Bind(RespawnStateNow);
                Board.Bind(BoardState);
                FloatingDamageNumber.Hidden = false;
            }
            _protected.Clear();
            UpdateShimmer();
        }

        /// <summary>
        /// Class abbreviations come from localization keys built from the class id.
        /// </summary>
        readonly Func<string, string> _abbreviationOf = classId => Loc.TDyn("class." + classId + ".abbr");
        readonly List<EntityId> _protected = new List<EntityId>();
        public FfaTopBarState BarState { get; private set; } = FfaTopBarState.Hidden;
        public RespawnState RespawnStateNow { get; private set; } = RespawnState.None;
        public ScoreboardState BoardState { get; private set; } = ScoreboardState.Hidden;
        /// <summary>
        /// Defaults to the runtime account client and can be replaced, for example to supply a
        /// different client.
        /// </summary>
        public Func<AccountClient> ClientProvider = () => AccountRuntime.Client;
        readonly List<SpriteRenderer> _shimmers = new List<SpriteRenderer>();
    }

    /// <summary>Shared ranking order: kills descending, then assists descending,
    /// then deaths ascending, then PlayerId.</summary>
    public static class PvpRank
    {
        /// <summary>
        /// Copies the entries and sorts the copy; the final PlayerId tie-break makes the order
        /// fully deterministic.
        /// </summary>
        public static void Sort(IReadOnlyList<MatchScoreEntry> entries, List<MatchScoreEntry> output)
        {
            output.Clear();
            output.AddRange(entries);
            output.Sort((a, b) =>
            {
                int c = b.Kills.CompareTo(a.Kills);
                if (c != 0)
                {
                    return c;
                }
                c = b.Assists.CompareTo(a.Assists);
                if (c != 0)
                {
                    return c;
                }
                c = a.Deaths.CompareTo(b.Deaths);
                return c != 0 ? c : a.PlayerId.CompareTo(b.PlayerId);
            });
        }

        /// <summary>
        /// Gives the player 1 plus the number of others strictly ahead on kills, assists and
        /// deaths, so tied players share a rank and PlayerId is ignored. With kills 5, 5 and 3 and
        /// equal assists and deaths, both five-kill players are rank 1 and the third is rank 3. A
        /// player missing from the entries gets 0.
        /// </summary>
        public static int RankOf(IReadOnlyList<MatchScoreEntry> entries, int playerId)
        {
            MatchScoreEntry? mine = null;
            foreach (MatchScoreEntry entry in entries)
            {
                if (entry.PlayerId == playerId)
                {
                    mine = entry;
                }
            }
            if (mine == null)
            {
                return 0;
            }
            MatchScoreEntry me = mine.Value;
            int rank = 1;
            foreach (MatchScoreEntry entry in entries)
            {
                if (entry.PlayerId == playerId)
                {
                    continue;
                }
                bool ahead = entry.Kills > me.Kills
                             || (entry.Kills == me.Kills && entry.Assists > me.Assists)
                             || (entry.Kills == me.Kills && entry.Assists == me.Assists
                                 && entry.Deaths < me.Deaths);
                if (ahead)
                {
                    rank++;
                }
            }
            return rank;
        }
    }
}
