/*
 * Small enums that describe one activity event: its kind, its direction, and two bit sets.
 * ActivityTraits holds per-event properties and ActivityKindSet selects kinds. Each flag member
 * holds one distinct bit, so members combine with | and are tested with & or HasFlag.
 */
namespace Valdetec.Core.Activity;

[Flags]
public enum ActivityTraits : ushort
{
    None = 0,
    Group = 1 << 0,
    IMessage = 1 << 1,
    Sms = 1 << 2,
    Rcs = 1 << 3,
    Video = 1 << 4,
    Favorite = 1 << 5,
    FaceTime = 1 << 6,
    Answered = 1 << 7,
    Attachment = 1 << 8,
    Notice = 1 << 9,
    TextId = 1 << 10,
    AppCall = 1 << 11,
}

public enum ActivityDirection : byte
{
    None,
    Incoming,
    Outgoing,
    Missed,
}

[Flags]
public enum ActivityKindSet : byte
{
    None = 0,
    /// <summary>
    /// Each bit sits at its ActivityKind value, so Message is 1 and WebVisit is 1 &lt;&lt; 6 = 64,
    /// and All is 127, which fits the byte.
    /// </summary>
    Message = 1 << (int)ActivityKind.Message,
    Messenger = 1 << (int)ActivityKind.Messenger,
    Call = 1 << (int)ActivityKind.Call,
    Voicemail = 1 << (int)ActivityKind.Voicemail,
    Photo = 1 << (int)ActivityKind.Photo,
    Note = 1 << (int)ActivityKind.Note,
    WebVisit = 1 << (int)ActivityKind.WebVisit,
    All = Message | Messenger | Call | Voicemail | Photo | Note | WebVisit,
}

public enum ActivityKind : byte
{
    Message,
    Messenger,
    Call,
    Voicemail,
    Photo,
    Note,
    WebVisit,
}
