/*
 * Holds an immutable set of 64-bit counts whose names group stored values by encoding, by the
 * object or dictionary shapes found in them, and by the types of message fields.
 */
namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Every parameter is a long, so a positional call that swaps two arguments still compiles; keep
/// callers in this order. Being a readonly record struct, instances compare by value and are
/// changed through with-expressions that produce copies.
/// </summary>
internal readonly record struct MmkvValueFamilyFacts(
	long JsonObject,
	long JsonArray,
	long BinaryPlist,
	long Utf8Text,
	long Binary,
	long ParsedJsonValues,
	long MalformedJsonValues,
	long JsonObjects,
	long MessageLikeObjects,
	long ChannelLikeObjects,
	long UserLikeObjects,
	long GuildLikeObjects,
	long AttachmentLikeObjects,
	long ReactionLikeObjects,
	long MessageStringIds,
	long MessageNumericIds,
	long MessageOtherIds,
	long MessageStringChannelIds,
	long MessageNumericChannelIds,
	long MessageOtherChannelIds,
	long MessageObjectAuthors,
	long MessageStringAuthors,
	long MessageOtherAuthors,
	long IdChannelContentObjects,
	long IdChannelTimestampObjects,
	long IdChannelAttachmentObjects,
	long IdChannelEmbedObjects,
	long IdChannelReferenceObjects,
	long MessageStringContent,
	long MessageOtherContent,
	long MessageStringTimestamps,
	long MessageNumericTimestamps,
	long MessageOtherTimestamps,
	long ParsedBinaryPlists,
	long MalformedBinaryPlists,
	long PlistDictionaries,
	long PlistMessageLikeDictionaries,
	long PlistConversationLikeDictionaries,
	long PlistUserLikeDictionaries,
	long PlistAttachmentLikeDictionaries);
