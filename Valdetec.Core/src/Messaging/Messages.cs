using System;
using System.Collections.Generic;

namespace Valdetec.Core.Messaging;

/// <summary>
/// Record equality compares these collections by reference, so two contents with equal items are
/// equal only when they share the same list and dictionary instances.
/// </summary>
public sealed record MessageContent(
    string? Text,
    IReadOnlyList<MessageMention> Mentions,
    IReadOnlyList<string> Links,
    IReadOnlyList<string> Emoji,
    IReadOnlyList<MessageAttachmentContent> Attachments,
    string? QuotedEventId,
    IReadOnlyDictionary<string, string> AppFields);

/// <summary>
/// The computed properties read AppFields directly, so it must never be null. Keys are looked up
/// with the dictionary's own comparer, while availability values match case-insensitively. Both
/// flags read the same key, so at most one of IsInICloud and IsRemoteOnly is true. A
/// whitespace-only preview id counts as no preview.
/// </summary>
public sealed record MessageAttachmentContent(
    string? MediaId,
    string? FileName,
    string? MimeType,
    long? ByteLength,
    string? Caption,
    IReadOnlyDictionary<string, string> AppFields)
{
    /// <summary>
    /// App-field key under which a source that has a separate preview/thumbnail media for
    /// an attachment (e.g. iMessage <c>attachment.attachment_thumbnail_id</c>) stores that
    /// preview id. The renderer prefers the preview as the first-paint image and fetches
    /// the full media lazily on tap.
    /// </summary>
    public const string PreviewMediaIdField = "previewMediaId";

    /// <summary>
    /// App-field key telling where the attachment's bytes live: <see cref="InICloud"/> or
    /// <see cref="RemoteOnly"/>. Unset means the source has no such notion.
    /// </summary>
    public const string AvailabilityField = "availability";

    /// <summary>
    /// <see cref="AvailabilityField"/> value: the attachment is offloaded to iCloud and has
    /// no bytes on the source device.
    /// </summary>
    public const string RemoteOnly = "remote-only";

    /// <summary>
    /// <see cref="AvailabilityField"/> value: the attachment is stored in iCloud.
    /// </summary>
    public const string InICloud = "icloud";

    // Built once: it's returned to every remote-only attachment, and message lists can be
    // large, so allocating a fresh single-entry dictionary per call gets expensive.
    public static IReadOnlyDictionary<string, string> RemoteOnlyFields { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [AvailabilityField] = RemoteOnly,
        };

    /// <summary>Media id of the preview thumbnail, if this attachment has one distinct from its media.</summary>
    public string? PreviewMediaId =>
        AppFields.TryGetValue(PreviewMediaIdField, out var id) && !string.IsNullOrWhiteSpace(id)
            ? id
            : null;

    /// <summary><c>true</c> when the availability field marks the attachment as stored in iCloud.</summary>
    public bool IsInICloud =>
        AppFields.TryGetValue(AvailabilityField, out var value) &&
        value.Equals(InICloud, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>true</c> when the attachment is remote-only: bytes live off-device in iCloud.</summary>
    public bool IsRemoteOnly =>
        AppFields.TryGetValue(AvailabilityField, out var value) &&
        value.Equals(RemoteOnly, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// The trailing parameters have defaults, so positional construction that stops at AppFields still
/// compiles and leaves delivery state unknown and the event unstarred.
/// </summary>
public sealed record TimelineEvent(
    string Id,
    string ConversationId,
    TimelineEventKind Kind,
    DateTimeOffset? Timestamp,
    string? SenderId,
    string? SenderDisplayName,
    bool IsFromOwner,
    MessageContent Content,
    string? RelatedEventId,
    bool IsEdited,
    bool IsDeleted,
    DateTimeOffset? ExpiresAt,
    IReadOnlyDictionary<string, string> AppFields,
    // Message metadata surfaced by sources that record delivery state (e.g. iMessage). Null when
    // unknown. Like ExpiresAt, these are metadata about the message, not renderable content.
    DateTimeOffset? DeliveredAt = null,
    DateTimeOffset? ReadAt = null,
    // Raw transport address for this message's sender — the phone number or email exactly as the
    // platform recorded it — and the per-message starred flag.
    string? SenderAddress = null,
    bool IsStarred = false);
