using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>One calendar in the sidebar, and the checkbox that includes it.</summary>
public sealed partial class CalendarSourceViewModel : ViewModelBase
{
    private readonly Action changed;

    /// <param name="key">Stable identity: account plus calendar id.</param>
    /// <param name="name">User-visible calendar name.</param>
    /// <param name="changed">Invoked whenever the toggle changes, so the list can re-filter.</param>
    public CalendarSourceViewModel(string key, string name, Action changed)
    {
        this.changed = changed;
        Key = key;
        Name = name;
        // The same calendar name always gets the same tint, so a calendar reads
        // the same in the sidebar and on an event chip, and across restarts.
        Accent = CalendarPalette.For(null, name).Accent;
        // Notify starts true, so every toggle after construction re-filters unless a caller clears
        // it first.
        Notify = true;
        // Sets the backing field rather than IsIncluded, so no change notification is raised and
        // the callback does not run while the object is still being built.
        isIncluded = true;
    }

    /// <summary>Stable identity: account plus calendar id.</summary>
    public string Key { get; }

    /// <summary>User-visible calendar name.</summary>
    public string Name { get; }

    /// <summary>Account this calendar belongs to, for a grouped list.</summary>
    public string? Account { get; init; }

    /// <summary>True on the first calendar of each account in the grid's sidebar.</summary>
    public bool ShowAccountHeader { get; init; }

    /// <summary>Accessible group title matching the visual account label.</summary>
    public string AccountTitle => Account ?? "Calendars";

    /// <summary>Dot colour — stable per account and name.</summary>
    public Avalonia.Media.IBrush Accent { get; init; } = null!;

    /// <summary>Events cached for this calendar, shown quietly beside the name.</summary>
    public int Count { get; init; }

    /// <summary>Thousands-sized display string for the cached count.</summary>
    public string CountText => Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>What a screen reader says in place of the dot, colour swatch
    /// and the quiet count beside the name.</summary>
    public string AccessibleName => Account is null
        ? $"{Name}, {SizeFormat.Count(Count, "event")}"
        : $"{Name} ({Account}), {SizeFormat.Count(Count, "event")}";

    /// <summary>Assigned before the guard is enabled, so restoring saved
    /// exclusions does not rewrite the same list immediately.</summary>
    internal bool Notify { get; set; }

    /// <summary>Whether this calendar's events appear in the grid, agenda, and event fetches.</summary>
    [ObservableProperty] private bool isIncluded;

    /// <summary>Property changed to re-filter the parent list.</summary>
    partial void OnIsIncludedChanged(bool value)
    {
        // With Notify cleared the value still changes and still raises PropertyChanged for
        // bindings; only the parent re-filter is skipped.
        if (Notify)
            changed();
    }
}
