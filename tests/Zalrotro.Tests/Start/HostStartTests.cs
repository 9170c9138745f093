// The README's start command as a player runs it: the host (the Unity player's part) sets up the
// player's paths, hands the scenes to the client's SceneBuilder, boots the first scene and runs
// typed input between frames until the game quits. `show` prints the title's UI text.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Zalrotro.Tests.Start
{
    public sealed class HostStartTests
    {
        [Fact]
        public async Task Host_StartsOnTheTitle_SavesTheAddressAndASetting_AndQuits()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalrotro-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "input.txt");
            File.WriteAllLines(script, new[]
            {
                "wait 3", "show", "ui title-advanced", "type title-address 2345", "ui title-address-save", "ui title-gear", "ui settings-zoom-next", "ui esc-back", "ui title-quit",
            });
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "Zalrotro.dll"), "-dataPath", dir, "-hostScript", script, "--server=127.0.0.1:1" })
            {
                start.ArgumentList.Add(a);
            }
            string output, settings;
            int exitCode;
            using (Process host = Process.Start(start))
            {
                var read = host.StandardOutput.ReadToEndAsync();
                if (!host.WaitForExit(120000))
                {
                    host.Kill(true);
                }
                host.WaitForExit();
                output = await read;
                exitCode = host.ExitCode;
                settings = File.ReadAllText(Path.Combine(dir, "profile", "settings.json"));
                Directory.Delete(dir, true);
            }

            Assert.Contains("scene Assets/Scenes/Frontend.unity", output);
            Assert.Contains("[field title-nickname]", output);
            Assert.Contains("[field title-testcode]", output);
            Assert.Contains("[button title-connect disabled] Connect", output);
            Assert.Contains("[button title-quit] Quit", output);
            // The typed address is saved as "host:port", the form the next start reads back.
            Assert.Contains("\"serverAddress\": \"127.0.0.1:12345\"", settings);
            Assert.Contains("\"zoomSensitivity\": 1.25", settings);
            Assert.Equal(0, exitCode);
        }
    }
}
