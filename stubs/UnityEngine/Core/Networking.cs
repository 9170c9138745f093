// Stand-in for the Unity engine (it can't be had here): UnityWebRequest handed on to HttpClient, holding only what the client calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        public virtual byte[] data => null;
        /// <summary>
        /// Always decodes as UTF-8 here, while Unity uses the charset named in the response's
        /// Content-Type header and falls back to UTF-8 only when none is given.
        /// </summary>
        public virtual string text { get { var d = data; return d == null ? null : Encoding.UTF8.GetString(d); } }
        public bool isDone { get; internal set; }
        public string error { get; internal set; }
        internal abstract void Begin();
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void Finish() { }
        internal virtual void Aborted() { }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        MemoryStream m_ms = new MemoryStream();
        public override byte[] data { get { lock (m_ms) return m_ms.ToArray(); } }
        internal override void Begin() { lock (m_ms) m_ms.SetLength(0); }
        internal override void Receive(byte[] buffer, int count) { lock (m_ms) m_ms.Write(buffer, 0, count); }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_path;
        FileStream m_fs;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_path = path; }
        readonly bool m_append;
        internal override void Begin()
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(m_path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            m_fs = new FileStream(m_path, m_append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
        }
        internal override void Receive(byte[] buffer, int count) => m_fs.Write(buffer, 0, count);
        internal override void Finish() { m_fs?.Dispose(); m_fs = null; }
        internal override void Aborted()
        {
            m_fs?.Dispose(); m_fs = null;
            if (removeFileOnAbort) { try { File.Delete(m_path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
        public override void Dispose() { m_fs?.Dispose(); m_fs = null; }
    }

    public abstract class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";

        /// <summary>
        /// Redirects follow SocketsHttpHandler's default limit of 50 hops, while Unity stops at 32
        /// by default and lets redirectLimit change that per request.
        /// </summary>
        static readonly HttpClient s_client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> m_headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource m_cts = new CancellationTokenSource();
        long m_downloaded;
        volatile bool m_finished;
        UnityWebRequestAsyncOperation m_op;
        bool m_aborted;

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref m_downloaded);
        public float downloadProgress { get; private set; }
        public ulong uploadedBytes { get; private set; }

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        public string GetRequestHeader(string name) => m_headers.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_op = new UnityWebRequestAsyncOperation { webRequest = this };
            var ct = m_cts.Token;
            Task.Run(() => RunAsync(ct));
            return m_op;
        }

        async Task RunAsync(CancellationToken ct)
        {
            Result r = Result.Success; string err = null;
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                if (timeout > 0) timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeout));
                var req = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.data != null)
                {
                    req.Content = new ByteArrayContent(uploadHandler.data);
                    var ctype = uploadHandler.contentType ?? GetRequestHeader("Content-Type");
                    if (!string.IsNullOrEmpty(ctype)) req.Content.Headers.TryAddWithoutValidation("Content-Type", ctype);
                }
                foreach (var kv in m_headers)
                {
                    if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) { req.Content?.Headers.Remove("Content-Type"); req.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value); }
                    else if (!req.Headers.TryAddWithoutValidation(kv.Key, kv.Value)) req.Content?.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                try
                {
                    using var resp = await s_client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token).ConfigureAwait(false);
                    uploadedBytes = (ulong)(uploadHandler?.data?.Length ?? 0);
                    responseCode = (long)resp.StatusCode;
                    long? total = resp.Content.Headers.ContentLength;
                    downloadHandler?.Begin();
                    using (var s = await resp.Content.ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false))
                    {
                        var buf = new byte[81920];
                        int n;
                        while ((n = await s.ReadAsync(buf, 0, buf.Length, timeoutCts.Token).ConfigureAwait(false)) > 0)
                        {
                            downloadHandler?.Receive(buf, n);
                            Interlocked.Add(ref m_downloaded, n);
                            if (total > 0) downloadProgress = (float)Interlocked.Read(ref m_downloaded) / total.Value;
                        }
                    }
                    downloadHandler?.Finish();
                    downloadProgress = 1f;
                    if (responseCode >= 400) { r = Result.ProtocolError; err = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    r = Result.ConnectionError; err = "Request timeout";
                }
            }
            catch (OperationCanceledException) { r = Result.ConnectionError; err = "Request aborted"; }
            catch (HttpRequestException e) { r = Result.ConnectionError; err = e.InnerException?.Message ?? e.Message; }
            catch (IOException e) { r = Result.DataProcessingError; err = e.Message; }
            catch (Exception e) { r = Result.ConnectionError; err = e.Message; }
            if (r != Result.Success && r != Result.ProtocolError) { try { downloadHandler?.Aborted(); } catch (Exception) { } }
            result = r; error = err;
            if (downloadHandler != null) { downloadHandler.error = err; downloadHandler.isDone = true; }
            m_finished = true;
            MainThreadContext.Instance.Post(_ => m_op.Complete(), null);
        }

        public void Abort()
        {
            if (m_aborted || m_finished) return;
            m_aborted = true;
            m_cts.Cancel();
        }

        public void Dispose()
        {
            if (!m_finished) Abort();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
