/*
 * Stores the signed-in session token so a later launch can reuse it, choosing the storage by
 * platform. All vaults share three calls: TrySave reports success as a bool, TryLoad returns null
 * when there is nothing usable, and Delete removes the token. On Windows the token is encrypted
 * with per-user DPAPI through crypt32 and swapped into a file via a temporary copy. macOS uses a
 * Keychain vault, and every other case keeps the token in memory for the life of the process.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Zalrotro.Presentation.Runtime.Updater;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>Keeps the session in memory only; nothing survives the process.</summary>
    public sealed class MemoryVault : ITokenVault
    {
        private string? _token;

        public bool TrySave(string token)
        {
            _token = token;
            return true;
        }

        public string? TryLoad() => _token;

        public void Delete() => _token = null;
    }

    /// <summary>
    /// Keeps the session as one DPAPI-protected blob in the profile directory, written through a
    /// temporary file. A refused protect call leaves the previous file untouched.
    /// </summary>
    public sealed class DpapiFileVault : ITokenVault
    {
        public const string FileName = "session.dat";

        private readonly string _path;
        private readonly Func<byte[], byte[]> _protect;
        private readonly Func<byte[], byte[]> _unprotect;

        public DpapiFileVault(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
        {
            _path = path;
            _protect = protect;
            _unprotect = unprotect;
        }

        public bool TrySave(string token)
        {
            try
            {
                // Encrypt first and return before any file work if protection yields nothing, so a
                // failed seal leaves the existing session file as it was.
                byte[] sealedBytes = _protect(Encoding.UTF8.GetBytes(token));
                if (sealedBytes is null || sealedBytes.Length == 0)
                    return false;
                // GetDirectoryName returns null for a root path; falling back to "." keeps
                // CreateDirectory from being handed null.
                Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
                // Writing to a sibling .tmp file and then swapping it in keeps a crash mid-write
                // from leaving a half-written session file. File.Replace is used when the target
                // exists because File.Move will not overwrite it.
                string pending = _path + ".tmp";
                File.WriteAllBytes(pending, sealedBytes);
                if (File.Exists(_path))
                    File.Replace(pending, _path, null);
                else
                    File.Move(pending, _path);
                return true;
            }
            catch (Exception)
            {
                // Any IO or protection error is reported as a failed save rather than thrown to
                // the caller.
                return false;
            }
        }

        public string? TryLoad()
        {
            try
            {
                if (!File.Exists(_path))
                    return null;
                // A blob that fails to unprotect, for example one sealed under another Windows
                // user or with different entropy, comes back as null here and so reads as no
                // stored session.
                byte[]? bytes = _unprotect(File.ReadAllBytes(_path));
                return bytes is null || bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Delete()
        {
            try
            {
                // Deletion errors are swallowed, so the caller cannot tell whether the file is
                // actually gone.
                if (File.Exists(_path))
                    File.Delete(_path);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>CurrentUser DPAPI through crypt32.dll; Windows only.</summary>
    public static class DpapiNative
    {
        /// <summary>
        /// Fixed entropy is mixed into every protect and unprotect call. A blob only opens with the
        /// same bytes, so changing this value makes existing session files unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZALROTRO.session.v1");
        /// <summary>
        /// The UI-forbidden flag makes the DPAPI calls fail instead of showing any prompt.
        /// </summary>
        private const int CryptProtectUiForbidden = 0x1;

        /// <summary>
        /// Mirrors the Win32 DATA_BLOB layout: a byte count followed by a pointer, in declaration
        /// order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(ref DataBlob dataIn, string? description,
            ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description,
            ref DataBlob entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);

        public static byte[] Protect(byte[] plain) => Run(plain, protect: true);
        public static byte[] Unprotect(byte[] blob) => Run(blob, protect: false);

        private static byte[]? Run(byte[] input, bool protect)
        {
            // Input and entropy are copied into unmanaged memory so the native calls receive
            // stable pointers.
            IntPtr inputPin = Marshal.AllocHGlobal(input.Length);
            IntPtr entropyPin = Marshal.AllocHGlobal(Entropy.Length);
            var output = default(DataBlob);
            try
            {
                Marshal.Copy(input, 0, inputPin, input.Length);
                Marshal.Copy(Entropy, 0, entropyPin, Entropy.Length);
                var inBlob = new DataBlob { cbData = input.Length, pbData = inputPin };
                var entropyBlob = new DataBlob { cbData = Entropy.Length, pbData = entropyPin };
                bool ok = protect
                    ? CryptProtectData(ref inBlob, "ZALROTRO", ref entropyBlob,
                        IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob,
                        IntPtr.Zero, IntPtr.Zero, CryptProtectUiForbidden, out output);
                if (!ok)
                    return null;
                // DPAPI allocates the output buffer itself, so the bytes are copied into a managed
                // array before the finally block releases that buffer with LocalFree.
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // The output starts zeroed, so LocalFree runs only when the call handed back a
                // buffer.
                if (output.pbData != IntPtr.Zero)
                    LocalFree(output.pbData);
                Marshal.FreeHGlobal(inputPin);
                Marshal.FreeHGlobal(entropyPin);
            }
        }
    }

    public static class TokenVaults
    {
        /// <summary>
        /// Windows keeps the session in a DPAPI file. Elsewhere, rehearsal runs and debug
        /// visual-smoke runs keep it in memory, macOS uses a Keychain item, and anything else
        /// keeps it in memory.
        /// </summary>
        public static ITokenVault CreateDefault(string profileDirectory)
        {
            // The Windows branch comes first, so the rehearsal and visual-smoke checks below only
            // choose the vault on other platforms.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return new DpapiFileVault(Path.Combine(profileDirectory, DpapiFileVault.FileName),
                    DpapiNative.Protect, DpapiNative.Unprotect);
            // Automated runs never touch the stored session.
            if (UpdateService.Rehearsal)
                return new MemoryVault();
            string[] args = Environment.GetCommandLineArgs();
            // The visual-smoke memory vault needs both the command-line flag and a debug build; a
            // release build with the flag falls through to the platform choice.
            if (System.Array.IndexOf(args, "-visualSmoke") >= 0 && Debug.isDebugBuild)
                return new MemoryVault();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                return new KeychainVault("com.zalrotro.game", "session");
            return new MemoryVault();
        }
    }
}
