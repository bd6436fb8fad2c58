using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Apps page: the backup's own catalogue of named, version-stamped software.
/// </summary>
/// <remarks>
/// Built from <see cref="BackupSession.Apps"/>. Names are sorted once, when the page is built;
/// the search term only filters that list.
/// </remarks>
public sealed partial class AppsPageViewModel : SessionPageViewModel
{
    private readonly Func<string, Task> _showFiles;
    private readonly IReadOnlyList<AppRowViewModel> _all;

    /// <summary>The rows currently shown, after the search term.</summary>
    public AvaloniaList<AppRowViewModel> Rows { get; } = new();

    [ObservableProperty]
    private string _searchTerm = string.Empty;

    /// <summary>How many of how many: "35 apps", "4 of 35 apps".</summary>
    [ObservableProperty]
    private string _countLine = string.Empty;

    /// <summary>True when the backup carries no software record at all.</summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>True when a search matches nothing, which is not the same as <see cref="IsEmpty"/>.</summary>
    [ObservableProperty]
    private bool _nothingMatches;

    public AppsPageViewModel(BackupSession session, Func<string, Task> showFiles)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(showFiles);
        _showFiles = showFiles;

        List<AppRowViewModel> rows = [];
        // Sorted once here with TableSort.Text. Filtering keeps this order, so rows never need
        // sorting again.
        rows.AddRange(session.Apps.Apps
                      .OrderBy(app => app.Label, TableSort.Text)
                      .Select(app => new AppRowViewModel(app)));
        _all = rows.AsReadOnly();

        // SearchTerm starts empty and OnSearchTermChanged doesn't run for that, so the first fill
        // happens here.
        RebuildRows();
    }

    /// <summary>The footer note: there are no destructive actions on this page.</summary>
    public static string ReadOnlyNotice
        => "Show its files opens an app's own files in File System. Your backup is never changed.";

    partial void OnSearchTermChanged(string value) => RebuildRows();

    private void RebuildRows()
    {
        // The term is trimmed, so a term of only spaces shows every app.
        string term = SearchTerm.Trim();
        List<AppRowViewModel> shown = term.Length == 0
            ? [.. _all]
            : [.. _all.Where(row => row.Matches(term))];

        // Rows is refilled in full on every change of term, not updated one row at a time.
        Rows.Clear();
        Rows.AddRange(shown);
        IsEmpty = _all.Count == 0;
        // True only when there are apps to search. An empty backup sets IsEmpty instead, so the
        // two are never both true.
        NothingMatches = shown.Count == 0 && _all.Count > 0;
        // With 35 apps and 4 matching, this reads "4 of 35 apps". When every app is shown it reads
        // "35 apps".
        CountLine = _all.Count == 0
            ? "No apps"
            : shown.Count == _all.Count
                ? SizeFormat.Count(_all.Count, "app")
                : SizeFormat.Count(shown.Count) + " of " + SizeFormat.Count(_all.Count, "app");
    }

    /// <summary>
    /// A null row does nothing.
    /// </summary>
    [RelayCommand]
    private Task ShowFiles(AppRowViewModel? row)
        => row is null ? Task.CompletedTask : _showFiles(row.BundleId);
}
