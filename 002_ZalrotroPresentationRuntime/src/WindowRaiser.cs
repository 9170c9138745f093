// Best-effort raise of this player's own window: user32 on Windows, the Objective-C runtime
// on macOS, P/Invoke only. Everything is wrapped in try/catch: a headless/batchmode run has
// no window to raise, and this is presentation-only polish.
using System;
using System.Runtime.InteropServices;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>
    /// Every failure is swallowed, so callers get no signal on whether the window actually came
    /// forward.
    /// </summary>
    public static class WindowRaiser {
        const int SwRestore = 9;

        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

        const string ObjC = "/usr/lib/libobjc.A.dylib";
        [DllImport(ObjC)] static extern IntPtr objc_getClass(string name);
        [DllImport(ObjC)] static extern IntPtr sel_registerName(string name);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern IntPtr MsgSend(IntPtr receiver, IntPtr selector);
        [DllImport(ObjC, EntryPoint = "objc_msgSend")]
        static extern void MsgSendBool(IntPtr receiver, IntPtr selector,
            [MarshalAs(UnmanagedType.I1)] bool flag);

        /// <summary>Best-effort foreground/focus for this player's own window.</summary>
        public static void Raise() {
            try {
                // On any other platform, Linux included, this does nothing.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) RaiseWindows();
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) RaiseMac();
            } catch (Exception) {
                // no app window handle (batchmode/headless), or a locked-down environment:
                // nothing to raise.
            }
        }

        /// <summary>Reads the current process's own main window handle, restores it if
        /// minimised and brings it to the front.</summary>
        static void RaiseWindows() {
            IntPtr h = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            if (h == IntPtr.Zero) return;             // batchmode/headless: nothing to raise
            // A minimised window must be restored first, otherwise bringing it forward leaves it
            // iconic.
            if (IsIconic(h)) ShowWindow(h, SwRestore);
            // Calls both APIs because Windows may refuse SetForegroundWindow alone for a process
            // that does not already own the foreground. SwitchToThisWindow is a second attempt.
            SwitchToThisWindow(h, true);
            SetForegroundWindow(h);
        }

        /// <summary>Through the Objective-C runtime: +[NSApplication sharedApplication], then
        /// -activateIgnoringOtherApps:.</summary>
        static void RaiseMac() {
            // objc_getClass returns zero if AppKit is not loaded. Messaging nil through
            // objc_msgSend returns nil, which the check below catches.
            IntPtr appClass = objc_getClass("NSApplication");
            IntPtr app = MsgSend(appClass, sel_registerName("sharedApplication"));
            if (app == IntPtr.Zero) return;
            // Passing true activates the app even when another app is currently active.
            MsgSendBool(app, sel_registerName("activateIgnoringOtherApps:"), true);
        }
    }
}
