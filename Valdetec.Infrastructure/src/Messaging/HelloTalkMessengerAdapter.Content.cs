/*
 * Turns HelloTalk SQLite message rows into timeline entries. RowsSql builds a SELECT that computes
 * a chat key and a sort time for each message, ReadRow maps each result row into a MessageRow by
 * column position, and Describe sorts each row into a message, attachment, system notice or
 * unknown entry. Media labels come from file metadata and name-based MIME lookup. AddAttachment
 * records each attachment in the shared _media map under the same identity it returns. Times
 * prefer the ts column when it is at or after PlausibleSince and fall back to time, both in the
 * SQL sort key and in TimeOf.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class HelloTalkMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    /// <summary>
    /// Checks run in a fixed order. Message-type codes come first, so type "2" is always a Photo
    /// and "6" a Voice message even when text is present. Next, non-JSON text wins over any file
    /// label, then a file label alone, then empty versus JSON content. For example, a row of
    /// another type whose content is a JSON object and which has no file name becomes Unknown with
    /// "unrecognized".
    /// </summary>
    private static Shown Describe(MessageRow row, HelloTalkStore store)
    {
        var content = row.Content?.Trim();
        var payload = MessengerReaderSupport.IsJsonPayload(content);

        FileRow? fileRow = null;
        string? fileLabel = null;
        if (!string.IsNullOrWhiteSpace(row.FileName))
        {
            // The lookup key is the trimmed file name. A miss leaves fileRow null, but a label is
            // still derived from the name and oob.
            store.Files.TryGetValue(row.FileName.Trim(), out fileRow);
            fileLabel = MediaLabel(row.FileName, fileRow, row.Oob);
        }

        switch (row.MessageType?.Trim())
        {
            case "2":
                return new Shown(TimelineEventKind.Attachment, null, "Photo", null, fileRow);
            case "6":
                return new Shown(TimelineEventKind.Attachment, null, "Voice message", null, fileRow);
            // Because of the guard, a greeting-card type that carries text falls through to the
            // general text handling below.
            case "22" when string.IsNullOrEmpty(content):
                {
                    var blessing = OobText(row.Oob, "hello_msg");
                    return new Shown(
                        TimelineEventKind.SystemNotice,
                        "A greeting card from HelloTalk" + (blessing == null ? "" : "\n" + blessing),
                        null,
                        "greeting-card",
                        null);
                }
            case "999" when string.IsNullOrEmpty(content) && fileLabel == null:
                return new Shown(TimelineEventKind.SystemNotice, "A HelloTalk notice with no text kept", null, "notice-without-text", null);
        }

        // JSON content is never shown as message text. It only marks an attachment as "structured"
        // or leads to an unknown entry.
        if (!string.IsNullOrEmpty(content) && !payload)
        {
            return new Shown(TimelineEventKind.Message, content, fileLabel, null, fileRow);
        }

        if (fileLabel != null)
        {
            return new Shown(TimelineEventKind.Attachment, null, fileLabel, payload ? "structured" : null, fileRow);
        }

        if (!payload)
        {
            return new Shown(TimelineEventKind.Unknown, NoText, null, "empty", null);
        }

        return new Shown(TimelineEventKind.Unknown, CannotShow, null, "unrecognized", null);
    }

    /// <summary>
    /// Voice is decided first, from a positive audio duration or any trimmed candidate ending in
    /// .htk (case ignored). Otherwise the first candidate that yields a MIME type decides.
    /// "image/gif" is matched before the generic image prefix, so GIFs are not labelled Photo.
    /// </summary>
    private static string MediaLabel(string fileName, FileRow? file, string? oob)
    {
        var candidates = new[] { file?.LocalPath, fileName, file?.Url, oob }.OfType<string>();

        if ((file?.AudioDuration ?? 0) > 0 || candidates.Any(candidate => candidate.Trim().EndsWith(".htk", StringComparison.OrdinalIgnoreCase)))
        {
            return "Voice message";
        }

        var mimeType = MimeFromCandidates(file?.LocalPath, fileName, file?.Url, oob);
        return mimeType switch
        {
            "image/gif" => "GIF",
            null => "File",
            _ when mimeType.StartsWith("image/", StringComparison.Ordinal) => "Photo",
            _ when mimeType.StartsWith("video/", StringComparison.Ordinal) => "Video",
            _ when mimeType.StartsWith("audio/", StringComparison.Ordinal) => "Voice message",
            _ => "File",
        };
    }

    /// <summary>
    /// Returns null when oob is not JSON, when the property is missing, or when its value is blank,
    /// so callers can treat null as nothing to add.
    /// </summary>
    private static string? OobText(string? oob, string name)
    {
        if (oob == null || !MessengerReaderSupport.IsJsonPayload(oob)) return null;
        using var document = JsonDocument.Parse(oob.Trim());
        var value = MessengerReaderSupport.JsonString(document.RootElement, name)?.Trim();
        return value is { Length: > 0 } ? value : null;
    }

    private MessageAttachmentContent? AddAttachment(int storeIndex, long rowId, string? fileName, FileRow? file, string? oob, string label)
    {
        // The local path is preferred over the referenced name as the source of the display name.
        var path = string.IsNullOrWhiteSpace(file?.LocalPath) ? null : file.LocalPath.Trim();
        var referenced = string.IsNullOrWhiteSpace(fileName) ? null : fileName.Trim();
        var defaultName = label switch
        {
            "Photo" => "photo.jpg",
            "GIF" => "image.gif",
            "Video" => "video.mp4",
            "Voice message" => "voice-message.htk",
            _ => "attachment",
        };
        // When neither a path nor a name exists, the default name chosen from the label is passed
        // as the fallback to SafeFileName.
        var originalName = path ?? referenced;
        var name = MessengerReaderSupport.SafeFileName(originalName != null ? MessengerReaderSupport.FileNameFromCandidate(originalName) : null, defaultName);
        // The MIME type comes from the final name first, then from the URL and the oob text.
        var mime = MessengerReaderSupport.MimeFromName(name) ?? MimeFromCandidates(file?.Url, oob);
        // The identity is unique per store and row id. For example, store 0 and row 42 give
        // "hellotalk:0:42".
        var identity = string.Create(CultureInfo.InvariantCulture, $"hellotalk:{storeIndex}:{rowId}");
        // Blank tokens are dropped, and a path equal to the name is kept once.
        var reference = new[] { path, referenced }.OfType<string>().Where(token => token.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
        // Assigning through the indexer replaces any earlier entry with the same identity.
        _media[identity] = new HelloTalkMedia(name, mime, file?.Size, reference);
        return new MessageAttachmentContent(identity, name, mime, file?.Size, null, new Dictionary<string, string>(StringComparer.Ordinal) { ["mediaLabel"] = label });
    }

    /// <summary>
    /// The SELECT column order must match the ordinals ReadRow reads: rid is 0, k is 1, chat is 2,
    /// and so on up to translation at 15. Optional columns absent from the schema are emitted as
    /// NULL by Column, so the column count never changes.
    /// </summary>
    private static string RowsSql(HelloTalkColumns c)
    {
        var chat = KeySql(c.Room is null ? null : "m." + MessengerReaderSupport.Quote(c.Room), "m." + MessengerReaderSupport.Quote(c.Friend));
        return $"""
            SELECT m.rowid AS rid, {SortSql(c)} AS k,
                   {chat} AS chat,
                   {Column("m", c.MessageId)} AS x_message_id, {Column("m", c.From)} AS x_from,
                   {Column("m", c.TransferType)} AS x_transfer, m.{MessengerReaderSupport.Quote(c.Content)} AS x_content,
                   {Column("m", c.Ts)} AS x_ts, {Column("m", c.Time)} AS x_time, {Column("m", c.FileName)} AS x_file,
                   {Column("m", c.Oob)} AS x_oob, {Column("m", c.Nickname)} AS x_nickname,
                   {Column("m", c.MessageType)} AS x_type, {Column("m", c.ExtendType)} AS x_extend,
                   {Column("m", c.TransferStatus)} AS x_status, {Column("m", c.Translation)} AS x_translation
            FROM {MessengerReaderSupport.Quote(c.MessagesTable)} AS m
            """;
    }

    /// <summary>
    /// Ordinals 7 and 8 (ts and time) stay as raw values so TimeOf can interpret them later. A NULL
    /// sort key becomes 0 and a NULL chat key becomes an empty string.
    /// </summary>
    private static MessageRow ReadRow(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
        MessengerReaderSupport.GetText(reader, 2) ?? string.Empty,
        MessengerReaderSupport.GetText(reader, 3),
        MessengerReaderSupport.GetText(reader, 4),
        MessengerReaderSupport.GetText(reader, 5),
        MessengerReaderSupport.GetText(reader, 6),
        reader.IsDBNull(7) ? null : reader.GetValue(7),
        reader.IsDBNull(8) ? null : reader.GetValue(8),
        MessengerReaderSupport.GetText(reader, 9),
        MessengerReaderSupport.GetText(reader, 10),
        MessengerReaderSupport.GetText(reader, 11),
        MessengerReaderSupport.GetText(reader, 12),
        MessengerReaderSupport.GetText(reader, 13),
        MessengerReaderSupport.GetText(reader, 14),
        MessengerReaderSupport.GetText(reader, 15));

    /// <summary>
    /// A nonzero room gives "room:&lt;n&gt;", and anything else gives "user:&lt;friend&gt;". For
    /// example, room 55 gives "room:55", while room 0 or NULL with friend 123 gives "user:123". A
    /// NULL friend gives "user:".
    /// </summary>
    private static string KeySql(string? room, string friend)
    {
        var user = "'user:' || COALESCE(CAST(" + friend + " AS TEXT), '')";
        return room is null
            ? user
            : $"(CASE WHEN CAST(COALESCE({room}, 0) AS INTEGER) <> 0 THEN 'room:' || CAST({room} AS INTEGER) ELSE {user} END)";
    }

    /// <summary>
    /// With both columns present, ts is used when it is at or after PlausibleSince, otherwise time.
    /// With neither, the key is the constant 0. The "R" format with the invariant culture writes
    /// the threshold as a literal SQLite can parse under any locale.
    /// </summary>
    private static string SortSql(HelloTalkColumns c)
    {
        var ts = c.Ts is null ? null : MessengerReaderSupport.FlexibleEpochSecondsSql("m." + MessengerReaderSupport.Quote(c.Ts));
        var time = c.Time is null ? null : MessengerReaderSupport.FlexibleEpochSecondsSql("m." + MessengerReaderSupport.Quote(c.Time));
        var since = PlausibleSince.ToString("R", CultureInfo.InvariantCulture);
        return (ts, time) switch
        {
            (not null, not null) => $"(CASE WHEN {ts} >= {since} THEN {ts} ELSE {time} END)",
            (not null, null) => ts,
            (null, not null) => time,
            _ => "0",
        };
    }

    /// <summary>
    /// This repeats the SortSql rule in C#. When ts is null or earlier than PlausibleSince, the
    /// time value is returned even if it is null.
    /// </summary>
    private static DateTimeOffset? TimeOf(object? ts, object? time)
    {
        var primary = MessengerReaderSupport.FromSqliteValue(ts);
        return primary is { } value && value.ToUnixTimeSeconds() >= PlausibleSince
            ? value
            : MessengerReaderSupport.FromSqliteValue(time);
    }

    /// <summary>
    /// Argument order sets priority: the first non-blank candidate whose file name maps to a MIME
    /// type wins, and null means none did.
    /// </summary>
    private static string? MimeFromCandidates(params string?[] candidates)
    {
        return candidates
            .OfType<string>()
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Select(candidate => MessengerReaderSupport.FileNameFromCandidate(candidate.Trim()))
            .Select(MessengerReaderSupport.MimeFromName)
            .FirstOrDefault(value => value != null);
    }

    /// <summary>
    /// A blank value or "0" counts as no id. After a true result, the caller may use value without
    /// a null check.
    /// </summary>
    private static bool IsId([NotNullWhen(true)] string? value) =>
        !string.IsNullOrWhiteSpace(value) && !string.Equals(value.Trim(), "0", StringComparison.Ordinal);

    private static string? FirstText(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    /// <summary>
    /// An integer or a finite real is returned as a double. Text is parsed with the invariant
    /// culture, so "1.5" works under any locale. NULL, non-finite reals, unparsable text and other
    /// types all give 0.
    /// </summary>
    private static double Number(SqliteDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal)) return 0;
        return reader.GetValue(ordinal) switch
        {
            long integer => integer,
            double real when double.IsFinite(real) => real,
            string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0,
        };
    }

    private static void AddField(Dictionary<string, string> fields, string name, string? value)
    {
        // Blank values are skipped so they never overwrite an existing field with an empty one.
        if (!string.IsNullOrWhiteSpace(value)) fields[name] = value;
    }

    /// <summary>
    /// A null alias gives the bare quoted column, and a null column gives the SQL literal NULL.
    /// </summary>
    private static string Column(string? alias, string? column) =>
        column is null ? "NULL" : (alias is null ? string.Empty : alias + ".") + MessengerReaderSupport.Quote(column);

    /// <summary>
    /// Holds the table and column names resolved for one store. Nullable entries are optional, and
    /// the SQL builders render them as NULL when absent.
    /// </summary>
    private sealed record HelloTalkColumns(
        string MessagesTable, string Friend, string? Content, string? Ts, string? Time, string? Room,
        string? MessageId, string? From, string? Nickname, string? TransferType,
        string? TransferStatus, string? MessageType, string? ExtendType, string? Translation,
        string? FileName, string? Oob, string? UsersTable, string? UserId, string? UserNoteName,
        string? UserNickname, string? UserName, string? LastTable, string? LastUser, string? LastRoom,
        string? LastUnread, string? LastTs, string? LastTime, string? FilesTable, string? FilesName,
        string? FilesSize, string? FilesDuration, string? FilesUrl, string? FilesLocalPath);

    private static readonly string[] RequiredMessageColumns = ["FRIENDID", "CONTENT"];
}
