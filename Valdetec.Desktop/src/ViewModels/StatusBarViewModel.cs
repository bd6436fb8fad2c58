using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Files;
using Valdetec.Core.Library;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Maps a readiness flag to its status-bar ✓ / ✕ glyph.</summary>
public static class ReadinessIcon
{
    /// <summary>
    /// true gives the checkmark and false gives the dismiss glyph. The bound value must be a bool.
    /// </summary>
    public static IValueConverter Symbol { get; } = new FuncValueConverter<bool, Symbol>(
        ready => ready ? FluentIcons.Common.Symbol.Checkmark : FluentIcons.Common.Symbol.Dismiss);
}

/// <summary>Formats a device's phone number for display in the status-bar popover.</summary>
public static class PhoneText
{
    public static IValueConverter Display { get; } = new FuncValueConverter<string, string>(
        PhoneNumberDisplay.Format);
}
/// <summary>Maps a device-tree nesting depth to its node indent margin.</summary>
public static class IndentThickness
{
    /// <summary>Builds the node-content margin (not the whole container margin — keeps
    /// the expander's click area focused on its own row).</summary>
    public static IValueConverter Instance { get; } = new FuncValueConverter<double, Avalonia.Thickness>(
        indent => new Avalonia.Thickness(indent, 0, 4, 0));
}

/// <summary>Human-readable labels for the Extract dialog's choice enums.</summary>
public static class ExtractText
{
    /// <summary>
    /// These are single shared instances, so the text comes only from the dialog's static Describe
    /// methods.
    /// </summary>
    public static IValueConverter Layout { get; } = new FuncValueConverter<ExtractionLayout, string>(
        ExtractDialogViewModel.DescribeLayout);
    public static IValueConverter Collision { get; } = new FuncValueConverter<CollisionPolicy, string>(
        ExtractDialogViewModel.DescribeCollision);
}

public sealed partial class CrumbViewModel : ViewModelBase
{
    private readonly FilesViewModel _owner;
    private readonly BackupEntry? _entry;

    /// <summary>
    /// The isFirst and isCurrent flags are fixed here. A changed trail means building new crumbs,
    /// not updating these.
    /// </summary>
    internal CrumbViewModel(FilesViewModel owner, BackupEntry entry, bool isFirst, bool isCurrent)
    {
        _owner = owner;
        _entry = entry;
        IsFirst = isFirst;
        IsCurrent = isCurrent;
    }

    /// <summary>
    /// Ellipsis-only constructor: it leaves _entry null, so Name falls back to "…" and OpenAsync
    /// does nothing. IsFirst and IsCurrent stay false.
    /// </summary>
    private CrumbViewModel(FilesViewModel owner, IReadOnlyList<CrumbViewModel> hidden)
    {
        _owner = owner;
        Hidden = hidden;
    }

    /// <summary>The collapsed middle crumbs, for the ellipsis's flyout list.</summary>
    public IReadOnlyList<CrumbViewModel> Hidden { get; } = [];

    /// <summary>The collapsed ellipsis crumb, standing in for <paramref name="hidden"/>.</summary>
    internal static CrumbViewModel Ellipsis(FilesViewModel owner, IReadOnlyList<CrumbViewModel> hidden)
        => new(owner, hidden);

    /// <summary>
    /// "…" is the label for the entry-less ellipsis crumb. Entry-backed crumbs always show their
    /// entry's name.
    /// </summary>
    public string Name => _entry?.Name ?? "…";
    public bool IsFirst { get; }
    public bool IsCurrent { get; }
    /// <summary>A collapsed middle of the trail — no navigation target of its own, it
    /// holds the crumbs it swallowed (shown by its flyout).</summary>
    public bool IsEllipsis => Hidden.Count > 0;
    /// <summary>
    /// Only real, non-current crumbs navigate. The current folder and the ellipsis are not
    /// clickable. An ellipsis built from an empty list counts as a link, but its OpenAsync still
    /// does nothing.
    /// </summary>
    public bool IsLink => !IsCurrent && !IsEllipsis;

    /// <summary>
    /// A null entry only arises for the ellipsis crumb. It completes at once instead of calling the
    /// owner, and its hidden crumbs navigate through their own commands.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync() => _entry is null ? Task.CompletedTask : _owner.OpenAsync(_entry);
}

/// <summary>One value the library-filter date controls pick between.</summary>
public sealed partial class DateFilterModeOption : ViewModelBase
{
    public DateFilterModeOption(DateFilterMode mode, string label)
    {
        Mode = mode;
        Label = label;
    }

    public DateFilterMode Mode { get; }
    public string Label { get; }
    /// <summary>The preset behind a <see cref="DateFilterMode.Custom"/> option — the
    /// trigger button shows it instead of the bare mode name.</summary>
    public string? PresetId { get; init; }
    [ObservableProperty] public partial bool IsSelected { get; set; }
    /// <summary>Whether this option belongs to the currently usable unit group.</summary>
    [ObservableProperty] public partial bool IsActiveUnit { get; set; }
}

/// <summary>A selectable calendar month for the library-filter date picker.</summary>
public sealed record DateFilterMonthOption(int Number, string Label);

/// <summary>A selectable time of day for the library-filter date picker.</summary>
public sealed record DateFilterTimeOption(TimeSpan Value, string Label);

/// <summary>A selectable calendar quarter (1–4) for the library-filter date picker.</summary>
public sealed record DateFilterQuarterOption(int Number, string Label);

/// <summary>A temporal interpretation mode selectable in the library-filter date field.</summary>
public sealed record DateFilterZoneOption(TemporalZoneMode Mode, string Label);

/// <summary>A built-in date-filter preset — the picker's quick-shortcut buttons.</summary>
public sealed partial class DateFilterPresetOption : ViewModelBase
{
    public DateFilterPresetOption(string id, string label)
    {
        Id = id;
        Label = label;
    }

    public string Id { get; }
    public string Label { get; }
    [ObservableProperty] public partial bool IsSelected { get; set; }
    /// <summary>The preset's computed range doesn't overlap the library's
    /// known data, so applying it returns nothing — the picker greys it out.</summary>
    [ObservableProperty] public partial bool IsOutsideData { get; set; }
}
