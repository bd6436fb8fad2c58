using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Library;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Messaging;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Conversations on the left, the open conversation on the right.</summary>
public sealed partial class MessagesPageViewModel : SessionPageViewModel, IDisposable, IAsyncDisposable
{
    /// <summary>The largest recording read into memory for playback.</summary>
    private const long MaxPlaybackBytes = 64L * 1024 * 1024;

    /// <summary>The largest image file decoded for the viewer.</summary>
    private const int MaxPreviewBytes = 32 * 1024 * 1024;

    /// <summary>The longest edge, in pixels, an expanded image is decoded to.</summary>
    private const int PreviewPixelLimit = 2048;

    private const int MessageSearchLimit = 25;

    private const int RecentlyDeletedListLimit = 5000;

    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(75);

    private readonly BackupSession _session;

    private readonly SessionNavItemViewModel _navItem;

    private readonly SessionServices? _services;

    private readonly ThumbnailLoader? _thumbnails;

    private readonly Func<IReadOnlyList<BackupEntry>, Task>? _extract;

    private IMessagesProvider? _provider;

    private IContactsProvider? _contacts;

    private HandleResolver? _names;

    private readonly Dictionary<long, TranscriptViewModel> _transcripts = new();

    private IReadOnlyList<ConversationRowViewModel> _all = Array.Empty<ConversationRowViewModel>();

    /// <summary>The image viewer’s cancellation lives with the page, not the overlay, so a view change that disposes the overlay still stops an in-flight preview decode.</summary>
    private readonly CancellationTokenSource _imageLifetime = new();

    /// <summary>Completed previews are checked on the next load instead of retaining overlapping image loads indefinitely.</summary>
    private readonly List<Task> _imageLoads = [];

    /// <summary>A jump that still needs to scroll its transcript, taken by that transcript the moment it appears.</summary>
    private Func<TranscriptViewModel, Task>? _pendingJump;

    /// <summary>The in-flight catalogue search, replaced by the next keystroke.</summary>
    private CancellationTokenSource? _searchCancellation;

    private int _searchGeneration;

    private bool _disposed;

    /// <summary>The attachment whose preview is open, remembered so the viewer’s Save reaches that same attachment after the transcript has scrolled on.</summary>
    private MessageAttachment? _expandedAttachment;

    /// <summary>Whether the open preview’s attachment belongs to one of the person’s own messages in the list being shown.</summary>
    private bool _expandedFromOwner;

    public MessagesPageViewModel(BackupSession session, SessionNavItemViewModel navItem, SessionServices? services, ThumbnailLoader? thumbnails = null, Func<IReadOnlyList<BackupEntry>, Task>? extract = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(navItem);
        _session = session;
        _navItem = navItem;
        _services = services;
        _thumbnails = thumbnails;
        _extract = extract;
        // Every change of range is routed through OnDateFilterChanged, which refilters the list,
        // the transcripts and the search.
        DateFilter = new DateFilterViewModel(OnDateFilterChanged, null);
        RecentlyDeleted = new RecentlyDeletedViewModel(DateFilter);
        Paper = PdfPaperChoiceViewModel.For(services?.Settings);
        // The viewer offers Save only when the page was given a way to extract files.
        ImageViewer = new MessengerImageViewerViewModel(LoadExpandedImageAsync, extract is null ? null : new Func<MessageAttachmentContent, Task>(SaveExpandedImageAsync), _imageLifetime.Token);
    }

    /// <summary>The page’s one recording player, created on first use.</summary>
    internal MessageAudioPlayback AudioPlayback => _audioPlayback ??= new MessageAudioPlayback(ReadRecordingAsync, CreateAudioPlayer);

    /// <summary>Reads a recording’s attachment copy into memory for playback, off the UI thread, refusing files too large to hold.</summary>
    private Task<byte[]?> ReadRecordingAsync(MessageAttachment attachment, CancellationToken cancellationToken) => Task.Run<byte[]?>(async () =>
    {
        // An attachment without a domain and a path has no file in the backup, so there is nothing
        // to play.
        if (attachment.Domain is not { } domain || attachment.RelativePath is not { } relativePath)
        {
            return null;
        }

        // The catalogue size is checked before anything is opened, so a recording over 64 MiB is
        // never read.
        var entry = await _session.Catalog.FindAsync(domain, relativePath, cancellationToken).ConfigureAwait(false);
        if (entry is null || entry.Size > MaxPlaybackBytes)
        {
            return null;
        }

        await using var source = await _session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }, cancellationToken);

    private MessageAudioPlayback? _audioPlayback;

    /// <summary>Creates one platform clip player, supplied by whoever builds the page.</summary>
    internal Func<IAudioClipPlayer> CreateAudioPlayer { get; init; }

    public AvaloniaList<ConversationRowViewModel> Conversations { get; } = new();

    /// <summary>All matches in message text, kept apart from the conversation list.</summary>
    public AvaloniaList<MessageHitRowViewModel> Hits { get; } = new();

    /// <summary>All matches in the open conversation’s messages. Arrow keys move along this list; it is searched by the database on demand rather than held for every message in a busy conversation, and is capped far above the number anyone reads.</summary>
    private IReadOnlyList<MessageMatch> _matches = Array.Empty<MessageMatch>();

    private string _matchTerm = string.Empty;

    /// <summary>The match the open conversation is showing, so arrow keys continue from it rather than guessing from a scroll position.</summary>
    private int _matchIndex = -1;

    /// <summary>The search for the open conversation’s other matches, finished or still running.</summary>
    internal Task MatchesLoading { get; private set; } = Task.CompletedTask;

    /// <summary>The paper size PDF exports use.</summary>
    public PdfPaperChoiceViewModel Paper { get; }

    /// <summary>Exports honor the Date button unless the conversation’s own ⋯ menu has been opened, after which that one conversation answers only to dates chosen there.</summary>
    [ObservableProperty]
    public partial bool ExportFollowsDates { get; set; } = true;

    /// <summary>The range a transcript export should apply, when it should apply one at all.</summary>
    private ExportDateRange? FilterDates => ExportDateRange.From(DateFilter);

    /// <summary>
    /// True only when the date button holds an actual range; All dates gives no range at all.
    /// </summary>
    public bool HasExportDates => FilterDates is not null;

    public string ExportDatesHeader => FilterDates?.Sentence ?? "All dates";

    /// <summary>The dates a transcript export should apply: the Messages date button’s while it is <see cref="ExportFollowsDates"/>, otherwise none for a conversation whose ⋯ menu was opened – that menu answers only to the dates chosen in it.</summary>
    internal ExportDateRange? ExportDates => ExportFollowsDates ? FilterDates : null;

    public MessengerImageViewerViewModel ImageViewer { get; }

    public DateFilterViewModel DateFilter { get; }

    public RecentlyDeletedViewModel RecentlyDeleted { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasContent))]
    public partial bool ShowRecentlyDeleted { get; set; }

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnavailable))]
    public partial string? Unavailable { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    public partial string? Note { get; set; }

    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSearchStatus))]
    public partial string SearchStatusText { get; set; } = string.Empty;

    public bool HasSearchStatus => SearchStatusText.Length > 0;

    /// <summary>Where the search is in the open conversation, indexed from 1 – empty when it is not there. Lives on this page rather than on a transcript because the arrows outlive any one conversation.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMatchSteps))]
    public partial string MatchPositionText { get; set; } = string.Empty;

    public bool HasMatchSteps => MatchPositionText.Length > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptHtmlCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptCsvCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptJsonCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportTranscriptPdfCommand))]
    public partial ConversationRowViewModel? Selected { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTranscript))]
    public partial TranscriptViewModel? Current { get; set; }

    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    [ObservableProperty]
    public partial bool NothingMatches { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHits))]
    public partial bool ShowHits { get; set; }

    public bool HasHits => ShowHits && Hits.Count > 0;

    public bool HasContent => HasSelection || HasHits || ShowRecentlyDeleted;

    public bool IsUnavailable => Unavailable is not null;

    public bool HasNote => Note is not null;

    public bool HasSelection => Selected is not null;

    public bool HasTranscript => Current is not null;

    /// <summary>The Messages and Recently Deleted sets together, which is what an all-conversations export writes.</summary>
    public bool HasExportableMessages => _all.Count > 0 || RecentlyDeleted.HasAny;

    public static string ReadOnlyNotice => "Valdetec reads a temporary copy of this data and deletes it when you close the backup. Your backup is never changed.";

    /// <summary>Opened from Settings, which must navigate first: the page would otherwise hide the transcript it is about to reveal.</summary>
    internal async Task RevealConversationAsync(long chatRowId)
    {
        // Stays on the UI thread after awaiting, because the rows and the selection are bound to
        // the view.
        await EnsureLoadedAsync().ConfigureAwait(true);
        var row = _all.FirstOrDefault(c => c.ChatRowId == chatRowId);
        if (row is null)
        {
            return;
        }

        if (!Conversations.Contains(row))
        {
            // A row hidden by the search or the date filter is put back at the top of the list, so
            // the selection has a row to point at.
            Conversations.Insert(0, row);
        }

        Selected = row;
    }

    /// <summary>
    /// Every caller shares the first call's task, so the load runs at most once per page, even when
    /// several callers arrive together.
    /// </summary>
    public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

    private Task? _loading;

    private async Task LoadAsync()
    {
        _provider = _session.Categories.Find<IMessagesProvider>();
        if (_provider is null)
        {
            Unavailable = "This build carries no messages reader.";
            return;
        }

        IsLoading = true;
        try
        {
            var presence = await _provider.ProbeAsync(CancellationToken.None).ConfigureAwait(true);
            if (presence.Availability is CategoryAvailability.Locked or CategoryAvailability.Damaged)
            {
                Unavailable = presence.Reason ?? "The messages in this backup cannot be read.";
                return;
            }

            if (presence.Availability == CategoryAvailability.Empty)
            {
                IsEmpty = true;
                CountLine = "No messages";
                return;
            }

            var conversations = await Task.Run(
                () => _provider.ListConversationsAsync(CancellationToken.None)).ConfigureAwait(true);
            var summary = await CatalogTask.Run(
                _provider.SummarizeAsync, CancellationToken.None).ConfigureAwait(true);

            _names = await LoadNamesAsync().ConfigureAwait(true);
            var avatar = _contacts;
            // The contacts provider is captured in a local so the avatar callback keeps the
            // provider found during this load.
            Func<long, CancellationToken, Task<byte[]?>>? avatarBytes = avatar is null
                ? null
                : (id, token) => CatalogTask.Run(cancellation => avatar.GetAvatarAsync(id, cancellation), token);

            ConversationRowViewModel[] rows = [.. conversations.Select(c => new ConversationRowViewModel(c, _names, avatarBytes))];
            _all = rows;

            // This must run after the rows are assigned to the list: the Recently Deleted rows are
            // matched by chat row id against the list built from it.
            await LoadRecentlyDeletedAsync(avatarBytes).ConfigureAwait(true);

            // The selected times are nullable, so Min and Max skip nulls and yield null for an
            // empty list rather than throwing. A conversation with no first time contributes its
            // last time to the lower bound.
            DateFilter.SetDataRange(
                conversations.Min(c => c.FirstMessageTime ?? c.LastMessageTime),
                conversations.Max(c => c.LastMessageTime));
            OnPropertyChanged(nameof(HasExportableMessages));
            ExportAllConversationsHtmlZipCommand.NotifyCanExecuteChanged();
            ExportAllConversationsCsvCommand.NotifyCanExecuteChanged();
            NotifyRecentlyDeletedExports();
            ExportAllConversationsPdfCommand.NotifyCanExecuteChanged();

            Note = summary.Note;
            IsEmpty = _all.Count == 0 && !RecentlyDeleted.HasAny;
            // A backup whose every message was deleted has nothing ordinary to show, so the Recently Deleted messages are the page’s contents rather than a separate action to find among the exports.
            ShowRecentlyDeleted = _all.Count == 0 && RecentlyDeleted.HasAny;
            // Counts come from the summary; the conversation count comes from the list built
            // above.
            CountLine = summary.ItemCount == 0
                ? "No messages"
                : SizeFormat.Count(summary.ItemCount, "message") + " in " + SizeFormat.Count(_all.Count, "conversation");
            _navItem.CountText = SizeFormat.Count(summary.ItemCount);

            RebuildRows();
        }
        catch (BackupException exception)
        {
            Unavailable = exception.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The detail is kept in the log. The page shows only a general message.
            Log.Warning(exception, "The Messages page could not be read.");
            Unavailable = "Valdetec couldn't read this category from this backup. Everything else in the backup is still available.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void RebuildRows()
    {
        var term = SearchTerm.Trim();
        var rows = term.Length == 0
            ? _all.Where(row => HasActivityInDateRange(row.Conversation)).ToList()
            : _all.Where(row => HasActivityInDateRange(row.Conversation) && row.Matches(term)).ToList();

        // The current selection survives only if it is still listed. Otherwise the first row
        // opens, unless Recently Deleted is showing. Selecting any row would switch the pane away
        // from that list, so nothing is selected.
        var keep = Selected is { } selected && rows.Contains(selected) ? selected : null;

        Conversations.Clear();
        Conversations.AddRange(rows);
        Selected = keep ?? (ShowRecentlyDeleted ? null : rows.FirstOrDefault());
        // "Nothing matches" appears only when some conversations exist but all were filtered out,
        // and neither hits nor Recently Deleted occupy the pane.
        NothingMatches = rows.Count == 0 && _all.Count > 0 && !ShowHits && !ShowRecentlyDeleted;
    }

    /// <summary>Schedules the catalogue search behind a short delay, cancelling whichever search the previous keystroke left in flight.</summary>
    private void QueueMessageSearch(string term)
    {
        // The previous source is cancelled before it is disposed, so its search sees the
        // cancellation. The new search runs unawaited; its own catch blocks keep failures from
        // escaping.
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        _searchCancellation = new CancellationTokenSource();
        _ = SearchMessagesAsync(term, _searchCancellation.Token);
    }

    /// <summary>
    /// Asks the catalogue whether any message in the backup contains <paramref name="term"/>; while its message index is incomplete, a second search follows the first.
    /// </summary>
    private async Task SearchMessagesAsync(string term, CancellationToken cancellationToken)
    {
        // Each search takes a generation, so results from an older keystroke are dropped.
        var generation = Interlocked.Increment(ref _searchGeneration);
        term = term.Trim();
        // Terms shorter than two characters never reach the catalogue. Any hits from a longer term
        // are cleared instead.
        if (_provider is null || term.Length < 2)
        {
            Hits.Clear();
            ShowHits = false;
            SearchStatusText = string.Empty;
            OnPropertyChanged(nameof(HasHits));
            OnPropertyChanged(nameof(HasContent));
            return;
        }

        try
        {
            SearchStatusText = SizeFormat.Count(Conversations.Count, "conversation") + " · searching message text…";
            // Each keystroke cancels the previous token, so only a pause of this length lets a
            // search reach the catalogue. A cancelled delay throws and ends in the first catch
            // below.
            await Task.Delay(SearchDebounce, cancellationToken).ConfigureAwait(true);
            var hits = await Task.Run(
                () => _provider.SearchAsync(term, MessageSearchLimit, false, cancellationToken),
                cancellationToken).ConfigureAwait(true);
            // Both the generation and the live search box text must still match this search.
            // Otherwise a slower, older search could overwrite the results of the one typed after
            // it.
            if (generation != _searchGeneration || !string.Equals(term, SearchTerm.Trim(), StringComparison.Ordinal))
            {
                return;
            }

            ApplyMessageHits(hits);

            var status = _provider.SearchStatus;
            if (!status.IsComplete)
            {
                SearchStatusText = $"{SizeFormat.Count(Conversations.Count, "conversation")} · {SizeFormat.Count(hits.Count, "message result")} so far · indexing {SizeFormat.Count(status.IndexedMessages, "message")}";
                // The first results are already on screen while this second, longer search runs,
                // so the list fills in rather than staying blank.
                hits = await Task.Run(
                    () => _provider.SearchAsync(term, MessageSearchLimit, true, cancellationToken),
                    cancellationToken).ConfigureAwait(true);
                if (generation != _searchGeneration || !string.Equals(term, SearchTerm.Trim(), StringComparison.Ordinal))
                {
                    return;
                }

                ApplyMessageHits(hits);
            }

            // The count is of results the catalogue returned, before the date filter trimmed the
            // list.
            SearchStatusText = SizeFormat.Count(Conversations.Count, "conversation") + " · " + SizeFormat.Count(hits.Count, "message result") + DemoData.OlderMessageMatches(term);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Replaced by a newer keystroke.
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
        {
            // Only the latest search may report a failure, and never after disposal, when the
            // lists are no longer shown.
            if (generation == _searchGeneration && !_disposed)
            {
                Hits.Clear();
                ShowHits = false;
                NothingMatches = Conversations.Count == 0 && _all.Count > 0 && !ShowRecentlyDeleted;
                OnPropertyChanged(nameof(HasHits));
                OnPropertyChanged(nameof(HasContent));
                SearchStatusText = SizeFormat.Count(Conversations.Count, "conversation") + " · message text couldn't be searched";
            }
        }
    }

    private void ApplyMessageHits(IReadOnlyList<MessageHit> hits)
    {
        Hits.Clear();
        // Hits outside the chosen dates are dropped here, so the list can be shorter than the
        // search results.
        Hits.AddRange(
            from hit in hits
            where DateFilter.Includes(hit.Message.Time)
            select new MessageHitRowViewModel(hit, _names));
        ShowHits = true;
        // "Nothing matches" needs both lists empty and some conversations to have filtered.
        // Recently Deleted fills the pane on its own, so it suppresses the message.
        NothingMatches = Conversations.Count == 0 && Hits.Count == 0 && _all.Count > 0 && !ShowRecentlyDeleted;
        OnPropertyChanged(nameof(HasHits));
        OnPropertyChanged(nameof(HasContent));
    }

    private bool HasActivityInDateRange(Conversation conversation)
    {
        if (DateFilter.IsAllDates)
        {
            return true;
        }

        // A conversation with no message time can never be placed in a range, so it shows only
        // under All dates.
        if (conversation.LastMessageTime is not { } lastMessageTime || DateFilter.HasInvalidRange)
        {
            return false;
        }

        var range = DateFilter.Filter.Range;
        // A conversation with only a last message time is treated as a single instant.
        var firstMessageTime = conversation.FirstMessageTime ?? lastMessageTime;
        // This is an overlap test between the conversation's span and the half-open range [start,
        // end). The span must end on or after the start and begin before the end. A missing bound
        // on either side always passes.
        return (range.StartInclusive is not { } start || lastMessageTime >= start)
            && (range.EndExclusive is not { } end || firstMessageTime < end);
    }

    private void OnDateFilterChanged()
    {
        OnPropertyChanged(nameof(HasExportDates));
        OnPropertyChanged(nameof(ExportDatesHeader));
        // The Previous and Next arrows compare message times to the chosen range: an open conversation’s ones, and the ones behind a click from the message search. Frozen matches still sitting in either belong to a range somebody has since left.
        ClearMatches();
        RebuildRows();
        RecentlyDeleted.ApplyDateFilter();
        // Each cached transcript refilters, not only the open one, so a conversation reopened
        // later already shows the new range.
        foreach (var transcript in _transcripts.Values)
        {
            transcript.ApplyDateFilter();
        }

        if (Current is { } current)
        {
            // The open transcript reloads its first page under the new range.
            _ = current.EnsureFirstPageAsync();
        }

        // The message search runs again, because its hits were filtered by the old range.
        QueueMessageSearch(SearchTerm);
    }

    /// <summary>Messages is the one category opened from a second surface, so Settings can route here and reveal a message without keeping a second page alive or naming sidebar rows.</summary>
    internal async Task RevealMessageAsync(MessageHit hit, string? term = null)
    {
        await EnsureLoadedAsync().ConfigureAwait(true);
        // Without an explicit term, the arrows follow whatever is in the search box.
        OpenHitAt(hit, term ?? SearchTerm.Trim());
    }

    public void Dispose()
    {
        // Repeated calls do nothing, which lets DisposeAsync call this first and then await the
        // work it cancelled.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ClearMatches();
        _audioPlayback?.Dispose();
        // The source is cancelled before the viewer is disposed, so a decode still in flight sees
        // cancellation. The source itself is disposed only after the viewer, which was given its
        // token.
        _imageLifetime.Cancel();
        ImageViewer.Dispose();
        _imageLifetime.Dispose();
        _searchCancellation?.Cancel();
        _searchCancellation?.Dispose();
        RecentlyDeleted.Dispose();
        foreach (var transcript in _transcripts.Values)
        {
            transcript.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Waits for the decodes cancelled above, so none is still touching the session when
        // disposal completes.
        await Task.WhenAll(_imageLoads).ConfigureAwait(false);
        foreach (var transcript in _transcripts.Values)
        {
            await transcript.DisposeAsync().ConfigureAwait(false);
        }
    }

    [RelayCommand]
    private void OpenHit(MessageHitRowViewModel? hit)
    {
        if (hit is not null)
        {
            OpenHitAt(hit.Hit, SearchTerm.Trim());
        }
    }

    /// <summary>Opened from the sidebar’s Recently Deleted item, which stays available even once a backup has no ordinary messages and so has nothing else for the item to lead to.</summary>
    [RelayCommand]
    private void OpenRecentlyDeleted()
    {
        // Clearing the selection after showing the list keeps a selected row from taking the pane
        // back.
        ShowRecentlyDeleted = true;
        Selected = null;
    }

    /// <summary>A deleted message’s row: the conversation it was sent in, scrolled to the message itself rather than wherever the pane happened to be.</summary>
    private void ShowDeletedInConversation(DeletedMessage deleted)
    {
        // A deleted message from a conversation not in the list opens nothing.
        var row = _all.FirstOrDefault(c => c.ChatRowId == deleted.ChatRowId);
        if (row is not null)
        {
            OpenConversationAt(row, transcript => transcript.ShowDeletedAsync(deleted.Message));
        }
    }

    /// <summary>
    /// Opens <paramref name="row"/>’s conversation and hands <paramref name="jump"/> to the transcript that results, whether that transcript already exists or is built fresh.
    /// </summary>
    private void OpenConversationAt(ConversationRowViewModel row, Func<TranscriptViewModel, Task> jump)
    {
        if (!Conversations.Contains(row))
        {
            Conversations.Insert(0, row);
        }

        // The toolkit raises OnSelectedChanged only when the value actually changes. Reselecting
        // the open row would never reach the pending jump, so the jump runs here on the transcript
        // already shown.
        if (ReferenceEquals(Selected, row))
        {
            if (Current is { } transcript)
            {
                _ = jump(transcript);
                return;
            }
        }

        // The transcript for the new selection takes the jump once it is open.
        _pendingJump = jump;
        Selected = row;
    }

    /// <summary>Reads the Recently Deleted messages, whose rows share <paramref name="avatarBytes"/>, the avatar provider every other row uses.</summary>
    private async Task LoadRecentlyDeletedAsync(Func<long, CancellationToken, Task<byte[]?>>? avatarBytes)
    {
        var provider = _provider;
        if (provider is null)
        {
            return;
        }

        IReadOnlyList<DeletedMessage> deleted;
        try
        {
            deleted = await CatalogTask.Run(
                token => provider.ListRecentlyDeletedAsync(RecentlyDeletedListLimit + 1, token), CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
        {
            // A failed Recently Deleted read marks only that section as failed. The ordinary
            // conversations still load.
            Log.Warning(exception, "Recently Deleted messages could not be read.");
            RecentlyDeleted.Fail();
            return;
        }

        // Chat row ids must be unique among the listed conversations, since ToDictionary throws on
        // a duplicate key. A deleted message whose conversation is not listed gets a null here.
        var listed = _all.ToDictionary(row => row.ChatRowId);
        RecentlyDeleted.Load(deleted, _session.Descriptor.Device.ProductVersion, chatRowId => listed.GetValueOrDefault(chatRowId), conversation => new ConversationRowViewModel(conversation, _names, avatarBytes), (message, conversation) => new BubbleViewModel(message, conversation.IsGroup, _thumbnails, OpenAttachmentAsync, SaveAttachmentAsync, _names, conversation.Service, AudioPlayback), ShowDeletedInConversation);
    }

    private bool CanExport => _services is not null && Selected is not null;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportTranscriptAsync() => ExportAsync(".txt", "Text file", (provider, conversation, path, dates, cancellationToken) => TranscriptExporter.WriteAsync(provider, conversation, path, cancellationToken, dates, _names));

    /// <summary>A stand-alone page a person can simply open, with its attachments inlined as base64 so nothing else has to travel with it.</summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportTranscriptHtmlAsync() => ExportAsync(".html", "Web page", (provider, conversation, path, dates, cancellationToken) => TranscriptExporter.WriteHtmlAsync(_session, provider, conversation, path, cancellationToken, dates));

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportTranscriptCsvAsync() => ExportAsync(".csv", "CSV spreadsheet", (provider, conversation, path, dates, cancellationToken) => TranscriptExporter.WriteCsvAsync(provider, conversation, path, cancellationToken, dates, _names));

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportTranscriptJsonAsync() => ExportAsync(".json", "JSON file", (provider, conversation, path, dates, cancellationToken) => TranscriptExporter.WriteJsonAsync(provider, conversation, path, cancellationToken, dates, _names));

    /// <summary>One conversation as a PDF, with the same paper size and date range as the bulk PDF export.</summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportTranscriptPdfAsync()
    {
        using var _ = DemoExport.Allow();
        if (_services is null || _provider is null || Selected is not { } selected)
        {
            return;
        }

        // The suggested name carries the same dates the PDF will apply.
        var path = await _services.PickSaveFileAsync(new SaveFileRequest("Save conversation", MessagesPageViewModel.ConversationFileName(selected, ExportDates), ".pdf", "PDF document")).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Saving conversation as PDF", selected.DisplayName);
        if (operation is null)
        {
            return;
        }

        var options = new MessengerPdfOptions(Paper.Size, ExportDates) { Session = _session };
        try
        {
            // Summarising and writing run off the UI thread. Only the completion and the toast
            // return to it.
            var result = await Task.Run(async () =>
            {
                var conversationSource = new AppleMessagesAdapter(_provider, _session.Catalog, _session.Names);
                // The resolved display name replaces the conversation's own name, so the PDF is
                // titled as the list shows it.
                var summary = await conversationSource.SummarizeAsync(selected.Conversation with { DisplayName = selected.DisplayName }, operation.CancellationToken).ConfigureAwait(false);
                return await SaveAs.WriteThroughFolderAsync(path, folder => MessengerPdfExporter.ExportAsync(conversationSource, summary, MessagesPdfProfile(), folder, selection: null, cancellationToken: operation.CancellationToken, options: options), written => written.Path).ConfigureAwait(false);
            }, operation.CancellationToken).ConfigureAwait(true);

            var message = $"Saved {SizeFormat.Count(result.EventCount, "message")} on {SizeFormat.Count(result.PageCount, "page")} to {Path.GetFileName(path)}.";
            operation.Complete(message);
            _services.ShowToast($"Saved {SizeFormat.Count(result.EventCount, "message")} on {SizeFormat.Count(result.PageCount, "page")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (ExportDateRangeEmptyException exception)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException or MessengerContentUnavailableException or InvalidOperationException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The conversation could not be saved there.", false);
        }
    }

    private bool CanExportRecentlyDeleted => _services is not null && RecentlyDeleted.HasAny;

    /// <summary>Recently Deleted is exported on its own, in the same formats the ordinary transcripts use.</summary>
    [RelayCommand(CanExecute = nameof(CanExportRecentlyDeleted))]
    private Task ExportRecentlyDeletedHtmlAsync() => ExportRecentlyDeletedAsync(".html", "Web page", (conversations, path, cancellationToken) => TranscriptExporter.WriteRecentlyDeletedHtmlAsync(_session, conversations, path, cancellationToken));

    [RelayCommand(CanExecute = nameof(CanExportRecentlyDeleted))]
    private Task ExportRecentlyDeletedTextAsync() => ExportRecentlyDeletedAsync(".txt", "Text file", (conversations, path, cancellationToken) => TranscriptExporter.WriteRecentlyDeletedAsync(conversations, path, cancellationToken, _names));

    [RelayCommand(CanExecute = nameof(CanExportRecentlyDeleted))]
    private Task ExportRecentlyDeletedCsvAsync() => ExportRecentlyDeletedAsync(".csv", "CSV spreadsheet", (conversations, path, cancellationToken) => TranscriptExporter.WriteRecentlyDeletedCsvAsync(conversations, path, cancellationToken, _names));

    [RelayCommand(CanExecute = nameof(CanExportRecentlyDeleted))]
    private Task ExportRecentlyDeletedJsonAsync() => ExportRecentlyDeletedAsync(".json", "JSON file", (conversations, path, cancellationToken) => TranscriptExporter.WriteRecentlyDeletedJsonAsync(conversations, path, cancellationToken, _names));

    private void NotifyRecentlyDeletedExports()
    {
        ExportRecentlyDeletedHtmlCommand.NotifyCanExecuteChanged();
        ExportRecentlyDeletedTextCommand.NotifyCanExecuteChanged();
        ExportRecentlyDeletedCsvCommand.NotifyCanExecuteChanged();
        ExportRecentlyDeletedJsonCommand.NotifyCanExecuteChanged();
    }

    private async Task ExportRecentlyDeletedAsync(string extension, string typeName, Func<IReadOnlyList<TranscriptExporter.DeletedConversation>, string, CancellationToken, Task<long>> write)
    {
        if (_services is null || !RecentlyDeleted.HasAny)
        {
            return;
        }

        var path = await _services.PickSaveFileAsync(new SaveFileRequest("Save Recently Deleted", _services.Stamped("Recently Deleted"), extension, typeName)).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Exporting Recently Deleted", SizeFormat.Count(RecentlyDeleted.TotalCount, "message"));
        if (operation is null)
        {
            return;
        }

        try
        {
            var conversations = RecentlyDeleted.ExportConversations();
            var written = await Task.Run(
                () => SaveAs.WriteAsync(path, fresh => write(conversations, fresh, operation.CancellationToken)), operation.CancellationToken).ConfigureAwait(true);
            operation.Complete($"Saved {SizeFormat.Count(written, "message")} to {Path.GetFileName(path)}.");
            _services.ShowToast($"Saved {SizeFormat.Count(written, "message")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("Recently Deleted could not be saved there.", false);
        }
    }

    private bool CanExportAll => _services is not null && _provider is not null && _all.Count > 0;

    [RelayCommand(CanExecute = nameof(CanExportAll))]
    private async Task ExportAllConversationsPdfAsync()
    {
        if (_services is null || _provider is null || _all.Count == 0)
        {
            return;
        }

        var folder = await _services.PickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Saving all conversations as PDFs", SizeFormat.Count(_all.Count, "conversation"));
        if (operation is null)
        {
            return;
        }

        var options = new MessengerPdfOptions(Paper.Size, ExportDates) { Session = _session };
        try
        {
            var result = await Task.Run(
                () => MessengerPdfArchiveExporter.ExportAsync([new MessengerLibraryExportSource(new AppleMessagesAdapter(_provider, _session.Catalog, _session.Names), MessagesPdfProfile())], folder, "Messages PDFs", operation.CancellationToken, options), operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(result.ConversationCount, "conversation")} " +
                $"and {SizeFormat.Count(result.EventCount, "message")} as PDFs." +
                ExportDateRange.SavedNote(options.Dates);

            operation.Complete(message);
            _services.ShowToast(message + " " + result.Path, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (ExportDateRangeEmptyException exception)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException or MessengerContentUnavailableException or InvalidOperationException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The conversation PDFs could not be saved there.", false);
        }
    }

    private AppExperienceProfile MessagesPdfProfile() => new AppExperienceProfileRegistry().Select(MessengerAppId.AppleMessages, null, _session.Descriptor.Device.ProductVersion, _session.Descriptor.Device.ProductType, _session.Descriptor.Device.ModelName);

    /// <summary>Every conversation written into one HTML archive, each with a working image viewer – see <see cref="TranscriptExporter.WriteHtmlArchiveAsync"/>.</summary>
    [RelayCommand(CanExecute = nameof(CanExportAll))]
    private async Task ExportAllConversationsHtmlZipAsync()
    {
        if (_services is null || _provider is null || _all.Count == 0)
        {
            return;
        }

        var path = await _services.PickSaveFileAsync(new SaveFileRequest("Save all conversations", _services.Stamped("All Messages"), ".zip", "ZIP archive")).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Exporting all conversations", SizeFormat.Count(_all.Count, "conversation"));
        if (operation is null)
        {
            return;
        }

        // The dates are read once, before the work starts, so the export and its summary note
        // describe the same range.
        var dates = ExportDates;
        try
        {
            // The list is snapshotted with resolved display names, so the export neither follows
            // later list changes nor writes the raw handles.
            var conversations = _all.Select(row => row.Conversation with { DisplayName = row.DisplayName }).ToArray();
            var result = await Task.Run(
                () => SaveAs.WriteAsync(path, fresh => TranscriptExporter.WriteHtmlArchiveAsync(_session, _provider, conversations, fresh, operation.CancellationToken, dates)), operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(result.ConversationCount, "conversation")} " +
                $"and {SizeFormat.Count(result.MessageCount, "message")} to {Path.GetFileName(path)}." + ExportDateRange.SavedNote(dates);
            if (result.MissingImageCount > 0)
            {
                message += " " + SizeFormat.Count(result.MissingImageCount, "image") + " could not be read; the transcripts mark them as unavailable.";
            }

            operation.Complete(message);
            _services.ShowToast(message, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (ExportDateRangeEmptyException exception)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The all-conversations archive could not be saved there.", false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportAll))]
    private async Task ExportAllConversationsCsvAsync()
    {
        if (_services is null || _provider is null || _all.Count == 0)
        {
            return;
        }

        var path = await _services.PickSaveFileAsync(new SaveFileRequest("Save all conversations as a spreadsheet", _services.Stamped("All Messages"), ".csv", "CSV spreadsheet")).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Exporting all conversations", SizeFormat.Count(_all.Count, "conversation"));
        if (operation is null)
        {
            return;
        }

        // Read once for the same reason as in the archive export: the written rows and the summary
        // must agree on the range.
        var dates = ExportDates;
        try
        {
            var conversations = _all.Select(row => row.Conversation with { DisplayName = row.DisplayName }).ToArray();
            var (conversationCount, messageCount) = await Task.Run(
                () => SaveAs.WriteAsync(path, fresh => TranscriptExporter.WriteAllCsvAsync(_provider, conversations, fresh, operation.CancellationToken, dates, _names)), operation.CancellationToken).ConfigureAwait(true);
            var message = $"Saved {SizeFormat.Count(messageCount, "message")} from " +
                $"{SizeFormat.Count(conversationCount, "conversation")} to {Path.GetFileName(path)}." +
                ExportDateRange.SavedNote(dates);

            operation.Complete(message);
            _services.ShowToast(message, true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (ExportDateRangeEmptyException exception)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The spreadsheet could not be saved there.", false);
        }
    }

    private async Task ExportAsync(string extension, string typeName, Func<IMessagesProvider, Conversation, string, ExportDateRange?, CancellationToken, Task<long>> write)
    {
        using var _ = DemoExport.Allow();
        if (_services is null || _provider is null || Selected is not { } selected)
        {
            return;
        }

        // The suggested file name already reflects the range that will be applied.
        var path = await _services.PickSaveFileAsync(new SaveFileRequest("Save conversation", MessagesPageViewModel.ConversationFileName(selected, ExportDates), extension, typeName)).ConfigureAwait(true);
        if (path is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Exporting conversation", selected.DisplayName);
        if (operation is null)
        {
            return;
        }

        // Read once, so a date change during the save does not reach the writer halfway through.
        var dates = ExportDates;
        try
        {
            var written = await Task.Run(
                () => SaveAs.WriteAsync(path, fresh => write(_provider, selected.Conversation, fresh, dates, operation.CancellationToken)), operation.CancellationToken).ConfigureAwait(true);
            operation.Complete($"Saved {SizeFormat.Count(written, "message")} to {Path.GetFileName(path)}.");
            _services.ShowToast($"Saved {SizeFormat.Count(written, "message")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The conversation could not be saved there.", false);
        }
    }
    /// <summary>A name and a photo for every number and email: the Handles table holds a number or an address, the Contacts table says who that is.</summary>
    private async Task<HandleResolver> LoadNamesAsync()
    {
        _contacts = _session.Names.Contacts ?? _session.Categories.Find<IContactsProvider>();
        return await _session.Names.GetAsync(CancellationToken.None).ConfigureAwait(true);
    }

    private async Task SaveAttachmentAsync(MessageAttachment attachment)
    {
        if (_extract is null || attachment.Domain is null || attachment.RelativePath is null)
        {
            return;
        }

        var work = _services?.Work;
        using var activity = work?.TryEnter();
        // A work scope that exists but refuses entry means the backup is closing, so the save is
        // skipped.
        if (work is not null && activity is null)
        {
            return;
        }

        // The same scope the running copy uses, stopped only by leaving the backup itself.
        var disconnected = work?.CancellationToken ?? CancellationToken.None;
        try
        {
            var entry = await _session.Catalog.FindAsync(attachment.Domain, attachment.RelativePath, disconnected).ConfigureAwait(true);
            // The lookup may finish just as the backup closes, so cancellation is checked again
            // before any file is written.
            disconnected.ThrowIfCancellationRequested();

            if (entry is null)
            {
                _services?.ShowToast(attachment.Name + " is not in this backup.", false);
                return;
            }

            // A direct single-file save is preferred when the session offers one. Otherwise the
            // entry goes through the general extract path.
            if (_services?.SaveNamed is { } saveNamed)
            {
                // Desktop saves just the requested attachment instead of first staging unrelated session entries in TEMP.
                await saveNamed(_session, entry, attachment.Name).ConfigureAwait(true);
            }
            else
            {
                await _extract([entry]).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) when (disconnected.IsCancellationRequested)
        {
            // Closing a backup is not a failed save.
        }
    }

    /// <summary>Opens an attachment: images expand inside Valdetec, anything else is copied out of the backup and opened where the operating system keeps its files.</summary>
    private async Task OpenAttachmentAsync(MessageAttachment attachment)
    {
        if (_disposed)
        {
            return;
        }

        // The media id is the attachment's row id in invariant digits. SaveExpandedImageAsync
        // compares against exactly this string.
        var content = new MessageAttachmentContent(attachment.RowId.ToString(CultureInfo.InvariantCulture), attachment.Name, attachment.MimeType, attachment.TotalBytes, null, new Dictionary<string, string>());
        // Every previewable image opens inside the viewer.
        if (MessengerSourceViewModel.IsPreviewableImage(content))
        {
            _expandedAttachment = attachment;
            var owner = !ShowRecentlyDeleted ? Current?.Items : RecentlyDeleted.Items;
            _expandedFromOwner = (owner ?? []).OfType<BubbleViewModel>().Any(bubble => bubble.IsFromMe && bubble.Message.Attachments.Any(item => item.RowId == attachment.RowId));
            // Finished previews are pruned before each new one is added, so the list holds only
            // loads that may still be running.
            _imageLoads.RemoveAll(task => task.IsCompleted);
            var load = ImageViewer.OpenAsync(content);
            _imageLoads.Add(load);
            await load.ConfigureAwait(true);
            return;
        }

        if (_services is null || attachment.Domain is null || attachment.RelativePath is null)
        {
            return;
        }

        // Names the platform would not open safely are refused here. Saving them is still offered
        // instead.
        if (!SessionFileMaterializer.IsSafeToOpen(attachment.Name))
        {
            _services.ShowToast(SessionFileMaterializer.RefusalText(attachment.Name, "Use Save attachment to keep a copy"), false);
            return;
        }

        using var operation = _services.TryStartOperation("Opening attachment", attachment.Name);
        if (operation is null)
        {
            return;
        }

        try
        {
            // The attachment’s own copy of the file, found by its domain and path rather than by its name.
            var entry = await _session.Catalog.FindAsync(attachment.Domain, attachment.RelativePath, operation.CancellationToken).ConfigureAwait(true);
            if (entry is null)
            {
                _services.ShowToast(attachment.Name + " is not in this backup.", false);
                return;
            }

            // The copy is made from the entry found by domain and path. The name only labels the
            // copy.
            var copy = await SessionFileMaterializer.CopyAsync(_session, entry, attachment.Name, operation.CancellationToken).ConfigureAwait(true);
            // The copy is shown in the file manager rather than launched.
            await _services.RevealInExplorer(copy).ConfigureAwait(true);
            operation.Complete("Opened " + attachment.Name + ".");
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Opening stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(attachment.Name + " could not be opened.", false);
        }
    }

    /// <summary>The viewer’s own Save, which saves the attachment whose preview is open.</summary>
    private Task SaveExpandedImageAsync(MessageAttachmentContent content)
    {
        var attachment = _expandedAttachment;
        // The viewer saves only when its content still belongs to the attachment remembered at
        // open time. A mismatch saves nothing rather than saving a different file.
        return attachment is not null && content.MediaId == attachment.RowId.ToString(CultureInfo.InvariantCulture)
            ? SaveAttachmentAsync(attachment)
            : Task.CompletedTask;
    }

    /// <summary>The preview for the open attachment: a photograph decoded and downsampled, or a video’s poster frame.</summary>
    private async Task<MessengerAttachmentPreview> LoadExpandedImageAsync(MessageAttachmentContent content, CancellationToken ct)
    {
        // The same work scope the running copy uses, so closing the backup stops the decode.
        var work = _services?.Work;
        // A work scope that refuses entry means the backup is closing, so no decode starts.
        using var activity = work?.TryEnter();
        if (work is not null && activity is null)
        {
            return MessengerAttachmentPreview.Unavailable("this backup is no longer open.");
        }

        var disconnected = work?.CancellationToken ?? CancellationToken.None;
        // Either the viewer closing or the backup closing stops the read.
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, disconnected);
        var cancellation = combined.Token;
        try
        {
            var attachment = _expandedAttachment;
            var entry = attachment is null || content.MediaId != attachment.RowId.ToString(CultureInfo.InvariantCulture)
                ? null
                : await _session.Catalog.FindAsync(attachment.Domain, attachment.RelativePath, cancellation).ConfigureAwait(true);
            if (entry is null)
            {
                return MessengerAttachmentPreview.Unavailable("it is not in this backup.");
            }

            // A video has no picture of its own to show; it can still be saved and played elsewhere.
            if (content.MimeType is { } mime && mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return MessengerAttachmentPreview.Unavailable("it is a video. Save it to play it.");
            }

            // Anything else goes through the size-capped decode below, and a null bitmap is
            // reported as undecodable.
            Bitmap? bitmap = await DecodeExpandedImageAsync(entry, cancellation).ConfigureAwait(true);
            return bitmap is null
                ? MessengerAttachmentPreview.Unavailable("it could not be decompressed or decoded.")
                : MessengerAttachmentPreview.Image(bitmap);
        }
        catch (OperationCanceledException)
        {
            return MessengerAttachmentPreview.Unavailable("reading stopped.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            return MessengerAttachmentPreview.Unavailable(exception.Message);
        }
    }

    private async Task<Bitmap?> DecodeExpandedImageAsync(BackupEntry entry, CancellationToken ct)
    {
        // Rejects a file the catalogue already says is too large, before the file is opened at
        // all.
        if (entry.Size > MaxPreviewBytes)
        {
            return null;
        }

        await using var stream = await _session.Files.OpenReadAsync(entry, ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        for (; ; )
        {
            // Asks for at most one byte beyond the cap, so an oversized stream is caught without
            // reading past it. With a 32 MiB cap and 10 bytes of room left, it asks for 11; if all
            // 11 arrive, the total exceeds the cap. Once the buffer holds exactly the cap, it asks
            // for 1 byte, and a zero read then means the file fit exactly.
            var read = await stream.ReadAsync(chunk.AsMemory(0, Math.Min(chunk.Length, MaxPreviewBytes - (int)buffer.Length + 1)), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return await ImageDecoder.Default.DecodeAsync(entry.Name, buffer.ToArray(), PreviewPixelLimit, ct).ConfigureAwait(false);
            }

            // The catalogue size was checked above, but the stream can still yield more than that
            // size says, so the running total is checked again before anything is kept.
            if (buffer.Length + read > MaxPreviewBytes)
            {
                return null;
            }

            await buffer.WriteAsync(chunk.AsMemory(0, read), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A single match has nowhere to step to, so the arrows need at least two.
    /// </summary>
    private bool CanStepMatches() => _matches.Count > 1;

    [RelayCommand(CanExecute = nameof(CanStepMatches))]
    private Task NextMatch() => StepMatchAsync(forward: true);

    [RelayCommand(CanExecute = nameof(CanStepMatches))]
    private Task PreviousMatch() => StepMatchAsync(forward: false);

    private void OpenHitAt(MessageHit hit, string term)
    {
        // A hit whose conversation is not in the loaded list is ignored.
        var row = _all.FirstOrDefault(c => c.ChatRowId == hit.ChatRowId);
        if (row is null)
        {
            return;
        }

        var chatRowId = row.ChatRowId;
        var messageRowId = hit.Message.RowId;
        // Only the ids are captured, so the jump does not keep the hit alive.
        OpenConversationAt(row, transcript => transcript.JumpToAsync(messageRowId));

        // Starts after the jump is queued, so the transcript scrolls while the rest of the matches
        // load.
        FindMatchesInConversation(term, chatRowId, messageRowId);
    }

    /// <summary>Collects the rest of the conversation’s matches, or keeps the ones already gathered for this conversation and term, so stepping with the arrow keys does not search again each time.</summary>
    private void FindMatchesInConversation(string term, long chatRowId, long rowId)
    {
        // Reuses the gathered matches only when the conversation and the exact term are unchanged
        // and the search has finished. A search still running for the same conversation is
        // cancelled and started again by ClearMatches below.
        if (_matchChatRowId == chatRowId && string.Equals(_matchTerm, term, StringComparison.Ordinal) && MatchesLoading.IsCompleted)
        {
            // Looks up the clicked message in the kept list. A message outside the list leaves the
            // index at -1, so the arrows start from either end.
            _matchIndex = IndexOfMatch(rowId);
            ShowMatchPosition();
            return;
        }

        ClearMatches();

        var provider = _provider;
        // A term with no searchable words leaves the arrows empty, but the jump itself has already
        // been queued.
        if (provider is null || !new SearchWords(term).IsSearchable)
        {
            return;
        }

        _matchChatRowId = chatRowId;
        _matchTerm = term;
        _matchCancellation = new CancellationTokenSource();
        MatchesLoading = LoadMatchesAsync(provider, term, chatRowId, rowId, _matchCancellation.Token);
    }

    /// <summary>The conversation the matches belong to, which must be the one open now whenever arrows step through them.</summary>
    private long? _matchChatRowId;

    /// <summary>True when a conversation held more matches than were gathered, so the count below is a floor rather than the whole set.</summary>
    private bool _moreMatches;

    /// <summary>Cancels the search for a conversation the selection has since left.</summary>
    private CancellationTokenSource? _matchCancellation;

    internal const int MatchLimit = 1000;

    private async Task LoadMatchesAsync(IMessagesProvider provider, string term, long chatRowId, long rowId, CancellationToken cancellationToken)
    {
        try
        {
            var matches = await Task.Run(
                () => provider.FindInConversationAsync(chatRowId, term, MatchLimit + 1, cancellationToken), cancellationToken).ConfigureAwait(true);

            // The selection may have moved to another conversation, or the matches may have been
            // cleared, while the search ran. Results for a conversation that is no longer the
            // match owner are dropped.
            if (cancellationToken.IsCancellationRequested || _matchChatRowId != chatRowId)
            {
                return;
            }

            // One more than the limit was requested, so receiving 1,001 rows means the
            // conversation holds more than were kept. This flag is set before the date filter
            // trims the list, so the "+" can appear beside a count below the limit.
            _moreMatches = matches.Count > MatchLimit;
            // Truncates to the limit first and then drops matches outside the chosen dates. The
            // arrows therefore only ever land on messages the date filter lets the transcript
            // show.
            _matches = matches.Take(MatchLimit).Where(match => DateFilter.Includes(match.Time)).ToList();
            _matchIndex = IndexOfMatch(rowId);
            ShowMatchPosition();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The conversation was left or the backup closed.
        }
        catch (Exception exception) when (exception is BackupException or IOException or UnauthorizedAccessException)
        {
            // The jump still happens; the arrows simply have nothing to step through.
            Log.Warning(exception, "The other matches in a conversation could not be found.");
        }
    }

    private int IndexOfMatch(long rowId)
    {
        for (var index = 0; index < _matches.Count; index++)
        {
            if (_matches[index].RowId == rowId)
            {
                return index;
            }
        }

        return -1;
    }

    private async Task StepMatchAsync(bool forward)
    {
        // The arrows step only while the open transcript is the conversation the matches were
        // found in.
        if (_matches.Count == 0 || _matchChatRowId is not { } chatRowId || Current is not { } transcript || transcript.Conversation.ChatRowId != chatRowId)
        {
            return;
        }

        // An index of -1 means no match is current yet: forward starts at the first match and
        // backward at the last. Otherwise the index wraps in both directions. With 5 matches,
        // stepping back from 0 gives (0 - 1 + 5) % 5 = 4, and stepping forward from 4 gives (4 + 1
        // + 5) % 5 = 0.
        _matchIndex = _matchIndex < 0
            ? (forward ? 0 : _matches.Count - 1)
            : (_matchIndex + (forward ? 1 : -1) + _matches.Count) % _matches.Count;
        ShowMatchPosition();
        await transcript.JumpToAsync(_matches[_matchIndex].RowId).ConfigureAwait(true);
    }

    private void ShowMatchPosition()
    {
        var total = _matches.Count.ToString("N0", CultureInfo.CurrentCulture) + (_moreMatches ? "+" : string.Empty);
        // With no current match the text gives only the count: "1 match" for exactly one, or for
        // example "1,000+ matches". Otherwise it reads, say, "3 of 1,000+".
        MatchPositionText = _matches.Count == 0
            ? string.Empty
            : _matchIndex < 0
                ? (_matches.Count == 1 && !_moreMatches ? "1 match" : total + " matches")
                : $"{(_matchIndex + 1).ToString("N0", CultureInfo.CurrentCulture)} of {total}";

        // The step commands' availability depends on the match count, which this method is always
        // called after changing.
        NextMatchCommand.NotifyCanExecuteChanged();
        PreviousMatchCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Drops the gathered matches once the selection has moved off the conversation they were found in.</summary>
    private void ForgetMatchesUnless(long? chatRowId)
    {
        // A null selection also clears the matches, because null never equals the stored
        // conversation.
        if (_matchChatRowId is not null && _matchChatRowId != chatRowId)
        {
            ClearMatches();
        }
    }

    private void ClearMatches()
    {
        // Cancels a match search still running, so it cannot repopulate the list after the clear.
        _matchCancellation?.Cancel();
        _matchCancellation?.Dispose();
        _matchCancellation = null;
        _matches = Array.Empty<MessageMatch>();
        _matchChatRowId = null;
        _matchTerm = string.Empty;
        _matchIndex = -1;
        _moreMatches = false;
        ShowMatchPosition();
    }

    private sealed record TranscriptFormat(string Extension, string TypeName, Func<IMessagesProvider, Conversation, string, CancellationToken, Task<long>> Write);

    private TranscriptFormat? FormatFor(string key)
    {
        // The dates are captured when the format is chosen, and every file written with it uses
        // that range.
        var dates = ExportDates;
        return key switch
        {
            "pdf" => new TranscriptFormat(".pdf", "PDF document", (provider, conversation, path, cancellationToken) => WriteConversationPdfAsync(provider, conversation, path, dates, cancellationToken)),

            // An HTML page can embed its attachments as base64, so it needs no file beside it and travels by itself.
            "html" => new TranscriptFormat(".html", "Web page", (provider, conversation, path, cancellationToken) => TranscriptExporter.WriteHtmlAsync(_session, provider, conversation, path, cancellationToken, dates)),
            "txt" => new TranscriptFormat(".txt", "Text file", (provider, conversation, path, cancellationToken) => TranscriptExporter.WriteAsync(provider, conversation, path, cancellationToken, dates, _names)),
            "csv" => new TranscriptFormat(".csv", "CSV spreadsheet", (provider, conversation, path, cancellationToken) => TranscriptExporter.WriteCsvAsync(provider, conversation, path, cancellationToken, dates, _names)),
            "json" => new TranscriptFormat(".json", "JSON file", (provider, conversation, path, cancellationToken) => TranscriptExporter.WriteJsonAsync(provider, conversation, path, cancellationToken, dates, _names)),
            _ => null
        };
    }

    private async Task<long> WriteConversationPdfAsync(IMessagesProvider provider, Conversation conversation, string path, ExportDateRange? dates, CancellationToken cancellationToken)
    {
        var options = new MessengerPdfOptions(Paper.Size, dates) { Session = _session };
        var conversationSource = new AppleMessagesAdapter(provider, _session.Catalog, _session.Names);
        var summary = await conversationSource.SummarizeAsync(conversation, cancellationToken).ConfigureAwait(false);
        return (await SaveAs.WriteThroughFolderAsync(path, folder => MessengerPdfExporter.ExportAsync(conversationSource, summary, MessagesPdfProfile(), folder, selection: null, cancellationToken: cancellationToken, options: options), written => written.Path).ConfigureAwait(false)).EventCount;
    }

    /// <summary>The conversation’s own name with its first and last message times, so the file sits somewhere a chronological sort finds.</summary>
    internal static string ConversationFileName(ConversationRowViewModel row, ExportDateRange? dates = null)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A conversation with no first time is named from its last time at both ends.
        DateTimeOffset? first = row.Conversation.FirstMessageTime ?? row.Conversation.LastMessageTime;
        DateTimeOffset? last = row.Conversation.LastMessageTime;

        // The saved conversation covers the chosen range, not the whole thread, so the file name takes its endpoints from the range: starts at the chosen start, ends on the chosen end.
        if (dates?.Start is { } rangeStart && (first is null || first.Value < rangeStart))
        {
            first = rangeStart;
        }

        // The range end is exclusive, so the name ends one tick before it. An end at midnight
        // therefore names the day before, the last day actually included. A thread that ends
        // earlier keeps its own last time.
        if (dates?.End is { } rangeEnd && (last is null || last.Value >= rangeEnd))
        {
            last = rangeEnd.AddTicks(-1);
        }

        return TranscriptExporter.ConversationFileName(row.DisplayName, first, last);
    }

    /// <summary>Whether the list shows tick boxes for saving several conversations at once.</summary>
    [ObservableProperty]
    public partial bool IsChoosingConversations { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTicked))]
    [NotifyPropertyChangedFor(nameof(TickedText))]
    [NotifyCanExecuteChangedFor(nameof(SaveTickedCommand))]
    public partial int TickedCount { get; set; }

    public bool HasTicked => TickedCount > 0;

    public string TickedText => TickedCount == 0 ? "Tick conversations to save" : SizeFormat.Count(TickedCount, "conversation") + " ticked";

    [RelayCommand]
    private void ChooseConversations()
    {
        foreach (var row in _all)
        {
            row.TickChanged = CountTicked;
        }

        IsChoosingConversations = true;
    }

    [RelayCommand]
    private void StopChoosingConversations()
    {
        IsChoosingConversations = false;
        foreach (var row in _all)
        {
            row.IsTicked = false;
        }

        CountTicked();
    }

    /// <summary>Ticks everything the data range and any search in the filter box are currently showing – not all, which may be thousands of conversations the person never saw listed.</summary>
    [RelayCommand]
    private void TickAllShown()
    {
        foreach (var row in Conversations)
        {
            // The hook is attached here too, because ticking everything shown can happen without
            // ChooseConversations having run.
            row.TickChanged = CountTicked;
            row.IsTicked = true;
        }

        CountTicked();
    }

    private void CountTicked()
    {
        // Counts across every conversation, not just the listed ones. A ticked row hidden by a
        // later filter still counts and is still saved.
        TickedCount = _all.Count(row => row.IsTicked);
    }

    private bool CanSaveTicked() => _services is not null && _provider is not null && HasTicked;

    /// <summary>Saves every ticked conversation into one chosen folder, one file each in the chosen format.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveTicked))]
    private async Task SaveTickedAsync(string? format)
    {
        // A missing format means PDF. An unknown key saves nothing.
        if (_services is null || _provider is null || FormatFor(format ?? "pdf") is not { } chosen)
        {
            return;
        }

        var provider = _provider;
        // The ticked set is taken before the folder dialog opens, so ticks changed while it is
        // open do not alter what is saved.
        var ticked = _all.Where(row => row.IsTicked).ToArray();
        var folder = await _services.PickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return;
        }

        using var operation = _services.TryStartOperation("Saving ticked conversations", SizeFormat.Count(ticked.Length, "conversation"));
        if (operation is null)
        {
            return;
        }

        // The dates are read once, so moving the date button during a long save cannot split the
        // output across two ranges.
        var dates = ExportDates;
        var saved = 0;
        long messages = 0;
        var empty = new List<string>();
        try
        {
            foreach (var row in ticked)
            {
                var conversation = row.Conversation;
                var path = Path.Combine(folder, ConversationFileName(row, dates) + chosen.Extension);

                // A conversation with nothing inside the chosen dates is named in the summary rather than saved as an empty file.
                var hasMessages = await Task.Run(() => TranscriptExporter.HasMessagesInAsync(provider, conversation, dates, operation.CancellationToken), operation.CancellationToken).ConfigureAwait(true);
                if (!hasMessages)
                {
                    empty.Add(row.DisplayName);
                    continue;
                }

                // The display name travels with the conversation, so each file carries the name
                // shown in the list.
                messages += await Task.Run(() => chosen.Write(provider, row.Conversation with { DisplayName = row.DisplayName }, path, operation.CancellationToken), operation.CancellationToken).ConfigureAwait(true);
                saved++;
            }
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
            return;
        }
        catch (ExportDateRangeEmptyException exception)
        {
            operation.Fail(exception.Message);
            _services.ShowToast(exception.Message, false);
            return;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The conversations could not be saved there.", false);
            return;
        }

        var message = $"Saved {SizeFormat.Count(messages, "message")} from {SizeFormat.Count(saved, "conversation")} to {folder}.";
        if (empty.Count > 0)
        {
            message += " " + SizeFormat.Count(empty.Count, "conversation") + " had nothing in the chosen dates.";
        }

        operation.Complete(message);
        _services.ShowToast(message, true);
    }

    partial void OnSearchTermChanged(string value)
    {
        ClearMatches();
        RebuildRows();
        QueueMessageSearch(value);
    }

    partial void OnSelectedChanged(ConversationRowViewModel? value)
    {
        if (_disposed)
        {
            return;
        }

        // Keeps the matches only when the new selection is the conversation they belong to.
        ForgetMatchesUnless(value?.ChatRowId);

        // Audio and image preview state are page-level while transcripts are conversation-owned. Switching rows in the same session therefore has to leave no preview playing and no moved-from image overlay held for the page’s disposal.
        _audioPlayback?.Stop();
        (ImageViewer.CloseCommand as System.Windows.Input.ICommand)?.Execute(null);

        if (value is null)
        {
            Current = null;
            OnPropertyChanged(nameof(HasContent));
            ExportTranscriptCommand.NotifyCanExecuteChanged();
            ExportTranscriptHtmlCommand.NotifyCanExecuteChanged();
            ExportTranscriptCsvCommand.NotifyCanExecuteChanged();
            ExportTranscriptJsonCommand.NotifyCanExecuteChanged();
            ExportTranscriptPdfCommand.NotifyCanExecuteChanged();
            return;
        }

        if (_provider is null)
        {
            return;
        }

        // Any real selection takes the pane back from Recently Deleted.
        ShowRecentlyDeleted = false;
        // Transcripts are cached per chat row for the life of the page, so returning to a
        // conversation keeps its loaded pages. They are disposed with the page.
        if (!_transcripts.TryGetValue(value.ChatRowId, out var transcript))
        {
            transcript = new TranscriptViewModel(_provider, value.Conversation, _thumbnails, OpenAttachmentAsync, SaveAttachmentAsync, _names, DateFilter, value.DisplayName, AudioPlayback);
            _transcripts[value.ChatRowId] = transcript;
        }

        Current = transcript;

        // A jump queued by OpenConversationAt waits for this transcript; otherwise the transcript opens on its first page.
        if (_pendingJump is { } jump)
        {
            _pendingJump = null;
            _ = jump(transcript);
        }
        else
        {
            _ = transcript.EnsureFirstPageAsync();
        }

        OnPropertyChanged(nameof(HasContent));
        ExportTranscriptCommand.NotifyCanExecuteChanged();
        ExportTranscriptHtmlCommand.NotifyCanExecuteChanged();
        ExportTranscriptCsvCommand.NotifyCanExecuteChanged();
        ExportTranscriptJsonCommand.NotifyCanExecuteChanged();
        ExportTranscriptPdfCommand.NotifyCanExecuteChanged();
    }
}
