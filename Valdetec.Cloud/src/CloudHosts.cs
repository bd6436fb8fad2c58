namespace Valdetec.Cloud;

/// <summary>
/// Where a sign-in window may stand, and where a request from inside it may be sent.
/// <see cref="MayShow"/> judges the pages shown, <see cref="MayAsk"/> the requests sent.
/// </summary>
static class CloudHosts
{
    /// <summary>Whether the window may show <paramref name="address"/>: no address, <c>about:blank</c>,
    /// or an https page under one of the shown domains.</summary>
    public static bool MayShow(Uri? address) =>
        address is null
        || address.IsAbsoluteUri
           && (string.Equals(address.OriginalString, "about:blank", StringComparison.OrdinalIgnoreCase)
               || IsHttps(address) && Family(address.Host, Shown) is not null);

    /// <summary>Whether a request from inside the window may be sent to <paramref name="address"/>.</summary>
    public static bool MayAsk(Uri address) =>
        address.IsAbsoluteUri && IsHttps(address) && Family(address.Host, Asked) is not null;

    /// <summary>Whether a cookie domain belongs to one of the asked domains.</summary>
    public static bool IsApple(string? domain) =>
        !string.IsNullOrEmpty(domain) && Family(domain.TrimStart('.'), Asked) is not null;

    /// <summary>The asked domain <paramref name="address"/> falls under, or "another site".</summary>
    public static string FamilyOf(Uri address) =>
        (address.IsAbsoluteUri ? Family(address.Host, Asked) : null) ?? "another site";

    /// <summary>Whether <paramref name="host"/> is <paramref name="domain"/> or one of its subdomains.</summary>
    public static bool IsUnder(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase)
        || host.Length > domain.Length
           && host.EndsWith(domain, StringComparison.OrdinalIgnoreCase)
           && host[host.Length - domain.Length - 1] == '.';

    /// <summary>
    /// Only https passes this check; about:blank is accepted separately in MayShow before this
    /// check is reached.
    /// </summary>
    static bool IsHttps(Uri address) =>
        string.Equals(address.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This returns the first listed domain the host equals or ends with after a dot, so a host
    /// such as "notapple.com" matches none of them. It returns null when nothing matches.
    /// </summary>
    static string? Family(string host, string[] families) =>
        Array.Find(families, family => IsUnder(host, family));

    /// <summary>Domains whose pages the window shows rather than refuses.</summary>
    static readonly string[] Shown = ["icloud.com", "apple.com"];

    /// <summary>Domains a request from inside the window may be sent to.</summary>
    static readonly string[] Asked = ["icloud.com", "apple.com", "icloud-content.com", "cdn-apple.com", "apple-cloudkit.com"];
}
