/*
 * Builds the display state for one messenger timeline event from a `TimelineEvent` and its owning
 * phone view model. The constructor derives text, sender identity, direction, times, attachments,
 * labels and state, then calls `ApplyTheme` to pick brushes. A caller then runs `ApplyGrouping`
 * with the neighbouring rows to set day headers, run boundaries and bubble corners. `AddReaction`
 * folds reaction events into a target, and `ResolveQuote` fills in reply previews. `RefreshName`
 * and `ApplyTheme` can be re-run when names or colours change. `Dispose` detaches from the primary
 * attachment and disposes every attachment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class MessengerEventViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Indexed by the hash in `SenderColour`, so changing the number or order of entries reassigns
    /// the colour of every group sender.
    /// </summary>
    internal static readonly string[] SenderPalette =
    {
        "#E5484D", "#F76B15", "#D6A800", "#30A46C", "#12A594", "#0090FF", "#6E56CF", "#D6409F"
    };

    private readonly MessengerPhoneViewModel _owner;
    private readonly MessengerAttachmentViewModel? _primaryAttachment;
    private readonly bool _isGroup;
    /// <summary>
    /// True when the body text equals the non-empty event-kind label, ignoring case;
    /// `ShowRegularText` uses it to hide body text that only repeats the label beside an
    /// attachment.
    /// </summary>
    private readonly bool _textRepeatsLabel;
    public TimelineEvent Item { get; }
    public string Text { get; }
    public bool HasText => Text.Length > 0;
    /// <summary>
    /// Reaction text is never drawn here because `NoticeText` renders it; text on an attachment
    /// event is hidden only when it merely repeats the kind label.
    /// </summary>
    public bool ShowRegularText => HasText && !IsReaction &&
                                   (!HasAttachments || !_textRepeatsLabel);
    public string Sender { get; private set; }
    public string SenderAddress { get; private set; }
    public bool HasSenderAddress => SenderAddress.Length > 0;
    public string SenderIdentityText { get; private set; }
    public bool ShowSender { get; }
    public string DirectionText { get; }
    /// <summary>False when the event's direction is marked as unknown.</summary>
    public bool IsDirectionKnown { get; }
    public string AccessibilityText { get; private set; }
    public bool ShowSenderAvatar { get; }
    public string SenderInitials { get; private set; }
    public bool TimestampInsideBubble { get; }
    public bool ShowTimestampBelow => !TimestampInsideBubble;
    public string TimeText { get; }
    public string ShortTimeText { get; }
    public bool HasTime => ShortTimeText.Length > 0;
    public string DetailsText { get; }
    public DateTime? LocalDay { get; }
    internal string SenderKey { get; }
    internal string? ReplyTargetId { get; }
    public string AttachmentText { get; }
    public bool HasAttachments { get; }
    public IReadOnlyList<MessengerAttachmentViewModel> Attachments { get; }
    /// <summary>
    /// Only an image primary attachment counts as previewable; a non-image attachment never
    /// qualifies, even if it has a preview.
    /// </summary>
    public bool HasPreviewableAttachment => _primaryAttachment?.IsImage is true;
    public bool IsNotice { get; }
    public bool IsReaction { get; }
    public bool IsDeleted { get; }
    public bool IsCall { get; }
    public bool IsEdited => Item.IsEdited;
    /// <summary>
    /// Uses the `editedAt` app field when it parses, giving for example "Edited" plus a short local
    /// date and time; otherwise it is plain "Edited".
    /// </summary>
    public string EditedText => EditedAt(Item) is { } edited
        ? "Edited " + edited.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)
        : "Edited";
    public bool IsStarred => Item.IsStarred;
    public bool IsBubble => !IsNotice && !IsReaction;
    /// <summary>
    /// A reaction whose text is empty or the literal "Reaction" carries no glyph, so the notice
    /// reads "reacted to a message"; `AddReaction` treats the same values as missing.
    /// </summary>
    public string NoticeText => IsReaction
        ? Sender + " reacted " + (Text is { Length: > 0 } and not "Reaction" ? Text : "to a message")
        : Text;
    public string EventLabel { get; }
    public bool HasEventLabel => EventLabel.Length > 0;
    public string StateText { get; }
    public bool HasState => StateText.Length > 0;
    public Bitmap? MediaPreview => _primaryAttachment?.Preview;
    public string AttachmentStatusText => _primaryAttachment?.StatusText ?? string.Empty;
    public bool HasMediaPreview => MediaPreview is not null;
    /// <summary>
    /// An image attachment without a loaded preview shows the media placeholder instead. A
    /// non-image attachment shows the generic placeholder while no preview exists.
    /// </summary>
    public bool ShowAttachmentPlaceholder => HasAttachments && !HasPreviewableAttachment && !HasMediaPreview;
    public bool ShowMediaPlaceholder => HasPreviewableAttachment && !HasMediaPreview;
    public bool HasAttachmentStatus => AttachmentStatusText.Length > 0;
    public HorizontalAlignment HorizontalAlignment { get; }
    public IBrush BubbleBrush { get; private set; } = Brushes.Transparent;
    public IBrush TextBrush { get; private set; } = Brushes.White;
    public IBrush MetaBrush { get; private set; } = Brushes.Gray;
    public IBrush SenderBrush { get; private set; } = Brushes.White;
    public IBrush QuoteBarBrush { get; private set; } = Brushes.Gray;
    public IBrush QuoteBackgroundBrush { get; private set; } = Brushes.Transparent;
    public IBrush NoticeBrush { get; private set; } = Brushes.Transparent;
    public CornerRadius CornerRadius { get; private set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionBorderThickness))]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectionBorderThickness))]
    public partial bool IsHighlighted { get; set; }

    /// <summary>
    /// Both `IsSelected` and `IsHighlighted` notify this property, so the 2-pixel border appears
    /// while either one is set.
    /// </summary>
    public Thickness SelectionBorderThickness =>
        IsSelected || IsHighlighted ? new Thickness(2) : new Thickness(0);

    [ObservableProperty]
    public partial bool ShowDayHeader { get; set; }

    /// <summary>Human day label derived from <see cref="LocalDay"/>; independent of which grouping mode asked for it.</summary>
    public string DayText => LocalDay is { } day ? FormatDay(day, DateTime.Today) : string.Empty;

    /// <summary>
    /// Defaults to true, together with `IsLastInRun`, so a row stands alone until `ApplyGrouping`
    /// runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSenderName), nameof(RowMargin))]
    public partial bool IsFirstInRun { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowAvatar))]
    public partial bool IsLastInRun { get; set; } = true;

    /// <summary>The sender's name is drawn only once per run and only where senders are ambiguous.</summary>
    public bool ShowSenderName => IsBubble && _isGroup && !Item.IsFromOwner && IsFirstInRun;

    /// <summary>
    /// The slot depends only on the sender, not on run position, so every row of that sender
    /// reserves the space; `ShowAvatar` draws the picture only on the last row of a run.
    /// </summary>
    public bool ShowAvatarSlot => ShowSenderAvatar;

    public bool ShowAvatar => ShowSenderAvatar && IsLastInRun;

    /// <summary>
    /// A run starts with an 8-pixel gap above it; rows inside a run are separated by 1 pixel.
    /// </summary>
    public Thickness RowMargin => IsFirstInRun ? new Thickness(0, 8, 0, 0) : new Thickness(0, 1, 0, 0);

    [ObservableProperty]
    public partial bool HasQuote { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuoteSender))]
    public partial string QuoteSenderText { get; set; } = string.Empty;

    public bool HasQuoteSender => QuoteSenderText.Length > 0;

    [ObservableProperty]
    public partial string QuoteText { get; set; } = string.Empty;

    public bool HasReactions => Reactions.Count > 0;

    public AvaloniaList<MessengerReactionViewModel> Reactions { get; } = [];

    /// <summary>
    /// Groups reactions by glyph, falling back to 👍 when the reaction carries no usable text. A
    /// second sender with the same glyph joins the existing entry. `HasReactions` is raised by hand
    /// because changes to the `Reactions` list do not notify it.
    /// </summary>
    internal void AddReaction(MessengerEventViewModel reaction)
    {
        string glyph = reaction.Text is { Length: > 0 } and not "Reaction" ? reaction.Text : "👍";
        if (Reactions.FirstOrDefault(value => value.Glyph == glyph) is { } existing)
        {
            existing.Add(reaction.Sender);
        }
        else
        {
            Reactions.Add(new MessengerReactionViewModel(glyph, reaction.Sender, _owner.ResolveHandleName));
        }

        OnPropertyChanged(nameof(HasReactions));
    }

    /// <summary>
    /// A null original means the quoted event could not be found, so the placeholder stays.
    /// Otherwise the preview prefers visible body text, then the attachment labels, then the event
    /// label. A 200-character preview becomes its first 157 characters plus "…".
    /// </summary>
    internal void ResolveQuote(MessengerEventViewModel? original)
    {
        if (original is null)
        {
            QuoteSenderText = string.Empty;
            QuoteText = "Reply to an earlier message";
            return;
        }

        QuoteSenderText = original.Item.IsFromOwner ? "You" : original.Sender;
        string preview = original.HasText && original.ShowRegularText
            ? original.Text
            : original.HasAttachments
                ? "📎 " + original.AttachmentText
                : original.EventLabel;
        QuoteText = preview.Length > 160 ? string.Concat(preview.AsSpan(0, 157), "…") : preview;
    }

    /// <summary>
    /// Needs the rows in display order. A row with no local day never gets a header, and the first
    /// row with a day always does. Corners are recomputed last because they read the run flags set
    /// just before.
    /// </summary>
    internal void ApplyGrouping(MessengerEventViewModel? previous, MessengerEventViewModel? next)
    {
        ShowDayHeader = LocalDay is not null && previous?.LocalDay != LocalDay;
        IsFirstInRun = !ContinuesRun(previous, this);
        IsLastInRun = !ContinuesRun(this, next);
        UpdateCorners();
    }

    /// <summary>
    /// Bubbles from one sender more than this apart start a new run.
    /// </summary>
    internal static readonly TimeSpan RunGap = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Two events join only if both are bubbles, have the same `SenderKey` (compared ordinally),
    /// fall on the same local day, and both have timestamps within five minutes in either order.
    /// For example, 10:00 and 10:05 join but 10:00 and 10:06 do not; a missing timestamp always
    /// breaks the run.
    /// </summary>
    private static bool ContinuesRun(MessengerEventViewModel? earlier, MessengerEventViewModel? later)
    {
        if (earlier is null || later is null || !earlier.IsBubble || !later.IsBubble
            || !string.Equals(earlier.SenderKey, later.SenderKey, StringComparison.Ordinal)
            || earlier.LocalDay != later.LocalDay)
        {
            return false;
        }

        return earlier.Item.Timestamp is { } a && later.Item.Timestamp is { } b
               && (b - a).Duration() <= RunGap;
    }

    public MessengerEventViewModel(TimelineEvent item, MessengerPhoneViewModel owner)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        Item = item;
        // Read once from the conversation current at construction; nothing here updates it later.
        _isGroup = MessengerConversationClassifier.IsGroupLike(owner.CurrentConversation?.Conversation);
        Text = MessengerEventPresentation.Body(item);
        Sender = item.IsFromOwner ? "You" : MessengerEventPresentation.IncomingSender(
            item, owner.CurrentConversation?.Conversation, owner.ResolveHandleName);
        string? address = item.IsFromOwner ? null : ResolveIncomingAddress(item, owner);
        // The address is dropped when it only repeats the display name (ignoring case) or is an
        // opaque identifier, so identity text then shows just the name.
        SenderAddress = string.Equals(address, Sender, StringComparison.OrdinalIgnoreCase) || IsOpaqueIdentifier(address)
            ? string.Empty
            : address ?? string.Empty;
        SenderIdentityText = SenderAddress.Length == 0 ? Sender : Sender + " (" + SenderAddress + ")";
        IsDirectionKnown = DirectionIsKnown(item);
        // An unknown direction takes precedence over the owner flag in both the label and the
        // accessibility text.
        DirectionText = !IsDirectionKnown ? "Direction unavailable"
            : item.IsFromOwner ? "Sent"
            : "Received";
        AccessibilityText = !IsDirectionKnown
            ? "Direction unavailable for " + SenderIdentityText
            : item.IsFromOwner
                ? "Sent by you"
                : "Received from " + SenderIdentityText;
        TimeText = item.Timestamp?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
        ShortTimeText = item.Timestamp?.ToLocalTime().ToString("t", CultureInfo.CurrentCulture) ?? string.Empty;
        // The local calendar date drives both day headers and run grouping; it is null when there
        // is no timestamp.
        LocalDay = item.Timestamp?.ToLocalTime().Date;
        IsNotice = item.Kind is TimelineEventKind.SystemNotice or TimelineEventKind.Membership;
        IsReaction = item.Kind == TimelineEventKind.Reaction;
        // Counts as deleted either through the flag or through the deletion kind; `EventState`
        // separates the two cases.
        IsDeleted = item.IsDeleted || item.Kind == TimelineEventKind.Deletion;
        IsCall = item.Kind == TimelineEventKind.Call;
        HorizontalAlignment = IsNotice || IsReaction ? HorizontalAlignment.Center : item.IsFromOwner
            ? HorizontalAlignment.Right
            : HorizontalAlignment.Left;
        ShowSender = !IsNotice;
        // The avatar requires the profile option, a group conversation, an incoming event and a
        // row that is neither a notice nor a reaction.
        ShowSenderAvatar = owner.Profile.Bubbles.ShowsSenderAvatar && _isGroup
                                                               && !item.IsFromOwner && ShowSender
                                                               && !IsReaction;
        SenderInitials = Initials(Sender);
        TimestampInsideBubble = owner.Profile.Bubbles.TimestampInsideBubble && !IsNotice;
        IReadOnlyList<MessageAttachmentContent> attachments = item.Content?.Attachments ?? [];
        AttachmentText = attachments.Count > 0
            ? string.Join(", ", attachments.Select(MessengerEventPresentation.AttachmentLabel))
            : string.Empty;
        HasAttachments = attachments.Count > 0;
        // Camera-roll previews are enabled only for events sent by the owner under one specific
        // app id.
        bool allowCameraRollPreview = item.IsFromOwner
                                      && owner.Profile.App == MessengerAppId.WhatsApp;
        Attachments = [.. attachments.Select(attachment =>
            new MessengerAttachmentViewModel(attachment, owner, allowCameraRollPreview))];
        // The primary attachment is the first image, or the first attachment when there is no
        // image. It feeds `MediaPreview` and the placeholder and status properties.
        _primaryAttachment = Attachments.FirstOrDefault(attachment => attachment.IsImage)
            ?? (Attachments.Count > 0 ? Attachments[0] : null);
        if (_primaryAttachment is not null)
        {
            // Preview changes on the primary attachment are relayed through
            // `OnPrimaryAttachmentChanged`; `Dispose` removes this handler.
            _primaryAttachment.PropertyChanged += OnPrimaryAttachmentChanged;
        }
        string eventKindText = EventKindLabel(item);
        // The kind label is suppressed when it equals the body or the joined attachment labels,
        // ignoring case, so the same words are not shown twice.
        EventLabel = eventKindText.Equals(Text, StringComparison.OrdinalIgnoreCase)
                     || eventKindText.Equals(AttachmentText, StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : eventKindText;
        _textRepeatsLabel = eventKindText.Length > 0
                            && Text.Equals(eventKindText, StringComparison.OrdinalIgnoreCase);
        StateText = EventState(item);
        DetailsText = BuildDetails(item);
        // The owner key starts with U+0001, which separates it from ordinary sender text. Incoming
        // events fall back from sender id to address to display name. The key stays fixed for
        // grouping and colour.
        SenderKey = item.IsFromOwner ? "\u0001owner" : item.SenderId ?? item.SenderAddress ?? Sender;
        ReplyTargetId = item.Content?.QuotedEventId;
        // The quote starts as a placeholder until `ResolveQuote` is given the target event.
        HasQuote = ReplyTargetId is not null;
        QuoteSenderText = string.Empty;
        QuoteText = "Reply to an earlier message";
        // Runs last because it reads the kind flags, `SenderKey` and `_isGroup` set above.
        ApplyTheme(owner);
    }

    /// <summary>
    /// Can be called again when the owner's palette changes. The brush setters raise no
    /// notifications, so each brush is announced explicitly at the end.
    /// </summary>
    public void ApplyTheme(MessengerPhoneViewModel owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        BubbleBrush = IsNotice || IsReaction
            ? Brushes.Transparent
            : Item.IsFromOwner ? owner.OutgoingBubbleBrush : owner.IncomingBubbleBrush;
        bool plainText = IsNotice || IsReaction;
        TextBrush = plainText ? owner.TimelineSecondaryTextBrush
            : Item.IsFromOwner ? owner.OutgoingTextBrush : owner.IncomingTextBrush;
        // Notices and reactions sit on the timeline background and fade only the text colour;
        // bubble text is faded against the bubble fill.
        MetaBrush = plainText ? owner.Faded(TextBrush, 0.72) : owner.FadedOn(TextBrush, BubbleBrush, 0.72);
        QuoteBarBrush = plainText ? owner.Faded(TextBrush, 0.8)
            : Item.IsFromOwner ? owner.FadedOn(TextBrush, BubbleBrush, 0.8)
            : owner.IncomingAccentTextBrush;
        QuoteBackgroundBrush = plainText ? owner.Faded(TextBrush, 0.1)
            : owner.QuoteFill(TextBrush, BubbleBrush);
        NoticeBrush = owner.IncomingBubbleBrush;
        // A sender's name takes a stable colour from their identity, so participants in a group stay
        // distinguishable from one another. One-to-one and owner-sent events keep the accent colour.
        SenderBrush = Item.IsFromOwner || !_isGroup ? owner.TimelineAccentTextBrush : owner.SenderNameBrush(SenderColour(SenderKey));
        UpdateCorners();
        OnPropertyChanged(nameof(BubbleBrush));
        OnPropertyChanged(nameof(TextBrush));
        OnPropertyChanged(nameof(MetaBrush));
        OnPropertyChanged(nameof(QuoteBarBrush));
        OnPropertyChanged(nameof(QuoteBackgroundBrush));
        OnPropertyChanged(nameof(NoticeBrush));
        OnPropertyChanged(nameof(SenderBrush));
    }

    /// <summary>
    /// Avalonia orders `CornerRadius` as top-left, top-right, bottom-right, bottom-left. With
    /// radius 18 and a tail, an outgoing middle row gets (18,5,5,18) and an outgoing last row
    /// (18,5,4,18); incoming rows are mirrored. A notification is raised only on change.
    /// </summary>
    private void UpdateCorners()
    {
        double bubbleRadius = _owner.Profile.Bubbles.CornerRadius;
        // Caps joined corners at 5; a profile radius of 3 keeps 3.
        double joined = Math.Min(bubbleRadius, 5);
        CornerRadius radius;
        if (IsReaction || IsNotice)
        {
            radius = new CornerRadius(12);
        }
        else if (Item.IsFromOwner)
        {
            // The tail belongs to the last bubble of a group; intermediate ones are squared off.
            double tail = IsLastInRun ? (_owner.Profile.Bubbles.ShowsTail ? 4 : bubbleRadius) : joined;
            radius = new CornerRadius(bubbleRadius, IsFirstInRun ? bubbleRadius : joined, tail, bubbleRadius);
        }
        else
        {
            double tail = IsLastInRun ? (_owner.Profile.Bubbles.ShowsTail ? 4 : bubbleRadius) : joined;
            radius = new CornerRadius(IsFirstInRun ? bubbleRadius : joined, bubbleRadius, bubbleRadius, tail);
        }

        if (radius != CornerRadius)
        {
            CornerRadius = radius;
            OnPropertyChanged(nameof(CornerRadius));
        }
    }

    /// <summary>
    /// Takes the difference in whole days: 0 gives "Today", 1 gives "Yesterday", and 2 to 6 give
    /// the weekday name. Older or future days in the same year show an abbreviated weekday with
    /// month and day; other years use the long date pattern.
    /// </summary>
    internal static string FormatDay(DateTime day, DateTime today)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        int difference = (today.Date - day.Date).Days;
        return difference switch
        {
            0 => "Today",
            1 => "Yesterday",
            > 1 and < 7 => day.ToString("dddd", culture),
            _ when day.Year == today.Year => day.ToString("ddd, " + culture.DateTimeFormat.MonthDayPattern, culture),
            _ => day.ToString("D", culture),
        };
    }

    /// <summary>
    /// Uses 32-bit FNV-1a over the UTF-16 characters, with unchecked wraparound, so the same key
    /// maps to the same palette entry on every run, unlike the randomized `string.GetHashCode`.
    /// </summary>
    private static string SenderColour(string key)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in key)
            {
                hash = (hash ^ c) * 16777619;
            }

            return SenderPalette[hash % SenderPalette.Length];
        }
    }

    private static string Initials(string value) => AvatarInitials.From(value);

    /// <summary>
    /// Forwards to every attachment; `Unrealize` below does the reverse.
    /// </summary>
    internal void Realize()
    {
        foreach (MessengerAttachmentViewModel attachment in Attachments)
        {
            attachment.Realize();
        }
    }

    internal void Unrealize()
    {
        foreach (MessengerAttachmentViewModel attachment in Attachments)
        {
            attachment.Unrealize();
        }
    }

    /// <summary>
    /// Any property change on the primary attachment raises every derived preview and status
    /// property, whichever property actually changed.
    /// </summary>
    private void OnPrimaryAttachmentChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(MediaPreview));
        OnPropertyChanged(nameof(HasMediaPreview));
        OnPropertyChanged(nameof(ShowAttachmentPlaceholder));
        OnPropertyChanged(nameof(ShowMediaPlaceholder));
        OnPropertyChanged(nameof(AttachmentStatusText));
        OnPropertyChanged(nameof(HasAttachmentStatus));
    }

    /// <summary>
    /// Parses the `editedAt` app field with the invariant culture and round-trip style; a missing
    /// or unparsable value yields null.
    /// </summary>
    internal static DateTimeOffset? EditedAt(TimelineEvent item)
    {
        return item.AppFields.TryGetValue("editedAt", out string? value)
               && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset edited)
            ? edited
            : null;
    }

    /// <summary>
    /// The direction is known unless the `direction` app field equals "unknown-owner", ignoring
    /// case; an absent field counts as known.
    /// </summary>
    private static bool DirectionIsKnown(TimelineEvent item)
    {
        return !item.AppFields.TryGetValue("direction", out string? direction)
               || !direction.Equals("unknown-owner", StringComparison.OrdinalIgnoreCase);
    }

    internal static string StripPrivateUseGlyphs(string? value) => MessengerEventPresentation.StripPrivateUseGlyphs(value);

    internal static bool IsOpaqueIdentifier(string? value) => MessengerEventPresentation.IsOpaqueIdentifier(value);

    /// <summary>
    /// Prefers the event's own address. Only when `IsProvenDirectConversation` accepts the
    /// conversation does it fall back to that conversation's `address` field.
    /// </summary>
    private static string? ResolveIncomingAddress(TimelineEvent item, MessengerPhoneViewModel owner)
    {
        if (!string.IsNullOrWhiteSpace(item.SenderAddress))
        {
            return item.SenderAddress;
        }

        ConversationSummary? conversation = owner.CurrentConversation?.Conversation;
        return MessengerEventPresentation.IsProvenDirectConversation(conversation)
               && conversation!.AppFields.TryGetValue("address", out string? address)
               && !string.IsNullOrWhiteSpace(address)
            ? address
            : null;
    }

    /// <summary>
    /// Kinds without a label, and attachments without a `mediaLabel`, return empty. That leaves
    /// `EventLabel` empty and `_textRepeatsLabel` false.
    /// </summary>
    private static string EventKindLabel(TimelineEvent item)
    {
        return item.Kind switch
        {
            TimelineEventKind.Deletion => "Deleted message",
            TimelineEventKind.Attachment => item.Content?.AppFields.TryGetValue(
                                                       "mediaLabel", out string? mediaLabel)
                                                   == true && !string.IsNullOrWhiteSpace(mediaLabel)
                ? mediaLabel
                : string.Empty,
            TimelineEventKind.Call => "Call",
            TimelineEventKind.Poll => "Poll",
            TimelineEventKind.Location =>
                item.AppFields.TryGetValue("liveLocation", out string? live)
                && bool.TryParse(live, out bool value) && value
                    ? "Live location"
                    : "Location",
            TimelineEventKind.SharedPost => item.AppFields.TryGetValue("contentLabel", out string? label)
                                        && !string.IsNullOrWhiteSpace(label)
                ? label
                : "Shared post",
            TimelineEventKind.StoryOrStatus => "Story",
            TimelineEventKind.ChannelPost => "Channel post",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Joins the states with a middle dot. "Deleted locally" appears only for a deleted flag on an
    /// event that is not itself a deletion. For example, an expiring voice note reads "Disappearing
    /// message · Voice message".
    /// </summary>
    private static string EventState(TimelineEvent item)
    {
        List<string> states = new(3);
        if (item.IsDeleted && item.Kind != TimelineEventKind.Deletion)
        {
            states.Add("Deleted locally");
        }

        if (item.ExpiresAt is not null)
        {
            states.Add("Disappearing message");
        }

        if (item.Content?.AppFields.TryGetValue("voiceMessage", out string? value) == true
            && bool.TryParse(value, out bool isVoiceMessage) && isVoiceMessage)
        {
            states.Add("Voice message");
        }

        return string.Join(" · ", states);
    }

    /// <summary>
    /// Produces one line per available fact, in a fixed order, joined by newlines. It uses the full
    /// date-time formats and is empty when nothing applies.
    /// </summary>
    private static string BuildDetails(TimelineEvent item)
    {
        List<string> details = new(5);
        if (item.Timestamp is { } timestamp)
        {
            details.Add((item.IsFromOwner ? "Sent " : "Received ")
                        + timestamp.ToLocalTime().ToString("F", CultureInfo.CurrentCulture));
        }

        if (item.IsEdited)
        {
            details.Add(EditedAt(item) is { } edited
                ? "Edited " + edited.ToLocalTime().ToString("F", CultureInfo.CurrentCulture)
                : "Edited");
        }

        if (item.IsStarred)
        {
            details.Add("Starred");
        }

        if (item.DeliveredAt is { } deliveredAt)
        {
            details.Add("Delivered " + deliveredAt.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
        }

        if (item.ReadAt is { } readAt)
        {
            details.Add("Read " + readAt.ToLocalTime().ToString("G", CultureInfo.CurrentCulture));
        }

        if (item.ExpiresAt is { } expiresAt)
        {
            details.Add("Disappears " + expiresAt.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
        }

        return string.Join(Environment.NewLine, details);
    }


    /// <summary>
    /// Repeats the constructor's sender logic, which must stay in step with it. `NoticeText` is
    /// raised because it embeds `Sender`. `SenderKey` and `SenderBrush` are not recomputed here.
    /// </summary>
    internal void RefreshName()
    {
        Sender = Item.IsFromOwner ? "You" : MessengerEventPresentation.IncomingSender(
            Item, _owner.CurrentConversation?.Conversation, _owner.ResolveHandleName);
        string? address = Item.IsFromOwner ? null : ResolveIncomingAddress(Item, _owner);
        SenderAddress = string.Equals(address, Sender, StringComparison.OrdinalIgnoreCase) || IsOpaqueIdentifier(address)
            ? string.Empty
            : address ?? string.Empty;
        SenderIdentityText = SenderAddress.Length == 0 ? Sender : Sender + " (" + SenderAddress + ")";
        SenderInitials = Initials(Sender);
        AccessibilityText = !IsDirectionKnown
            ? "Direction unavailable for " + SenderIdentityText
            : Item.IsFromOwner
                ? "Sent by you"
                : "Received from " + SenderIdentityText;
        OnPropertyChanged(nameof(Sender));
        OnPropertyChanged(nameof(SenderAddress));
        OnPropertyChanged(nameof(HasSenderAddress));
        OnPropertyChanged(nameof(SenderIdentityText));
        OnPropertyChanged(nameof(SenderInitials));
        OnPropertyChanged(nameof(AccessibilityText));
        OnPropertyChanged(nameof(NoticeText));
        foreach (MessengerReactionViewModel reaction in Reactions)
        {
            reaction.RefreshNames();
        }
    }

    /// <summary>
    /// Removes the handler added in the constructor before disposing the attachments it listens to.
    /// </summary>
    public void Dispose()
    {
        if (_primaryAttachment is not null)
        {
            _primaryAttachment.PropertyChanged -= OnPrimaryAttachmentChanged;
        }

        foreach (MessengerAttachmentViewModel attachment in Attachments)
        {
            attachment.Dispose();
        }
    }

}
