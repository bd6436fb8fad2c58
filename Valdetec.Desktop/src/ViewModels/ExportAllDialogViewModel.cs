using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.Services.ExportAll;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Exporting everything from one backup: which sections, with which packs, and where to. Closes
/// with the request, or with null when dismissed.
/// </summary>
public sealed partial class ExportAllDialogViewModel : DialogViewModelBase<ExportAllRequest?>
{
    /// <summary>
    /// A null result means no folder was picked, and BrowseAsync then keeps the current one.
    /// </summary>
    private readonly Func<Task<string?>> _pickFolder;
    private readonly string _backupRoot;

    public ExportAllDialogViewModel(string deviceTitle, IReadOnlyList<ExportSectionViewModel> sections,
        Func<Task<string?>> pickFolder, string? lastDestination, string backupRoot)
    {
        ArgumentNullException.ThrowIfNull(sections);
        Subtitle = deviceTitle;
        Sections = sections;
        _pickFolder = pickFolder;
        _backupRoot = backupRoot;
        // With no earlier destination the folder starts empty, and Export asks for one until it is
        // set.
        DestinationFolder = lastDestination ?? string.Empty;
        foreach (ExportSectionViewModel section in sections)
        {
            // SelectionSummary is computed from the sections. It is raised again whenever a
            // section's choice or availability changes.
            section.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(ExportSectionViewModel.IsSelected) or nameof(ExportSectionViewModel.IsAvailable))
                {
                    OnPropertyChanged(nameof(SelectionSummary));
                }
            };
        }
    }

    public override string Title => "Export everything";

    /// <summary>The iPhone the backup is of.</summary>
    public string Subtitle { get; }

    public IReadOnlyList<ExportSectionViewModel> Sections { get; }

    /// <summary>The messaging apps found in the backup, whose chats the Messengers section writes.</summary>
    public IReadOnlyList<MessengerAppId> MessengerApps { get; set; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DestinationHint))]
    public partial string DestinationFolder { get; set; }

    [ObservableProperty]
    public partial bool OpenFolderWhenDone { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? ErrorMessage { get; set; }

    public bool HasError => ErrorMessage is not null;

    /// <summary>"5 of 14 chosen".</summary>
    public string SelectionSummary =>
        $"{Chosen.Count()} of {Sections.Count(section => section.IsAvailable)} chosen";

    /// <summary>A word about the chosen folder when it would not do.</summary>
    public string? DestinationHint => IsInsideBackup(DestinationFolder)
        ? "This folder is inside the backup itself. Choose a folder outside it."
        : null;

    private IEnumerable<ExportSectionViewModel> Chosen => Sections.Where(section => section.IsAvailable && section.IsSelected);

    [RelayCommand]
    private async Task BrowseAsync()
    {
        if (await _pickFolder().ConfigureAwait(true) is { } folder)
        {
            DestinationFolder = folder;
            ErrorMessage = null;
        }
    }

    [RelayCommand]
    private void SelectAll()
    {
        // Unavailable sections are skipped, so they stay unchosen.
        foreach (ExportSectionViewModel section in Sections.Where(section => section.IsAvailable))
        {
            section.IsSelected = true;
        }
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (ExportSectionViewModel section in Sections)
        {
            section.IsSelected = false;
        }
    }

    [RelayCommand]
    private void Export()
    {
        // The checks run in this order, and only the first failing one's message is shown. A
        // relative path counts as no folder.
        if (string.IsNullOrWhiteSpace(DestinationFolder) || !Path.IsPathFullyQualified(DestinationFolder))
        {
            ErrorMessage = "Choose the folder to export to.";
        }
        else if (IsInsideBackup(DestinationFolder))
        {
            // DestinationHint is not null here, because it uses the same IsInsideBackup check.
            ErrorMessage = DestinationHint;
        }
        else if (!Chosen.Any())
        {
            ErrorMessage = "Choose at least one kind of data to export.";
        }
        else
        {
            ErrorMessage = null;
            // Close is ignored once the dialog is settled, so a repeated Export has no further
            // effect.
            Close(CreateRequest());
        }
    }

    /// <summary>The export as chosen now: each chosen section with its chosen packs.</summary>
    public ExportAllRequest CreateRequest() => new(
        DestinationFolder,
        Chosen.ToDictionary(
            section => section.Id,
            section => (IReadOnlySet<string>)section.Options.Where(option => option.IsSelected)
                .Select(option => option.Id).ToHashSet(StringComparer.Ordinal)),
        MessengerApps,
        OpenFolderWhenDone);

    private bool IsInsideBackup(string? folder)
    {
        if (SettingsStore.TryNormalizeLocation(folder) is not { } chosen
            || SettingsStore.TryNormalizeLocation(_backupRoot) is not { } backup)
        {
            // If either path cannot be normalized, the folder is not treated as inside the backup.
            return false;
        }

        // The match is case-insensitive, and the appended separator keeps sibling folders apart.
        // With the normalized backup at C:\B\X, C:\B\X\out is inside, while C:\B\X2 is not.
        return chosen.Equals(backup, StringComparison.OrdinalIgnoreCase)
            || chosen.StartsWith(backup + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
