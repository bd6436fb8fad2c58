using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

// One button in the range picker, with whether it is the range being shown.
public sealed partial class HealthChartRangeOption : ViewModelBase
{
    /// <summary>
    /// Within one picker exactly one option is selected, and the detail page keeps it so.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public HealthChartRangeOption(string label, HealthChartRange range)
    {
        Label = label;
        Range = range;
    }

    public string Label { get; }

    public HealthChartRange Range { get; }
}
