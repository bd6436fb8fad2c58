using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Checks a complete backup folder: the commit markers, that the Manifest.db the file list came from is intact, and that every file the backup lists is where it should be. The
/// card is read-only, so it never offers to change anything.
/// </summary>
public sealed partial class BackupCheckViewModel : ViewModelBase
{
    /// <summary>How many areas the completed list shows before it says there are more.</summary>
    private const int VisibleGroups = 8;

    private readonly BackupSession _session;
    private OperationTracker? _localTracker;
    private BackupCheckProgress? _lastProgress;
    private BackupCheckPhase? _phase;
    private SessionServices? _services;

    /// <summary>What the card shows while the first phase runs, which takes no measurable progress.</summary>
    private const string MarkersPhase = "Checking that the backup finished";

    public BackupCheckViewModel(BackupSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
    }

    /// <summary>What the card uses to pick a folder, start an operation and show a notice; saving a report needs it.</summary>
    internal SessionServices? Services
    {
        get => _services;
        set
        {
            _services = value;
            // CanSave reads Services, which is not an observable property, so the save command has
            // to be told itself.
            SaveReportCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Whether this backup can be checked at all.</summary>
    public bool IsAvailable => _session.Check is not null;

    /// <summary>Where the card is in its run: ready, running, done, stopped, or failed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsReady), nameof(IsRunning), nameof(IsDone), nameof(IsStopped), nameof(IsFailed), nameof(ShowOffer))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand), nameof(StopCommand), nameof(SaveReportCommand))]
    public partial BackupCheckCardState State { get; set; } = BackupCheckCardState.Ready;

    /// <summary>The running check, non-null only while a run is in progress.</summary>
    [ObservableProperty] public partial OperationHandle? Operation { get; set; }

    /// <summary>The most recent run, so callers can wait for it to finish.</summary>
    internal Task Completion { get; private set; } = Task.CompletedTask;

    /// <summary>The completed run's verdict, saved steps, and per-area breakdown; null until a run has finished successfully.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Headline), nameof(VerdictText), nameof(IsHealthy), nameof(HasNotes), nameof(HasProblems), nameof(FooterText), nameof(VerdictSymbol))]
    public partial BackupCheckReport? Report { get; set; }

    /// <summary>The most recent notice about a run: the result, what stopped it, or what could not start it.</summary>
    [ObservableProperty] public partial string? Message { get; set; }

    public bool IsReady => State == BackupCheckCardState.Ready;

    public bool IsRunning => State == BackupCheckCardState.Running;

    public bool IsDone => State == BackupCheckCardState.Done;

    public bool IsStopped => State == BackupCheckCardState.Stopped;

    public bool IsFailed => State == BackupCheckCardState.Failed;

    /// <summary>Whether the card should say what it would check, because no run has finished since.</summary>
    public bool ShowOffer
    {
        get
        {
            BackupCheckCardState state = State;
            // A stopped or failed run leaves no new result, so the card goes on offering the check
            // as it does before the first run.
            return state is BackupCheckCardState.Ready or BackupCheckCardState.Stopped or BackupCheckCardState.Failed;
        }
    }

    public string Description => _session.Descriptor.IsEncrypted
        ? "Makes sure the backup finished and every file it lists is really there, tests each encrypted file's key, and names any files that can go back only to the original iPhone."
        : "Makes sure the backup finished and every file it lists is really there.";

    /// <summary>
    /// What the card says about how long the check will take, from how many files the backup lists and whether it is encrypted.
    /// </summary>
    public string EstimateText => BackupCheckSummary.Estimate(_fileCount, _session.Descriptor.IsEncrypted) + " Read-only: nothing in the backup is changed.";

    /// <summary>How many files the backup lists, or -1 until the database has been read; drives nothing but <see cref="EstimateText" />.</summary>
    private long _fileCount = -1;

    /// <summary>The button's wording, which keeps "Check this backup" in front of a card that has never run before.</summary>
    public string RunLabel => State == BackupCheckCardState.Ready ? "Check this backup" : "Check again";

    public string Headline => Report?.Headline ?? string.Empty;

    /// <summary>Describes the completed report's verdict in words, or nothing until a run has finished.</summary>
    public string VerdictText => Report is null ? string.Empty : BackupCheckSummary.VerdictText(Report);

    public bool IsHealthy => Report?.Verdict == BackupCheckVerdict.Healthy;

    public bool HasNotes => Report?.Verdict == BackupCheckVerdict.HealthyWithNotes;

    public bool HasProblems => Report?.Verdict == BackupCheckVerdict.Problems;

    /// <summary>The icon beside the verdict.</summary>
    public Symbol VerdictSymbol => Report?.Verdict switch
    {
        BackupCheckVerdict.Healthy => Symbol.ShieldCheckmark,
        BackupCheckVerdict.HealthyWithNotes => Symbol.ShieldError,
        _ => Symbol.ShieldDismiss,
    };

    /// <summary>The saved steps in their fixed order, with whether each one found a fault.</summary>
    public IReadOnlyList<BackupCheckStepRow> Steps { get; private set; } = [];

    /// <summary>The completed report's first <see cref="VisibleGroups" /> areas, the saved report carrying the rest.</summary>
    public IReadOnlyList<BackupCheckGroupRow> Groups { get; private set; } = [];

    /// <summary>Whether the report names any area at all; false on a backup with nothing in it.</summary>
    public bool HasGroups => Groups.Count > 0;

    /// <summary>What the list says about the areas it does not show, or null when it shows them all.</summary>
    public string? MoreGroupsText { get; private set; }

    /// <summary>Whether there are more areas than the list shows.</summary>
    public bool HasMoreGroups => MoreGroupsText is not null;

    /// <summary>The footer under the verdict, stating when the check ran and that it changed nothing.</summary>
    public string FooterText => Report is { } report
        ? $"Checked {report.StartedAt.ToLocalTime():g} in {BackupCheckSummary.Duration(report.Duration)}. Read-only: nothing in the backup was changed."
        : string.Empty;

    /// <summary>
    /// Gives the card the size of the backup's file list once the background check has read it, so the estimate can be specific about the size rather than describing what a small
    /// backup usually is.
    /// </summary>
    internal void UpdateEstimate(long fileCount)
    {
        _fileCount = fileCount;
        OnPropertyChanged(nameof(EstimateText));
    }

    /// <summary>
    /// Refusing while Running keeps a second run from starting over the first.
    /// </summary>
    private bool CanRun => IsAvailable && State != BackupCheckCardState.Running;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private Task RunAsync()
    {
        // Stored before returning so anything awaiting Completion waits for this run, not the
        // previous one.
        Completion = RunCoreAsync();
        return Completion;
    }

    private async Task RunCoreAsync()
    {
        // The command is already disabled when no check exists; this guard covers a direct call.
        if (_session.Check is not { } check)
        {
            return;
        }

        // The card's own tracker stands in where no session services were handed over.
        OperationHandle? operation = Services is { } services
            ? services.TryStartOperation("Checking the backup", _session.Descriptor.Location.Root)
            : (_localTracker ??= new OperationTracker()).Start("Checking the backup", _session.Descriptor.Location.Root);
        if (operation is null)
        {
            return;
        }

        Operation = operation;
        // Cleared so the first report of every run posts its phase wording, even if the previous
        // run ended in the same phase.
        _phase = null;
        State = BackupCheckCardState.Running;
        Message = null;
        // RunLabel depends on State but is not in its notify list, so it is raised by hand here,
        // in the finally block and in ShowReport.
        OnPropertyChanged(nameof(RunLabel));

        try
        {
            DirectProgress<BackupCheckProgress> progress = new(value => Track(operation, value));
            // The check runs off the UI thread. Resuming on the captured context keeps the state,
            // report and message updates below on the UI thread.
            BackupCheckReport report = await Task.Run(() => check
                .RunAsync(null, progress, operation.CancellationToken))
                .ConfigureAwait(true);

            ShowReport(report);
            operation.Complete($"{report.Headline} {BackupCheckSummary.VerdictText(report)}");
            Message = report.Verdict switch
            {
                BackupCheckVerdict.Healthy => "Every file your iPhone listed is here and the backup finished.",
                BackupCheckVerdict.HealthyWithNotes => "Nothing is wrong with the files themselves, but part of them can go back only to the original device.",
                _ => "The backup is not safe to restore from.",
            };
        }
        catch (OperationCanceledException)
        {
            // Closing the operation by hand abandons the run quietly and puts the card back where
            // it was: Done if an earlier report exists, so that report stays shown and saveable,
            // otherwise Ready. Any other cancellation, including Stop, counts as Stopped.
            if (operation.IsClosedByUser)
            {
                operation.Abandon();
                Message = null;
                _phase = null;
                State = Report is null ? BackupCheckCardState.Ready : BackupCheckCardState.Done;
            }
            else
            {
                operation.ReportCancelled();
                Message = "The check stopped before it finished. Check this backup again to run it.";
                State = BackupCheckCardState.Stopped;
            }
        }
        catch (Exception exception)
        {
            operation.Fail(exception.Message);
            Message = "The backup could not be checked: " + exception.Message;
            State = BackupCheckCardState.Failed;
        }
        finally
        {
            operation.Dispose();
            Operation = null;
            // Cleared so a phase callback still queued from this run finds nothing to re-report
            // once the run is over.
            _lastProgress = null;
            OnPropertyChanged(nameof(RunLabel));
        }
    }

    [RelayCommand(CanExecute = nameof(IsRunning))]
    private void Stop() => Operation?.Cancel();

    private bool CanSave => Services is not null && Report is not null && State == BackupCheckCardState.Done;

    /// <summary>
    /// Saves the completed run's report, as an HTML page and a CSV file, to a folder the user picks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveReportAsync()
    {
        if (Services is not { } services || Report is not { } report)
        {
            return;
        }

        string? folder = await services.PickFolder().ConfigureAwait(true);
        if (folder is null)
        {
            return;
        }

        // A null handle means the operation did not start, so nothing is written. The finally
        // block disposes only a handle that exists.
        OperationHandle? operation = services.TryStartOperation("Saving the backup check report", folder);
        try
        {
            if (operation is null)
            {
                return;
            }

            try
            {
                BackupCheckReportFiles files = await BackupCheckReportWriter.WriteAsync(folder, report, _session.Descriptor, operation.CancellationToken).ConfigureAwait(true);
                operation.Complete($"Saved {Path.GetFileName(files.HtmlPath)} and {Path.GetFileName(files.CsvPath)}.");
                services.ShowToast("Saved the check report to " + folder + ".", true);
            }
            catch (OperationCanceledException)
            {
                operation.ReportCancelled("Report not saved.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                operation.Fail(exception.Message);
                services.ShowToast("The check report could not be saved there.", false);
            }
        }
        finally
        {
            operation?.Dispose();
        }
    }

    /// <summary>Lays a completed report out as the card's rows, and settles the card on the result.</summary>
    internal void ShowReport(BackupCheckReport report)
    {
        ArgumentNullException.ThrowIfNull(report);

        // The rows are replaced and announced before Report and State change, so by the time the
        // card turns Done its lists already match the new report.
        Steps = [.. report.Steps.Select(step => new BackupCheckStepRow(step))];

        Groups = [.. report.Groups.Take(VisibleGroups).Select(group => new BackupCheckGroupRow(group))];

        // For example, 11 areas show 8, and the text reads "…and 3 more areas". Exactly one hidden
        // area uses the singular.
        int hidden = report.Groups.Count - Groups.Count;
        MoreGroupsText = hidden > 0
            ? $"…and {hidden.ToString("N0", CultureInfo.CurrentCulture)} more {(hidden == 1 ? "area" : "areas")}. The saved report lists every one, file by file."
            : null;

        OnPropertyChanged(nameof(Steps));
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(HasGroups));
        OnPropertyChanged(nameof(MoreGroupsText));
        OnPropertyChanged(nameof(HasMoreGroups));
        OnPropertyChanged(nameof(VerdictSymbol));

        Report = report;
        // Done is also what enables saving, so Report must already be set here.
        State = BackupCheckCardState.Done;
        OnPropertyChanged(nameof(RunLabel));
    }

    /// <summary>
    /// Forwards one progress report to the running operation. When a new phase begins, its wording is posted to the UI thread, followed by the latest report of that phase.
    /// </summary>
    private void Track(OperationHandle operation, BackupCheckProgress value)
    {
        // Remember every report, even within a phase, so the posted callback below can fetch the
        // newest one when it finally runs on the UI thread.
        _lastProgress = value;
        if (_phase != value.Phase)
        {
            _phase = value.Phase;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The direct report at the end of this method can reach the operation before this
                // posted callback enters the phase. Re-reporting the latest value of the same
                // phase afterwards makes the new wording carry its current count. If a later phase
                // has begun by then, its own post does the reporting instead.
                operation.EnterPhase(PhaseText(value));
                if (_lastProgress is { } progress && progress.Phase == value.Phase)
                {
                    operation.Report(ToProgress(progress));
                }
            });
        }

        operation.Report(ToProgress(value));
    }

    /// <summary>The determinate part of a report, present only while files are counted one at a time.</summary>
    private OperationProgress ToProgress(BackupCheckProgress value)
    {
        // Only the per-file phases have a measurable fraction, and only when the total is above
        // zero, so an empty list never divides by zero. For example, 250 of 1,000 files gives
        // 0.25. The clamp holds a count that overshoots its total at 1.
        double? fraction = value.Phase is BackupCheckPhase.Files or BackupCheckPhase.Decryption && value.FilesTotal > 0
            ? Math.Clamp(value.FilesChecked / (double)value.FilesTotal, 0d, 1d)
            : null;
        return new OperationProgress(
            fraction,
            PhaseText(value),
            null,
            fraction is null ? 0 : value.FilesChecked,
            fraction is null ? 0 : value.FilesTotal,
            0,
            0,
            false);
    }

    private string PhaseText(BackupCheckProgress value) => value.Phase switch
    {
        BackupCheckPhase.Markers => MarkersPhase,
        BackupCheckPhase.ManifestIntegrity => $"Checking the backup's file list for damage ({SizeFormat.Bytes(_session.Descriptor.ManifestDbLength)}). The bar pauses until this finishes, usually a few seconds.",
        BackupCheckPhase.Inventory => "Listing the backup folder",
        BackupCheckPhase.Files => "Checking every file your iPhone listed is in the backup folder",
        _ => "Testing that every encrypted file opens with this backup's password",
    };
}
