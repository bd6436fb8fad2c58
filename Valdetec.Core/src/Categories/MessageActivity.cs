/*
 * Declares records for message search matches and search progress, plus a flattened message record
 * that pairs a Message with the row id of its chat.
 */
namespace Valdetec.Core.Categories;
public sealed record MessageMatch(long RowId, System.DateTimeOffset? Time);

public sealed record MessageSearchStatus(bool IsStarted, bool IsComplete, long IndexedMessages);

public sealed record MessageActivity(
  long ChatRowId,
  long RowId,
  System.DateTimeOffset? Time,
  bool IsFromMe,
  string? SenderId,
  string Service,
  string? Text,
  MessageEvent? Event = null,
  bool HasAttachments = false,
  bool IsUnsent = false)
{
  public static MessageActivity From(long chatRowId, Message message, bool? hasAttachments = null)
  {
    System.ArgumentNullException.ThrowIfNull(message);
    // Text falls back to the app label only when the message has no text and is not unsent. An
    // explicit hasAttachments, even false, wins over counting message.Attachments.
    return new MessageActivity(
      chatRowId,
      message.RowId,
      message.Time,
      message.IsFromMe,
      message.SenderId,
      message.Service,
      message.Text ?? (message.App is { } app && !message.IsUnsent ? MessageDescriptions.AppLabel(app) : null),
      message.Event,
      hasAttachments ?? message.Attachments.Count > 0,
      message.IsUnsent);
  }
}
