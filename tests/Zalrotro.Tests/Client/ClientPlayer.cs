// The engine stand-in's player, set up once for the client tests the way the host sets it up:
// 002's StreamingAssets and Resources, the client's SceneBuilder, no pacing. Its state is static,
// so the client tests share one collection and never run side by side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zalrotro.Presentation.Runtime;

namespace Zalrotro.Tests.Client
{
    [CollectionDefinition(Name)]
    public sealed class ClientCollection : ICollectionFixture<ClientPlayer>
    {
        public const string Name = "Client (engine stand-in)";
    }

    public sealed class ClientPlayer : IDisposable
    {
        /// <summary>A scene with nothing in it: loading it clears the previous test's objects.</summary>
        public const string EmptyScene = "Tests/Empty.unity";

        private readonly string _root = Path.Combine(Path.GetTempPath(), "zalrotro-client-tests-" + Guid.NewGuid().ToString("N"));

        public ClientPlayer()
        {
            string client = Path.Combine(RepoRoot(), "002_ZalrotroPresentationRuntime");
            StandInPlayer.StreamingAssetsPath = Path.Combine(client, "StreamingAssets");
            StandInPlayer.ResourcesRoot = Path.Combine(client, "Resources");
            StandInPlayer.CommandLineArgs = Array.Empty<string>();
            StandInPlayer.Paced = false;
            StandInPlayer.FixedFrameDelta = 1f / 60f;
            StandInPlayer.SceneBuilder = path => path == EmptyScene || SceneBuilder.Build(path);
            NewProfileFolder();
            Application.logMessageReceived += (text, stack, type) =>
            {
                if (type != LogType.Log && type != LogType.Warning) Errors.Add(type + ": " + text);
            };
            StandInPlayer.Boot(EmptyScene);
        }

        /// <summary>Errors and exceptions the client logged since the last <see cref="Reset"/>.</summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>Points Application.persistentDataPath at a fresh folder.</summary>
        public void NewProfileFolder()
        {
            string dir = Path.Combine(_root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            StandInPlayer.PersistentDataPath = dir;
        }

        /// <summary>Between tests: the empty scene (old objects destroyed) and a fresh profile folder.</summary>
        public void Reset()
        {
            SceneManager.LoadScene(EmptyScene);
            StandInPlayer.RunFrames(1);
            NewProfileFolder();
            Errors.Clear();
        }

        /// <summary>Loads a scene through the player; it is built at the start of the next frame.</summary>
        public void Load(string scenePath)
        {
            SceneManager.LoadScene(scenePath);
            StandInPlayer.RunFrames(1);
        }

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        private static string RepoRoot([CallerFilePath] string sourceFile = "")
        {
            var dir = new DirectoryInfo(Path.GetDirectoryName(sourceFile));
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Zalrotro.sln")))
            {
                dir = dir.Parent;
            }
            Assert.NotNull(dir);
            return dir.FullName;
        }
    }
}
