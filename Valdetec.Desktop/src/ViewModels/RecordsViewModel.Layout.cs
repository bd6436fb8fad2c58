using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Workers.Records;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>Sorts one column by extracted typed values.</summary>
public sealed class RecordsSortKey
{
    private readonly Func<IReadOnlyList<RecordsRowViewModel>, bool, List<RecordsRowViewModel>> _order;

    private RecordsSortKey(
        Func<IReadOnlyList<RecordsRowViewModel>, bool, List<RecordsRowViewModel>> order, bool descendingFirst) =>
        (_order, DescendingFirst) = (order, descendingFirst);

    /// <summary>The first direction choice; date, duration and number sorters start at their largest value.</summary>
    public bool DescendingFirst { get; }

    public static RecordsSortKey Date(Func<int, DateTimeOffset?> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The extractor receives the row's Index, not its position in the list being sorted.
        return new((rows, descending) =>
            TableSort.Order(rows, row => value(row.Index), descending), true);
    }

    public static RecordsSortKey Number(Func<int, double?> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new((rows, descending) =>
            TableSort.Order(rows, row => value(row.Index), descending), true);
    }

    public static RecordsSortKey Text(Func<int, string> value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new((rows, descending) =>
            TableSort.OrderText(rows, row => value(row.Index), descending), false);
    }

    /// <summary>
    /// Every row passed to Order must have a cell at this index. Unknown kinds sort as text and
    /// start ascending.
    /// </summary>
    internal static RecordsSortKey ForCells(int cell, CellKind kind)
    {
        // Sorting reads the displayed cell text back through the parsers, so the order matches
        // what the cell shows.
        string CellText(RecordsRowViewModel row) => row.Cells[cell].Text;
        return kind switch
        {
            CellKind.Date => new RecordsSortKey((rows, descending) => TableSort.Order(
                rows, row => TableSort.ParseDate(CellText(row)), descending), true),
            CellKind.Duration => new RecordsSortKey((rows, descending) => TableSort.Order(
                rows, row => TableSort.ParseDuration(CellText(row)), descending), true),
            CellKind.Number => new RecordsSortKey((rows, descending) => TableSort.Order(
                rows, row => TableSort.ParseNumber(CellText(row)), descending), true),
            _ => new RecordsSortKey((rows, descending) => TableSort.OrderText(
            rows, CellText, descending), false)
        };
    }

    internal List<RecordsRowViewModel> Order(
        IReadOnlyList<RecordsRowViewModel> rows, bool descending) =>
        _order(rows, descending);
}

/// <summary>One table header: its width, which way it sorts, and whether it is shown.</summary>
public sealed partial class RecordsColumn : ViewModelBase
{
    public const double MinimumWidth = 72;
    public const double MaximumWidth = 640;
    public const double KeyboardResizeStep = 16;

    private double _width;
    private double _layoutWidth;

    public RecordsColumn(
        string header,
        double width,
        bool numeric = false,
        bool sortable = true,
        RecordsSortKey? sortKey = null,
        bool defaultVisible = true)
    {
        ArgumentException.ThrowIfNullOrEmpty(header);
        Header = header;
        // Clamped here so ResetWidth always restores an in-range width, e.g. 700 becomes 640 and
        // NaN becomes 72.
        DefaultWidth = ConstrainWidth(width);
        _width = DefaultWidth;
        _layoutWidth = DefaultWidth;
        Numeric = numeric;
        Sortable = sortable;
        VisibleByDefault = defaultVisible;
        Sort = sortKey;
        // Runs before any handler can subscribe, so VisibilityChanged reaches nobody here.
        IsVisible = VisibleByDefault;
    }

    public string Header { get; }
    public RecordsSortKey? Sort { get; }

    /// <summary>Whether the header sorts: by its own key, else by the text its cells show.</summary>
    public bool Sortable { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSorted))]
    [NotifyPropertyChangedFor(nameof(SortSymbol))]
    [NotifyPropertyChangedFor(nameof(SortAutomationName))]
    public partial RecordsSortDirection SortDirection { get; internal set; }

    /// <summary>Whether the header carries an ordering indicator.</summary>
    public bool IsSorted => SortDirection != RecordsSortDirection.None;

    /// <summary>An unsorted header offers the upward affordance, matching the neighbouring header actions.</summary>
    public Symbol SortSymbol => SortDirection == RecordsSortDirection.Descending
        ? Symbol.ArrowDown
        : Symbol.ArrowUp;

    /// <summary>Screen readers need the current order, not only the icon shown on the next activation.</summary>
    public string SortAutomationName => SortDirection switch
    {
        RecordsSortDirection.Ascending => $"Sort by {Header}, sorted ascending",
        RecordsSortDirection.Descending => $"Sort by {Header}, sorted descending",
        _ => $"Sort by {Header}"
    };

    public string SortTip => $"Sort by {Header}. Select again to reverse it, and once more for the original order.";

    public double DefaultWidth { get; }
    public bool VisibleByDefault { get; }
    public double Width
    {
        get => _width;
        private set => SetProperty(ref _width, value);
    }
    public bool Numeric { get; }

    /// <summary>Screen readers name the handle, not just "Resize grip".</summary>
    public string ResizeAutomationName => $"Resize {Header} column";

    /// <summary>The width the column is laid out at.</summary>
    public double LayoutWidth
    {
        get => _layoutWidth;
        private set => SetProperty(ref _layoutWidth, value);
    }

    /// <summary>Whether the column is at a size the user chose. Only these are worth remembering.</summary>
    public bool IsUserSized { get; private set; }

    /// <summary>
    /// A divider drag or keyboard resize: the column takes the width the user chose.
    /// </summary>
    public void ResizeBy(double horizontalChange)
    {
        // A NaN or infinite delta would poison both widths, so it leaves the column untouched.
        if (!double.IsFinite(horizontalChange))
        {
            return;
        }
        // Grows from the laid-out width, not Width, so a drag starts at the edge the user sees
        // even when Fit has squeezed the column.
        Width = ConstrainWidth(LayoutWidth + horizontalChange);
        // Set before LayoutWidth so that anything reacting to the LayoutWidth change already sees
        // SmallestWidth equal to the new Width.
        IsUserSized = true;
        LayoutWidth = Width;
    }

    /// <summary>Double-clicking the divider restores the width this column is designed for.</summary>
    public void ResetWidth()
    {
        // DefaultWidth is already clamped, so no constraint is needed here.
        Width = DefaultWidth;
        IsUserSized = false;
        LayoutWidth = Width;
    }

    /// <summary>
    /// How far squeezing may shrink the cells. Text columns keep room for a couple of
    /// characters and ellipsize; a user-sized column keeps the width they asked for, and
    /// numbers keep their full width since no amount of ellipsizing makes them shorter.
    /// </summary>
    public double SmallestWidth => !Numeric && !IsUserSized
        ? Math.Max(MinimumWidth, Math.Round(Width / 2))
        : Width;

    /// <summary>
    /// Never narrower than SmallestWidth, though it may be wider than Width; a non-finite offer
    /// falls back to Width.
    /// </summary>
    internal void Fit(double layoutWidth) =>
        LayoutWidth = double.IsFinite(layoutWidth) ? Math.Max(SmallestWidth, layoutWidth) : Width;

    [ObservableProperty]
    public partial bool IsVisible { get; set; } = true;

    /// <summary>Fired only on a real change, so the header bar is not rebuilt for no reason.</summary>
    public event EventHandler? VisibilityChanged;

    partial void OnIsVisibleChanged(bool value) => VisibilityChanged?.Invoke(this, EventArgs.Empty);

    private static double ConstrainWidth(double width) =>
        double.IsFinite(width) ? Math.Clamp(width, MinimumWidth, MaximumWidth) : MinimumWidth;
}

/// <summary>
/// A rendered cell. The full value travels with it both for sorting and for the tip, so a
/// header cannot show <c>2,145 MB</c> while sorting uses a separately rounded copy.
/// </summary>
public sealed record RecordCell(string Text, RecordsColumn Column)
{
    private const int ShownCharacters = 240;
    private const int TipCharacters = 600;

    /// <summary>A table is a sentence, not a report: the row stays one line tall.</summary>
    public string Line { get; } = OneLine(Text, ShownCharacters);

    /// <summary>The complete value, on hover.</summary>
    public string Tip { get; } = Text.Length <= TipCharacters ? Text : string.Concat(Text.AsSpan(0, TipCharacters), "…");

    private static string OneLine(string text, int limit)
    {
        // Fast path: short text without line breaks or tabs is kept exactly, including doubled or
        // leading spaces.
        if (text.Length <= limit && text.IndexOfAny(['\n', '\r', '\t']) < 0)
        {
            return text;
        }

        // Blanks are deferred and a blank is kept only when more text follows: a raw value can
        // end in "\r" or "\r\n", which must never become a trailing gutter inside a cell.
        var builder = new System.Text.StringBuilder(Math.Min(text.Length, limit + 1));
        var gap = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                gap = builder.Length > 0;
            }
            else
            {
                if (gap)
                {
                    builder.Append(' ');
                    gap = false;
                }

                // Only checked on a visible character, so the ellipsis appears only when more text
                // would follow; trailing blanks past the limit add nothing.
                if (builder.Length >= limit)
                {
                    builder.Append('…');
                    break;
                }

                builder.Append(character);
            }
        }
        return builder.ToString();
    }
}

/// <summary>One "field name  value" line in the detail pane.</summary>
public sealed record RecordDetailField(string Label, string Value);

/// <summary>
/// One option in a filter list — a stage or a level, selectable by key, counted by meaning.
/// Both lists above the table are instances of exactly this.
/// </summary>
public sealed partial class RecordsFilterOption(string label, string? chip, bool isDefault = false) : ViewModelBase
{
    public string Label { get; } = label;
    public string? Key { get; } = chip;

    /// <summary>Whether the option is part of the filter.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; } = isDefault;

    /// <summary>Matching rows, once the meaning has been counted.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Text))]
    public partial int? Count { get; set; }

    /// <summary>Present meanings, from the whole loaded run. Zero hides the option entirely.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAvailable))]
    public partial int? Total { get; set; }

    /// <summary>"None · 42": the count is part of what the option means, never decoration.</summary>
    public string Text => Count is { } count
        ? $"{Label} · {count:N0}"
        : Label;

    /// <summary>No key or no total means nothing is counted, so nothing is hidden.</summary>
    public bool IsAvailable => Key is null || Total != 0;
}
