using System.Globalization;
using Avalonia.Collections;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Services;
using Valdetec.Core.Catalog;
using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Builders for the built-in categories that keep strongly-typed, per-row context —
/// each one a one-call wiring of <see cref="RecordsPageViewModel"/>, not a view model of its own.
/// Adding a record-style category here is what gives it a unified grid; no new UI is needed.
/// </summary>
public static class RecordsPages
{
    // Filter-chip keys, spelled once.
    private const string VoicemailKey = "voicemail";
    private const string SpamKey = "spam";
    private const string DeletedKey = "deleted";
    private const string AllRecordingsKey = "recordings";
    private const string FavoritesKey = "favorites";
    private const string RecentlyDeletedKey = "recently-deleted";
    /// <summary>
    /// The prefix keeps a folder named like a smart-list key, such as "favorites", from colliding
    /// with that key.
    /// </summary>
    private const string FolderKeyPrefix = "folder:";

    /// <summary>
    /// A null chip is the default "All" option and applies no list filter.
    /// </summary>
    private static RecordsFilterOption[] VoicemailLists() =>
        [
            new("All", chip: null, isDefault: true),
            new("Voicemail", VoicemailKey, isDefault: false),
            new("Spam", SpamKey, isDefault: false),
            new("Deleted", DeletedKey, isDefault: false),
        ];

    /// <summary>
    /// Any list value other than SpamSender or Deleted counts as Voicemail. A deleted voicemail
    /// flagged as spam appears only under Deleted, although its text reads "Deleted · Spam".
    /// </summary>
    private static bool IsInVoicemailList(VoicemailRecord voicemail, string list) => voicemail.List switch
    {
        VoicemailList.SpamSender => list is SpamKey,
        VoicemailList.Deleted => list is DeletedKey,
        _ => list is VoicemailKey,
    };

    internal static string VoicemailListText(VoicemailRecord voicemail) => voicemail.List switch
    {
        VoicemailList.SpamSender => "Spam",
        VoicemailList.Deleted => voicemail.IsSpam ? "Deleted · Spam" : "Deleted",
        _ => "Voicemail",
    };
    internal static void FillVoiceMemoLists(
        System.Collections.Generic.ICollection<RecordsFilterOption> lists,
        System.Collections.Generic.IReadOnlyList<VoiceMemoRecord> recordings,
        System.Collections.Generic.IReadOnlyList<string> folders)
    {
        System.ArgumentNullException.ThrowIfNull(lists);
        lists.Clear();
        var smartLists = new System.Collections.Generic.List<RecordsFilterOption>();
        // "All Recordings" leaves out deleted items, so it differs from "All" only when some
        // recording is deleted.
        if (System.Linq.Enumerable.Any(recordings, recording => recording.IsDeleted))
        {
            smartLists.Add(new("All Recordings", AllRecordingsKey, false));
        }
        smartLists.Add(new("Favorites", FavoritesKey, false));
        smartLists.Add(new("Recently Deleted", RecentlyDeletedKey, false));
        smartLists.AddRange(System.Linq.Enumerable.Select(folders, folder => new RecordsFilterOption(folder, FolderKeyPrefix + folder, false)));
        // If no chip would match even one recording, the method returns with lists empty and
        // offers no "All" chip either. For example, with no deleted or favorite recordings and no
        // recording in any listed folder, no chips are shown.
        if (!System.Linq.Enumerable.Any(smartLists, chip => IsInAnyVoiceMemoList(chip.Key, recordings)))
        {
            return;
        }
        lists.Add(new RecordsFilterOption("All", chip: null, isDefault: true));
        foreach (var chip in smartLists)
        {
            lists.Add(chip);
        }
    }

    private static bool IsInAnyVoiceMemoList(string? list, System.Collections.Generic.IReadOnlyList<VoiceMemoRecord> recordings) =>
        System.Linq.Enumerable.Any(recordings, recording => IsInVoiceMemoList(recording, list));

    /// <summary>
    /// Recently Deleted shows only deleted recordings, and every other list leaves them out. A null
    /// or unknown key matches nothing. Folder keys are compared ordinally and case-sensitively
    /// after the prefix is removed, so "folder:Work" matches only the folder "Work".
    /// </summary>
    internal static bool IsInVoiceMemoList(VoiceMemoRecord recording, string? list) =>
        list is RecentlyDeletedKey
            ? recording.IsDeleted
            : !recording.IsDeleted && list switch
            {
                AllRecordingsKey => true,
                FavoritesKey => recording.IsFavorite,
                { } folders when folders.StartsWith(FolderKeyPrefix, System.StringComparison.Ordinal) =>
                    string.Equals(recording.Folder, folders[FolderKeyPrefix.Length..], System.StringComparison.Ordinal),
                _ => false,
            };

    /// <summary>
    /// A deleted recording with a folder reads as "Recently Deleted · Work". Without a folder it
    /// reads as "Recently Deleted".
    /// </summary>
    internal static string VoiceMemoFolderText(VoiceMemoRecord recording) => recording.IsDeleted
        ? recording.Folder is null ? "Recently Deleted" : $"Recently Deleted · {recording.Folder}"
        : recording.Folder ?? "—";

    /// <summary>
    /// Evicted matters only when the audio is absent, and it distinguishes audio kept in iCloud
    /// from audio that is simply missing.
    /// </summary>
    internal static string VoiceMemoAudioText(VoiceMemoRecord recording) => !recording.AudioInBackup
        ? (recording.IsEvicted ? "In iCloud, not in this backup" : "Not in this backup")
        : "In this backup";

    /// <summary>Call History: contact, address, location, calling code, duration, and direction or service.</summary>
    public static RecordsPageViewModel CallHistory(
        BackupSession session, SessionNavItemViewModel item, SessionServices? services)
    {
        var provider = session.Categories.Find<ICallHistoryProvider>();
        // The loader reassigns this captured list, and every sort key, action and default sort
        // reads it by row index, so row i must always be built from records[i].
        IReadOnlyList<CallRecord> records = System.Array.Empty<CallRecord>();
        return new RecordsPageViewModel(
            label: "Calls",
            singular: "call",
            title: "Calls",
            columns:
            [
                new("When", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].When)),
                new("Name", 160),
                new("Number or address", 170, numeric: true, sortable: true),
                new("Location", 150),
                new("Country/region", 170, sortable: false),
                new("Direction", 90, sortable: true),
                new("Service", 120, sortable: false),
                new("Duration", 80, numeric: true, sortable: true,
                    RecordsSortKey.Number(index => records[index].Direction == CallDirection.Missed ? null : records[index].DurationSeconds)),
                new("More information", 240, sortable: false),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                // A backup without this category has no provider. The grid then stays empty, and
                // the selection action above is null.
                if (provider is null) return System.Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                var names = await session.Names.GetAsync(ct).ConfigureAwait(false);
                var rows = new System.Collections.Generic.List<IReadOnlyList<string>>();
                // Rows are projected in the same order as records, which keeps a row's Index valid
                // as an index into records for sorting, export and actions.
                rows.AddRange(records.Select(c => (IReadOnlyList<string>)new[]
                {
                    SizeFormat.DateTime(c.When),
                    string.IsNullOrWhiteSpace(c.Name)
                        ? names?.ResolveName(c.Address) ?? "—"
                        : c.Name!,
                    PhoneNumberDisplay.Format(c.Address),
                    string.IsNullOrWhiteSpace(c.Location) ? "—" : c.Location!,
                    c.CountryOrRegion,
                    CallDirectionText(c),
                    c.Kind,
                    c.Direction == CallDirection.Missed ? "—" : Duration(c.DurationSeconds),
                    CallDetails(c),
                }));
                return rows;
            },
            selectionAction: provider is null
                ? null
                : new RecordsSelectionAction(
                    "Save selected calls…",
                    async (selected, cancellationToken) =>
                    {
                        if (services is null) return null;
                        string? path = await services.PickSaveFileAsync(SaveFileRequest.Csv(
                            "Save selected calls", services.Stamped("Selected calls"))).ConfigureAwait(true);
                        if (path is null) return null;
                        // The chosen records are fixed in an array before the background write, so
                        // the file and the count in the messages cover the same rows.
                        var chosen = selected.Select(row => records[row.Index]).ToArray();
                        using var operation = services.TryStartOperation("Exporting selected calls", path);
                        if (operation is null) return null;
                        try
                        {
                            // The CSV is written on a thread-pool thread to keep the UI
                            // responsive. ConfigureAwait(true) brings the rest back to the
                            // captured context for the operation and toast calls.
                            await Task.Run(
                                () => SaveAs.WriteAsync(path, fresh => CsvWriter.WriteAsync(fresh, new[]
                                {
                                    "Record ID", "When", "Name", "Number or address", "Location", "Country/region",
                                    "ISO country code", "Direction", "Kind", "Duration seconds",
                                    "Service identifier", "Call type code", "Disconnect cause code",
                                    "Read", "Has message", "Emergency call",
                                    "Verification status", "Blocked by extension", "Unique ID", "Conversation ID",
                                }, chosen.Select(CallExportCells), operation.CancellationToken)),
                                operation.CancellationToken).ConfigureAwait(true);
                            var message = $"Saved {SizeFormat.Count(chosen.Length, "call")} to {Path.GetFileName(path)}.";
                            operation.Complete(message);
                            services.ShowToast($"Saved {SizeFormat.Count(chosen.Length, "call")} to {path}.", true);
                        }
                        catch (OperationCanceledException)
                        {
                            operation.ReportCancelled("Export stopped.");
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        {
                            operation.Fail(error.Message);
                            services.ShowToast("The selected calls could not be saved there.", false);
                        }
                        // The outcome is already reported through the operation and a toast, so no
                        // extra message is returned.
                        return null;
                    }),
            date: index => records[index].When);
    }

    /// <summary>
    /// Voicemail: time, caller, number, duration, list, audio availability, spam flag,
    /// and transcript when present.
    /// </summary>
    public static RecordsPageViewModel Voicemail(
        BackupSession session, SessionNavItemViewModel item, SessionServices? services,
        Func<IReadOnlyList<BackupEntry>, Task> extract)
    {
        var provider = session.Categories.Find<IVoicemailProvider>();
        IReadOnlyList<VoicemailRecord> records = System.Array.Empty<VoicemailRecord>();
        IReadOnlyDictionary<long, string> transcripts = new System.Collections.Generic.Dictionary<long, string>();
        var player = new VoicemailPlayer();
        RecordsRowViewModel? playing = null;

        return new RecordsPageViewModel(
            label: "Voicemail",
            singular: "voicemail",
            title: "Voicemail",
            columns:
            [
                new("When", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].When)),
                new("From", 170),
                new("Phone number", 160, numeric: true, sortable: true),
                new("Duration", 80, numeric: true, sortable: true,
                    RecordsSortKey.Number(index => records[index].DurationSeconds)),
                new("List", 110),
                new("Audio", 140, sortable: true),
                new("Spam", 72, sortable: false),
                new("Transcript", 320),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                if (provider is null) return System.Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                transcripts = await provider.ListTranscriptsAsync(ct).ConfigureAwait(false);
                var names = await session.Names.GetAsync(ct).ConfigureAwait(false);
                var rows = new System.Collections.Generic.List<IReadOnlyList<string>>();
                rows.AddRange(records.Select(v => (IReadOnlyList<string>)new[]
                {
                    SizeFormat.DateTime(v.When),
                    names?.ResolveName(v.From) ?? "—",
                    PhoneNumberDisplay.Format(v.From),
                    Duration(v.DurationSeconds),
                    VoicemailListText(v),
                    v.AudioInBackup ? "In this backup" : "Not in this backup",
                    v.IsSpam ? "Yes" : "No",
                    transcripts.GetValueOrDefault(v.Id, string.Empty),
                }));
                return rows;
            },
            rowAction: provider is null
                ? null
                : new RecordsRowAction(
                    "Play this voicemail",
                    canRun: i => records[i].AudioInBackup,
                    run: async (row, cancellationToken) =>
                    {
                        if (!VoicemailPlayer.IsSupported)
                        {
                            services?.ShowToast(VoicemailPlayer.MissingSupportMessage, false);
                            return;
                        }
                        // A second activation is the obvious pause control and must not decode the row again.
                        if (row.IsActive)
                        {
                            player.Stop();
                            row.IsActive = false;
                            playing = null;
                            return;
                        }
                        // The player and the playing row are shared by every row on this page, so
                        // the row that was playing is stopped and loses its active state before
                        // another starts.
                        if (playing is not null) { player.Stop(); playing.IsActive = false; playing = null; }

                        var voicemail = records[row.Index];
                        var entry = await session.Catalog
                            .FindAsync("HomeDomain", voicemail.AudioPath, cancellationToken).ConfigureAwait(true);
                        // The whole file is copied into memory before decoding, so entries over 64
                        // MiB get the same message as audio that is absent.
                        if (entry is null || entry.Size > 64L * 1024 * 1024)
                        {
                            services?.ShowToast("This voicemail's audio is not in this backup.", false);
                            return;
                        }
                        // A stream names no length, so the decoder gets a buffer it can trust.
                        using var audio = new MemoryStream();
                        // The backup stream is closed before playback starts, and the player gets
                        // its own copy of the bytes.
                        await using (Stream source = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(true))
                        {
                            await source.CopyToAsync(audio, cancellationToken).ConfigureAwait(true);
                        }
                        try
                        {
                            // The end-of-playback callback is posted to the UI thread because it
                            // changes IsActive. It clears playing only if it still refers to this
                            // row, so a row started later is not cleared when an older one
                            // finishes.
                            player.Play(audio.ToArray(), () => Avalonia.Threading.Dispatcher.UIThread
                                .Post(() => { row.IsActive = false; if (ReferenceEquals(playing, row)) playing = null; }));
                            // The row is marked active only after Play returns without throwing,
                            // so a decoder failure leaves it inactive.
                            row.IsActive = true;
                            playing = row;
                        }
                        catch (Exception error) when (error is System.Runtime.InteropServices.COMException
                            or InvalidOperationException or ArgumentException or IOException or NotSupportedException)
                        {
                            services?.ShowToast("This PC has no decoder for this voicemail's format — " +
                                "save the .amr file from File System to listen in another app.", false);
                        }
                    }),
            selectionAction: provider is null
                ? null
                : new RecordsSelectionAction(
                    "Save selected audio…",
                    async (selected, cancellationToken) =>
                    {
                        var entries = new List<BackupEntry>(selected.Count);
                        foreach (var row in selected)
                        {
                            var voicemail = records[row.Index];
                            var entry = await session.Catalog.FindAsync(
                                "HomeDomain", voicemail.AudioPath, cancellationToken).ConfigureAwait(true);
                            if (entry is not null) entries.Add(entry);
                        }
                        if (entries.Count > 0) await extract(entries).ConfigureAwait(true);
                        // Rows whose audio entry is not in the catalog count as missing. For
                        // example, 5 selected with 3 found gives missing 2 and a message saying 2
                        // are not in this backup, while the 3 found are still extracted.
                        int missing = selected.Count - entries.Count;
                        return missing == 0 ? null :
                            $"{SizeFormat.Count(missing, "selected voicemail")} " +
                            $"{(missing == 1 ? "is" : "are")} not in this backup; the available recordings can still be saved.";
                    }),
            player: player,
            lists: VoicemailLists(),
            date: index => records[index].When,
            bodyColumn: 7,
            listFilter: (index, list) => IsInVoicemailList(records[index], list));
    }

    /// <summary>
    /// Calendar: every event, start-sorted, filterable by Upcoming or Past.
    /// </summary>
    public static RecordsPageViewModel Calendar(BackupSession session, SessionNavItemViewModel item, SessionServices? services)
    {
        var provider = session.Categories.Find<ICalendarProvider>();
        IReadOnlyList<CalendarEvent> records = System.Array.Empty<CalendarEvent>();
        // The ICS export lists the events again from the provider instead of using the loaded
        // rows. It therefore covers every event, whatever the filter, even before the grid has
        // loaded.
        var export = provider is null ? null : new RecordsExtraExport(
            "Save all as ICS…",
            async (path, ct) =>
            {
                var events = await provider.ListAsync(ct).ConfigureAwait(false);
                await IcsWriter.WriteAsync(path, events, ct).ConfigureAwait(false);
                return (path, events.Count);
            })
        {
            File = new SaveFileRequest("Save calendar", "Calendar", ".ics", "Calendar file"),
        };
        return new RecordsPageViewModel(
            label: "Calendar",
            singular: "event",
            title: "Calendar",
            columns:
            [
                new("Starts", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].Start)),
                new("Event", 280),
                new("Calendar", 140),
                new("All day", 70),
                new("Timing", 90),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                if (provider is null) return System.Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                var rows = new System.Collections.Generic.List<IReadOnlyList<string>>();
                rows.AddRange(records.Select(e =>
                {
                    // An event counts as Past only once its end, or its start if it has no end, is
                    // earlier than the time of loading. A running event is Upcoming, an event with
                    // neither time is Upcoming, and labels do not change until the page reloads.
                    var pivot = e.End ?? e.Start;
                    return (IReadOnlyList<string>)new[]
                    {
                        SizeFormat.DateTime(e.Start), e.Title, e.CalendarName,
                        e.AllDay ? "all day" : string.Empty,
                        pivot is { } t && t < DateTimeOffset.Now ? "Past" : "Upcoming",
                    };
                }));
                return rows;
            },
            extraExport: export,
            lists:
            [
                new RecordsFilterOption("All", chip: null, isDefault: true),
                new RecordsFilterOption("Upcoming", chip: "Upcoming", isDefault: false),
                new RecordsFilterOption("Past", chip: "Past", isDefault: false),
            ],
            filterColumn: 4,
            date: index => records[index].Start);
    }

    public static RecordsPageViewModel Notes(BackupSession session, SessionNavItemViewModel item, SessionServices? services)
    {
        var provider = session.Categories.Find<INotesProvider>();
        IReadOnlyList<NoteRecord> records = System.Array.Empty<NoteRecord>();
        return new RecordsPageViewModel(
            label: "Notes",
            singular: "note",
            title: "Notes",
            columns:
            [
                new("Modified", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].ModifiedAt)),
                new("Title", 240),
                new("Content", 420),
                new("Folder", 150),
                new("Created", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].CreatedAt)),
                new("State", 180),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                if (provider is null) return System.Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                var rows = new System.Collections.Generic.List<IReadOnlyList<string>>();
                rows.AddRange(records.Select(note => (IReadOnlyList<string>)new[]
                {
                    SizeFormat.DateTime(note.ModifiedAt),
                    note.Title,
                    NoteContent(note),
                    note.Folder,
                    SizeFormat.DateTime(note.CreatedAt),
                    NoteState(note),
                }));
                return rows;
            },
            selectionAction: provider is null
                ? null
                : new RecordsSelectionAction(
                    "Save selected notes…",
                    async (selected, cancellationToken) =>
                    {
                        if (services is null) return null;
                        string? path = await services.PickSaveFileAsync(SaveFileRequest.Csv(
                            "Save selected notes", services.Stamped("Selected notes"))).ConfigureAwait(true);
                        if (path is null) return null;
                        var chosen = selected.Select(row => records[row.Index]).ToArray();
                        using var operation = services.TryStartOperation("Exporting selected notes", path);
                        if (operation is null) return null;
                        try
                        {
                            await Task.Run(
                                () => SaveAs.WriteAsync(path, fresh => CsvWriter.WriteAsync(fresh, new[]
                                {
                                    "Record ID", "Title", "Snippet", "Recovered body", "Body recovery", "Folder",
                                    "Created", "Modified", "Pinned", "Locked", "Checklist",
                                    "Rich body stored", "Marked for deletion",
                                }, chosen.Select(NoteExportCells), operation.CancellationToken)),
                                operation.CancellationToken).ConfigureAwait(true);
                            operation.Complete($"Saved {SizeFormat.Count(chosen.Length, "note")} to {Path.GetFileName(path)}.");
                            services.ShowToast($"Saved {SizeFormat.Count(chosen.Length, "note")} to {path}.", true);
                        }
                        catch (OperationCanceledException)
                        {
                            operation.ReportCancelled("Export stopped.");
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        {
                            operation.Fail(error.Message);
                            services.ShowToast("The selected notes could not be saved there.", false);
                        }
                        return null;
                    }),
            date: index => records[index].ModifiedAt,
            bodyColumn: 2,
            titleColumn: 1)
        {
            // Document saves map the grid's row indexes back to records, so the same row-order
            // rule applies.
            Documents = new RecordsDocuments(
                header: index => NoteDocuments.Title(records[index]),
                saveAll: (indexes, format, path, ct) => NoteDocuments.WriteAsync(
                    path, format, new ArraySegment<NoteRecord>([.. indexes.Select(index => records[index])]), "Notes", ct),
                saveEach: (indexes, format, folder, ct) => NoteDocuments.WriteEachAsync(
                    folder, format, new ArraySegment<NoteRecord>([.. indexes.Select(index => records[index])]), ct)),
        };
    }
    public static RecordsPageViewModel VoiceMemos(
        BackupSession session, SessionNavItemViewModel item, SessionServices? services,
        Func<IReadOnlyList<BackupEntry>, Task> extract)
    {
        var provider = session.Categories.Find<IVoiceMemosProvider>();
        IReadOnlyList<VoiceMemoRecord> records = System.Array.Empty<VoiceMemoRecord>();
        IReadOnlyList<string> folders = System.Array.Empty<string>();
        var lists = new AvaloniaList<RecordsFilterOption>();
        var player = new VoicemailPlayer();
        RecordsRowViewModel? playing = null;
        return new RecordsPageViewModel(
            label: "Voice Memos",
            singular: "recording",
            title: "Voice Memos",
            columns:
            [
                new("Recorded", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].RecordedAt)),
                new("Title", 280, sortable: true, sortKey: RecordsSortKey.Text(index => records[index].Title)),
                new("Duration", 90, numeric: true, sortable: true, RecordsSortKey.Number(index => records[index].DurationSeconds)),
                new("Folder", 150),
                new("Audio", 180),
                new("Favorite", 80, sortable: false),
                new("Deleted", 150, numeric: true, sortable: false, RecordsSortKey.Date(index => records[index].DeletedAt)),
                new("Identifier", 230, sortable: false),
                new("Transcript", 320),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                if (provider is null) return Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                folders = await provider.ListFoldersAsync(ct).ConfigureAwait(false);
                var transcripts = await provider.ListTranscriptsAsync(ct).ConfigureAwait(false);
                var rows = new List<IReadOnlyList<string>>();
                rows.AddRange(records.Select(memo => (IReadOnlyList<string>)new[]
                {
                    SizeFormat.DateTime(memo.RecordedAt), SizeFormat.LocalizeAutomaticTimestamp(memo.Title),
                    Duration(memo.DurationSeconds), VoiceMemoFolderText(memo), VoiceMemoAudioText(memo),
                    memo.IsFavorite ? "Yes" : "No", memo.DeletedAt is { } deleted ? SizeFormat.DateTime(deleted) : "—",
                    memo.UniqueIdentifier ?? "—",
                    transcripts.GetValueOrDefault(memo.Id, string.Empty),
                }));
                return rows;
            },
            rowAction: provider is null ? null : new RecordsRowAction(
                "Play this Voice Memo",
                canRun: index => records[index].AudioInBackup,
                run: async (row, cancellationToken) =>
                {
                    if (!VoicemailPlayer.IsSupported) { services?.ShowToast(VoicemailPlayer.MissingSupportMessage, false); return; }
                    // Activating the active list-row glyph is a Stop affordance; restart must remain reachable.
                    if (row.IsActive) { player.Stop(); row.IsActive = false; playing = null; return; }
                    if (playing is not null) { player.Stop(); playing.IsActive = false; }
                    var memo = records[row.Index];
                    // Without an audio domain or path there is nothing to look up, and the
                    // recording is treated as not stored.
                    var entry = memo.AudioDomain is null || memo.AudioRelativePath is null ? null
                        : await session.Catalog.FindAsync(memo.AudioDomain, memo.AudioRelativePath, cancellationToken).ConfigureAwait(true);
                    // The audio is read fully into memory, so entries over 256 MiB are treated as
                    // unavailable.
                    if (entry is null || entry.Size > 256L * 1024 * 1024) { services?.ShowToast("This Voice Memos recording is not stored locally in the backup.", false); return; }
                    using var audio = new MemoryStream();
                    await using (Stream source = await session.Files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(true))
                    {
                        await source.CopyToAsync(audio, cancellationToken).ConfigureAwait(true);
                    }
                    try
                    {
                        player.Play(audio.ToArray(), () => Avalonia.Threading.Dispatcher.UIThread
                            .Post(() => { row.IsActive = false; if (ReferenceEquals(playing, row)) playing = null; }));
                        row.IsActive = true;
                        playing = row;
                    }
                    catch (Exception error) when (error is System.Runtime.InteropServices.COMException or InvalidOperationException
                        or ArgumentException or IOException or NotSupportedException)
                    {
                        services?.ShowToast("Windows can't play this Voice Memos recording, but it can still be saved exactly as it is.", false);
                    }
                }),
            selectionAction: provider is null ? null : new RecordsSelectionAction(
                "Save selected recordings…",
                async (selected, cancellationToken) =>
                {
                    var entries = new List<BackupEntry>(selected.Count);
                    foreach (var memo in selected.Select(row => records[row.Index]))
                    {
                        if (memo.AudioDomain is null || memo.AudioRelativePath is null) continue;
                        var entry = await session.Catalog.FindAsync(
                            memo.AudioDomain, memo.AudioRelativePath, cancellationToken).ConfigureAwait(true);
                        if (entry is not null) entries.Add(entry);
                    }
                    if (entries.Count > 0) await extract(entries).ConfigureAwait(true);
                    // Recordings with no audio domain or path are skipped above, so they count as
                    // missing here.
                    int missing = selected.Count - entries.Count;
                    return missing == 0 ? null
                        : $"{SizeFormat.Count(missing, "selected recording")} {(missing == 1 ? "is" : "are")} " +
                          "not stored locally in this backup; the available recordings can still be saved.";
                }),
            player: player,
            lists: lists,
            date: index => records[index].RecordedAt,
            bodyColumn: 8,
            listFilter: (index, list) => IsInVoiceMemoList(records[index], list),
            onLoaded: () => FillVoiceMemoLists(lists, records, folders));
    }

    /// <summary>Browsers: bookmarks, Reading List, history and synced items, filtered by record type.</summary>
    public static RecordsPageViewModel Safari(BackupSession session, SessionNavItemViewModel item, SessionServices? services)
    {
        var provider = session.Categories.Find<ISafariProvider>();
        IReadOnlyList<SafariBookmark> records = System.Array.Empty<SafariBookmark>();
        WebVisit?[] visits = System.Array.Empty<WebVisit?>();
        return new RecordsPageViewModel(
            label: "Browsers",
            singular: "browser item",
            title: "Browser data",
            columns:
            [
                new("Browser", 90),
                new("Type", 125),
                new("Activity time", 150, numeric: true, sortable: true, RecordsSortKey.Date(index => records[index].VisitedAt)),
                new("Title", 240),
                new("Address or domain", 340),
                new("Source or details", 210, sortable: false),
                new("Count", 70, numeric: true, sortable: false,
                    RecordsSortKey.Number(index => records[index].VisitCount == 0 ? null : records[index].VisitCount)),
            ],
            provider: provider,
            item: item,
            services: services,
            loader: async ct =>
            {
                if (provider is null) return System.Array.Empty<IReadOnlyList<string>>();
                records = await provider.ListAsync(ct).ConfigureAwait(false);
                // One entry per record in the same order, so visits[i] belongs to records[i].
                // WebVisit.From may yield null for a record.
                visits = records.Select(WebVisit.From).ToArray();
                var rows = new System.Collections.Generic.List<IReadOnlyList<string>>();
                rows.AddRange(records.Select(b => (IReadOnlyList<string>)new[]
                {
                    b.Browser,
                    BrowserRecordType(b.Kind),
                    SizeFormat.DateTime(b.VisitedAt),
                    b.Title,
                    b.Url,
                    b.Folder,
                    b.VisitCount == 0 ? "—" : b.VisitCount.ToString("N0", CultureInfo.CurrentCulture),
                }));
                return rows;
            },
            selectionAction: provider is null
                ? null
                : new RecordsSelectionAction(
                    "Save selected browser data…",
                    async (selected, cancellationToken) =>
                    {
                        if (services is null) return null;
                        string? path = await services.PickSaveFileAsync(SaveFileRequest.Csv(
                            "Save selected browser data", services.Stamped("Selected browser data"))).ConfigureAwait(true);
                        if (path is null) return null;
                        var chosen = selected.Select(row => records[row.Index]).ToArray();
                        using var operation = services.TryStartOperation("Exporting selected browser data", path);
                        if (operation is null) return null;
                        try
                        {
                            await Task.Run(
                                () => SaveAs.WriteAsync(path, fresh => CsvWriter.WriteAsync(fresh, new[]
                                {
                                    "Browser", "Type", "Activity time", "Title",
                                    "Address or domain", "Source or details", "Count",
                                }, chosen.Select(BrowserExportCells), operation.CancellationToken)),
                                operation.CancellationToken).ConfigureAwait(true);
                            var message = $"Saved {SizeFormat.Count(chosen.Length, "browser item")} to {Path.GetFileName(path)}.";
                            operation.Complete(message);
                            services.ShowToast($"Saved {SizeFormat.Count(chosen.Length, "browser item")} to {path}.", true);
                        }
                        catch (OperationCanceledException)
                        {
                            operation.ReportCancelled("Export stopped.");
                        }
                        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                        {
                            operation.Fail(error.Message);
                            services.ShowToast("The selected browser data could not be saved there.", false);
                        }
                        return null;
                    }),
            lists:
            [
                new RecordsFilterOption("All", chip: null, isDefault: true),
                new RecordsFilterOption("Bookmarks", BrowserRecordType(SafariRecordKind.Bookmark), isDefault: false),
                new RecordsFilterOption("Reading list", BrowserRecordType(SafariRecordKind.ReadingList), isDefault: false),
                new RecordsFilterOption("History", BrowserRecordType(SafariRecordKind.HistoryVisit), isDefault: false),
                new RecordsFilterOption("Typed addresses", BrowserRecordType(SafariRecordKind.SyncedTypedAddress), isDefault: false),
                new RecordsFilterOption("Synced tabs", BrowserRecordType(SafariRecordKind.SyncedTab), isDefault: false),
                new RecordsFilterOption("Shared tabs", BrowserRecordType(SafariRecordKind.SharedTab), isDefault: false),
                new RecordsFilterOption("Address bar picks", BrowserRecordType(SafariRecordKind.AddressBarPick), isDefault: false),
                new RecordsFilterOption("Top sites", BrowserRecordType(SafariRecordKind.TopSite), isDefault: false),
                new RecordsFilterOption("Sites seen", BrowserRecordType(SafariRecordKind.FeatureUsage), isDefault: false),
            ],
            filterColumn: 1,
            date: index => records[index].VisitedAt)
        {
            // Before the first load visits is empty, so the length check yields null instead of
            // throwing.
            WebOverview = new WebHistoryOverviewViewModel(index => index < visits.Length ? visits[index] : null),
        };
    }

    /// <summary>
    /// Duration for a human's eye: h:mm:ss from an hour on, m:ss below it.
    /// </summary>
    private static string Duration(double seconds)
    {
        // h:mm:ss from one hour up, m:ss below. For example, 3725 s gives "1:02:05" and 65 s gives
        // "1:05".
        TimeSpan span = TimeSpan.FromSeconds(seconds);
        return span.TotalHours >= 1
            ? span.ToString(@"h\:mm\:ss", CultureInfo.CurrentCulture)
            : span.ToString(@"m\:ss", CultureInfo.CurrentCulture);
    }


    internal static string CallDirectionText(CallRecord call)
    {
        string direction = call.Direction switch
        {
            CallDirection.Incoming => "Incoming",
            CallDirection.Outgoing => "Outgoing",
            _ => "Missed",
        };
        // "Phone", "Call" and a blank kind show only the direction. Any other kind is appended, as
        // in "Incoming · X". Every direction other than Incoming and Outgoing reads as "Missed".
        return call.Kind is "Phone" or "Call" || string.IsNullOrWhiteSpace(call.Kind)
            ? direction
            : $"{direction} · {call.Kind}";
    }

    private static string CallDetails(CallRecord call)
    {
        var parts = new List<string>(6);
        // IsRead is nullable, and only an explicit false on a missed call counts as unread.
        if (call.Direction == CallDirection.Missed && call.IsRead == false) parts.Add("Unread");
        if (call.HasMessage) parts.Add("Related message");
        if (call.WasEmergencyCall) parts.Add("Emergency call");
        if (!string.IsNullOrWhiteSpace(call.BlockedByExtensionName)) parts.Add($"Blocked by {call.BlockedByExtensionName}");
        // Only positive verification codes are listed. Null and zero add nothing.
        if (call.VerificationStatus is { } code and > 0) parts.Add($"Verification code {code}");
        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Invariant culture and the round-trip "O" date format make the CSV independent of the user's
    /// locale. The cell order must match the header list in CallHistory.
    /// </summary>
    private static IReadOnlyList<string> CallExportCells(CallRecord call) =>
    [
        call.Id.ToString(CultureInfo.InvariantCulture),
        call.When?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
        call.Name ?? string.Empty,
        call.Address,
        call.Location ?? string.Empty,
        call.CountryOrRegion,
        call.IsoCountryCode ?? string.Empty,
        call.Direction.ToString(),
        call.Kind,
        call.DurationSeconds.ToString("0.###", CultureInfo.InvariantCulture),
        call.ServiceIdentifier ?? string.Empty,
        call.CallType?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        call.DisconnectedCause?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        call.IsRead?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        call.HasMessage.ToString(CultureInfo.InvariantCulture),
        call.WasEmergencyCall.ToString(CultureInfo.InvariantCulture),
        call.VerificationStatus?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
        call.BlockedByExtensionName ?? string.Empty,
        call.UniqueIdentifier ?? string.Empty,
        call.ConversationIdentifier ?? string.Empty,
    ];

    /// <summary>
    /// The cell order must match the header list in Safari. A zero visit count is written as "0"
    /// here, while the grid shows "—".
    /// </summary>
    private static IReadOnlyList<string> BrowserExportCells(SafariBookmark record) =>
    [
        record.Browser,
        BrowserRecordType(record.Kind),
        record.VisitedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
        record.Title,
        record.Url,
        record.Folder,
        record.VisitCount.ToString(CultureInfo.InvariantCulture),
    ];

    /// <summary>
    /// Any kind not listed, Bookmark included, reads as "Bookmark", so the Bookmarks chip also
    /// matches those records.
    /// </summary>
    internal static string BrowserRecordType(SafariRecordKind kind) => kind switch
    {
        SafariRecordKind.ReadingList => "Reading list",
        SafariRecordKind.HistoryVisit => "History",
        SafariRecordKind.SyncedTypedAddress => "Typed address (synced)",
        SafariRecordKind.SyncedTab => "Synced tab",
        SafariRecordKind.SharedTab => "Shared tab",
        SafariRecordKind.AddressBarPick => "Address bar pick",
        SafariRecordKind.TopSite => "Top site",
        SafariRecordKind.FeatureUsage => "Site seen",
        _ => "Bookmark",
    };

    private static string NoteState(NoteRecord note)
    {
        var states = new System.Collections.Generic.List<string>(5);
        if (note.IsPinned) states.Add("Pinned");
        if (note.IsLocked) states.Add("Locked");
        if (note.HasChecklist) states.Add("Checklist");
        // The body-recovery states exclude one another, so at most five labels are joined.
        if (note.BodyRecovery == NoteBodyRecovery.RecoveredFromProtoBlob) states.Add("Body recovered");
        else if (note.BodyRecovery == NoteBodyRecovery.LockedPasswordProtected) states.Add("Body locked");
        else if (note.BodyRecovery == NoteBodyRecovery.UnavailableInDevice) states.Add("Body unavailable");
        if (note.IsMarkedForDeletion) states.Add("Deleted");
        return states.Count == 0 ? "Note" : string.Join(" · ", states);
    }

    /// <summary>
    /// The cell order must match the header list in Notes.
    /// </summary>
    private static IReadOnlyList<string> NoteExportCells(NoteRecord note) =>
    [
        note.Id.ToString(CultureInfo.InvariantCulture),
        note.Title,
        note.Snippet,
        note.Body ?? string.Empty,
        note.BodyRecovery.ToString(),
        note.Folder,
        note.CreatedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
        note.ModifiedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
        note.IsPinned.ToString(CultureInfo.InvariantCulture),
        note.IsLocked.ToString(CultureInfo.InvariantCulture),
        note.HasChecklist.ToString(CultureInfo.InvariantCulture),
        note.HasRichBody.ToString(CultureInfo.InvariantCulture),
        note.IsMarkedForDeletion.ToString(CultureInfo.InvariantCulture),
    ];


    /// <summary>
    /// The grid shows the recovered body when there is one and falls back to the snippet.
    /// </summary>
    private static string NoteContent(NoteRecord note) => note.Body ?? note.Snippet;
}
