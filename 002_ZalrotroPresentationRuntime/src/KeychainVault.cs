// The desktop player's ITokenVault on the macOS keychain, through the legacy SecKeychain*
// API over P/Invoke: one generic-password item, keyed by the service and account given at
// construction (DefaultService / DefaultAccount).
//
// Save deletes first, then adds. Every entry point is try/catch-wrapped: no keychain, a
// locked keychain or a declined access prompt all mean "no token", never a crash.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalrotro.Presentation.Runtime {
    /// <summary>The OS keychain entry the session token lives in.</summary>
    public sealed class KeychainVault : ITokenVault {
        public const string DefaultService = "com.zalrotro.game";
        public const string DefaultAccount = "session";

        const string Security = "/System/Library/Frameworks/Security.framework/Security";
        const int ErrSecSuccess = 0;

        readonly byte[] _service;
        readonly byte[] _account;

        [DllImport(Security, EntryPoint = "SecKeychainAddGenericPassword")]
        static extern int SecKeychainAddGenericPassword(IntPtr keychain, uint serviceLength, byte[] service,
            uint accountLength, byte[] account, uint passwordLength, byte[] password, IntPtr itemRef);

        [DllImport(Security, EntryPoint = "SecKeychainFindGenericPassword")]
        static extern int SecKeychainFindGenericPassword(IntPtr keychainOrArray, uint serviceLength, byte[] service,
            uint accountLength, byte[] account, out uint passwordLength, out IntPtr passwordData, out IntPtr itemRef);

        [DllImport(Security, EntryPoint = "SecKeychainItemDelete")]
        static extern int SecKeychainItemDelete(IntPtr itemRef);

        [DllImport(Security, EntryPoint = "SecKeychainItemFreeContent")]
        static extern int SecKeychainItemFreeContent(IntPtr attributes, IntPtr data);

        [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation", EntryPoint = "CFRelease")]
        static extern void CFRelease(IntPtr cf);

        public KeychainVault(string service, string account) {
            _service = Encoding.UTF8.GetBytes(service);
            _account = Encoding.UTF8.GetBytes(account);
        }

        /// <summary>
        /// Deletes before adding because the keychain refuses to add a second generic-password item
        /// with the same service and account, so an overwrite would otherwise fail.
        /// </summary>
        public bool TrySave(string token) {
            try {
                Delete();
                byte[] data = Encoding.UTF8.GetBytes(token);
                // IntPtr.Zero for the keychain means the default keychain. IntPtr.Zero for itemRef
                // means no item reference comes back, so there is nothing to release here.
                int status = SecKeychainAddGenericPassword(IntPtr.Zero, (uint)_service.Length, _service,
                    (uint)_account.Length, _account, (uint)data.Length, data, IntPtr.Zero);
                return status == ErrSecSuccess;
            } catch (Exception) {
                // A false return leaves no item behind only if Delete already ran. A throw after
                // Delete means the old token is gone too.
                return false; // no keychain daemon (headless test host, sandbox, Linux): no token, not a crash
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the item is missing, when the keychain is
        /// unavailable, or when the stored password is empty.
        /// </summary>
        public string TryLoad() {
            try {
                uint length;
                IntPtr data, item;
                int status = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)_service.Length, _service,
                    (uint)_account.Length, _account, out length, out data, out item);
                if (status != ErrSecSuccess) return null;
                // Once the find call succeeds, the keychain owns both data and item. The finally
                // block frees them on every path, including a failed copy or decode.
                try {
                    byte[] bytes = new byte[(int)length];
                    Marshal.Copy(data, bytes, 0, (int)length);
                    // An empty stored password counts as "no token", the same as a missing item.
                    return length == 0 ? null : Encoding.UTF8.GetString(bytes);
                } finally {
                    // The password buffer must be freed with SecKeychainItemFreeContent, not
                    // CFRelease.
                    SecKeychainItemFreeContent(IntPtr.Zero, data);
                    if (item != IntPtr.Zero) CFRelease(item);
                }
            } catch (Exception) {
                return null; // no keychain daemon, sandbox, whatever: no token, not a crash
            }
        }

        /// <summary>
        /// Looks the item up again to get its reference. The password data that comes back with it
        /// is unused and is only freed.
        /// </summary>
        public void Delete() {
            try {
                IntPtr data, item;
                uint length;
                int status = SecKeychainFindGenericPassword(IntPtr.Zero, (uint)_service.Length, _service,
                    (uint)_account.Length, _account, out length, out data, out item);
                // A failed lookup, including "not found", is treated as nothing to delete.
                if (status != ErrSecSuccess) return;
                if (data != IntPtr.Zero) SecKeychainItemFreeContent(IntPtr.Zero, data);
                if (item == IntPtr.Zero) return;
                // Deleting removes the item from the keychain, but the reference returned by the
                // find call still has to be released.
                SecKeychainItemDelete(item);
                CFRelease(item);
            } catch (Exception) {
                // no keychain daemon; nothing there to delete in the first place
            }
        }
    }
}
