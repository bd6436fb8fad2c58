/*
 * Loads a backup's address book once, on first request, through the contacts provider found in the
 * session's categories, and wraps each contact in a row view model. The full list is kept in
 * `_all`, and `RebuildRows` copies the part that matches the search term into the bound `Rows`
 * collection. The load and each rebuild set the status properties the page shows: Unavailable,
 * IsEmpty, NothingMatches, HasRows and CountLine. Every export command follows the same path. It
 * copies the contacts that are visible now, asks the services for a save path, obtains an
 * operation handle, and writes through `SaveAs` and `AtomicFile`. It then reports completion,
 * cancellation or failure on the handle and in a toast.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The session page for Contacts.
/// </summary>
public sealed partial class ContactsPageViewModel : SessionPageViewModel
{
    /// <summary>
    /// The session whose category registry supplies the contacts provider when the load runs.
    /// </summary>
    private readonly BackupSession _session;
    /// <summary>
    /// Navigation entry whose CountText receives the contact count after a successful non-empty
    /// load.
    /// </summary>
    private readonly SessionNavItemViewModel _navItem;
    /// <summary>
    /// When null, CanExport and CanExportSelected are false, so every export is disabled, and each
    /// export method also returns at once.
    /// </summary>
    private readonly SessionServices? _services;
    /// <summary>
    /// Called with the selected contact by ShowHistory; when it is null, CanShowHistory is false
    /// and the command stays disabled.
    /// </summary>
    private readonly Func<Contact, Task>? _openHistory;
    /// <summary>
    /// Caches the single load task so that every later call to EnsureLoadedAsync gets the same
    /// task; a load that ended in a message is not run again.
    /// </summary>
    private Task? _loading;

    /// <summary>
    /// Unfiltered list of every loaded row; it starts empty, so before loading, Rows.Count ==
    /// _all.Count and the labels read "all".
    /// </summary>
    private IReadOnlyList<ContactRowViewModel> _all = [];
    /// <summary>
    /// Set only once LoadAsync has found a provider. Web-page and single-contact exports refuse to
    /// run without it, while the vCard export passes it on even when it is null.
    /// </summary>
    private IContactsProvider? _provider;

    /// <summary>The loaded contacts, already narrowed by the search. The list binds to this.</summary>
    public AvaloniaList<ContactRowViewModel> Rows { get; } = [];

    /// <summary>
    /// Whether to offer History for a contact. A page with no history to show passes no delegate.
    /// </summary>
    public bool CanShowHistory => _openHistory != null;

    /// <summary>
    /// Only stores its dependencies; nothing is read from the backup until EnsureLoadedAsync is
    /// called.
    /// </summary>
    public ContactsPageViewModel(BackupSession session,
                                 SessionNavItemViewModel navItem,
                                 SessionServices? services,
                                 Func<Contact, Task>? openHistory = null)
    {
        // Session and nav item are required, while services and the history delegate may be null
        // and switch features off.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(navItem);

        _session = session;
        _navItem = navItem;
        _services = services;
        _openHistory = openHistory;
    }

    /// <summary>True while the address book is being read out of the backup.</summary>
    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    /// <summary>
    /// Why the contacts cannot be shown, in the tool's own words, or null when the category is
    /// present. Kept apart from the status because a backup can hold an address book this build
    /// still cannot read, and saying so is better than offering nothing at all.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnavailable))]
    public partial string? Unavailable { get; set; }

    /// <summary>
    /// Raised through the NotifyPropertyChangedFor attribute on Unavailable, so the view re-reads
    /// it whenever the message changes.
    /// </summary>
    public bool IsUnavailable => Unavailable != null;

    /// <summary>The category summary's note, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNote))]
    public partial string? Note { get; set; }

    public bool HasNote => Note != null;

    /// <summary>What the user has typed in the search box. Every change re-filters the list.</summary>
    [ObservableProperty]
    public partial string SearchTerm { get; set; } = string.Empty;

    /// <summary>
    /// Changing the selection re-evaluates HasSelection and the CanExecute of the three commands
    /// that act on one contact.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyCanExecuteChangedFor(nameof(ExportSelectedVCardCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportSelectedPhotoCommand))]
    [NotifyCanExecuteChangedFor(nameof(ShowHistoryCommand))]
    public partial ContactRowViewModel? Selected { get; set; }

    public bool HasSelection => Selected != null;

    /// <summary>
    /// Written by LoadAsync when the book is empty, and by RebuildRows whenever contacts exist.
    /// </summary>
    [ObservableProperty]
    public partial string CountLine { get; set; } = string.Empty;

    /// <summary>
    /// True while there are rows, so the list and its toolbar show.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExportLabel))]
    public partial bool HasRows { get; set; }

    /// <summary>True when the category is present but empty, which reads differently from absent.</summary>
    [ObservableProperty]
    public partial bool IsEmpty { get; set; }

    /// <summary>True when the search has emptied a non-empty list.</summary>
    [ObservableProperty]
    public partial bool NothingMatches { get; set; }

    /// <summary>"Save N as vCard" when the search has narrowed the list, otherwise all of them.</summary>
    public string ExportLabel => Rows.Count == _all.Count
        ? "Save all as vCard…"
        : $"Save {SizeFormat.Count(Rows.Count)} found as vCard…";

    /// <summary>The same choice for the toolbar menu, where the scope reads differently.</summary>
    public string ExportMenuLabel => Rows.Count == _all.Count
        ? "Save all contacts…"
        : $"Save {SizeFormat.Count(Rows.Count)} found…";

    /// <summary>
    /// The standing account of how this backup is opened.
    /// </summary>
    public static string ReadOnlyNotice =>
        "Valdetec reads a temporary copy of this data and deletes it when you close the backup. " +
        "Your backup is never changed.";

    /// <summary>Starts the load once; calling it again returns the same task.</summary>
    public Task EnsureLoadedAsync() => _loading ??= LoadAsync();

    /// <summary>
    /// Brings one contact into view and selects it, for Calls and Messages taking the user
    /// here with one of that person's entries open. A narrowing search is cleared rather than
    /// silently hiding the row the user just asked for.
    /// </summary>
    internal async Task RevealAsync(long contactId)
    {
        // Awaiting the shared load lets Calls or Messages call this before the page was ever
        // opened; the continuation stays on the UI thread because it sets bound properties.
        await EnsureLoadedAsync().ConfigureAwait(true);

        // Searches `_all`, not `Rows`, so a contact hidden by the search is still found; an
        // unknown id or an empty load returns without changing the selection.
        ContactRowViewModel? row = _all.FirstOrDefault(candidate => candidate.Contact.Id == contactId);
        if (row is null)
        {
            return;
        }

        // Setting SearchTerm fires OnSearchTermChanged, which runs RebuildRows and puts every row
        // back into Rows before the selection is made.
        if (!Rows.Contains(row))
        {
            SearchTerm = string.Empty;
        }

        // Assigned after the rebuild, because RebuildRows otherwise falls back to the first row.
        Selected = row;
    }

    private async Task LoadAsync()
    {
        // With no provider registered, only the message is set; IsLoading is never raised and
        // `_provider` stays null.
        IContactsProvider? provider = _session.Categories.Find<IContactsProvider>();
        if (provider is null)
        {
            Unavailable = "This build carries no contacts reader.";
            return;
        }

        // Raised before the probe and reset in the finally block, so every path through the try
        // clears it.
        IsLoading = true;
        _provider = provider;

        try
        {
            // The probe decides presence before any contact is read.
            CategoryPresence probe = await provider.ProbeAsync(CancellationToken.None).ConfigureAwait(true);
            // These three states show a message instead of a list; the probe's own Reason is
            // preferred, with a general sentence when it gives none.
            if (probe.Availability is CategoryAvailability.NotInBackup
                or CategoryAvailability.Locked
                or CategoryAvailability.Damaged)
            {
                Unavailable = probe.Reason ?? "The contacts in this backup cannot be read.";
                return;
            }

            // A present but empty book still runs RebuildRows so the flags and labels settle; the
            // nav item's count and the summary note are not set on this path.
            if (probe.Availability == CategoryAvailability.Empty)
            {
                _all = [];
                IsEmpty = true;
                CountLine = "No contacts";
                RebuildRows();
                return;
            }

            // Reading everything and the summary are off the UI thread.
            IReadOnlyList<Contact> contacts = await Task.Run(() => provider.ListAsync(CancellationToken.None))
                                                       .ConfigureAwait(true);

            // The summary is fetched only after the contact list has been read, and supplies the
            // Note shown on the page.
            CategorySummary summary = await CatalogTask.Run(provider.SummarizeAsync, CancellationToken.None)
                                                       .ConfigureAwait(true);

            // One closure shared by every row.
            Func<long, CancellationToken, Task<byte[]?>> avatarBytes =
                (id, token) => CatalogTask.Run(cancellation => provider.GetAvatarAsync(id, cancellation), token);

            // Rows are built back on the UI thread; each row receives the same avatar delegate,
            // which captures the provider.
            var rows = new List<ContactRowViewModel>();
            rows.AddRange(contacts.Select(contact => new ContactRowViewModel(contact, avatarBytes)));
            _all = rows;

            // State is assigned before RebuildRows so the rebuild sees the final `_all`; IsEmpty
            // covers a book the probe reported as present that still lists no contacts.
            Note = summary.Note;
            IsEmpty = _all.Count == 0;
            CountLine = _all.Count == 0 ? "No contacts" : SizeFormat.Count(_all.Count, "contact");
            _navItem.CountText = SizeFormat.Count(_all.Count);

            // Applies whatever search term was typed while loading was still under way.
            RebuildRows();
        }
        catch (BackupException exception)
        {
            // Backup errors carry a message written for the user, so it is shown as it stands.
            Unavailable = exception.Message;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Serilog.Log.Warning(exception, "The Contacts page could not be read.");
            Unavailable = "Valdetec couldn't read this category from this backup. " +
                          "Everything else in the backup is still available.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void RebuildRows()
    {
        // The term is trimmed, so an empty or whitespace-only term shows every row; what counts as
        // a match is decided by each row.
        string term = SearchTerm.Trim();
        List<ContactRowViewModel> shaped = term.Length == 0
            ? _all.ToList()
            : _all.Where(row => row.Matches(term)).ToList();

        // Note which contact is open before the list refills: the selection identifies the
        // contact, not the slot it happens to occupy.
        ContactRowViewModel? previousId = Selected is not null && shaped.Contains(Selected) ? Selected : null;

        // Rows is cleared and refilled, so a selection that no longer matches the filter is
        // replaced below.
        Rows.Clear();
        Rows.AddRange(shaped);

        // Keeps the same contact selected when it still matches, otherwise selects the first row,
        // or null when nothing matches. For example, with B selected, a term that excludes B
        // selects the first match.
        Selected = previousId ?? Rows.FirstOrDefault();

        HasRows = Rows.Count > 0;
        // True only when a loaded, non-empty book is filtered to nothing; an empty book leaves
        // this false and IsEmpty speaks instead.
        NothingMatches = Rows.Count == 0 && _all.Count > 0;

        // Skipped for an empty book so that LoadAsync's "No contacts" line stays.
        if (_all.Count > 0)
        {
            // With 120 loaded and 3 matching, the line joins SizeFormat.Count(3) and
            // SizeFormat.Count(120, "contact") with " of ".
            CountLine = Rows.Count == _all.Count
                ? SizeFormat.Count(_all.Count, "contact")
                : $"{SizeFormat.Count(Rows.Count)} of {SizeFormat.Count(_all.Count, "contact")}";
        }

        // Both labels and every CanExport check depend on Rows.Count, which no generated
        // notification tracks, so they are raised by hand after each refill.
        OnPropertyChanged(nameof(ExportLabel));
        OnPropertyChanged(nameof(ExportMenuLabel));
        ExportVCardCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
        ExportWebPageCommand.NotifyCanExecuteChanged();
        ExportGoogleCsvCommand.NotifyCanExecuteChanged();
        ExportOutlookCsvCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs on every change to SearchTerm, including the clear made by RevealAsync.
    /// </summary>
    partial void OnSearchTermChanged(string value) => RebuildRows();

    /// <summary>
    /// False when there is nothing to save, so the Export button is disabled until a book has
    /// been read and is still showing contacts.
    /// </summary>
    private bool CanExport => _services != null && Rows.Count > 0;

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportVCardAsync()
    {
        // Repeats the CanExport condition for a call that bypasses the command.
        if (_services == null)
        {
            return;
        }

        // The dialog offers a stamped default name; a null path means the user dismissed it.
        string? path = await _services.PickSaveFileAsync(
            VCardFile("Save contacts as a vCard file", _services.Stamped("Contacts"))).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        // Snapshot of the rows visible now, so the filtered list is exported and later typing
        // cannot change it mid-write.
        List<Contact> contacts = Rows.Select(r => r.Contact).ToList();

        using OperationHandle? operation = _services.TryStartOperation("Exporting contacts", path);
        // When no operation handle is granted, the export is dropped without a message.
        if (operation == null)
        {
            return;
        }

        // Provider and token are copied into locals before they are captured by the background
        // closure.
        IContactsProvider? provider = _provider;
        CancellationToken cancellationToken = operation.CancellationToken;

        try
        {
            // Runs off the UI thread: SaveAs supplies a target, AtomicFile supplies the stream,
            // and WriteCardsAsync writes the cards and reports progress on the handle.
            await Task.Run(() => SaveAs.WriteAsync(path,
                                                   fresh => AtomicFile.WriteAsync(fresh,
                                                           stream => WriteCardsAsync(stream, contacts,
                                                               provider, operation, cancellationToken),
                                                       cancellationToken)), cancellationToken)
                      .ConfigureAwait(true);

            // The operation status names only the file, while the toast gives the full path.
            string done = $"Saved {SizeFormat.Count(contacts.Count, "contact")} to {Path.GetFileName(path)}.";
            operation.Complete(done);
            _services.ShowToast($"Saved {SizeFormat.Count(contacts.Count, "contact")} to {path}.",
                                true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the handle's token ends the export as stopped, not as failed.
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors are caught here; the raw message goes to the operation and a
            // plain sentence to the toast.
            operation.Fail(exception.Message);
            _services.ShowToast("The contacts could not be saved there.", false);
        }
    }

    /// <summary>
    /// Writes one <c>BEGIN:VCARD</c> per contact, carrying the picture each one has in the
    /// backup so the import keeps it.
    /// </summary>
    private static async Task<int> WriteCardsAsync(Stream stream,
                                                   IReadOnlyList<Contact> contacts,
                                                   IContactsProvider? provider,
                                                   OperationHandle operation,
                                                   CancellationToken cancellationToken)
    {
        // UTF-8 without a byte-order mark and an 81920-byte buffer; leaveOpen keeps the caller's
        // stream open after the writer is disposed.
        var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 81920, leaveOpen: true);
        // Disposing the writer at the end flushes it without closing the stream.
        await using var disposal = writer.ConfigureAwait(false);

        for (int i = 0; i < contacts.Count; i++)
        {
            // Checked once per contact, so a stop takes effect between cards.
            cancellationToken.ThrowIfCancellationRequested();

            Contact contact = contacts[i];
            // Without a provider, cards are written without pictures; a picture is looked up by
            // the contact's PhotoRecordId.
            byte[]? photo = provider == null
                ? null
                : await provider.GetPhotoAsync(contact.PhotoRecordId, cancellationToken).ConfigureAwait(false);

            VCardWriter.Write(writer, contact, photo);

            // Reports every 25 contacts and once at the end. With 60 contacts, it reports after
            // 25, 50 and 60, with fractions of about 0.417, 0.833 and 1.0; the 1.0 keeps the
            // division in floating point.
            if ((i + 1) % 25 == 0 || i + 1 == contacts.Count)
            {
                operation.Report((i + 1.0) / contacts.Count,
                    $"{SizeFormat.Count(i + 1)} of {SizeFormat.Count(contacts.Count, "contact")}");
            }
        }

        // Flushes explicitly with the token before returning the count of contacts written.
        await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        return contacts.Count;
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportCsvAsync()
    {
        if (_services == null)
        {
            return;
        }

        string? path = await _services.PickSaveFileAsync(
            new SaveFileRequest("Save contacts as a spreadsheet",
                                _services.Stamped("Contacts"),
                                ".csv",
                                "CSV spreadsheet")).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        // Same snapshot of the visible rows as the vCard export.
        List<Contact> contacts = Rows.Select(row => row.Contact).ToList();

        using OperationHandle? operation = _services.TryStartOperation("Exporting contacts", path);
        if (operation == null)
        {
            return;
        }

        try
        {
            // Writes to a staging path rather than a stream. The header has 20 columns and each
            // row lists 20 values in the same order. Null fields become empty strings, dates use
            // invariant round-trip "O" text, phones and emails become multi-line cells, and id
            // lists are joined with commas.
            await SaveAs.WriteAsync(path, fresh => AtomicFile.WriteToPathAsync(fresh,
                stage => CsvWriter.WriteAsync(stage,
                                              ["Display Name", "Prefix", "First Name", "Middle Name", "Last Name", "Suffix",
                                               "Nickname", "Organization", "Department", "Job Title", "Birthday",
                                               "Created", "Modified", "Phones", "Emails", "Note",
                                               "Contact Identifier", "Linked Record ID", "Source Record IDs", "Store IDs"],
                                              contacts.Select<Contact, IReadOnlyList<string>>(contact =>
                                              [
                                                  contact.DisplayName,
                                                  contact.Prefix ?? string.Empty,
                                                  contact.FirstName ?? string.Empty,
                                                  contact.MiddleName ?? string.Empty,
                                                  contact.LastName ?? string.Empty,
                                                  contact.Suffix ?? string.Empty,
                                                  contact.Nickname ?? string.Empty,
                                                  contact.Organization ?? string.Empty,
                                                  contact.Department ?? string.Empty,
                                                  contact.JobTitle ?? string.Empty,
                                                  contact.Birthday?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                                                  contact.CreatedAt?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                                                  contact.ModifiedAt?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                                                  ContactPoints(contact.Phones), ContactPoints(contact.Emails),
                                                  contact.Note ?? string.Empty, contact.ContactIdentifier ?? string.Empty,
                                                  contact.LinkId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
                                                  string.Join(",", contact.SourceRecordIds),
                                                  string.Join(",", contact.StoreIds)
                                              ]), operation.CancellationToken), operation.CancellationToken))
                      .ConfigureAwait(true);

            string done = $"Saved {SizeFormat.Count(contacts.Count, "contact")} to {Path.GetFileName(path)}.";
            operation.Complete(done);
            _services.ShowToast($"Saved {SizeFormat.Count(contacts.Count, "contact")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The contacts could not be saved there.", false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportWebPageAsync()
    {
        // The web page also needs the provider, which CanExport does not check, so it is checked
        // here.
        if (_services == null || _provider == null)
        {
            return;
        }

        string? path = await _services.PickSaveFileAsync(
            new SaveFileRequest("Save contacts as a web page",
                                _services.Stamped("Contacts"),
                                ".html",
                                "Web page")).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        List<Contact> contacts = Rows.Select(row => row.Contact).ToList();

        using OperationHandle? operation = _services.TryStartOperation("Exporting contacts", path);
        if (operation == null)
        {
            return;
        }

        try
        {
            // The page builder receives the provider as well as the snapshot, and runs off the UI
            // thread.
            await Task.Run(() => SaveAs.WriteAsync(path,
                fresh => RecordPagesExporter.AddressBookPageAsync(_provider, contacts, "Contacts",
                                                                  fresh, operation.CancellationToken)),
                           operation.CancellationToken)
                      .ConfigureAwait(true);

            operation.Complete($"Saved {SizeFormat.Count(contacts.Count, "contact")} to {Path.GetFileName(path)}.");
            _services.ShowToast($"Saved {SizeFormat.Count(contacts.Count, "contact")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                       or BackupException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The contacts could not be saved there.", false);
        }
    }

    private bool CanShowSelectedHistory => _openHistory != null && Selected != null;

    /// <summary>
    /// Re-checks both conditions and returns the delegate's own task, so the command stays busy
    /// until the History view has opened.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanShowSelectedHistory))]
    private Task ShowHistory()
        => _openHistory != null && Selected != null
            ? _openHistory(Selected.Contact)
            : Task.CompletedTask;

    /// <summary>
    /// The single-contact exports need the provider as well, unlike CanExport.
    /// </summary>
    private bool CanExportSelected => _services != null && _provider != null && Selected != null;

    [RelayCommand(CanExecute = nameof(CanExportSelected))]
    private async Task ExportSelectedVCardAsync()
    {
        // Copied so that a selection change during the save dialog cannot change which contact is
        // written.
        ContactRowViewModel? selected = Selected;
        if (_services == null || _provider == null || selected == null)
        {
            return;
        }

        // The default name comes from the contact's display name, passed through SafeFileName.
        string? path = await _services.PickSaveFileAsync(
            VCardFile("Save contact as a vCard file", SafeFileName(selected.DisplayName))).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        using OperationHandle? operation = _services.TryStartOperation("Exporting contact", path);
        if (operation == null)
        {
            return;
        }

        IContactsProvider provider = _provider;
        Contact contact = selected.Contact;
        CancellationToken cancellationToken = operation.CancellationToken;

        try
        {
            // Passes a one-element list through the same card writer, so progress is reported
            // once, at 1.0.
            await Task.Run(() => SaveAs.WriteAsync(path,
                fresh => AtomicFile.WriteAsync(fresh,
                    stream => WriteCardsAsync(stream, [contact], provider, operation, cancellationToken),
                    cancellationToken)), cancellationToken).ConfigureAwait(true);

            operation.Complete($"Saved {Path.GetFileName(path)}.");
            _services.ShowToast($"Saved contact to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The contact could not be saved there.", false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportSelected))]
    private async Task ExportSelectedPhotoAsync()
    {
        using IDisposable approved = DemoExport.Allow();
        // Copied for the same reason as in ExportSelectedVCardAsync: the dialog awaits.
        ContactRowViewModel? selected = Selected;
        if (_services == null || _provider == null || selected == null)
        {
            return;
        }

        IContactsProvider provider = _provider;
        long photoRecordId = selected.Contact.PhotoRecordId;

        byte[]? photo;
        try
        {
            // The picture is read before any dialog opens, so a contact without one never sees a
            // save dialog; a backup error counts as having no picture.
            photo = await CatalogTask.Run(token => provider.GetPhotoAsync(photoRecordId, token), CancellationToken.None)
                                     .ConfigureAwait(true);
        }
        catch (BackupException)
        {
            photo = null;
        }

        if (photo == null)
        {
            _services.ShowToast("This contact has no picture saved in the backup.", false);
            return;
        }

        // The filter label is the extension without its dot, in upper case: ".png" gives "PNG
        // picture".
        string extension = PhotoExtension(photo);
        string? path = await _services.PickSaveFileAsync(
            new SaveFileRequest("Save contact picture",
                                SafeFileName(selected.DisplayName),
                                extension,
                                extension[1..].ToUpperInvariant() + " picture")).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        using OperationHandle? operation = _services.TryStartOperation("Exporting contact picture", selected.DisplayName);
        if (operation == null)
        {
            return;
        }

        try
        {
            // Writes the bytes as they are; the delegate returns a value, as WriteCardsAsync's
            // count does for the vCard exports.
            await SaveAs.WriteAsync(path, fresh => AtomicFile.WriteAsync(fresh, async stream =>
            {
                await stream.WriteAsync(photo, operation.CancellationToken).ConfigureAwait(false);
                return true;
            }, operation.CancellationToken)).ConfigureAwait(true);

            operation.Complete($"Saved {Path.GetFileName(path)}.");
            _services.ShowToast($"Saved contact picture to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The contact picture could not be saved there.", false);
        }
    }

    /// <summary>One point per line as "Label: value", so a card keeps which number is which.</summary>
    private static string ContactPoints(IReadOnlyList<ContactPoint> points)
    {
        // A blank or whitespace label leaves the value alone. Points labelled "mobile" with "123"
        // and unlabelled with "456" give "mobile: 123\r\n456"; an empty list gives an empty
        // string.
        return string.Join("\r\n", points.Select(point => string.IsNullOrWhiteSpace(point.Label)
            ? point.Value
            : $"{point.Label}: {point.Value}"));
    }

    private static string SafeFileName(string name)
    {
        // Characters the platform rejects in file names, plus control characters, become
        // underscores.
        char[] invalid = Path.GetInvalidFileNameChars();
        var safe = new string(name.Select(character =>
            invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray());
        // Trailing dots are removed after trimming. " ..." trims to "...", then to "", which falls
        // back to "Contact".
        safe = safe.Trim().TrimEnd('.');
        return safe.Length == 0 ? "Contact" : safe;
    }

    /// <summary>Names the extension after the bytes, for the picture's save dialog.</summary>
    private static string PhotoExtension(ReadOnlySpan<byte> bytes)
    {
        // Compares the first four bytes with fixed prefixes; a buffer shorter than a prefix simply
        // fails that comparison.
        if (bytes.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47]))
        {
            return ".png";
        }

        if (bytes.StartsWith((ReadOnlySpan<byte>)[0x47, 0x49, 0x46, 0x38]))
        {
            return ".gif";
        }

        // Needs at least 12 bytes, with the ASCII bytes "ftyp" at offsets 4 to 7.
        if (bytes.Length >= 12 && bytes.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            return ".heic";
        }

        // Every other content, an empty array included, is offered as ".jpg".
        return ".jpg";
    }

    /// <summary>
    /// Shared by the whole-list and single-contact vCard exports.
    /// </summary>
    private static SaveFileRequest VCardFile(string title, string name) =>
        new(title, name, ".vcf", "vCard file");

    /// <summary>
    /// Both presets share ExportPresetAsync and differ only in the preset, the default file name
    /// and the target name used in titles and messages.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportGoogleCsvAsync() =>
        ExportPresetAsync(ContactCsvPreset.GoogleContacts, "Contacts (Google)", "Google Contacts");

    [RelayCommand(CanExecute = nameof(CanExport))]
    private Task ExportOutlookCsvAsync() =>
        ExportPresetAsync(ContactCsvPreset.Outlook, "Contacts (Outlook)", "Outlook");

    private async Task ExportPresetAsync(ContactCsvPreset preset, string fileName, string target)
    {
        if (_services == null)
        {
            return;
        }

        string? path = await _services.PickSaveFileAsync(
            new SaveFileRequest($"Save contacts for {target}",
                                _services.Stamped(fileName),
                                ".csv",
                                "CSV spreadsheet")).ConfigureAwait(true);

        if (path == null)
        {
            return;
        }

        // Snapshot of the visible rows, as in the other list exports.
        List<Contact> contacts = Rows.Select(row => row.Contact).ToList();

        using OperationHandle? operation = _services.TryStartOperation($"Exporting contacts for {target}", path);
        if (operation == null)
        {
            return;
        }

        try
        {
            // Builds the preset's header and rows, and counts the values that had no column in
            // that target and were moved into Notes.
            ContactCsvTable table = ContactCsvPresets.Build(preset, contacts);

            await SaveAs.WriteAsync(path, fresh => AtomicFile.WriteToPathAsync(fresh,
                stage => CsvWriter.WriteAsync(stage, table.Header, table.Rows, operation.CancellationToken),
                operation.CancellationToken)).ConfigureAwait(true);

            // Builds a sentence for the messages: nothing for zero, a singular sentence for one,
            // and for 3 a plural sentence built from SizeFormat.Count(3).
            string movedToNotes = table.ValuesMovedToNotes switch
            {
                0 => string.Empty,
                1 => $" One value {target} has no column for was kept in that contact's Notes.",
                _ => $" {SizeFormat.Count(table.ValuesMovedToNotes)} values {target} has no column for were kept in their contacts' Notes."
            };

            string done = $"Saved {SizeFormat.Count(contacts.Count, "contact")} to {Path.GetFileName(path)}.{movedToNotes}";
            operation.Complete(done);
            // The toast also names the target, and carries the same Notes sentence as the status
            // line.
            _services.ShowToast($"Saved {SizeFormat.Count(contacts.Count, "contact")} for {target} to {path}.{movedToNotes}",
                                true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Export stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            operation.Fail(exception.Message);
            _services.ShowToast("The contacts could not be saved there.", false);
        }
    }
}
