using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalrotro.Presentation.Runtime.Updater
{
    // The ONE-INSTALLER lock: kernel-enforced exclusion between two installers
    // working on the same update folder.
    //
    // On Windows it is an exclusive FileStream (FileShare.None); elsewhere it is
    // flock(LOCK_EX|LOCK_NB) on an open descriptor. A second caller gets null
    // instead of waiting, and the lock is released when the process exits.

    public sealed class UpdateLock : IDisposable
    {
        /// <summary>
        /// Holds the Windows lock; closing it releases the lock.
        /// </summary>
        private FileStream _stream;       // Windows
        /// <summary>
        /// -1 means no descriptor is held.
        /// </summary>
        private int _fd = -1;             // POSIX

        // <sys/file.h>: LOCK_EX=0x2, LOCK_NB=0x4, LOCK_UN=0x8.
        [DllImport("libc", EntryPoint = "open")] private static extern int open_(string path, int flags);
        /// <summary>
        /// Closing the descriptor also drops the flock.
        /// </summary>
        [DllImport("libc", EntryPoint = "close")] private static extern int close_(int fd);
        [DllImport("libc", EntryPoint = "flock")] private static extern int flock_(int fd, int op);

        /// <summary>
        /// Private so a lock object exists only through TryAcquire.
        /// </summary>
        private UpdateLock() { }

        /// <returns>null when another installer holds the folder right now.</returns>
        public static UpdateLock TryAcquire(string updateDir)
        {
            try
            {
                // The lock file lives inside the update folder, so the folder must exist first.
                Directory.CreateDirectory(updateDir);
                string path = Path.Combine(updateDir, "lock");
                var h = new UpdateLock();
                if (Path.DirectorySeparatorChar == '\\')
                {
                    // FileShare.None makes a second open fail with IOException, which maps to null
                    // below.
                    h._stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return h;
                }

                // flock wants an open descriptor, and close() releases the lock —
                // the descriptor stays open for as long as this object lives.
                if (!File.Exists(path)) File.WriteAllText(path, "");
                // Flag 2 is O_RDWR; no O_CREAT, hence the file is created just above.
                int fd = open_(path, 2);                       // O_RDWR
                if (fd < 0) return null;
                // Non-blocking: a held lock fails at once instead of waiting; the descriptor is
                // closed so it does not leak.
                if (flock_(fd, 0x2 | 0x4) != 0) { close_(fd); return null; }
                h._fd = fd;
                return h;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A missing libc entry point on this platform also yields null, indistinguishable
                // from contention.
                return null;     // somebody holds it, or the folder is unusable
            }
        }

        public void Dispose()
        {
            // Safe to call twice: fields are reset, so a second Dispose does nothing.
            _stream?.Dispose();
            _stream = null;
            // 0x8 is LOCK_UN; close alone would also release it.
            if (_fd >= 0) { flock_(_fd, 0x8); close_(_fd); }
            _fd = -1;
        }
    }
}
