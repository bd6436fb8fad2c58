using System.Text;

namespace Valdetec.Core.Manifest;

/// <summary>
/// Escaping for SQLite <c>LIKE</c> patterns, which treat <c>%</c>, <c>_</c>, and
/// the escape character itself as wildcards.
/// </summary>
/// <remarks>
/// Every term the interface accepts is a <em>literal</em> by contract — a search
/// of <c>100_%.png</c> must find that file, not a union of everything under
/// <c>/Documents/</c>. Callers escape once, here, and append their own
/// wildcards, so the two roles (a wildcard the user wrote on purpose and a
/// character the user searched for without meaning anything by it) stay
/// distinguishable in the call site.
///
/// Always pair an escaped term with <see cref="EscapeClause"/>. SQLite's LIKE
/// has no default escape character, so without the clause the backslashes this
/// produces would arrive as literal backslashes and match nothing.
/// </remarks>
public static class LikePattern
{
    /// <summary>The escape character used by every pattern this class emits.</summary>
    public const char Escape = '\\';

    /// <summary>The <c>ESCAPE</c> clause to append to a pattern using this escape.</summary>
    public const string EscapeClause = " ESCAPE '\\'";

    /// <summary>
    /// Escapes a literal term so it matches itself rather than acting as a
    /// pattern. The escape character is doubled first, then the wildcards, so
    /// that the backslashes introduced for the latter are not themselves
    /// re-escaped.
    /// </summary>
    public static string EscapeTerm(string term)
    {
        ArgumentNullException.ThrowIfNull(term);
        // A term with no special characters is returned as the same instance, without allocating.
        if (!term.AsSpan().ContainsAny([Escape, '%', '_']))
        {
            return term;
        }
        // The extra 8 leaves room for a few escape characters before the builder grows.
        var builder = new StringBuilder(term.Length + 8);
        foreach (var c in term)
        {
            // One escape per special character, in a single pass, so inserted escapes are never
            // escaped again. For example, a_b%c becomes a\_b\%c.
            if (c is Escape or '%' or '_')
            {
                builder.Append(Escape);
            }
            builder.Append(c);
        }
        return builder.ToString();
    }

    /// <summary>The pattern matching any string that <em>contains</em> <paramref name="term"/>.</summary>
    public static string Contains(string term) => "%" + EscapeTerm(term) + "%";

    /// <summary>The pattern matching any string that <em>begins with</em> <paramref name="term"/>.</summary>
    public static string StartsWith(string term) => EscapeTerm(term) + "%";

    /// <summary>
    /// The pattern matching immediate and transitive children of a directory
    /// path. The caller supplies (or trims) any trailing separator; an empty
    /// prefix degenerates to matching everything, which is the intent for the
    /// root directory.
    /// </summary>
    public static string ChildrenOf(string pathPrefix)
    {
        ArgumentNullException.ThrowIfNull(pathPrefix);
        // Trailing slashes are trimmed, so /Docs and /Docs/ both give /Docs/%. The fixed slash
        // stops /Docsx from matching, and the directory itself is not matched.
        var trimmed = pathPrefix.TrimEnd('/');
        // Only slashes are trimmed, so both an empty prefix and / yield % and match everything.
        return trimmed.Length == 0 ? "%" : EscapeTerm(trimmed) + "/%";
    }
}
