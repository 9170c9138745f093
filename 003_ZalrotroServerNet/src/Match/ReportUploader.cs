using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Zalrotro.Server.Net.Protocol;

namespace Zalrotro.Server.Net.Match
{
    /// <summary>
    /// What a player sent in, before it is cut into packets — a bug report or
    /// an automatic crash report.
    /// </summary>
    public sealed class ReportRequest
    {
        /// <summary>Feedback for a bug report; ClientCrash after a crash.</summary>
        public ReportKind Kind { get; set; }
        public ReportMeta Meta { get; set; } = new ReportMeta();

        /// <summary>At most 2,000 characters of bug text.</summary>
        public string? Text { get; set; }

        /// <summary>PNG or JPEG, at most 1.5 MiB.</summary>
        public byte[]? Screenshot { get; set; }

        /// <summary>ClientCrash only — the player log, at most 1 MiB.</summary>
        public byte[]? PlayerLog { get; set; }
    }

    public enum ReportUploadState
    {
        Idle,
        Sending,
        AwaitingAck,
        Finished,
        /// <summary>No ack arrived in time.</summary>
        TimedOut,
    }

    /// <summary>
    /// Uploads one report over the reliable lane and waits for the server's
    /// verdict. Transport-agnostic: the caller supplies the send delegate and the
    /// acknowledged tick. One upload at a time — a second Start while one is in
    /// flight is refused.
    /// </summary>
    public sealed class ReportUploader
    {
        /// <summary>Pumps without an ack before the upload gives up.</summary>
        public const int AckTimeoutPumps = 600;

        /// <summary>
        /// The stream is cut into 400-byte chunks. For example, a 1,001-byte stream becomes 3
        /// chunks of 400, 400 and 201 bytes.
        /// </summary>
        private const int ChunkBytes = ReportLimits.MaxChunkPayloadBytes;
        private const int MaxMetaBytes = ReportLimits.MaxMetaJsonBytes;
        private const int MaxTextChars = ReportLimits.MaxTextChars;
        private const int MaxScreenshotBytes = ReportLimits.MaxScreenshotBytes;
        private const int MaxPlayerLogBytes = ReportLimits.MaxPlayerLogBytes;
        /// <summary>
        /// The limit applies to the built container, framing included. So meta, text, screenshot
        /// and log can each be within their own limits and still be rejected here.
        /// </summary>
        private const int MaxReportBytes = ReportLimits.MaxReportBytes;

        private readonly IdCatalogue _catalogue;
        private readonly Func<long> _ackedTick;
        private readonly Action<byte[]> _sendReliable;
        private byte[]? _stream;
        private byte[]? _sha;
        private uint _nextChunk;      // chunks already queued
        private uint _chunkCount;
        private bool _beginSent;
        private bool _endSent;
        private int _pumpsSinceEnd;
        private ReportKind _kind;

        /// <param name="ackedTick">The newest tick the server has acknowledged.</param>
        /// <param name="sendReliable">Carries one datagram on the reliable ordered lane.</param>
        /// <param name="chunksPerPump">Most packets queued per <see cref="Pump"/> call.</param>
        public ReportUploader(IdCatalogue catalogue, Func<long> ackedTick,
            Action<byte[]> sendReliable, int chunksPerPump = ReportLimits.DefaultChunksPerTick)
        {
            _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            _ackedTick = ackedTick ?? throw new ArgumentNullException(nameof(ackedTick));
            _sendReliable = sendReliable ?? throw new ArgumentNullException(nameof(sendReliable));
            if (chunksPerPump < 1) throw new ArgumentOutOfRangeException(nameof(chunksPerPump));
            ChunksPerPump = chunksPerPump;
        }

        public int ChunksPerPump { get; }
        public ReportUploadState State { get; private set; }
        public byte[] ReportId { get; private set; } = Array.Empty<byte>();
        public ReportAckStatus? Result { get; private set; }
        public uint ChunksTotal => _chunkCount;
        public uint ChunksSent => _nextChunk;
        public long StreamBytes => _stream?.Length ?? 0;
        public int PacketsSent { get; private set; }
        public bool IsBusy => State == ReportUploadState.Sending || State == ReportUploadState.AwaitingAck;

        /// <summary>Fires once when the verdict lands, with null on a timeout.</summary>
        public event Action<ReportAckStatus?>? Completed;

        /// <summary>
        /// Builds the container and arms the upload; the chunks and the End packet
        /// go out in later <see cref="Pump"/> calls. Returns the report id used.
        /// <paramref name="reportId"/> defaults to a fresh random one.
        /// </summary>
        public byte[] Start(ReportRequest request, byte[]? reportId = null)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // Idle, Finished and TimedOut all accept a new Start. Every piece of per-upload state
            // is reset further down.
            if (IsBusy) throw new InvalidOperationException("ReportUploader: an upload is already in progress.");

            var sections = new List<KeyValuePair<ReportSectionTag, byte[]>>();

            var meta = Encoding.UTF8.GetBytes((request.Meta ?? new ReportMeta()).ToJson());
            if (meta.Length > MaxMetaBytes)
                throw new ArgumentException("meta JSON is over 3 KB.", nameof(request));
            sections.Add(new KeyValuePair<ReportSectionTag, byte[]>(ReportSectionTag.MetaJson, meta));

            var text = request.Text ?? "";
            // Text is counted in UTF-16 characters, not in UTF-8 bytes.
            if (text.Length > MaxTextChars)
                throw new ArgumentException($"text is over {MaxTextChars} characters.", nameof(request));
            // Feedback made only of whitespace is refused. Text that is not all whitespace is sent
            // untrimmed.
            if (request.Kind == ReportKind.Feedback && text.Trim().Length == 0)
                throw new ArgumentException("a feedback report needs text.", nameof(request));
            if (text.Length > 0)
                sections.Add(new KeyValuePair<ReportSectionTag, byte[]>(
                    ReportSectionTag.Text, Encoding.UTF8.GetBytes(text)));

            if (request.Screenshot != null)
            {
                if (request.Kind != ReportKind.Feedback)
                    throw new ArgumentException("only a feedback report carries a screenshot.", nameof(request));
                if (request.Screenshot.Length > MaxScreenshotBytes)
                    throw new ArgumentException("screenshot is over 1.5 MiB.", nameof(request));
                // Only the bytes are checked for PNG or JPEG, through
                // ReportContainer.ImageExtension, not any file name.
                if (ReportContainer.ImageExtension(request.Screenshot) == null)
                    throw new ArgumentException("screenshot is not a PNG or JPEG.", nameof(request));
                sections.Add(new KeyValuePair<ReportSectionTag, byte[]>(
                    ReportSectionTag.Screenshot, request.Screenshot));
            }

            // A crash report must carry a non-empty log. Any other kind must carry none at all,
            // and even an empty array counts as carrying one.
            if (request.Kind == ReportKind.ClientCrash && (request.PlayerLog == null || request.PlayerLog.Length == 0))
                throw new ArgumentException("a crash report needs the player log.", nameof(request));
            if (request.PlayerLog != null)
            {
                if (request.Kind != ReportKind.ClientCrash)
                    throw new ArgumentException("only a crash report carries the player log.", nameof(request));
                if (request.PlayerLog.Length > MaxPlayerLogBytes)
                    throw new ArgumentException(
                        "player log is over 1 MiB; use ReportUploader.TailForUpload.", nameof(request));
                sections.Add(new KeyValuePair<ReportSectionTag, byte[]>(
                    ReportSectionTag.PlayerLog, request.PlayerLog));
            }

            byte[] stream = ReportContainer.Build(sections);
            if (stream.Length > MaxReportBytes)
                throw new ArgumentException("the report is over 2.5 MiB in total.", nameof(request));

            // All validation comes before this point, so a refused request leaves ReportId and
            // State as they were.
            ReportId = reportId ?? Guid.NewGuid().ToByteArray();
            // A caller-supplied id of the wrong length throws after ReportId has already been
            // overwritten, while State stays unchanged.
            if (ReportId.Length != ReportLimits.ReportIdBytes) throw new ArgumentException("reportId must be 16 bytes.", nameof(reportId));

            _stream = stream;
            using (var sha = SHA256.Create()) _sha = sha.ComputeHash(stream);
            _kind = request.Kind;
            // Ceiling division. An empty stream gives 0 chunks, and then Begin and End go out with
            // nothing in between.
            _chunkCount = (uint)((stream.Length + ChunkBytes - 1) / ChunkBytes);
            _nextChunk = 0;
            _beginSent = false;
            _endSent = false;
            _pumpsSinceEnd = 0;
            PacketsSent = 0;
            Result = null;
            State = ReportUploadState.Sending;
            return ReportId;
        }

        /// <summary>
        /// Call regularly while an upload is (or may be) busy:
        /// queues begin → up to <see cref="ChunksPerPump"/> packets → end, in order.
        /// Returns the number of packets queued this call.
        /// </summary>
        public int Pump()
        {
            // While waiting for the ack, each Pump call only advances the timeout. After 600
            // waiting pumps the next one marks the upload timed out and fires Completed with null.
            if (State == ReportUploadState.AwaitingAck)
            {
                if (++_pumpsSinceEnd > AckTimeoutPumps)
                {
                    State = ReportUploadState.TimedOut;
                    Completed?.Invoke(null);
                }
                return 0;
            }
            if (State != ReportUploadState.Sending || _stream == null || _sha == null) return 0;
            int queued = 0;
            // Begin takes one of the ChunksPerPump slots. With the default of 6, the first call
            // sends Begin and 5 chunks.
            if (!_beginSent)
            {
                // The acked tick is read again for every packet, so packets in one upload can
                // carry different ticks.
                Send(ReportUploadCodec.EncodeBegin(_ackedTick(), ReportId, _kind, (uint)_stream.Length, _catalogue));
                _beginSent = true;
                queued++;
            }
            while (queued < ChunksPerPump && _nextChunk < _chunkCount)
            {
                int offset = (int)_nextChunk * ChunkBytes;
                int length = Math.Min(ChunkBytes, _stream.Length - offset);
                Send(ReportUploadCodec.EncodeChunk(_ackedTick(), ReportId, _nextChunk,
                    _stream, offset, length, _catalogue));
                _nextChunk++;
                queued++;
            }
            // End goes out only when a slot is left in this call, so it may slip to the next Pump.
            // The ack timeout starts only once End is queued.
            if (_nextChunk >= _chunkCount && !_endSent && queued < ChunksPerPump)
            {
                Send(ReportUploadCodec.EncodeEnd(_ackedTick(), ReportId, _sha, _catalogue));
                _endSent = true;
                State = ReportUploadState.AwaitingAck;
                queued++;
            }
            return queued;
        }

        /// <summary>Feed every decoded report ack here; true when it answered this upload.</summary>
        public bool OnAck(byte[] reportId, ReportAckStatus status)
        {
            // The ack counts while still Sending, and not only when AwaitingAck, so an early ack
            // finishes the upload. Ids are compared byte by byte.
            if (!IsBusy || reportId == null || ReportId.Length != reportId.Length) return false;
            for (int i = 0; i < reportId.Length; i++)
                if (reportId[i] != ReportId[i]) return false;
            Result = status;
            State = ReportUploadState.Finished;
            _stream = null;     // the buffer is no longer needed
            Completed?.Invoke(status);
            return true;
        }

        /// <summary>Abandon an upload that never got its ack.</summary>
        public void Cancel()
        {
            if (!IsBusy) return;
            // Cancel fires no Completed event. Any ack that arrives later is ignored because
            // IsBusy is now false.
            State = ReportUploadState.Idle;
            _stream = null;
        }

        /// <summary>
        /// The last <paramref name="maxBytes"/> of a log — what a crash report
        /// sends when the file is larger.
        /// </summary>
        public static byte[] TailForUpload(byte[] log, int maxBytes = MaxPlayerLogBytes)
        {
            // A log within the limit is returned as the same array, not a copy.
            if (log.Length <= maxBytes) return log;
            var tail = new byte[maxBytes];
            Buffer.BlockCopy(log, log.Length - maxBytes, tail, 0, maxBytes);
            return tail;
        }

        private void Send(byte[] packet)
        {
            PacketsSent++;
            _sendReliable(packet);
        }
    }
}
