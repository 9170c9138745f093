/*
 * Data shapes for the update manifest, marked serializable so their public fields map by name to
 * JSON keys. `UpdatePackage` is what `PackageDownload` uses: its `size` sets the expected file
 * length, the oversize cutoff and part of the disk-space figure, and its `sha256` is both the file
 * name and the expected digest. `ManifestResult` pairs a manifest with a `ManifestKind` and a
 * reason text.
 */
using System;

namespace Zalrotro.Presentation.Runtime.Updater
{
    /// <summary>
    /// 更新包の記述（目録の一欄）。
    /// </summary>
    [Serializable]
    public sealed class UpdatePackage
    {
        public string url;
        /// <summary>
        /// Exact byte length of the package; a finished file of any other length is refused.
        /// </summary>
        public long size;
        /// <summary>
        /// Must be lowercase hex, since `PackageDownload` compares its own lowercase digest to it
        /// exactly.
        /// </summary>
        public string sha256;
        /// <summary>
        /// Used only in the shown code, together with `size` and 200 MiB, to report the space
        /// needed after a full disk.
        /// </summary>
        public long unpackedSize;
    }

    /// <summary>
    /// 更新の目録（署名済み記録のペイロード）。
    /// </summary>
    [Serializable]
    public sealed class UpdateManifest
    {
        public int schema;
        public string game;
        public string platform;
        public int seq;
        public string buildId;
        public string version;
        public int protocolVersion;
        public string published;
        public UpdatePackage package;
        public string root;                // 包の中の最上位ディレクトリ名
        public string[] entries;
        public int minUpdaterSchema;
    }

    /// <summary>目録の読み取り結果。</summary>
    public readonly struct ManifestResult
    {
        public readonly ManifestKind Kind;
        public readonly UpdateManifest Manifest;
        public readonly string Reason;
        public ManifestResult(ManifestKind kind, UpdateManifest manifest, string reason)
        {
            Kind = kind;
            Manifest = manifest;
            Reason = reason;
        }
    }
}
