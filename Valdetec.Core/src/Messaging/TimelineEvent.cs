/*
 * Lists the kinds of event a messenger timeline can hold, and gives constant string keys for extra
 * event fields.
 */
namespace Valdetec.Core.Messaging;

public enum TimelineEventKind
{
    Message,
    Reply,
    Reaction,
    Edit,
    Deletion,
    Attachment,
    Call,
    Membership,
    Poll,
    Location,
    SharedPost,
    SystemNotice,
    StoryOrStatus,
    ChannelPost,
    Unknown
}

/// <summary>
/// Shared key names, so every use of these fields spells them the same way.
/// </summary>
public static class TimelineEventFields
{
    public const string Reactions = "reactions";
    public const string QuotedText = "quotedText";
    public const string QuotedSender = "quotedSender";
}
