using System.Collections.Concurrent;
using System.Globalization;
using System.Net;

namespace Valdetec.Cloud;

/// <summary>
/// The Apple session cookies, with the rules for taking them from a reply and putting them on a request:
/// which host each cookie may be handed to, which path, and whether the session is still signed in.
/// There is no file and no network in here.
/// </summary>
internal sealed class CloudCookies
{

    /// <summary>What Apple calls a cookie that means the session is signed in.</summary>
    public const string SignedInName = "X-APPLE-WEBAUTH-TOKEN";

    private readonly List<Cookie> _cookies;
    private readonly Lock _gate = new();

    /// <param name="cookies">The session the caller brought: cookies on Apple domains it may use.</param>
    public CloudCookies(IEnumerable<Cookie> cookies)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        // Nameless cookies and cookies for non-Apple domains are dropped here and never sent.
        _cookies = cookies.Where(cookie => !string.IsNullOrEmpty(cookie.Name) && CloudHosts.IsApple(cookie.Domain)).ToList();
    }

    /// <summary>How many cookies are held.</summary>
    public int Count
    {
        get { using (_gate.EnterScope()) return _cookies.Count; }
    }

    /// <summary>How many cookies replies have set or cleared since the session was opened.</summary>
    public int Renewed { get; private set; }

    /// <summary>Whether the session is signed in: Apple's web auth token is both present and current.</summary>
    public bool IsSignedIn
    {
        get
        {
            using (_gate.EnterScope())
                return _cookies.Exists(cookie => string.Equals(cookie.Name, SignedInName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(cookie.Value)
                    && !cookie.Expired);
        }
    }

    /// <summary>The Cookie header for a request to <paramref name="address"/>, or null when none it may carry.</summary>
    public string? HeaderFor(Uri address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Cookies go only to hosts CloudHosts allows, whatever domain they name.
        if (!CloudHosts.MayAsk(address))
            return null;

        var path = address.AbsolutePath;
        string[] pairs;
        // Longer paths go first, so the most specific cookie leads the header.
        using (_gate.EnterScope())
            pairs = _cookies
                .Where(cookie => !cookie.Expired
                    && CloudHosts.IsUnder(address.Host, cookie.Domain.TrimStart('.'))
                    && PathCovers(cookie.Path, path))
                .OrderByDescending(cookie => cookie.Path.Length)
                .Select(cookie => cookie.Name + "=" + cookie.Value)
                .ToArray();
        // Null rather than an empty string, so the request carries no Cookie header at all.
        return pairs.Length == 0 ? null : string.Join("; ", pairs);
    }

    /// <summary>Take in the Set-Cookie headers an Apple reply carried; the ones it will not take are dropped.</summary>
    public void Update(Uri address, IEnumerable<string> setCookies)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(setCookies);
        if (!CloudHosts.MayAsk(address))
            return;

        foreach (var header in setCookies)
        {
            var cookie = Parse(address, header, DateTime.UtcNow);
            if (cookie is null)
                continue;
            using (_gate.EnterScope())
            {
                // A reply's cookie replaces the held one with the same name, domain (ignoring the
                // dot and case) and path (an empty one counting as "/"), so the same cookie is
                // never held twice.
                _cookies.RemoveAll(held =>
                    string.Equals(held.Name, cookie.Name, StringComparison.Ordinal)
                    && string.Equals(held.Domain.TrimStart('.'), cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(NormalPath(held.Path), NormalPath(cookie.Path), StringComparison.Ordinal));
                if (!cookie.Expired)   // an expiry in the past is how Apple's clients clear a cookie
                    _cookies.Add(cookie);
                Renewed++;             // the jar changed, even when the change is just dropping a cookie
            }
        }
    }

    /// <summary>
    /// A read-only copy of every cookie the session holds that has not expired. HttpOnly and Secure are kept;
    /// a caller that changes a copy changes nothing held here.
    /// </summary>
    public IReadOnlyList<Cookie> Snapshot()
    {
        using (_gate.EnterScope())
        {
            var copies = new List<Cookie>();
            copies.AddRange(_cookies.Where(cookie => !cookie.Expired).Select(cookie => new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain) { Expires = cookie.Expires, Secure = cookie.Secure, HttpOnly = cookie.HttpOnly }));
            return copies.AsReadOnly();
        }
    }

    /// <summary>
    /// The cookie a Set-Cookie header describes, keeping the host it came from when it names none and path "/"
    /// when it names no path. Null when the header is not a cookie or names a domain it may not set.
    /// </summary>
    internal static Cookie? Parse(Uri address, string header, DateTime nowUtc)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (string.IsNullOrWhiteSpace(header))
            return null;

        var parts = header.Split(';');
        var equals = parts[0].IndexOf('=', StringComparison.Ordinal);
        // This rejects both a pair with no "=" and one with an empty name.
        if (equals <= 0)
            return null;
        var name = parts[0][..equals].Trim();
        var value = parts[0][(equals + 1)..].Trim();

        var domain = address.Host;
        var path = "/";
        DateTime? expires = null;
        // Max-Age wins over Expires in either order, since Expires is read only while nothing is
        // set and Max-Age overwrites. Max-Age of 0 or less means already expired, which Update
        // takes as a clear; larger values are capped at 400 days, 34,560,000 seconds.
        for (var index = 1; index < parts.Length; index++)
        {
            var attribute = parts[index].Trim();
            var split = attribute.IndexOf('=', StringComparison.Ordinal);
            var key = (split < 0 ? attribute : attribute[..split]).Trim();
            var subject = split < 0 ? string.Empty : attribute[(split + 1)..].Trim();
            if (key.Equals("Domain", StringComparison.OrdinalIgnoreCase))
            {
                // An empty Domain keeps the replying host, and the leading dot is dropped so the
                // checks below compare bare names.
                if (subject.Length > 0)
                    domain = subject.TrimStart('.');
            }
            else if (key.Equals("Path", StringComparison.OrdinalIgnoreCase) && subject.StartsWith('/'))
                path = subject;
            else if (key.Equals("Max-Age", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(subject, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var seconds))
                expires = seconds <= 0 ? DateTime.UnixEpoch : nowUtc.AddSeconds(Math.Min(seconds, 400L * 24 * 3600));
            else if (key.Equals("Expires", StringComparison.OrdinalIgnoreCase) && expires is null
                && DateTime.TryParse(subject, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var clock))
                expires = clock;
        }

        // A host may set cookies on itself and on the names it sits under, never across, and never where
        // CloudHosts would not have sent a cookie to begin with.
        if (!CloudHosts.IsApple(domain) || !CloudHosts.IsUnder(address.Host, domain))
            return null;
        try
        {
            // The dot is put back so the domain covers hosts beneath it. The Cookie constructor
            // rejects names and values it cannot hold, and the header is then dropped.
            var cookie = new Cookie(name, value, path, "." + domain);
            // Cookie.Expires is compared with local time, so the UTC value is turned local before
            // it is stored.
            if (expires is { } when)
                cookie.Expires = when.ToLocalTime();
            return cookie;
        }
        catch (CookieException)
        {
            return null;
        }
    }

    private static string NormalPath(string path) => string.IsNullOrEmpty(path) ? "/" : path;

    /// <summary>
    /// A request's path falls under a cookie's: the cookie's path itself, or anything below it. Not StartsWith
    /// alone - "/api" would cover "/apiary".
    /// </summary>
    private static bool PathCovers(string cookiePath, string requestPath)
        => string.IsNullOrEmpty(cookiePath) || cookiePath == "/"
            || requestPath.Equals(cookiePath, StringComparison.Ordinal)
            || (requestPath.StartsWith(cookiePath, StringComparison.Ordinal)
                && (cookiePath[^1] == '/' || requestPath[cookiePath.Length] == '/'));

}
