/*
 * Turns one row of a chat-message SQLite table into timeline content. RowsSql builds a SELECT
 * whose 24 output columns are read back by position in ReadRow, and KeySql, GroupSql and SortSql
 * supply the chat key, group flag and sort value inside that query. Describe sorts a row into a
 * media attachment, plain message, empty notice, shared note or unrecognized payload.
 * AddAttachment records each attachment in the shared _media dictionary under a key built from
 * store index, row id and media part. The remaining helpers normalize loosely typed SQLite and
 * JSON values.
 */
using System.Text.Json;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class XiaohongshuMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private static Shown Describe(MessageRow row)
    {
        var raw = row.Content?.Trim();
        var native = MessengerReaderSupport.IsJsonPayload(raw);
        // Image name wins over video, and video over voice; a video or voice row counts as media
        // even with no file name, as long as its duration is positive.
        var media = !string.IsNullOrWhiteSpace(row.ImageName)
            ? new MediaPart("image", "Photo", row.ImageName.Trim(), false)
            : !string.IsNullOrWhiteSpace(row.VideoName) || row.VideoDuration > 0
                ? new MediaPart("video", "Video", row.VideoName?.Trim(), false)
                : !string.IsNullOrWhiteSpace(row.VoiceName) || row.VoiceDuration > 0
                    ? new MediaPart("voice", "Voice message", row.VoiceName?.Trim(), false)
                    : null;
        // Media rows return before the content is looked at, so any text in Content is not shown;
        // JSON content only tags the result as "structured".
        if (media is not null)
            return new Shown(TimelineEventKind.Attachment, null, media,
                native ? "structured" : null, []);
        // raw is already trimmed, so whitespace-only content also becomes this notice.
        if (string.IsNullOrEmpty(raw))
            return new Shown(TimelineEventKind.SystemNotice, "An empty message", null, "empty", []);
        if (!native)
            return new Shown(TimelineEventKind.Message, raw, null, null, []);
        using var document = JsonDocument.Parse(raw);
        var json = document.RootElement;
        var contentType = row.ContentType?.Trim() ?? string.Empty;
        var subType = row.SubType?.Trim() ?? string.Empty;
        // A type code or a telltale JSON key each selects a branch, and the photo test runs first:
        // a type "3" row whose JSON has imageFileId is shown as a photo, not a note.
        if (contentType == "2" || Has(json, "imageFileId") || Has(json, "imageDataMap"))
            return new Shown(TimelineEventKind.Attachment, null,
                new MediaPart("image", "Photo", null, true), "online-photo",
                WebAddresses(MessengerReaderSupport.JsonString(json, "link")));
        if (contentType == "3" || subType.Equals("note", StringComparison.OrdinalIgnoreCase))
            return SharedNote(json);
        if (contentType == "13" || subType.Equals("greeting", StringComparison.OrdinalIgnoreCase))
            return new Shown(TimelineEventKind.Message, "Sent a greeting sticker", null,
                "greeting-sticker", []);
        if (contentType == "14" || subType.Equals("expressionText", StringComparison.OrdinalIgnoreCase))
        {
            // If the expression text has no content, control falls through to the unrecognized
            // result.
            var content = MessengerReaderSupport.JsonString(json, "content")?.Trim();
            if (!string.IsNullOrEmpty(content))
                return new Shown(TimelineEventKind.Message, content, null, null, []);
        }
        return new Shown(TimelineEventKind.Unknown, CannotShow, null, "unrecognized", []);
    }

    private static Shown SharedNote(JsonElement json)
    {
        // When goodsId or itemTitle is present, itemTitle is preferred over title; for
        // {"title":"A","itemTitle":"B","goodsId":1} the title is "B".
        var itemFirst = Has(json, "goodsId") || Has(json, "itemTitle");
        var title = itemFirst
            ? FirstText(MessengerReaderSupport.JsonString(json, "itemTitle"),
                MessengerReaderSupport.JsonString(json, "title"))
            : FirstText(MessengerReaderSupport.JsonString(json, "title"),
                MessengerReaderSupport.JsonString(json, "itemTitle"));
        var summary = FirstText(MessengerReaderSupport.JsonString(json, "desc"));
        // With title "B" and desc "Nice" the body is "Shared a note: B\nNice"; with neither it is
        // just "Shared a note".
        var body = (title is null ? "Shared a note" : $"Shared a note: {title}")
            + (summary is null ? string.Empty : "\n" + summary);
        var addresses = new List<string>();
        var id = MessengerReaderSupport.JsonString(json, "id")?.Trim();
        // Only an id of 1 to 64 ASCII letters or digits goes into the explore URL, which comes
        // before any link address in the list.
        if (id is { Length: > 0 and <= 64 } && id.All(char.IsAsciiLetterOrDigit))
            addresses.Add("https://www.xiaohongshu.com/explore/" + id);
        addresses.AddRange(WebAddresses(MessengerReaderSupport.JsonString(json, "link")));
        return new Shown(TimelineEventKind.SharedPost, body, null, "note", addresses);
    }

    private static (string Body, string? MessageId)? ReplyTo(string? reference)
    {
        // Returns null for a missing or non-JSON reference; otherwise yields the quoted content,
        // which may be null, plus the message id.
        if (reference is null || !MessengerReaderSupport.IsJsonPayload(reference)) return null;
        using var document = JsonDocument.Parse(reference.Trim());
        var json = document.RootElement;
        string? rendered = null;
        // A numeric id is kept as its raw JSON text, so 12345 becomes "12345"; a blank id becomes
        // null.
        if (json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty("message_id", out var identifier)
            && identifier.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            rendered = identifier.ValueKind == JsonValueKind.String
                ? identifier.GetString()
                : identifier.GetRawText();
        var id = rendered?.Trim();
        return (MessengerReaderSupport.JsonString(json, "content"),
            string.IsNullOrEmpty(id) ? null : id);
    }

    /// <summary>
    /// Checks the value kind first because TryGetProperty throws on arrays and other non-object
    /// roots.
    /// </summary>
    private static bool Has(JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out _);

    /// <summary>
    /// Yields zero or one trimmed http or https address.
    /// </summary>
    private static IReadOnlyList<string> WebAddresses(string? value)
        => IsWebAddress(value) ? [value.Trim()] : [];

    private MessageAttachmentContent AddAttachment(int storeIndex, MessageRow row, MediaPart media)
    {
        // Fallback names give MimeFromName an extension when the stored name is missing or
        // unusable.
        var fallback = media.Part switch { "image" => "photo.jpg", "video" => "video.mp4", _ => "voice-message.m4a" };
        var name = MessengerReaderSupport.SafeFileName(
            media.LocalName is null ? null : MessengerReaderSupport.FileNameFromCandidate(media.LocalName),
            fallback);
        var mime = MessengerReaderSupport.MimeFromName(name);
        // Invariant formatting keeps keys stable across cultures; store 0, row 42, image gives
        // "xiaohongshu:0:42:image". A later call with the same key replaces the _media entry.
        var key = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"xiaohongshu:{storeIndex}:{row.RowId}:{media.Part}");
        _media[key] = new XiaohongshuMedia(name, mime, media.Label, media.LocalName, media.RemoteOnly);
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal) { ["mediaLabel"] = media.Label };
        if (media.RemoteOnly) metadata["availability"] = "remote-only";
        var duration = media.Part == "video"
            ? row.VideoDuration
            : media.Part == "voice" ? row.VoiceDuration : 0;
        if (duration > 0)
            metadata["duration"] = duration.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        var transcript = media.Part == "voice"
            ? row.VoiceText?.Trim()
            : null;
        // Only voice rows carry a transcript, and one that looks like JSON is dropped.
        return new MessageAttachmentContent(key, name, mime, null,
            transcript is { Length: > 0 } && !MessengerReaderSupport.IsJsonPayload(transcript)
                ? transcript : null, metadata);
    }

    private static readonly string[] RequiredMessageColumns = ["chat_id", "content", "sender_id"];
    private static readonly string[] NotChatTables = ["XYPMMessageChatSetModel", "XYPMMessageCenterModel"];

    /// <summary>
    /// Column order here must match the ordinals in ReadRow. Chat id, sender, content and the table
    /// are required; optional columns go through Column, which emits NULL so the column count never
    /// changes.
    /// </summary>
    private static string RowsSql(XiaohongshuColumns c) =>
        $"""
        SELECT m.rowid AS rid, {SortSql(c)} AS k, {KeySql(c)} AS chat,
               m.{MessengerReaderSupport.Quote(c.ChatId)} AS x_chat, {GroupSql(c)} AS x_group,
               {Column("m", c.MessageId)} AS x_message_id, m.{MessengerReaderSupport.Quote(c.Sender)} AS x_sender,
               {Column("m", c.Receiver)} AS x_receiver, {Column("m", c.SenderName)} AS x_sender_name,
               m.{MessengerReaderSupport.Quote(c.Content)} AS x_content, {Column("m", c.CreateTime)} AS x_create, {Column("m", c.FormatTime)} AS x_format,
               {Column("m", c.ContentType)} AS x_type, {Column("m", c.SubType)} AS x_sub_type,
               {Column("m", c.SendStatus)} AS x_status, {Column("m", c.Spam)} AS x_spam,
               {Column("m", c.ImageName)} AS x_image, {Column("m", c.VoiceName)} AS x_voice,
               {Column("m", c.VoiceDuration)} AS x_voice_duration, {Column("m", c.VideoName)} AS x_video,
               {Column("m", c.VideoDuration)} AS x_video_duration, {Column("m", c.VoiceText)} AS x_voice_text,
               {Column("m", c.Translation)} AS x_translation, {Column("m", c.QuotedContent)} AS x_quoted
        FROM {MessengerReaderSupport.Quote(c.MessagesTable)} AS m
        """;

    private static MessageRow ReadRow(SqliteDataReader reader)
    {
        // Ordinals 10 and 11 stay raw objects so TimeOf can interpret either timestamp form; 4 is
        // the 0/1 group flag; 18 and 20 are durations.
        return new MessageRow(reader.GetInt64(0), reader.IsDBNull(1) ? 0 : reader.GetDouble(1),
            MessengerReaderSupport.GetText(reader, 2) ?? string.Empty, MessengerReaderSupport.GetText(reader, 3),
            MessengerReaderSupport.GetInt64(reader, 4) != 0, MessengerReaderSupport.GetText(reader, 5),
            MessengerReaderSupport.GetText(reader, 6), MessengerReaderSupport.GetText(reader, 7),
            MessengerReaderSupport.GetText(reader, 8), MessengerReaderSupport.GetText(reader, 9),
            reader.IsDBNull(10) ? null : reader.GetValue(10),
            reader.IsDBNull(11) ? null : reader.GetValue(11),
            MessengerReaderSupport.GetText(reader, 12), MessengerReaderSupport.GetText(reader, 13),
            MessengerReaderSupport.GetText(reader, 14), IsTrue(reader, 15),
            MessengerReaderSupport.GetText(reader, 16), MessengerReaderSupport.GetText(reader, 17), Number(reader, 18),
            MessengerReaderSupport.GetText(reader, 19), Number(reader, 20),
            MessengerReaderSupport.GetText(reader, 21), MessengerReaderSupport.GetText(reader, 22), MessengerReaderSupport.GetText(reader, 23));
    }

    /// <summary>
    /// A row is a group message only when both columns exist, the flag is nonzero and the group id
    /// is non-empty; otherwise the expression is the constant 0.
    /// </summary>
    private static string GroupSql(XiaohongshuColumns c)
        => c.GroupChat is null || c.GroupId is null
            ? "0"
            : $"(COALESCE(CAST(m.{MessengerReaderSupport.Quote(c.GroupChat)} AS INTEGER), 0) <> 0 AND COALESCE(CAST(m.{MessengerReaderSupport.Quote(c.GroupId)} AS TEXT), '') <> '')";

    private static string KeySql(XiaohongshuColumns c)
    {
        var direct = "CAST(m." + MessengerReaderSupport.Quote(c.ChatId) + " AS TEXT)";
        var local = c.LocalChatUser is null ? "''" : "COALESCE(CAST(m." + MessengerReaderSupport.Quote(c.LocalChatUser) + " AS TEXT), '')";
        var group = c.GroupChat is null || c.GroupId is null
            ? string.Empty
            : $"WHEN {GroupSql(c)} THEN 'group:' || CAST(m.{MessengerReaderSupport.Quote(c.GroupId)} AS TEXT) ";
        // Precedence is group, then chat id, then local user: group flag 1 with id g5 gives
        // "group:g5"; an empty chat id with local user u7 gives "local:u7", and without that
        // column just "local:".
        return $"(CASE {group}WHEN COALESCE({direct}, '') <> '' THEN 'chat:' || {direct} ELSE 'local:' || {local} END)";
    }

    private static string SortSql(XiaohongshuColumns c)
    {
        var created = c.CreateTime is null ? null : MessengerReaderSupport.FlexibleEpochSecondsSql("m." + MessengerReaderSupport.Quote(c.CreateTime));
        var formatted = c.FormatTime is null ? null : MessengerReaderSupport.FlexibleEpochSecondsSql("m." + MessengerReaderSupport.Quote(c.FormatTime));
        var since = PlausibleSince.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // Uses the creation time when it is at or after PlausibleSince, otherwise the formatted
        // time; with neither column every row sorts as 0.
        return (created, formatted) switch
        {
            (not null, null) => created,
            (null, not null) => formatted,
            (not null, not null) => $"(CASE WHEN {created} >= {since} THEN {created} ELSE {formatted} END)",
            _ => "0"
        };
    }

    private static DateTimeOffset? TimeOf(object created, object formatted)
    {
        var normal = MessengerReaderSupport.FromSqliteValue(created);
        // Applies the same PlausibleSince rule as SortSql, so the displayed time agrees with the
        // sort order.
        return normal is not null && normal.Value.ToUnixTimeSeconds() >= PlausibleSince
            ? normal
            : MessengerReaderSupport.FromSqliteValue(formatted);
    }

    private static bool IsWebAddress([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? value)
        => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
           && uri.Scheme is "http" or "https";

    private static bool IsTrue(SqliteDataReader reader, int ordinal)
        => !reader.IsDBNull(ordinal) && reader.GetValue(ordinal) switch
        {
            long value => value != 0,
            double value => value != 0,
            string text => text.Trim() is "1" or "true" or "TRUE" or "YES" or "yes",
            _ => false
        };

    /// <summary>
    /// Returns the first non-blank value trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstText(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();

    private static double Number(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0 : reader.GetValue(ordinal) switch
        {
            long value => value,
            double value when double.IsFinite(value) => value,
            string text when double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) => parsed,
            _ => 0
        };

    private static void AddField(Dictionary<string, string> fields, string name, string? value)
    {
        // Stores the value untrimmed and skips blanks; a repeated name overwrites the earlier
        // value.
        if (!string.IsNullOrWhiteSpace(value)) fields[name] = value;
    }

    private static void AddPlainField(Dictionary<string, string> fields, string name, string? value)
    {
        // Unlike AddField, trims the value and skips JSON payloads.
        var trimmed = value?.Trim();
        if (!string.IsNullOrEmpty(trimmed) && !MessengerReaderSupport.IsJsonPayload(trimmed)) fields[name] = trimmed;
    }

    /// <summary>
    /// A null alias yields the bare quoted column name.
    /// </summary>
    private static string Column(string? alias, string? column)
        => column is null ? "NULL" : (alias is null ? string.Empty : alias + ".") + MessengerReaderSupport.Quote(column);
}
