namespace Valdetec.Core.Categories;

// One message, fully decoded — not the raw table columns, the meaning of
// them. Everything uncertain stays nullable; the caller never has to reach
// back to the raw row or the attributedBody just to know what a message
// was.
public sealed record Message(
	long RowId,                                 // `message.ROWID`
	string? MessageGuid,                        // `message.guid`, when present
	long RawDate,                               // `message.date`, raw
	DateTimeOffset? Time,                        // the decoded timestamp, or null when `RawDate` cannot be decoded
	DateTimeOffset? DeliveredAt,                 // `message.date_delivered` — when it reached the other side, when known
	DateTimeOffset? ReadAt,                      // `message.date_read` — when the recipient read it, when known
	bool IsFromMe,                               // `message.is_from_me`
	string? SenderId,                            // the handle ID that sent it, when known
	string? Text,                                // the decoded visible text — never the raw attributedBody bytes themselves
	TextOrigin Origin,                           // which source the text was decoded from
	string? Service,                             // `message.service` ("iMessage"/"SMS"/"RCS")
	bool IsEdited,                               // whether the message was edited
	bool IsUnsent,                               // whether the message was unsent
	bool IsSystemEvent,                          // a system event that is not a message anyone typed
	IReadOnlyList<MessageAttachment> Attachments, // every attachment on this message
	IReadOnlyList<TapbackSummary> Tapbacks,       // the reactions sent *onto* this message by other people
	MessageEvent? Event = null,                  // non-null when this message is a group or call event row, null on an ordinary message
	MessageAppContent? App = null,               // non-null when this message is a shared app/rich-link bubble, null otherwise
	MessageReplyReference? ReplyTo = null,       // non-null when this message is a threaded reply, null otherwise
	IReadOnlyList<MessageEdit>? EditHistory = null, // every version of this message — null on a message that was never edited
	string? Effect = null,                       // the bubble/screen effect this message was sent with, null on a message sent without one
	DateTimeOffset? DeletedAt = null);           // null on a message that was never deleted
