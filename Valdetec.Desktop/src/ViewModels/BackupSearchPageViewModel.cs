using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Search;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The search over the whole open backup: the words, the sections they are looked for in, and the
/// matches of each section as they arrive. A search starts a moment after the typing stops; a
/// new one replaces the one running.
/// </summary>
public sealed partial class BackupSearchPageViewModel : SessionPageViewModel, IDisposable
{
    /// <summary>How long typing must pause before the search runs.</summary>
    private static readonly TimeSpan TypingPause = TimeSpan.FromMilliseconds(300);

    private readonly BackupSearchEngine _engine;
    private readonly Func<BackupSearchHit, Task> _openHit;
    private readonly Func<BackupSearchSection, string, Task> _openSection;
    private readonly SettingsStore? _settings;
    private readonly Dictionary<BackupSearchSection, BackupSearchGroupViewModel> _groups = [];
    private CancellationTokenSource? _search;

    internal BackupSearchPageViewModel(BackupSearchEngine engine, IReadOnlyList<SessionNavItemViewModel> categoryNav,
        Func<BackupSearchHit, Task> openHit, Func<BackupSearchSection, string, Task> openSection, SettingsStore? settings)
    {
        ArgumentNullException.ThrowIfNull(engine);
        _engine = engine;
        _openHit = openHit;
        _openSection = openSection;
        _settings = settings;
        // Only sections the engine carries are offered. A section starts chosen unless its name is
        // in SearchSectionsOff, so with no settings every section starts chosen.
        Sections = [.. Enum.GetValues<BackupSearchSection>()
            .Where(engine.Carries)
            .OrderBy(BackupSearchSections.StartOrder)
            .Select(section => new BackupSearchSectionChoice(
                section,
                settings?.SearchSectionsOff.Contains(section.ToString()) != true,
                BackupSearchSections.Category(section) is { } category
                    ? categoryNav.FirstOrDefault(item => item.Category == category)
                    : null))];
        foreach (BackupSearchSectionChoice choice in Sections)
        {
            // SectionSummary counts available sections, so it must refresh when availability
            // changes. Dispose detaches these handlers.
            choice.AvailabilityChanged += (_, _) => OnPropertyChanged(nameof(SectionSummary));
        }
    }

    /// <summary>The words searched for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasQuery), nameof(ShowIntro))]
    public partial string Query { get; set; } = string.Empty;

    public IReadOnlyList<BackupSearchSectionChoice> Sections { get; }

    /// <summary>The sections that found something, or are still looking.</summary>
    public ObservableCollection<BackupSearchGroupViewModel> ResultGroups { get; } = [];

    /// <summary>The sections that looked and found nothing.</summary>
    public ObservableCollection<BackupSearchGroupViewModel> QuietGroups { get; } = [];

    public bool HasQuietGroups => QuietGroups.Count > 0;

    public bool HasQuery => new SearchWords(Query).IsSearchable;

    /// <summary>The explanation shows until there is something to search for.</summary>
    public bool ShowIntro => !HasQuery;

    [ObservableProperty]
    public partial bool IsSearching { get; private set; }

    [ObservableProperty]
    public partial string StatusText { get; private set; } = string.Empty;

    /// <summary>"7 of 12 sections".</summary>
    public string SectionSummary =>
        $"{Sections.Count(choice => choice.IsSearched)} of {Sections.Count(choice => choice.IsAvailable)} sections";

    partial void OnQueryChanged(string value) => _ = SearchAsync(TypingPause);

    [RelayCommand]
    private Task Search() => SearchAsync(TimeSpan.Zero);

    [RelayCommand]
    private void Clear() => Query = string.Empty;

    [RelayCommand]
    private Task ToggleSection(BackupSearchSectionChoice choice)
    {
        choice.IsChosen = !choice.IsChosen;
        return SectionsChangedAsync();
    }

    [RelayCommand]
    private Task SelectAllSections()
    {
        foreach (BackupSearchSectionChoice choice in Sections)
        {
            choice.IsChosen = true;
        }

        return SectionsChangedAsync();
    }

    [RelayCommand]
    private Task SelectNoSections()
    {
        foreach (BackupSearchSectionChoice choice in Sections)
        {
            choice.IsChosen = false;
        }

        return SectionsChangedAsync();
    }

    [RelayCommand]
    private Task OpenHit(BackupSearchHitViewModel hit) => _openHit(hit.Hit);

    /// <summary>The chosen sections are remembered for the next search, and the search runs again over them.</summary>
    private Task SectionsChangedAsync()
    {
        OnPropertyChanged(nameof(SectionSummary));
        if (_settings is not null)
        {
            // The whole list is rewritten from the current choices as enum names, matching the
            // Contains check in the constructor.
            _settings.SearchSectionsOff.Clear();
            _settings.SearchSectionsOff.AddRange(Sections.Where(choice => !choice.IsChosen).Select(choice => choice.Section.ToString()));
            _settings.Save();
        }

        return SearchAsync(TimeSpan.Zero);
    }

    /// <summary>Looks every chosen section over at once; each group fills in as its section answers.</summary>
    private async Task SearchAsync(TimeSpan pause)
    {
        // Only the newest search keeps a live token. Each run holds its own token rather than
        // reading _search, which a newer search may already have replaced.
        _search?.Cancel();
        CancellationTokenSource search = new();
        _search = search;
        CancellationToken token = search.Token;
        // Query is read once, so every section searches the same text even if typing continues.
        string query = Query;
        SearchWords words = new(query);
        // Old results go at once, before the pause. HasQuietGroups is computed from the
        // collection, so it is raised by hand.
        ResultGroups.Clear();
        QuietGroups.Clear();
        OnPropertyChanged(nameof(HasQuietGroups));
        if (!words.IsSearchable)
        {
            IsSearching = false;
            StatusText = string.Empty;
            return;
        }

        try
        {
            // A newer search cancels this delay, and the resulting exception ends the run in the
            // catch below. Explicit searches pass a zero pause.
            await Task.Delay(pause, token).ConfigureAwait(true);
            IsSearching = true;
            StatusText = "Searching…";
            BackupSearchSectionChoice[] chosen = [.. Sections.Where(choice => choice.IsSearched)];
            await Task.WhenAll(chosen.Select(choice => SearchSectionAsync(choice.Section, query, words, token))).ConfigureAwait(true);
            // A cancelled run must not overwrite the status of the search that replaced it.
            if (!token.IsCancellationRequested)
            {
                IsSearching = false;
                int found = ResultGroups.Sum(group => group.MatchCount);
                // The demo notes the matches it left out as older than its window, as Messages does.
                string older = DemoData.OlderMatches(words.Text);
                StatusText = chosen.Length == 0 ? "Choose a section to search in."
                    : found == 0 && older.Length == 0 ? "Nothing in this backup matches."
                    : SizeFormat.Count(found, "match") + " found" + older + ".";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    private async Task SearchSectionAsync(BackupSearchSection section, string query, SearchWords words, CancellationToken token)
    {
        BackupSearchGroupViewModel group = Group(section);
        group.Term = query;
        group.Searching();
        ResultGroups.Add(group);
        // Progress arrives off the UI thread, so it is posted back. Groups are reused across
        // searches, so a stale result must not reach a group that a newer search is filling.
        DirectProgress<SectionSearchResult> partial = new(result => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!token.IsCancellationRequested)
            {
                group.Apply(result);
            }
        }));
        try
        {
            // The engine call runs off the UI thread. Resuming on the captured context keeps group
            // and collection changes on the UI thread.
            SectionSearchResult result = await Task.Run(
                () => _engine.SearchAsync(section, words, BackupSearchEngine.DefaultLimit, partial, token), token).ConfigureAwait(true);
            if (token.IsCancellationRequested)
            {
                return;
            }

            group.Apply(result);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }

            group.Fail("This section could not be searched: " + exception.Message);
        }

        // Remove fails when a newer search has already cleared ResultGroups, so a stale group
        // never lands among the new quiet groups.
        if (!group.HasHits && ResultGroups.Remove(group))
        {
            QuietGroups.Add(group);
            OnPropertyChanged(nameof(HasQuietGroups));
        }
    }

    private BackupSearchGroupViewModel Group(BackupSearchSection section)
    {
        // Each section keeps one group for the page's lifetime, which is why stale work checks its
        // token before touching it.
        if (!_groups.TryGetValue(section, out BackupSearchGroupViewModel? group))
        {
            group = new BackupSearchGroupViewModel(section, opened => _openSection(opened.Section, opened.Term));
            _groups[section] = group;
        }

        return group;
    }

    public void Dispose()
    {
        // Cancelling stops pending posts from applying results after the page is disposed.
        _search?.Cancel();
        foreach (BackupSearchSectionChoice choice in Sections)
        {
            choice.Detach();
        }
    }
}
