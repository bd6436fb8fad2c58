namespace Valdetec.Desktop.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Search;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

/// <summary>
/// One of the section toggles at the top of the backup-wide search page: which parts of the backup it
/// searches. The section, title, icon and tint are fixed for the toggle's life; only whether the toggle
/// is chosen and whether its section is available in the open backup change after that.
/// </summary>
public sealed partial class BackupSearchSectionChoice : ViewModelBase
{
    /// <summary>
    /// Null for a section with no sidebar page; such a toggle is always available and watches
    /// nothing.
    /// </summary>
    private readonly SessionNavItemViewModel? _page;

    /// <summary>
    /// A toggle for <paramref name="section"/>, dimmed in step with the sidebar page
    /// <paramref name="page"/> (<see langword="null"/> for a section that has none).
    /// </summary>
    /// <param name="section">The section this toggle is of.</param>
    /// <param name="isChosen">Whether it starts on.</param>
    /// <param name="page">The sidebar page of the same section, or <see langword="null"/> for the section that has none.</param>
    internal BackupSearchSectionChoice(BackupSearchSection section, bool isChosen, SessionNavItemViewModel? page)
    {
        Section = section;
        _page = page;
        IsChosen = isChosen;
        Title = BackupSearchSections.Title(section);
        Icon = BackupSearchSections.Icon(section);
        Tint = BackupSearchSections.Tint(section);

        if (page is not null)
        {
            // The page's event keeps a reference to this toggle until Detach removes the handler.
            page.PropertyChanged += OnPageChanged;
        }
    }

    /// <summary>The section this toggle is of.</summary>
    public BackupSearchSection Section
    {
        get;
    }

    /// <summary>The section's title.</summary>
    public string Title
    {
        get;
    }

    /// <summary>The section's icon.</summary>
    public Symbol Icon
    {
        get;
    }

    /// <summary>
    /// The section's tint, through <see cref="BackupSearchSections.Tint"/>.
    /// </summary>
    public CategoryTint Tint
    {
        get;
    }

    /// <summary>
    /// Whether the toggle is toggled on.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSearched))]
    public partial bool IsChosen { get; set; }

    /// <summary>Whether the section searches anything in this backup.</summary>
    public bool IsAvailable => _page?.IsDimmed != true;

    /// <summary>Whether it is both chosen and available: what the page runs the search over.</summary>
    public bool IsSearched => IsChosen && IsAvailable;

    /// <summary>What the toggle says on hover.</summary>
    public string ToolTip => IsAvailable ? "Search " + BackupSearchSections.Noun(Section) : _page?.Reason ?? "This backup has no " + BackupSearchSections.Noun(Section) + ".";

    /// <summary>What a screen reader announces for the toggle.</summary>
    public string AutomationName => IsAvailable ? "Search " + Title : Title + ", not in this backup";

    /// <summary>
    /// Raised whenever the section's availability may have changed.
    /// </summary>
    internal event EventHandler? AvailabilityChanged;

    /// <summary>
    /// Stops watching the page.
    /// </summary>
    internal void Detach()
    {
        if (_page is not null)
        {
            // After this, page changes no longer reach the toggle or AvailabilityChanged. Removing
            // the handler a second time does nothing.
            _page.PropertyChanged -= OnPageChanged;
        }
    }

    /// <summary>
    /// Passes the page's availability or reason changing on to the properties that depend on them.
    /// </summary>
    private void OnPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these two names cause an update. IsAvailable reads IsDimmed, so a change to
        // IsDimmed is seen only when it comes with one of these notifications.
        if (e.PropertyName is nameof(SessionNavItemViewModel.Availability) or nameof(SessionNavItemViewModel.Reason))
        {
            OnPropertyChanged(nameof(IsAvailable));
            // IsSearched also depends on IsChosen, which notifies it through its attribute; here
            // it follows availability.
            OnPropertyChanged(nameof(IsSearched));
            OnPropertyChanged(nameof(ToolTip));
            OnPropertyChanged(nameof(AutomationName));
            // This also fires on a Reason change alone, so listeners must not assume availability
            // actually flipped.
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
