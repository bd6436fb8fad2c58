/*
 * Immutable records hold messenger data only; they compare by value and do no checks on their
 * fields.
 */
namespace Valdetec.Core.Messaging;

/// <summary>
/// ParentId may be null while Id may not, so a node can sit with no parent.
/// </summary>
public sealed record MessengerNode(
    string Id,
    string? ParentId,
    MessengerNodeKind Kind,
    string? Title,
    string? Subtitle,
    string? AvatarMediaId,
    long? ChildCount,
    bool IsUnread,
    bool IsMuted,
    bool IsPinned,
    IReadOnlyDictionary<string, string> AppFields
);

/// <summary>
/// Kind is the only optional parameter and becomes Unknown when a caller leaves it out.
/// </summary>
public sealed record ConversationSummary(
    string Id,
    string ParentNodeId,
    string? Title,
    IReadOnlyList<string> Participants,
    string? AvatarMediaId,
    DateTimeOffset? LatestEventTime,
    string? LatestEventPreview,
    long UnreadCount,
    bool IsPinned,
    bool IsMuted,
    bool IsArchived,
    string? Draft,
    MessengerCompleteness Completeness,
    IReadOnlyDictionary<string, string> AppFields,
    MessengerConversationKind Kind = MessengerConversationKind.Unknown
);

/// <summary>
/// Start and Length get no sign or range check here.
/// </summary>
public sealed record MessageMention(
    string DisplayText,
    string ParticipantId,
    int Start,
    int Length
);
