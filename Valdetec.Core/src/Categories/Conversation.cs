/*
 * Immutable records that describe chats and message metadata: reply references, edits, paging
 * cursors and conversation summaries, all compared by value.
 */
namespace Valdetec.Core.Categories;

public sealed record MessageReplyReference(string? MessageGuid, long? RowId, bool IsFromMe, string SenderId, string Snippet);
public sealed record MessageEdit(DateTimeOffset? Time, string Text);
/// <summary>
/// HasNullDate is not a positional parameter, so it can be set only in an object initializer, but
/// it still counts toward record equality.
/// </summary>
public sealed record MessageCursor(long RawDate, long RowId) { public bool HasNullDate { get; init; } }

public sealed record Conversation(
    long ChatRowId, string DisplayName, string Service, IReadOnlyList<string> Participants,
    bool IsGroup, long MessageCount, DateTimeOffset? LastMessageTime, string? LastMessagePreview,
    bool IsArchived, bool HasCustomName = false, long UnreadCount = 0,
    MessageAttachment? GroupPhoto = null, bool IsFiltered = false,
    DateTimeOffset? FirstMessageTime = null);
