/*
 * Keeps every fetched message in oldest-first order with two provider cursors, and builds the
 * bound Items list of day markers and bubbles from those messages. Every read runs through
 * CatalogTask under one lifetime token, and IsLoading lets only one read run at a time. A jump
 * asked for during a read is stored and replayed when that read finishes. JumpToAsync and
 * ShowDeletedAsync replace the whole window around a target, while the paging commands and
 * EnsureFirstPageAsync grow it at either end. The date filter only decides which loaded messages
 * become items, and disposal cancels reads and stops later state changes.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// A conversation's transcript paged by the provider's opaque cursors. Only the cursors hold
/// position — the collection is a materialised window of whatever is loaded. Loading more mutates
/// this collection in place: prepend/append, never a reset. Accepts both the real
/// backup provider and the demo provider.
/// </summary>
public sealed partial class TranscriptViewModel : ViewModelBase, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Rows per read for the paging commands; the jump windows ask for 30 on each side instead.
    /// </summary>
    private const int PageSize = 60;

    private readonly IMessagesProvider _provider;
    private readonly MessageAudioPlayback _audio;
    private readonly ThumbnailLoader? _thumbnails;
    private readonly Func<MessageAttachment, Task>? _openAttachment;
    private readonly Func<MessageAttachment, Task>? _saveAttachment;
    private readonly HandleResolver? _names;
    private readonly DateFilterViewModel _dateFilter;
    /// <summary>
    /// Every fetched message in oldest-first order, whether or not the date filter hides it; Items
    /// is always derived from this list.
    /// </summary>
    private readonly List<Message> _loadedMessages = new();
    /// <summary>
    /// Its token goes to every CatalogTask read; Dispose cancels it, and the catch clauses swallow
    /// the resulting OperationCanceledException only once _disposed is set.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _disposed;
    /// <summary>
    /// The most recent older-page read, kept so DisposeAsync can wait for it to settle.
    /// </summary>
    private Task<MessagePage>? _pageRead;
    /// <summary>
    /// Because LoadPageAsync only fills this while it is null, it holds the first non-blank service
    /// found and is never replaced afterwards.
    /// </summary>
    private string? _latestMessageService;
    /// <summary>
    /// A null cursor means nothing further in that direction; HasEarlier and HasLater mirror these
    /// two fields.
    /// </summary>
    private MessageCursor? _older;
    private MessageCursor? _newer;
    /// <summary>
    /// Holds at most one pending jump, so a newer request made during the same read overwrites an
    /// older one.
    /// </summary>
    private Func<Task>? _queuedJump;

    /// <summary>
    /// Holds DayMarkerViewModel and BubbleViewModel objects in display order.
    /// </summary>
    public AvaloniaList<object> Items { get; } = new();

    internal TranscriptViewModel(
        IMessagesProvider provider,
        Conversation conversation,
        ThumbnailLoader? thumbnails = null,
        Func<MessageAttachment, Task>? openAttachment = null,
        Func<MessageAttachment, Task>? saveAttachment = null,
        HandleResolver? names = null,
        DateFilterViewModel? dateFilter = null,
        string? title = null,
        MessageAudioPlayback? audio = null)
    {
        _provider = provider;
        _audio = audio!;
        _thumbnails = thumbnails;
        _openAttachment = openAttachment;
        _saveAttachment = saveAttachment;
        _names = names;
        _dateFilter = dateFilter ?? new DateFilterViewModel();
        Conversation = conversation;
        Title = title ?? conversation.DisplayName;
    }

    public Conversation Conversation { get; }
    public string Title { get; }
    public string SubtitleText
    {
        get
        {
            // The demo provider supplies its own summary; otherwise the count text is used,
            // prefixed with the service and a middle dot when a service is known.
            var history = (_provider as DemoMessagesProvider)?.HistorySummary(Conversation)
                ?? SizeFormat.Count(Conversation.MessageCount, "message");
            var latestService = _latestMessageService ?? Conversation.Service;
            return string.IsNullOrEmpty(latestService) ? history : $"{latestService} · {history}";
        }
    }
    /// <summary>
    /// Raised just before older items are inserted at the top, and only for prepends.
    /// </summary>
    internal event EventHandler? PrependingMessages;
    internal event EventHandler<BubbleViewModel>? ScrollToMessageRequested;
    /// <summary>
    /// The last revealed bubble; nothing in this class clears it.
    /// </summary>
    internal BubbleViewModel? PendingJumpTarget { get; private set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoadLaterCommand))]
    private bool _hasLater;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoadEarlierCommand)), NotifyCanExecuteChangedFor(nameof(LoadLaterCommand))]
    private bool _isLoading;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LoadEarlierCommand)), NotifyPropertyChangedFor(nameof(ShowLoadEarlier))]
    private bool _hasEarlier;

    /// <summary>
    /// A non-null error makes ShowLoadEarlier true even without an older cursor, which keeps the
    /// load-earlier command available as a retry.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLoadError)), NotifyPropertyChangedFor(nameof(ShowLoadEarlier)), NotifyCanExecuteChangedFor(nameof(LoadEarlierCommand))]
    private string? _loadError;

    public bool HasLoadError => LoadError is not null;
    public bool ShowLoadEarlier => HasEarlier || HasLoadError;
    /// <summary>
    /// Incremented after every change to Items.
    /// </summary>
    [ObservableProperty] private int _version;

    /// <summary>
    /// Find (or fetch) a message and leave it highlighted. Reads run through CatalogTask so the
    /// UI thread never waits on database or disk I/O.
    /// </summary>
    public async Task JumpToAsync(long rowId)
    {
        if (_disposed)
        {
            return;
        }
        // The stored jump is replayed by TakeQueuedJump or RunQueuedJump once the running read
        // finishes.
        if (IsLoading)
        {
            _queuedJump = () => JumpToAsync(rowId);
            return;
        }
        var target = FindBubble(rowId);
        if (target is null)
        {
            IsLoading = true;
            LoadError = null;
            try
            {
                // The provider page is reversed into oldest-first order, and ShowWindow then
                // replaces both the loaded list and both cursors.
                var page = await CatalogTask.Run(token => _provider.GetMessagesAroundAsync(
                    Conversation.ChatRowId, rowId, before: 30, after: 30, token), _lifetime.Token).ConfigureAwait(true);
                // The read may finish after disposal, so state is left untouched in that case.
                if (_disposed)
                {
                    return;
                }
                ShowWindow(page.Messages.Reverse().ToList(), page.OlderMessages, page.NewerMessages);
            }
            catch (OperationCanceledException) when (_disposed)
            {
                return;
            }
            catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException)
            {
                LoadError = "That message could not be loaded.";
            }
            finally
            {
                IsLoading = false;
            }
            // A jump queued while this read ran takes over: it runs instead, and this target is
            // not revealed.
            var queuedJump = TakeQueuedJump();
            if (queuedJump is not null)
            {
                await queuedJump().ConfigureAwait(true);
                return;
            }
            // Still null if the row was not in the window, the read failed, or the date filter
            // hides it; Reveal then does nothing.
            target = FindBubble(rowId);
        }
        Reveal(target);
    }

    /// <summary>Open the window around a deleted message, placed between its neighbours.</summary>
    public async Task ShowDeletedAsync(Message deleted)
    {
        ArgumentNullException.ThrowIfNull(deleted);
        if (_disposed)
        {
            return;
        }
        if (IsLoading)
        {
            _queuedJump = () => ShowDeletedAsync(deleted);
            return;
        }
        var target = FindBubble(deleted.RowId);
        // A deleted message without a Time falls back to the first page and highlights nothing.
        if (target is null && !deleted.Time.HasValue)
        {
            await EnsureFirstPageAsync().ConfigureAwait(true);
            return;
        }
        if (target is null)
        {
            IsLoading = true;
            LoadError = null;
            try
            {
                // The cursor sits at the deleted row, so one read takes up to 30 messages before
                // it and the next takes up to 30 after it, one after the other in a single
                // CatalogTask.
                var place = new MessageCursor(deleted.RawDate, deleted.RowId);
                var (page, newer) = await CatalogTask.Run(async token =>
                {
                    var older = await _provider.GetMessagesAsync(Conversation.ChatRowId, place, 30, token)
                        .ConfigureAwait(false);
                    var newerPage = await _provider.GetNewerMessagesAsync(Conversation.ChatRowId, place, 30, token)
                        .ConfigureAwait(false);
                    return (older, newerPage);
                }, _lifetime.Token).ConfigureAwait(true);
                if (_disposed)
                {
                    return;
                }
                // The window is the older page reversed, then the deleted message itself, which
                // the provider does not return, then the newer page reversed; the cursors come
                // from the two outer ends.
                var window = new List<Message>();
                window.AddRange(page.Messages.Reverse());
                window.Add(deleted);
                window.AddRange(newer.Messages.Reverse());
                ShowWindow(window, page.OlderMessages, newer.NewerMessages);
            }
            catch (OperationCanceledException) when (_disposed)
            {
                return;
            }
            catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException)
            {
                LoadError = "The messages around that one could not be loaded.";
            }
            finally
            {
                IsLoading = false;
            }
            var queuedJump = TakeQueuedJump();
            if (queuedJump is not null)
            {
                await queuedJump().ConfigureAwait(true);
                return;
            }
            target = FindBubble(deleted.RowId);
        }
        Reveal(target);
    }

    /// <summary>
    /// Replaces everything rather than extending it, so the new cursors govern all later paging.
    /// </summary>
    private void ShowWindow(List<Message> messages, MessageCursor? older, MessageCursor? newer)
    {
        _loadedMessages.Clear();
        _loadedMessages.AddRange(messages);
        _older = older;
        _newer = newer;
        HasEarlier = _older is not null;
        HasLater = _newer is not null;
        Items.Clear();
        Items.AddRange(CreateItems(messages));
        RecomputeRuns();
        OnPropertyChanged(nameof(SubtitleText));
        Version++;
    }

    private void Reveal(BubbleViewModel? target)
    {
        if (target is null)
        {
            return;
        }
        // Only the target ends up highlighted, and every other bubble is cleared.
        foreach (var bubble in Items.OfType<BubbleViewModel>())
        {
            bubble.IsHighlighted = ReferenceEquals(bubble, target);
        }
        PendingJumpTarget = target;
        ScrollToMessageRequested?.Invoke(this, target);
    }

    /// <summary>
    /// Searches Items rather than _loadedMessages, so a loaded message hidden by the date filter is
    /// not found and a fresh window is fetched.
    /// </summary>
    private BubbleViewModel? FindBubble(long rowId) =>
        Items.OfType<BubbleViewModel>().FirstOrDefault(bubble => bubble.Message.RowId == rowId);

    private Func<Task>? TakeQueuedJump()
    {
        // After disposal any stored jump is dropped instead of returned.
        var queued = _disposed ? null : _queuedJump;
        _queuedJump = null;
        return queued;
    }

    private void RunQueuedJump()
    {
        var queued = TakeQueuedJump();
        // Starts the queued jump without awaiting it; it runs after IsLoading is cleared, so it is
        // not queued again.
        queued?.Invoke();
    }

    private bool CanLoadLater() => !_disposed && !IsLoading && HasLater;
    [RelayCommand(CanExecute = nameof(CanLoadLater))]
    private async Task LoadLaterAsync()
    {
        var after = _newer;
        if (after is null || IsLoading || _disposed)
        {
            return;
        }
        IsLoading = true;
        try
        {
            var page = await CatalogTask.Run(token => _provider.GetNewerMessagesAsync(
                Conversation.ChatRowId, after, PageSize, token), _lifetime.Token).ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }
            _newer = page.NewerMessages;
            HasLater = _newer is not null;
            // Reversed into oldest-first order and appended after the newest loaded message.
            var messages = page.Messages.Reverse().ToList();
            var previousNewest = _loadedMessages.LastOrDefault();
            DateTimeOffset? previousDay = previousNewest?.Time is DateTimeOffset time ? time.LocalDateTime.Date : null;
            _loadedMessages.AddRange(messages);
            var more = CreateItems(messages);
            // If the last loaded message and the new page's first message fall on the same local
            // day, the page's leading day marker is dropped so that day has one header.
            if (more.FirstOrDefault() is DayMarkerViewModel firstDay && previousDay == firstDay.Day)
            {
                more.RemoveAt(0);
            }
            Items.AddRange(more);
            RecomputeRuns();
            Version++;
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException)
        {
            LoadError = "Newer messages could not be loaded.";
        }
        finally
        {
            IsLoading = false;
            RunQueuedJump();
        }
    }

    private void RecomputeRuns() => BubbleViewModel.MarkRuns(Items);
    public async Task EnsureFirstPageAsync()
    {
        if (_disposed || IsLoading)
        {
            return;
        }
        // The first page is read only when nothing is loaded yet, and then older pages are filled
        // in to reach the date range.
        if (_loadedMessages.Count == 0)
        {
            await LoadPageAsync(prepend: false).ConfigureAwait(true);
        }
        await LoadBackToDateRangeAsync().ConfigureAwait(true);
    }

    private async Task LoadBackToDateRangeAsync()
    {
        // Keeps reading older pages while the oldest timed message lies at or after the filter's
        // end, and stops on disposal, an error, or no older cursor.
        while (!_disposed && !IsLoading && HasEarlier && !HasLoadError && OldestLoadedIsAfterDateRange())
        {
            await LoadPageAsync(prepend: true).ConfigureAwait(true);
        }
    }

    private bool OldestLoadedIsAfterDateRange()
    {
        if (_dateFilter.IsAllDates || _dateFilter.HasInvalidRange || _dateFilter.Filter.Range.EndExclusive is not { } end)
        {
            return false;
        }
        // Untimed messages are skipped; if none has a time, oldest is null, the lifted comparison
        // is false, and the loop stops.
        var oldest = _loadedMessages.FirstOrDefault(message => message.Time.HasValue)?.Time;
        return oldest >= end;
    }

    private bool CanLoadEarlier() => !_disposed && !IsLoading && ShowLoadEarlier;

    [RelayCommand(CanExecute = nameof(CanLoadEarlier))]
    private Task LoadEarlierAsync() => LoadPageAsync(prepend: _loadedMessages.Count > 0);
    private async Task LoadPageAsync(bool prepend)
    {
        if (_disposed || IsLoading)
        {
            return;
        }
        IsLoading = true;
        LoadError = null;
        try
        {
            // The cursor is captured before the read starts; it is null on the very first read.
            var before = _older;
            _pageRead = CatalogTask.Run(token => _provider.GetMessagesAsync(
                Conversation.ChatRowId, before, PageSize, token), _lifetime.Token);
            var page = await _pageRead.ConfigureAwait(true);
            if (_disposed)
            {
                return;
            }
            if (prepend)
            {
                PrependingMessages?.Invoke(this, EventArgs.Empty);
            }
            _older = page.OlderMessages;
            HasEarlier = _older is not null;
            var messages = page.Messages.Reverse().ToList();
            if (prepend)
            {
                _loadedMessages.InsertRange(0, messages);
            }
            else
            {
                _loadedMessages.AddRange(messages);
            }
            // While still unset, the page is scanned newest-first for the first non-blank service.
            var latestService = _latestMessageService ?? messages.AsEnumerable().Reverse()
                .Select(message => message.Service).FirstOrDefault(service => !string.IsNullOrWhiteSpace(service));
            if (!string.Equals(_latestMessageService, latestService, StringComparison.Ordinal))
            {
                _latestMessageService = latestService;
            }
            OnPropertyChanged(nameof(SubtitleText));
            var items = CreateItems(messages);
            // When the older page's last day marker matches the current top marker, the top marker
            // is removed, so that day's header comes from the new page and sits above both parts.
            if (prepend && items.Count > 0
                && Items.FirstOrDefault() is DayMarkerViewModel nextStart
                && items.OfType<DayMarkerViewModel>().LastOrDefault()?.Day == nextStart.Day)
            {
                Items.RemoveAt(0);
            }
            if (prepend)
            {
                Items.InsertRange(0, items);
            }
            else
            {
                Items.AddRange(items);
            }
            RecomputeRuns();
            Version++;
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        catch (Exception ex) when (ex is BackupException or IOException or UnauthorizedAccessException)
        {
            // Keep the already-visible transcript: a later "load earlier" may still succeed.
            if (!_disposed)
            {
                LoadError = "Messages could not be loaded. Try loading earlier messages again.";
            }
        }
        finally
        {
            IsLoading = false;
            RunQueuedJump();
        }
    }

    /// <summary>
    /// Rebuilds from all loaded messages without reading; EnsureFirstPageAsync is what reads back
    /// toward the range.
    /// </summary>
    public void ApplyDateFilter()
    {
        Items.Clear();
        Items.AddRange(CreateItems(_loadedMessages));
        RecomputeRuns();
        Version++;
    }

    private List<object> CreateItems(IEnumerable<Message> messages)
    {
        var items = new List<object>();
        DateTimeOffset? currentDay = null;
        // A marker is added whenever the local calendar day changes between included messages; an
        // untimed message gets no marker and leaves currentDay unchanged.
        foreach (var message in messages.Where(message => _dateFilter.Includes(message.Time)))
        {
            if (message.Time?.LocalDateTime.Date is { } localDate && new DateTimeOffset(localDate) is var day
                && day != currentDay)
            {
                currentDay = day;
                items.Add(new DayMarkerViewModel(day));
            }
            // Every bubble gets the conversation's service, not the message's own service.
            items.Add(new BubbleViewModel(
                message, Conversation.IsGroup, _thumbnails, _openAttachment, _saveAttachment, _names, Conversation.Service,
                _audio));
        }
        return items;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first so continuations of running reads see disposal; then reads are
        // cancelled, bubbles unrealized, and both commands re-query CanExecute, which now returns
        // false.
        _disposed = true;
        _queuedJump = null;
        _lifetime.Cancel();
        _lifetime.Dispose();
        foreach (var bubble in Items.OfType<BubbleViewModel>())
        {
            bubble.Unrealize();
        }
        LoadEarlierCommand.NotifyCanExecuteChanged();
        LoadLaterCommand.NotifyCanExecuteChanged();
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // Only the latest LoadPageAsync read is awaited here; cancellation and the expected backup
        // and IO failures from it are swallowed.
        if (_pageRead is null)
        {
            return;
        }
        try
        {
            await _pageRead.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or BackupException or IOException
            or UnauthorizedAccessException)
        {
        }
    }
}
