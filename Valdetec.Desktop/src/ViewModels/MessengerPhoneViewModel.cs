/*
 * Presents one messaging app's backup as a phone-style reader: the folder nodes, the conversation
 * list and one open conversation's timeline, each read in pages from the source's adapter on the
 * thread pool and applied back on the UI thread. Conversation rows collect in a backing list that
 * the inbox filter, the scope and the search term narrow into the bound list. An opened
 * conversation gets a first page, then a background preload adds older chunks at the front until a
 * window fills, while jumps and manual loads take over the same cursor. Generation and version
 * counters let reads that were overtaken drop their results. The selection set, the search-match
 * stepping and the theme brushes are shared by both lists, and InitializeAsync must run before the
 * list fills, with Dispose cancelling every read.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Serilog;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Core.Categories;
using Valdetec.Core.Messaging;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class MessengerPhoneViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Rows asked for per ListConversationsAsync call, both when the visible list grows and when a
    /// selection is resolved for export.
    /// </summary>
    private const int ConversationPageSize = 50;
    /// <summary>
    /// The first page when a conversation opens and each press of the load-older command; later
    /// history comes from the larger preload chunks.
    /// </summary>
    private const int TimelinePageSize = 60;
    /// <summary>
    /// Page size used inside ReadTimelineChunkAsync; a chunk keeps reading pages of this size, so
    /// with full pages of 250 a chunk ends after four of them.
    /// </summary>
    private const int TimelinePreloadPageSize = 250;
    /// <summary>
    /// A chunk stops reading once it holds at least this many items, so the last page can carry it
    /// past: 900 items plus a full page gives 1150.
    /// </summary>
    private const int TimelinePreloadChunkSize = 1000;
    /// <summary>
    /// The preload checks this before each chunk, so the timeline can end above it: 4900 rows plus
    /// a 1000-item chunk leaves 5900.
    /// </summary>
    internal const int TimelinePreloadWindow = 5000;
    /// <summary>
    /// Pause before each preload chunk; if a visible read or jump is running when the pause ends,
    /// that round is skipped and the pause repeats.
    /// </summary>
    private static readonly TimeSpan TimelinePreloadDelay = TimeSpan.FromMilliseconds(250);

    // Inbox filters with a real implementation; unread state is written onto conversations by the adapter.
    internal static readonly IReadOnlyList<string> HandledInboxFilters = ["Unread", "Groups", "Rooms", "Bands", "Channels", "Pinned", "Muted", "Archived"];

    /// <summary>
    /// Supplies the adapter that reads the backup, the app profile, the recovered theme and its
    /// change event, and the attachment and media loaders.
    /// </summary>
    private readonly MessengerSourceViewModel _source;
    // The user's names for addresses, so a conversation with no name of its own can wear one.
    private readonly AddressBookNames? _names;
    /// <summary>
    /// Only shown as a local clock time through BackupTimeText; null leaves the time empty and
    /// HasBackupTime false.
    /// </summary>
    private readonly DateTimeOffset? _backupDate;
    // The theme the app was using when this view opened.
    private readonly ExperienceTheme _valdetecThemeAtOpen;
    /// <summary>
    /// Receives the conversations, an optional selection snapshot and the package kind; when null,
    /// every export command reports it cannot run.
    /// </summary>
    private readonly Func<IReadOnlyList<ConversationSummary>, MessengerSelectionSnapshot?, MessengerExportPackage, Task>? _export;
    // Saves an attachment's original bytes.
    private readonly Func<MessageAttachmentContent, Task>? _exportAttachment;
    /// <summary>
    /// Every conversation row read so far for the current node, unfiltered and in read order;
    /// Conversations is rebuilt from it, and the rows here are disposed by ClearConversations.
    /// </summary>
    private readonly List<MessengerConversationRowViewModel> _allConversations = [];
    /// <summary>
    /// Loaded timeline rows by event id, kept by OnEventsChanged; CreateRows folds reactions into
    /// rows found here and Register resolves quotes against it.
    /// </summary>
    private readonly Dictionary<string, MessengerEventViewModel> _eventsById = new(StringComparer.Ordinal);
    // Replies whose quoted message has not arrived yet: the backup is processed in chunks, so the
    // message being quoted is often loaded later than the reply itself. Resolved when it appears.
    private readonly Dictionary<string, List<MessengerEventViewModel>> _pendingQuotes = new(StringComparer.Ordinal);
    /// <summary>
    /// One set for both conversations and messages, told apart by the key kind and by the query
    /// signature a select-all was made under.
    /// </summary>
    private readonly MessengerSelectionSet _selection = new();
    /// <summary>
    /// Cancelled on Dispose; previews and the image viewer use its token, and
    /// CreateMediaLoadCancellation links new sources to it until _mediaDisposed is set.
    /// </summary>
    private readonly CancellationTokenSource _mediaCancellation = new();
    private bool _mediaDisposed;
    // Every faded colour is a new immutable brush, so caching them lets the timeline reuse a handful
    // of brushes across thousands of rows instead of allocating one per message.
    private readonly Dictionary<(Color Color, double Opacity), IBrush> _fadedBrushes = new();
    // A faded message is drawn with the bubble it sits on, never the window behind it, so
    // bubble-and-text pairs from the contrast check are cached with them.
    private readonly Dictionary<(Color Text, Color Bubble, double Opacity), IBrush> _bubbleFades = new();
    // The spare colours a bubble may lend to make its own name and quote legible, in the order
    // tried.
    private static readonly double[] QuoteTints = [0.10, 0.07, 0.04, 0.02];
    // A sender's name is resolved against a bubble, so the brush is shared per colour and redone
    // only when the wallpaper or the ink changes what it has to agree with.
    private readonly Dictionary<string, IBrush> _senderBrushes = new(StringComparer.Ordinal);
    /// <summary>
    /// The wallpaper and incoming bubble a sender name has to read on; changed in ApplyTheme
    /// together with clearing _senderBrushes under the same lock. Black until the constructor's
    /// ApplyTheme runs.
    /// </summary>
    private (Color Surface, Color Incoming) _senderNameOn = (Colors.Black, Colors.Black);

    /// <summary>
    /// Cancelled in Dispose, which stops conversation, node, timeline and export reads that
    /// captured its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Taken once in the constructor, so later code reads the stored token rather than asking a
    /// source that Dispose has already disposed, which would throw.
    /// </summary>
    private readonly CancellationToken _lifetimeToken;
    // The in-flight page read and the generation it was started for, so a request for the same list
    // joins it instead of counting it twice.
    private Task<bool>? _conversationPageTask;
    // The first read of folders and conversations, started by InitializeAsync.
    private Task? _initialization;
    /// <summary>
    /// The list generation the pending page task was started for; LoadMoreConversationsAsync only
    /// lets a caller join that task when it still matches.
    /// </summary>
    private int _conversationPageTaskGeneration;
    /// <summary>
    /// Raised by SelectNode; a page read that finishes under an older generation discards its page
    /// and returns false.
    /// </summary>
    private int _conversationListGeneration;
    /// <summary>
    /// Raised by every page read, so only the newest one clears the busy flags in its finally
    /// block.
    /// </summary>
    private int _conversationLoadId;
    /// <summary>
    /// Set first in Dispose; reads that finish later check it and leave the collections alone.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The first entry is what SelectedThemeChoice falls back to when no entry matches the current
    /// theme.
    /// </summary>
    public IReadOnlyList<MessengerThemeChoice> ThemeChoices { get; } =
    [
        new(ExperienceTheme.Original, "As in the app"),
        new(ExperienceTheme.Light, "Light"),
        new(ExperienceTheme.Dark, "Dark")
    ];

    /// <summary>
    /// Stores the collaborators, picks the starting theme, builds the filter and scope lists and
    /// applies the theme before marking it initialized, so assignments made while constructing
    /// never count as a user's choice.
    /// </summary>
    public MessengerPhoneViewModel(
        MessengerSourceViewModel source,
        DateTimeOffset? backupDate,
        Func<IReadOnlyList<ConversationSummary>, MessengerSelectionSnapshot?, MessengerExportPackage, Task>? export = null,
        ExperienceTheme? valdetecTheme = null,
        AddressBookNames? names = null,
        Func<MessageAttachmentContent, Task>? exportAttachment = null)
    {
        // Only the source is required; a null export, exporter, name book or theme turns off the
        // matching feature.
        ArgumentNullException.ThrowIfNull(source);
        _lifetimeToken = _lifetimeCancellation.Token;
        _source = source;
        _names = names;
        _backupDate = backupDate;
        _export = export;
        _exportAttachment = exportAttachment;
        // The viewer loads through the source with the media cancellation token, so Dispose stops
        // its reads along with the list previews.
        ImageViewer = new(
            (attachment, token) => _source.LoadAttachmentWithStateAsync(attachment, token, 2048, false),
            exportAttachment,
            _mediaCancellation.Token);
        Profile = source.Profile;
        // Every value of the enum, including Original.
        ThemeOptions = Enum.GetValues<ExperienceTheme>();
        // The theme given by the caller, or the one the app is showing now.
        _valdetecThemeAtOpen = valdetecTheme ?? CurrentValdetecTheme();
        // A theme read from the backup starts the view on Original, which ApplyTheme turns into
        // that recovered theme; without one it starts on the theme chosen above, Light or Dark.
        SelectedTheme = source.RecoveredTheme is null ? _valdetecThemeAtOpen : ExperienceTheme.Original;
        // The profile's filter titles, or a lone "All"; whichever comes first starts active, and
        // the others start inactive.
        InboxFilters = new ObservableCollection<MessengerInboxFilterViewModel>(
            (Profile.InboxFilters ?? ["All"]).Select((filter, index) => new MessengerInboxFilterViewModel(filter, index == 0)));
        // Scope titles come from the app id; the first one starts active, so "Chats" for apps that
        // list chats first.
        ConversationScopes = new ObservableCollection<MessengerConversationScopeViewModel>(
            ConversationScopeTitles(Profile.App).Select((scope, index) => new MessengerConversationScopeViewModel(scope, index == 0)));
        // Keeps the index of loaded messages, their quotes and their grouping in step with the timeline.
        Events.CollectionChanged += OnEventsChanged;
        // A generated setter raises no change when the new value equals the current one, so
        // setting SelectedTheme above may not have built the brushes; this call builds them either
        // way.
        ApplyTheme();
        // From here on, an assignment to SelectedTheme that is not flagged as automatic marks the
        // theme as chosen by the user.
        _themeInitialized = true;
        // Removed again in Dispose.
        _source.RecoveredThemeChanged += OnRecoveredThemeChanged;
        // Without a theme from the caller, follow the app's own light and dark changes.
        if (valdetecTheme is null)
        {
            // Follows the running application's light and dark variant until the user picks a
            // theme or the backup supplies one.
            FollowValdetecTheme();
        }
    }

    public AppExperienceProfile Profile { get; }
    public MessengerImageViewerViewModel ImageViewer { get; }
    // Whether a way to save original attachments was supplied.
    internal bool CanExportAttachment => _exportAttachment is not null;

    /// <summary>
    /// Hands back a completed task when no exporter was given, so callers can await it in both
    /// cases.
    /// </summary>
    internal Task ExportAttachmentAsync(MessageAttachmentContent attachment) => _exportAttachment?.Invoke(attachment) ?? Task.CompletedTask;
    public MessengerSourceViewModel Source => _source;

    // What the user's own names say about a raw address, where they say anything; null where
    // they do not, or where the value does not look like an address.
    internal string? ResolveHandleName(string? value) => HandleResolver.LooksLikeHandle(value) ? _names?.ResolveName(value) : null;

    // The conversation list keeps the name it was loaded with, so without this a name that arrived
    // late, when the address book finished reading, would wait for the presentation to be rebuilt.
    //
    // The event trail too: a quoted reply is drawn from the quote as it stood when the event was
    // built, and an address in it resolves exactly like one in a sender name, so a name that
    // arrives late must reach the quotes that hold it as well as the heading of its own bubble.
    internal void RefreshNames()
    {
        // After Dispose the rows and conversations are gone or going, so nothing is refreshed.
        if (_lifetimeCancellation.IsCancellationRequested) return;
        // Conversation titles first, then the sender names on loaded rows.
        foreach (var row in _allConversations) row.RefreshTitle();
        foreach (var item in Events) item.RefreshName();
        // A second pass re-resolves quotes from the index; a reply whose target has not been
        // loaded finds nothing here and stays in _pendingQuotes.
        foreach (var item in Events)
        {
            if (item.ReplyTargetId is { } target && _eventsById.TryGetValue(target, out var quoted))
            {
                item.ResolveQuote(quoted);
            }
        }
        // The bar names the conversation only after the address book has been read, and nothing else
        // watches the conversation list for that name to arrive.
        OnPropertyChanged(nameof(HeaderTitle));
    }

    public string AppTitle => Profile.DisplayName;
    public double ViewportWidth => Profile.Viewport.Width;
    public double ViewportHeight => Profile.Viewport.Height;
    public double SafeTop => Profile.Viewport.SafeTop;
    public double SafeBottom => Profile.Viewport.SafeBottom;
    /// <summary>
    /// Bottom margin of at least 12, or the safe inset when that is larger: a safe bottom of 34
    /// gives 34, one of 0 gives 12.
    /// </summary>
    public Thickness ComposerMargin => new(10, 0, 10, Math.Max(12, SafeBottom));
    public Thickness TabBarMargin => new(12, 0, 12, Math.Max(16, SafeBottom));
    // A rendered phone screenshot cannot show two platforms at once; Messages on iPhone uses
    // about 52px rows, not Android's tall inbox rows.
    public double ChatRowHeight => Math.Min(Profile.ChatList.RowHeight, 52);
    /// <summary>
    /// Capped the same way at 42.
    /// </summary>
    public double ChatAvatarSize => Math.Min(Profile.ChatList.AvatarSize, 42);
    /// <summary>
    /// Rounded avatars get min(10, size / 4), so 42 gives 10 and 32 gives 8; any other shape gets
    /// size / 2, a circle.
    /// </summary>
    public CornerRadius ChatAvatarCornerRadius => Profile.ChatList.AvatarShape == ExperienceAvatarShape.Rounded
        ? new CornerRadius(Math.Min(10, ChatAvatarSize / 4))
        : new CornerRadius(ChatAvatarSize / 2);
    public bool ShowChatPreview => Profile.ChatList.ShowsPreview;
    public bool ShowChatDate => Profile.ChatList.ShowsDate;
    public HorizontalAlignment HeaderHorizontalAlignment => Profile.HeaderAlignment == ExperienceHeaderAlignment.Centered
        ? HorizontalAlignment.Center
        : HorizontalAlignment.Left;
    /// <summary>
    /// Horizontal padding from the profile, vertical padding fixed at 8.
    /// </summary>
    public Thickness BubblePadding => new(Profile.Bubbles.HorizontalPadding, 8);
    /// <summary>
    /// Formatted as hour and minutes in the current culture; empty when no backup date was given,
    /// which makes HasBackupTime false.
    /// </summary>
    public string BackupTimeText => _backupDate?.ToLocalTime().ToString("h:mm", CultureInfo.CurrentCulture) ?? string.Empty;
    public bool HasBackupTime => BackupTimeText.Length > 0;

    // Not every Messenger source can be browsed by a backup-only adapter. The
    // view keeps the original backup available and explains the boundary.
    public bool IsStructuredAvailable => _source.CanBrowse;
    /// <summary>
    /// Shows the limitation text in place of the lists when the source cannot be browsed.
    /// </summary>
    public bool HasLimitation => !IsStructuredAvailable;

    // A message can be older than the copy of it that was read. One note here,
    // stated once, instead of a caveat over every message.
    public bool HasHistoryNote => IsStructuredAvailable && _source.HasHistoryNote;
    public string Limitation => _source.Limitation;
    /// <summary>
    /// At the root this is the inbox title; in a conversation it joins with " · " the title, the
    /// conversation's address when it is set, not opaque and not already inside the title, and then
    /// either the history summary or a count. Example: a title of "Family", 60 rows loaded, an
    /// older cursor left and no load running gives "Family · Newest 60 messages · scroll up for
    /// earlier ones"; with no cursor it becomes the plain message count.
    /// </summary>
    public string HeaderTitle => CurrentConversation is null
        ? Profile.InboxTitle
        : string.Join(" · ", new List<string> { CurrentConversation.Title }.Concat(
                CurrentConversation.Conversation.AppFields.TryGetValue("address", out var address)
                && !string.IsNullOrWhiteSpace(address)
                && !MessengerEventViewModel.IsOpaqueIdentifier(address)
                && !CurrentConversation.Title.Contains(address, StringComparison.OrdinalIgnoreCase)
                    ? [address]
                    : [])
            .Concat(DemoMessengerAdapter.HistorySummary(Events.Select(item => item.Item))
                is { } historySummary
                    ? [historySummary]
                    : Events.Count > 0
                        ? [HasOlderEvents
                            ? IsTimelineLoading
                                ? $"{Events.Count:N0} messages loaded…"
                                : $"Newest {Events.Count:N0} messages · scroll up for earlier ones"
                            : SizeFormat.Count(Events.Count, "message")]
                        : IsInitialTimelineLoading
                            ? ["loading messages…"]
                            : [])
            .ToArray());
    public string ChatSearchPlaceholder => Profile.SearchPlaceholder;
    public string ComposerPlaceholder => Profile.ComposerPlaceholder;
    public string BackButtonText => $"‹ {Profile.BackLabel}";
    public string HeaderActionGlyph => Profile.HeaderActionGlyph;

    public IReadOnlyList<ExperienceTheme> ThemeOptions { get; }

    /// <summary>
    /// Same test as ShowConversationList; notified when CurrentConversation changes.
    /// </summary>
    public bool IsAtRoot => CurrentConversation is null;

    /// <summary>
    /// The folder whose conversations are listed; changing it through SelectNode resets the list
    /// and reads it again under that node's id.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasHierarchy))]
    [ObservableProperty]
    public partial MessengerNodeViewModel? CurrentNode { get; set; }

    /// <summary>
    /// True with two or more nodes, or a single node that is not the inbox, so a lone inbox shows
    /// no folder bar.
    /// </summary>
    public bool HasHierarchy => Nodes.Count > 1 || (Nodes.Count == 1 && Nodes[0].Node.Kind != MessengerNodeKind.Inbox);
    /// <summary>
    /// A cursor left after the last root page means more folders can be read.
    /// </summary>
    public bool HasMoreRootNodes => _rootNodeCursor is not null;

    /// <summary>
    /// Null while the list is shown; OnCurrentConversationChanged moves the IsCurrent flag between
    /// rows, drops search matches from another conversation and refreshes the export commands.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowConversationList))]
    [NotifyPropertyChangedFor(nameof(ShowConversationPrompt))]
    [NotifyPropertyChangedFor(nameof(ShowConversationLoading))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyTimeline))]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(ComposerVisible))]
    [NotifyPropertyChangedFor(nameof(IsAtRoot))]
    [ObservableProperty]
    public partial MessengerConversationRowViewModel? CurrentConversation { get; set; }

    /// <summary>
    /// Every change rebuilds the filtered list; the value is trimmed wherever it is compared or put
    /// into a signature.
    /// </summary>
    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;

    /// <summary>
    /// Changes go through OnSelectedThemeChanged, which re-applies the theme and decides whether
    /// the user made the choice.
    /// </summary>
    [ObservableProperty]
    public partial ExperienceTheme SelectedTheme { get; set; }

    // One control with three states, kept in step with SelectedTheme.
    public MessengerThemeChoice SelectedThemeChoice
    {
        // Falls back to the first choice if no entry carries the current theme.
        get => ThemeChoices.FirstOrDefault(choice => choice.Theme == SelectedTheme) ?? ThemeChoices[0];
        set
        {
            // A binding can push null while the control is rebuilt; that is ignored so the theme
            // stays put.
            if (value is not null)
            {
                SelectedTheme = value.Theme;
            }
        }
    }

    /// <summary>
    /// The wording depends on whether the backup supplied the app's own theme.
    /// </summary>
    public string ThemeOriginText => _source.RecoveredTheme is null
        ? $"Look of the messages. “As in the app” uses {AppTitle}'s standard look."
        : $"Look of the messages. “As in the app” matches how {AppTitle} looked on this phone.";

    public ObservableCollection<MessengerInboxFilterViewModel> InboxFilters { get; }
    public ObservableCollection<MessengerConversationScopeViewModel> ConversationScopes { get; }

    /// <summary>
    /// The scope selector only shows when there is something to switch between; a single
    /// "Everything" hides it.
    /// </summary>
    public bool HasConversationScopes => ConversationScopes.Count > 1;

    /// <summary>
    /// Likewise, a lone "All" filter, or one left after Unread was removed, hides the filter bar.
    /// </summary>
    public bool HasInboxFilters => InboxFilters.Count > 1;
    /// <summary>
    /// The filtered view of _allConversations that the list binds to; RebuildConversationFilter
    /// replaces its whole content.
    /// </summary>
    public AvaloniaList<MessengerConversationRowViewModel> Conversations { get; } = new();
    /// <summary>
    /// The open conversation's rows with the oldest at index 0; older pages are inserted at the
    /// front, and OnEventsChanged keeps the index, quotes and grouping in step.
    /// </summary>
    public AvaloniaList<MessengerEventViewModel> Events { get; } = new();
    /// <summary>
    /// A flattened tree: children are inserted just after their parent with a depth one deeper.
    /// </summary>
    public AvaloniaList<MessengerNodeViewModel> Nodes { get; } = new();

    // _matchEvents is oldest first, matching the conversation, so "next" moves towards the present.
    private IReadOnlyList<string> _matchEvents = [];
    /// <summary>
    /// -1 means the matches are listed but none has been stepped to yet.
    /// </summary>
    private int _matchIndex = -1;
    /// <summary>
    /// The conversation the matches belong to; stepping does nothing once another conversation is
    /// open.
    /// </summary>
    private string? _matchConversationId;
    /// <summary>
    /// The search reported more results than were listed, which adds a "+" to the totals.
    /// </summary>
    private bool _moreMatches;

    [NotifyPropertyChangedFor(nameof(HasMatchSteps))]
    [ObservableProperty]
    public partial string MatchPositionText { get; set; } = string.Empty;

    public bool HasMatchSteps => MatchPositionText.Length > 0;

    /// <summary>
    /// Stepping needs at least two matches; with one there is nowhere else to go.
    /// </summary>
    private bool CanStepMatches() => _matchEvents.Count > 1;

    [RelayCommand(CanExecute = nameof(CanStepMatches))]
    private Task NextMatch() => StepMatchAsync(forward: true);

    [RelayCommand(CanExecute = nameof(CanStepMatches))]
    private Task PreviousMatch() => StepMatchAsync(forward: false);

    // Wired up by the search control, which owns the query and the read itself.
    internal void ShowMatches(string conversationId, IReadOnlyList<string> eventIds, bool more, string? openEventId)
    {
        // Results that arrive after the user has left the searched conversation are dropped.
        if (CurrentConversation?.Id != conversationId)
        {
            return;
        }

        _matchConversationId = conversationId;
        _matchEvents = eventIds;
        _moreMatches = more;
        // The event the user tapped may itself be one of those matches: start counting from it rather than from the beginning.
        _matchIndex = IndexOfMatch(openEventId);
        ShowMatchPosition();
    }

    /// <summary>
    /// Ordinal linear search; a null or missing id gives -1, which leaves the next step to start
    /// from the first or last match.
    /// </summary>
    private int IndexOfMatch(string? eventId)
    {
        for (var index = 0; index < _matchEvents.Count; index++)
        {
            if (string.Equals(_matchEvents[index], eventId, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }

    private async Task StepMatchAsync(bool forward)
    {
        // Nothing to step when the list is empty, cleared, or belongs to a conversation that is no
        // longer open.
        if (_matchEvents.Count == 0 || _matchConversationId is null || CurrentConversation?.Id != _matchConversationId)
        {
            return;
        }

        // Wraps both ways: with 3 matches, forward from index 2 gives (2 + 1 + 3) % 3 = 0 and
        // backward from 0 gives (0 - 1 + 3) % 3 = 2; from -1, forward starts at the first and
        // backward at the last.
        _matchIndex = _matchIndex < 0
            ? (forward ? 0 : _matchEvents.Count - 1)
            : (_matchIndex + (forward ? 1 : -1) + _matchEvents.Count) % _matchEvents.Count;
        ShowMatchPosition();
        // The jump links its own cancellation to the view's lifetime token, so no extra token is
        // passed here.
        await JumpToEventAsync(_matchEvents[_matchIndex], CancellationToken.None);
    }

    private void ShowMatchPosition()
    {
        // Examples: 3 listed with more reported and index 0 gives "1 of 3+"; one match, none more
        // and nothing stepped to gives "1 match"; 40 with more and nothing stepped to gives "40+
        // matches".
        var total = _matchEvents.Count.ToString("N0", CultureInfo.CurrentCulture) + (_moreMatches ? "+" : string.Empty);
        MatchPositionText = _matchEvents.Count == 0
            ? string.Empty
            : _matchIndex >= 0
                ? $"{(_matchIndex + 1):N0} of {total}"
                : _matchEvents.Count == 1 && !_moreMatches ? "1 match" : $"{total} matches";
        // The match count may have crossed the two-match threshold the step commands test.
        NextMatchCommand.NotifyCanExecuteChanged();
        PreviousMatchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Keeps the matches only while their conversation stays open; a null id, as on going back to
    /// the list, clears them.
    /// </summary>
    private void ForgetMatchesUnless(string? conversationId)
    {
        if (_matchConversationId is not null && !string.Equals(_matchConversationId, conversationId, StringComparison.Ordinal))
        {
            ClearMatches();
        }
    }

    /// <summary>
    /// Resets every match field and empties the position text, which also hides the step controls.
    /// </summary>
    internal void ClearMatches()
    {
        _matchEvents = [];
        _matchConversationId = null;
        _matchIndex = -1;
        _moreMatches = false;
        ShowMatchPosition();
    }

    // Whether the next page may exist. The bool on MessengerPage also reports the backup's
    // own, different "more item types follow" case, so it cannot stand in for conversation
    // paging.
    private Core.Messaging.MessengerCursor? _conversationCursor;
    // The cursor for the next older page of the open conversation.
    private Core.Messaging.MessengerCursor? _timelineCursor;
    // Where a range selection starts from, kept apart for conversations and messages.
    private string? _conversationSelectionAnchor;
    private string? _eventSelectionAnchor;
    // The one open conversation is shared by visible loading and jumps. Cancelling bumps the
    // version, so a read that finishes late is dropped.
    private CancellationTokenSource? _timelineLoadCancellation;
    /// <summary>
    /// True while a visible read or jump owns the timeline; the load-older command is disabled and
    /// the preload skips its rounds while it is set.
    /// </summary>
    private bool _loadingTimeline;
    /// <summary>
    /// Raised by every visible read and jump and by every cancel; a read applies its page and
    /// resets the flags only while the number it captured is still current.
    /// </summary>
    private int _timelineLoadVersion;
    /// <summary>
    /// Raised only by CancelTimelineLoad; a preload loop ends as soon as the version it was started
    /// with is no longer current.
    /// </summary>
    private int _timelinePreloadVersion;
    public bool IsTimelinePreloading { get; private set; }
    /// <summary>
    /// Set before the read, so a second call never starts another one, even after a failed first
    /// read.
    /// </summary>
    private bool _nodesLoaded;
    private bool _themeInitialized;
    /// <summary>
    /// Once true, neither the app's theme changes nor a later recovered theme change SelectedTheme.
    /// </summary>
    private bool _themeChosenByUser;
    /// <summary>
    /// Set around assignments made by code, so OnSelectedThemeChanged does not take them for the
    /// user's choice.
    /// </summary>
    private bool _applyingAutomaticTheme;
    /// <summary>
    /// Kept so Dispose can remove the handler from the same application object it was added to.
    /// </summary>
    private Application? _followedApplication;
    /// <summary>
    /// Cursor for the next page of root folders; null when they are all read or after a folder read
    /// fails.
    /// </summary>
    private MessengerCursor? _rootNodeCursor;

    /// <summary>
    /// ShowConversationLoading counts it only while no conversation page is loading, so expanding a
    /// folder shows the loading state but a later list page shows the small page spinner.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ShowConversationLoading))]
    [NotifyPropertyChangedFor(nameof(ShowConversationPrompt))]
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [NotifyCanExecuteChangedFor(nameof(LoadMoreConversationsCommand))]
    [NotifyPropertyChangedFor(nameof(IsInitialConversationLoading))]
    [NotifyPropertyChangedFor(nameof(ShowConversationLoading))]
    [NotifyPropertyChangedFor(nameof(ShowConversationPageLoading))]
    [NotifyPropertyChangedFor(nameof(ShowConversationPrompt))]
    [ObservableProperty]
    public partial bool IsConversationPageLoading { get; set; }

    [NotifyPropertyChangedFor(nameof(ShowConversationLoading))]
    [NotifyPropertyChangedFor(nameof(ShowConversationPrompt))]
    [ObservableProperty]
    public partial bool IsInitializing { get; set; }

    /// <summary>
    /// Set by visible reads and jumps, not by the background preload.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsInitialTimelineLoading))]
    [NotifyPropertyChangedFor(nameof(IsOlderTimelineLoading))]
    [NotifyPropertyChangedFor(nameof(ShowLoadOlderButton))]
    [NotifyPropertyChangedFor(nameof(ShowEmptyTimeline))]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(TimelineLoadingText))]
    [ObservableProperty]
    public partial bool IsTimelineLoading { get; set; }

    /// <summary>
    /// Splits the one flag into the first load of an empty timeline and loading further back behind
    /// existing rows.
    /// </summary>
    public bool IsInitialTimelineLoading => IsTimelineLoading && Events.Count == 0;
    public bool IsOlderTimelineLoading => IsTimelineLoading && Events.Count > 0;
    public bool HasOlderEvents => _timelineCursor is not null;
    /// <summary>
    /// Hidden while a load runs, even when a cursor is left.
    /// </summary>
    public bool ShowLoadOlderButton => HasOlderEvents && !IsTimelineLoading;

    [NotifyPropertyChangedFor(nameof(TimelineLoadingText))]
    [ObservableProperty]
    public partial bool IsJumpingToEvent { get; set; }
    /// <summary>
    /// The empty state appears only after loading stopped with no rows, which also covers a first
    /// page that failed.
    /// </summary>
    public bool ShowEmptyTimeline => CurrentConversation is not null && !IsTimelineLoading && Events.Count == 0;
    public string EmptyTimelineTitle => HasTimelineError ? "Messages couldn't be read" : "No messages to show";
    public string EmptyTimelineText => HasTimelineError
        ? TimelineErrorText!
        : "This conversation is in the backup, but none of its messages could be read.";

    /// <summary>
    /// With rows already shown, a read error appears as a notice over them instead of the empty
    /// state.
    /// </summary>
    public bool ShowTimelineNotice => HasTimelineError && Events.Count > 0;

    /// <summary>
    /// Example: a jump with 1,250 rows loaded reads "Finding the matching message… 1,250 loaded";
    /// an older-page load with 60 reads "Loading earlier messages… 60 loaded".
    /// </summary>
    public string TimelineLoadingText => IsJumpingToEvent
        ? $"Finding the matching message… {Events.Count:N0} loaded"
        : Events.Count == 0
        ? "Loading messages…"
        : $"Loading earlier messages… {Events.Count:N0} loaded";

    [NotifyPropertyChangedFor(nameof(HasConversationError))]
    [NotifyPropertyChangedFor(nameof(ConversationPromptText))]
    [NotifyPropertyChangedFor(nameof(EmptyListText))]
    [ObservableProperty]
    public partial string? ConversationErrorText { get; set; }

    public bool HasConversationError => !string.IsNullOrEmpty(ConversationErrorText);
    public string ConversationPromptText => HasConversationError ? ConversationErrorText! : "Choose a conversation to read it.";

    [NotifyPropertyChangedFor(nameof(HasTimelineError))]
    [NotifyPropertyChangedFor(nameof(ShowTimelineNotice))]
    [NotifyPropertyChangedFor(nameof(EmptyTimelineTitle))]
    [NotifyPropertyChangedFor(nameof(EmptyTimelineText))]
    [ObservableProperty]
    public partial string? TimelineErrorText { get; set; }

    public bool HasTimelineError => !string.IsNullOrEmpty(TimelineErrorText);
    /// <summary>
    /// Only shown when browsing works, no rows are visible, nothing is loading and there is no
    /// error. A search term wins over the filter; otherwise the active filter's title picks the
    /// text, and unknown titles fall to the Channels scope and then to whether anything was loaded
    /// at all. Example: 30 conversations loaded and all hidden by the Chats scope gives "No
    /// conversations match this filter."
    /// </summary>
    public string EmptyListText => (IsStructuredAvailable && Conversations.Count == 0 && !IsConversationPageLoading && !IsInitializing && !HasConversationError)
        ? SearchTerm.Trim().Length > 0
            ? "No conversations match your search."
            : InboxFilters.FirstOrDefault(filter => filter.IsActive)?.Title switch
            {
                "Unread" => "No unread conversations in this backup.",
                "Groups" or "Rooms" or "Bands" => "No group chats in this backup.",
                "Channels" => "No channels in this backup.",
                "Pinned" => "No pinned conversations in this backup.",
                "Muted" => "No muted conversations in this backup.",
                "Archived" => "No archived conversations in this backup.",
                _ when ConversationScopes.FirstOrDefault(scope => scope.IsActive)?.Title == "Channels" =>
                    "No channels in this backup.",
                _ when _allConversations.Count > 0 =>
                    "No conversations match this filter.",
                _ =>
                    "No conversations in this backup."
            }
            : string.Empty;
    public bool HasEmptyListText => EmptyListText.Length > 0;
    public bool HasMoreConversations => _conversationCursor is not null;
    /// <summary>
    /// The first page into an empty list shows the full loading state; later pages use
    /// ShowConversationPageLoading.
    /// </summary>
    public bool IsInitialConversationLoading => IsConversationPageLoading && _allConversations.Count == 0;
    public bool ShowConversationPageLoading => IsConversationPageLoading && _allConversations.Count > 0;
    public bool ShowConversationList => CurrentConversation is null;
    /// <summary>
    /// Example: while a later page loads, IsBusy and IsConversationPageLoading are both true and
    /// rows exist, so this stays false and only the page spinner shows.
    /// </summary>
    public bool ShowConversationLoading => IsStructuredAvailable && ShowConversationList && (IsInitializing || IsInitialConversationLoading || (IsBusy && !IsConversationPageLoading));
    /// <summary>
    /// The prompt fills the list area whenever the loading state does not.
    /// </summary>
    public bool ShowConversationPrompt => IsStructuredAvailable && ShowConversationList && !ShowConversationLoading;
    public string ConversationLoadingText => "Loading " + AppTitle + " conversations from this backup…";
    public bool ComposerVisible => CurrentConversation is not null && Profile.ComposerVisible;
    public string SelectionActionText => IsSelectionMode ? "Done" : "Select";

    [NotifyPropertyChangedFor(nameof(SelectionActionText))]
    [ObservableProperty]
    public partial bool IsSelectionMode { get; set; }

    [ObservableProperty]
    public partial string StatusText { get; set; } = string.Empty;

    public bool HasSelection => !_selection.IsEmpty;

    /// <summary>
    /// A null count means select-all-matching, shown with how many keys were excluded from it; 0
    /// gives an empty summary.
    /// </summary>
    public string SelectionSummary => _selection.SelectedCount switch
    {
        null => _selection.Snapshot().Excluded.Count == 0 ? "All matching selected" : $"All matching except {_selection.Snapshot().Excluded.Count:N0} selected",
        0 => string.Empty,
        1 => "1 selected",
        { } count => $"{count:N0} selected"
    };

    /// <summary>
    /// A fresh snapshot on each read, so bindings see the set as it stands when notified.
    /// </summary>
    public MessengerSelectionSnapshot Selection => _selection.Snapshot();

    public bool IsLightSurface { get; private set; }
    /// <summary>
    /// The brush defaults only stand until the constructor's ApplyTheme replaces them.
    /// </summary>
    public IBrush SurfaceBrush { get; private set; } = Brushes.Black;
    public IBrush ScrollThumbBrush { get; private set; } = Brushes.Gray;
    public IBrush SelectedRowBrush { get; private set; } = Brushes.Transparent;
    public IBrush DividerBrush { get; private set; } = Brushes.Gray;
    public IBrush PrimaryTextBrush { get; private set; } = Brushes.White;

    // The secondary ink on the window surface, checked against it for contrast.
    public IBrush SecondaryTextBrush { get; private set; } = Brushes.Gray;
    public IBrush AccentBrush { get; private set; } = Brushes.Blue;

    // The same colour as a word, made readable on the window surface.
    public IBrush AccentTextBrush { get; private set; } = Brushes.Blue;

    // What sits on AccentBrush.
    public IBrush AccentForegroundBrush { get; private set; } = Brushes.White;

    // The same pair a message cloud is drawn with, so the composer can be made with them.
    public IBrush IncomingBubbleBrush { get; private set; } = Brushes.DarkGray;
    public IBrush OutgoingBubbleBrush { get; private set; } = Brushes.Blue;
    public IBrush IncomingTextBrush { get; private set; } = Brushes.White;
    public IBrush OutgoingTextBrush { get; private set; } = Brushes.White;

    // The conversation timeline's own wallpaper and text colours: checked against each other rather
    // than borrowed from the window behind it.
    public IBrush TimelineBrush { get; private set; } = Brushes.Black;
    public IBrush TimelineSecondaryTextBrush { get; private set; } = Brushes.Gray;
    public IBrush TimelineAccentTextBrush { get; private set; } = Brushes.Blue;

    // Secondary and accent text measured against the incoming bubble itself, the accent also
    // against that bubble with its reply quotation laid over it.
    public IBrush IncomingSecondaryTextBrush { get; private set; } = Brushes.Gray;
    public IBrush IncomingAccentTextBrush { get; private set; } = Brushes.Blue;

    // The pinned-notice bar and the search-match chip: a raised surface over the window.
    public IBrush ChipBrush { get; private set; } = Brushes.DarkGray;
    public IBrush ChipSecondaryTextBrush { get; private set; } = Brushes.Gray;

    /// <summary>
    /// Preview loads share the media token, so Dispose cancels those still running.
    /// </summary>
    public Task<Bitmap?> LoadAttachmentPreviewAsync(MessageAttachmentContent attachment) =>
        _source.LoadAttachmentPreviewAsync(attachment, _mediaCancellation.Token, 560, false);

    public Task<MessengerAttachmentPreview> LoadAttachmentWithStateAsync(MessageAttachmentContent attachment) =>
        _source.LoadAttachmentWithStateAsync(attachment, _mediaCancellation.Token, 560, false);

    /// <summary>
    /// Uses the caller's token alone, so only the caller can cancel this read.
    /// </summary>
    public Task<MessengerAttachmentPreview> LoadAttachmentStateAsync(MessageAttachmentContent attachment, CancellationToken cancellationToken) =>
        _source.LoadAttachmentStateAsync(attachment, cancellationToken);

    /// <summary>
    /// Unlike the overload above, the caller decides whether a camera-roll preview may be used and
    /// supplies the token.
    /// </summary>
    public Task<MessengerAttachmentPreview> LoadAttachmentWithStateAsync(MessageAttachmentContent attachment, bool allowCameraRollPreview, CancellationToken cancellationToken) =>
        _source.LoadAttachmentWithStateAsync(attachment, cancellationToken, 560, allowCameraRollPreview);

    /// <summary>
    /// Null after Dispose; otherwise a source the caller owns and disposes, cancelled as well when
    /// the view's media token is.
    /// </summary>
    internal CancellationTokenSource? CreateMediaLoadCancellation() =>
        _mediaDisposed ? null : CancellationTokenSource.CreateLinkedTokenSource(_mediaCancellation.Token);

    public Task<Bitmap?> LoadMediaPreviewAsync(string mediaId) =>
        _source.LoadMediaPreviewAsync(mediaId, _mediaCancellation.Token);

    /// <summary>
    /// The caller's token alone governs this read.
    /// </summary>
    public Task<Bitmap?> LoadMediaPreviewAsync(string mediaId, CancellationToken cancellationToken) =>
        _source.LoadMediaPreviewAsync(mediaId, cancellationToken);

    /// <summary>
    /// The first call starts the work and later calls receive the same task, finished or not, so
    /// initialization runs once per view.
    /// </summary>
    public Task InitializeAsync() => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        // A source that cannot be browsed only reports its status; no folders or conversations are
        // read.
        if (!IsStructuredAvailable)
        {
            StatusText = _source.StatusText;
            return;
        }

        IsInitializing = true;
        StatusText = ConversationLoadingText;
        try
        {
            // Folders come first, so CurrentNode is set before the first conversation page reads
            // its parent id; continuing on the captured context keeps the bound properties on the
            // UI thread.
            await LoadRootNodesAsync().ConfigureAwait(true);
            await LoadMoreConversationsAsync().ConfigureAwait(true);
        }
        finally
        {
            // Cleared even when a read throws, so the loading state cannot stay up.
            IsInitializing = false;
        }
    }

    /// <summary>
    /// Both values depend on flags that change without raising these names themselves.
    /// </summary>
    private void NotifyEmptyList()
    {
        OnPropertyChanged(nameof(EmptyListText));
        OnPropertyChanged(nameof(HasEmptyListText));
    }

    /// <summary>
    /// Subscribes on the UI thread, posting there when called from elsewhere; the immediate handler
    /// call brings SelectedTheme in line with the current variant.
    /// </summary>
    private void FollowValdetecTheme()
    {
        void Subscribe()
        {
            // A post can run after Dispose or before an application exists; in both cases nothing
            // is subscribed.
            if (_disposed || Application.Current is not { } application)
            {
                return;
            }

            _followedApplication = application;
            application.ActualThemeVariantChanged += OnValdetecThemeChanged;
            OnValdetecThemeChanged(application, EventArgs.Empty);
        }

        if (Dispatcher.UIThread.CheckAccess())
        {
            Subscribe();
            return;
        }

        Dispatcher.UIThread.Post(Subscribe);
    }

    private void OnValdetecThemeChanged(object? sender, EventArgs e)
    {
        // Ignored once the user picked a theme or the backup supplied one; Original is then what
        // the view should keep.
        if (_disposed || _themeChosenByUser || _source.RecoveredTheme is not null)
        {
            return;
        }

        var theme = CurrentValdetecTheme();
        if (SelectedTheme == theme)
        {
            return;
        }

        // Flags the assignment as automatic, and the finally block clears the flag even if
        // applying the theme throws.
        _applyingAutomaticTheme = true;
        try
        {
            SelectedTheme = theme;
        }
        finally
        {
            _applyingAutomaticTheme = false;
        }
    }

    /// <summary>
    /// The recovered theme can arrive after the view opened, which changes what Original means and
    /// how the origin text reads.
    /// </summary>
    private void OnRecoveredThemeChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(ThemeOriginText));
        // Without switching the selection, the look still changes when Original is showing,
        // because ApplyTheme resolves Original to the new recovered theme.
        if (_themeChosenByUser || _source.RecoveredTheme is null)
        {
            if (SelectedTheme == ExperienceTheme.Original)
            {
                ApplyTheme();
            }

            return;
        }

        _applyingAutomaticTheme = true;
        try
        {
            // The setter raises nothing when Original was already selected, so the explicit
            // ApplyTheme makes the new recovered colours show.
            SelectedTheme = ExperienceTheme.Original;
            ApplyTheme();
        }
        finally
        {
            _applyingAutomaticTheme = false;
        }
    }

    [RelayCommand]
    private async Task OpenConversation(MessengerConversationRowViewModel? conversation)
    {
        if (conversation is null)
        {
            return;
        }

        // In selection mode a tap selects the row instead of opening it.
        if (IsSelectionMode)
        {
            SelectConversation(conversation, additive: false, range: false);
            return;
        }

        // Steps in order: set the conversation, cancel reads so results from the previous one are
        // dropped, dispose and clear the old rows, then drop the cursor and the old error.
        CurrentConversation = conversation;
        CancelTimelineLoad();
        ClearEvents();
        SetTimelineCursor(null);
        TimelineErrorText = null;
        StatusText = "Loading messages…";
        // The preload starts only if the first page loaded, the same conversation is still open
        // and older history remains; the version is read after the await because the replacing
        // read cancels once more and raises it.
        if (await LoadOlderEventsAsync(replaceVisibleTimeline: true, TimelinePageSize).ConfigureAwait(true)
            && CurrentConversation?.Id == conversation.Id
            && HasOlderEvents)
        {
            _ = PreloadRemainingTimelineAsync(conversation, _timelinePreloadVersion);
        }
    }

    [RelayCommand]
    private void BackToConversations()
    {
        // Cancels first, so a late result cannot refill the timeline after it is cleared; clearing
        // CurrentConversation also drops the search matches.
        CancelTimelineLoad();
        CurrentConversation = null;
        ClearEvents();
        SetTimelineCursor(null);
        TimelineErrorText = null;
    }

    [RelayCommand]
    private void StopJump()
    {
        // The cancel raises the version, so the jump's own finally skips its reset;
        // CancelTimelineLoad has already reset the flags.
        if (IsJumpingToEvent)
        {
            CancelTimelineLoad();
            StatusText = "Stopped looking for the matching message.";
        }
    }

    /// <summary>
    /// Needs a cursor and no page read in flight.
    /// </summary>
    private bool CanLoadMoreConversations() => HasMoreConversations && !IsConversationPageLoading;

    [RelayCommand(CanExecute = nameof(CanLoadMoreConversations))]
    private async Task LoadMoreConversations()
    {
        await LoadMoreConversationsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task SelectInboxFilter(MessengerInboxFilterViewModel? selected)
    {
        // Choosing the active filter again does nothing.
        if (selected is null || selected.IsActive)
        {
            return;
        }

        // Exactly one filter ends up active.
        foreach (var filter in InboxFilters)
        {
            filter.IsActive = ReferenceEquals(filter, selected);
        }

        RebuildConversationFilter();
        await FillFilteredListAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Keeps reading pages while the filter shows nothing and more exist. Example: with the Unread
    /// filter and no unread rows in the first 50, it reads the next 50 and so on until a row
    /// matches, the list ends, or a read fails or is overtaken and returns false.
    /// </summary>
    private async Task FillFilteredListAsync()
    {
        while (Conversations.Count == 0 && HasMoreConversations)
        {
            if (!await LoadMoreConversationsAsync().ConfigureAwait(true))
            {
                break;
            }
        }
    }

    [RelayCommand]
    private async Task SelectConversationScope(MessengerConversationScopeViewModel? selected)
    {
        if (selected is null || selected.IsActive)
        {
            return;
        }

        foreach (var scope in ConversationScopes)
        {
            scope.IsActive = ReferenceEquals(scope, selected);
        }

        RebuildConversationFilter();
        await FillFilteredListAsync().ConfigureAwait(true);
    }

    private Task<bool> LoadMoreConversationsAsync()
    {
        // Returns false without reading when the source cannot be browsed or the view is disposed.
        if (!IsStructuredAvailable || _disposed)
        {
            return Task.FromResult(false);
        }

        // A second request for the same list joins the pending read, so two callers never fetch
        // the same page twice.
        if (_conversationPageTask is { IsCompleted: false } pending && _conversationPageTaskGeneration == _conversationListGeneration)
        {
            return pending;
        }

        // After SelectNode raises the generation, a new read starts even while the old one runs;
        // the old one later drops its page.
        _conversationPageTaskGeneration = _conversationListGeneration;
        return _conversationPageTask = LoadConversationPageCoreAsync(_conversationListGeneration);
    }

    private async Task<bool> LoadConversationPageCoreAsync(int generation)
    {
        // Claims the newest load id, checked in the finally block.
        var loadId = ++_conversationLoadId;
        IsConversationPageLoading = true;
        IsBusy = true;
        try
        {
            var cancellationToken = _lifetimeToken;
            // Without a selected node the list is read under "inbox".
            var parentNodeId = CurrentNode?.Node.Id ?? "inbox";
            // Taken before the await; if SelectNode resets it meanwhile, the generation check
            // below discards this page.
            var cursor = _conversationCursor;
            // The adapter call runs on the thread pool; the continuation returns to the UI thread
            // to touch the collections.
            var page = await Task.Run(
                () => _source.Adapter.ListConversationsAsync(parentNodeId, cursor, ConversationPageSize, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // Discards the page if the view closed or the folder changed during the read.
            if (_disposed || generation != _conversationListGeneration)
            {
                return false;
            }

            // Rows hold a reference to this view model; ClearConversations disposes them.
            _allConversations.AddRange(page.Items.Select(item => new MessengerConversationRowViewModel(item, this)));
            SetConversationCursor(page.Next);
            // Runs before the rebuild, so a filter moved away from Unread is the one the rebuilt
            // list uses.
            HideUnreadFilterWhenNotRetained();
            RebuildConversationFilter();
            StatusText = _allConversations.Count == 0 ? "No conversations" : SizeFormat.Count(_allConversations.Count, "conversation");
            return true;
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure from a read that was overtaken is dropped rather than shown for the new
            // folder.
            if (_disposed || generation != _conversationListGeneration)
            {
                return false;
            }

            Log.Warning(ex, "Reading the {App} conversation list failed.", Profile.App);
            // A content-unavailable error carries a message meant for the user; other errors get
            // the generic text.
            ConversationErrorText = ex is MessengerContentUnavailableException
                ? ex.Message
                : "Valdetec couldn't read " + AppTitle + "'s conversation list from this backup. Other apps are unaffected, and its files are still in File System.";
            StatusText = ConversationErrorText;
            // Clearing the cursor disables load-more and ends the fill loops that test
            // HasMoreConversations.
            SetConversationCursor(null);
            return false;
        }
        finally
        {
            // Only the newest read clears the flags, so an older read finishing late does not hide
            // the newer read's spinner.
            if (loadId == _conversationLoadId)
            {
                IsBusy = false;
                IsConversationPageLoading = false;
            }
        }
    }

    /// <summary>
    /// Removes the Unread filter when every loaded conversation has an unreadState of
    /// "not-retained", compared case-insensitively; one conversation without that field keeps the
    /// filter. If Unread was active, the first other filter takes over before it is removed.
    /// </summary>
    private void HideUnreadFilterWhenNotRetained()
    {
        var unread = InboxFilters.FirstOrDefault(filter => filter.Title == "Unread");
        // Also does nothing with no conversations loaded, since an empty list says nothing about
        // unread state.
        if (unread is null
            || _allConversations.Count == 0
            || !_allConversations.All(row => row.Conversation.AppFields.TryGetValue("unreadState", out var state)
                && state.Equals("not-retained", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        if (unread.IsActive)
        {
            unread.IsActive = false;
            if (InboxFilters.FirstOrDefault(filter => !ReferenceEquals(filter, unread)) is { } fallback)
            {
                fallback.IsActive = true;
            }
        }

        InboxFilters.Remove(unread);
        OnPropertyChanged(nameof(HasInboxFilters));
    }

    private async Task LoadRootNodesAsync()
    {
        if (_nodesLoaded)
        {
            return;
        }

        // Set before the read, so a failure does not lead to a second attempt.
        _nodesLoaded = true;
        try
        {
            await LoadRootNodePageAsync(null).ConfigureAwait(true);
            // Prefers the inbox node, then the first node; stays null when there are no nodes.
            CurrentNode = Nodes.FirstOrDefault(node => node.Node.Kind == MessengerNodeKind.Inbox) ?? Nodes.FirstOrDefault();
            OnPropertyChanged(nameof(HasHierarchy));
        }
        catch (MessengerContentUnavailableException)
        {
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Reading the {App} folder list failed.", Profile.App);
        }
    }

    [RelayCommand]
    private async Task LoadMoreRootNodes()
    {
        if (_rootNodeCursor is null)
        {
            return;
        }

        try
        {
            await LoadRootNodePageAsync(_rootNodeCursor).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are shown on the list and end further folder paging.
            ReportNodeFailure(ex);
        }
    }

    /// <summary>
    /// Clears the root cursor whichever level failed, so after a child read fails the root "more"
    /// control also goes away.
    /// </summary>
    private void ReportNodeFailure(Exception ex)
    {
        Log.Warning(ex, "Reading more {App} folders failed.", Profile.App);
        _rootNodeCursor = null;
        OnPropertyChanged(nameof(HasMoreRootNodes));
        ConversationErrorText = ex is MessengerContentUnavailableException
            ? ex.Message
            : "Valdetec couldn't read more of " + AppTitle + "'s folders from this backup.";
    }

    /// <summary>
    /// Reads up to 100 root nodes after the given cursor and appends them at depth 0; a null cursor
    /// reads the first page.
    /// </summary>
    private async Task LoadRootNodePageAsync(MessengerCursor? after)
    {
        var cancellationToken = _lifetimeToken;
        var page = await Task.Run(
            () => _source.Adapter.ListNodesAsync(null, after, 100, cancellationToken),
            cancellationToken).ConfigureAwait(true);
        Nodes.AddRange(page.Items.Select(node => new MessengerNodeViewModel(node, 0)));
        _rootNodeCursor = page.Next;
        OnPropertyChanged(nameof(HasMoreRootNodes));
        OnPropertyChanged(nameof(HasHierarchy));
    }

    [RelayCommand]
    private async Task SelectNode(MessengerNodeViewModel? node)
    {
        // Choosing the current node again does nothing.
        if (node is null || ReferenceEquals(CurrentNode, node))
        {
            return;
        }

        // Closes any open conversation, raises the list generation so a pending page is discarded,
        // and clears the error, the cursor and the rows before reading the new folder's first
        // page.
        CurrentNode = node;
        CancelTimelineLoad();
        CurrentConversation = null;
        ClearEvents();
        SetTimelineCursor(null);
        _conversationListGeneration++;
        ConversationErrorText = null;
        SetConversationCursor(null);
        // Disposes and empties the backing list; the bound view is cleared on the next line.
        ClearConversations();
        Conversations.Clear();
        await LoadMoreConversationsAsync().ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExpandNode(MessengerNodeViewModel? node)
    {
        // Nothing to do for a node already expanded or one that cannot expand.
        if (node is null || node.IsExpanded || !node.CanExpand)
        {
            return;
        }

        var cancellationToken = _lifetimeToken;
        IsBusy = true;
        MessengerPage<MessengerNode> page;
        try
        {
            page = await Task.Run(
                () => _source.Adapter.ListNodesAsync(node.Node.Id, null, 100, cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportNodeFailure(ex);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Children go straight after the node in page order: a node at index 3 with two children
        // puts them at 4 and 5, one level deeper.
        var index = Nodes.IndexOf(node) + 1;
        foreach (var child in page.Items)
        {
            Nodes.Insert(index++, new MessengerNodeViewModel(child, node.Depth + 1));
        }

        // Keeps the cursor for this node's next child page.
        node.NextChildCursor = page.Next;
        node.IsExpanded = true;
        OnPropertyChanged(nameof(HasHierarchy));
    }

    [RelayCommand]
    private async Task LoadMoreChildNodes(MessengerNodeViewModel? node)
    {
        // Nothing to do without a child cursor.
        if (node?.NextChildCursor is not { } cursor)
        {
            return;
        }

        var cancellationToken = _lifetimeToken;
        IsBusy = true;
        MessengerPage<MessengerNode> page;
        try
        {
            page = await Task.Run(
                () => _source.Adapter.ListNodesAsync(node.Node.Id, cursor, 100, cancellationToken),
                cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Drops the child cursor as well, so this node offers no more pages.
            node.NextChildCursor = null;
            ReportNodeFailure(ex);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // The new children go after the existing descendants: a depth-0 node at index 3 with rows
        // 4 to 6 at depth 1 or 2 and row 7 at depth 0 inserts at 7.
        var index = Nodes.IndexOf(node) + 1;
        while (index < Nodes.Count && Nodes[index].Depth > node.Depth)
        {
            index++;
        }

        foreach (var child in page.Items)
        {
            Nodes.Insert(index++, new MessengerNodeViewModel(child, node.Depth + 1));
        }

        node.NextChildCursor = page.Next;
        OnPropertyChanged(nameof(HasHierarchy));
    }

    /// <summary>
    /// Waits for initialization and any page in flight, then pages through the list until the id
    /// appears or the list ends. It searches the unfiltered backing list, so a conversation hidden
    /// by the filter is still found.
    /// </summary>
    public async Task<bool> OpenConversationByIdAsync(string conversationId)
    {
        // A null, empty or blank id throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        if (_initialization is { IsCompleted: false } initialization)
        {
            await initialization.ConfigureAwait(true);
        }

        if (_conversationPageTask is { IsCompleted: false } pageTask)
        {
            await pageTask.ConfigureAwait(true);
        }

        var found = FindConversation(conversationId);
        while (found is null && _conversationCursor is not null)
        {
            if (!await LoadMoreConversationsAsync().ConfigureAwait(true))
            {
                break;
            }

            found = FindConversation(conversationId);
        }

        if (found is null)
        {
            return false;
        }

        // Leaves selection mode so OpenConversation opens the row instead of selecting it.
        ClearSelection();
        IsSelectionMode = false;
        await OpenConversation(found).ConfigureAwait(true);
        return true;
    }

    private MessengerConversationRowViewModel? FindConversation(string conversationId) =>
        _allConversations.FirstOrDefault(row => row.Id == conversationId);

    /// <summary>
    /// An event already loaded is just highlighted. Otherwise it reads chunks from the current
    /// cursor, each stopping early once the id appears, and prepends them so the rows stay
    /// contiguous. It returns false if the event was not found, the read was cancelled or
    /// overtaken, or a read failed.
    /// </summary>
    public async Task<bool> JumpToEventAsync(string eventId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
        var target = Events.FirstOrDefault(item => item.Item.Id == eventId);
        // Nothing is read without an open conversation, a cursor or a live view.
        if (target is null && CurrentConversation is { } conversation && _timelineCursor is not null && !_disposed)
        {
            // The jump takes over the timeline: the preload and any visible read are cancelled
            // first.
            CancelTimelineLoad();
            // Linked to the lifetime and to the caller's token, so StopJump, the caller or Dispose
            // can stop it; the using block disposes it.
            using (var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken, cancellationToken))
            {
                _timelineLoadCancellation = cancellation;
                var loadVersion = ++_timelineLoadVersion;
                _loadingTimeline = true;
                IsJumpingToEvent = true;
                IsTimelineLoading = true;
                IsBusy = true;
                LoadOlderEventsCommand.NotifyCanExecuteChanged();
                try
                {
                    var cursor = _timelineCursor;
                    var found = false;
                    while (cursor is not null && !found)
                    {
                        var chunk = await ReadTimelineChunkAsync(conversation.Id, cursor, eventId, cancellation.Token).ConfigureAwait(true);
                        // Drops the chunk if the jump was cancelled, superseded or the
                        // conversation changed.
                        if (cancellation.IsCancellationRequested || loadVersion != _timelineLoadVersion || CurrentConversation?.Id != conversation.Id)
                        {
                            return false;
                        }

                        // Reversed like every other timeline read here before prepending, so the
                        // chunk lands in the order the timeline holds its rows.
                        PrependRows(CreateRows(chunk.Items.AsEnumerable().Reverse()));
                        cursor = chunk.Next;
                        SetTimelineCursor(cursor);
                        // Checks only this chunk; earlier ones were tested in earlier rounds.
                        found = chunk.Items.Any(item => item.Id == eventId);
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return false;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    if (loadVersion == _timelineLoadVersion && CurrentConversation?.Id == conversation.Id)
                    {
                        ReportTimelineFailure(ex, "Older messages in this conversation couldn't be read from this backup.");
                    }

                    return false;
                }
                finally
                {
                    // A later cancel or read has already reset the flags; only the jump that is
                    // still current resets them here.
                    if (loadVersion == _timelineLoadVersion)
                    {
                        _loadingTimeline = false;
                        IsJumpingToEvent = false;
                        IsTimelineLoading = false;
                        IsBusy = false;
                        _timelineLoadCancellation = null;
                        LoadOlderEventsCommand.NotifyCanExecuteChanged();
                    }
                }

                // Found again after the reads, since the target was not loaded before.
                target = Events.FirstOrDefault(item => item.Item.Id == eventId);
                // The cancel above ended the preload; it resumes if history remains and the window
                // has room.
                if (_timelineCursor is not null && Events.Count < TimelinePreloadWindow)
                {
                    _ = PreloadRemainingTimelineAsync(conversation, _timelinePreloadVersion);
                }
            }
        }

        if (target is null)
        {
            return false;
        }

        // Highlights exactly one row and clears any earlier highlight.
        foreach (var item in Events)
        {
            item.IsHighlighted = ReferenceEquals(item, target);
        }

        // Listeners scroll to the row; the view model only names it.
        ScrollToEventRequested?.Invoke(this, target);
        StatusText = "Jumped to the matching message.";
        return true;
    }

    /// <summary>
    /// Raised with the row to bring into view after a jump.
    /// </summary>
    internal event EventHandler<MessengerEventViewModel>? ScrollToEventRequested;

    /// <summary>
    /// Needs an open conversation, a cursor and no read or jump in progress.
    /// </summary>
    private bool CanLoadOlderEvents() => CurrentConversation is not null && _timelineCursor is not null && !_loadingTimeline;

    [RelayCommand(CanExecute = nameof(CanLoadOlderEvents))]
    private async Task LoadOlderEvents()
    {
        await LoadOlderEventsAsync(replaceVisibleTimeline: false, TimelinePageSize).ConfigureAwait(true);
    }

    /// <summary>
    /// In replace mode it reads from the start with a null cursor and cancels anything running;
    /// otherwise it needs a cursor and no running read. A result applies only if its version is
    /// still current and the same conversation is open.
    /// </summary>
    private async Task<bool> LoadOlderEventsAsync(bool replaceVisibleTimeline = false, int pageSize = TimelinePageSize)
    {
        if ((!replaceVisibleTimeline && (_loadingTimeline || _timelineCursor is null)) || CurrentConversation is null)
        {
            return false;
        }

        var conversation = CurrentConversation;
        var cursor = replaceVisibleTimeline ? null : _timelineCursor;
        if (replaceVisibleTimeline)
        {
            CancelTimelineLoad();
        }

        if (_disposed)
        {
            return false;
        }

        // Linked to the lifetime token only, and disposed in the finally block.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken);
        _timelineLoadCancellation = cancellation;
        var loadVersion = ++_timelineLoadVersion;
        _loadingTimeline = true;
        IsTimelineLoading = true;
        LoadOlderEventsCommand.NotifyCanExecuteChanged();
        IsBusy = true;
        try
        {
            var page = await Task.Run(
                () => _source.Adapter.GetTimelineAsync(conversation.Id, cursor, pageSize, cancellation.Token),
                cancellation.Token).ConfigureAwait(true);
            if (cancellation.IsCancellationRequested || loadVersion != _timelineLoadVersion || CurrentConversation?.Id != conversation.Id)
            {
                return false;
            }

            PrependRows(CreateRows(page.Items.Reverse()));
            // An empty page, or a next cursor equal to the one just used, ends paging instead of
            // repeating the same page.
            SetTimelineCursor(page.Items.Count == 0 || (cursor is not null && page.Next == cursor) ? null : page.Next);
            // After a fresh first page the events signature points at this conversation, so the
            // selection summary and export commands are refreshed.
            if (replaceVisibleTimeline)
            {
                NotifySelectionChanged();
            }

            StatusText = SizeFormat.Count(Events.Count, "message");
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(TimelineLoadingText));
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (loadVersion == _timelineLoadVersion && CurrentConversation?.Id == conversation.Id)
            {
                ReportTimelineFailure(ex, "These messages couldn't be read from this backup.");
            }

            return false;
        }
        finally
        {
            // Only the read that is still current resets the flags.
            if (loadVersion == _timelineLoadVersion)
            {
                _loadingTimeline = false;
                IsTimelineLoading = false;
                IsBusy = false;
                _timelineLoadCancellation = null;
                LoadOlderEventsCommand.NotifyCanExecuteChanged();
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Raised just before and after older rows go in at the front, so listeners can act on both
    /// sides of the insert.
    /// </summary>
    internal event EventHandler? OlderEventsInserting;
    internal event EventHandler? OlderEventsInserted;

    /// <summary>
    /// Empty lists are ignored, so no events fire and nothing is regrouped.
    /// </summary>
    private void PrependRows(List<MessengerEventViewModel> rows)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // Selection is applied before the insert, so rows appear already marked.
        ApplyEventSelection(rows);
        OlderEventsInserting?.Invoke(this, EventArgs.Empty);
        // Inserting at 0 raises an Add at index 0; OnEventsChanged registers the rows and regroups
        // them together with the old first row.
        Events.InsertRange(0, rows);
        OlderEventsInserted?.Invoke(this, EventArgs.Empty);
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(TimelineLoadingText));
        OnPropertyChanged(nameof(ShowTimelineNotice));
    }

    // Reads older pages off the UI thread until a chunk is full, the history ends, or the
    // wanted message has been read.
    private Task<(List<TimelineEvent> Items, MessengerCursor? Next)> ReadTimelineChunkAsync(
        string conversationId,
        MessengerCursor? startingCursor,
        string? stopAtEventId,
        CancellationToken cancellationToken) =>
        Task.Run(async () =>
        {
            var items = new List<TimelineEvent>();
            var cursor = startingCursor;
            // Each round checks for cancellation before reading; the loop ends once the chunk
            // holds at least TimelinePreloadChunkSize items.
            while (cursor is not null && items.Count < TimelinePreloadChunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var before = cursor;
                var page = await _source.Adapter.GetTimelineAsync(conversationId, before, TimelinePreloadPageSize, cancellationToken).ConfigureAwait(false);
                items.AddRange(page.Items);
                // An empty page, or a next cursor equal to the one passed in, ends the history
                // with a null cursor.
                cursor = page.Items.Count == 0 || page.Next == before ? null : page.Next;
                // Stops after the page holding the wanted event; the cursor returned still points
                // to what lies older than that page.
                if (stopAtEventId is not null && page.Items.Any(item => item.Id == stopAtEventId))
                {
                    break;
                }
            }

            return (items, cursor);
        }, cancellationToken);

    /// <summary>
    /// Reads the rest of an open conversation in the background, a chunk at a time, until its history ends, the
    /// preload window is full, or the conversation or its version changes.
    /// </summary>
    private async Task PreloadRemainingTimelineAsync(MessengerConversationRowViewModel conversation, int version)
    {
        // Set on entry; only the preload that is still current clears it, since a cancel has
        // already done so.
        IsTimelinePreloading = true;
        try
        {
            // The conditions are checked before every chunk, and the cursor taken here is the one
            // the chunk starts from.
            while (!_disposed && version == _timelinePreloadVersion && CurrentConversation?.Id == conversation.Id
                   && _timelineCursor is { } cursor && Events.Count < TimelinePreloadWindow)
            {
                // The pause uses the lifetime token, so Dispose ends the loop through the
                // cancellation catch.
                await Task.Delay(TimelinePreloadDelay, _lifetimeToken).ConfigureAwait(true);
                // A visible read or jump is running; the loop waits another pause instead of
                // racing it for the cursor.
                if (_loadingTimeline)
                {
                    continue;
                }

                var (items, next) = await ReadTimelineChunkAsync(conversation.Id, cursor, null, _lifetimeToken).ConfigureAwait(true);
                // A read or a jump that started meanwhile owns the timeline now.
                if (version != _timelinePreloadVersion || CurrentConversation?.Id != conversation.Id || _timelineCursor != cursor)
                {
                    return;
                }

                // Reversed like the other timeline reads before prepending.
                PrependRows(CreateRows(Enumerable.Reverse(items)));
                SetTimelineCursor(next);
                StatusText = SizeFormat.Count(Events.Count, "message");
            }
        }
        catch (OperationCanceledException)
        {
            // The view closed.
        }
        catch (Exception ex) when (version == _timelinePreloadVersion)
        {
            ReportTimelineFailure(ex, "Older messages couldn't be read from this backup.");
        }
        finally
        {
            if (version == _timelinePreloadVersion)
            {
                IsTimelinePreloading = false;
            }
        }
    }

    /// <summary>
    /// Logs the failure, shows the user-facing text and drops the cursor, so no further older reads
    /// or preloads start.
    /// </summary>
    private void ReportTimelineFailure(Exception ex, string plainText)
    {
        Log.Warning(ex, "Reading a {App} conversation failed.", Profile.App);
        TimelineErrorText = ex is MessengerContentUnavailableException ? ex.Message : plainText;
        StatusText = TimelineErrorText;
        SetTimelineCursor(null);
    }

    /// <summary>
    /// Raises both versions so every running read, jump and preload discards its results, cancels
    /// the visible read, and resets the flags now because the superseded finally blocks will skip
    /// them.
    /// </summary>
    private void CancelTimelineLoad()
    {
        _timelinePreloadVersion++;
        _timelineLoadVersion++;
        _timelineLoadCancellation?.Cancel();
        _timelineLoadCancellation = null;
        _loadingTimeline = false;
        IsTimelineLoading = false;
        IsTimelinePreloading = false;
        IsBusy = false;
        LoadOlderEventsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Every value that reads the cursor is notified, and the load-older command re-checks.
    /// </summary>
    private void SetTimelineCursor(MessengerCursor? cursor)
    {
        _timelineCursor = cursor;
        OnPropertyChanged(nameof(HasOlderEvents));
        OnPropertyChanged(nameof(ShowLoadOlderButton));
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(TimelineLoadingText));
        LoadOlderEventsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Needs an exporter plus either an open conversation or conversations selected under the
    /// current list query.
    /// </summary>
    private bool CanExportPortable => _export is not null && (CurrentConversation is not null || HasSelectedConversations());

    [RelayCommand(CanExecute = nameof(CanExportPortable))]
    private Task ExportPortable() => ExportAsync(MessengerExportPackage.PortableFolder);

    [RelayCommand(CanExecute = nameof(CanExportPortable))]
    private Task ExportZip() => ExportAsync(MessengerExportPackage.Zip);

    [RelayCommand(CanExecute = nameof(CanExportSingleHtml))]
    private Task ExportSingleHtml() => ExportAsync(MessengerExportPackage.SingleFileHtml);

    /// <summary>
    /// A single HTML file is only offered for the open conversation.
    /// </summary>
    private bool CanExportSingleHtml => _export is not null && CurrentConversation is not null;

    [RelayCommand(CanExecute = nameof(CanExportPdf))]
    private Task ExportPdf() => ExportAsync(MessengerExportPackage.Pdf);

    [RelayCommand(CanExecute = nameof(CanExportPdf))]
    private Task ExportSpreadsheet() => ExportAsync(MessengerExportPackage.Spreadsheet);

    private bool CanExportPdf => _export is not null && (CurrentConversation is not null || HasSelectedConversations());

    private async Task ExportAsync(MessengerExportPackage package)
    {
        if (_export is null)
        {
            return;
        }

        // With a conversation open, only it is exported, with the message selection when one
        // applies to it.
        if (CurrentConversation is not null)
        {
            await _export([CurrentConversation.Conversation], EventSelectionForExport(), package).ConfigureAwait(true);
            return;
        }

        // From the list, the snapshot taken now is exported, even if the selection changes while
        // the list is read.
        var selection = _selection.Snapshot();
        IReadOnlyList<ConversationSummary> conversations;
        try
        {
            conversations = await ResolveSelectedConversationsAsync(selection, _lifetimeToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Gathering the selected {App} conversations failed.", Profile.App);
            ConversationErrorText = ex is MessengerContentUnavailableException
                ? ex.Message
                : "Valdetec couldn't read " + AppTitle + "'s conversation list from this backup, so nothing was exported.";
            return;
        }

        await _export(conversations, selection, package).ConfigureAwait(true);
    }

    /// <summary>
    /// With every page loaded, the selected visible rows are enough. Otherwise the whole list is
    /// read again from the start in pages of 50, keeping selected items that pass the current
    /// scope, filter and search. Example: a select-all with 120 conversations and 50 loaded reads
    /// three pages.
    /// </summary>
    private async Task<IReadOnlyList<ConversationSummary>> ResolveSelectedConversationsAsync(MessengerSelectionSnapshot selection, CancellationToken cancellationToken)
    {
        var signature = ConversationSelectionSignature();
        if (_conversationCursor is null)
        {
            return [.. Conversations
                .Where(row => selection.Contains(ConversationKey(row), signature))
                .Select(row => row.Conversation)];
        }

        var term = SearchTerm.Trim();
        var parentNodeId = CurrentNode?.Node.Id ?? "inbox";
        var resolved = new List<ConversationSummary>();
        MessengerCursor? cursor = null;
        do
        {
            var before = cursor;
            var page = await Task.Run(
                () => _source.Adapter.ListConversationsAsync(parentNodeId, before, ConversationPageSize, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            foreach (var item in page.Items)
            {
                // Keys are built the same way as ConversationKey, so selected ids match those
                // taken from loaded rows.
                if (!selection.Contains(new MessengerSelectionKey(Profile.App, MessengerSelectionKind.Conversation, item.Id), signature))
                {
                    continue;
                }

                // A temporary row lets the same filter logic judge the item; it is disposed at the
                // end of each pass.
                using var row = new MessengerConversationRowViewModel(item, this);
                if (MatchesCurrentFilter(row, term))
                {
                    resolved.Add(item);
                }
            }

            cursor = page.Next;
        }
        while (cursor is not null);

        return resolved;
    }

    [RelayCommand]
    private void ToggleSelection()
    {
        // Leaving selection mode keeps the selected keys; ClearSelection removes them.
        IsSelectionMode = !IsSelectionMode;
    }

    [RelayCommand]
    public void ClearSelection()
    {
        // Drops both anchors, then re-marks the rows and refreshes the summary and export
        // commands.
        _selection.Clear();
        _conversationSelectionAnchor = null;
        _eventSelectionAnchor = null;
        RefreshVisibleSelection();
    }

    [RelayCommand]
    public void SelectAllCurrentFilter()
    {
        IsSelectionMode = true;
        // The count is given only when every page is loaded; null marks a select-all whose size is
        // not yet known.
        if (ShowConversationList)
        {
            _selection.SelectAllMatching(
                ConversationSelectionSignature(),
                _conversationCursor is null ? Conversations.Count : null);
        }
        else if (CurrentConversation is not null)
        {
            // On the timeline, the signature ties the select-all to this conversation's events.
            _selection.SelectAllMatching(
                string.Join('|', Profile.App, "events", CurrentConversation.Id),
                _timelineCursor is null ? Events.Count : null);
        }

        RefreshVisibleSelection();
    }

    /// <summary>
    /// A range adds every visible row between the anchor and this row and leaves the anchor in
    /// place, so repeated ranges grow from the same start; if either end is not visible, only this
    /// row is added. Additive toggles the row and moves the anchor; a plain select keeps only this
    /// row and drops the event anchor.
    /// </summary>
    public void SelectConversation(MessengerConversationRowViewModel conversation, bool additive, bool range)
    {
        ArgumentNullException.ThrowIfNull(conversation);
        IsSelectionMode = true;
        var key = ConversationKey(conversation);
        if (range && _conversationSelectionAnchor is { } anchor)
        {
            // Example: anchor at 7 and a click at 3 swaps to 3..7 and adds 5 rows.
            var start = Conversations.ToList().FindIndex(row => row.Id == anchor);
            var end = Conversations.IndexOf(conversation);
            if (start >= 0 && end >= 0)
            {
                if (start > end)
                {
                    (start, end) = (end, start);
                }

                _selection.AddRange(Conversations.Skip(start).Take(end - start + 1).Select(ConversationKey));
            }
            else
            {
                _selection.Add(key);
            }
        }
        else if (additive)
        {
            _selection.Toggle(key);
            _conversationSelectionAnchor = conversation.Id;
        }
        else
        {
            _selection.SelectOnly(key);
            _conversationSelectionAnchor = conversation.Id;
            _eventSelectionAnchor = null;
        }

        RefreshVisibleSelection();
    }

    /// <summary>
    /// Works like SelectConversation on the timeline; the anchor is the key id, the conversation id
    /// and event id joined by "/".
    /// </summary>
    public void SelectEvent(MessengerEventViewModel item, bool additive, bool range)
    {
        ArgumentNullException.ThrowIfNull(item);
        IsSelectionMode = true;
        var key = EventKey(item);
        if (range && _eventSelectionAnchor is { } anchor)
        {
            // Compared against the key id, since the anchor holds the combined id.
            var start = Events.ToList().FindIndex(row => EventKey(row).Id == anchor);
            var end = Events.IndexOf(item);
            if (start >= 0 && end >= 0)
            {
                if (start > end)
                {
                    (start, end) = (end, start);
                }

                _selection.AddRange(Events.Skip(start).Take(end - start + 1).Select(EventKey));
            }
            else
            {
                _selection.Add(key);
            }
        }
        else if (additive)
        {
            _selection.Toggle(key);
            _eventSelectionAnchor = key.Id;
        }
        else
        {
            _selection.SelectOnly(key);
            _eventSelectionAnchor = key.Id;
            _conversationSelectionAnchor = null;
        }

        RefreshVisibleSelection();
    }

    /// <summary>
    /// Rebuilds the visible list from the backing list, trims the selection to it, then marks the
    /// rows and refreshes the empty-list text.
    /// </summary>
    private void RebuildConversationFilter()
    {
        var term = SearchTerm.Trim();
        Conversations.Clear();
        Conversations.AddRange(_allConversations.Where(conversation => MatchesCurrentFilter(conversation, term)));
        if (KeepConversationSelectionToVisibleRows())
        {
            NotifySelectionChanged();
        }

        RefreshConversationSelection();
        NotifyEmptyList();
    }

    /// <summary>
    /// Returns whether the selection changed. A select-all made for a different conversation query
    /// is cleared; one made for this query or for a timeline is kept. With explicit keys, this
    /// app's conversation keys that are no longer visible are removed, and event keys stay.
    /// </summary>
    private bool KeepConversationSelectionToVisibleRows()
    {
        if (_selection.IsEmpty)
        {
            return false;
        }

        var snapshot = _selection.Snapshot();
        if (snapshot.SelectsAllMatching)
        {
            var stale = (snapshot.QuerySignature?.Contains("|conversations|", StringComparison.Ordinal) ?? false)
                && !string.Equals(snapshot.QuerySignature, ConversationSelectionSignature(), StringComparison.Ordinal);
            if (stale)
            {
                _selection.Clear();
                _conversationSelectionAnchor = null;
            }

            return stale;
        }

        var visible = Conversations.Select(row => row.Id).ToHashSet(StringComparer.Ordinal);
        return _selection.RemoveWhere(key =>
            key.Kind == MessengerSelectionKind.Conversation && key.App == Profile.App && !visible.Contains(key.Id)) > 0;
    }

    /// <summary>
    /// All three tests must pass; an empty term matches everything.
    /// </summary>
    private bool MatchesCurrentFilter(MessengerConversationRowViewModel row, string term) =>
        MatchesConversationScope(row) && MatchesInboxFilter(row.Conversation) && (term.Length == 0 || row.Matches(term));

    private void SetConversationCursor(MessengerCursor? cursor)
    {
        _conversationCursor = cursor;
        OnPropertyChanged(nameof(HasMoreConversations));
        // Load-more re-checks whether a cursor is left.
        LoadMoreConversationsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// "All" or any title not listed lets every conversation through.
    /// </summary>
    private bool MatchesInboxFilter(ConversationSummary conversation) =>
        InboxFilters.FirstOrDefault(filter => filter.IsActive)?.Title switch
        {
            "Unread" => conversation.UnreadCount > 0,
            "Groups" or "Rooms" or "Bands" => MessengerConversationClassifier.IsGroupChat(conversation),
            "Channels" => conversation.Kind == MessengerConversationKind.Channel,
            "Pinned" => conversation.IsPinned,
            "Muted" => conversation.IsMuted,
            "Archived" => conversation.IsArchived,
            _ => true
        };

    /// <summary>
    /// A scope title other than Chats or Channels, such as "Everything", lets every row through.
    /// </summary>
    private bool MatchesConversationScope(MessengerConversationRowViewModel conversation) =>
        ConversationScopes.FirstOrDefault(scope => scope.IsActive)?.Title switch
        {
            "Chats" => conversation.IsChat,
            "Channels" => conversation.IsChannel,
            _ => true
        };

    /// <summary>
    /// The first title becomes the active scope; apps with a single entry get no scope selector.
    /// </summary>
    internal static IReadOnlyList<string> ConversationScopeTitles(MessengerAppId app) => app switch
    {
        MessengerAppId.Telegram or MessengerAppId.WhatsApp => ["Chats", "Channels", "Everything"],
        MessengerAppId.Discord => ["Channels", "Everything"],
        MessengerAppId.Line => ["Chats", "Everything"],
        _ => ["Everything"]
    };

    /// <summary>
    /// Conversation keys carry the app, so a selection cannot match another app's rows with the
    /// same id.
    /// </summary>
    private MessengerSelectionKey ConversationKey(MessengerConversationRowViewModel row) =>
        new(Profile.App, MessengerSelectionKind.Conversation, row.Id);

    /// <summary>
    /// The event id is prefixed with its conversation id, so events in different conversations
    /// cannot collide and export can find them by that prefix.
    /// </summary>
    private MessengerSelectionKey EventKey(MessengerEventViewModel row) =>
        new(Profile.App, MessengerSelectionKind.Event, row.Item.ConversationId + "/" + row.Item.Id);

    /// <summary>
    /// Marks both lists and refreshes the summary and export commands.
    /// </summary>
    private void RefreshVisibleSelection()
    {
        RefreshConversationSelection();
        var signature = EventSelectionSignature();
        foreach (var item in Events)
        {
            item.IsSelected = _selection.Contains(EventKey(item), signature);
        }

        NotifySelectionChanged();
    }

    private void ApplyEventSelection(IReadOnlyList<MessengerEventViewModel> rows)
    {
        // Rows start unselected, so an empty set needs no work.
        if (_selection.IsEmpty)
        {
            return;
        }

        var signature = EventSelectionSignature();
        foreach (var item in rows)
        {
            item.IsSelected = _selection.Contains(EventKey(item), signature);
        }
    }

    private void NotifySelectionChanged()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(SelectionSummary));
        OnPropertyChanged(nameof(Selection));
        ExportPortableCommand.NotifyCanExecuteChanged();
        ExportZipCommand.NotifyCanExecuteChanged();
        ExportSingleHtmlCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
        ExportSpreadsheetCommand.NotifyCanExecuteChanged();
    }

    private void RefreshConversationSelection()
    {
        var signature = ConversationSelectionSignature();
        foreach (var row in Conversations)
        {
            row.IsSelected = _selection.Contains(ConversationKey(row), signature);
        }
    }

    /// <summary>
    /// Example: scope Chats, filter Unread and search " bob " give
    /// "&lt;app&gt;|conversations|Chats|Unread|bob"; changing any of these makes an earlier
    /// select-all stale.
    /// </summary>
    private string ConversationSelectionSignature() => string.Join(
        '|',
        Profile.App,
        "conversations",
        ConversationScopes.FirstOrDefault(scope => scope.IsActive)?.Title ?? "Everything",
        InboxFilters.FirstOrDefault(filter => filter.IsActive)?.Title ?? "All",
        SearchTerm.Trim());

    /// <summary>
    /// Null at the list, so no event key matches a select-all there.
    /// </summary>
    private string? EventSelectionSignature() => CurrentConversation is null
        ? null
        : string.Join('|', Profile.App, "events", CurrentConversation.Id);

    /// <summary>
    /// Returns the snapshot only when it concerns this conversation's messages: a select-all made
    /// under this conversation's signature, or an included event key with this conversation's
    /// prefix. Otherwise it returns null, and the whole conversation is exported.
    /// </summary>
    private MessengerSelectionSnapshot? EventSelectionForExport()
    {
        if (CurrentConversation is null || _selection.IsEmpty)
        {
            return null;
        }

        var snapshot = _selection.Snapshot();
        var prefix = CurrentConversation.Id + "/";
        var coversConversation = snapshot.SelectsAllMatching
            ? string.Equals(snapshot.QuerySignature, EventSelectionSignature(), StringComparison.Ordinal)
            : snapshot.Included.Any(key => key.App == Profile.App
                && key.Kind == MessengerSelectionKind.Event
                && key.Id.StartsWith(prefix, StringComparison.Ordinal));
        return coversConversation ? snapshot : null;
    }

    /// <summary>
    /// True for a select-all made under the current list query, or for any included conversation
    /// key of this app.
    /// </summary>
    private bool HasSelectedConversations()
    {
        if (_selection.IsEmpty)
        {
            return false;
        }

        var snapshot = _selection.Snapshot();
        return snapshot.SelectsAllMatching
            ? string.Equals(snapshot.QuerySignature, ConversationSelectionSignature(), StringComparison.Ordinal)
            : snapshot.Included.Any(key => key.App == Profile.App && key.Kind == MessengerSelectionKind.Conversation);
    }

    /// <summary>
    /// Resolves Original to the recovered theme when there is one, builds every brush from the
    /// resolved look with text checked for contrast against what it sits on, clears the colour
    /// caches that depend on the old colours, re-themes the loaded rows and raises a change for
    /// each brush.
    /// </summary>
    private void ApplyTheme()
    {
        var theme = SelectedTheme == ExperienceTheme.Original && _source.RecoveredTheme is { } recovered
            ? recovered
            : SelectedTheme;
        var look = MessengerLooks.Resolve(Profile, theme);
        var surface = Color.Parse(look.Surface);
        var wallpaper = Color.Parse(look.Wallpaper);
        // Lightness of the window surface, which picks the primary ink and the overlay tints
        // below.
        var light = IsLight(surface);
        IsLightSurface = light;
        SurfaceBrush = new SolidColorBrush(surface);
        TimelineBrush = new SolidColorBrush(wallpaper);
        var primary = Color.Parse(light ? "#111111" : "#F5F5F7");
        var accent = Color.Parse(Profile.AccentColor);
        PrimaryTextBrush = new SolidColorBrush(primary);
        SecondaryTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(SecondaryText(light), surface));
        AccentBrush = new SolidColorBrush(accent);
        AccentTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(accent, surface));
        AccentForegroundBrush = MessengerColorContrast.ForegroundOn(Profile.AccentColor);
        // Each bubble and its text are adjusted as a pair until they read against each other.
        var (incomingBubble, incomingText) = MessengerColorContrast.ReadablePair(Color.Parse(look.IncomingBubble), Color.Parse(look.IncomingText));
        var (outgoingBubble, outgoingText) = MessengerColorContrast.ReadablePair(Color.Parse(look.OutgoingBubble), Color.Parse(look.OutgoingText));
        IncomingBubbleBrush = new SolidColorBrush(incomingBubble);
        OutgoingBubbleBrush = new SolidColorBrush(outgoingBubble);
        IncomingTextBrush = new SolidColorBrush(incomingText);
        OutgoingTextBrush = new SolidColorBrush(outgoingText);
        TimelineSecondaryTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(SecondaryText(IsLight(wallpaper)), wallpaper));
        TimelineAccentTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(accent, wallpaper));
        IncomingSecondaryTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(SecondaryText(IsLight(incomingBubble)), incomingBubble));
        // The accent is checked against the incoming bubble with its quote tint laid over it, and
        // against the bare bubble.
        IncomingAccentTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(
            accent,
            MessengerColorContrast.Mix(incomingBubble, incomingText, QuoteTint(incomingText, incomingBubble)),
            incomingBubble));
        // The chip uses the incoming bubble when it stands apart from the surface by a ratio of at
        // least 1.1; otherwise the surface is mixed towards the primary ink, by 0.1 on a light
        // surface and 0.16 on a dark one.
        var chip = MessengerColorContrast.Contrast(incomingBubble, surface) >= 1.1
            ? incomingBubble
            : MessengerColorContrast.Mix(surface, primary, light ? 0.1 : 0.16);
        ChipBrush = new SolidColorBrush(chip);
        ChipSecondaryTextBrush = new SolidColorBrush(MessengerColorContrast.ReadableOn(SecondaryText(light), chip));
        // The cached fades were worked out against the old colours, so they are dropped.
        _fadedBrushes.Clear();
        _bubbleFades.Clear();
        // SenderNameBrush takes the same lock, so it sees the cleared cache and the new colours
        // together.
        lock (_senderBrushes)
        {
            _senderBrushes.Clear();
            _senderNameOn = (wallpaper, incomingBubble);
        }

        // Rows re-read their brushes from this view model.
        foreach (var item in Events)
        {
            item.ApplyTheme(this);
        }

        // Translucent black over a light surface and translucent white over a dark one.
        ScrollThumbBrush = new SolidColorBrush(light ? Color.FromArgb(112, 0, 0, 0) : Color.FromArgb(112, 255, 255, 255));
        SelectedRowBrush = new SolidColorBrush(light ? Color.FromArgb(20, 0, 0, 0) : Color.FromArgb(31, 255, 255, 255));
        DividerBrush = new SolidColorBrush(light ? Color.FromArgb(31, 0, 0, 0) : Color.FromArgb(38, 255, 255, 255));
        OnPropertyChanged(nameof(SelectedRowBrush));
        OnPropertyChanged(nameof(DividerBrush));
        OnPropertyChanged(nameof(SurfaceBrush));
        OnPropertyChanged(nameof(IsLightSurface));
        OnPropertyChanged(nameof(ScrollThumbBrush));
        OnPropertyChanged(nameof(PrimaryTextBrush));
        OnPropertyChanged(nameof(SecondaryTextBrush));
        OnPropertyChanged(nameof(AccentBrush));
        OnPropertyChanged(nameof(AccentTextBrush));
        OnPropertyChanged(nameof(AccentForegroundBrush));
        OnPropertyChanged(nameof(IncomingBubbleBrush));
        OnPropertyChanged(nameof(OutgoingBubbleBrush));
        OnPropertyChanged(nameof(IncomingTextBrush));
        OnPropertyChanged(nameof(OutgoingTextBrush));
        OnPropertyChanged(nameof(TimelineBrush));
        OnPropertyChanged(nameof(TimelineSecondaryTextBrush));
        OnPropertyChanged(nameof(TimelineAccentTextBrush));
        OnPropertyChanged(nameof(IncomingSecondaryTextBrush));
        OnPropertyChanged(nameof(IncomingAccentTextBrush));
        OnPropertyChanged(nameof(ChipBrush));
        OnPropertyChanged(nameof(ChipSecondaryTextBrush));
    }

    /// <summary>
    /// Brushes that are not solid come back unchanged; solid ones are cached by colour and opacity.
    /// </summary>
    internal IBrush Faded(IBrush brush, double opacity)
    {
        if (brush is not ISolidColorBrush solid)
        {
            return brush;
        }

        var key = (solid.Color, opacity);
        if (!_fadedBrushes.TryGetValue(key, out var faded))
        {
            faded = new ImmutableSolidColorBrush(solid.Color, opacity);
            _fadedBrushes[key] = faded;
        }

        return faded;
    }

    /// <summary>
    /// The opacity is adjusted for readability on the bubble with its quote tint laid over it, and
    /// the result is cached by text colour, bubble colour and the opacity asked for; if either
    /// brush is not solid it falls back to a plain fade.
    /// </summary>
    internal IBrush FadedOn(IBrush text, IBrush bubble, double opacity)
    {
        if (text is not ISolidColorBrush ink || bubble is not ISolidColorBrush fill)
        {
            return Faded(text, opacity);
        }

        var key = (ink.Color, fill.Color, opacity);
        if (!_bubbleFades.TryGetValue(key, out var faded))
        {
            var background = MessengerColorContrast.Mix(fill.Color, ink.Color, QuoteTint(ink.Color, fill.Color));
            faded = Faded(text, MessengerColorContrast.ReadableOpacity(ink.Color, background, opacity));
            _bubbleFades[key] = faded;
        }

        return faded;
    }

    /// <summary>
    /// The quote background is the text colour faded to the bubble's quote tint; when either brush
    /// is not solid the first tint, 0.10, is used.
    /// </summary>
    internal IBrush QuoteFill(IBrush text, IBrush bubble)
    {
        if (text is not ISolidColorBrush ink || bubble is not ISolidColorBrush fill)
        {
            return Faded(text, QuoteTints[0]);
        }

        // A negative opacity keeps the quote fill apart from the faded text in the same cache.
        var key = (ink.Color, fill.Color, -1d);
        if (!_bubbleFades.TryGetValue(key, out var quote))
        {
            quote = Faded(text, QuoteTint(ink.Color, fill.Color));
            _bubbleFades[key] = quote;
        }

        return quote;
    }

    /// <summary>
    /// One brush per colour string, made readable on both the wallpaper and the incoming bubble; an
    /// unparsable string throws from Color.Parse and nothing is cached.
    /// </summary>
    internal IBrush SenderNameBrush(string colour)
    {
        lock (_senderBrushes)
        {
            if (!_senderBrushes.TryGetValue(colour, out var brush))
            {
                brush = new ImmutableSolidColorBrush(
                    MessengerColorContrast.ReadableOn(Color.Parse(colour), _senderNameOn.Surface, _senderNameOn.Incoming),
                    1d);
                _senderBrushes[colour] = brush;
            }

            return brush;
        }
    }

    /// <summary>
    /// Tries 0.10, 0.07, 0.04 and 0.02 in turn and returns the first that keeps the text at a
    /// contrast ratio of at least 4.5 on the bubble mixed with the text by that amount; if none
    /// does, 0 means no tint.
    /// </summary>
    private static double QuoteTint(Color text, Color bubble)
    {
        foreach (var tint in QuoteTints)
        {
            if (MessengerColorContrast.Contrast(text, MessengerColorContrast.Mix(bubble, text, tint)) >= 4.5)
            {
                return tint;
            }
        }

        return 0;
    }

    private static Color SecondaryText(bool onLight) => Color.Parse(onLight ? "#6E6E73" : "#9A9AA1");

    /// <summary>
    /// Weighted brightness against a threshold of 150: white gives 255 and counts as light, mid
    /// grey 128 and pure green 149 count as dark.
    /// </summary>
    private static bool IsLight(Color color) => (color.R * 299 + color.G * 587 + color.B * 114) / 1000 >= 150;

    /// <summary>
    /// Dark without an application or when called off the UI thread; otherwise the actual variant,
    /// falling back to the requested one, and anything but Light counts as Dark.
    /// </summary>
    private static ExperienceTheme CurrentValdetecTheme()
    {
        var application = Application.Current;
        if (application is null || !Dispatcher.UIThread.CheckAccess())
        {
            return ExperienceTheme.Dark;
        }

        return (application.ActualThemeVariant ?? application.RequestedThemeVariant) == ThemeVariant.Light
            ? ExperienceTheme.Light
            : ExperienceTheme.Dark;
    }

    // Turns events into rows, folding a reaction into the message it reacts to where that message is known.
    internal List<MessengerEventViewModel> CreateRows(IEnumerable<TimelineEvent> chronological)
    {
        // Rows are indexed only within this batch; rows already on the timeline are found through
        // _eventsById.
        var rows = new List<MessengerEventViewModel>();
        var byId = new Dictionary<string, MessengerEventViewModel>(StringComparer.Ordinal);
        foreach (var item in chronological)
        {
            var row = new MessengerEventViewModel(item, this);
            // A reaction whose target is earlier in the batch or already loaded is added to that
            // row, and its own row is disposed; a reaction whose target is unknown stays as a row
            // of its own.
            if (row.IsReaction
                && item.RelatedEventId is { } related
                && (byId.TryGetValue(related, out var target) || _eventsById.TryGetValue(related, out target)))
            {
                target.AddReaction(row);
                row.Dispose();
                continue;
            }

            // Only rows that stay are indexed, so later reactions in the batch can find them.
            byId[item.Id] = row;
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// Keeps the event index, the pending quotes and the grouping in step with the timeline,
    /// regrouping only around the rows that changed.
    /// </summary>
    private void OnEventsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            // On a reset the index and the pending quotes are rebuilt from whatever rows remain,
            // and everything is regrouped.
            case NotifyCollectionChangedAction.Reset:
                _eventsById.Clear();
                _pendingQuotes.Clear();
                foreach (var row in Events)
                {
                    Register(row);
                }

                RegroupRange(0, Events.Count);
                return;
            case NotifyCollectionChangedAction.Remove when e.OldItems is not null:
                foreach (var row in e.OldItems.OfType<MessengerEventViewModel>())
                {
                    // The index entry goes only if it still points at this row, so a later row
                    // with the same id keeps its entry.
                    if (_eventsById.TryGetValue(row.Item.Id, out var current) && ReferenceEquals(current, row))
                    {
                        _eventsById.Remove(row.Item.Id);
                    }
                }

                // The rows on both sides of the removal get new neighbours and are regrouped.
                RegroupRange(Math.Max(0, e.OldStartingIndex - 1), 2);
                return;
            case NotifyCollectionChangedAction.Add when e.NewItems is not null:
                var added = e.NewItems.OfType<MessengerEventViewModel>().ToList();
                foreach (var row in added)
                {
                    Register(row);
                }

                // A missing start index is taken as an append at the end. Example: 60 rows added
                // at 0 regroup indexes 0 to 61, which covers the old first row, now at 60.
                var start = e.NewStartingIndex < 0 ? Events.Count - added.Count : e.NewStartingIndex;
                RegroupRange(Math.Max(0, start - 1), added.Count + 2);
                return;
        }

        // Other actions, such as a replace or a move, regroup the whole timeline.
        RegroupRange(0, Events.Count);
    }

    /// <summary>
    /// A row with an id that is already indexed replaces the earlier entry.
    /// </summary>
    private void Register(MessengerEventViewModel row)
    {
        _eventsById[row.Item.Id] = row;
        // A reply either resolves its quote now or waits under the quoted id until that message
        // arrives.
        if (row.ReplyTargetId is { } target)
        {
            if (_eventsById.TryGetValue(target, out var quoted))
            {
                row.ResolveQuote(quoted);
            }
            else
            {
                if (!_pendingQuotes.TryGetValue(target, out var waiting))
                {
                    waiting = [];
                    _pendingQuotes[target] = waiting;
                }

                waiting.Add(row);
            }
        }

        // Resolves every reply that was waiting for this message, then forgets them.
        if (_pendingQuotes.Remove(row.Item.Id, out var replies))
        {
            foreach (var reply in replies)
            {
                reply.ResolveQuote(row);
            }
        }
    }

    private void RegroupRange(int start, int count)
    {
        // Start and end are clamped to the timeline, so callers may pass ranges that run past
        // either edge.
        var end = Math.Min(Events.Count, start + count);
        for (var index = Math.Max(0, start); index < end; index++)
        {
            Events[index].ApplyGrouping(
                index > 0 ? Events[index - 1] : null,
                index + 1 < Events.Count ? Events[index + 1] : null);
        }
    }

    private void ClearEvents()
    {
        // The viewer may be showing an attachment from these rows, so it is closed before they are
        // disposed.
        ImageViewer.CloseCommand.Execute(null);
        foreach (var item in Events)
        {
            item.Dispose();
        }

        // The collection event that follows empties the index and the pending quotes.
        Events.Clear();
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(TimelineLoadingText));
        OnPropertyChanged(nameof(ShowEmptyTimeline));
    }

    private void ClearConversations()
    {
        foreach (var row in _allConversations)
        {
            row.Dispose();
        }

        _allConversations.Clear();
    }

    /// <summary>
    /// Marks the view disposed, removes the theme handlers, then cancels the lifetime, timeline and
    /// media reads before disposing the viewer and rows; the cancellation sources are disposed
    /// last, after everything that might still use them.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _source.RecoveredThemeChanged -= OnRecoveredThemeChanged;
        if (_followedApplication is { } application)
        {
            application.ActualThemeVariantChanged -= OnValdetecThemeChanged;
            _followedApplication = null;
        }

        _lifetimeCancellation.Cancel();
        CancelTimelineLoad();
        _mediaDisposed = true;
        _mediaCancellation.Cancel();
        ImageViewer.Dispose();
        ClearEvents();
        ClearConversations();
        Conversations.Clear();
        _mediaCancellation.Dispose();
        _lifetimeCancellation.Dispose();
    }

    /// <summary>
    /// Runs after every assignment, including back to null.
    /// </summary>
    partial void OnCurrentConversationChanged(MessengerConversationRowViewModel? oldValue, MessengerConversationRowViewModel? newValue)
    {
        if (oldValue is not null)
        {
            oldValue.IsCurrent = false;
        }

        if (newValue is not null)
        {
            newValue.IsCurrent = true;
        }

        // Matches survive only while their own conversation stays open.
        ForgetMatchesUnless(newValue?.Id);
        ExportPortableCommand.NotifyCanExecuteChanged();
        ExportZipCommand.NotifyCanExecuteChanged();
        ExportSingleHtmlCommand.NotifyCanExecuteChanged();
        ExportPdfCommand.NotifyCanExecuteChanged();
        ExportSpreadsheetCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Each keystroke refilters the rows already loaded; no new page is read here.
    /// </summary>
    partial void OnSearchTermChanged(string value)
    {
        RebuildConversationFilter();
    }

    /// <summary>
    /// Changes made while constructing, or with the automatic flag set, do not count as the user's
    /// choice; every change re-applies the theme.
    /// </summary>
    partial void OnSelectedThemeChanged(ExperienceTheme value)
    {
        OnPropertyChanged(nameof(SelectedThemeChoice));
        if (_themeInitialized && !_applyingAutomaticTheme)
        {
            _themeChosenByUser = true;
        }

        ApplyTheme();
    }

    /// <summary>
    /// The empty-list text is hidden while a page loads, so it is re-read when loading starts or
    /// stops.
    /// </summary>
    partial void OnIsConversationPageLoadingChanged(bool value)
    {
        NotifyEmptyList();
    }

    partial void OnIsInitializingChanged(bool value)
    {
        NotifyEmptyList();
    }
}
