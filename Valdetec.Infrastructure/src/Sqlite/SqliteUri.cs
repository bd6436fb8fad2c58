using System;
using System.IO;
using System.Text;

namespace Valdetec.Infrastructure.Sqlite;

/// <summary>
/// Converts a real local path into a SQLite URI, or says plainly that it cannot.
///
/// SQLite's documented URI form is
/// <c>file://$FILENAME?OPTIONS</c> where <c>$FILENAME</c> is an absolute path
/// with a leading slash on every platform, including Windows drive paths:
/// <c>file:///C:/open/store/file.sqlite?immutable=1</c>,
/// <c>file:///home/user/data.sqlite?immutable=1</c>. Relative paths and
/// <c>:memory:</c> are not URI filenames at all.
/// </summary>
public static class SqliteUri
{
    /// <summary>
    /// The longest full path, in UTF-16 code units, that is addressed as a URI.
    /// Longer paths are read from a local copy instead.
    /// </summary>
    public const int MaxPathLength = 240;

    /// <summary>
    /// Tries to produce a valid SQLite URI for <paramref name="path"/>.
    /// Returns false when the path cannot be addressed as a URI and the caller
    /// should prefer a local copy instead.
    /// </summary>
    public static bool TryCreate(
        string path, out string uri, out SqliteUriRejection rejection)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Every false return leaves uri empty.
        uri = string.Empty;

        // On Windows, "C:data.db" is rooted but relative to the drive's current directory, so it
        // is rejected here.
        if (!Path.IsPathFullyQualified(path))
        {
            // "data.db" or "file://..." are not filesystem paths; SQLite would treat
            // them unpredictably. This is a programming error, distinct from a volume
            // SQLite cannot open, so callers can tell them apart if they care.
            rejection = SqliteUriRejection.NotFullyQualified;
            return false;
        }

        // GetFullPath collapses "." and ".." segments, so both the share checks and the length
        // limit apply to the normalised form.
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
        {
            // UNC paths live on a network share. Per the SQLite URI specification the
            // authority of a file URI must be empty or "localhost", so a remote host
            // cannot be named; such a database is read from a local copy instead.
            rejection = SqliteUriRejection.UncPath;
            return false;
        }

        // The limit is measured before escaping. The URI itself can be longer: each '%', '?' or
        // '#' grows by two characters.
        if (full.Length > MaxPathLength)
        {
            rejection = SqliteUriRejection.TooLong;
            return false;
        }

        // The extra 16 is only an initial capacity for "/" and escapes; the builder grows past it
        // if needed.
        var builder = new StringBuilder("file://", full.Length + 16);

        // On Windows the root is "C:\..." which becomes the absolute URI path
        // "/C:/...". On POSIX the root is already "/" and yields "file:///home/...".
        // In both cases SQLite receives an absolute path, and the escapes below keep
        // '?', '#' and '%' in a filename from being read as URI syntax.
        if (Path.IsPathRooted(full) && full.Length >= 2 && full[1] == ':')
        {
            builder.Append('/');
        }

        foreach (var c in full)
        {
            switch (c)
            {
                case '\\':
                    builder.Append('/');
                    break;
                // '%' is escaped first-class, so a name like "a%20b.db" stays "a%2520b.db" and is
                // not decoded into "a b.db".
                case '%':
                    builder.Append("%25");
                    break;
                case '?':
                    builder.Append("%3f");
                    break;
                case '#':
                    builder.Append("%23");
                    break;
                default:
                    // Returning here leaves the half-built URI unused, so callers never see a
                    // partial value.
                    if (char.IsControl(c))
                    {
                        rejection = SqliteUriRejection.UnsupportedCharacters;
                        return false;
                    }

                    builder.Append(c);
                    break;
            }
        }

        uri = builder.ToString();
        rejection = SqliteUriRejection.None;
        return true;
    }

    /// <summary>
    /// True when this path cannot be safely addressed from an absolute URI and
    /// requires a local copy or other recovery measure to then be read.
    /// </summary>
    public static bool RequiresLocalCopy(string path)
        => !TryCreate(path, out _, out _);

    /// <summary>
    /// A human-readable reason, suitable for surfacing to an investigator as an
    /// error explanation.
    /// </summary>
    public static string Describe(SqliteUriRejection rejection) => rejection switch
    {
        SqliteUriRejection.NotFullyQualified => "the path is not fully qualified",
        SqliteUriRejection.UncPath => "the file is on a network share",
        SqliteUriRejection.TooLong => "the path is too long for SQLite",
        SqliteUriRejection.UnsupportedCharacters => "the path contains characters SQLite cannot address",
        _ => "the path is usable",
    };
}
