using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zalrotro.Presentation.Runtime
{
    // The browser sign-in catches its own callback: a throwaway HTTP listener on
    // 127.0.0.1. For Discord the client tries three ports in order; other
    // providers get a port picked by the system.
    public sealed class LoopbackListener : IDisposable
    {
        public static readonly int[] DiscordPorts = { 53811, 53812, 53813 };
        public const string CallbackPath = "/callback";
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);

        // One short request per connection ("Connection: close"); this cap stops
        // a connection from making the client buffer unbounded data before the
        // state check runs.
        private const int MaxRequestBytes = 8192;

        // Shown in the browser after the provider redirects back.
        public const string DonePageHtml =
            "<!doctype html><html lang=\"th\"><head><meta charset=\"utf-8\">"
            + "<title>ZALROTRO</title>"
            + "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
            + "</head><body style=\"font-family:sans-serif;background:#1b1626;"
            + "color:#f1e9d8;text-align:center;padding-top:20vh\">"
            + "<h2>กลับไปที่เกมได้เลย</h2>"
            + "<p>Return to the game. You can close this tab.</p>"
            + "</body></html>";

        private readonly TcpListener _listener;
        private bool _disposed;

        public int Port { get; }
        public string RedirectUri => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + CallbackPath;

        public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(5);

        private LoopbackListener(TcpListener listener, int port)
        {
            _listener = listener;
            Port = port;
        }

        // Binds the first port in `ports` that is free. ExclusiveAddressUse keeps a
        // second instance of the same client off our port instead of sharing it.
        public static LoopbackListener TryBind(IReadOnlyList<int> ports)
        {
            foreach (int port in ports)
            {
                TcpListener l = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
                try
                {
                    // Backlog 4: only a handful of pending browser connections are queued while
                    // one is being handled.
                    l.Start(4);
                    // With port 0 the system picks a port, so the real one is read back from
                    // LocalEndpoint rather than taken from the list.
                    return new LoopbackListener(l, ((IPEndPoint)l.LocalEndpoint).Port);
                }
                catch (SocketException)
                {
                    // A port already in use throws here; the listener is stopped and the next port
                    // tried.
                    l.Stop();
                }
            }

            // Null means every port in the list was taken.
            return null;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                _listener.Stop();
            }
            catch (Exception) { }
        }

        // Accepts connections until one carries a matching callback, the timeout
        // fires, the caller cancels, or Dispose runs. A connection that is not our
        // callback (a browser prefetch, a stray request) is answered and dropped
        // without ending the wait, so a stray hit cannot cancel a real sign-in.
        public async Task<LoopbackResult> WaitAsync(string expectedState, TimeSpan timeout, CancellationToken cancel)
        {
            using (CancellationTokenSource overall = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                overall.CancelAfter(timeout);
                try
                {
                    while (true)
                    {
                        Task<TcpClient> accept = _listener.AcceptTcpClientAsync();
                        // Racing the accept against an infinite delay tied to the linked token is
                        // how the timeout and outside cancel interrupt AcceptTcpClientAsync, which
                        // takes no token of its own.
                        if (await Task.WhenAny(accept, Task.Delay(-1, overall.Token)).ConfigureAwait(false) != accept)
                        {
                            // Timeout or an outside cancel won the race; the stranded
                            // accept's fault is observed here.
                            accept.ContinueWith(t => { var _ = t.Exception; },
                                TaskContinuationOptions.OnlyOnFaulted);
                            // The caller's own token decides the label: if it is set the caller
                            // asked to stop, otherwise only the timeout can have fired the linked
                            // source.
                            return new LoopbackResult(cancel.IsCancellationRequested
                                ? LoopbackOutcome.Cancelled : LoopbackOutcome.TimedOut, "");
                        }

                        // Each connection is closed after one answer, whatever its outcome, so the
                        // next loop turn always starts a fresh accept.
                        using (TcpClient client = await accept.ConfigureAwait(false))
                        {
                            LoopbackResult? r = await HandleAsync(client, expectedState, overall.Token).ConfigureAwait(false);
                            if (r != null)
                                return r.Value;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    return new LoopbackResult(cancel.IsCancellationRequested
                        ? LoopbackOutcome.Cancelled : LoopbackOutcome.TimedOut, "");
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException || e is InvalidOperationException)
                {
                    // Dispose stops the listener, which faults the pending accept with one of
                    // these; that is reported as a cancel, not an error.
                    return new LoopbackResult(LoopbackOutcome.Cancelled, "");
                }
            }
        }

        // Returns the outcome for a request that IS our callback, or null for
        // anything else (prefetch, wrong path) after answering it.
        private async Task<LoopbackResult?> HandleAsync(TcpClient client, string expectedState, CancellationToken overall)
        {
            NetworkStream stream = client.GetStream();
            using (CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(overall))
            {
                readCts.CancelAfter(ReadTimeout);
                // Closing the client on timeout unblocks a ReadAsync that ignores the token, so a
                // silent connection cannot hold the wait past ReadTimeout.
                using (readCts.Token.Register(client.Close))
                {
                    try
                    {
                        string head = await ReadHeadAsync(stream, readCts.Token).ConfigureAwait(false);
                        if (head == null)
                            return null;
                        string path, host;
                        Dictionary<string, string> q;
                        // A wrong path or Host header gets a 404 and the wait continues; only a
                        // request for our callback path on our own host name goes on to the state
                        // check.
                        if (!TryParseRequest(head, out path, out q, out host) || path != CallbackPath || !HostOk(host))
                        {
                            await WriteAsync(stream, 404, "text/plain", "Not found").ConfigureAwait(false);
                            return null;
                        }

                        string state;
                        q.TryGetValue("state", out state);
                        // A missing state leaves `state` null, which FixedTimeEquals treats as a
                        // mismatch, so a callback without state never completes the sign-in.
                        if (!FixedTimeEquals(state, expectedState))
                        {
                            await WriteAsync(stream, 400, "text/plain", "Bad request").ConfigureAwait(false);
                            return null;
                        }

                        // The done page is sent before code or denial is read, so the browser
                        // shows it in both cases.
                        await WriteAsync(stream, 200, "text/html; charset=utf-8", DonePageHtml).ConfigureAwait(false);
                        string code;
                        if (q.TryGetValue("code", out code) && !string.IsNullOrEmpty(code))
                            return new LoopbackResult(LoopbackOutcome.Code, code);
                        // A provider denial arrives as an error query with no code.
                        return new LoopbackResult(LoopbackOutcome.Denied, "");
                    }
                    catch (Exception e) when (e is IOException || e is SocketException
                        || e is ObjectDisposedException || e is OperationCanceledException)
                    {
                        // A reset, timed-out or torn connection counts as a stray hit: null keeps
                        // the outer loop waiting instead of ending the sign-in.
                        return null;
                    }
                }
            }
        }

        // Reads up to the blank line ending the request head. Null when the
        // connection closes or the cap is reached before the head is complete.
        private static async Task<string> ReadHeadAsync(NetworkStream stream, CancellationToken token)
        {
            byte[] buf = new byte[MaxRequestBytes];
            int used = 0;
            while (used < buf.Length)
            {
                int n = await stream.ReadAsync(buf, used, buf.Length - used, token).ConfigureAwait(false);
                if (n == 0)
                    return null;
                used += n;
                // The whole buffer is re-decoded after each read so a "\r\n\r\n" split across two
                // reads is still found; at most 8192 bytes keeps this cheap.
                string text = Encoding.ASCII.GetString(buf, 0, used);
                if (text.Contains("\r\n\r\n"))
                    return text;
            }
            // Reaching the cap without a blank line drops the request, so a head of 8192 bytes or
            // more is never parsed.
            return null;
        }

        // Host header must be the loopback address or localhost with our port;
        // a request under any other name is rejected.
        private bool HostOk(string host)
        {
            return host == "127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture)
                || host == "localhost:" + Port.ToString(CultureInfo.InvariantCulture);
        }

        public static bool TryParseRequest(string head, out string path, out Dictionary<string, string> query, out string host)
        {
            path = "";
            query = new Dictionary<string, string>(StringComparer.Ordinal);
            host = "";

            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // The request line must be exactly three space-separated parts, GET and an HTTP/1.x
            // version; anything else fails the parse.
            string[] req = lines[0].Split(' ');
            if (req.Length != 3 || req[0] != "GET" || !req[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                return false;

            string target = req[1];
            int q = target.IndexOf('?');
            path = q < 0 ? target : target.Substring(0, q);
            if (q >= 0)
            {
                foreach (string pair in target.Substring(q + 1).Split('&'))
                {
                    if (pair.Length == 0)
                        continue;
                    int eq = pair.IndexOf('=');
                    // '+' is turned into a space before unescaping, so a literal plus must arrive
                    // as %2B; a key repeated in the query keeps its last value.
                    string k = Uri.UnescapeDataString((eq < 0 ? pair : pair.Substring(0, eq)).Replace('+', ' '));
                    string v = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                    query[k] = v;
                }
            }

            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("Host:", StringComparison.OrdinalIgnoreCase))
                    host = lines[i].Substring(5).Trim();
            }

            return true;
        }

        // Compares the UTF-8 bytes without a per-byte early exit; a length
        // mismatch is folded into the result instead of returning early.
        public static bool FixedTimeEquals(string a, string b)
        {
            if (a == null || b == null)
                return false;
            byte[] x = Encoding.UTF8.GetBytes(a);
            byte[] y = Encoding.UTF8.GetBytes(b);
            // Differing lengths leave a nonzero bit in diff, so the loop over the shorter length
            // cannot report a match by prefix.
            int diff = x.Length ^ y.Length;
            for (int i = 0; i < x.Length && i < y.Length; i++)
                diff |= x[i] ^ y[i];
            return diff == 0;
        }

        private static async Task WriteAsync(NetworkStream stream, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            string head =
                "HTTP/1.1 " + status.ToString(CultureInfo.InvariantCulture) + " "
                + (status == 200 ? "OK" : status == 400 ? "Bad Request" : "Not Found") + "\r\n"
                + "Content-Type: " + contentType + "\r\n"
                + "Content-Length: " + bytes.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + "Cache-Control: no-store\r\n"
                + "Referrer-Policy: no-referrer\r\n"
                + "Connection: close\r\n"
                + "\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        // The provider authorize URL the client opens in the browser. Response type
        // `code` (PKCE), state and the S256 challenge ride along; the verifier never
        // does.
        public static string AuthorizeUrl(LoginProvider provider, string clientId, string redirectUri, string state, string verifier)
        {
            bool discord = provider == LoginProvider.Discord;
            StringBuilder sb = new StringBuilder(discord
                ? "https://discord.com/oauth2/authorize?"
                : "https://accounts.google.com/o/oauth2/v2/auth?");
            sb.Append("client_id=").Append(Uri.EscapeDataString(clientId));
            sb.Append("&response_type=code");
            sb.Append("&redirect_uri=").Append(Uri.EscapeDataString(redirectUri));
            sb.Append("&scope=").Append(discord ? "identify" : "openid");
            sb.Append("&state=").Append(Uri.EscapeDataString(state));
            // Only the challenge derived from the verifier goes in the URL; the verifier stays in
            // the client for the token exchange.
            sb.Append("&code_challenge=").Append(Pkce.Challenge(verifier));
            sb.Append("&code_challenge_method=S256");
            return sb.ToString();
        }

        public static int[] PortsFor(LoginProvider provider)
        {
            // Port 0 asks the system for any free port; Discord gets the fixed list only.
            return provider == LoginProvider.Discord ? DiscordPorts : new[] { 0 };
        }
    }
}
