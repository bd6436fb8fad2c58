using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using Valdetec.Core.Errors;
using Valdetec.Core.Files;
using Valdetec.Core.Paths;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>What the user chose to extract: the request to run and whether to open the folder once it finished.</summary>
public sealed record ExtractChoice(ExtractionRequest Request, bool OpenWhenDone);

/// <summary>
/// Backs the dialog that lets the user choose where a set of files should be extracted to, what the folder
/// layout should be, and what to do when a file already exists at the destination.
/// </summary>
public sealed partial class ExtractDialogViewModel : DialogViewModelBase<ExtractChoice>, IAsyncDisposable
{
    // Measuring the destination drive's free space waits until the user has stopped typing instead of
    // running on every keystroke.
    private const int SpaceProbeDebounceMs = 300;

    internal const string InsideBackupText = "That folder is inside the backup you're reading. Valdetec never writes into a backup, so choose another folder.";

    private const string CameraRollDomain = "CameraRollDomain";
    private readonly IExtractionService _extraction;
    private readonly IReadOnlyList<BackupEntry> _entries;
    private readonly Func<Task<string?>> _pickFolder;
    private readonly string? _sourceRoot;
    private readonly IReadOnlyDictionary<long, DateTimeOffset>? _takenDates;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _cancellationToken;
    private readonly object _disposeGate = new();
    private Task? _disposeTask;
    private int _spaceGeneration;
    private ExtractionPlan? _plan;

    /// <param name="entries">What was selected to extract.</param>
    /// <param name="lastDestination">The folder offered first: where the last extraction went.</param>
    /// <param name="sourceRoot">The backup's own folder, which can never be the destination.</param>
    /// <param name="takenDates">When each photo was taken, where known, for the by-month layout.</param>
    /// <param name="cancellationToken">Ends the dialog's own work, as when the backup closes.</param>
    public ExtractDialogViewModel(IReadOnlyList<BackupEntry> entries, IExtractionService extraction,
        Func<Task<string?>> pickFolder, string? lastDestination, string? sourceRoot,
        IReadOnlyDictionary<long, DateTimeOffset>? takenDates = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(extraction);
        ArgumentNullException.ThrowIfNull(pickFolder);
        _entries = entries;
        _extraction = extraction;
        _pickFolder = pickFolder;
        _sourceRoot = sourceRoot;
        _takenDates = takenDates;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _cancellationToken = _lifetime.Token;
        Layouts = [.. new[] { ExtractionLayout.Preserve, ExtractionLayout.PreserveWithoutFirstFolder, ExtractionLayout.ByMonthModified }
            .Select(LayoutOption)];
        Collisions = [.. new[] { CollisionPolicy.Skip, CollisionPolicy.KeepBoth }
            .Select(policy => new ExtractOption<CollisionPolicy>(policy, DescribeCollision(policy)))];
        // The recommended choices, and what an extraction request does unless told otherwise.
        SelectedLayout = Layouts[0];
        SelectedCollision = Collisions[0];
        PreserveTimestamps = true;
        VerifyWrites = true;
        OpenWhenDone = true;
        PlanText = "Measuring what you selected…";
        IsPlanning = true;
        Destination = lastDestination ?? string.Empty;
        Planning = LoadPlanAsync();
    }

    internal Task Planning { get; }

    /// <summary>The selection's total size, once the plan is known.</summary>
    private long PlannedBytes { get; set; }

    public override string Title => _entries.Count == 1 ? $"Extract “{_entries[0].Name}”" : $"Extract {_entries.Count} items";

    /// <summary>
    /// The layouts on offer; the by-month one reads <see cref="ByMonthTakenText"/> when taken dates are known.
    /// </summary>
    public IReadOnlyList<ExtractOption<ExtractionLayout>> Layouts { get; }

    public IReadOnlyList<ExtractOption<CollisionPolicy>> Collisions { get; }

    /// <summary>
    /// The wording of the by-month layout when the date each file was taken is known.
    /// </summary>
    public static string ByMonthTakenText => "A folder for each month, by the date each was taken (2024\\2024-05)";

    public static string DescribeLayout(ExtractionLayout layout) => layout switch
    {
        ExtractionLayout.Preserve => "Keep the backup's folders (recommended)",
        ExtractionLayout.PreserveWithoutFirstFolder => "Keep folders, without the app or area folder on top",
        ExtractionLayout.ByMonthModified => "A folder for each month, by the date on the iPhone (2024\\2024-05)",
        _ => "All files in one folder",
    };

    public static string DescribeCollision(CollisionPolicy policy) => policy switch
    {
        CollisionPolicy.Skip => "Skip files that already exist (recommended)",
        CollisionPolicy.KeepBoth => "Keep both, adding “(2)” to the new one",
        _ => "Replace existing files",
    };

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial string Destination { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial string? DestinationProblem { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SameNameText))]
    public partial ExtractionLayout Layout { get; set; }

    [ObservableProperty]
    public partial CollisionPolicy Collision { get; set; }

    [ObservableProperty]
    public partial ExtractOption<ExtractionLayout>? SelectedLayout { get; set; }

    [ObservableProperty]
    public partial ExtractOption<CollisionPolicy>? SelectedCollision { get; set; }

    /// <summary>
    /// Warns when files in the selection would share a name under the chosen layout. Null until the plan
    /// is known, and when no names clash.
    /// </summary>
    public string? SameNameText
    {
        get
        {
            var sameNameCount = _plan?.SameNameCount(Layout) ?? 0;
            // With 1 this reads "1 file shares…"; with 3 it reads "3 files share…".
            return sameNameCount == 0 ? null : $"{SizeFormat.Count(sameNameCount, "file")} {(sameNameCount == 1 ? "shares" : "share")} a name with another file you selected. Every copy will be kept; the later ones are saved as “name (2)”.";
        }
    }

    [ObservableProperty]
    public partial bool IncludeSymlinks { get; set; }

    [ObservableProperty]
    public partial bool PreserveTimestamps { get; set; }

    [ObservableProperty]
    public partial bool OpenWhenDone { get; set; }

    [ObservableProperty]
    public partial bool VerifyWrites { get; set; }

    /// <summary>What "check" costs, shown before committing to it rather than only in the confirmation wording.</summary>
    public static string VerifyWritesNote => "Each file is read back from the folder and compared with the backup before it counts as saved. This reads everything a second time, so a large save to a slow drive can take up to twice as long.";

    [ObservableProperty]
    public partial string PlanText { get; set; }

    [ObservableProperty]
    public partial string? SpaceText { get; set; }

    [ObservableProperty]
    public partial bool NotEnoughSpace { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    public partial bool IsPlanning { get; set; }

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (IsClosed || _cancellationToken.IsCancellationRequested) return;

        try
        {
            // WaitAsync lets closing the dialog stop waiting for the picker. The dialog may also
            // close while the picker is open, which is why the state is checked again before
            // Destination is set.
            var folder = await _pickFolder().WaitAsync(_cancellationToken).ConfigureAwait(true);
            if (!IsClosed && !_cancellationToken.IsCancellationRequested && !string.IsNullOrEmpty(folder))
                Destination = folder;
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            return;
        }
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Taken dates travel with the request, so the by-month layout can use them when they are
        // known.
        var request = new ExtractionRequest(
            [.. _entries.Select(e => e.Id)],
            Destination,
            Collision,
            IncludeSymlinks ? SymlinkPolicy.Copy : SymlinkPolicy.Skip,
            PreserveTimestamps,
            Layout,
            VerifyWrites: VerifyWrites,
            TakenDates: _takenDates);
        Close(new ExtractChoice(request, OpenWhenDone));
    }

    [RelayCommand]
    private void Cancel() => Dismiss();

    /// <summary>
    /// Low free space only warns and never blocks confirming. A destination inside the backup does
    /// block it through DestinationProblem.
    /// </summary>
    private bool CanConfirm() =>
        !IsClosed
        && !_cancellationToken.IsCancellationRequested
        && !IsPlanning
        && Destination.Length > 0
        && Path.IsPathFullyQualified(Destination)
        && DestinationProblem is null;

    /// <summary>
    /// Whether <paramref name="destination"/> is the backup itself or anywhere inside it. Only a fully
    /// qualified destination is compared; one that can't be compared counts as outside.
    /// </summary>
    private bool IsInsideSource(string destination)
    {
        // Without a known backup root there is nothing to compare against, so every destination
        // counts as outside.
        if (_sourceRoot is null || destination.Length == 0 || !Path.IsPathFullyQualified(destination))
            return false;
        try { return SafePath.IsSameOrInside(_sourceRoot, destination); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    partial void OnDestinationChanged(string value)
    {
        DestinationProblem = IsInsideSource(value) ? InsideBackupText : null;
        // The check is not awaited, so typing never waits on it. Each call supersedes the previous
        // one through the generation counter.
        _ = UpdateSpaceAsync();
    }

    partial void OnLayoutChanged(ExtractionLayout value)
    {
        // The guard stops Layout and SelectedLayout from endlessly setting each other. First
        // throws if the value has no option in Layouts.
        if (SelectedLayout?.Value != value) SelectedLayout = Layouts.First(option => option.Value == value);
    }

    partial void OnCollisionChanged(CollisionPolicy value)
    {
        // The same guard and rule apply here, against Collisions.
        if (SelectedCollision?.Value != value) SelectedCollision = Collisions.First(option => option.Value == value);
    }

    partial void OnSelectedLayoutChanged(ExtractOption<ExtractionLayout> value) => Layout = value.Value;

    partial void OnSelectedCollisionChanged(ExtractOption<CollisionPolicy> value) => Collision = value.Value;

    /// <summary>
    /// Estimates the selection's size via <see cref="IExtractionService.PlanAsync"/>. A failure is shown in
    /// place of the estimate rather than blocking the dialog.
    /// </summary>
    private async Task LoadPlanAsync()
    {
        try
        {
            // The plan carries no layout. SameNameText asks it for the clash count of whichever
            // layout is current, so one plan serves every layout choice.
            var plan = await Task.Run(async () => await _extraction.PlanAsync(
                new ExtractionRequest(
                    [.. _entries.Select(e => e.Id)],
                    Path.GetTempPath(),
                    VerifyWrites: true,
                    TakenDates: _takenDates),
                _cancellationToken), _cancellationToken).ConfigureAwait(true);
            // A plan that arrives after the dialog closed is dropped rather than written to a view
            // nobody sees.
            if (IsClosed || _cancellationToken.IsCancellationRequested) return;
            PlannedBytes = plan.TotalBytes;
            _plan = plan;
            OnPropertyChanged(nameof(SameNameText));
            var linkNote = plan.SymlinkCount == 0 ? string.Empty : $", plus {SizeFormat.Count(plan.SymlinkCount, "link")}";
            PlanText = $"{SizeFormat.Count(plan.FileCount, "file")} ({SizeFormat.Bytes(plan.TotalBytes)}) in {SizeFormat.Count(plan.DirectoryCount, "folder")}{linkNote}";
        }
        catch (BackupException error)
        {
            // The failure text replaces the plan summary, and PlannedBytes keeps its earlier
            // value.
            PlanText = error.Message;
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            return;
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so a failed plan still lets
            // the user confirm.
            IsPlanning = false;
            // The planned size may have just become known, so the free-space check is redone against it.
            _ = UpdateSpaceAsync();
        }
    }

    /// <summary>
    /// Compares the free space on the destination's drive with the planned size. Each call takes a new
    /// generation; a probe that finds a newer one was started while it waited discards its result.
    /// </summary>
    private async Task UpdateSpaceAsync()
    {
        var generation = Interlocked.Increment(ref _spaceGeneration);
        // The old reading is cleared before the destination is checked, so an empty or relative
        // path leaves no stale figure from the previous folder.
        NotEnoughSpace = false;
        SpaceText = null;

        var destination = Destination;
        if (destination.Length == 0 || !Path.IsPathFullyQualified(destination)) return;

        try
        {
            await Task.Delay(SpaceProbeDebounceMs, _cancellationToken).ConfigureAwait(true);
            // After the debounce, only the newest call carries on; any edit made during the wait
            // has already taken a newer generation.
            if (IsClosed || generation != Volatile.Read(ref _spaceGeneration)) return;

            var free = await Task.Run(() => TryMeasureFreeSpace(destination)).ConfigureAwait(true);
            // The drive may change, the dialog may close, or a newer probe may start while the
            // measurement runs off the UI thread, so each is checked again before any result is
            // shown.
            if (IsClosed || _cancellationToken.IsCancellationRequested || generation != Volatile.Read(ref _spaceGeneration) || free is not { } freeBytes)
                return;

            // Until the plan is known, or when planning failed, PlannedBytes is 0, so this can
            // only warn once a size is known. For example, 5 GB planned against 3 GB free warns; 3
            // GB planned against 5 GB free shows the free space.
            NotEnoughSpace = PlannedBytes > freeBytes;
            SpaceText = NotEnoughSpace
                ? $"Not enough space: {SizeFormat.Bytes(PlannedBytes)} needed, {SizeFormat.Bytes(freeBytes)} free"
                : $"{SizeFormat.Bytes(freeBytes)} free on this drive";
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    private static long? TryMeasureFreeSpace(string destination)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(destination));
            // An empty root means no drive could be found, which is reported as unknown free space
            // rather than as zero.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (_disposeGate)
            return new ValueTask(_disposeTask ??= DisposeCoreAsync());
    }

    private async Task DisposeCoreAsync()
    {
        // Dismiss comes first, so IsClosed is already true when the pending work resumes and sees
        // the cancellation. Planning is awaited before the token source is disposed, so it never
        // observes a disposed source.
        Dismiss();
        await AsyncCleanup.RunAsync(() => new ValueTask(_lifetime.CancelAsync()),
            () => new ValueTask(Planning),
            () => { _lifetime.Dispose(); return default; }).ConfigureAwait(false);
    }

    private ExtractOption<ExtractionLayout> LayoutOption(ExtractionLayout layout) =>
        new(layout, layout == ExtractionLayout.ByMonthModified && _takenDates is not null ? ByMonthTakenText : DescribeLayout(layout));
}
