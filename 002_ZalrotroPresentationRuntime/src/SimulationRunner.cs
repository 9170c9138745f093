using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Zalrotro.Presentation.Runtime.SkillLab;
using Zalrotro.Presentation.Runtime.Vfx;
using Zalrotro.Server.Net.Match;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Simulation;
using Zalrotro.Simulation.Commands;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Events;
using Zalrotro.Simulation.Grid;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// The arena scene's root: loads the design files, then either steps a local
    /// <see cref="World"/> (practice, the sandbox and the skill lab) or drives a
    /// <see cref="NetworkSession"/> (a hosted match handed over by the lobby, or a
    /// <c>--connect=</c> dev launch), and answers every scene query from whichever one runs.
    /// <para>
    /// Offline the world is stepped at <see cref="SimulationConfig.TickDurationSeconds"/> and its
    /// events are drained after every tick. Online the queries read the interpolation buffer and
    /// the due events are drained once per frame.
    /// </para>
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class SimulationRunner : MonoBehaviour, IVfxEventSource, IVfxViewerContext, IRemotePlayerVisualsSource, ISkillLabWorld
    {
        /// <summary>
        /// Set before the arena scene loads (TrainingSession.Enter) so the next runner starts a
        /// practice world; the runner that reads it clears it.
        /// </summary>
        public static bool StartPractice { get; set; }

        /// <summary>The class the practice world plays; kept across loads.</summary>
        public static string PracticeClassId { get; set; }

        /// <summary>The sex the practice character is drawn with.</summary>
        public static CharacterSex PracticeSex { get; set; }

        [Tooltip("Assigned by the editor scene-builder script. On in the Skill Lab scene: the world holds the lab roster (caster, support, ally) instead of one player.")]
        public bool skillLabMode;

        private static readonly IReadOnlyList<MatchRosterEntry> EmptyRoster = new MatchRosterEntry[0];
        private static readonly IReadOnlyDictionary<int, PrepShareEntry> EmptyPrepShares = new Dictionary<int, PrepShareEntry>();

        private bool _networked;
        private HostedMatchHandover _hosted;
        private bool _returning;
        private double _accumulator;
        private WorldState _previousState;
        private Team? _viewerTeamOverride;
        private UnitRigLookup _rigLookup;

        // The late ground-effect state the session handed over this frame; every consumer reads
        // the same lists during the frame (see DrainLateGroundEffectArrivals).
        private IReadOnlyList<(GroundEffectSpawnedEvent Event, double ElapsedSeconds)> _lateArrivals
            = Array.Empty<(GroundEffectSpawnedEvent, double)>();
        private IReadOnlyList<(int GroundEffectId, IReadOnlyList<Cell> Cells)> _lateErasedCellSeeds
            = Array.Empty<(int, IReadOnlyList<Cell>)>();
        private IReadOnlyList<int> _lateRemovals = Array.Empty<int>();
        private IReadOnlyList<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)> _lateHitCountSeeds
            = Array.Empty<(EntityId, int, int, int)>();

        /// <summary>True once the design data is loaded and the world or the session exists.</summary>
        public bool IsReady { get; private set; }

        /// <summary>True when the scene shows a server match instead of a local world.</summary>
        public bool IsNetworked => _networked;

        /// <summary>The local world; null online.</summary>
        public World Sim { get; private set; }

        /// <summary>The server session; null offline.</summary>
        public NetworkSession Network { get; private set; }

        public ArenaId ArenaId { get; private set; }
        public ArenaLayout Arena { get; private set; }
        public SimulationConfig Config { get; private set; }
        public IReadOnlyDictionary<string, SkillDefinition> Skills { get; private set; }
        public IReadOnlyDictionary<string, ClassDefinition> Classes { get; private set; }
        public TerrainHeightField Terrain { get; private set; }

        /// <summary>The offline player's resolved stats (its class's first preset build); null online.</summary>
        public ArchetypeStats PlayerStats { get; private set; }

        /// <summary>The class the offline player plays, or null online or when it is not a known class.</summary>
        public string OfflineClassId { get; private set; }

        /// <summary>The sex the offline character is drawn with.</summary>
        public CharacterSex OfflineSex => PracticeSex;

        /// <summary>True for a world started from the practice entry (TrainingSession).</summary>
        public bool IsPracticeWorld { get; private set; }

        /// <summary>Raised once when a practice world becomes ready.</summary>
        public event Action PracticeWorldReady;

        /// <summary>Raised with the new class id after the offline player's class changed.</summary>
        public event Action<string> OfflineClassChanged;

        /// <summary>Each drain, filtered for what this viewer may see.</summary>
        public event Action<IReadOnlyList<ISimEvent>> EventsDrained;

        /// <summary>Each drain, unfiltered.</summary>
        public event Action<IReadOnlyList<ISimEvent>> RawEventsDrained;

        /// <summary>
        /// The local player's entity: entity 1 offline, the server-assigned entity online (default
        /// until the server assigns one).
        /// </summary>
        public EntityId LocalEntityId
        {
            get
            {
                if (_networked)
                {
                    return Network != null && Network.AssignedEntityId.HasValue ? Network.AssignedEntityId.Value : default;
                }
                return World.PlayerEntityId;
            }
        }

        /// <summary>The lobby player id of this connection; 0 offline.</summary>
        public int NetworkPlayerId => Network != null ? Network.LocalPlayerId : 0;

        public HudMode HudMode => HudModeResolver.Resolve(_networked, Network != null ? Network.Role : ViewerRole.Player);

        public bool CanIssueCommands => HudModeResolver.CanIssueCommands(HudMode);

        public bool IsSpectatorViewer => HudMode == HudMode.Spectator;

        /// <summary>
        /// The team the viewer sees from: the Skill Lab's chosen side when set; online the signed
        /// team, or the followed entity's; offline the local entity's.
        /// </summary>
        public Team ViewerTeam
        {
            get
            {
                if (_viewerTeamOverride.HasValue)
                {
                    return _viewerTeamOverride.Value;
                }
                if (_networked)
                {
                    if (Network == null)
                    {
                        return default;
                    }
                    Team? followedTeam = null;
                    if (Network.FollowedEntityId.HasValue && TryGetEntitySnapshot(Network.FollowedEntityId.Value, out EntitySnapshot followed))
                    {
                        followedTeam = followed.Team;
                    }
                    return HudModeResolver.ResolveTeam(true, Network.Role, Network.Team, followedTeam);
                }
                return TryGetEntitySnapshot(LocalEntityId, out EntitySnapshot local) ? local.Team : Team.A;
            }
        }

        public IVfxViewerContext ViewerContext => this;

        bool IVfxViewerContext.IsSpectator => IsSpectatorViewer;

        public IReadOnlyList<MatchRosterEntry> Roster => Network != null ? Network.Roster : EmptyRoster;

        public ReadyStateMessage ReadyState => Network != null ? Network.ReadyState : null;

        public IReadOnlyDictionary<int, PrepShareEntry> PrepShares => Network != null ? Network.PrepShares : EmptyPrepShares;

        /// <summary>The current state: the world's offline, the buffer's render tick online.</summary>
        public WorldState State
        {
            get
            {
                if (Network != null)
                {
                    return Network.Buffer.RenderState();
                }
                return Sim != null ? Sim.State : null;
            }
        }

        public IEnumerable<EntitySnapshot> AllEntities
        {
            get
            {
                if (Network != null)
                {
                    return Network.Buffer.AllRenderEntities();
                }
                return Sim != null ? Sim.State.Entities : (IEnumerable<EntitySnapshot>)Array.Empty<EntitySnapshot>();
            }
        }

        double ISkillLabWorld.TickSeconds => Config.TickDurationSeconds;

        private IEnumerator Start()
        {
            ArenaId = ResolveArenaId(SceneManager.GetActiveScene().path);

            // A hosted handover wins over everything; the practice flag is consumed either way.
            _hosted = FrontendSession.PendingMatch;
            bool practice = StartPractice;
            StartPractice = false;
            NetworkedSessionOptions options = null;
            if (_hosted != null)
            {
                // The scene owns the handed-over gate from here on.
                FrontendSession.PendingMatch = null;
                _networked = true;
            }
            else if (!practice && !skillLabMode && NetworkedSessionOptions.TryParseFromLaunchArgs(out options))
            {
                _networked = true;
            }

            // The catalogue files are the ones the lobby hashed when it connected (the Warden's
            // Cross arena file among them); the arena played is loaded beside them.
            var files = new Dictionary<string, string>();
            string arenaPath = ArenaSelection.DesignDataRelativePath(ArenaId);
            string arenaText = null;
            string loadError = null;
            foreach (string name in IdCatalogue.DesignFileNames(ArenaSelection.DesignDataRelativePath(ArenaId.WardensCross)))
            {
                yield return DesignDataService.LoadText("design/" + name, text => files[name] = text, e => loadError = e);
                if (loadError != null)
                {
                    break;
                }
            }
            if (loadError == null && !files.TryGetValue(arenaPath, out arenaText))
            {
                yield return DesignDataService.LoadText("design/" + arenaPath, text => arenaText = text, e => loadError = e);
            }
            if (loadError != null)
            {
                Debug.LogError("SimulationRunner: " + loadError);
                yield break;
            }

            try
            {
                Config = DesignDataLoader.LoadSimulationConfig(files["formulas.json"], "formulas.json");
                Arena = DesignDataLoader.LoadArenaLayout(arenaText, arenaPath);
                Classes = DesignDataLoader.LoadClasses(files["classes.json"], "classes.json");
                Skills = DesignDataLoader.LoadSkills(files["skills.json"], "skills.json");
                Terrain = ArenaTerrain.CreateHeightField(ArenaId, Arena,
                    DesignDataLoader.LoadArenaPresentationHints(arenaText, arenaPath));

                if (_networked)
                {
                    IdCatalogue catalogue = IdCatalogue.FromDesignFiles(files);
                    Network = _hosted != null
                        ? new NetworkSession(_hosted.Gate, FrontendSession.Transport, _hosted.PlayerId,
                            Config.TickDurationSeconds, NowSeconds, catalogue, Skills)
                        : new NetworkSession(options, Config.TickDurationSeconds, NowSeconds, catalogue, Skills);
                }
                else
                {
                    Sim = CreateWorld(files);
                    _previousState = Sim.State;
                    IsPracticeWorld = practice && !skillLabMode;
                }
            }
            catch (DesignDataException ex)
            {
                Debug.LogError("SimulationRunner: design data failed to load: " + ex.Message);
                yield break;
            }

            BuildFloor();
            IsReady = true;
            if (IsPracticeWorld)
            {
                PracticeWorldReady?.Invoke();
            }
        }

        /// <summary>
        /// The Skill Lab scene counts as the sandbox; every other scene plays the arena in effect
        /// for it (the lobby's or training's choice, a launch flag, or a gallery scene's own).
        /// </summary>
        private static ArenaId ResolveArenaId(string scenePath)
        {
            return ArenaSelection.IsSkillLabScenePath(scenePath)
                ? ArenaSelection.ResolveFromScenePath(scenePath)
                : ArenaSelection.EffectiveFor(scenePath);
        }

        private static double NowSeconds() => Time.realtimeSinceStartupAsDouble;

        /// <summary>
        /// Practice and the sandbox: the player at the arena's spawn with its class's first preset
        /// build, plus the arena's dummies. The Skill Lab: caster, support and ally on team A.
        /// </summary>
        private World CreateWorld(IReadOnlyDictionary<string, string> files)
        {
            (string comboClassId, (string ClassId, Team Team)[] comboUnits) = ComboRosterFor(Environment.GetCommandLineArgs());
            string classId = skillLabMode
                ? SkillLabSession.DefaultCasterClassId
                : comboClassId ?? (!string.IsNullOrEmpty(PracticeClassId) ? PracticeClassId : KeyposeClassResolver.FallbackClassId);
            OfflineClassId = Classes.ContainsKey(classId) ? classId : null;
            PlayerStats = OfflineClassId != null ? StatsOf(OfflineClassId) : ArchetypeStats.Fallback;

            DummyStats dummy = DesignDataLoader.LoadEnemyDummyStats(files["dummy.json"], "dummy.json");
            string statuses = files["statuses.json"];
            FreezeStatusDefinition freeze = DesignDataLoader.LoadFreezeStatus(statuses, "statuses.json");
            ElementTable elements = DesignDataLoader.LoadElementTable(files["elements.json"], "elements.json");
            IReadOnlyDictionary<string, bool> dispellability = DesignDataLoader.LoadStatusDispellability(statuses, "statuses.json");
            IReadOnlyCollection<string> speedBuffs = DesignDataLoader.LoadSpeedBuffStatusIds(statuses, "statuses.json");
            StatusRuleTable statusRules = DesignDataLoader.LoadStatusRules(statuses, "statuses.json");

            World world;
            if (skillLabMode)
            {
                // The support casts the lab's buffs ("halo" first), so it plays the class that owns
                // them; the ally is a second body of the caster's class.
                string supportClassId = OfflineClassId;
                foreach (KeyValuePair<string, ClassDefinition> pair in Classes)
                {
                    if (pair.Value.SkillIds != null && pair.Value.SkillIds.Contains("halo"))
                    {
                        supportClassId = pair.Key;
                        break;
                    }
                }
                // The lab's fixed layout: the caster in front of the first dummy, the support behind
                // it, the ally to its side.
                Cell casterCell = SkillLabLayout.CasterCell(Arena);
                IReadOnlyList<Cell> spawns = new[] { casterCell, new Cell(casterCell.X - SkillLabLayout.SupportCellsBehind, casterCell.Y),
                    new Cell(casterCell.X, casterCell.Y + SkillLabLayout.AllyCellsToSide) };
                var roster = new List<PlayerRosterSlot>
                {
                    new PlayerRosterSlot(Team.A, spawns[0], PlayerStats),
                    new PlayerRosterSlot(Team.A, spawns[1], supportClassId != null ? StatsOf(supportClassId) : PlayerStats),
                    new PlayerRosterSlot(Team.A, spawns[2], PlayerStats),
                };
                world = World.Create(Config, Arena, roster, dummyStats: dummy, skills: Skills, freezeStatus: freeze,
                    rngSeed: null, elementTable: elements, statusDispellability: dispellability,
                    speedBuffStatusIds: speedBuffs, statusRules: statusRules);
            }
            else if (Array.IndexOf(Environment.GetCommandLineArgs(), "-visualSmokeTemplarSweepingBlowVfx") >= 0)
            {
                // The Sweeping Blow capture's roster: the player, then each found spot's target and
                // splash enemies on team B, so their ids run from 2 in spot order.
                SweepingBlowSpots = FindSweepingBlowSpots(Arena);
                var roster = new List<PlayerRosterSlot> { new PlayerRosterSlot(Team.A, Arena.PlayerSpawnCell, PlayerStats) };
                foreach (SweepingBlowSpot spot in SweepingBlowSpots.Where(s => s.Splash != null))
                {
                    roster.AddRange(spot.Splash.Prepend(spot.Target).Select(c => new PlayerRosterSlot(Team.B, c, PlayerStats)));
                }
                world = World.Create(Config, Arena, roster, dummyStats: dummy, skills: Skills, freezeStatus: freeze,
                    rngSeed: null, elementTable: elements, statusDispellability: dispellability,
                    speedBuffStatusIds: speedBuffs, statusRules: statusRules);
            }
            else if (comboUnits != null)
            {
                // The combo and Templar captures' roster: the player on team A, then the flag's units
                // from id 2 beside the player's spawn; the dummies follow.
                Cell spawn = Arena.PlayerSpawnCell;
                var cells = new[] { new Cell(spawn.X - 2, spawn.Y), new Cell(spawn.X, spawn.Y - 2), new Cell(spawn.X + 2, spawn.Y - 2), new Cell(spawn.X - 2, spawn.Y - 2) };
                var roster = new List<PlayerRosterSlot> { new PlayerRosterSlot(Team.A, spawn, PlayerStats) };
                roster.AddRange(comboUnits.Select((u, i) => new PlayerRosterSlot(u.Team, cells[i], StatsOf(u.ClassId))));
                world = World.Create(Config, Arena, roster, dummyStats: dummy, skills: Skills, freezeStatus: freeze,
                    rngSeed: null, elementTable: elements, statusDispellability: dispellability,
                    speedBuffStatusIds: speedBuffs, statusRules: statusRules);
            }
            else
            {
                world = World.Create(Config, Arena, playerStats: PlayerStats, dummyStats: dummy, skills: Skills,
                    freezeStatus: freeze, rngSeed: null, elementTable: elements, statusDispellability: dispellability,
                    speedBuffStatusIds: speedBuffs, statusRules: statusRules);
            }
            world.Classes = Classes;
            return world;
        }

        /// <summary>
        /// The combo and Templar captures' rosters by flag: the player's class (null keeps the chosen
        /// one), then the class and team of each unit from id 2; (null, null) for any other run.
        /// </summary>
        private static (string, (string ClassId, Team Team)[]) ComboRosterFor(string[] args)
        {
            string combo = VisualSmokeController.GetArgValue("--combo") ?? "a";
            if (args.Contains("-visualSmokeCantorVfxCombo"))
            {
                // The player casts: 2 takes its buffs (a, c) or curses (b), or casts the mud snare (d) on
                // 3, whom the requiem slows; 4 is the enemy beside ally 3.
                return ("Cantor", new[] { ("Warlock", combo == "b" ? Team.B : Team.A), ("Cantor", combo == "d" ? Team.B : Team.A), ("Ascetic", Team.B) });
            }
            if (args.Contains("-visualSmokeLaneAVfxCombo"))
            {
                // The Templar player, ally 2 (Ice Field) and enemy 5 (the Arcanist's skills).
                return ("Templar", new[] { ("Warlock", Team.A), ("Ascetic", Team.B), ("Ascetic", Team.B), ("Arcanist", Team.B) });
            }
            if (args.Contains("-visualSmokeAsceticVfx"))
            {
                // The enemy Ascetic 2 and the enemy Warlock 3 the shots cast with and frame, enemy 4, and
                // ally 5 (combo e's halo and haste).
                return (null, new[] { ("Ascetic", Team.B), ("Warlock", Team.B), ("Ascetic", Team.B), ("Ascetic", Team.A) });
            }
            // The rest: ally 2 (a Cantor) on team A, enemies 3 and 4 (Ascetics) on team B.
            return new[] { "-visualSmokeLaneBVfxCombo", "-visualSmokeCrossClassVfx", "-visualSmokeTemplarCoverVfx", "-visualSmokeTemplarBlock", "-visualSmokeTemplarMirror",
                         "-visualSmokeTemplarCover", "-visualSmokeTemplarReactionVfx" }.Any(args.Contains)
                ? (null, new[] { ("Cantor", Team.A), ("Ascetic", Team.B), ("Ascetic", Team.B) })
                : (null, null);
        }

        /// <summary>
        /// One spot of the offline Sweeping Blow roster: the Templar's cell, the target east of it
        /// and the enemies around the target (null when no open floor was found for the spot).
        /// </summary>
        public struct SweepingBlowSpot
        {
            public Cell Templar;
            public Cell Target;
            public Cell[] Splash;
        }

        /// <summary>
        /// The free, character and wall spots (the target's push runs clear, into the first splash
        /// enemy, into a wall) of the world built for -visualSmokeTemplarSweepingBlowVfx; else null.
        /// </summary>
        public static SweepingBlowSpot[] SweepingBlowSpots { get; private set; }

        /// <summary>
        /// The first open floor for each spot, scanning the arena row by row; the spots keep three
        /// cells clear of each other, the spawns and the dummies.
        /// </summary>
        private static SweepingBlowSpot[] FindSweepingBlowSpots(ArenaLayout arena)
        {
            var taken = new HashSet<Cell>(arena.DummySpawnCells) { arena.PlayerSpawnCell };
            var groups = new (int[] Splash, int OpenEast, bool WallEast)[]
            {
                (new[] { 0, 1, 0, -1, 1, 1 }, 2, false),
                (new[] { 1, 0, 0, 1, 0, -1 }, 0, false),
                (new[] { 0, 1, 0, -1, -1, 1 }, 0, true),
            };
            var spots = new SweepingBlowSpot[groups.Length];
            for (int g = 0; g < groups.Length; g++)
            {
                for (int i = 0; i < arena.Width * arena.Height && spots[g].Splash == null; i++)
                {
                    var target = new Cell(i % arena.Width, i / arena.Width);
                    int[] o = groups[g].Splash;
                    Cell[] splash = { new Cell(target.X + o[0], target.Y + o[1]), new Cell(target.X + o[2], target.Y + o[3]), new Cell(target.X + o[4], target.Y + o[5]) };
                    IEnumerable<Cell> open = splash.Append(target).Append(new Cell(target.X - 1, target.Y))
                        .Concat(Enumerable.Range(1, groups[g].OpenEast).Select(d => new Cell(target.X + d, target.Y)));
                    if (open.All(c => arena.IsWalkable(c) && !taken.Contains(c))
                        && arena.IsBlocked(new Cell(target.X + 1, target.Y)) == groups[g].WallEast)
                    {
                        spots[g] = new SweepingBlowSpot { Templar = new Cell(target.X - 1, target.Y), Target = target, Splash = splash };
                        for (int dx = -3; dx <= 3; dx++)
                            for (int dy = -3; dy <= 3; dy++)
                                taken.Add(new Cell(target.X + dx, target.Y + dy));
                    }
                }
            }
            return spots;
        }

        private ArchetypeStats StatsOf(string classId)
        {
            ClassDefinition cls = Classes[classId];
            return ClassBuildResolver.Resolve(cls, cls.PresetBuilds[0].Build);
        }

        /// <summary>
        /// The visible floor: one mesh per surface from the height field, with a collider so the
        /// ground picker's ray hits the terrain.
        /// </summary>
        private void BuildFloor()
        {
            var root = new GameObject("Terrain");
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            foreach (Surface surface in new[] { Surface.Ground, Surface.Plaza, Surface.Ramp })
            {
                Mesh mesh = TerrainMeshBuilder.BuildFloorMesh(Arena, Terrain, surface);
                if (mesh.vertexCount == 0)
                {
                    continue;
                }
                var part = new GameObject("Terrain_" + surface);
                part.transform.SetParent(root.transform, false);
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterial = new Material(shader);
                part.AddComponent<MeshCollider>().sharedMesh = mesh;
            }
        }

        private void Update()
        {
            if (!IsReady)
            {
                return;
            }

            if (Network != null)
            {
                UpdateNetwork();
                return;
            }

            double tick = Config.TickDurationSeconds;
            _accumulator += Time.deltaTime;
            while (_accumulator >= tick)
            {
                _accumulator -= tick;
                _previousState = Sim.State;
                Sim.Step();
                Raise(Sim.DrainEvents());
            }
        }

        private void UpdateNetwork()
        {
            Network.Poll();
            // Drained once here so every visual reads the same batch this frame.
            _lateArrivals = Network.DrainLateGroundEffectArrivals();
            _lateErasedCellSeeds = Network.DrainLateGroundEffectErasedCellSeeds();
            _lateRemovals = Network.DrainLateGroundEffectRemovals();
            _lateHitCountSeeds = Network.DrainLateGroundEffectHitCountSeeds();
            Raise(Network.Buffer.DrainDueEvents());

            if (_hosted != null && !_returning)
            {
                CheckHostedReturn();
            }
        }

        private void Raise(List<ISimEvent> events)
        {
            List<ISimEvent> visible = IsSpectatorViewer
                ? EventVisibilityFilter.FilterForSpectator(events)
                : EventVisibilityFilter.FilterForViewer(events, LocalEntityId, ViewerTeam);
            EventsDrained?.Invoke(visible);
            RawEventsDrained?.Invoke(events);
        }

        /// <summary>Raises <paramref name="events"/> as a drain of their own (the visual smoke's staged events).</summary>
        public void RaiseEventsForSmokeCapture(IReadOnlyList<ISimEvent> events) => Raise(new List<ISimEvent>(events));

        /// <summary>
        /// A hosted match returns to the front end on its own once the lobby shows the room
        /// waiting again or closed, the connection is lost or the match refused this player.
        /// </summary>
        private void CheckHostedReturn()
        {
            LobbyClient client = FrontendSession.Client;
            // No lobby session: the player already left through the menu.
            if (client == null)
            {
                return;
            }
            HostedMatchOutcome outcome = HostedMatchReturn.Decide(
                client.TransportDisconnected, Network.WasRejected,
                client.Room, client.RoomStateCount, client.RoomClosedCount,
                _hosted.RoomStateCountAtStart, _hosted.RoomClosedCountAtStart);
            if (outcome == HostedMatchOutcome.Stay)
            {
                return;
            }

            _returning = true;
            string notice = HostedMatchReturn.NoticeFor(outcome, client.LastClosed);
            // A lost connection ends the session before the notice is written, so the front end
            // finds the notice and no session.
            if (outcome == HostedMatchOutcome.Disconnected)
            {
                FrontendSession.End();
            }
            FrontendSession.ReturnNotice = notice;
            FrontendSession.ReturnNoticeIsError = outcome == HostedMatchOutcome.Disconnected || outcome == HostedMatchOutcome.Rejected;
            LaunchRouting.ReturnedToFrontend = true;
            SceneManager.LoadScene(LaunchRouting.FrontendScenePath);
        }

        private void OnDestroy()
        {
            Network?.Dispose();
        }

        // ---- queries ----

        public bool TryGetEntitySnapshot(EntityId id, out EntitySnapshot snapshot)
        {
            if (Network != null)
            {
                return Network.Buffer.TryGetEntitySnapshot(id, out snapshot);
            }
            if (Sim != null)
            {
                return Sim.State.TryGetEntity(id, out snapshot);
            }
            snapshot = default;
            return false;
        }

        /// <summary>
        /// Online the buffer's interpolated position; offline the position blended from the last
        /// tick to the current one by the time already banked toward the next tick.
        /// </summary>
        public bool TryGetRenderPosition(EntityId id, out Vec2 position)
        {
            if (Network != null)
            {
                return Network.Buffer.TryGetRenderPosition(id, out position);
            }
            if (Sim == null || !Sim.State.TryGetEntity(id, out EntitySnapshot current))
            {
                position = default;
                return false;
            }
            if (_previousState == null || !_previousState.TryGetEntity(id, out EntitySnapshot previous))
            {
                position = current.Position;
                return true;
            }
            float alpha = (float)Math.Min(1d, _accumulator / Config.TickDurationSeconds);
            position = new Vec2(
                previous.Position.X + (current.Position.X - previous.Position.X) * alpha,
                previous.Position.Y + (current.Position.Y - previous.Position.Y) * alpha);
            return true;
        }

        /// <summary>
        /// The entity the camera and the selection follow: your own body, or online while dead or
        /// spectating the entity the server says you follow.
        /// </summary>
        public bool TryGetFollowedEntity(out EntityId id)
        {
            if (Network != null)
            {
                if (HudMode != HudMode.Player && Network.FollowedEntityId.HasValue)
                {
                    id = Network.FollowedEntityId.Value;
                    return true;
                }
                if (Network.AssignedEntityId.HasValue)
                {
                    id = Network.AssignedEntityId.Value;
                    return true;
                }
                id = default;
                return false;
            }
            id = LocalEntityId;
            return Sim != null;
        }

        public bool TryGetSelectedEntity(out EntityId id) => TryGetFollowedEntity(out id);

        /// <summary>The first renderer of the rig drawing the entity, when one is visible.</summary>
        public bool TryGetBodyRenderer(EntityId id, out Renderer renderer)
        {
            renderer = null;
            if (_rigLookup == null)
            {
                _rigLookup = FindAnyObjectByType<UnitRigLookup>();
            }
            if (_rigLookup == null || !_rigLookup.TryGetRig(id, out WarlockCharacterRigController rig)
                || !rig.TryGetVisibleRig(out _, out SpriteRenderer[] renderers) || renderers.Length == 0)
            {
                return false;
            }
            renderer = renderers[0];
            return renderer != null;
        }

        public float SampleTerrainHeight(Vec2 position) => Terrain != null ? Terrain.SampleHeight(position) : 0f;

        public float SampleTerrainHeight(Cell cell) => Terrain != null ? Terrain.SampleHeight(cell) : 0f;

        public float SampleSurfaceTop(Cell cell) => Terrain != null ? Terrain.SampleSurfaceTop(cell) : 0f;

        /// <summary>The local player's live Cinder seeds, in plant order.</summary>
        public List<GroundEffectSnapshot> LocalLiveSeeds()
        {
            IEnumerable<GroundEffectSnapshot> effects = Network != null
                ? Network.GroundEffects.Values
                : Sim != null ? Sim.State.GroundEffects : (IEnumerable<GroundEffectSnapshot>)Array.Empty<GroundEffectSnapshot>();
            return SkillStages.LiveOwnSeeds(effects, LocalEntityId);
        }

        /// <summary>
        /// Ground effects a snapshot revealed without a spawn event, handed over this frame (empty
        /// offline, where every spawn arrives as an event). Each consumer reads the frame's list once.
        /// </summary>
        public IReadOnlyList<(GroundEffectSpawnedEvent Event, double ElapsedSeconds)> DrainLateGroundEffectArrivals() => _lateArrivals;

        public IReadOnlyList<(int GroundEffectId, IReadOnlyList<Cell> Cells)> DrainLateGroundEffectErasedCellSeeds() => _lateErasedCellSeeds;

        public IReadOnlyList<int> DrainLateGroundEffectRemovals() => _lateRemovals;

        public IReadOnlyList<(EntityId TargetEntityId, int GroundEffectId, int HitCount, int HitsRequiredToFreeze)> DrainLateGroundEffectHitCountSeeds() => _lateHitCountSeeds;

        // ---- commands ----

        /// <summary>
        /// Offline the command goes straight into the world (a class switch of the local player
        /// also updates <see cref="OfflineClassId"/>); online it is sent to the server.
        /// </summary>
        public void SubmitCommand(ICommand command)
        {
            if (Network != null)
            {
                Network.SubmitCommand(command);
                return;
            }
            if (Sim == null)
            {
                return;
            }
            Sim.Submit(command);
            if (command is SetClassCommand setClass && setClass.EntityId.Equals(LocalEntityId)
                && Classes.ContainsKey(setClass.ClassId) && setClass.ClassId != OfflineClassId)
            {
                OfflineClassId = setClass.ClassId;
                PlayerStats = StatsOf(setClass.ClassId);
                OfflineClassChanged?.Invoke(setClass.ClassId);
            }
        }

        /// <summary>Build, loadout and held-item choices of the prep panel.</summary>
        public void SubmitPrepCommand(ICommand command)
        {
            if (Network != null)
            {
                Network.SubmitCommand(command);
                return;
            }
            Sim?.Submit(command);
        }

        public void SubmitReadyToggle() => Network?.SubmitReadyToggle();

        public void SubmitMoveTo(Cell targetCell)
        {
            if (Network != null)
            {
                Network.SubmitMoveTo(targetCell);
                return;
            }
            SubmitCommand(new MoveCommand(LocalEntityId, targetCell));
        }

        void ISkillLabWorld.Submit(ICommand command) => SubmitCommand(command);

        void ISkillLabWorld.SetViewerTeam(Team? team) => _viewerTeamOverride = team;
    }
}
