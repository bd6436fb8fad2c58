using System.IO.Enumeration;
using Avalonia.Media;
using Valdetec.Core.Backups;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;
/// <summary>
/// One backup in the backups list: a resolved <see cref="BackupDescriptor"/> plus the
/// UI-only bits (the cached size). Exposes the display strings the row needs.
/// </summary>
public sealed class BackupItemViewModel : ViewModelBase
{
    /// <summary>The size's loading text while <see cref="LoadSizeAsync"/> recursively walks the tree.</summary>
    private const string CalculatingSize = "Calculating size…";

    /// <summary>The walk overlaps its syscalls across this many lanes.</summary>
    private const int SizeWalkLanes = 4;

    public BackupItemViewModel(BackupDescriptor descriptor)
    {
        Descriptor = descriptor;
        SizeText = CalculatingSize;
    }

    /// <summary>The backup's descriptor.</summary>
    public BackupDescriptor Descriptor { get; private set; }

    /// <summary>
    /// True when <see cref="Descriptor"/> came from the remembered history rather than a fresh scan.
    /// Cleared when <see cref="Update"/> replaces it.
    /// </summary>
    internal bool IsRemembered { get; private set; }

    /// <summary>
    /// A row restored from <paramref name="remembered"/>, marked missing when its folder is gone,
    /// with the size it was last measured at.
    /// </summary>
    internal static BackupItemViewModel FromRemembered(RememberedBackup remembered)
    {
        var item = new BackupItemViewModel(remembered.ToDescriptor())
        {
            IsRemembered = true,
            IsMissing = remembered.Missing
        };
        if (remembered.SizeBytes is { } bytes)
        {
            // A remembered row without a recorded size keeps the loading text until it is
            // measured.
            item.SetMeasuredSize(bytes);
        }
        return item;
    }

    /// <summary>True while <see cref="Descriptor"/>'s folder is known to be gone.</summary>
    public bool IsMissing { get; private set; }

    /// <summary>The note shown for a row whose folder is gone.</summary>
    public string MissingText =>
        $"{ModelText} · backed up {DateText}. Valdetec can't find this backup any more. It looked in:";

    /// <summary>
    /// Marks the row remembered and missing, with <see cref="Descriptor"/> untouched.
    /// </summary>
    internal void MarkMissing()
    {
        // Only IsMissing raises a change notification; IsRemembered raises none.
        IsRemembered = true;
        IsMissing = true;
        OnPropertyChanged(nameof(IsMissing));
    }

    /// <summary>
    /// Replaces <see cref="Descriptor"/> with a fresh snapshot, clears the remembered and missing
    /// flags, and raises change notifications for everything derived from the snapshot.
    /// </summary>
    internal void Update(BackupDescriptor descriptor)
    {
        Descriptor = descriptor;
        IsRemembered = false;
        IsMissing = false;
        OnPropertyChanged(nameof(IsMissing));
        // Every property derived from Descriptor must be listed in DescriptorProperties, or its
        // binding keeps showing the old snapshot.
        foreach (var name in DescriptorProperties)
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Resets the cached size back to "measuring" so a fresh walk can fill it in rather than
    /// showing the stale figure.
    /// </summary>
    internal void ForgetSize()
    {
        // Clearing MeasuredBytes lets the next walk's progress text show again.
        MeasuredBytes = null;
        IsSizeUnavailable = false;
        SizeText = CalculatingSize;
    }

    /// <summary>The device's display label, for the Name column.</summary>
    public string DeviceName => Descriptor.Device.DisplayLabel;

    /// <summary>The model, for the Model column — falling back to the raw product type.</summary>
    public string ModelText => Descriptor.Device.ModelName ?? Descriptor.Device.ProductType ?? "Unknown model";

    /// <summary>When the backup was taken, for the Date column.</summary>
    public string DateText => SizeFormat.DateTime(Descriptor.Date);

    /// <summary>
    /// This backup's category tint — derived from the device, so every backup of one device shares it.
    /// </summary>
    public CategoryTint Tint => CategoryPalette.ForName(Descriptor.Device.Udid ?? Descriptor.Device.DisplayLabel);

    /// <summary>The Lock symbol: closed when the backup is encrypted, open when it is not.</summary>
    public Symbol LockSymbol => Descriptor.IsEncrypted ? Symbol.LockClosed : Symbol.LockOpen;

    /// <summary>
    /// The completion symbol — a checkmark when the backup is complete, an info symbol otherwise.
    /// </summary>
    public Symbol CompletionSymbol => Descriptor.IsComplete ? Symbol.CheckmarkCircle : Symbol.Info;

    /// <summary>The tooltip and hidden label behind <see cref="LockSymbol"/>.</summary>
    public string EncryptionText => Descriptor.IsEncrypted ? "Encrypted" : "Not encrypted";

    /// <summary>The tooltip and hidden label behind <see cref="CompletionSymbol"/>.</summary>
    public string CompletenessText =>
        Descriptor.Completion switch
        {
            BackupCompletion.Finished => "Complete backup",
            BackupCompletion.NotFinished => "Incomplete backup",
            _ => "May be incomplete"
        };

    /// <summary>
    /// The state line: the unfinished states by name, otherwise whether the backup is encrypted.
    /// </summary>
    public string StateText =>
        Descriptor.Completion switch
        {
            BackupCompletion.NotFinished => "Backup did not finish",
            BackupCompletion.Unknown => "Can't tell if it finished",
            _ => Descriptor.IsEncrypted ? "Encrypted" : "Not encrypted"
        };

    /// <summary>True when the backup is not known to be complete.</summary>
    public bool IsIncomplete => !Descriptor.IsComplete;

    /// <summary>True when the folder holds a finished backup.</summary>
    public bool IsComplete => Descriptor.IsComplete;

    /// <summary>
    /// The backup's total size — the loading text until <see cref="LoadSizeAsync"/> fills it in,
    /// or "Size unavailable" when the folder could not be walked.
    /// </summary>
    public string SizeText
    {
        get;
        private set
        {
            // SetProperty raises PropertyChanged only when the text actually changes.
            _ = SetProperty(ref field, value);
        }
    } = CalculatingSize;

    /// <summary>The folder on disk, for the Folder column — <see cref="BackupDescriptor.Location"/>'s root.</summary>
    public string FolderText => Descriptor.Location.Root;

    /// <summary>
    /// The measured byte count behind <see cref="SizeText"/> — <see langword="null"/> before
    /// <see cref="LoadSizeAsync"/> finishes or when the walk could not read the folder.
    /// </summary>
    internal long? MeasuredBytes { get; private set; }

    /// <summary>
    /// Records <paramref name="bytes"/> as the measured size and shows it in <see cref="SizeText"/>.
    /// </summary>
    internal void SetMeasuredSize(long bytes)
    {
        MeasuredBytes = bytes;
        IsSizeUnavailable = false;
        SizeText = SizeFormat.Bytes(bytes);
    }

    /// <summary>
    /// The whole row as one line — device, model, date and state — for screen readers.
    /// </summary>
    public string AutomationName => $"{DeviceName}, {ModelText}, backed up {DateText}, {StateText}";

    /// <summary>True when <see cref="LoadSizeAsync"/> found the folder unwalkable.</summary>
    internal bool IsSizeUnavailable { get; private set; }

    /// <summary>
    /// Walks the backup folder off the UI thread for <see cref="SizeText"/>'s text and
    /// <see cref="MeasuredBytes"/>'s value, showing the progress while it runs.
    /// </summary>
    internal async Task LoadSizeAsync(CancellationToken cancellationToken, IProgress<SizeWalkProgress>? progress = null)
    {
        // Clears a failure left by an earlier attempt, so a retry starts out available.
        IsSizeUnavailable = false;

        var shown = new Progress<SizeWalkProgress>(step =>
        {
            // Progress<T> posts each report to the context it was created on, so reports can
            // arrive after cancellation or after SetMeasuredSize; this guard stops a late
            // percentage from overwriting the final size. A row that already has a measured size
            // shows no percentage while it is re-walked.
            if (!cancellationToken.IsCancellationRequested && MeasuredBytes is null)
            {
                SizeText = $"{CalculatingSize} {step.Fraction:P0}";
            }
            progress?.Report(step);
        });

        try
        {
            var bytes = await Task.Run(
                () => MeasureDirectory(Descriptor.Location.Root, cancellationToken, shown),
                cancellationToken).ConfigureAwait(true);

            // The walk can finish after cancellation was requested; this keeps a cancelled run
            // from recording its size.
            cancellationToken.ThrowIfCancellationRequested();
            SetMeasuredSize(bytes);
        }
        catch (OperationCanceledException)
        {
            // Cancelled: the size stays as it is.
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            IsSizeUnavailable = true;
            SizeText = "Size unavailable";
        }
    }

    /// <summary>
    /// Sums the sizes of all files under <paramref name="root"/> without following reparse points:
    /// the root's own files first, then each subfolder on its own lane, reporting progress as each
    /// subfolder finishes.
    /// </summary>
    internal static long MeasureDirectory(
        string root, CancellationToken cancellationToken, IProgress<SizeWalkProgress>? progress = null)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        var lane = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        // Uses the non-recursive options, so only files directly in the root are summed here. Each
        // subfolder's files are summed once, by its own lane.
        var (files, bytes) = SumFiles(root, options, cancellationToken);

        // Subfolders that are reparse points are skipped and never followed. With
        // IgnoreInaccessible off, an unreadable folder throws, and the row shows "Size
        // unavailable".
        var folders = Directory.GetDirectories(root, "*", options);
        var walked = 0;
        try
        {
            Parallel.ForEach(
                folders,
                new ParallelOptions { MaxDegreeOfParallelism = SizeWalkLanes, CancellationToken = cancellationToken },
                folder =>
                {
                    var (laneFiles, laneBytes) = SumFiles(folder, lane, cancellationToken);

                    // Lanes finish concurrently, so the shared totals are added atomically. Both
                    // totals start from the root's own files, and each running figure includes
                    // every lane added so far.
                    var runningFiles = Interlocked.Add(ref files, laneFiles);
                    var runningBytes = Interlocked.Add(ref bytes, laneBytes);
                    progress?.Report(new SizeWalkProgress(
                        (double)Interlocked.Increment(ref walked) / folders.Length, runningFiles, runningBytes));
                });
        }
        catch (AggregateException exception) when (exception.InnerExceptions.Count > 0)
        {
            // Rethrows the first lane's exception with its original stack, so LoadSizeAsync's
            // filters see an IOException, UnauthorizedAccessException or
            // OperationCanceledException rather than the AggregateException wrapper.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerExceptions[0]).Throw();
            throw;
        }
        return bytes;
    }

    /// <summary>One folder's file count and byte sum.</summary>
    private static (long Files, long Bytes) SumFiles(
        string folder, EnumerationOptions options, CancellationToken cancellationToken)
    {
        long files = 0, bytes = 0;
        foreach (var length in new FileSystemEnumerable<long>(folder,
                     static (ref FileSystemEntry entry) => entry.Length, options)
                 {
                     ShouldIncludePredicate = static (ref FileSystemEntry entry) => !entry.IsDirectory
                 })
        {
            // Checked on every file, so a lane deep in a large subfolder stops promptly once
            // cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            files++;
            // An overflowing sum throws OverflowException instead of wrapping to a negative size.
            bytes = checked(bytes + length);
        }
        return (files, bytes);
    }

    public override string ToString() => DeviceName;

    /// <summary>
    /// The properties <see cref="Update"/> raises change notifications for — everything derived
    /// from the descriptor.
    /// </summary>
    private static readonly string[] DescriptorProperties =
    [
        nameof(Descriptor), nameof(DeviceName), nameof(ModelText), nameof(DateText),
        nameof(Tint), nameof(LockSymbol), nameof(CompletionSymbol), nameof(EncryptionText),
        nameof(CompletenessText), nameof(StateText), nameof(IsIncomplete), nameof(IsComplete),
        nameof(FolderText), nameof(AutomationName)
    ];
}
