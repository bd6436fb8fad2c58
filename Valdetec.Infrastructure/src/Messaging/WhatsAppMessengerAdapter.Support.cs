/*
 * Supports a WhatsApp messenger adapter that reads an SQLite chat database found through a backup
 * catalog. A media id such as "media:42" is resolved to its ZWAMEDIAITEM row under the shared
 * _gate, and the result is cached. Stored paths are matched to catalog entries, and media is
 * classified by file extension. The file also parses shared vCards, builds conversation preview
 * text, maps reader columns into row records and encodes paging cursors as "date:id" tokens.
 * Timestamps are seconds counted from 2001-01-01 UTC.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Messaging;

public sealed partial class WhatsAppMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Reference instant for raw database timestamps; FromAppleSeconds adds the stored seconds to
    /// it.
    /// </summary>
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so LooksLikeEncodedPayload can
    /// catch DecoderFallbackException as a sign of binary data.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly IReadOnlyDictionary<string, string> EmptyFields =
        new Dictionary<string, string>(StringComparer.Ordinal);

    private void CacheMedia(string mediaId, MediaReference reference)
    {
        // The cache is bounded by clearing it completely once it reaches MaxCachedMedia, rather
        // than evicting single entries, so the count never grows past that limit.
        if (_media.Count >= MaxCachedMedia) _media.Clear();
        _media[mediaId] = reference;
    }

    private async Task<MediaReference?> ReadMediaReferenceAsync(
        string mediaId,
        CancellationToken cancellationToken)
    {
        // Only "media:" followed by an integer is accepted: "media:42" yields pk 42, while
        // "media:x" or "photo:42" returns null without touching the database.
        if (!mediaId.StartsWith("media:", StringComparison.Ordinal)
            || !long.TryParse(
                mediaId["media:".Length..],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var pk))
        {
            return null;
        }

        // The gate serialises use of the one shared connection; it is released in the finally
        // block even when the query fails or is cancelled.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The interrupt helper stays attached to the connection for the query's lifetime; an
            // SqliteException it classifies as an interrupt is rethrown below as
            // OperationCanceledException carrying the token.
            using var interrupt = Infrastructure.Sqlite.SqliteInterrupt.Attach(_database.Connection, cancellationToken);
            using var command = _database.Connection.CreateCommand();
            command.CommandText = """
                SELECT ZMEDIALOCALPATH, ZTHUMBNAILLOCALPATH, ZTITLE, ZFILESIZE FROM ZWAMEDIAITEM WHERE Z_PK = $id LIMIT 1;
                """;
            command.Parameters.AddWithValue("$id", pk);
            await using var reader = await command
                .ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            // A missing row returns null and caches nothing, so a later call queries again.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) return null;
            var path = GetString(reader, 0);
            var thumbnailPath = GetString(reader, 1);
            // A row with neither a media path nor a thumbnail path counts as absent and is not
            // cached.
            if (string.IsNullOrWhiteSpace(path) && string.IsNullOrWhiteSpace(thumbnailPath))
                return null;

            var reference = ToMediaReference(
                path,
                thumbnailPath,
                GetString(reader, 2),
                GetInt64(reader, 3));
            // Only successful lookups are cached, under the same "media:<pk>" key that was parsed.
            CacheMedia(mediaId, reference);
            return reference;
        }
        catch (SqliteException exception) when (Infrastructure.Sqlite.SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException(
                "The media lookup was cancelled.", exception, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static MediaReference ToMediaReference(
        string? path,
        string? thumbnailPath,
        string? title,
        long bytes)
    {
        // A NULL ZFILESIZE reaches here as 0 through GetInt64; any size of 0 or less becomes a
        // null size.
        var display = DescribeMedia(path, thumbnailPath, title);
        return new MediaReference(
            path,
            thumbnailPath,
            display.FileName,
            display.Mime,
            bytes > 0 ? bytes : null) { Caption = display.Caption };
    }

    /// <summary>
    /// Media whose path extension maps to an image, video or audio type keeps the path's file name,
    /// with the cleaned title as caption: path "Media/IMG.jpg" with title "Hi" gives ("IMG.jpg",
    /// "image/jpeg", "Hi"). Any other file gets the title as its name and no caption: path
    /// "Media/a1.pdf" with title "Invoice" gives ("Invoice.pdf", "application/pdf", null).
    /// </summary>
    internal static (string FileName, string? Mime, string? Caption) DescribeMedia(
        string? path,
        string? thumbnailPath,
        string? title)
    {
        var pathName = PathFileName(path);
        var pathMime = pathName is null ? null : MimeFromName(pathName);
        // The caption is dropped if it is blank, holds control characters, or looks like
        // base64-encoded binary.
        var caption = DisplayText(title, rejectEncodedPayload: true);
        if (pathMime is not null &&
            (pathMime.StartsWith("image/", StringComparison.Ordinal)
                || pathMime.StartsWith("video/", StringComparison.Ordinal)
                || pathMime.StartsWith("audio/", StringComparison.Ordinal)))
        {
            return (pathName!, pathMime, caption);
        }

        // The raw title is tried first here, then the path and thumbnail names; the literal
        // "attachment" as the last value means FirstMeaningful always finds a value.
        var name = FirstMeaningful(title, pathName, PathFileName(thumbnailPath), "attachment");
        // Preserve the actual file extension when the authored title omits one.
        if (pathName is not null && title is not null
            && !Path.HasExtension(name)
            && Path.HasExtension(pathName))
        {
            name += Path.GetExtension(pathName);
        }

        // A MIME type from the real path wins; otherwise it is guessed from the chosen name, so
        // with no paths a title of "card.vcf" gives text/vcard.
        return (name, pathMime ?? MimeFromName(name), null);
    }

    internal static (string? Name, IReadOnlyList<string> Phones, IReadOnlyList<string> Emails)
        ParseSharedVCard(string? vcard)
    {
        if (string.IsNullOrWhiteSpace(vcard)) return (null, [], []);

        // Removes vCard line folding, where a line break followed by a space or tab continues the
        // previous line, in both CRLF and LF forms.
        var unfolded = vcard.Replace("\r\n ", string.Empty, StringComparison.Ordinal)
            .Replace("\r\n\t", string.Empty, StringComparison.Ordinal)
            .Replace("\n ", string.Empty, StringComparison.Ordinal)
            .Replace("\n\t", string.Empty, StringComparison.Ordinal);
        string? displayName = null;
        string? structuredName = null;
        var phones = new List<string>();
        var emails = new List<string>();
        foreach (var rawLine in unfolded.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var separator = line.IndexOf(':', StringComparison.Ordinal);
            // Skips lines with no colon, or with a colon in first position, since those have no
            // property name.
            if (separator <= 0) continue;

            var propertyGroup = line[..separator];
            var group = propertyGroup.IndexOf('.', StringComparison.Ordinal);
            // Drops a group prefix such as "item1." so "item1.TEL;type=CELL" is read as TEL.
            if (group >= 0) propertyGroup = propertyGroup[(group + 1)..];
            var parameter = propertyGroup.IndexOf(';', StringComparison.Ordinal);
            var property = (parameter >= 0 ? propertyGroup[..parameter] : propertyGroup)
                .Trim()
                .ToUpperInvariant();
            var value = line[(separator + 1)..].Trim();
            if (value.Length == 0) continue;

            switch (property)
            {
                case "FN":
                    // The first FN line wins; later ones are ignored.
                    displayName ??= value;
                    break;
                case "N" when structuredName is null:
                    // N is "family;given;...", so the first two parts are reversed and empty ones
                    // skipped: "Doe;Jane;;;" becomes "Jane Doe", and ";Jane" becomes "Jane".
                    structuredName = string.Join(
                        ' ',
                        value.Split(';').Take(2).Reverse().Where(part => part.Length > 0)).Trim();
                    break;
                // Phones are de-duplicated case-sensitively and capped at ten; emails below are
                // de-duplicated ignoring case, also capped at ten.
                case "TEL" when phones.Count < 10 && !phones.Contains(value, StringComparer.Ordinal):
                    phones.Add(value);
                    break;
                case "EMAIL" when emails.Count < 10 && !emails.Contains(value, StringComparer.OrdinalIgnoreCase):
                    emails.Add(value);
                    break;
            }
        }
        // FN is preferred over the name built from N; if both are blank the name is null.
        return (!string.IsNullOrWhiteSpace(displayName)
            ? displayName
            : !string.IsNullOrWhiteSpace(structuredName) ? structuredName : null, phones, emails);
    }

    private async Task<BackupEntry?> FindPathAsync(
        string? storedPath, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(storedPath)) return null;

        // Backslashes become slashes, percent-escapes are decoded and outer slashes trimmed before
        // candidate paths are derived.
        var normalized = Uri.UnescapeDataString(storedPath.Replace('\\', '/')).Trim('/');
        var candidates = new HashSet<string>(StringComparer.Ordinal);
        AddCandidate(candidates, normalized);
        // For the first occurrence of each marker, the path from that marker on becomes a
        // candidate. For a path ending in "Documents/Media/abc.jpg" the candidates are the full
        // path, "Documents/Media/abc.jpg", "Media/abc.jpg" and "Message/Media/abc.jpg".
        foreach (var marker in new[] { "Documents/", "Library/", "Media/" })
        {
            var offset = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (offset < 0) continue;
            AddCandidate(candidates, normalized[offset..]);
            if (marker == "Media/") AddCandidate(candidates, "Message/" + normalized[offset..]);
        }

        // Containers are tried in their list order, and the first exact catalog hit is returned.
        foreach (var container in _containers)
        {
            foreach (var candidate in candidates)
            {
                var entry = await _catalog.FindAsync(container.Domain, candidate, cancellationToken)
                    .ConfigureAwait(false);
                if (entry is not null) return entry;
            }
        }

        // Fallback: a search by bare file name, kept only when the entry is in one of the
        // adapter's domains and its name matches exactly, ignoring case.
        var fileName = Path.GetFileName(normalized);
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        var domains = _containers.Select(container => container.Domain).ToHashSet(StringComparer.Ordinal);
        var matches = (await _catalog.SearchAsync(
                fileName,
                new SearchOptions(null, false, NodeKind.File, 200, 0, Valdetec.Core.Catalog.SortKey.Path, false),
                cancellationToken).ConfigureAwait(false))
            .Where(entry => domains.Contains(entry.Domain)
                && entry.Name.Equals(fileName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // An ambiguous result is rejected rather than guessed, and so is an empty one; only
        // results within the search's 200-entry page are considered.
        return matches.Length == 1 ? matches[0] : null;
    }

    private static void AddCandidate(HashSet<string> candidates, string value)
    {
        // Blank values and any value containing ".." never become lookup candidates.
        if (!string.IsNullOrWhiteSpace(value) && !value.Contains("..", StringComparison.Ordinal))
            candidates.Add(value);
    }

    /// <summary>
    /// Ordinals must follow the column order of the conversation query. Column 0 is read directly,
    /// so it must be non-NULL. Integer flags become true when nonzero.
    /// </summary>
    private static ConversationRow ReadConversation(SqliteDataReader reader) =>
        new(
            reader.GetInt64(0), GetDouble(reader, 1), GetString(reader, 2), GetString(reader, 3),
            GetString(reader, 4), GetInt64(reader, 5), GetInt64(reader, 6) != 0, GetString(reader, 7),
            GetInt64(reader, 8), GetString(reader, 9), GetNullableInt64(reader, 10), GetString(reader, 11),
            GetInt64(reader, 12), GetInt64(reader, 13), GetNullableInt64(reader, 14),
            GetString(reader, 15), GetString(reader, 16),
            GetString(reader, 17), GetString(reader, 18),
            GetCoordinate(reader, 19), GetCoordinate(reader, 20));

    /// <summary>
    /// Ordinals 0 to 24 must follow the message query's column order; one constructor argument is
    /// always passed as null here.
    /// </summary>
    private static MessageRow ReadMessage(SqliteDataReader reader) =>
        new(
            reader.GetInt64(0), GetDouble(reader, 1), GetString(reader, 2), GetString(reader, 3),
            GetInt64(reader, 4) != 0, GetString(reader, 5), GetInt64(reader, 6), GetInt64(reader, 7),
            GetInt64(reader, 8) != 0, GetNullableInt64(reader, 9), GetInt64(reader, 10),
            GetNullableInt64(reader, 11), GetString(reader, 12), GetString(reader, 13),
            GetString(reader, 14), GetInt64(reader, 15), GetCoordinate(reader, 16), GetCoordinate(reader, 17),
            GetString(reader, 18), GetString(reader, 19), null, GetString(reader, 20),
            GetString(reader, 21), GetString(reader, 22), GetBytes(reader, 23), GetBytes(reader, 24));

    /// <summary>
    /// NULL, and any non-blob value, yields null.
    /// </summary>
    private static byte[]? GetBytes(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal) as byte[];

    /// <summary>
    /// NULL becomes 0; ConversationPreview treats a location with both coordinates at 0 as having
    /// no position.
    /// </summary>
    private static double GetCoordinate(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? 0
            : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static string? GetString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// NULL becomes 0, so an absent value and a stored zero look the same; GetNullableInt64 below
    /// keeps them apart.
    /// </summary>
    private static long GetInt64(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static long? GetNullableInt64(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL becomes the sentinel -1, which FromAppleSeconds rejects as negative and turns into a
    /// null date.
    /// </summary>
    private static double GetDouble(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? -1 : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static DateTimeOffset? FromAppleSeconds(double value)
    {
        // 0 gives 2001-01-01T00:00Z and 86400 gives 2001-01-02. NaN, infinities, negatives, and
        // values past DateTimeOffset's range all give null.
        if (!double.IsFinite(value) || value < 0) return null;
        try { return AppleEpoch.AddSeconds(value); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static bool IsGroup(string? jid, long sessionType)
    {
        // The JID suffix decides first: "@g.us" is always a group. The one-to-one, "@lid",
        // newsletter and broadcast suffixes never are. Only an unknown or null JID falls back to a
        // nonzero sessionType.
        if (jid?.EndsWith("@g.us", StringComparison.OrdinalIgnoreCase) == true) return true;
        if (jid?.EndsWith("@s.whatsapp.net", StringComparison.OrdinalIgnoreCase) == true ||
            jid?.EndsWith("@c.us", StringComparison.OrdinalIgnoreCase) == true ||
            jid?.EndsWith("@lid", StringComparison.OrdinalIgnoreCase) == true ||
            jid?.EndsWith("@newsletter", StringComparison.OrdinalIgnoreCase) == true ||
            IsBroadcastList(jid))
            return false;
        return sessionType != 0;
    }

    private static string? ConversationPreview(ConversationRow row)
    {
        // Real text wins, then the cached preview; only when both are blank, contain control
        // characters or look encoded is a label derived from the message type.
        var text = DisplayText(row.LatestText, rejectEncodedPayload: true);
        if (text is not null) return text;
        var preview = DisplayText(row.CachedPreview, rejectEncodedPayload: true);
        if (preview is not null) return preview;

        // The switch arms are checked in order. For example, a media row whose path ends in
        // ".opus" maps to audio/ogg and shows "Voice message", while ".mov" maps to video/mp4 and
        // shows "Video". A location needs type 5 and a nonzero coordinate.
        return row.MessageType switch
        {
            StickerType => StickerLabel,
            38 or 39 or 53 => ViewOnceLabel(row.MessageType),
            PollType => "Poll",
            CallType => "Call",
            _ when row.MessageType == 5 && (row.Latitude != 0 || row.Longitude != 0) => "Location",
            _ when row.MessageType == 4 && !string.IsNullOrWhiteSpace(row.VCardName) => "Contact: " + row.VCardName.Trim(),
            _ when row.MediaId is not null => DescribeMedia(row.MediaPath, row.ThumbnailPath, row.MediaTitle).Mime switch
            {
                "image/jpeg" or "image/webp" or "image/heic" or "image/png" or "image/gif" => "Photo",
                "video/mp4" => "Video",
                "audio/mp4" or "audio/ogg" => "Voice message",
                "text/vcard" => "Contact",
                _ => "Attachment"
            },
            _ when row.GroupEventType != 0 => "Group update",
            _ when row.LatestMessageId is not null => "WhatsApp message",
            _ => null
        };
    }

    internal static string PlainPhoneText(string value)
    {
        var plain = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);
            switch (category)
            {
                case UnicodeCategory.Format:
                    continue;
                case UnicodeCategory.SpaceSeparator:
                    plain.Append(' ');
                    continue;
                case UnicodeCategory.DashPunctuation:
                    plain.Append('-');
                    continue;
            }
            plain.Append(character);
        }
        return plain.ToString().Trim();
    }

    private static string? DisplayText(string? value, bool rejectEncodedPayload)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // This is checked after trimming, so any control character other than tab, LF or CR
        // rejects the whole text.
        if (text.Any(character =>
                char.IsControl(character)
                && character is not '\t' and not '\n' and not '\r'))
            return null;
        return rejectEncodedPayload && LooksLikeEncodedPayload(text) ? null : text;
    }

    internal static bool LooksLikeEncodedPayload(string value)
    {
        // Only strings that are at least four characters long, a multiple of four, and limited to
        // the base64 alphabet are examined; any other text is never treated as a payload.
        if (value.Length < 4 || value.Length % 4 != 0 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                character != '+' && character != '/' && character != '='))
            return false;
        try
        {
            var bytes = Convert.FromBase64String(value);
            // Decoded results under three bytes are kept as text, so a short word such as "test"
            // that happens to be valid base64 survives.
            if (bytes.Length < 3) return false;
            var containsNul = bytes.Contains((byte)0);
            var controlBytes = bytes.Count(character =>
                character is 0 ||
                (character < 32 && character is not (>= 9 and <= 13)));
            // NUL is itself counted as a control byte, so any decoded NUL makes this true.
            if (containsNul && controlBytes > 0) return true;
            // Without a NUL, payloads under eight bytes are kept as text; longer ones count as
            // binary if they are not valid UTF-8 or decode to control characters.
            if (bytes.Length < 8) return false;
            try
            {
                return StrictUtf8
                    .GetString(bytes)
                    .Any(character =>
                        char.IsControl(character) &&
                        character is not '\t' and not '\n' and not '\r');
            }
            catch (DecoderFallbackException)
            {
                return true;
            }
        }
        catch (FormatException) { return false; }
    }

    private sealed partial record BroadcastRecipients(IReadOnlyList<string> Names, int Count);

    /// <summary>
    /// Throws InvalidOperationException when every value is blank; callers must supply a non-blank
    /// fallback.
    /// </summary>
    private static string FirstMeaningful(params string?[] values) =>
        values.First(value => !string.IsNullOrWhiteSpace(value))!;

    /// <summary>
    /// Converting backslashes first lets Windows-style stored paths yield their last segment on any
    /// platform.
    /// </summary>
    private static string? PathFileName(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : Path.GetFileName(path.Replace('\\', '/'));

    /// <summary>
    /// The extension is compared case-insensitively; extensions not listed here are passed to
    /// MessengerReaderSupport.
    /// </summary>
    private static string? MimeFromName(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".heic" or ".heif" => "image/heic",
        ".mp4" or ".mov" => "video/mp4",
        ".m4a" => "audio/mp4",
        ".ogg" or ".opus" => "audio/ogg",
        ".pdf" => "application/pdf",
        ".vcf" => "text/vcard",
        _ => MessengerReaderSupport.MimeFromName(name)
    };

    private static MessengerCursor ToConversationCursor(ConversationRow row) =>
        new(FormattableString.Invariant($"{row.RawDate:R}:{row.Id}"));

    private static ConversationCursor ParseConversationCursor(MessengerCursor? cursor)
    {
        // The cursor must not be null. A token that is not exactly two parts, a double and a long,
        // throws ArgumentException.
        var parts = cursor!.Token.Split(':');
        if (parts.Length != 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var date) ||
            !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            throw new ArgumentException("The WhatsApp conversation cursor is invalid.", nameof(cursor));
        }
        return new(date, id);
    }

    private static MessengerCursor ToMessageCursor(MessageRow row) =>
        new(FormattableString.Invariant($"{row.RawDate:R}:{row.Id}"));

    private static MessageCursor ParseMessageCursor(MessengerCursor? cursor)
    {
        var parts = cursor!.Token.Split(':');
        if (parts.Length != 2 ||
            !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var date) ||
            !long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            throw new ArgumentException("The WhatsApp message cursor is invalid.", nameof(cursor));
        }
        return new(date, id);
    }

    private static long ParseId(string value, string parameterName)
    {
        // Accepts only an invariant-culture integer that fits in a long; anything else throws
        // ArgumentException naming the caller's parameter.
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            throw new ArgumentException("The WhatsApp identifier is invalid.", parameterName);
        return parsed;
    }

    private static void ValidateLimit(int limit) =>
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        // Waiting on the gate lets an in-flight query finish before the database is disposed; the
        // gate is released and then disposed.
        await _gate.WaitAsync().ConfigureAwait(false);
        try { await _database.DisposeAsync().ConfigureAwait(false); }
        finally
        {
            _gate.Release();
            _gate.Dispose();
        }
    }
}
