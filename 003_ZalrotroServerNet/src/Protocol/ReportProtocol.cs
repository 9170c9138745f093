using System;

// Problem reports and client crash logs are uploaded as chunks.
namespace Zalrotro.Server.Net.Protocol
{
    public static class ReportLimits
    {
        public const int ReportIdBytes = 16;   // Guid
        public const int Sha256Bytes = 32;

        /// <summary>
        /// At 400 bytes per chunk, a full 2.5 MiB report (2621440 bytes) needs 6554 chunks; six per
        /// tick is 2400 bytes per tick.
        /// </summary>
        public const int MaxChunkPayloadBytes = 400;
        public const int DefaultChunksPerTick = 6;

        public const int MaxTextChars = 2000;
        public const int MaxScreenshotBytes = 1572864;   // 1.5 MiB
        public const int MaxPlayerLogBytes = 1048576;    // 1 MiB
        /// <summary>
        /// Below the sum of the screenshot and log ceilings (2.5 MiB), so both sections at maximum
        /// cannot fit in one report.
        /// </summary>
        public const int MaxReportBytes = 2621440;       // whole-body ceiling (2.5 MiB)

        public const int MaxMetaJsonBytes = 3072;
    }

    public enum ReportKind : byte
    {
        Feedback = 0,
        ClientCrash = 1,
    }

    // Section tag for reassembled uploads: metaJson, text, screenshot, lastPlayerLog
    public enum ReportSectionTag : byte
    {
        MetaJson = 1,
        Text = 2,
        Screenshot = 3,
        PlayerLog = 4,
    }

    /// <summary>
    /// Byte values travel on the wire; keep existing numbers fixed when adding statuses.
    /// </summary>
    public enum ReportAckStatus : byte
    {
        Accepted = 0,
        TooLarge = 1,
        RateLimited = 2,
        QuotaFull = 3,
        BadHash = 4,
        Malformed = 5,
        Timeout = 6,
        ServerError = 7,
    }
}
