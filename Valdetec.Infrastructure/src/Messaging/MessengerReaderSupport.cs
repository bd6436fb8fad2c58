using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Shared helpers of the path-located messenger readers: SQL identifiers and cells, keyset
/// cursors, time values, file names, MIME types, links and the store search inside an app's
/// containers.
/// </summary>
internal static partial class MessengerReaderSupport
{
    /// <summary>Seconds from the Unix epoch to 2001-01-01, where Apple's reference date starts.</summary>
    private const double AppleEpochOffset = 978_307_200;

    private const string CursorSeparator = "|";

    public const string GenericConversationTitle = "Conversation";

    public static IReadOnlyDictionary<string, string> EmptyFields { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    [GeneratedRegex(@"https?://[^\s<>""']+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex LinkPattern();

    public static string Quote(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    public static void ValidateLimit(int limit) => ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

    /// <summary>The token is "sortKey|id"; the id may itself hold the separator.</summary>
    public static MessengerCursor Cursor(string sortKey, string id) => new(sortKey + CursorSeparator + id);

    public static (string Sort, string Id) ParseCursor(MessengerCursor cursor, string appName)
    {
        var token = cursor?.Token;
        var split = token?.IndexOf(CursorSeparator, StringComparison.Ordinal) ?? -1;
        if (split < 0)
        {
            throw new ArgumentException($"The {appName} cursor is invalid.", nameof(cursor));
        }
        return (token![..split], token[(split + 1)..]);
    }

    /// <summary>
    /// One page of items held in memory, newest first by (sort key, id): those after the cursor, and
    /// a cursor for the next page when more remain.
    /// </summary>
    public static MessengerPage<TResult> Page<T, TResult>(IEnumerable<T> items, Func<T, string> sortKey,
        Func<T, string> id, MessengerCursor? after, int limit, string appName, Func<T, TResult> select)
    {
        (string Sort, string Id)? cursor = after is null ? null : ParseCursor(after, appName);
        var page = items
            .Where(item => cursor is null ||
                string.CompareOrdinal(sortKey(item), cursor.Value.Sort) < 0 ||
                (string.Equals(sortKey(item), cursor.Value.Sort, StringComparison.Ordinal) &&
                 string.CompareOrdinal(id(item), cursor.Value.Id) < 0))
            .Take(limit + 1)
            .ToArray();
        var next = page.Length > limit ? Cursor(sortKey(page[limit - 1]), id(page[limit - 1])) : null;
        return new MessengerPage<TResult>([.. page.Take(limit).Select(select)], next);
    }

    /// <summary>
    /// The nodes of a reader that lists every conversation under one "inbox" node: the root's only
    /// child, on the first page; any other parent or a cursor gives an empty page.
    /// </summary>
    public static Task<MessengerPage<MessengerNode>> InboxNodes(string? parentNodeId, MessengerCursor? after, int limit,
        string title, int conversationCount, CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(parentNodeId is null && after is null
            ? new MessengerPage<MessengerNode>(
                [new MessengerNode("inbox", null, MessengerNodeKind.Inbox, title, null, null, conversationCount,
                    false, false, false, EmptyFields)],
                null)
            : new MessengerPage<MessengerNode>([], null));
    }

    /// <summary>One page of such a reader's conversations (see Page); only the root and "inbox" hold any.</summary>
    public static Task<MessengerPage<TResult>> InboxConversations<T, TResult>(IEnumerable<T> items, Func<T, string> sortKey,
        Func<T, string> id, string? parentNodeId, MessengerCursor? after, int limit, string appName, Func<T, TResult> select,
        CancellationToken cancellationToken)
    {
        ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        if (parentNodeId is not null && !string.Equals(parentNodeId, "inbox", StringComparison.Ordinal))
            return Task.FromResult(new MessengerPage<TResult>([], null));
        return Task.FromResult(Page(items, sortKey, id, after, limit, appName, select));
    }

    /// <summary>
    /// What a reader of a complete local chat store offers: messages, attachments, notices and rows
    /// it cannot interpret, searched by text, sender, conversation and attachment, in every export format.
    /// </summary>
    public static Task<MessengerCapabilities> LocalChatStoreCapabilities(
        IEnumerable<MessengerNodeKind> hierarchy, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind>(hierarchy),
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.SystemNotice, TimelineEventKind.Unknown
            },
            new HashSet<string>(["text", "sender", "conversation", "attachment"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>((MessengerExportFormat[])Enum.GetValues(typeof(MessengerExportFormat))),
            MessengerCompleteness.CompleteLocalStore));
    }

    /// <summary>
    /// A key that sorts by time as plain text: UTC ticks padded to 19 digits. A missing time sorts
    /// before every known one.
    /// </summary>
    public static string TimeSortKey(DateTimeOffset? time) =>
        time is { } value ? value.UtcTicks.ToString("D19", CultureInfo.InvariantCulture) : string.Empty;

    public static string Truncate(string text, int maximum) =>
        text.Length <= maximum ? text : text[..Math.Max(0, maximum - 1)] + "…";

    public static string? GetText(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return null;
        return reader.GetValue(ordinal) switch
        {
            string text => text,
            byte[] bytes => Encoding.UTF8.GetString(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            var other => other.ToString()
        };
    }

    /// <summary>NULL and text that is not a number read as 0.</summary>
    public static long GetInt64(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0;
        return reader.GetValue(ordinal) switch
        {
            long value => value,
            double value => double.IsFinite(value) ? (long)value : 0,
            string text => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0,
            var other => Convert.ToInt64(other, CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Reads a number as Unix nanoseconds, microseconds, milliseconds or seconds by its size, and a
    /// smaller positive number as seconds from Apple's 2001 reference date.
    /// </summary>
    public static DateTimeOffset? FromFlexibleEpoch(double value)
    {
        if (!double.IsFinite(value) || value <= 0) return null;
        double seconds = value switch
        {
            > 1e17 => value / 1e9,
            > 1e14 => value / 1e6,
            > 1e11 => value / 1e3,
            > 1e9 => value,
            _ => value + AppleEpochOffset
        };
        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(seconds * 1000));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The SQL form of FromFlexibleEpoch: the expression as Unix seconds, NULL when unusable.</summary>
    public static string FlexibleEpochSecondsSql(string expression) =>
        $"(CASE WHEN typeof({expression}) NOT IN ('integer', 'real') OR {expression} <= 0 THEN NULL " +
        $"WHEN {expression} > 1e17 THEN {expression} / 1e9 " +
        $"WHEN {expression} > 1e14 THEN {expression} / 1e6 " +
        $"WHEN {expression} > 1e11 THEN {expression} / 1e3 " +
        $"WHEN {expression} > 1e9 THEN {expression} * 1.0 " +
        $"ELSE {expression} + {AppleEpochOffset.ToString("R", CultureInfo.InvariantCulture)} END)";

    /// <summary>A stored time as a number (see FromFlexibleEpoch) or as date text.</summary>
    public static DateTimeOffset? FromSqliteValue(object? value) => value switch
    {
        null or DBNull => null,
        long number => FromFlexibleEpoch(number),
        double number => FromFlexibleEpoch(number),
        string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) =>
            FromFlexibleEpoch(number),
        string text when DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out var parsed) => parsed,
        _ => null
    };

    public static async Task<IReadOnlyList<string>> TableNamesAsync(
        DbConnection connection, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name;";
        var names = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            names.Add(reader.GetString(0));
        }
        return names;
    }

    /// <summary>Column names of a table, looked up ignoring case; each value is the name as stored.</summary>
    public static async Task<IReadOnlyDictionary<string, string>> TableColumnsAsync(
        DbConnection connection, string table, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table);";
        var parameter = command.CreateParameter();
        parameter.ParameterName = "$table";
        parameter.Value = table;
        command.Parameters.Add(parameter);
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var name = reader.GetString(0);
            columns.TryAdd(name, name);
        }
        return columns;
    }

    public static bool IsJsonPayload(string? text)
    {
        var trimmed = text?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed[0] is not ('{' or '[')) return false;
        try
        {
            using var _ = JsonDocument.Parse(trimmed);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string? JsonString(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty(name, out var property))
        {
            return null;
        }
        return property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => property.GetRawText(),
            _ => null
        };
    }

    public static long? JsonInt64(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } value ||
            !value.TryGetProperty(name, out var property))
        {
            return null;
        }
        return property.ValueKind switch
        {
            JsonValueKind.Number when property.TryGetInt64(out var number) => number,
            JsonValueKind.String when long.TryParse(property.GetString(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => null
        };
    }

    public static JsonElement? JsonObject(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value &&
        value.TryGetProperty(name, out var property) &&
        property.ValueKind == JsonValueKind.Object
            ? property
            : null;

    public static IReadOnlyList<string> ExtractLinks(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : LinkPattern().Matches(text).Select(match => match.Value).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>The last segment of a path or URL, without query or fragment, unescaped.</summary>
    public static string? FileNameFromCandidate(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        var value = candidate.Trim();
        var cut = value.IndexOfAny(['?', '#']);
        if (cut >= 0) value = value[..cut];
        value = value.Replace('\\', '/').TrimEnd('/');
        var name = value[(value.LastIndexOf('/') + 1)..];
        try
        {
            name = Uri.UnescapeDataString(name);
        }
        catch (UriFormatException)
        {
        }
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    /// <summary>A name that is safe as one file name; the fallback when nothing usable is left.</summary>
    public static string SafeFileName(string? candidate, string fallback)
    {
        var name = FileNameFromCandidate(candidate);
        if (name is null) return fallback;
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(name.Length);
        foreach (var character in name)
        {
            builder.Append(char.IsControl(character) || invalid.Contains(character) ||
                character is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : character);
        }
        var safe = builder.ToString().Trim().TrimEnd('.');
        return safe.Length == 0 || safe is "." or ".." ? fallback : safe;
    }

    public static string? MimeFromName(string? name) => Path.GetExtension(name ?? string.Empty).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" => "image/heic",
        ".heif" => "image/heif",
        ".bmp" => "image/bmp",
        ".tif" or ".tiff" => "image/tiff",
        ".svg" => "image/svg+xml",
        ".mp4" or ".m4v" => "video/mp4",
        ".mov" => "video/quicktime",
        ".3gp" => "video/3gpp",
        ".webm" => "video/webm",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".amr" => "audio/amr",
        ".caf" => "audio/x-caf",
        ".ogg" or ".opus" => "audio/ogg",
        ".pdf" => "application/pdf",
        ".zip" => "application/zip",
        ".json" => "application/json",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".html" or ".htm" => "text/html",
        ".vcf" => "text/vcard",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xls" => "application/vnd.ms-excel",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => null
    };

    /// <summary>Owner messages carry no sender name.</summary>
    public static string? SearchSender(TimelineEvent item) =>
        item.IsFromOwner ? null : item.SenderDisplayName ?? item.SenderId;

    /// <summary>
    /// The searchable text is the message text followed by attachment file names; a missing MIME
    /// type is indexed as application/octet-stream.
    /// </summary>
    public static MessengerSearchDocument ToSearchDocument(TimelineEvent item) => new(
        item.Id,
        item.ConversationId,
        item.Timestamp,
        SearchSender(item),
        string.Join(' ', item.Content?.Text ?? string.Empty,
            string.Join(' ', item.Content?.Attachments.Select(value => value.FileName) ?? Array.Empty<string?>())).Trim(),
        [.. item.Content?.Attachments.Select(value => value.MimeType ?? "application/octet-stream") ?? []],
        item.IsFromOwner,
        item.IsStarred);

    public static IReadOnlyDictionary<string, string> ConversationFields(string? title) =>
        string.IsNullOrWhiteSpace(title)
            ? EmptyFields
            : new Dictionary<string, string>(StringComparer.Ordinal) { ["title"] = title };

    /// <summary>True when the path is the base itself or lies below it, with no ".." segment.</summary>
    public static bool UnderBase(string basePath, string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/');
        if (normalized.Split('/').Any(segment => segment == "..")) return false;
        var root = basePath.Replace('\\', '/').Trim('/');
        return root.Length == 0 ||
            normalized.Equals(root, StringComparison.Ordinal) ||
            normalized.StartsWith(root + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The one found entry inside the app's domains whose path ends with the recorded path (or its
    /// file name); none or several give null.
    /// </summary>
    public static BackupEntry? FindUnambiguousMediaMatch(
        IReadOnlyList<BackupEntry> found, IReadOnlySet<string> domains, string recorded)
    {
        var suffix = recorded.Replace('\\', '/').TrimStart('/');
        var matches = found
            .Where(entry => entry.Kind == NodeKind.File && domains.Contains(entry.Domain) &&
                (entry.RelativePath.Equals(suffix, StringComparison.OrdinalIgnoreCase) ||
                 entry.RelativePath.EndsWith("/" + suffix, StringComparison.OrdinalIgnoreCase)))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Files inside the given containers whose path holds the term and passes the match, in path
    /// order. The search stops at maximumEntries and then reports the set as truncated.
    /// </summary>
    public static async Task<MessengerContainerFileSet> FindFilesAsync(
        IBackupCatalog catalog,
        IReadOnlyList<MessengerContainer> containers,
        string term,
        Func<BackupEntry, bool> match,
        int maximumEntries,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(match);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumEntries, 1);
        const int pageSize = 500;
        var found = new List<BackupEntry>();
        var seen = new HashSet<long>();
        var truncated = false;
        long offset = 0;
        while (!truncated)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IReadOnlyList<BackupEntry> page = await catalog.SearchAsync(
                term,
                new SearchOptions(MatchPath: true, Kind: NodeKind.File, Limit: pageSize, Offset: offset),
                cancellationToken).ConfigureAwait(false);
            foreach (var entry in page)
            {
                if (entry.Kind != NodeKind.File || !seen.Add(entry.Id) ||
                    !containers.Any(container => container.Domain.Equals(entry.Domain, StringComparison.Ordinal) &&
                        UnderBase(container.RelativePath, entry.RelativePath)) ||
                    !match(entry))
                {
                    continue;
                }
                if (found.Count == maximumEntries)
                {
                    truncated = true;
                    break;
                }
                found.Add(entry);
            }
            if (page.Count < pageSize) break;
            offset += page.Count;
        }
        return new MessengerContainerFileSet(
            found.OrderBy(entry => entry.Domain, StringComparer.Ordinal)
                .ThenBy(entry => entry.RelativePath, StringComparer.Ordinal)
                .ToArray(),
            truncated);
    }
}
