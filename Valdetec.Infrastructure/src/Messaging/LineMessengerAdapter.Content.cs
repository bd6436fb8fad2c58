/*
 * Maps a LINE content-type number to a display label, a timeline event kind, a media flag and an
 * optional MIME family. Describe is one switch expression with no side effects. Type 15 returns
 * the shared Location instance. Numbers outside 0 to 22 give a generic "LINE item" of kind Unknown
 * instead of throwing.
 */
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

// LINE content-type labels. Unknown type numbers fail open rather than being
// guessed from neighbouring values.
internal readonly record struct LineContent(string Label, TimelineEventKind Kind, bool IsMedia, string? MimeFamily)
{
    /// <summary>
    /// Built once and reused by Describe(15). Because record structs compare by value, it also
    /// equals any LineContent built with the same four fields.
    /// </summary>
    public static LineContent Location { get; } = new LineContent("Location", TimelineEventKind.Location, false, null);

    /// <summary>
    /// Any long is accepted: negative values and values above 22 reach the default arm. Types 1 and
    /// 21 build identical values, so equality cannot tell them apart. Type 14 is media with a null
    /// MimeFamily, so IsMedia does not promise a MIME family.
    /// </summary>
    public static LineContent Describe(long contentType)
    {
        return contentType switch
        {
            0 => new LineContent("Message", TimelineEventKind.Message, false, null),
            1 => new LineContent("Photo", TimelineEventKind.Attachment, true, "image/jpeg"),
            2 => new LineContent("Video", TimelineEventKind.Attachment, true, "video/mp4"),
            3 => new LineContent("Voice message", TimelineEventKind.Attachment, true, "audio/aac"),
            4 => new LineContent("Web content", TimelineEventKind.SystemNotice, false, null),
            5 => new LineContent("PDF", TimelineEventKind.Attachment, true, "application/pdf"),
            6 => new LineContent("LINE call", TimelineEventKind.Call, false, null),
            7 => new LineContent("Sticker", TimelineEventKind.Attachment, true, "image/png"),
            8 => new LineContent("Presence update", TimelineEventKind.SystemNotice, false, null),
            9 => new LineContent("Gift", TimelineEventKind.SystemNotice, false, null),
            10 => new LineContent("Group note", TimelineEventKind.SystemNotice, false, null),
            11 => new LineContent("App link", TimelineEventKind.SystemNotice, false, null),
            12 => new LineContent("Link", TimelineEventKind.SystemNotice, false, null),
            13 => new LineContent("Contact card", TimelineEventKind.SystemNotice, false, null),
            14 => new LineContent("File", TimelineEventKind.Attachment, true, null),
            15 => Location,
            16 => new LineContent("Timeline post", TimelineEventKind.SystemNotice, false, null),
            17 => new LineContent("Rich message", TimelineEventKind.SystemNotice, false, null),
            18 => new LineContent("Chat event", TimelineEventKind.SystemNotice, false, null),
            19 => new LineContent("Music", TimelineEventKind.SystemNotice, false, null),
            20 => new LineContent("LINE Pay", TimelineEventKind.SystemNotice, false, null),
            21 => new LineContent("Photo", TimelineEventKind.Attachment, true, "image/jpeg"),
            22 => new LineContent("Card message", TimelineEventKind.SystemNotice, false, null),
            _ => new LineContent("LINE item", TimelineEventKind.Unknown, false, null),
        };
    }
}
