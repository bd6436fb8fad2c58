using System.Net;

namespace Valdetec.Core.Crypto;

/// <summary>Which addresses an update may be fetched from.</summary>
public static class UpdateUriPolicy
{
    /// <summary>
    /// True only for an absolute https address with no user info, the default port, and a DNS host
    /// name: not an IP literal and not localhost.
    /// </summary>
    public static bool IsTrusted(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        return uri.IsAbsoluteUri
            && uri.Scheme == Uri.UriSchemeHttps
            && string.IsNullOrEmpty(uri.UserInfo)
            && uri.IsDefaultPort
            && uri.HostNameType == UriHostNameType.Dns
            && !IPAddress.TryParse(uri.Host, out _)
            && !uri.IsLoopback
            && !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
    }
}
