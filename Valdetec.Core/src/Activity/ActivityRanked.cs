/*
 * A name paired with a count, as used for the ranked TopConversations list.
 */
namespace Valdetec.Core.Activity;

public sealed record ActivityRanked (string Name, long Count);
