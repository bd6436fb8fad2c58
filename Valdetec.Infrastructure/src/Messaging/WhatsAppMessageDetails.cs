using System;
using System.Collections.Generic;
using System.Linq;


namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Rich side-channel facts carried by a message row's <c>receipt_info</c>
/// protobuf: reactions, edit and poll. Call metadata is decoded separately by
/// <see cref="ParseCall"/>.
/// </summary>
internal sealed record WhatsAppMessageDetails(
    IReadOnlyList<WhatsAppReaction> Reactions,
    WhatsAppEdit? Edit,
    WhatsAppPoll? Poll)
{
    public static WhatsAppMessageDetails None { get; } = new(Array.Empty<WhatsAppReaction>(), null, null);

    /// <summary>Parses the binary ReceiptInfo protobuf. Reactions are one per
    /// reactor (latest wins, the tombstone encoding an explicit removal);
    /// unreacted tombstones are ignored. Returns None when nothing recognizable
    /// was found, so the caller can fall through.</summary>
    public static WhatsAppMessageDetails Parse(byte[] receiptInfo)
    {
        if (receiptInfo is null || receiptInfo.Length == 0) return None;
        var fields = ProtobufMessage.Read(receiptInfo);
        if (fields.Count == 0) return None;

        var reactions = ProtobufMessage.First(fields, 7u) is { WireType: 2 } reactionsField
            ? ReadReactions(reactionsField.Bytes)
            : [];

        WhatsAppEdit? edit = ProtobufMessage.First(fields, 10u) is { WireType: 2 } editField
            ? new WhatsAppEdit(Milliseconds(ProtobufMessage.Read(editField.Bytes), 4))
            : null;

        WhatsAppPoll? poll = ProtobufMessage.First(fields, 8u) is { WireType: 2 } pollField
            ? ReadPoll(pollField.Bytes)
            : null;

        return reactions.Count == 0 && edit is null && poll is null ? None : new WhatsAppMessageDetails(reactions, edit, poll);
    }

    // WhatsApp caps call durations at one week; anything beyond is corrupt
    private const long MaxCallSeconds = 7L * 24 * 60 * 60;

    /// <summary>Parses the binary CallInfoMetadata protobuf (field 87 =
    /// callInfo) into a <see cref="WhatsAppCall"/>. Returns null when the blob
    /// carries no callInfo.</summary>
    public static WhatsAppCall? ParseCall(byte[]? metadata)
    {
        if (metadata is null || metadata.Length == 0) return null;
        var root = ProtobufMessage.Read(metadata);

        if (ProtobufMessage.First(root, 87u) is not { WireType: 2 } infoField
            || ProtobufMessage.First(ProtobufMessage.Read(infoField.Bytes), 1u) is not { WireType: 2 } detailField)
        {
            return null;
        }

        var detail = ProtobufMessage.Read(detailField.Bytes);
        return new WhatsAppCall(
            Varint(detail, 1) is { } video ? video != 0 : null,
            Varint(detail, 2),
            Varint(detail, 3) is { } seconds && seconds >= 0 && seconds < MaxCallSeconds ? seconds : null);
    }

    // Latest reaction per reactor; an empty emoji is a removal that keeps the
    // reactor's slot but yields no reaction.
    private static List<WhatsAppReaction> ReadReactions(ReadOnlyMemory<byte> block)
    {
        var byReactor = new Dictionary<string, (WhatsAppReaction? Reaction, DateTimeOffset Time)>(StringComparer.Ordinal);
        var others = new List<WhatsAppReaction>();
        foreach (var field in ProtobufMessage.Read(block))
        {
            if (field.WireType != 2 || field.Number is not (1 or 2)) continue;
            var entry = ProtobufMessage.Read(field.Bytes);
            var isOutgoing = field.Number == 2;
            // Outgoing entries (field 2) carry no reactor, so the emoji and time sit one field
            // number lower than in incoming entries (field 1).
            var emoji = Text(entry, isOutgoing ? 2u : 3u);
            var time = Milliseconds(entry, isOutgoing ? 3u : 4u);
            var reactor = isOutgoing ? null : BareJid(Text(entry, 2));
            // Incoming rows may omit senderHasMeJid; only infer ownership for
            // an anonymous reactor so named participant=0 stays unknown.
            var isOwner = isOutgoing || reactor is null && Varint(entry, 6) == 1;
            var reaction = string.IsNullOrWhiteSpace(emoji)
                ? null
                : new WhatsAppReaction(emoji.Trim(), reactor, isOwner, time);
            // The owner key has no '@', and BareJid only returns strings containing '@', so it can
            // never collide with a reactor JID.
            var key = isOwner ? "\u0001owner" : reactor;
            if (key is null)
            {
                // Reactions with no reactor and no owner flag are never deduplicated; each one is
                // kept.
                if (reaction is not null) others.Add(reaction);
                continue;
            }

            // A missing time counts as MinValue, so any timed entry replaces an untimed one. On
            // equal times the later entry in the blob wins.
            if (!byReactor.TryGetValue(key, out var existing) || (time ?? DateTimeOffset.MinValue) >= existing.Time)
            {
                // A removal is stored as a null reaction that keeps the reactor's slot, so an
                // older reaction from that reactor cannot come back.
                byReactor[key] = (reaction, time ?? DateTimeOffset.MinValue);
            }
        }
        // Untimed reactions sort first. OrderBy is stable, so ties keep owner/reactor entries
        // ahead of anonymous ones.
        return byReactor.Values.Select(static entry => entry.Reaction).OfType<WhatsAppReaction>().Concat(others).OrderBy(static reaction => reaction.Time ?? DateTimeOffset.MinValue).ToList();
    }

    private static WhatsAppPoll ReadPoll(ReadOnlyMemory<byte> block)
    {
        var fields = ProtobufMessage.Read(block);
        var options = new List<string>();
        foreach (var field in fields)
        {
            if (field.WireType != 2 || field.Number != 3) continue;
            // Per-option submessage; the option text is its sub-field 1.
            var option = Text(ProtobufMessage.Read(field.Bytes), 1u);
            // A blank option is kept as null rather than dropped, so list positions still match
            // the option order in the blob.
            options.Add(string.IsNullOrWhiteSpace(option) ? null! : option.Trim());
        }
        var question = Text(fields, 2u);
        return new WhatsAppPoll(string.IsNullOrWhiteSpace(question) ? null : question.Trim(), options);
    }

    private static string? Text(IReadOnlyList<ProtobufField> fields, uint number)
        => ProtobufMessage.First(fields, number) is { WireType: 2 } found ? found.Text : null;

    private static long? Varint(IReadOnlyList<ProtobufField> fields, uint number)
        => ProtobufMessage.First(fields, number) is { WireType: 0 } found && found.Varint <= long.MaxValue
            ? (long)found.Varint
            : null;

    // Accepts timestamps from 2000-01-01 up to (excluding) 2100-01-01 UTC.
    private static DateTimeOffset? Milliseconds(IReadOnlyList<ProtobufField> fields, uint number)
        => Varint(fields, number) is { } ms && ms is >= 946_684_800_000L and < 4_102_444_800_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
            : null;

    // Reactor-side stanza ids carry a device suffix (":0"); mobile sender JIDs
    // refer to the device-less user. Remove the suffix only when its colon
    // precedes the @ of the domain. Anonymous channel/group writers often
    // expose tokens shaped like jid:0, so a later : is not a device suffix.
    internal static string? BareJid(string? jid)
    {
        if (string.IsNullOrWhiteSpace(jid)) return null;
        var trimmed = jid.Trim();
        var at = trimmed.IndexOf('@', StringComparison.Ordinal);
        // No '@', or an empty user part, means there is no usable identity.
        if (at <= 0) return null;
        var colon = trimmed.IndexOf(':', StringComparison.Ordinal);
        return colon > 0 && colon < at ? trimmed[..colon] + trimmed[at..] : trimmed;
    }
}

internal sealed record WhatsAppEdit(DateTimeOffset? EditedAt);

internal sealed record WhatsAppPoll(string? Question, IReadOnlyList<string> Options);

// Call metadata: whether the call was a video call, its raw outcome code, and
// its duration (seconds). All optional, null where absent.
internal sealed record WhatsAppCall(bool? IsVideo, long? OutcomeCode, long? DurationSeconds);

/// <summary>
/// One reaction from a message's reaction blob: the emoji, the reactor's bare JID (null for the
/// owner or an anonymous reactor), whether the owner reacted, and when.
/// </summary>
internal sealed record WhatsAppReaction(string Emoji, string? Jid, bool FromOwner, DateTimeOffset? Time);
