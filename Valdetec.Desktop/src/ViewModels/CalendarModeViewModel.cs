using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One pill of the calendar's view-mode control; selection is mutated internally by the calendar view model.</summary>
public sealed partial class CalendarModeViewModel : ViewModelBase
{
    /// <param name="mode">Workspace destination made active by this pill.</param>
    /// <param name="label">Title shown on the pill and used as its accessible name.</param>
    /// <param name="shortcut">View shortcut text shown as the pill's hover tooltip.</param>
    public CalendarModeViewModel(CalendarWorkspaceMode mode, string label, string shortcut)
    {
        Mode = mode;
        Label = label;
        // Built once from the constructor arguments, so a label of "Week" with shortcut "Ctrl+2"
        // gives "Week view (Ctrl+2)" and never changes afterwards.
        ToolTip = $"{label} view ({shortcut})";
    }

    /// <summary>
    /// Destination this pill activates.
    /// </summary>
    public CalendarWorkspaceMode Mode { get; }

    /// <summary>User-visible mode title.</summary>
    public string Label { get; }

    /// <summary>Hover text naming the view and its shortcut, for every pill.</summary>
    public string ToolTip { get; }

    /// <summary>True while the calendar workspace is showing this pill's mode.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
