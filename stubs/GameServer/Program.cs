// Stand-in for the game's lobby/match server, which is not in the repository: a plain console
// program over 003's server transport and codecs and 001's World. Not the game's own server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Zalrotro.Server.Net.Protocol;
using Zalrotro.Server.Net.Transport;
using Zalrotro.Simulation;
using Zalrotro.Simulation.DesignData;
using Zalrotro.Simulation.Grid;
using Zalrotro.Simulation.Json;
using Zalrotro.Simulation.Match;

namespace Zalrotro.GameServer
{
    public static class Program
    {
        const string Usage = "usage: GameServer --test-code=<code> [--port=7777] [--design-dir=<dir>] "
            + "[--token-key=<public key PEM/DER file> [--token-kid=1]] [--debug-commands] "
            + "[--direct-classes=<class>,<class>,... [--direct-bots=<n>] [--direct-mode=Standard|PartyPlay|FreeForAll]]";

        public static int Main(string[] args)
        {
            var flags = ParseFlags(args);
            if (!flags.TryGetValue("test-code", out string testCode) || testCode.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            int port = flags.TryGetValue("port", out string p) ? int.Parse(p) : 7777;
            string designDir = flags.TryGetValue("design-dir", out string d) ? d : DesignSet.FindShippedDir();
            if (designDir == null)
            {
                Console.Error.WriteLine("GameServer: no design folder found; pass --design-dir=<dir>.");
                return 2;
            }

            DesignSet design = DesignSet.Load(designDir);
            GameTokenVerifier tokens = null;
            if (flags.TryGetValue("token-key", out string keyFile))
            {
                tokens = new GameTokenVerifier(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                ushort kid = flags.TryGetValue("token-kid", out string k) ? ushort.Parse(k) : (ushort)1;
                tokens.SetKeys(new[] { new TokenKey(kid, ReadKey(keyFile), TokenKey.NoExpiry) });
            }

            using var transport = new LiteNetLibServerTransport(port, bindAddress: System.Net.IPAddress.Loopback);
            using var loop = new ServerLoop(transport, design, testCode, tokens, Console.WriteLine)
            {
                TakeDebugCommands = flags.ContainsKey("debug-commands"),
                DirectClasses = flags.TryGetValue("direct-classes", out string dc) ? dc.Split(',') : null,
                DirectBots = flags.TryGetValue("direct-bots", out string db) ? int.Parse(db) : 0,
                DirectMode = flags.TryGetValue("direct-mode", out string dm) ? Enum.Parse<MatchMode>(dm, true) : MatchMode.Standard,
            };
            loop.Start();
            Console.WriteLine($"GameServer: listening on UDP port {port} (clients use 127.0.0.1:{port}), design {designDir} (hash {design.DesignHash}), "
                + $"{design.Config.TickRateHz} Hz. Ctrl+C stops.");

            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            var clock = Stopwatch.StartNew();
            double tickSeconds = design.Config.TickDurationSeconds;
            double nextTick = 0;
            while (!stop.IsSet)
            {
                loop.Poll();
                while (clock.Elapsed.TotalSeconds >= nextTick)
                {
                    loop.Tick();
                    nextTick += tickSeconds;
                }
                stop.Wait(1);
            }
            return 0;
        }

        /// <summary>Both "--name=value" and "--name value".</summary>
        static Dictionary<string, string> ParseFlags(string[] args)
        {
            var flags = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
                string name = args[i].Substring(2);
                int eq = name.IndexOf('=');
                if (eq >= 0) flags[name.Substring(0, eq)] = name.Substring(eq + 1);
                else flags[name] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "";
            }
            return flags;
        }

        /// <summary>The account service's game-token public key: PEM, base64 or raw DER (SubjectPublicKeyInfo).</summary>
        static byte[] ReadKey(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            string text = System.Text.Encoding.ASCII.GetString(raw).Trim();
            if (text.StartsWith("-----BEGIN", StringComparison.Ordinal))
            {
                text = string.Concat(text.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal))).Trim();
            }
            try { return Convert.FromBase64String(text); }
            catch (FormatException) { return raw; }
        }
    }

    /// <summary>The shipped design files: the catalogue and hash the client computes, and the
    /// worlds a match is built from.</summary>
    public sealed class DesignSet
    {
        public const string ShippedRelativeDir = "002_ZalrotroPresentationRuntime/StreamingAssets/design";

        readonly string _dir;
        readonly string _formulas, _dummy, _skills, _statuses, _elements;
        readonly IReadOnlyDictionary<MatchMode, ModeRules> _modes;

        public IdCatalogue Catalogue { get; }
        public string DesignHash => Catalogue.DesignHash;
        /// <summary>The Standard-mode config: tick rate and prep length.</summary>
        public SimulationConfig Config { get; }
        public IReadOnlyDictionary<string, ClassDefinition> Classes { get; }
        public IReadOnlyList<string> ClassIds { get; }
        /// <summary>release.json's buildId beside the design folder, "dev" when unstamped (as the client reads it).</summary>
        public string BuildId { get; }
        public string DownloadUrl { get; }

        DesignSet(string dir)
        {
            _dir = dir;
            // The same files, under the same names, the client hashes when it connects.
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string name in IdCatalogue.DesignFileNames(ArenaCatalog.DesignDataRelativePath(ArenaCatalog.DefaultArenaId)))
            {
                files[name] = Read(name);
            }
            Catalogue = IdCatalogue.FromDesignFiles(files);
            _formulas = files["formulas.json"];
            _dummy = files["dummy.json"];
            _skills = files["skills.json"];
            _statuses = files["statuses.json"];
            _elements = files["elements.json"];
            _modes = File.Exists(Path.Combine(dir, "modes.json")) ? DesignDataLoader.LoadModes(Read("modes.json")) : null;
            Config = DesignDataLoader.LoadSimulationConfig(_formulas, "formulas.json", RulesFor(MatchMode.Standard));
            Classes = DesignDataLoader.LoadClasses(files["classes.json"], "classes.json");
            ClassIds = Classes.Keys.ToArray();

            string buildId = "", downloadUrl = "";
            string release = Path.Combine(dir, "..", "release.json");
            if (File.Exists(release))
            {
                JsonValue root = JsonParser.Parse(File.ReadAllText(release), "release.json");
                if (root.TryGetField("buildId", out JsonValue b) && b.Type == JsonType.String) buildId = b.RequireString("buildId");
                if (root.TryGetField("downloadUrl", out JsonValue u) && u.Type == JsonType.String) downloadUrl = u.RequireString("downloadUrl");
            }
            BuildId = buildId.Length > 0 ? buildId : "dev";
            DownloadUrl = downloadUrl;
        }

        public static DesignSet Load(string dir) => new DesignSet(dir);

        /// <summary>Walks up from the current folder, then from the program's folder, to the shipped design folder.</summary>
        public static string FindShippedDir()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                {
                    string candidate = Path.Combine(dir.FullName, ShippedRelativeDir);
                    if (Directory.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        string Read(string relativePath) => File.ReadAllText(Path.Combine(_dir, relativePath));

        public bool HasArena(string arenaId) => File.Exists(Path.Combine(_dir, ArenaCatalog.DesignDataRelativePath(arenaId)));

        /// <summary>Standard runs without mode rules when modes.json is not shipped; the other modes need them.</summary>
        public bool HasMode(MatchMode mode) => mode == MatchMode.Standard || (_modes != null && _modes.ContainsKey(mode));

        /// <summary>modes.json's rules for the mode; null when it is not shipped.</summary>
        public ModeRules RulesFor(MatchMode mode) => _modes != null && _modes.TryGetValue(mode, out ModeRules r) ? r : null;

        /// <summary>A world with one player per slot, each at its class's first preset build.</summary>
        public World CreateWorld(string arenaId, MatchMode mode, IReadOnlyList<(Team Team, string ClassId)> slots, int seed)
        {
            ArenaLayout arena = DesignDataLoader.LoadArenaLayout(Read(ArenaCatalog.DesignDataRelativePath(arenaId)), arenaId).WithoutDummySpawnCells();
            List<Team> teams = slots.Select(s => s.Team).ToList();
            // Team spawn cells hold only teams A and B; a free-for-all draws from the spawn pool.
            IReadOnlyList<Cell> spawns = mode == MatchMode.FreeForAll
                ? RosterSpawnAssignment.AssignRandomSpawnCells(arena, teams, SpawnPool.CreateStartRng(seed))
                : RosterSpawnAssignment.AssignSpawnCells(arena, teams);
            var roster = new List<PlayerRosterSlot>();
            for (int i = 0; i < slots.Count; i++)
            {
                ClassDefinition cls = Classes[slots[i].ClassId];
                roster.Add(new PlayerRosterSlot(slots[i].Team, spawns[i], ClassBuildResolver.Resolve(cls, cls.PresetBuilds[0].Build)));
            }
            World world = World.Create(
                DesignDataLoader.LoadSimulationConfig(_formulas, "formulas.json", RulesFor(mode)), arena, roster,
                DesignDataLoader.LoadEnemyDummyStats(_dummy, "dummy.json"),
                DesignDataLoader.LoadSkills(_skills, "skills.json"),
                DesignDataLoader.LoadFreezeStatus(_statuses, "statuses.json"),
                seed,
                DesignDataLoader.LoadElementTable(_elements, "elements.json"),
                DesignDataLoader.LoadStatusDispellability(_statuses, "statuses.json"),
                DesignDataLoader.LoadSpeedBuffStatusIds(_statuses, "statuses.json"),
                DesignDataLoader.LoadStatusRules(_statuses, "statuses.json"));
            world.Classes = Classes;
            return world;
        }
    }
}
