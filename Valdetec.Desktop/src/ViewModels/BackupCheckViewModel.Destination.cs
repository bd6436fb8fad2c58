using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Cloud.Destinations;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Check Backup dialog: a checklist while a pass runs, then a verdict (healthy, or how
/// many problems) and a summary of what is stored.
/// </summary>
public sealed partial class BackupCheckViewModel : ObservableObject
{
    internal BackupCheckViewModel(BackupCheckState state, Symbol scanSymbol)
    {
        State = state;
        this.scanSymbol = scanSymbol;
    }

    /// <summary>The shared record for this destination; it outlives the dialog.</summary>
    public BackupCheckState State { get; }

    [ObservableProperty]
    public partial bool IsAvailable { get; private set; }

    [ObservableProperty]
    public partial bool ShowOffer { get; private set; }

    [ObservableProperty]
    public partial string? Description { get; private set; }

    [ObservableProperty]
    public partial string? EstimateText { get; private set; }

    [ObservableProperty] private string? message;

    /// <summary>
    /// The toolkit also generates a cancel command that signals this token.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private Task RunAsync(CancellationToken cancellationToken) => State.RunAsync(cancellationToken);

    public string RunLabel => StopRequested ? OperationTexts.Stopping : OperationTexts.Stop;

    [ObservableProperty]
    public partial bool IsRunning { get; private set; }

    /// <summary>The working pass owned by the shared state.</summary>
    public OperationHandle? Operation
    {
        // Kept on the shared state, so a running pass stays reachable after this dialog goes away.
        get => State.Handle;
        set
        {
            // Assigning the same handle again neither writes nor raises a change notification.
            if (State.Handle == value)
            {
                return;
            }

            State.Handle = value;
            OnPropertyChanged(nameof(Operation));
        }
    }

    [RelayCommand]
    private void Stop() => State.Stop();

    [ObservableProperty]
    public partial bool IsDone { get; private set; }

    partial void OnIsRunningChanged(bool value)
    {
        // Only the switch to not running clears the verdict. While the shared state is applying a
        // snapshot, the verdict it sets is kept.
        if (value || IsSettingSnapshot)
        {
            return;
        }

        IsHealthy = false;
        HasProblems = false;
        VerdictSymbol = default;
        Headline = null;
        VerdictText = null;
        OnPropertyChanged(nameof(IsHealthy));
        OnPropertyChanged(nameof(HasProblems));
        OnPropertyChanged(nameof(VerdictSymbol));
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(VerdictText));
        // ShowSummary is computed from IsRunning, so it has to be raised by hand.
        OnPropertyChanged(nameof(ShowSummary));
    }

    /// <summary>Steps in the order they run.</summary>
    public IReadOnlyList<BackupCheckStepRow> Steps
    {
        get;
        // The list is replaced as a whole. SetProperty compares references, so changing items
        // inside the same list raises nothing.
        set => SetProperty(ref field, value);
    } = [];

    /// <summary>True once there is at least one summary line to show.</summary>
    public bool HasGroups => SummaryLines.Count > 0;

    /// <summary>The group summaries shown under the verdict.</summary>
    public IReadOnlyList<BackupCheckGroupRow> Groups
    {
        get;
        set => SetProperty(ref field, value);
    } = [];

    [ObservableProperty] private string moreGroupsText = OperationTexts.ChecklistTruncated;

    [ObservableProperty]
    public partial bool HasMoreGroups { get; private set; }

    [RelayCommand]
    private Task SaveReportAsync() => State.SaveReportAsync();

    [ObservableProperty]
    public partial string? FooterText { get; private set; }

    /// <summary>The symbol of the verdict above the checklist.</summary>
    public Symbol VerdictSymbol { get; private set; }

    /// <summary>The headline of the verdict: "Healthy" or "N problems".</summary>
    public string? Headline { get; private set; }

    /// <summary>The line after the headline.</summary>
    public string? VerdictText { get; private set; }

    public bool IsHealthy { get; private set; }
    public bool HasProblems { get; private set; }

    /// <summary>True unless a pass is running, and always while a snapshot is being applied.</summary>
    public bool ShowSummary => IsSettingSnapshot || !IsRunning;

    /// <summary>
    /// ShowSummary stays true while this is set, even if IsRunning is true.
    /// </summary>
    internal bool IsSettingSnapshot => State.IsApplying;
}

/// <summary>One checklist line; the symbol carries its state.</summary>
public sealed class BackupCheckStepRow
{
    public bool IsPassed { get; init; }
    public bool IsWarning { get; init; }
    public bool IsFailed { get; init; }
    public Symbol Symbol { get; init; }
    public required string Title { get; init; }
    public string? Detail { get; init; }
}

/// <summary>One summary line: the symbol, the count, the area and what it means.</summary>
public sealed class BackupCheckGroupRow
{
    public bool IsProblem { get; init; }
    /// <summary>
    /// A row built without a symbol shows the checkmark.
    /// </summary>
    public Symbol Symbol { get; init; } = Symbol.Checkmark;
    public required string CountText { get; init; }
    public required string AreaText { get; init; }

    /// <summary>The dimmed explanation after the wording.</summary>
    public required string Meaning { get; init; }
}
