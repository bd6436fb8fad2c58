/*
 * Turns the JSON held in a TikTok message's content into a ParsedContent summary, covering shared
 * videos, shared LIVE rooms, stickers, text, tips with filled-in placeholders, and web links.
 * ParseContent tests these cases in a fixed order and, when nothing usable is found, reports up to
 * eight top-level key names instead. Helpers turn blank strings into null and keep only absolute
 * http or https addresses. Alongside sit records for table column names, contacts and conversation
 * entries, a store wrapper whose semaphore gates disposal, and builders for SQL fragments that
 * normalise timestamps.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Reads per-account TikTok message stores from device backups.
/// </summary>
internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private static readonly string[] RequiredMessageColumns =
    [
        "belongingConversationIdentifier", "sender", "content", "localcreatedat",
    ];

    private static readonly string[] RequiredContactColumns = ["uid", "customid", "nickname", "url1"];

    /// <summary>
    /// Never throws JsonException, because malformed JSON becomes Unrecognized. The structured
    /// cases are tried only while "text" is missing, in this order: shared video (itemId), then
    /// LIVE (room_id), then sticker.
    /// </summary>
    internal static ParsedContent ParseContent(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return ParsedContent.Unrecognized(null);

        try
        {
            // Input nested deeper than 64 levels throws JsonException and is caught below. The
            // document is disposed on return, so only strings taken from it leave this method.
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
            var root = document.RootElement;
            // A root that is an array, string or number is unrecognized, with no key list.
            if (root.ValueKind != JsonValueKind.Object)
                return ParsedContent.Unrecognized(null);

            var text = NonEmpty(MessengerReaderSupport.JsonString(root, "text"));
            var tips = FillTemplate(NonEmpty(MessengerReaderSupport.JsonString(root, "tips")), root);
            var displayName = NonEmpty(MessengerReaderSupport.JsonString(root, "display_name"));
            string? url = null;
            if (root.TryGetProperty("url", out var urlElement))
            {
                if (urlElement.ValueKind == JsonValueKind.String)
                    url = urlElement.GetString();
                else if (urlElement.ValueKind == JsonValueKind.Object
                    && urlElement.TryGetProperty("url_list", out var urls)
                    && urls.ValueKind == JsonValueKind.Array
                    && urls.GetArrayLength() > 0
                    && urls[0].ValueKind == JsonValueKind.String)
                {
                    url = urls[0].GetString();
                }
            }
            url = WebAddress(url);

            // Shared videos and LIVE rooms carry structured JSON instead of text.
            // Build a video link when the item id and author name are usable.
            if (text is null
                && MessengerReaderSupport.JsonString(root, "itemId") is { Length: > 0 } itemId)
            {
                string? contentTitle = NonEmpty(MessengerReaderSupport.JsonString(root, "content_title"));
                string? contentName = NonEmpty(MessengerReaderSupport.JsonString(root, "content_name"));
                string? author = NonEmpty(MessengerReaderSupport.JsonString(root, "author_username"));
                string? videoLink = author is not null
                    && itemId.All(char.IsAsciiDigit)
                    && author.All(IsUsernameCharacter)
                    ? "https://www.tiktok.com/@" + author + "/video/" + itemId
                    : null;
                string noun = (contentTitle, contentName) switch
                {
                    ({ } title, { } nounValue) => $"Shared a video by {nounValue}: {title}",
                    ({ } title, null) => $"Shared a video: {title}",
                    (null, { } nounValue) => $"Shared a video by {nounValue}",
                    _ => "Shared a video",
                };
                // Url stays null, so PreviewText shows the "Shared video" label rather than
                // "Attachment". The link, when present, sits on a second line of DisplayName.
                return new ParsedContent(
                    true,
                    Text: null,
                    Tips: null,
                    DisplayName: videoLink is null ? noun : noun + "\n" + videoLink,
                    Url: null,
                    Keys: null)
                {
                    Label = "Shared video",
                    Link = videoLink,
                };
            }
            // Reached only when itemId is missing or empty, so a payload carrying both ids is
            // treated as a video.
            if (text is null
                && MessengerReaderSupport.JsonString(root, "room_id") is { Length: > 0 } roomId)
            {
                string? owner = NonEmpty(MessengerReaderSupport.JsonString(root, "room_owner_name"));
                string? roomDescription = NonEmpty(MessengerReaderSupport.JsonString(root, "room_description"));
                string noun = owner is null ? "Shared a LIVE" : $"Shared a LIVE by {owner}";
                return new ParsedContent(
                    true,
                    Text: null,
                    Tips: null,
                    DisplayName: roomDescription is null ? noun : $"{noun}: {roomDescription}",
                    Url: null,
                    Keys: null)
                {
                    Label = "Shared LIVE",
                };
            }
            // Any web url takes precedence over a sticker and falls through to the general result
            // at the end.
            if (text is null && url is null && FirstSticker(root) is { } sticker)
            {
                return new ParsedContent(
                    true,
                    Text: null,
                    Tips: null,
                    DisplayName: sticker.Name is null ? "Sticker" : $"Sticker: {sticker.Name}",
                    Url: sticker.Url,
                    Keys: null)
                {
                    Label = "Sticker",
                };
            }

            // Lists the first eight property names in document order, e.g. {"a":1,"b":2} gives
            // "a,b".
            if (text is null && tips is null && displayName is null && url is null)
            {
                string keys = string.Join(",", root.EnumerateObject().Select(property => property.Name).Take(8));
                return ParsedContent.Unrecognized(keys);
            }
            // Several fields may be set at once. PreviewText chooses among them by priority.
            return new ParsedContent(
                Recognized: true,
                Text: text,
                Tips: tips,
                DisplayName: displayName,
                Url: url,
                Keys: null);
        }
        catch (JsonException)
        {
            // Malformed content is reported as unrecognized instead of failing the conversation.
            return ParsedContent.Unrecognized(null);
        }
    }

    /// <summary>
    /// Returns tips unchanged unless it contains '{' and the root has a "template" array. Each
    /// entry with a non-blank key and name replaces both {{key}} and {key}, with outer braces
    /// trimmed from the key first. For example, tips "{user} joined" with template
    /// [{"key":"{user}","name":"Ann"}] gives "Ann joined". Entries missing either field are
    /// skipped. Doubled braces are replaced first so no stray braces remain.
    /// </summary>
    private static string? FillTemplate(string? tips, JsonElement root)
    {
        if (tips is null || !tips.Contains('{', StringComparison.Ordinal)
            || !root.TryGetProperty("template", out var template)
            || template.ValueKind != JsonValueKind.Array)
        {
            return tips;
        }

        foreach (var selection in template.EnumerateArray())
        {
            string? key = NonEmpty(MessengerReaderSupport.JsonString(selection, "key"));
            string? name = NonEmpty(MessengerReaderSupport.JsonString(selection, "name"));
            if (key is null || name is null)
                continue;
            string normalized = key.Trim('{', '}');
            tips = tips
                .Replace("{{" + normalized + "}}", name, StringComparison.Ordinal)
                .Replace("{" + normalized + "}", name, StringComparison.Ordinal);
        }
        return tips;
    }

    /// <summary>
    /// Returns the original string, not a normalised Uri form, and only for absolute http or https
    /// addresses.
    /// </summary>
    private static string? WebAddress(string? value)
        => value is not null && Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            ? value
            : null;

    private static bool IsUsernameCharacter(char value)
        => char.IsAsciiLetterOrDigit(value) || value is '.' or '_';

    /// <summary>
    /// Checks "stickers" before "joker_stickers". The first object element found wins, even with no
    /// name or URL, and yields (null, null) in that case. Null is returned only when neither array
    /// holds any object.
    /// </summary>
    private static (string? Name, string? Url)? FirstSticker(JsonElement root)
    {
        foreach (string property in new[] { "stickers", "joker_stickers" })
        {
            if (!root.TryGetProperty(property, out var stickers) || stickers.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var sticker in stickers.EnumerateArray())
            {
                if (sticker.ValueKind != JsonValueKind.Object)
                    continue;
                string? name = NonEmpty(MessengerReaderSupport.JsonString(sticker, "display_name"));
                string? url = null;
                // static_url is preferred over animate_url, and within each only the first
                // url_list entry is tried.
                foreach (string urlProperty in new[] { "static_url", "animate_url" })
                {
                    if (sticker.TryGetProperty(urlProperty, out var urlValue)
                        && urlValue.ValueKind == JsonValueKind.Object
                        && urlValue.TryGetProperty("url_list", out var urls)
                        && urls.ValueKind == JsonValueKind.Array
                        && urls.GetArrayLength() > 0
                        && urls[0].ValueKind == JsonValueKind.String
                        && WebAddress(urls[0].GetString()) is { } webUrl)
                    {
                        url = webUrl;
                        break;
                    }
                }
                return (name, url);
            }
        }
        return null;
    }

    private static string UrlFileName(string url, string displayName)
    {
        string? path = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? Path.GetFileName(uri.AbsolutePath)
            : null;
        return MessengerReaderSupport.SafeFileName(
            string.IsNullOrWhiteSpace(path) ? displayName : path,
            "tiktok-media");
    }

    private static string? NonEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Returns the first argument that is not null or whitespace, or null if there is none or no
    /// arguments are given.
    /// </summary>
    private static string? FirstMeaningful(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Holds the column names of one store's message table. ContentPb, Type and Deleted default to
    /// null when the table lacks them.
    /// </summary>
    private sealed record TikTokColumns(
        string Table,
        string Conversation,
        string Sender,
        string Content,
        string LocalCreated,
        string ServerCreated,
        string? ContentPb = null,
        string? Type = null,
        string? Deleted = null);

    private sealed partial class TikTokStore : IAsyncDisposable
    {
        public TikTokStore(
            MessengerSqliteDatabase database,
            TikTokColumns columns,
            string? ownerUid,
            string relativePath)
        {
            Database = database;
            Columns = columns;
            OwnerUid = ownerUid;
            RelativePath = relativePath;
            // The count of one lets only a single holder at a time.
            Gate = new SemaphoreSlim(1, 1);
        }

        public async ValueTask DisposeAsync()
        {
            // Taking Gate first makes disposal wait until any current holder releases it. The
            // finally still releases and disposes Gate even if closing the database throws.
            await Gate.WaitAsync().ConfigureAwait(false);
            try { await Database.DisposeAsync().ConfigureAwait(false); }
            finally
            {
                Gate.Release();
                Gate.Dispose();
            }
        }
    }

    internal sealed record ParsedContent(
        bool Recognized,
        string? Text,
        string? Tips,
        string? DisplayName,
        string? Url,
        string? Keys)
    {
        public string? Label { get; init; }
        public string? Link { get; init; }

        /// <summary>
        /// Priority is Text, Tips, Label, DisplayName, then "Attachment" when only Url is set. So a
        /// sticker previews as "Sticker" even when DisplayName is "Sticker: name".
        /// </summary>
        public string? PreviewText
            => Text ?? Tips ?? Label ?? DisplayName ?? (Url is null ? null : "Attachment");

        /// <summary>
        /// Keys carries the property-name list used when reporting unrecognized content.
        /// </summary>
        public static ParsedContent Unrecognized(string? keys)
            => new(false, null, null, null, null, keys);
    }

    private sealed record TikTokContact(string? Nickname, string? CustomId);

    /// <summary>
    /// Numeric values from 1e14 up are treated as microseconds and from 1e11 up as milliseconds,
    /// otherwise as seconds. For example, 1700000000000 becomes 1700000000.0. Text values are cast
    /// to REAL and NULL becomes 0.0. The alias is inserted as given, and only the column is quoted.
    /// </summary>
    private static string SortKeyExpression(string alias, string column)
    {
        string value = alias + "." + MessengerReaderSupport.Quote(column);
        // Timestamps may be stored in seconds, milliseconds or microseconds;
        // normalise them to seconds.
        return $"COALESCE(CASE WHEN typeof({value}) IN ('integer', 'real') THEN "
            + $"(CASE WHEN {value} >= 100000000000000 THEN {value} / 1000000.0 "
            + $"WHEN {value} >= 100000000000 THEN {value} / 1000.0 ELSE {value} * 1.0 END) "
            + $"ELSE CAST({value} AS REAL) END, 0.0)";
    }

    /// <summary>
    /// Emits the literal NULL for a missing column, so the select list keeps the same shape either
    /// way.
    /// </summary>
    private static string Optional(string alias, string? column)
        => column is null ? "NULL" : alias + "." + MessengerReaderSupport.Quote(column);

    private sealed record ConversationEntry(
        string Id,
        int StoreIndex,
        string RawId,
        string Title,
        IReadOnlyList<string> Participants,
        string? DirectPeer,
        DateTimeOffset? LatestTime,
        string SortKey,
        string LatestPreview,
        MessengerConversationKind Kind,
        long MessageCount);
}
