using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The older Valdetec-made backups of the iPhone whose backup is open, listed under the headline
/// with the controls that tidy them: bring the file manager up on the folder, or move it to the
/// Recycle Bin, gated behind the open backup being complete, intact and readable.
/// </summary>
public sealed partial class OlderBackupsViewModel : ViewModelBase
{
    /// <summary>
    /// Complete, every file found and Messages readable is all the tidier can know about the
    /// iPhone. Nothing on this PC can say it restored to the backup, so this line is the last word
    /// on that risk.
    /// </summary>
    internal const string CannotProve = "That can't prove every file in it is readable.";

    private readonly BackupSession _session;
    private readonly Func<IReadOnlyList<BackupItemViewModel>> _known;
    private readonly BackupTidying _tidying;
    private readonly Func<Task<MissingFilesCount>> _missingFiles;
    private readonly Action<string>? _moved;

    /// <param name="session">The backup open in the workspace: the one that must be complete, intact and
    /// readable before any older backup is moved, and whose own folder never appears in the list.</param>
    /// <param name="known">What the Backups screen found on disk, measured.</param>
    /// <param name="missingFiles">
    /// Whether every file the open backup's Manifest.db names is in its folder, according to a full
    /// keyed metadata pass. Async because that pass reads off the UI thread, which is also when it
    /// can refuse: the workspace has one open at a time, and possibly none.
    /// </param>
    /// <param name="moved">Told the path on disk once its backup is in the Recycle Bin, so the Backups screen can take it off its list.</param>
    internal OlderBackupsViewModel(BackupSession session, Func<IReadOnlyList<BackupItemViewModel>> known,
        BackupTidying tidying, Func<Task<MissingFilesCount>> missingFiles, Action<string>? moved = null)
    {
        _session = session;
        _known = known;
        _tidying = tidying;
        _missingFiles = missingFiles;
        _moved = moved;
        // Keeps the computed properties in step with Items, whoever changes it.
        Items.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(Heading));
            OnPropertyChanged(nameof(ShowCard));
        };
    }

    public ObservableCollection<BackupItemViewModel> Items { get; } = new();

    /// <summary>
    /// The most recent move, or already finished: so whoever is watching it knows when the folder
    /// has left its place and the Backups screen's picture of the disk is true again. Completed
    /// when nothing was moved: a folder is only removed from the Backups screen once it has left
    /// its place, and failing to remove it must not become a failure to move it.
    /// </summary>
    internal Task Recycling { get; private set; } = Task.CompletedTask;

    /// <returns>Whether any older Valdetec-made backup of that iPhone was listed.</returns>
    public bool HasItems => Items.Count > 0;

    /// <summary>
    /// Whether the card itself shows on the Backups screen: a list to tidy, or an answer about what
    /// couldn't be listed, told in the same place the listing goes once it can be.
    /// </summary>
    public bool ShowCard => HasItems || Message is not null;

    public string Heading => Items.Count switch
    {
        0 => "Older backups of this iPhone",
        1 => "1 older backup of this iPhone",
        var count => SizeFormat.Count(count) + " older backups of this iPhone",
    };

    /// <returns>
    /// Where they are, and that what is in them is never removed unless asked for. Says
    /// <i>Valdetec</i> found them, because the only sure mark of one is a marker a Valdetec
    /// backup file has and a Finder backup doesn't, so "Valdetec backups" must not sound like
    /// ones this PC's backup tool made.
    /// </returns>
    public string Caption => "Valdetec found these older backups of "
        + _session.Descriptor.Device.DisplayLabel + " on this PC. Nothing is removed unless you choose to.";

    /// <summary>
    /// Why a backup wasn't moved. A row's move is refused when the open backup is still finishing,
    /// can't be checked at that moment, or holds a file count another one must beat, or when its own
    /// backup is busy; the screen says which, and the next check says what is true then.
    /// Null when no move has found anything to say against itself.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCard))]
    public partial string? Message { get; set; }

    /// <summary>
    /// The subfolders of the backups root holding a backup of the iPhone whose backup is open, found
    /// by their identifying Info.plist that is not the open backup's own folder, and not older than
    /// it. A backup of that iPhone made after the one open is what Valdetec just found, not a
    /// candidate to tidy away.
    /// </summary>
    public void Refresh()
    {
        var open = _session.Descriptor;
        // Without a non-empty device id and a known date for the open backup, the list stays
        // empty: an empty id would match every backup lacking one, and no backup can be shown
        // older than an unknown date.
        var date = open.Device.Udid is { Length: > 0 } && open.Date is { } openDate ? openDate : (DateTimeOffset?)null;
        // A folder reported twice, even in different letter case, is listed once. Newest first, so
        // the backup most likely to be wanted back sits at the top.
        var list = date is null ? new List<BackupItemViewModel>() : _known()
            .Where(row => string.Equals(row.Descriptor.Device.Udid, open.Device.Udid, StringComparison.OrdinalIgnoreCase)
                && !SettingsStore.SameLocation(row.Descriptor.Location.Root, open.Location.Root)
                && row.Descriptor.Date is { } backupDate && backupDate < date)
            .DistinctBy(row => row.Descriptor.Location.Root, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(row => row.Descriptor.Date)
            .ToList();

        // Each Add raises CollectionChanged, so HasItems, Heading and ShowCard are re-announced
        // per row.
        Items.Clear();
        foreach (var item in list) Items.Add(item);
    }

    /// <summary>Opens the file manager on this backup's folder. Nothing is changed here.</summary>
    [RelayCommand]
    private Task ShowInExplorerAsync(BackupItemViewModel? item)
        => item is null ? Task.CompletedTask : _tidying.Reveal(item.Descriptor.Location.Root);

    [RelayCommand]
    private Task MoveToRecycleBinAsync(BackupItemViewModel? item)
        => Recycling = item is null ? Task.CompletedTask : RecycleAsync(item);

    private async Task RecycleAsync(BackupItemViewModel item)
    {
        var root = item.Descriptor.Location.Root;
        // Set before the first await, so the card shows (ShowCard) and says something for the
        // whole check.
        Message = "Checking the open backup before anything moves…";

        // Three things, in order of how final the answer is.
        // 1. Something still running onto the backup this PC is going to carry on with: move
        //    nothing, and say so rather than move a folder under someone's copy.
        // 2. The open backup not being complete, intact and readable: an older backup moved away
        //    is what would make a bad one seem acceptable later, so nothing here is answered by a
        //    dialog while that is unknown.
        // 3. Anything else the move would mean, in the same words the delete path says it.
        if (await NewerProblemAsync() is { } newer)
        {
            Message = newer + " So Valdetec won't move an older backup yet.";
            return;
        }

        RecycleCheck check;
        try
        {
            // Every known backup goes in, as a snapshot taken now, so the check weighs this one
            // against the rest.
            check = await _tidying.Recycler
                .CheckAsync(item.Descriptor, item.MeasuredBytes, _known().Select(row => row.Descriptor).ToArray(), CancellationToken.None);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Message = "Valdetec couldn't check that backup, so it wasn't moved.";
            return;
        }

        if (check.Refusal is { } refusal)
        {
            Message = refusal;
            return;
        }

        // Cleared before the dialog so an earlier refusal isn't still showing beside it. Declining
        // leaves it cleared.
        Message = null;
        var warning = $"The open backup, from {SizeFormat.DateTime(_session.Descriptor.Date)}, finished, has all its files in its folder, and its Messages database reads. "
            + CannotProve + " ";
        // The record copy keeps the check's own question and puts the open backup's standing in
        // front of it.
        if (!await _tidying.Dialogs.ShowAsync<bool>((check with { Question = warning + check.Question }).Dialog()))
        {
            return;
        }

        // Read again: something the tool itself starts, seconds later, is what a disk made of this
        // dialog standing still would let Recycle underneath. It refuses what is running right now.
        if (_tidying.Recycler.BusyReason(root) is { } busy)
        {
            Message = busy;
            return;
        }

        Message = "Moving that backup to the Recycle Bin…";
        if (!await _tidying.Recycler.MoveAsync(root))
        {
            // A failed move that still left the folder gone means part of it reached the Recycle
            // Bin, so the wording differs.
            Message = Directory.Exists(root)
                ? "Windows didn't move the backup to the Recycle Bin. Nothing was deleted."
                : "Windows didn't finish moving the backup. Look for it in the Recycle Bin: nothing was deleted for good.";
            return;
        }

        // The row leaves the list, and the Backups screen is told, only after Windows reports the
        // move done.
        Items.Remove(item);
        _moved?.Invoke(root);
        Message = "The backup from " + item.DateText + " is in the Recycle Bin. To get it back, restore it from the Recycle Bin.";
    }

    /// <returns>Why the open backup can't answer for an older one; null when it can.</returns>
    private async Task<string?> NewerProblemAsync()
    {
        var open = _session.Descriptor;
        if (open.Completion != BackupCompletion.Finished)
        {
            return "The open backup didn't record that it finished.";
        }

        // A null count means no keyed pass could run, for example with no workspace open. That is
        // a refusal, not a pass.
        if (await _missingFiles() is not { } missing)
        {
            return "Valdetec couldn't check that the open backup has all its files.";
        }

        // When files are missing, that count is what gets reported. Unreadable folders are only
        // mentioned when nothing is counted as missing, e.g. Missing 0 and Unlisted 2.
        if (missing.Missing > 0 || missing.Unlisted > 0)
        {
            return missing.Missing > 0
                ? SizeFormat.Count(missing.Missing) + " of the open backup's files are missing from its folder."
                : "Some of the open backup's folders couldn't be looked in.";
        }

        // The catalog prove from the Manifest is by name and from the disk's own view of how big
        // each file is: the two things read without ever opening a content file. A Messages
        // database the copier cut short is only found when it is opened, and only that backup's
        // own open Conversations screen will open it; so the database is opened here too, the way
        // that screen opens it, and asked.
        var provider = _session.Categories.Providers.FirstOrDefault(provider => provider.Id == CategoryId.Messages);
        if (provider is null)
        {
            return "Valdetec couldn't check the open backup's Messages.";
        }

        try
        {
            var presence = await CatalogTask.Run(provider.ProbeAsync, CancellationToken.None);
            // Empty still counts as readable. Only an availability outside these two stops
            // the move.
            if (presence.Availability is not (CategoryAvailability.Available or CategoryAvailability.Empty))
            {
                return "The open backup's Messages database can't be read.";
            }

            // The probe alone does not open every table. Summarizing reads the database through,
            // so a copy cut short throws here and is caught below.
            await CatalogTask.Run(provider.SummarizeAsync, CancellationToken.None);
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The exception goes to the log. The screen gets one plain line whatever the cause.
            Serilog.Log.Warning(exception, "The open backup's Messages database could not be read for the older-backup check.");
            return "The open backup's Messages database can't be read.";
        }
    }
}
