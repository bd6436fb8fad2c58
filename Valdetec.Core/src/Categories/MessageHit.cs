namespace Valdetec.Core.Categories;

// One search hit: the chat it was found in, that chat's display name and
// the matching message.
public sealed record MessageHit(
	long ChatRowId,
	string ConversationName,
	Message Message);
