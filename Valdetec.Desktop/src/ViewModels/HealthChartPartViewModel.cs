using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

// One group of charts on the Health charts page, with a heading when Apple Health has the doctor
// record in its own sections.
public sealed partial class HealthChartPartViewModel : ViewModelBase
{
    /// <summary>
    /// These start empty, false and zero; nothing in this class sets them again.
    /// </summary>
    [ObservableProperty] private string _count = string.Empty;
    [ObservableProperty] private bool _isShown;
    [ObservableProperty] private int _shownCount;

    public HealthChartPartViewModel(string title, IReadOnlyList<HealthChartCardViewModel> cards)
    {
        Title = title;
        Cards = cards;
        Count = string.Empty;
    }

    // Null when every chart is one kind of record, so the page carries no heading.
    public string? Title { get; }

    /// <summary>
    /// A bool for bindings, so a null Title hides the heading.
    /// </summary>
    public bool HasTitle => Title is not null;

    public IReadOnlyList<HealthChartCardViewModel> Cards { get; }
}
