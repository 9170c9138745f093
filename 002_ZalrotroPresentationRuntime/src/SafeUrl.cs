using System;
using UnityEngine;

namespace Zalrotro.Presentation.Runtime
{
    /// <summary>
    /// Refuses to open a link unless it is a real https page on the publisher's own domain, so a
    /// link string is never handed straight to Application.OpenURL. The host comparison is
    /// exact-or-subdomain, because a substring test would wave a lookalike host straight through.
    /// </summary>
    public static class SafeUrl
    {
        public const string AllowedHost = "store.example";

        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)) return false;
            // Plain http is refused, as is any other scheme.
            if (uri.Scheme != Uri.UriSchemeHttps) return false;
            // Credentials before the host are rejected outright.
            if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
            // IdnHost gives the punycode form, so Unicode lookalike hosts never compare equal to
            // the allowed host.
            string host = uri.IdnHost.ToLowerInvariant();
            // The leading dot makes "shop.store.example" pass while "evilstore.example" fails.
            return host == AllowedHost || host.EndsWith("." + AllowedHost, StringComparison.Ordinal);
        }

        public static bool TryOpen(string url)
        {
            if (!IsAllowed(url))
            {
                Debug.LogWarning("Refused to open a URL that is not https on " + AllowedHost);
                return false;
            }
            Application.OpenURL(url);
            return true;
        }
    }
}
