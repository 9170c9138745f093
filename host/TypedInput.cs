// Typed input for the host: one command a line, from standard input or a script file, run between
// frames as a player's keys, mouse and clicks would arrive.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Zalrotro.Presentation.Runtime;
using Zalrotro.Simulation.Grid;

namespace Zalrotro.Host
{
    /// <summary>
    /// The commands (a quoted argument may hold spaces; <c>\n</c> in typed text presses Enter):
    /// <code>
    /// key &lt;KeyCode&gt;                  press and release a key (Escape, Return, Alpha1, F10, Mouse1 ...)
    /// keydown &lt;KeyCode&gt; / keyup &lt;KeyCode&gt;
    /// mouse &lt;x&gt; &lt;y&gt;                 move the pointer to a screen point (pixels, origin bottom left)
    /// mouse cell &lt;x&gt; &lt;y&gt;            move the pointer over an arena cell
    /// click [&lt;x&gt; &lt;y&gt; | cell &lt;x&gt; &lt;y&gt;] [left|right|middle]   click there (or where the pointer is)
    /// scroll &lt;delta&gt;                 turn the mouse wheel
    /// ui &lt;name or text&gt;              click the UI element with that name or shown text
    /// type &lt;field&gt; &lt;text&gt;            type into the field with that name or label
    /// text &lt;text&gt;                    type into the focused field
    /// wait &lt;frames&gt;                  let that many frames run before the next command
    /// show                           print the UI text on screen
    /// browser [&lt;user&gt;] [deny]        follow the last opened sign-in URL through -accountService to the client
    /// quit                           quit the game
    /// # ...                          a comment
    /// </code>
    /// </summary>
    internal sealed class TypedInput
    {
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        private readonly TextWriter _out;
        private int _waitFrames;

        private TypedInput(TextWriter output)
        {
            _out = output;
        }

        public static TypedInput FromFile(string path, TextWriter output)
        {
            var input = new TypedInput(output);
            foreach (string line in File.ReadAllLines(path))
            {
                input._lines.Enqueue(line);
            }
            return input;
        }

        /// <summary>Lines are read as they are typed, on a background thread; the frames go on meanwhile.</summary>
        public static TypedInput FromStandardInput(TextWriter output)
        {
            var input = new TypedInput(output);
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    input._lines.Enqueue(line);
                }
            }) { IsBackground = true, Name = "typed input" };
            reader.Start();
            return input;
        }

        /// <summary>Runs the commands due after a frame: those queued, up to a wait.</summary>
        public void AfterFrame()
        {
            if (_waitFrames > 0 && --_waitFrames > 0)
            {
                return;
            }
            while (_waitFrames == 0 && !StandInPlayer.QuitRequested && _lines.TryDequeue(out string line))
            {
                try
                {
                    Run(line);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException)
                {
                    _out.WriteLine("host: " + e.Message + " in '" + line + "'");
                }
            }
        }

        private void Run(string line)
        {
            List<string> a = Split(line);
            if (a.Count == 0 || a[0].StartsWith("#", StringComparison.Ordinal))
            {
                return;
            }
            switch (a[0])
            {
                case "key":
                    StandInPlayer.KeyPress(Key(a, 1));
                    break;
                case "keydown":
                    StandInPlayer.KeyDown(Key(a, 1));
                    break;
                case "keyup":
                    StandInPlayer.KeyUp(Key(a, 1));
                    break;
                case "mouse":
                    StandInPlayer.MouseMove(Point(a, 1, out _) ?? throw new FormatException("no point"));
                    break;
                case "click":
                    Vector2? at = Point(a, 1, out int next);
                    int button = next < a.Count ? Button(a[next]) : 0;
                    if (at.HasValue)
                    {
                        StandInPlayer.MouseMove(at.Value);
                    }
                    StandInPlayer.MouseDown(button);
                    StandInPlayer.MouseUp(button);
                    break;
                case "scroll":
                    StandInPlayer.Scroll(Number(a, 1));
                    break;
                case "ui":
                    if (!UiStandInInput.ClickByNameOrText(Rest(a, 1)))
                    {
                        _out.WriteLine("host: no UI element '" + Rest(a, 1) + "' on screen");
                    }
                    break;
                case "type":
                    if (a.Count < 2 || !UiStandInInput.TypeText(a[1], Typed(Rest(a, 2))))
                    {
                        _out.WriteLine("host: no field '" + (a.Count > 1 ? a[1] : "") + "' on screen");
                    }
                    break;
                case "text":
                    StandInPlayer.Text(Typed(Rest(a, 1)));
                    break;
                case "wait":
                    _waitFrames = Math.Max(0, (int)Number(a, 1));
                    break;
                case "show":
                    _out.WriteLine("--- screen (frame " + Time.frameCount + ", scene " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().path + ") ---");
                    _out.Write(UiStandInInput.DumpText());
                    _out.WriteLine("---");
                    break;
                case "browser":
                    Browse(a.Count > 1 && a[1] != "deny" ? a[1] : "tester", a.Contains("deny"));
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    _out.WriteLine("host: unknown command '" + a[0] + "'");
                    break;
            }
        }

        /// <summary>
        /// The browser's part of a sign-in: the last authorize URL the game opened is asked of the
        /// account stand-in (-accountService), which serves the providers' authorize paths, without
        /// following redirects; its Location, the game's loopback callback, is then asked. Runs
        /// beside the frames; the outcome is printed.
        /// </summary>
        private void Browse(string user, bool deny)
        {
            string url = StandInPlayer.OpenedUrls.FindLast(u => u.Contains("/oauth2/"));
            string[] args = StandInPlayer.CommandLineArgs;
            int i = Array.IndexOf(args, "-accountService");
            if (url == null || i < 0 || i + 1 >= args.Length)
            {
                throw new ArgumentException("no sign-in URL opened, or no -accountService");
            }
            string page = args[i + 1].TrimEnd('/') + new Uri(url).PathAndQuery + "&user=" + Uri.EscapeDataString(user) + (deny ? "&deny=1" : "");
            Task.Run(async () =>
            {
                try
                {
                    using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
                    using HttpResponseMessage answer = await browser.GetAsync(page);
                    if (answer.Headers.Location == null)
                    {
                        _out.WriteLine("host: browser: " + (int)answer.StatusCode + " from " + page);
                        return;
                    }
                    using HttpResponseMessage callback = await browser.GetAsync(answer.Headers.Location);
                    _out.WriteLine("host: browser: " + (int)callback.StatusCode + " from " + answer.Headers.Location.GetLeftPart(UriPartial.Path));
                }
                catch (HttpRequestException e)
                {
                    _out.WriteLine("host: browser: " + e.Message);
                }
            });
        }

        private static KeyCode Key(List<string> a, int i)
        {
            if (i < a.Count && StandInPlayer.TryParseKey(a[i], out KeyCode key))
            {
                return key;
            }
            throw new FormatException("no KeyCode named '" + (i < a.Count ? a[i] : "") + "'");
        }

        /// <summary>A screen point "x y" or an arena cell "cell x y" at a[i]; null when none stands there.</summary>
        private static Vector2? Point(List<string> a, int i, out int next)
        {
            next = i;
            if (i < a.Count && a[i] == "cell")
            {
                next = i + 3;
                var cell = new Cell((int)Number(a, i + 1), (int)Number(a, i + 2));
                Camera camera = Camera.main ?? throw new ArgumentException("no camera to find a cell with");
                SimulationRunner runner = UnityEngine.Object.FindAnyObjectByType<SimulationRunner>();
                float height = runner != null ? runner.SampleTerrainHeight(cell) : 0f;
                Vector3 screen = camera.WorldToScreenPoint(GridWorldMapping.CellCenterToWorld(cell, height));
                return new Vector2(screen.x, screen.y);
            }
            if (i + 1 < a.Count && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
            {
                next = i + 2;
                return new Vector2(x, Number(a, i + 1));
            }
            return null;
        }

        private static int Button(string name)
        {
            switch (name)
            {
                case "left": return 0;
                case "right": return 1;
                case "middle": return 2;
                default: throw new FormatException("no mouse button '" + name + "'");
            }
        }

        private static float Number(List<string> a, int i)
        {
            if (i < a.Count && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            throw new FormatException("a number is missing");
        }

        private static string Rest(List<string> a, int i) => i < a.Count ? string.Join(" ", a.GetRange(i, a.Count - i)) : "";

        private static string Typed(string text) => text.Replace("\\n", "\n");

        /// <summary>Splits on spaces; a double-quoted part is one argument.</summary>
        private static List<string> Split(string line)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim())
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (c == ' ' && !quoted)
                {
                    if (any)
                    {
                        parts.Add(current.ToString());
                    }
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any)
            {
                parts.Add(current.ToString());
            }
            return parts;
        }
    }
}
