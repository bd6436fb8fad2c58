using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One pack of files a section of the export can add, such as "the recordings".</summary>
public sealed partial class ExportOptionViewModel : ViewModelBase
{
    public ExportOptionViewModel(string id, string label, bool isSelected)
    {
        Id = id;
        Label = label;
        IsSelected = isSelected;
    }

    /// <summary>The option's id in <see cref="Services.ExportAll.ExportAllRequest"/>.</summary>
    public string Id { get; }

    public string Label { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}
