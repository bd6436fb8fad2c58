using Valdetec.Core.Categories;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Implements <see cref="IMessagesProvider"/> <strong>read-only</strong> over
/// the Messages database.
/// </summary>
public sealed partial class MessagesProvider : IMessagesProvider
{
    /// <summary>
    /// The connection factory, a note, and the message, chat, attachment and
    /// recoverable-message columns found in the database, plus whether an
    /// indexed join date is available.
    /// </summary>
    private sealed partial record Schema;

    /// <summary>
    /// Search index cache key: the resolved database path only.
    /// </summary>
    private sealed record SearchIndex(string DatabasePath);

    /// <summary>
    /// One message's searchable text with its message id, chat id and raw date.
    /// </summary>
    private sealed record SearchDocument(string Body, long MessageId, long ChatId, long RawDate);

    /// <summary>
    /// Per-page read choices: whether the join date is used, and the reaction ids.
    /// </summary>
    private sealed record PageReadPlan(bool UseJoinDate, long[] ReactionIds);

    /// <summary>Head of a conversation: message count, the last message's id and
    /// date, the unread count and the first date.</summary>
    private readonly record struct ConversationHead(long Count, long MessageId, long? Date, long Unread, long? FirstDate);

}
