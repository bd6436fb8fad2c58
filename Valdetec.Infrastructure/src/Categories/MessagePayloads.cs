using System.Globalization;
using Valdetec.Core.Categories;
using Valdetec.Core.Plist;
using Valdetec.Core.TypedStream;

namespace Valdetec.Infrastructure.Categories;

// ---- Message app data -----------------------------------------------------------------------
//
// Deriving a message's kind and its human facts:
//
//   * KIND     comes from the balloon identifier alone: `…MSMessageExtensionBalloonPlugin:<suffix>:<origin>`.
//              URL balloons are matched by their provider wherever it sits; the other kinds by suffix.
//   * CONTENT  comes from the NSKeyedArchiver `payload` — link previews and the captions of other balloons.
//              Third-party balloons' payloads are developer-defined archives; we show the fields the
//              Messages UI would, never raw dictionaries.
//   * EDITS    come from `message_summary_info`: `ec` maps a part index to edit versions, and every
//              version but the last is an earlier body (`d`/`t`). `rp` lists retracted parts.
//   * EFFECTS  come from the send-effect identifier alone.

internal static class MessagePayloads
{
    public const int MaximumPayloadBytes = 256 * 1024;
    public const int MaximumSummaryBytes = 64 * 1024;

    /// <summary>
    /// These limits apply to every TryParse call that passes none of its own.
    /// </summary>
    private static readonly PlistLimits Limits = new()
        { MaxBytes = MaximumPayloadBytes, MaxDepth = 32, MaxObjects = 100_000 };

    private const int MaximumTitle = 512;
    private const int MaximumSummary = 2048;
    private const int MaximumUrl = 4096;

    public const string UrlBalloonProvider = "com.apple.messages.URLBalloonProvider";

    // ---- Kind -----------------------------------------------------------------------------

    public static MessageAppKind? KindOf(string? bundleId)
    {
        // Blank identifiers give null, which DecodeApp treats as None.
        if (string.IsNullOrWhiteSpace(bundleId)) return null;
        var colon = bundleId.LastIndexOf(':');
        // The suffix is the text after the last colon, or the whole identifier when it has no
        // colon.
        var suffix = colon >= 0 ? bundleId[(colon + 1)..] : bundleId;

        // URL balloons ride third-party identifiers, so match by the providing class instead.
        if (bundleId.Contains("URLBalloonProvider", StringComparison.Ordinal))
            return MessageAppKind.LinkPreview;

        if (suffix.Contains("PeerPaymentMessagesExtension", StringComparison.Ordinal)) return MessageAppKind.Payment;
        if (suffix.Contains("Handwriting", StringComparison.Ordinal)) return MessageAppKind.Handwriting;
        if (suffix.Contains("DigitalTouchBalloonProvider", StringComparison.Ordinal)) return MessageAppKind.DigitalTouch;
        if (suffix.Contains("SafetyMonitorMessages", StringComparison.Ordinal)) return MessageAppKind.Safety;
        // This is the only suffix test that ignores case.
        if (suffix.Contains("findmy", StringComparison.OrdinalIgnoreCase)) return MessageAppKind.FindMy;
        if (bundleId.Contains("com.apple.messages.Polls", StringComparison.Ordinal)
            || suffix.EndsWith(".Polls", StringComparison.Ordinal)) return MessageAppKind.Poll;

        // The third-party check runs after every first-party kind, so a matching first-party
        // suffix always wins.
        if (bundleId.StartsWith("com.apple.messages.MSMessageExtensionBalloonPlugin", StringComparison.Ordinal)
            && !suffix.StartsWith("com.apple.", StringComparison.Ordinal))
            return MessageAppKind.ThirdParty;

        return MessageAppKind.None;
    }

    // ---- Payload --------------------------------------------------------------------------

    public static (MessageAppContent Content, int? RichLinkAttachmentIndex) DecodeApp(string? bundleId, byte[]? payload)
    {
        var kind = KindOf(bundleId) ?? MessageAppKind.None;
        // An empty or unparsable payload still yields content carrying the kind and identifier.
        var archive = payload is { Length: > 0 } ? KeyedArchive.TryParse(payload) : null;
        if (archive is null)
            return (new MessageAppContent(kind, bundleId), null);

        if (kind == MessageAppKind.LinkPreview)
        {
            var root = archive.Root;
            // Link metadata may sit under richLinkMetadata or directly on the root. With neither,
            // meta is null, every Member lookup below yields null, and only the FirstWebUrl scan
            // can still supply a URL.
            var meta = archive.Member(root, "richLinkMetadata")
                       ?? (archive.Member(root, "URL") is not null || archive.Member(root, "originalURL") is not null ? root : null);
            var url = Clip(archive.Text(archive.Member(meta, "URL")), MaximumUrl)
                      ?? Clip(archive.Text(archive.Member(meta, "originalURL")), MaximumUrl)
                      ?? Clip(archive.FirstWebUrl(), MaximumUrl);
            // The preview image is a CHILD ATTACHMENT ROW, not a URL of our own: its index opens the
            // existing bounded reader — never the decoded image bytes in the payload.
            var image = archive.Integer(archive.Member(archive.Member(meta, "image"), "richLinkImageAttachmentSubstituteIndex"));
            // When there is no single image, the first entry of the images list is used. An empty
            // or missing list leaves the index null.
            if (image is null && archive.List(archive.Member(meta, "images")) is { Count: > 0 } images)
                image = archive.Integer(archive.Member(images[0], "richLinkImageAttachmentSubstituteIndex"));
            var content = new MessageAppContent(kind, bundleId,
                Title: Clip(archive.Text(archive.Member(meta, "title")), MaximumTitle),
                Summary: Clip(archive.Text(archive.Member(meta, "summary")), MaximumSummary),
                Url: url,
                SiteName: Clip(archive.Text(archive.Member(meta, "siteName")), MaximumTitle));
            // Only indexes 0 to 63 survive. Anything else, including a negative or huge number
            // from the archive, becomes null, so the payload cannot point the reader at an
            // arbitrary attachment row.
            return (content, image is >= 0 and < 64 ? (int)image.Value : null);
        }

        {
            var root = archive.Root;
            var userInfo = archive.Member(root, "userInfo");
            var title = FirstText(archive, userInfo, "caption", "image-title", "title");
            var secondary = FirstText(archive, userInfo, "subcaption", "image-subtitle", "secondary-subcaption", "tertiary-subcaption");
            var ldText = Clip(archive.Text(archive.Member(root, "ldtext")), MaximumSummary);
            var appName = Clip(archive.Text(archive.Member(root, "an")), MaximumTitle);

            // What the balloon is OF: a card's own words, else the `ldtext` line, else —
            // for an extension that names itself — the name itself. The remaining text line may be
            // `ldtext`, never the same sentence twice.
            var headline = title ?? ldText ?? (kind == MessageAppKind.ThirdParty ? appName : null);
            // Subcaption first, then ldtext, but never a line equal to the headline. For example,
            // with no caption and no subcaption, ldtext becomes the headline and detail stays
            // null.
            var detail = secondary is not null && !string.Equals(secondary, headline, StringComparison.Ordinal)
                ? secondary
                : ldText is not null && !string.Equals(ldText, headline, StringComparison.Ordinal)
                    ? ldText
                    : null;
            var content = new MessageAppContent(kind, bundleId,
                Title: headline,
                Summary: detail,
                Url: Clip(archive.Text(archive.Member(root, "URL")), MaximumUrl),
                SiteName: appName);
            return (content, null);
        }
    }

    // ---- Summary info ----------------------------------------------------------------------

    /// <summary>
    /// The decoded <c>message_summary_info</c>: the earlier versions of edited parts, whether the row
    /// ever had edit history, and the parts that were retracted.
    /// </summary>
    public sealed record SummaryInfo(
        IReadOnlyList<MessageEdit> EarlierVersions,
        bool HasEditHistory,
        IReadOnlyList<long> RetractedParts);

    public static SummaryInfo? DecodeSummary(byte[]? info)
    {
        // This 64 KiB cap is checked before parsing and is tighter than the 256 KiB limit the
        // parser applies by default.
        if (info is null || info.Length == 0 || info.Length > MaximumSummaryBytes) return null;
        var archive = KeyedArchive.TryParse(info);
        if (archive is null) return null;
        var root = archive.Root;

        var edits = new List<MessageEdit>();
        var any = false;
        if (archive.Resolve(archive.Member(root, "ec")) is PlistDict parts)
        {
            // Part keys are decimal text ("0"…"n"); order them numerically, never as text.
            foreach (var part in parts.Items.OrderBy(pair => long.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var key) ? key : long.MaxValue))
            {
                var versions = archive.List(part.Value);
                if (versions is null || versions.Count == 0) continue;
                // A part with a single version has only its current body, so it neither adds edits
                // nor sets the history flag.
                any |= versions.Count > 1;
                // Every version BUT the last is an earlier body: its `d` (timestamp) and `t` (text).
                for (var index = 0; index < versions.Count - 1; index++)
                    edits.Add(new MessageEdit(
                        EditTime(archive.Resolve(archive.Member(versions[index], "d"))),
                        EditText(archive.Resolve(archive.Member(versions[index], "t")))));
            }
        }

        var retracted = new List<long>();
        // Retracted entries that are not integers are skipped.
        if (archive.List(archive.Member(root, "rp")) is { } retractedParts)
            foreach (var part in retractedParts)
                if (archive.Integer(part) is { } value) retracted.Add(value);

        // Nullable.Compare puts edits with no time ahead of every timed one.
        edits.Sort((left, right) => Nullable.Compare(left.Time, right.Time));
        return new SummaryInfo(edits, any, retracted);
    }

    /// <summary>The conversation's <c>groupPhotoGuid</c>, if its properties plist holds one.</summary>
    public static string? GroupPhotoGuid(byte[]? properties)
    {
        // A cheap substring probe before any decode keeps ordinary conversations from even
        // constructing an archive.
        if (properties is null || properties.Length == 0 || properties.Length > MaximumSummaryBytes) return null;
        if (properties.AsSpan().IndexOf("groupPhotoGuid"u8) < 0) return null;
        var archive = KeyedArchive.TryParse(properties);
        return archive is null ? null : Clip(archive.Text(archive.Member(archive.Root, "groupPhotoGuid")), MaximumTitle);
    }

    // ---- Effects ---------------------------------------------------------------------------

    public static string? EffectName(string? styleId) => styleId switch
    {
        "" => null,
        "com.apple.MobileSMS.expressivesend.impact" => "Slam",
        "com.apple.MobileSMS.expressivesend.loud" => "Loud",
        "com.apple.MobileSMS.expressivesend.gentle" => "Gentle",
        "com.apple.MobileSMS.expressivesend.invisibleink" => "Invisible Ink",
        "com.apple.messages.effect.CKEchoEffect" => "Echo",
        "com.apple.messages.effect.CKSpotlightEffect" => "Spotlight",
        "com.apple.messages.effect.CKHappyBirthdayEffect" => "Balloons",
        "com.apple.messages.effect.CKConfettiEffect" => "Confetti",
        "com.apple.messages.effect.CKHeartEffect" => "Love",
        "com.apple.messages.effect.CKLasersEffect" => "Lasers",
        "com.apple.messages.effect.CKFireworksEffect" => "Fireworks",
        "com.apple.messages.effect.CKSparklesEffect" => "Celebration",
        "com.apple.messages.effect.CKShootingStarEffect" => "Shooting Star",
        _ => null,
    };

    // ---- Shared helpers --------------------------------------------------------------------

    /// <summary>
    /// The object graph of an <c>NSKeyedArchiver</c> plist: an <c>$objects</c> table plus the root.
    /// Field access resolves <c>UID</c> references, so a many-to-one archive yields one value per key.
    /// </summary>
    internal sealed class KeyedArchive
    {
        private const int MaximumHops = 16;

        private readonly IReadOnlyList<PlistValue> _objects;
        private KeyedArchive(IReadOnlyList<PlistValue> objects, PlistValue? root) { _objects = objects; Root = root; }

        public PlistValue? Root { get; }
        public IReadOnlyList<PlistValue> Objects => _objects;

        public static KeyedArchive? TryParse(byte[] bytes, PlistLimits? limits = null)
        {
            PlistValue document;
            try { document = BinaryPlistReader.Parse(bytes, limits ?? Limits); }
            catch (PlistFormatException) { return null; }
            // An archive without $objects is read as a plain plist, and its UIDs then resolve to
            // nothing.
            var objects = (document.Get("$objects")).AsArray();
            if (objects is null)
                // A plain (non-archive) plist: the document itself is the root.
                return new KeyedArchive([], document);

            // This root-less instance exists only so that Resolve can follow UIDs through the
            // object table.
            var archive = new KeyedArchive(objects, null);
            var top = document.Get("$top");
            var root = archive.Resolve(top.Get("root"));
            // `$top` may name the root under another key.
            if (root is null && top.AsDict() is { Count: > 0 } topDict) root = archive.Resolve(topDict.Values.First());
            return new KeyedArchive(objects, root);
        }

        public PlistValue? Resolve(PlistValue? value)
        {
            // A UID may resolve to another UID; cap the hops rather than trust the archive.
            for (var hop = 0; value is PlistUid uid && hop < MaximumHops; hop++)
                value = uid.Value < (ulong)_objects.Count ? _objects[(int)uid.Value] : null;
            // A UID still left after 16 hops (a cycle or a long chain) counts as absent, as do the
            // "$null" marker and an explicit null. An out-of-range UID has already become null in
            // the loop.
            return value is PlistUid or PlistString { Value: "$null" } or PlistNull ? null : value;
        }

        /// <summary>A field of a (possibly keyed) object: either a dict, or a <c>NS.keys</c>/<c>NS.objects</c> pair.</summary>
        public PlistValue? Member(PlistValue? owner, string key)
        {
            if (Resolve(owner) is not PlistDict dict) return null;
            // A direct dictionary key takes precedence over an NS.keys/NS.objects pair.
            if (dict.Items.TryGetValue(key, out var value)) return Resolve(value);
            if (dict.Items.TryGetValue("NS.keys", out var keys) && dict.Items.TryGetValue("NS.objects", out var values)
                && Resolve(keys) is PlistArray keyArray && Resolve(values) is PlistArray valueArray)
                for (var index = 0; index < Math.Min(keyArray.Items.Count, valueArray.Items.Count); index++)
                    if (string.Equals(Text(keyArray.Items[index]), key, StringComparison.Ordinal))
                        return Resolve(valueArray.Items[index]);
            return null;
        }

        public IReadOnlyList<PlistValue>? List(PlistValue? value)
        {
            // Elements are resolved one by one. An element that does not resolve stays in the list
            // as null, and Member on it returns null.
            if (Resolve(value) is PlistArray array) return [.. array.Items.Select(Resolve)!];
            // An archived NSArray appears as a dictionary holding NS.objects.
            if (Resolve(value) is PlistDict dict && dict.Items.TryGetValue("NS.objects", out var objects)
                && Resolve(objects) is PlistArray nested)
                return [.. nested.Items.Select(Resolve)!];
            return null;
        }

        /// <summary>
        /// A string value: a plain string, or an <c>NSString</c> keyed archive (`NS.string`). An
        /// `NSURL` (`NS.base` + `NS.relative`) resolves against its base where both make an absolute URL.
        /// </summary>
        public string? Text(PlistValue? value)
        {
            value = Resolve(value);
            if (value is PlistString text) return text.Value;
            if (value is not PlistDict dict) return null;
            if (dict.Items.TryGetValue("NS.string", out var inner))
                return Resolve(inner) is PlistString nested ? nested.Value : null;
            if (dict.Items.TryGetValue("NS.relative", out var relative))
            {
                var relativeText = Resolve(relative) is PlistString rel ? rel.Value : null;
                var @base = dict.Items.TryGetValue("NS.base", out var b) && Resolve(b) is PlistString baseText
                    ? baseText.Value : null;
                // With no relative part, the base alone is the text.
                if (relativeText is null) return @base;
                if (@base is not null && Uri.TryCreate(@base, UriKind.Absolute, out var baseUri)
                    && Uri.TryCreate(baseUri, relativeText, out var absolute))
                    return absolute.ToString();
                // When the base is missing or not absolute, or the two do not join, the relative
                // text is returned unchanged.
                return relativeText;
            }
            return null;
        }

        public long? Integer(PlistValue? value) => Resolve(value).AsInteger();

        /// <summary>The first object that is itself a web URL string — a preview's own address, wherever it sits.</summary>
        public string? FirstWebUrl()
            => _objects.OfType<PlistString>().Select(text => text.Value)
                .FirstOrDefault(text => text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                        || text.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
    }

    private static string? FirstText(KeyedArchive archive, PlistValue? owner, params string[] keys)
    {
        foreach (var key in keys)
            if (Clip(archive.Text(archive.Member(owner, key)), MaximumSummary) is { } text) return text;
        return null;
    }

    /// <summary>An edit's own Apple-epoch time: inside NSKeyedArchiver payloads it is often an NSDate.</summary>
    private static DateTimeOffset? EditTime(PlistValue? value) => value switch
    {
        PlistDate date => date.Value,
        PlistInteger { Value: > 0 } integer => MessagesProvider.AppleTime(integer.Value),
        PlistReal { Value: > 1e12 and var epoch } when double.IsFinite(epoch) && epoch < 9.223372036854776E18
            => MessagesProvider.AppleTime((long)epoch),     // Apple epoch in nanoseconds
        PlistReal { Value: > 0 and var seconds } => seconds.FromAppleSeconds(),
        _ => null,
    };

    /// <summary>Some archived edit bodies are themselves <c>attributedBody</c> streams rather than plain text.</summary>
    private static string? EditText(PlistValue? value)
    {
        var text = value switch
        {
            PlistData data => AttributedBody.Text(data.Bytes.ToArray()),
            PlistString str => str.Value,
            _ => null,
        };
        return MessagesProvider.CleanText(text, allowMarkup: true);
    }

    private static string? Clip(string? text, int maximum)
    {
        if (text is null) return null;
        // The object-replacement and replacement characters are removed before trimming, so a body
        // made only of them counts as empty.
        var clean = text.Replace("\uFFFC", string.Empty, StringComparison.Ordinal)
            .Replace("\uFFFD", string.Empty, StringComparison.Ordinal).Trim();
        // An over-long text keeps its first maximum characters plus "…". For example, a
        // 600-character title with a maximum of 512 comes back as 513 characters. Text that is
        // empty after trimming becomes null.
        return clean.Length == 0 ? null : clean.Length <= maximum ? clean : clean[..maximum] + "…";
    }
}
