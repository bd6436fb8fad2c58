namespace Valdetec.Core.Categories;

// One page of messages plus the cursors to walk either way from it.
// Each cursor is `null` when there's nothing further in that direction.
public sealed record MessagePage(
	IReadOnlyList<Message> Messages,
	MessageCursor? OlderMessages,
	MessageCursor? NewerMessages = null);
