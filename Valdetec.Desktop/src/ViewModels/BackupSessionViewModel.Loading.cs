using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One open backup: its catalog, and the sections built on top of it.
/// Created once the backup is chosen; closing it releases the catalog.
/// </summary>
public sealed partial class BackupSessionViewModel : ViewModelBase, IAsyncDisposable
{
    [RelayCommand]
    private void SelectNav(SessionNavItemViewModel item)
    {
        // The view can pass a null parameter, which leaves the selection unchanged.
        if (item is not null) SelectedNav = item;
    }

    /// <summary>
    /// The sentence shown above the session when some of the backup's files are missing
    /// from its folder. Null while there is nothing to report, and again once it has been
    /// dismissed.
    /// </summary>
    [ObservableProperty]
    public partial string? MissingFilesText { get; set; }

    /// <summary>Completes once the missing-files strip has been shown, or has decided there
    /// is nothing to show.</summary>
    internal Task MissingFilesShown => _missingFilesStrip ?? Task.CompletedTask;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // This token spans the whole session, while cancellationToken covers only this call.
        // Everything started in the background uses the session token.
        var closing = _background.Token;
        Overview.WatchPreparation(Session.Preparation);

        if (Session.Catalog is IProgressiveBackupCatalog progressive && !progressive.IsReady)
        {
            Overview.ShowIndexPending();
            // Finishes in the background; closing the session cancels it.
            FinishIndexAsync(progressive, closing);
        }
        else
        {
            // The await stays on the window's thread, because the Overview is updated afterwards.
            await Overview.LoadAsync(cancellationToken).ConfigureAwait(true);
            // Closing the backup released its catalog; what was read is discarded with it.
            if (closing.IsCancellationRequested) return;
            LogShown("The totals");
        }

        // The picture behind the totals is started once, after the totals.
        _heroBackgroundLoad ??= Overview.LoadBackgroundAsync(_thumbnails, closing);

        // Everything below works on the file list and on each section's provider,
        // and both need the whole list, not just the catalog.
        try { await Session.Preparation.FileListReady.WaitAsync(cancellationToken).ConfigureAwait(true); }
        catch (OperationCanceledException) when (Session.Preparation.FileListReady.IsCanceled) { return; }

        // Sections are probed one at a time, and each presence is applied back on the window's
        // thread.
        foreach (var item in CategoryNav)
        {
            // Closing the backup stops this before probing any further section.
            if (closing.IsCancellationRequested) return;
            var presence = await CatalogTask.Run(item.Provider.ProbeAsync, cancellationToken)
                .ConfigureAwait(true);
            item.Apply(presence);
        }

        if (closing.IsCancellationRequested) return;
        // The command's availability is re-evaluated now that every section has been probed.
        ExportEverythingCommand.NotifyCanExecuteChanged();

        // Counting what each section holds runs in the background, after the totals.
        _backgroundWarmup ??= SummarizeAsync(closing);

        // This must start after _backgroundWarmup is assigned. ShowMissingFilesAsync waits on that
        // task only if it is already set, so starting earlier would let the strip appear before
        // the counts.
        _missingFilesStrip ??= ShowMissingFilesAsync(closing);

        // The messenger page is created once and kept for the rest of this backup.
        _messengerHub ??= CreateMessengerHub();

        // Looking for the installed messaging apps follows the section counts.
        _messengerBackgroundWarmup ??= WarmMessengersAsync(closing);
    }

    /// <summary>The missing-file count of this backup, counted once, whenever something
    /// asks first. Null when the backup cannot be read any more, in which case there is
    /// nothing to say.</summary>
    internal Task<MissingFilesCount?> MissingFilesAsync()
    {
        // The first caller starts the count and later callers share the same task, even after it
        // has finished. When the session's source is already disposed, nothing is stored, so each
        // later call returns null again.
        if (_missingFiles is null)
        {
            CancellationToken closing;
            // Reading Token from a disposed CancellationTokenSource throws
            // ObjectDisposedException, which is what happens once the session is closed.
            try { closing = _background.Token; }
            catch (ObjectDisposedException) { return Task.FromResult<MissingFilesCount?>(null); }
            _missingFiles = CountMissingFilesAsync(closing);
        }

        return _missingFiles;
    }

    /// <summary>Hides the missing-files strip.</summary>
    [RelayCommand]
    private void DismissMissingFiles() => MissingFilesText = null;

    /// <summary>Opens the Overview and runs its completeness check, through the same
    /// command the Overview itself uses.</summary>
    [RelayCommand]
    private async Task CheckMissingFilesAsync()
    {
        SelectedNav = _overviewItem;
        var check = Overview.Check.RunCommand;
        // When the check cannot run, for example because it is already running, this only switches
        // to the Overview.
        if (check.CanExecute(null)) await check.ExecuteAsync(null).ConfigureAwait(true);
    }

    private async Task ShowMissingFilesAsync(CancellationToken closing)
    {
        // The section counts come first; the strip follows them.
        try
        {
            // A warm-up that failed for any other reason still lets the strip show. Only closing
            // the session stops it.
            if (_backgroundWarmup is not null) await _backgroundWarmup.WaitAsync(closing).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { }

        var missing = await MissingFilesAsync().ConfigureAwait(true);
        // This covers both a null count (the backup can't be read, or counting failed) and a count
        // of zero.
        if (closing.IsCancellationRequested || missing is not { Missing: > 0 }) return;

        MissingFilesText = MissingFilesSentence(missing);
    }

    /// <summary>
    /// The sentence shown when some of a backup's files are not in its folder: how many,
    /// out of how many, and what to do. Internal, so that the two numbers can be checked
    /// without running a window.
    /// </summary>
    internal static string MissingFilesSentence(MissingFilesCount count)
    {
        ArgumentNullException.ThrowIfNull(count);
        // The singular form is used only for exactly one missing file. The caller never passes
        // zero.
        return (count.Missing == 1
            ? "1 of this backup's " + SizeFormat.Count(count.Files) + " files is missing"
            : SizeFormat.Count(count.Missing) + " of this backup's "
                + SizeFormat.Count(count.Files) + " files are missing")
            + " from its folder, so it was probably copied only partly. "
            + "Copy the whole backup folder again from where it came from, or back up the iPhone again. "
            + "Check this backup lists which files are missing.";
    }

    /// <summary>How many of the backup's files are not in its folder, counted off the
    /// window's thread. Null when the backup cannot be read any more.</summary>
    private async Task<MissingFilesCount?> CountMissingFilesAsync(CancellationToken cancellationToken)
    {
        // A backup without a check has nothing to count, so the result is null.
        var check = Session.Check;
        if (check is null) return null;

        try
        {
            using var step = BeginBackgroundStep("Checking that every file is in the backup's folder");
            // The continuation stays off the window's thread. The caller awaits with
            // ConfigureAwait(true), so MissingFilesText is still set on the window's thread.
            return await Task.Run(() => check.CountMissingAsync(cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex) { Log.Warning(ex, "The backup's missing files could not be counted."); return null; }
    }

    /// <summary>
    /// Starts looking for the installed messaging apps once the section counts are done,
    /// and reports its progress as a background step while it runs.
    /// </summary>
    private async Task WarmMessengersAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The section counts first.
            if (_backgroundWarmup is not null) await _backgroundWarmup.WaitAsync(cancellationToken).ConfigureAwait(true);

            // Never null here: InitializeAsync assigns _messengerHub before it starts this method.
            // Keep that order if either line moves.
            var hub = _messengerHub!;
            var discovery = hub.StartBackgroundLoad();
            // Progress is reported only while discovery is still running. The handler is removed
            // in finally, so the hub stops reporting into a step that has been disposed.
            if (!discovery.IsCompleted)
            {
                using var looking = BeginBackgroundStep(
                    "Looking for messaging apps", Session.Messengers.Adapters.Count);
                looking.Report(hub.DiscoveryChecked);
                hub.PropertyChanged += OnDiscoveryChanged;
                try { await discovery.WaitAsync(cancellationToken).ConfigureAwait(true); }
                finally { hub.PropertyChanged -= OnDiscoveryChanged; }

                void OnDiscoveryChanged(object? sender, PropertyChangedEventArgs e)
                    => looking.Report(hub.DiscoveryChecked);
            }
            // If discovery had already completed, this await is what brings its fault or
            // cancellation into the catches below.
            await discovery.WaitAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Warning(ex, "The background messenger warm-up stopped."); }
    }

    /// <summary>
    /// This is started without being awaited, so every failure has to end inside this method. The
    /// Overview is loaded once when the totals are ready, and again when the whole index is ready.
    /// </summary>
    private async Task FinishIndexAsync(IProgressiveBackupCatalog progressive, CancellationToken cancellationToken)
    {
        try
        {
            await progressive.TotalsReady.WaitAsync(cancellationToken).ConfigureAwait(true);
            await Overview.LoadAsync(cancellationToken).ConfigureAwait(true);
            LogShown("The totals");
            // The index can finish while the totals load. In that case the first load already saw
            // everything.
            if (!progressive.IsReady)
            {
                await progressive.Ready.WaitAsync(cancellationToken).ConfigureAwait(true);
                await Overview.LoadAsync(cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // The Overview says the truth: the totals went, not that they are still coming.
            Log.Warning(ex, "The background file list could not finish.");
            Overview.ShowIndexFailed();
        }
    }

    /// <summary>
    /// Counts what each available section holds, up to three at a time and the selected
    /// one first, then loads the Overview's photo and its photo counts.
    /// </summary>
    private async Task SummarizeAsync(CancellationToken cancellationToken)
    {
        // OrderBy is stable, so sections with equal priority keep their navigation order.
        var pending = CategoryNav.OrderBy(WarmupPriority).ToList();
        // Three at a time.
        var running = new List<Task>(3);

        using (var counting = BeginBackgroundStep(
            "Counting what's in each section",
            pending.Count(item => item.Availability == CategoryAvailability.Available)))
        {
            var counted = 0;

            while (pending.Count > 0 || running.Count > 0)
            {
                while (running.Count < 3 && pending.Count > 0)
                {
                    // The selected section is checked again each time a slot frees up. If the user
                    // switches sections mid-run, the new one is counted next. Remove returns false
                    // once it has been taken, and the queue's head is used instead.
                    var item = SelectedNav is { Provider: not null } selected && pending.Remove(selected)
                        ? selected
                        : TakeFirst(pending);
                    // Only sections that are available get counted.
                    if (item.Availability == CategoryAvailability.Available) running.Add(SummarizeOneAsync(item, cancellationToken));
                }

                // Nothing that is left can be counted.
                if (running.Count == 0) break;

                // SummarizeOneAsync turns every failure into item.Reason, so a finished task never
                // faults. The step advances once per started section, which matches its total of
                // available sections.
                var finished = await Task.WhenAny(running).ConfigureAwait(true);
                running.Remove(finished);
                counting.Report(++counted);
                // The running counts receive the same token. SummarizeOneAsync never throws, so
                // waiting for them cannot fail. Returning here skips Health, the Overview photo
                // and the photo counts.
                if (cancellationToken.IsCancellationRequested)
                {
                    await Task.WhenAll(running).ConfigureAwait(true);
                    return;
                }
            }
        }

        LogShown("Every category's count");

        // The Health numbers are read in the background once every count is in.
        if (!cancellationToken.IsCancellationRequested && _healthBackgroundWarmup is null)
            _healthBackgroundWarmup = WarmHealth();

        try
        {
            // Waits for the background picture before trying the Photos one.
            if (_heroBackgroundLoad is not null) await _heroBackgroundLoad.ConfigureAwait(true);
            // The Photos picture is tried only when no background picture was found.
            if (!Overview.HasHeroBackground)
            {
                var photosItem = CategoryNav.FirstOrDefault(item => item.Category == CategoryId.Photos);
                if (photosItem is { Availability: CategoryAvailability.Available } && photosItem.Provider is IPhotosProvider photos)
                    await Overview.LoadHeroAsync(photos, _thumbnails, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            Log.Warning(ex, "The Overview photo could not be loaded.");
        }
        finally
        {
            Overview.CompleteHeroDiscovery();
        }

        if (!cancellationToken.IsCancellationRequested)
        {
            var photosItem = CategoryNav.FirstOrDefault(item => item.Category == CategoryId.Photos);
            if (photosItem is { Availability: CategoryAvailability.Available } && photosItem.Provider is IPhotosProvider photos)
            {
                using var photoCounting = BeginBackgroundStep(
                    "Counting how many photos and videos are saved in full");
                await Overview.Photos.LoadAsync(photos, cancellationToken).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// Reads the Health overview, charts and records in one background step, so the
    /// section opens from what has already been read. A failure is only logged: the
    /// section reads again when it is opened.
    /// </summary>
    private Task WarmHealth()
    {
        var healthItem = CategoryNav.FirstOrDefault(item => item.Category == CategoryId.Health);
        if (healthItem is not { Availability: CategoryAvailability.Available } || healthItem.Provider is not IHealthProvider health)
            return Task.CompletedTask;

        // Off the window's thread.
        return Task.Run(async () =>
        {
            using var step = BeginBackgroundStep("Getting the Health charts ready");
            try
        {
            // CancellationToken.None: closing the session does not stop these reads. The three run
            // at the same time, and any failure is only logged.
            await Task.WhenAll(
                health.GetOverviewAsync(CancellationToken.None),
                health.GetChartsAsync(CancellationToken.None),
                health.GetRecordsAsync(CancellationToken.None))
                .ConfigureAwait(false);
        }
        catch (Exception ex) { Log.Warning(ex, "The background Health read stopped."); }
        });
    }

    // Logs how long after the backup was shown something appeared.
    private void LogShown(string what) => Log.Information(
        "{What} shown {Milliseconds} ms after the backup was shown.",
        what, (long)Stopwatch.GetElapsedTime(_shownAt).TotalMilliseconds);

    private static async Task SummarizeOneAsync(SessionNavItemViewModel item, CancellationToken cancellationToken)
    {
        try
        {
            // Photos is counted through its asset count over every scope, not through
            // SummarizeAsync.
            if (item.Provider is IPhotosProvider photos)
            {
                var counts = await CatalogTask.Run(
                    token => photos.CountAssetsAsync(new PhotoAssetQuery(PhotoScope.All), token),
                    cancellationToken).ConfigureAwait(true);
                item.CountText = SizeFormat.Count(counts.TotalCount);
                return;
            }

            var summary = await CatalogTask.Run(item.Provider.SummarizeAsync, cancellationToken)
                .ConfigureAwait(true);
            item.CountText = SizeFormat.Count(summary.ItemCount);
            // A null note leaves any earlier reason in place.
            if (summary.Note is not null) item.Reason = summary.Note;

            // Reading the number is not reading the list: Messages also reads its
            // conversations here.
            if (item.Provider is IMessagesProvider messages)
                await CatalogTask.Run(messages.ListConversationsAsync, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) { }
        catch (BackupException ex)
        {
            // The provider's own message says what happened.
            item.Reason = ex.Message;
        }
        catch (Exception ex)
        {
            // Anything else: the category stays, with a general reason.
            Log.Warning(ex, "Counting {Category} failed during the background warm-up.", item.Title);
            item.Reason = "Valdetec couldn't read this category from this backup. " +
                          "Everything else in the backup is still available.";
        }
    }

    /// <summary>
    /// Precondition: the list is not empty.
    /// </summary>
    private static SessionNavItemViewModel TakeFirst(List<SessionNavItemViewModel> items)
    {
        var first = items[0];
        items.RemoveAt(0);
        return first;
    }

    /// <summary>
    /// The order in which the categories are counted, lowest first; Photos comes last.
    /// </summary>
    private static int WarmupPriority(SessionNavItemViewModel item) => item.Category switch
    {
        CategoryId.Messages => 1,
        CategoryId.Notes => 2,
        CategoryId.MoreData => 3,
        CategoryId.Calls => 5,
        CategoryId.Contacts => 6,
        CategoryId.Calendar => 7,
        CategoryId.Photos => 10,
        _ => 9,
    };

    /// <summary>
    /// The Messages callback is passed only when this backup has a Messages section, and null
    /// otherwise.
    /// </summary>
    private MessengerHubPageViewModel CreateMessengerHub() => new MessengerHubPageViewModel(
        Session, ShowAppFilesAsync, _services,
        CategoryNav.Any(item => item.Category == CategoryId.Messages) ? ShowMessagesAsync : null,
        ShowFilesAsync);

    private Task ShowMessagesAsync()
    {
        var item = CategoryNav.FirstOrDefault(entry => entry.Category == CategoryId.Messages);
        if (item is not null) SelectedNav = item;
        return Task.CompletedTask;
    }

    /// <summary>Selects the backup's Files section and waits until it has been
    /// initialized.</summary>
    public async Task ShowFilesAsync()
    {
        SelectedNav = _filesItem;
        // This waits only if the Files initialization has already been started, and returns at
        // once otherwise.
        await (_filesInitialized ?? Task.CompletedTask).ConfigureAwait(true);
    }

    private async Task ActivateAsync(SessionNavItemViewModel item)
    {
        var started = Stopwatch.GetTimestamp();
        // Add returns true only on the first visit. The log line is in finally, so it is written
        // even if the page fails to load.
        var firstVisit = _visited.Add(item);
        try
        {
            await ShowPageAsync(item).ConfigureAwait(true);
        }
        finally
        {
            if (firstVisit && item != _overviewItem)
            {
                Log.Information(
                    "First visit to {Section}: ready after {Milliseconds} ms ({SinceOpen} ms after the backup was shown).",
                    item.Title, (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    (long)Stopwatch.GetElapsedTime(_shownAt).TotalMilliseconds);
            }
        }
    }

    private async Task ShowPageAsync(SessionNavItemViewModel item)
    {
        // Each item's page is created once and reused on every later visit.
        var page = _pages.TryGetValue(item, out var existing) ? existing : Realize(item, CreatePage(item));
        // Only the page being shown is active.
        foreach (var realized in RealizedPages) realized.IsActive = ReferenceEquals(realized, page);

        switch (page)
        {
            case FilesViewModel files:
                // Started once per backup and shared afterwards, so going back to the
                // backup's Files does not read the same list a second time.
                _filesInitialized ??= files.InitializeAsync(CancellationToken.None);
                // CancellationToken.None ties the shared initialization to the backup, not to one
                // visit.
                await _filesInitialized.ConfigureAwait(true);
                break;

            case ContactsPageViewModel contacts:
                await contacts.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case MessagesPageViewModel messages:
                await messages.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case PhotosPageViewModel photos:
                await photos.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case RecordsPageViewModel records:
                await records.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case HealthPageViewModel health:
                await health.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case CalendarPageViewModel calendar:
                await calendar.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case MessengerHubPageViewModel hub:
                // Loaded when opened rather than when the page is created.
                await hub.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case MoreDataPageViewModel moreData:
                await moreData.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case SpaceExplorerViewModel space:
                await space.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case ICloudSyncPageViewModel iCloudSync:
                await iCloudSync.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case TimelinePageViewModel timeline:
                await timeline.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case YearPageViewModel year:
                await year.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case StatisticsPageViewModel statistics:
                await statistics.EnsureLoadedAsync().ConfigureAwait(true);
                break;

            case PersonHistoryPageViewModel personHistory:
                await personHistory.EnsureLoadedAsync().ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// Keeps a page once it has been shown, so going back to it finds it as it was left.
    /// A records table, on its own or inside Health, follows the backup's read activity.
    /// </summary>
    private SessionPageViewModel Realize(SessionNavItemViewModel item, SessionPageViewModel page)
    {
        (page as RecordsPageViewModel ?? (page as HealthPageViewModel)?.Table)?.WatchReads(Session.ReadActivity);

        _pages[item] = page;
        // This keeps each page listed once, even if the same instance is realized for more than
        // one item.
        if (!RealizedPages.Contains(page)) RealizedPages.Add(page);
        return page;
    }

    private SessionPageViewModel CreatePage(SessionNavItemViewModel item) => CreatePage(item, _services);
}
