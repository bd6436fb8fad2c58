using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A message rendered as a transcript bubble or an inline event line.</summary>
public sealed partial class BubbleViewModel : ViewModelBase
{
    /// <summary>Messages within this span of each other read as one conversational run; a longer
    /// silence starts a new run with its own surface and footer.</summary>
    internal static readonly TimeSpan RunGap = TimeSpan.FromMinutes(5);

    private readonly HandleResolver? _names;

    public BubbleViewModel(
        Message message,
        bool isGroup,
        ThumbnailLoader? thumbnails = null,
        Func<MessageAttachment, Task>? openAttachment = null,
        Func<MessageAttachment, Task>? saveAttachment = null,
        HandleResolver? names = null,
        string? conversationService = null,
        MessageAudioPlayback? audio = null)
    {
        Message = message;
        _names = names;
        // SMS group threads sometimes carry an empty service on their messages, so the
        // conversation's own label is the fallback that keeps them green.
        Service = string.IsNullOrWhiteSpace(message.Service) ? conversationService : message.Service;

        // Only incoming group messages with a sender id get a label, and an unresolved handle
        // shows as is.
        SenderLabel = !message.IsFromMe && isGroup && message.SenderId is { } sender
            ? names?.Resolve(sender) ?? sender
            : null;
        // Rendered in the local zone, so a message reads as it was sent rather than at UTC.
        TimeText = message.Time is { } time ? time.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) : string.Empty;
        ReceiptText = FormatReceipts(message.DeliveredAt, message.ReadAt);
        DetailsText = FormatDetails(message);
        Attachments = [.. message.Attachments.Select(a => new AttachmentChipViewModel(
                a, thumbnails, openAttachment, saveAttachment, message.IsFromMe, audio))];
        Tapbacks = [.. message.Tapbacks.Select(t => new TapbackChipViewModel(t, names))];
        // Fallback order: the event's own sentence, then any stored text, then a generic line. The
        // resolver is passed only when one exists, so handles stay raw without it.
        EventText = message.Event is { } systemEvent
            ? MessageDescriptions.EventSentence(systemEvent, names is null
                ? null
                : handle => names.Resolve(handle))
            : message.Text is { Length: > 0 } fallback ? fallback : "Conversation update";
        // An unsent message loses its content, so no app card, title or preview is built for it.
        if (message.App is { } app && !message.IsUnsent)
        {
            AppLabel = MessageDescriptions.AppLabel(app);
            // A link card with no title shows its URL as the title.
            AppTitle = app.Kind == MessageAppKind.Link ? app.Title ?? app.Url : app.Title;
            AppSubtitle = app.Kind == MessageAppKind.Link ? LinkSite(app) : null;
            AppUrl = app.Url;
            if (app.Preview is { State: AttachmentState.Available } preview)
            {
                // This with-expression builds a separate attachment, leaving the stored preview
                // unchanged. A missing MIME type is labelled image/jpeg.
                AppPreview = new AttachmentChipViewModel(
                    preview with { MimeType = preview.MimeType ?? "image/jpeg" },
                    thumbnails, openAttachment, saveAttachment, fromOwner: false);
            }
        }
        if (message.ReplyTo is { } reply)
        {
            ReplySender = reply.IsFromMe
                ? "You"
                : reply.SenderId is { } id ? names?.Resolve(id) ?? id : null;
            var quoted = reply.Snippet;
            // The snippet is never null once a reply exists, so HasReply reflects only whether
            // ReplyTo was set.
            ReplySnippet = quoted is { Length: > 0 } ? quoted : "an earlier message";
        }
        EffectText = message.Effect is { Length: > 0 } sent ? "Sent with " + sent : null;
        // Each earlier version goes on its own line, dated when its time is known.
        EditHistoryText = message.EditHistory is { Count: > 0 } edits
            ? "Earlier versions:" + Environment.NewLine
              + string.Join(Environment.NewLine, edits.Select(edit => edit.Time is { } editedAt
                ? editedAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) + " — "
                  + (edit.Text ?? "(no text)")
                : edit.Text ?? "(no text)"))
            : "Edited on the phone";
    }

    public Message Message { get; }

    private string? Service { get; }

    public bool IsFromMe => Message.IsFromMe;

    /// <summary>Blue for iMessage, in either service name the database records.</summary>
    public bool UsesIMessageColor => Message.IsFromMe
        && (string.Equals(Service?.Trim(), "iMessage", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Service?.Trim(), "iMessageLite", StringComparison.OrdinalIgnoreCase));

    /// <summary>SMS and MMS bubbles are green.</summary>
    public bool UsesSmsColor => Message.IsFromMe && !UsesIMessageColor;

    public bool IsSystemEvent => Message.IsSystemEvent;

    public string EventText { get; }

    /// <summary>Set by the timeline row; true for the first bubble of a run.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSenderLabel), nameof(RowMargin), nameof(BubbleCorners))]
    private bool isFirstInRun = true;

    /// <summary>Set by the timeline row; true for the last bubble of a run (footer below it).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFooter), nameof(BubbleCorners))]
    private bool isLastInRun = true;

    /// <summary>The sender's contact or phone alongside a group bubble; null when not known.</summary>
    public string? SenderLabel { get; }

    public bool HasSenderLabel => SenderLabel is not null;

    /// <summary>The label belongs only on the first bubble of a run — repeating it under each
    /// line of one burst of group messages reads as separate messages from the same person.</summary>
    public bool ShowSenderLabel => HasSenderLabel && IsFirstInRun;

    /// <summary>The time as shown under the bubble.</summary>
    public string TimeText { get; }

    public string ReceiptText { get; }

    public bool HasReceipt => ReceiptText.Length > 0;

    public string DetailsText { get; }

    public bool HasDetails => DetailsText.Length > 0;

    /// <summary>Time plus, for outgoing messages, delivered / read status.
    /// Footers appear on the last bubble of a run only.</summary>
    public string FooterText => Message switch
    {
        { IsFromMe: true, ReadAt: { } read } => (TimeText.Length == 0 ? "Read " : TimeText + " · Read ")
            + read.ToLocalTime().ToString("t", CultureInfo.CurrentCulture),
        { IsFromMe: true, DeliveredAt: not null } => TimeText.Length == 0 ? "Delivered" : $"{TimeText} · Delivered",
        _ => TimeText
    };

    public bool ShowFooter => IsLastInRun && FooterText.Length > 0;

    /// <summary>The message text. A link preview's own body is the URL the card already carries;
    /// repeating it under the card reads as a second message.</summary>
    public string? Body => Message.Text;

    /// <summary>
    /// The text is hidden only when, trimmed and ignoring case, it equals the card's URL. Without
    /// an app card or a URL, any non-empty text shows.
    /// </summary>
    public bool HasBody => Message.Text is { Length: > 0 } text
        && (!HasApp || AppUrl is null || !text.Trim().Equals(AppUrl, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The unsent notice replaces the undecodable one, since there is no content left to decode.
    /// </summary>
    public bool ShowUndecodable => Message.Origin == TextOrigin.Undecodable && !Message.IsUnsent;

    /// <summary>iOS 16 retracted the message but left the row; the content is gone too.</summary>
    public bool ShowUnsent => Message.IsUnsent;

    public string UnsentText => Message.IsFromMe
        ? "You unsent a message"
        : "This message was unsent";

    /// <summary>
    /// An unsent message never shows an edit badge, even when an edit was recorded.
    /// </summary>
    public bool IsEdited => Message.IsEdited && !Message.IsUnsent;

    public string? EditHistoryText { get; }

    public IReadOnlyList<AttachmentChipViewModel> Attachments { get; }

    public bool HasAttachments => Attachments.Count > 0;

    public IReadOnlyList<TapbackChipViewModel> Tapbacks { get; }

    public bool HasTapbacks => Tapbacks.Count > 0;

    /// <summary>The label of the message's app content, or null when it has none.</summary>
    public string? AppLabel { get; }

    public bool HasApp => AppLabel is not null;

    /// <summary>
    /// Link cards carry a title and site instead, so the app label is left off.
    /// </summary>
    public bool ShowAppLabel => HasApp && Message.App?.Kind != MessageAppKind.Link;

    public string? AppTitle { get; }

    public string? AppSubtitle { get; }

    public bool HasAppSubtitle => AppSubtitle is { Length: > 0 };

    public string? AppUrl { get; }

    public AttachmentChipViewModel? AppPreview { get; }

    public bool HasAppPreview => AppPreview is not null;

    /// <summary>Who the quoted message was from; null when not known.</summary>
    public string? ReplySender { get; }

    public string? ReplySnippet { get; }

    public bool HasReply => ReplySnippet is not null;

    public string ReplyHeading => ReplySender is { Length: > 0 } sender
        ? "Replying to " + sender : "Reply";

    public string? EffectText { get; }

    public bool HasEffect => EffectText is not null;

    /// <summary>
    /// The "in Recently Deleted" suffix is left off when the viewer is already listing Recently
    /// Deleted, where it would say nothing new.
    /// </summary>
    public string DeletedText => Message.DeletedAt is { } deleted
        ? "Deleted " + deleted.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
          + (IsInRecentlyDeleted ? string.Empty : " · in Recently Deleted")
        : string.Empty;

    public bool IsInRecentlyDeleted { get; internal set; }

    public bool CanShowInConversation => ShowInConversationCommand is not null;

    /// <summary>Room above the row, wider at the start of each run.</summary>
    public Avalonia.Thickness RowMargin => IsFirstInRun
        ? new Avalonia.Thickness(0, 6, 0, 0)
        : new Avalonia.Thickness(0, 1, 0, 0);

    /// <summary>18pt corners with 6pt where a bubble meets another in the same run, so a run
    /// reads as one grouped shape.</summary>
    public Avalonia.CornerRadius BubbleCorners
    {
        get
        {
            // CornerRadius takes topLeft, topRight, bottomRight, bottomLeft. Only the sender's
            // side narrows, so a bubble in the middle of a run gets 6 on both of those corners and
            // a lone bubble keeps 18 all round.
            var top = IsFirstInRun ? 18.0 : 6.0;
            var bottom = IsLastInRun ? 18.0 : 6.0;
            return Message.IsFromMe
                ? new Avalonia.CornerRadius(18, top, bottom, 18)
                : new Avalonia.CornerRadius(top, 18, 18, bottom);
        }
    }

    /// <summary>Highlight ring from in-conversation search (the 2pt focus accent on the bubble).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HighlightThickness))]
    private bool isHighlighted;

    public Avalonia.Thickness HighlightThickness => IsHighlighted
        ? new Avalonia.Thickness(2)
        : new Avalonia.Thickness(0);

    /// <summary>
    /// Forwards to every chip, including the app preview, and is paired with Unrealize.
    /// </summary>
    internal void Realize()
    {
        foreach (var attachment in Attachments)
        {
            attachment.Realize();
        }
        AppPreview?.Realize();
    }

    internal void Unrealize()
    {
        foreach (var attachment in Attachments)
        {
            attachment.Unrealize();
        }
        AppPreview?.Unrealize();
    }

    /// <summary>Marks the first and last bubble of each run; any item that is not a bubble
    /// ends the run before it.</summary>
    internal static void MarkRuns(IEnumerable<object> items)
    {
        // Walks items in display order. Each bubble's IsLastInRun is only settled once the next
        // item is seen, so the previous bubble is carried across iterations.
        BubbleViewModel? earlier = null;
        foreach (var item in items)
        {
            if (item is not BubbleViewModel bubble)
            {
                // A non-bubble item such as a date header closes the open run, even when the
                // bubbles on either side would otherwise continue it.
                if (earlier is not null)
                {
                    earlier.IsLastInRun = true;
                }
                earlier = null;
                continue;
            }
            var continues = earlier is not null && ContinuesRun(earlier, bubble);
            bubble.IsFirstInRun = !continues;
            if (earlier is not null)
            {
                earlier.IsLastInRun = !continues;
            }
            earlier = bubble;
        }
        // The final bubble has no successor to settle it, so it always ends its run.
        if (earlier is not null)
        {
            earlier.IsLastInRun = true;
        }
    }

    /// <summary>
    /// Both sides must be bubbles with the same direction, the same sender id (ordinal, so two null
    /// ids also match) and recorded times. Duration() makes the gap order-independent: 10:00 and
    /// 10:05 stay in one run, 10:05:01 does not. A missing time on either message always starts a
    /// new run.
    /// </summary>
    internal static bool ContinuesRun(BubbleViewModel earlier, BubbleViewModel later)
        => !earlier.IsSystemEvent && !later.IsSystemEvent
           && earlier.Message.IsFromMe == later.Message.IsFromMe
           && string.Equals(earlier.Message.SenderId, later.Message.SenderId, StringComparison.Ordinal)
           && earlier.Message.Time is { } first && later.Message.Time is { } second
           && (second - first).Duration() <= RunGap;

    /// <summary>The rich card's source site, or the host of its address when none is recorded.</summary>
    private static string LinkSite(MessageAppContent app)
    {
        if (app.SiteName is { Length: > 0 } site)
        {
            return site;
        }
        // With no site name, an address that does not parse as absolute is shown as its raw text
        // instead of a host.
        return Uri.TryCreate(app.Url, UriKind.Absolute, out var uri) ? uri.Host : app.Url!;
    }

    /// <summary>The delivered and read times, joined.</summary>
    private static string FormatReceipts(DateTimeOffset? deliveredAt, DateTimeOffset? readAt)
    {
        var parts = new List<string>(2);
        if (deliveredAt is { } delivered)
        {
            // "G" includes seconds for the details view, while the footer uses the shorter "t".
            parts.Add("Delivered " + delivered.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
        }
        if (readAt is { } read)
        {
            parts.Add("Read " + read.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>"Sent" for outgoing messages, "Received" otherwise, followed by the receipts.</summary>
    private static string FormatDetails(Message message)
    {
        var parts = new List<string>(3);
        if (message.Time is { } time)
        {
            var verb = message.IsFromMe ? "Sent " : "Received ";
            parts.Add(verb + time.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
        }
        var receipts = FormatReceipts(message.DeliveredAt, message.ReadAt);
        if (receipts.Length > 0)
        {
            parts.Add(receipts);
        }
        return string.Join(" · ", parts);
    }
}
