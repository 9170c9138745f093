// The title against a server stand-in of another build, in this process on a loopback port: the
// server refuses the client's build with its download link, and the title's update message offers
// that link rather than the client's own fallback.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Zalrotro.GameServer;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Server.Net.Transport;
using Object = UnityEngine.Object;

namespace Zalrotro.Tests.Client
{
    [Collection(ClientCollection.Name)]
    public sealed class TitleUpdateLinkTests
    {
        private const string Link = "https://example.test/zalrotro/download";
        private readonly ClientPlayer _player;

        public TitleUpdateLinkTests(ClientPlayer player)
        {
            _player = player;
            _player.Reset();
        }

        [Fact]
        public void RefusedBuild_TitleOffersTheServersDownloadLink()
        {
            // Copy the shipped design folder into a temporary root, so a release.json with its own
            // build id can sit beside it without touching the shipped files.
            string root = Path.Combine(Path.GetTempPath(), "zalrotro-update-link-" + Guid.NewGuid().ToString("N"));
            string design = Path.Combine(StandInPlayer.StreamingAssetsPath, "design");
            foreach (string file in Directory.GetFiles(design, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(root, "design", Path.GetRelativePath(design, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // The server announces build 0.2.0 together with Link. The test relies on the client's
            // build being different, so the hello is refused with this link.
            File.WriteAllText(Path.Combine(root, "release.json"), "{ \"buildId\": \"0.2.0\", \"downloadUrl\": \"" + Link + "\" }");
            try
            {
                // Bind the server to loopback on port 7866, the same port typed into the title's
                // address field below.
                using var transport = new LiteNetLibServerTransport(7866, bindAddress: System.Net.IPAddress.Loopback);
                // "t" is the server's test code, and TestCodeField sends the same value, so only
                // the build check refuses the client.
                using var server = new ServerLoop(transport, DesignSet.Load(Path.Combine(root, "design")), "t");
                server.Start();
                _player.Load(LaunchRouting.FrontendScenePath);
                StandInPlayer.RunFrames(2);
                FrontendController fe = Object.FindAnyObjectByType<FrontendController>();
                fe.Title.AddressField.value = "127.0.0.1:7866";
                fe.Title.NicknameField.value = "Lune";
                fe.Title.TestCodeField.value = "t";
                fe.PressConnect();
                var clock = Stopwatch.StartNew();
                // Poll the server and run client frames in one loop until the title leaves
                // Connecting, or until 10 seconds of real time pass.
                while (fe.TitleState.Phase == TitlePhase.Connecting && clock.Elapsed.TotalSeconds < 10)
                {
                    server.Poll();
                    StandInPlayer.RunFrames(1);
                }

                Assert.Equal(TitlePhase.UpdateNeeded, fe.TitleState.Phase);
                Assert.Equal(Link, fe.TitleState.DownloadUrl);
            }
            finally
            {
                // The using declarations dispose the server and transport when the try block ends,
                // before this delete. The temporary root is removed even when an assertion fails.
                Directory.Delete(root, true);
            }
        }
    }
}
