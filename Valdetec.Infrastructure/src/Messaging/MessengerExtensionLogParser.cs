/*
 * Turns a text dump into timestamped entries, each with a header and a flat map of dotted keys to
 * values. A line that starts with a parsable date-time opens a new entry. Later lines form its
 * body: bracket lines push and pop segments on a shared path, and `key = value` lines are stored
 * under that path joined with dots. Close flushes the pending entry and resets the shared state;
 * it runs before each new header and once at the end. Scalar and Unescape clean each stored value.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Valdetec.Infrastructure.Messaging;

internal static partial class MessengerExtensionLog
{
    /// <summary>
    /// Limits only segments pushed by `key = {` lines; past this depth the key is not pushed, so
    /// deeper keys attach to the shallower path.
    /// </summary>
    private const int MaximumDepth = 12;
    /// <summary>
    /// Counted per entry, because Close discards the dictionary; assignments past 400 are dropped.
    /// </summary>
    private const int MaximumValues = 400;

    /// <summary>
    /// The optional `ms` group takes one to three digits after a `-`, `.` or `:`, and `rest` keeps
    /// the remaining header text.
    /// </summary>
    [GeneratedRegex(@"^(?<time>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})(?:[-.:](?<ms>\d{1,3}))?(?<rest>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex EntryLine();

    /// <summary>
    /// A key is either quoted with backslash escapes or a bare token; the lazy value plus trailing
    /// `\s*` keeps surrounding whitespace out of the value.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:""(?<qkey>(?:[^""\\]|\\.)*)""|(?<key>[A-Za-z0-9_\-.$]+))\s*=\s*(?<value>.*?)\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex Assignment();

    [GeneratedRegex(@"\\[Uu](?<hex>[0-9A-Fa-f]{4})", RegexOptions.CultureInvariant)]
    private static partial Regex UnicodeEscape();

    /// <summary>
    /// Shared by every entry that had no assignments, so no dictionary is allocated for them.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public static IReadOnlyList<MessengerExtensionLogEntry> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var entries = new List<MessengerExtensionLogEntry>();
        DateTime? time = null;
        var header = string.Empty;
        Dictionary<string, string>? values = null;
        // One segment per open '{' / '('; closing brackets only pop what was
        // opened here, so the trailing scalar of a block (`userInfo = {`) stays
        // on the enclosing path instead of displacing the first sub-key.
        var path = new List<string>();

        // Emits nothing while no header has been seen, so text before the first header never
        // becomes an entry.
        void Close()
        {
            if (time is { } t)
            {
                entries.Add(new(t, header, (IReadOnlyDictionary<string, string>?)values ?? Empty));
            }
            time = null;
            header = string.Empty;
            values = null;
            path.Clear();
        }

        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');

            // A line beginning with a digit at column 0 may open a new entry;
            // otherwise it continues the body of the previous one.
            if (line.Length > 0 && char.IsAsciiDigit(line[0]))
            {
                // If the pattern matches but the date is invalid, such as month 13, the line falls
                // through and is handled as a body line.
                var lineMatch = EntryLine().Match(line);
                if (lineMatch.Success
                    && DateTime.TryParseExact(
                        lineMatch.Groups["time"].Value,
                        "yyyy-MM-dd HH:mm:ss",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var parsedTime))
                {
                    Close();
                    // Digits are right-padded to three places: `5` becomes `500` ms and `05`
                    // becomes `050`, which is 50 ms.
                    var millis = lineMatch.Groups["ms"].Success
                        ? int.Parse(lineMatch.Groups["ms"].Value.PadRight(3, '0'), NumberStyles.None, CultureInfo.InvariantCulture)
                        : 0;
                    time = parsedTime.AddMilliseconds(millis);
                    header = lineMatch.Groups["rest"].Value.Trim();
                    // A header may open a record and leave it unfinished:
                    // `ec error code = 0: report = {`, where the dump fills the
                    // body in after the brace.
                    if (header.EndsWith('{') || header.EndsWith('('))
                    {
                        path.Add(string.Empty);
                    }
                    continue;
                }
            }

            if (time is null)
            {
                continue;
            }

            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (trimmed == "{" || trimmed == "(")
            {
                path.Add(string.Empty);
                continue;
            }

            // Lines such as `};` or `})` count as closers, and extra closers on an empty path are
            // ignored.
            if (trimmed.StartsWith('}') || trimmed.StartsWith(')'))
            {
                if (path.Count > 0)
                {
                    path.RemoveAt(path.Count - 1);
                }
                continue;
            }

            var match = Assignment().Match(trimmed);
            // Lines that are neither brackets nor assignments are skipped silently.
            if (!match.Success)
            {
                continue;
            }
            var key = match.Groups["qkey"].Success
                ? Unescape(match.Groups["qkey"].Value)
                : match.Groups["key"].Value;
            var value = match.Groups["value"].Value;

            // For `userInfo = {` followed by `code = 5;`, the result is the key `userInfo.code`
            // with the value `5`.
            if (value == "{" || value == "(")
            {
                if (path.Count < MaximumDepth)
                {
                    path.Add(key);
                }
                continue;
            }

            values ??= new(StringComparer.Ordinal);
            if (values.Count < MaximumValues)
            {
                // Empty segments are the brackets still waiting for their body,
                // never part of the key.
                var keyPath = string.Join('.', path.Where(part => part.Length > 0).Append(key));
                // If the same key path appears twice, TryAdd keeps the first value.
                values.TryAdd(keyPath, Scalar(value));
            }
        }

        Close();
        return entries;
    }

    /// Strips the `;` terminator and the `"` quotes plutil adds around strings.
    private static string Scalar(string value)
    {
        // Worked example: `"a\"b";` loses the `;`, then its outer quotes, then Unescape yields
        // `a"b`.
        var s = value.EndsWith(';') ? value[..^1].TrimEnd() : value;
        return s.Length >= 2 && s[0] == '"' && s[^1] == '"'
            ? Unescape(s[1..^1])
            : s;
    }

    /// Expands plutil's string escapes; escaped UTF-16 surrogate halves
    /// combine into the original character.
    private static string Unescape(string value)
    {
        if (!value.Contains('\\', StringComparison.Ordinal))
        {
            return value;
        }

        // Each four-digit hex escape becomes one UTF-16 char, so adjacent high and low escapes end
        // up side by side as a surrogate pair.
        var decoded = UnicodeEscape().Replace(value,
            match => ((char)int.Parse(match.Groups["hex"].Value,
                NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString());

        var builder = new StringBuilder(decoded.Length);
        for (var index = 0; index < decoded.Length; index++)
        {
            var c = decoded[index];
            // Only `n`, `t` and `r` are translated; any other escaped char is kept as is, so `\"`
            // gives `"`, and a trailing lone backslash stays.
            if (c == '\\' && index + 1 < decoded.Length)
            {
                var escaped = decoded[++index];
                builder.Append(escaped switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    _ => escaped
                });
            }
            else
            {
                builder.Append(c);
            }
        }
        return builder.ToString();
    }
}
