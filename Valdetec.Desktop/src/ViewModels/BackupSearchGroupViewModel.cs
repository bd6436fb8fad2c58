/*
 * Holds one section's backup search results for display, keeping the full hit list privately and
 * exposing a growing prefix of it as row view models in Shown. A search calls Searching, then
 * feeds results through Apply, partial ones while it runs and a final one at the end, while Fail
 * replaces everything with a problem message. Apply, Fail and ShowMore all end by recomputing how
 * many hits remain unshown, which drives the Show more command and whether the unlisted note
 * stands alone. Opening the section's own page is handed to a callback given at construction.
 */
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Search;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One subject's matches in the backup search.
/// </summary>
public sealed partial class BackupSearchGroupViewModel : ViewModelBase
{
    /// <summary>
    /// Rows listed when a result first arrives; the rest appear only through ShowMore.
    /// </summary>
    internal const int FirstShown = 5;

    /// <summary>
    /// Null means rows cannot open a page, so CanOpenPage is false and OpenPage completes without
    /// doing anything.
    /// </summary>
    private readonly Func<BackupSearchGroupViewModel, Task>? _openPage;
    /// <summary>
    /// Every hit from the latest result; Shown always holds a prefix of this list.
    /// </summary>
    private IReadOnlyList<BackupSearchHit> _hits = Array.Empty<BackupSearchHit>();

    public AvaloniaList<BackupSearchHitViewModel> Shown { get; } = new AvaloniaList<BackupSearchHitViewModel>();

    internal BackupSearchGroupViewModel(BackupSearchSection section,
        Func<BackupSearchGroupViewModel, Task>? openPage)
    {
        Section = section;
        _openPage = openPage;
        Title = BackupSearchSections.Title(section);
        Icon = BackupSearchSections.Icon(section);
        Tint = BackupSearchSections.Tint(section);
    }

    public BackupSearchSection Section { get; }

    public string Title { get; }

    public Symbol Icon { get; }

    public CategoryTint Tint { get; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasHits))]
    public partial int HitCount { get; private set; }

    public bool HasHits => HitCount > 0;

    [ObservableProperty] public partial string CountText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string StatusText { get; private set; } = "Searching…";
    [ObservableProperty] public partial bool IsSearching { get; private set; } = true;
    [ObservableProperty] public partial bool IsUnavailable { get; private set; }
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShowMoreCommand)),
     NotifyPropertyChangedFor(nameof(ShowsUnlisted))]
    public partial bool CanShowMore { get; private set; }
    [ObservableProperty] public partial string ShowMoreText { get; private set; } = string.Empty;

    /// <summary>
    /// Whether this subject's own page searches, and so whether its rows
    /// open a page rather than a window.
    /// </summary>
    public bool CanOpenPage => _openPage is not null
                               && BackupSearchSections.PageSearches(Section);

    public string OpenPageText => "Open in " + Title;

    internal bool IsFinished { get; private set; }

    /// <summary>
    /// The matches found, or at least how many were listed.
    /// </summary>
    internal int MatchCount { get; private set; }

    internal string Term { get; set; } = string.Empty;

    /// <summary>
    /// Whether <see cref="MatchCount"/> is a floor rather than a total.
    /// </summary>
    internal bool IsLowerBound { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsUnlisted))]
    public partial bool HasUnlisted { get; private set; }

    /// <summary>
    /// Whether the unlisted note stands alone rather than being replaced
    /// by the Show more control just above it.
    /// </summary>
    public bool ShowsUnlisted => HasUnlisted && !CanShowMore;

    public string UnlistedText => CanOpenPage
        ? $"Only the first {SizeFormat.Count(_hits.Count)} are listed here. Open in {Title} to see every match."
        : $"Only the first {SizeFormat.Count(_hits.Count)} are listed here. A longer search term narrows them down.";

    internal void Searching()
    {
        IsFinished = false;
        IsSearching = true;
        StatusText = "Searching…";
    }

    internal void Apply(SectionSearchResult result)
    {
        // A partial result arriving after a final one is dropped so late progress cannot undo a
        // finished search; Searching clears IsFinished so the next search is accepted again.
        if (IsFinished && result.IsPartial)
        {
            return;
        }

        IsFinished = !result.IsPartial;
        IsSearching = result.IsPartial;
        IsUnavailable = result.IsUnavailable;
        _hits = result.Hits;

        // Once more than the first rows were shown, every hit stays shown.
        int shown = Shown.Count > FirstShown ? _hits.Count : Math.Min(FirstShown, _hits.Count);
        Shown.Clear();
        Shown.AddRange(_hits.Take(shown).Select(hit => new BackupSearchHitViewModel(hit)));

        HitCount = _hits.Count;

        // The reported count can be smaller than the hits handed over, so the larger wins: a count
        // of 3 with 7 hits gives 7.
        int matches = Math.Max(result.MatchCount, result.Hits.Count);
        MatchCount = matches;
        IsLowerBound = result.MoreThanCounted;
        CountText = result.IsPartial
            ? SizeFormat.Count(matches) + " so far"
            : SizeFormat.Count(matches) + (result.MoreThanCounted ? "+" : string.Empty);

        // "More unlisted" only shows once the search has finished.
        HasUnlisted = !result.IsPartial && (result.MoreThanCounted || matches > result.Hits.Count);
        // UnlistedText is computed from _hits and is not an observable property, so its change is
        // raised by hand.
        OnPropertyChanged(nameof(UnlistedText));

        UpdateShowMore();
        // A problem message takes precedence; a finished search with hits shows no status, while a
        // running one appends its progress when there is any.
        StatusText = result.Problem
            ?? (!result.IsPartial
                ? (result.Hits.Count == 0 ? "No matches" : string.Empty)
                : (result.Progress is null ? "Still searching…" : "Still searching · " + result.Progress));
    }

    internal void Fail(string problem)
    {
        IsFinished = true;
        IsSearching = false;
        IsUnavailable = true;
        _hits = Array.Empty<BackupSearchHit>();
        Shown.Clear();
        HitCount = 0;
        MatchCount = 0;
        IsLowerBound = false;
        CountText = string.Empty;
        // With _hits and Shown both emptied, this turns off Show more and clears its text.
        UpdateShowMore();
        StatusText = problem;
    }

    [RelayCommand(CanExecute = nameof(CanShowMore))]
    private void ShowMore()
    {
        // Appends every hit not yet shown at once, rather than another page of FirstShown rows.
        Shown.AddRange(_hits.Skip(Shown.Count)
                            .Select(hit => new BackupSearchHitViewModel(hit)));
        UpdateShowMore();
    }

    [RelayCommand]
    private Task OpenPage()
        => _openPage?.Invoke(this) ?? Task.CompletedTask;

    private void UpdateShowMore()
    {
        int more = _hits.Count - Shown.Count;
        CanShowMore = more > 0;
        ShowMoreText = more > 0 ? "Show " + SizeFormat.Count(more) + " more" : string.Empty;
    }
}
