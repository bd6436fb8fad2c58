/*
 * Turns a ConversationSummary into the text, flags and avatar that one conversation list row
 * shows, with the names resolved through the owning phone view model. Most properties are computed
 * on every read from Conversation and its AppFields, so RefreshTitle only has to raise change
 * notifications. The avatar follows the row's lifetime: Realize starts a load, and Unrealize or
 * Dispose cancel it and release the bitmap. A generation counter lets a load that finishes late
 * see that it is stale and discard its bitmap.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>A virtualized conversation list projection; avatars load only for realized rows.</summary>
public sealed partial class MessengerConversationRowViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// When null, Title shows the raw conversation title and Realize never loads an avatar.
    /// </summary>
    private readonly MessengerPhoneViewModel? _owner;
    private readonly string? _avatarMediaId;
    private Bitmap? _avatar;
    private CancellationTokenSource? _avatarLoad;
    /// <summary>
    /// Each new load and each Unrealize or Dispose bumps this counter. For example, Realize starts
    /// a load with generation 1, then Unrealize raises the counter to 2, so the load that finishes
    /// with 1 disposes its bitmap instead of showing it.
    /// </summary>
    private int _avatarGeneration;
    private bool _disposed;

    public MessengerConversationRowViewModel(ConversationSummary conversation, MessengerPhoneViewModel? owner = null)
    {
        Conversation = conversation;
        _owner = owner;
        _avatarMediaId = conversation.AvatarMediaId;
    }

    public ConversationSummary Conversation { get; }

    public string Id => Conversation.Id;

    /// <summary>
    /// Falls back to the raw title when there is no owner or the resolver returns null.
    /// </summary>
    public string Title => _owner?.ResolveHandleName(Conversation.Title) ?? Conversation.Title;

    /// <summary>
    /// Initials is derived from Title and nothing is cached, so raising both notifications is
    /// enough to show a renamed handle.
    /// </summary>
    internal void RefreshTitle()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Initials));
    }

    public string Preview => MessengerEventViewModel.StripPrivateUseGlyphs(Conversation.LatestEventPreview ?? string.Empty);

    public bool HasPreview => Preview.Length > 0;

    /// <summary>The peer's phone number or email address (an app-reported property), shown beside the name.</summary>
    public string AddressText
    {
        // Returns empty when the "address" field is missing or is an opaque identifier.
        get
        {
            // Opaque identifiers are not addresses — discard them.
            return Conversation.AppFields.TryGetValue("address", out var address) && !MessengerEventViewModel.IsOpaqueIdentifier(address)
                ? address
                : string.Empty;
        }
    }

    public bool HasAddress => AddressText.Length > 0;

    /// <summary>
    /// With address "x" and preview "hi" this gives "x · hi"; with only one of them, that one
    /// alone.
    /// </summary>
    public string SecondaryLine => HasAddress && HasPreview ? AddressText + " · " + Preview : HasAddress ? AddressText : Preview;

    /// <summary>
    /// Converts to local time and formats as a short date ("d") in the current culture; empty when
    /// there is no time.
    /// </summary>
    public string DateText => Conversation.LatestEventTime?.ToLocalTime().ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;

    public string Initials => AvatarInitials.From(Title);

    /// <summary>The peer's avatar picture, loaded only while the row is realized.</summary>
    public Bitmap? Avatar
    {
        get => _avatar;
        private set
        {
            // SetProperty returns true only when the value changed, and HasAvatar and ShowInitials
            // are read from _avatar, so they are re-notified only then.
            if (SetProperty(ref _avatar, value))
            {
                OnPropertyChanged(nameof(HasAvatar));
                OnPropertyChanged(nameof(ShowInitials));
            }
        }
    }

    public bool HasAvatar => _avatar is not null;

    public bool ShowInitials => _avatar is null;

    public bool IsMuted => Conversation.IsMuted;

    public bool IsPinned => Conversation.IsPinned;

    /// <summary>
    /// Joins only the labels that apply; a pinned, muted chat gives "Pinned · Muted". The recipient
    /// count appears only for a broadcast list whose count is above zero.
    /// </summary>
    public string StateText => string.Join(
        " · ",
        new[]
        {
            IsBroadcastList ? "Broadcast list" : null,
            IsBroadcastList && RecipientCount > 0 ? SizeFormat.Count(RecipientCount, "recipient") : null,
            IsPinned ? "Pinned" : null,
            IsMuted ? "Muted" : null,
            Conversation.IsArchived ? "Archived" : null
        }.Where(static value => value is not null));

    public string RowTooltip => string.Join(
        Environment.NewLine,
        new[] { Title, RecipientsText.Length > 0 ? RecipientsText : null, HasUnavailableUnreadCount ? "This app's local store does not keep an unread count." : null }
            .Where(static line => line is not null));

    public bool IsBroadcastList => Conversation.AppFields.TryGetValue("chatType", out var type)
                                   && type.Equals("broadcast", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gives 0 when the field is missing or is not an integer in invariant culture.
    /// </summary>
    private long RecipientCount => Conversation.AppFields.TryGetValue("recipientCount", out var count)
                                   && long.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        ? value
        : 0L;

    /// <summary>
    /// Names at most 8 participants, then counts the rest against the larger of RecipientCount and
    /// the participant count. With 12 recipients and 5 participants: 12 − 5 = 7, giving " and "
    /// plus the count of 7 others. With 3 recipients and 10 participants: 10 − 8 = 2.
    /// </summary>
    private string RecipientsText => IsBroadcastList && RecipientCount > 0 && Conversation.Participants.Count > 0
        ? "Sent to " + string.Join(", ", Conversation.Participants.Take(8)) + (Math.Max(RecipientCount, Conversation.Participants.Count) - Math.Min(8, Conversation.Participants.Count) is var more && more > 0 ? " and " + SizeFormat.Count(more, "other") : string.Empty)
        : string.Empty;

    /// <summary>True when this chat is the detail pane's currently displayed conversation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHighlightedRow))]
    public partial bool IsCurrent { get; set; }

    /// <summary>True when the chat row is highlighted — the current conversation, or a selected one.</summary>
    public bool IsHighlightedRow => IsCurrent || IsSelected;

    public bool HasState => StateText.Length > 0;

    public string UnreadText => Conversation.UnreadCount <= 0 ? string.Empty : SizeFormat.Count(Conversation.UnreadCount);

    public bool HasUnread => Conversation.UnreadCount > 0;

    public string UnreadAutomationText => HasUnread ? UnreadText + " unread messages" : string.Empty;

    public bool HasUnavailableUnreadCount => Conversation.AppFields.TryGetValue("unreadState", out var state)
        && state.Equals("not-retained", StringComparison.OrdinalIgnoreCase);

    public bool IsChannel => Conversation.Kind == MessengerConversationKind.Channel;

    public bool IsChat => !IsChannel;

    public bool IsGroupChat => MessengerConversationClassifier.IsGroupChat(Conversation);

    /// <summary>True when this chat is selected.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHighlightedRow))]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// Title and preview match with current-culture case-insensitive comparison; address and
    /// participants use ordinal case-insensitive comparison. string.Contains throws on a null term.
    /// </summary>
    public bool Matches(string term) =>
        Title.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || Preview.Contains(term, StringComparison.CurrentCultureIgnoreCase)
        || AddressText.Contains(term, StringComparison.OrdinalIgnoreCase)
        || Conversation.Participants.Any(participant => participant.Contains(term, StringComparison.OrdinalIgnoreCase));

    internal void Realize()
    {
        // These guards make repeated Realize calls harmless: nothing starts while disposed, while
        // an avatar is shown, while a load is running, without an owner or without a media id.
        if (_disposed || _avatar is not null || _avatarLoad is not null || _owner is null || string.IsNullOrWhiteSpace(_avatarMediaId))
        {
            return;
        }

        // The owner may decline to hand out a cancellation source, and then no load starts.
        if (_owner.CreateMediaLoadCancellation() is not { } cancellation)
        {
            return;
        }

        _avatarLoad = cancellation;
        // The task is discarded here; LoadAvatarAsync handles its own cancellation and
        // stale-result checks.
        _ = LoadAvatarAsync(_owner, _avatarMediaId, ++_avatarGeneration, cancellation.Token);
    }

    internal void Unrealize()
    {
        // The counter is bumped before cancelling, so a load that still completes sees a stale
        // generation.
        _avatarGeneration++;
        CancelAvatarLoad();
        var avatar = _avatar;
        // Clearing through the property raises notifications, so bindings drop the bitmap before
        // it is disposed.
        Avatar = null;
        avatar?.Dispose();
    }

    private void CancelAvatarLoad()
    {
        var previous = _avatarLoad;
        // The field is cleared first so a later Realize can start a new load.
        _avatarLoad = null;
        if (previous is not null)
        {
            previous.Cancel();
            previous.Dispose();
        }
    }

    private async Task LoadAvatarAsync(MessengerPhoneViewModel owner, string mediaId, int generation, CancellationToken cancellationToken)
    {
        Bitmap? loaded;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property updates below
            // run there.
            loaded = await owner.LoadMediaPreviewAsync(mediaId, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // Drops the bitmap if the row was disposed or unrealized, or a newer load began, while
        // awaiting.
        if (_disposed || generation != _avatarGeneration)
        {
            loaded?.Dispose();
            return;
        }

        // Releases the finished token source and clears _avatarLoad; Realize then returns early
        // because _avatar is set.
        CancelAvatarLoad();
        Avatar = loaded;
    }

    public void Dispose()
    {
        // Sets the flag first so any pending load disposes its result. The field is cleared
        // without change notifications.
        _disposed = true;
        _avatarGeneration++;
        CancelAvatarLoad();
        _avatar?.Dispose();
        _avatar = null;
    }
}
