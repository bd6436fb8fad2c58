/*
 * Turns one decoded Messenger message object tree into a FacebookLegacyMessage. Parse reads the
 * numeric "type" field and branches on it to classify the event as an attachment, shared post,
 * plain message, membership change, system notice, call or unknown. Along the way it fills a
 * string field dictionary, an attachment list and a link list. The helpers read the text from
 * either a plain string or a map, resolve Facebook redirect links to their targets, scan text for
 * http(s) URLs, turn "jsonAttachments" entries into attachment records with a normalized MIME
 * type, and read call and thread-key details. Every method is static, and each Parse call builds
 * fresh collections.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal static partial class FacebookMessengerLegacyMessageParser
{
    /// <summary>
    /// Used as the mediaLabel of shared posts and as the last text fallback when a share has no
    /// title or usable href.
    /// </summary>
    internal const string SharedLinkLabel = "Shared link";
    /// <summary>
    /// When "text" is a map rather than a plain string, MessageText reads the message body from the
    /// entry under this key.
    /// </summary>
    private const string RawTextKey = "RAW_CONTENT_VALUE_ONLY_TO_BE_VISIBLE_TO_USER";

    /// <summary>
    /// The result label falls back from the branch label to the text and then to a fixed phrase, so
    /// an event with neither text nor a recognised type still gets a display label.
    /// </summary>
    public static FacebookLegacyMessage Parse(FacebookObjectValue root)
    {
        ArgumentNullException.ThrowIfNull(root);

        long? typeNumber = root.IntegerField("type");
        // Keys are compared ordinally and are case-sensitive; "payloadState" is present in every
        // result.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["payloadState"] = "decoded"
        };
        if (typeNumber is not null)
        {
            fields["messageType"] = typeNumber.Value.ToString(CultureInfo.InvariantCulture);
        }
        if (root.BooleanField("isSponsored") == true)
        {
            fields["sponsored"] = bool.TrueString;
        }

        FacebookObjectValue? attachment = root.MapField("attachment");
        // The share map is nested as attachment.shareMap.share_map, and a missing level at any
        // depth yields null.
        FacebookObjectValue? share = attachment?.MapField("shareMap")?.MapField("share_map");
        bool extensible = attachment?.MapField("extensibleAttachment") is not null;
        string? text = MessageText(root.Field("text"));
        FacebookObjectValue? log = root.MapField("logMessage");
        FacebookObjectValue? threadKey = root.MapField("threadKey");
        string? attribution = root.MapField("attribution")?.TextField("attributedAppName");
        if (attribution is not null) fields["attributedApp"] = attribution;

        var attachments = new List<FacebookLegacyAttachment>();
        // Links found in the text come first. A shared-post href is appended later only if it is
        // not already present, so the list holds no duplicates.
        var links = new List<string>(ExtractLinks(text));
        TimelineEventKind kind;
        // This stays true unless an Unknown branch clears it.
        bool known = true;
        string? label = null;
        if (typeNumber is not null)
        {
            switch (typeNumber.Value)
            {
                // Type 0 is resolved in priority order: attachments, then a share or extensible
                // attachment, then text. For example, a type 0 event carrying both a sticker and a
                // share map is recorded as Attachment, and its share details are ignored.
                case 0:
                    string? stickerId = share?.Field("sticker_id")?.Identifier;
                    // JSON attachments are added before the sticker, so the sticker's ordinal
                    // equals their count: after two photos, the sticker gets ordinal 2.
                    AddJsonAttachments(attachment, attachments);
                    if (stickerId is not null)
                    {
                        attachments.Add(new(
                            attachments.Count,
                            "Sticker",
                            null,
                            null,
                            "Sticker",
                            new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["stickerId"] = stickerId,
                                ["mediaLabel"] = "Sticker",
                                ["availability"] = "remote-only"
                            }));
                    }
                    if (attachments.Count > 0)
                    {
                        kind = TimelineEventKind.Attachment;
                        // Only the first attachment sets mediaLabel, and the label prefers the
                        // message text over it.
                        fields["mediaLabel"] = attachments[0].Label;
                        label = text ?? attachments[0].Label;
                    }
                    else if (share is not null || extensible)
                    {
                        kind = TimelineEventKind.SharedPost;
                        string? title = share?.TextField("name");
                        // A non-http(s) or unparseable href becomes null and is skipped.
                        string? href = UnwrapFacebookRedirect(share?.TextField("href"));
                        if (href is not null && !links.Contains(href, StringComparer.Ordinal)) links.Add(href);
                        if (title is not null) fields["shareTitle"] = title;
                        string? caption = share?.TextField("caption");
                        if (caption is not null) fields["shareSource"] = caption;
                        string? description = share?.TextField("description");
                        if (description is not null) fields["shareDescription"] = description;
                        fields["mediaLabel"] = SharedLinkLabel;
                        // The text falls back to the title, then the href, then SharedLinkLabel,
                        // so text and therefore label are never null on this path.
                        text ??= title ?? href ?? SharedLinkLabel;
                        label = title ?? text;
                    }
                    else if (text is not null)
                    {
                        kind = TimelineEventKind.Message;
                    }
                    else
                    {
                        kind = TimelineEventKind.Unknown;
                        known = false;
                    }
                    break;
                case 2:
                    kind = TimelineEventKind.Membership;
                    // Counts the "users" list in logMessage and records 0 when logMessage is
                    // absent.
                    int affectedParticipants = log?.ListField("users").Count ?? 0;
                    fields["affectedParticipants"] = affectedParticipants.ToString(CultureInfo.InvariantCulture);
                    label = text ?? "Conversation update";
                    break;
                case 4:
                    kind = TimelineEventKind.SystemNotice;
                    fields["systemEvent"] = "group-photo-changed";
                    label = text ?? "Group photo changed";
                    break;
                case 5:
                    kind = TimelineEventKind.SystemNotice;
                    fields["systemEvent"] = "group-renamed";
                    label = text ?? "Group renamed";
                    break;
                case 8:
                    kind = TimelineEventKind.SystemNotice;
                    string? adminType = root.MapField("adminText")?.TextField("genericAdminTextType");
                    fields["systemEvent"] = adminType ?? "admin-notice";
                    label = text ?? "Messenger notice";
                    break;
                case 13:
                    kind = TimelineEventKind.Call;
                    // DescribeCall also writes "callType" and, when known, "answered" into fields.
                    label = DescribeCall(log, fields);
                    break;
                default:
                    // Unrecognised type numbers still collect JSON attachments, so their media
                    // appear in the result, but share maps are not read.
                    kind = TimelineEventKind.Unknown;
                    known = false;
                    AddJsonAttachments(attachment, attachments);
                    break;
            }
        }
        else
        {
            // A missing type is handled exactly like an unrecognised type number.
            kind = TimelineEventKind.Unknown;
            known = false;
            AddJsonAttachments(attachment, attachments);
        }

        return new(
            kind,
            known,
            typeNumber,
            root.Field("senderId")?.Identifier,
            text,
            label ?? text ?? "Unrecognized Messenger event",
            attachments,
            links,
            fields,
            IsGroupThreadKey(threadKey));
    }

    internal static string? UnwrapFacebookRedirect(string? href)
    {
        if (string.IsNullOrWhiteSpace(href) ||
            !Uri.TryCreate(href, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
        {
            return null;
        }
        // Because && binds tighter than ||, this reads as (neither redirect host) or (path is not
        // /l.php).
        if (!uri.Host.Equals("l.facebook.com", StringComparison.OrdinalIgnoreCase) &&
            !uri.Host.Equals("lm.facebook.com", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.Equals("/l.php", StringComparison.Ordinal))
        {
            return uri.AbsoluteUri;
        }
        // Only the first "u=" parameter decides: an invalid one returns null without looking
        // further. A redirect with no "u=" at all also returns null.
        foreach (string pair in uri.Query.TrimStart('?').Split('&'))
        {
            if (!pair.StartsWith("u=", StringComparison.Ordinal)) continue;
            // '+' becomes a space before unescaping, following form encoding, while an encoded %2B
            // still decodes to a plus sign.
            string unescaped = Uri.UnescapeDataString(pair[2..].Replace('+', ' '));
            return Uri.TryCreate(unescaped, UriKind.Absolute, out Uri? target) && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)
                ? target.AbsoluteUri
                : null;
        }
        return null;
    }

    /// <summary>
    /// Returns distinct matches in first-seen order. Since the pattern stops only at whitespace or
    /// angle brackets, trailing punctuation such as a closing period stays part of the link.
    /// </summary>
    internal static IReadOnlyList<string> ExtractLinks(string? text) =>
        string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : LinkPattern().Matches(text).Select(match => match.Value).Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the callers' "??" fallbacks apply.
    /// </summary>
    private static string? MessageText(FacebookObjectValue? value) =>
        (value?.Kind switch
        {
            FacebookObjectKind.Text => value.Text,
            FacebookObjectKind.Map => value.TextField(RawTextKey),
            _ => null
        }) is string text && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;

    /// <summary>
    /// Skips items that are not maps, and continues ordinals from the list's current count so they
    /// stay unique across calls.
    /// </summary>
    private static void AddJsonAttachments(
        FacebookObjectValue? attachment,
        List<FacebookLegacyAttachment> attachments)
    {
        if (attachment is null) return;
        foreach (FacebookObjectValue item in attachment.ListField("jsonAttachments"))
        {
            if (item.Kind != FacebookObjectKind.Map) continue;
            long? type = item.IntegerField("type");
            string? fileName = item.TextField("filename");
            string? mime = NormalizeMime(item.TextField("mime_type"), fileName);
            // The numeric type wins over the MIME type, which is used only when the type is null
            // or outside 5–9. For example, type 6 with image/png is classified as Video.
            string kind = type switch
            {
                5 => "Photo",
                6 => "Video",
                7 => "Audio",
                8 => "File",
                9 => "GIF",
                _ when mime?.StartsWith("image/", StringComparison.Ordinal) == true => "Photo",
                _ when mime?.StartsWith("video/", StringComparison.Ordinal) == true => "Video",
                _ when mime?.StartsWith("audio/", StringComparison.Ordinal) == true => "Audio",
                _ => "Attachment"
            };
            var fields = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["mediaLabel"] = kind,
                ["availability"] = "remote-only"
            };
            if (type is not null) fields["attachmentType"] = type.Value.ToString(CultureInfo.InvariantCulture);
            FacebookObjectValue? image = item.MapField("image_data");
            FacebookObjectValue? video = item.MapField("video_data");
            // Width and height come from image_data when present, otherwise from video_data, while
            // duration is read from video_data only.
            AddDimension(fields, "width", (image ?? video)?.IntegerField("width"));
            AddDimension(fields, "height", (image ?? video)?.IntegerField("height"));
            AddDimension(fields, "durationMs", video?.IntegerField("length"));
            long? byteCount = item.IntegerField("file_size");
            int ordinal = attachments.Count;
            // Converting backslashes first makes Windows-style paths yield just the final name.
            // Without a filename, the name is built from a 1-based ordinal, such as "Photo-3" for
            // ordinal 2.
            string name = !string.IsNullOrWhiteSpace(fileName)
                ? Path.GetFileName(fileName.Replace('\\', '/'))
                : string.Create(CultureInfo.InvariantCulture, $"{kind}-{ordinal + 1}");
            // A zero or negative file_size is stored as null.
            attachments.Add(new(ordinal, name, mime, byteCount is > 0 ? byteCount : null, kind, fields));
        }
    }

    /// <summary>
    /// Uses the first map-valued entry whose key ends in "CallLog", in Entries order. It is treated
    /// as video when the key starts with "video", ignoring case. answered == false yields "Missed
    /// call" or "Missed video call", while an unknown answered value yields the plain label.
    /// </summary>
    private static string DescribeCall(FacebookObjectValue? log, Dictionary<string, string> fields)
    {
        if (log is null) return "Call";
        foreach (KeyValuePair<string, FacebookObjectValue> candidate in log.Entries)
        {
            if (!candidate.Key.EndsWith("CallLog", StringComparison.Ordinal) ||
                candidate.Value.Kind != FacebookObjectKind.Map)
            {
                continue;
            }
            bool video = candidate.Key.StartsWith("video", StringComparison.OrdinalIgnoreCase);
            fields["callType"] = video ? "video" : "voice";
            bool? answered = candidate.Value.BooleanField("answered");
            if (answered is not null) fields["answered"] = answered.Value.ToString(CultureInfo.InvariantCulture);
            string prefix = video ? "Video call" : "Call";
            return answered == false ? $"Missed {prefix.ToLowerInvariant()}" : prefix;
        }
        return "Call";
    }

    /// <summary>
    /// When both key shapes are present the group key wins, and when neither is present the result
    /// is null.
    /// </summary>
    private static bool? IsGroupThreadKey(FacebookObjectValue? threadKey)
    {
        if (threadKey is null) return null;
        if (threadKey.MapField("GROUP_THREAD_KEY_GROUP_THREAD_KEY") is not null) return true;
        if (threadKey.MapField("CANONICAL_THREAD_KEY_CANONICAL_THREAD_KEY") is not null) return false;
        return null;
    }

    private static void AddDimension(
        Dictionary<string, string> fields,
        string name,
        long? value)
    {
        // Zero, negative and missing values are left out of fields entirely.
        if (value is > 0) fields[name] = value.Value.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A declared MIME type is kept only if it has a slash that is neither first nor last;
    /// otherwise the type is guessed from the file extension, and an unknown extension gives null.
    /// </summary>
    private static string? NormalizeMime(string? mime, string? fileName)
    {
        if (!string.IsNullOrWhiteSpace(mime))
        {
            int slash = mime.IndexOf('/', StringComparison.Ordinal);
            if (slash > 0 && slash < mime.Length - 1) return mime.Trim().ToLowerInvariant();
        }
        return Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".aac" => "audio/aac",
            ".m4a" => "audio/mp4",
            ".mp3" => "audio/mpeg",
            ".pdf" => "application/pdf",
            ".zip" => "application/zip",
            _ => null
        };
    }

    /// <summary>
    /// A match taking longer than 100 ms throws RegexMatchTimeoutException out of ExtractLinks and
    /// therefore out of Parse.
    /// </summary>
    [GeneratedRegex(@"https?://[^\s<>]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, 100)]
    private static partial Regex LinkPattern();
}
