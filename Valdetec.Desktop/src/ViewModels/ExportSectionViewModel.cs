using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One section of the export dialog: what it writes, whether it is chosen, the packs it offers,
/// and, when the backup holds none of it, why it cannot be chosen.
/// </summary>
public sealed partial class ExportSectionViewModel : ViewModelBase
{
    private readonly string _description;

    public ExportSectionViewModel(ExportSectionId id, string title, string description, Symbol icon, CategoryTint accent,
        string color, IEnumerable<ExportOptionViewModel>? options)
    {
        Id = id;
        Title = title;
        _description = description;
        Icon = icon;
        Accent = accent;
        Color = color;
        Options = new ObservableCollection<ExportOptionViewModel>(options ?? []);
        Options.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasOptions));
    }

    public ExportSectionId Id { get; }

    public string Title { get; }

    /// <summary>What the section writes, or what is being found out about it while that runs.</summary>
    public string Description => Status ?? _description;

    public Symbol Icon { get; }

    public CategoryTint Accent { get; }

    /// <summary>The section's colour as "#RRGGBB", for the pages it writes.</summary>
    public string Color { get; }

    public ObservableCollection<ExportOptionViewModel> Options { get; }

    public bool HasOptions => Options.Count > 0;

    [ObservableProperty]
    public partial bool IsSelected { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCount))]
    public partial string? CountText { get; set; }

    public bool HasCount => !string.IsNullOrEmpty(CountText);

    /// <summary>A passing note that stands in for the description, such as while apps are looked for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Description))]
    public partial string? Status { get; set; }

    [ObservableProperty]
    public partial bool IsAvailable { get; private set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUnavailableReason))]
    public partial string? UnavailableReason { get; private set; }

    public bool HasUnavailableReason => UnavailableReason is not null;

    /// <summary>Takes the section out of the export, saying why it holds nothing to write.</summary>
    public void MarkUnavailable(string reason)
    {
        IsSelected = false;
        IsAvailable = false;
        CountText = null;
        UnavailableReason = reason;
    }
}
