using System;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

/// <summary>
/// The shared view over a <see cref="RecordsPageViewModel"/>: a columned table
/// with a checkbox column, honoring the page's column settings and draggable
/// splitters, with a collapsible details pane for the focused row.
/// </summary>
public sealed partial class RecordsView : UserControl
{
    // Table chrome geometry behind the width budget: the margins at the row
    // edges and a fixed slot each for the row checkbox and the row action.
    private const double RowEdges = 44;
    private const double SlotWidth = 38;
    public const double ColumnGap = 12;
    private const double SidewaysBarStrip = 14;
    private const double DetailsShare = 0.55;
    private const double DetailsLeastHeight = 220;

    private RecordsPageViewModel? _page;

    public RecordsView()
    {
        InitializeComponent();
        // Record-table shortcuts, caught on the way down from wherever focus is.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // A pressed row settles its selection and focus before the list's own
        // handling of the press.
        RecordsList.AddHandler(PointerPressedEvent, OnRowPointerPressed, RoutingStrategies.Tunnel);
        // The columns follow the viewport.
        TableScroller.PropertyChanged += (_, e) =>
        {
            // The extent also changes with content, for example when a vertical bar appears, so it
            // triggers a refit as well.
            if (e.Property == ScrollViewer.ViewportProperty || e.Property == ScrollViewer.ExtentProperty)
                FitColumns();
        };
        // The details pane takes its share of the browsing area's height.
        TableAndDetails.SizeChanged += (_, _) => FitDetails();
        DataContextChanged += (_, _) => WatchColumns(DataContext as RecordsPageViewModel);
        // The page this shared view rides backs a different page next: return
        // its column layout before the successor attaches and takes it over.
        DetachedFromVisualTree += (_, _) => ReleaseColumnLayout(_page);
    }

    private void FitDetails()
    {
        var height = TableAndDetails.Bounds.Height;
        // The cap applies only when there is a detail body and a measured height. For example, a
        // height of 300 gives max(220, 165) = 220, and 1000 gives 550.
        DetailsPane.MaxHeight = _page?.HasDetailBody == true && height > 0
            ? Math.Max(DetailsLeastHeight, Math.Floor(height * DetailsShare))
            : double.PositiveInfinity;
    }

    private void OnPageChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A newly focused row starts its body at the top.
        if (e.PropertyName == nameof(RecordsPageViewModel.FocusedRow))
            DetailBodyScroller.Offset = new Avalonia.Vector();
        // The details cap follows whether the focused row has a detail body.
        if (e.PropertyName == nameof(RecordsPageViewModel.HasDetailBody))
            FitDetails();
    }

    /// <summary>
    /// Deferred to Loaded priority so layout has run before scrolling. The index is looked up then
    /// against whichever page is current, and a row no longer present is skipped.
    /// </summary>
    private void OnRowRevealed(object? sender, RecordsRowViewModel row) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_page is { } page)
            {
                var index = page.Rows.IndexOf(row);
                if (index >= 0)
                    RecordsList.ScrollIntoView(index);
            }
        }, Avalonia.Threading.DispatcherPriority.Loaded);

    /// <summary>Hands the page's column layout back, so another view may lay
    /// its widths out.</summary>
    private void ReleaseColumnLayout(RecordsPageViewModel? page)
    {
        // Only the owning view clears the claim, so a successor's claim is never dropped by a
        // stale view.
        if (page is { ColumnLayoutOwner: var owner } && owner == this)
            page.ColumnLayoutOwner = null;
    }

    private void WatchColumns(RecordsPageViewModel? page)
    {
        // Unhooks every handler from the previous page so it stops driving this view.
        if (_page is not null)
        {
            // The previous page's lifetime belongs to its host: hand its column
            // layout back so a successor view can fit it.
            ReleaseColumnLayout(_page);
            _page.PropertyChanged -= OnPageChanged;
            _page.RowRevealed -= OnRowRevealed;
            foreach (var column in _page.Columns)
                column.PropertyChanged -= OnColumnChanged;
        }
        _page = page;
        if (page is not null)
        {
            page.PropertyChanged += OnPageChanged;
            page.RowRevealed += OnRowRevealed;
            foreach (var column in page.Columns)
                column.PropertyChanged += OnColumnChanged;
        }
        // Refits for the new page. Both methods return early or reset when no page is set.
        FitColumns();
        FitDetails();
    }

    private void OnColumnChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecordsColumn.Width) or nameof(RecordsColumn.IsVisible))
            FitColumns();
    }

    /// <summary>
    /// Fits the columns to the scroller's viewport. Spare width goes to the
    /// columns the user has not sized, in proportion to their widths; missing
    /// width is taken from every column's room above its smallest width. Where
    /// even that does not suffice, the table keeps room at its foot for the
    /// horizontal bar.
    /// </summary>
    private void FitColumns()
    {
        if (_page is null) return;
        var viewport = TableScroller.Viewport.Width;
        var columns = _page.Columns.Where(column => column.IsVisible).ToArray();
        // The viewport is zero before the first layout, so fitting waits for it.
        if (viewport <= 0 || columns.Length == 0) return;
        // The widths describe one table: a view fits onto a page only while no
        // other view has laid that page out.
        if (_page.ColumnLayoutOwner is { } layoutOwner && layoutOwner != this) return;
        _page.ColumnLayoutOwner = this;
        var chrome = RowEdges + (_page.CanSelectRows ? SlotWidth : 0) + (_page.HasRowAction ? SlotWidth : 0)
            + ColumnGap * (columns.Length - 1);
        var total = columns.Sum(column => column.Width);
        var fixedTotal = columns.Where(column => !column.IsUserSized).Sum(column => column.Width);
        var budget = viewport - chrome - total;
        var slack = columns.Sum(column => column.Width - column.SmallestWidth);
        foreach (var column in columns)
        {
            var width = column.Width;
            // Spare width goes only to columns the user has not sized, in proportion to width; the
            // fixedTotal check avoids dividing by zero when every visible column is user-sized.
            // For example, with viewport 800, selection and action slots on, and three columns of
            // 100, 200 and 150, chrome is 144 and budget is 206, so the 100 column becomes
            // floor(145.78) = 145.
            if (budget > 0 && fixedTotal > 0 && !column.IsUserSized)
                width = Math.Floor(width + budget * width / fixedTotal);
            else if (budget < 0 && slack > 0)
                width = Math.Floor(width - Math.Min(-budget, slack) * (width - column.SmallestWidth) / slack);
            column.Fit(width);
        }
        // The half-pixel tolerance keeps rounding from reserving the bar strip when the shrink
        // nearly covers the shortfall.
        var overflows = -budget > slack + 0.5;
        TableContent.Margin = new Thickness(0, 0, 0, overflows ? SidewaysBarStrip : 0);
    }

    // The column under the pointer, off whatever header its resize grip sits on.
    private static RecordCell? HeaderCell(object? sender) => (sender as Control)?.DataContext as RecordCell;

    private void OnColumnResizeDragDelta(object? sender, VectorEventArgs e)
    {
        if (HeaderCell(sender) is { } cell)
        {
            cell.Column.ResizeBy(e.Vector.X);
            e.Handled = true;
        }
    }

    private void OnColumnResizeDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (HeaderCell(sender) is { } cell)
        {
            cell.Column.ResetWidth();
            e.Handled = true;
        }
    }

    private void OnColumnResizeKeyDown(object? sender, KeyEventArgs e)
    {
        if (HeaderCell(sender) is not { } cell || e.Key is not (Key.Left or Key.Right))
            return;
        var direction = e.Key == Key.Left ? -1 : 1;
        // holding the shift key takes keyboard resizing faster
        var speed = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? 3 : 1;
        // Moves 16 per press, or 48 with Shift.
        cell.Column.ResizeBy(direction * 16 * speed);
        e.Handled = true;
    }

    /// <summary>
    /// Keyboard selection of the record table: Up/Down step one row, Home/End
    /// jump, Page Up/Down a page, and Space toggles the current row —
    /// together with the matching modifier combinations (Shift extends the
    /// selection, Ctrl moves the current row or adds to it) the desktop
    /// convention.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Skips text boxes so typed keys reach them, since this handler tunnels ahead of the text
        // box.
        if (DataContext is not RecordsPageViewModel page || e.Source is TextBox)
            return;
        // Ctrl+A selects every row, except inside a selectable text, which
        // selects its own text.
        if (e.Key == Key.A && e.KeyModifiers == KeyModifiers.Control && page.CanSelectRows && e.Source is not SelectableTextBlock)
        {
            page.SelectAllVisibleCommand.Execute(null);
            e.Handled = true;
            return;
        }
        // Escape takes back the selection and closes the details pane.
        if (e.Key == Key.Escape && (page.HasSelection || page.HasFocusedRow))
        {
            if (page.HasSelection)
                page.ClearSelectionCommand.Execute(null);
            // Closes the details even when only a selection was cleared.
            page.CloseDetailsCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (OnRowKeyDown(page, e))
            e.Handled = true;
    }

    /// <summary>Focus, selection and a page's row action from the keyboard,
    /// while a row has the focus.</summary>
    private bool OnRowKeyDown(RecordsPageViewModel page, KeyEventArgs e)
    {
        // Keys carrying Alt or Meta, keys from buttons, and keys from outside the list pass
        // through untouched, so Space and Enter still press a focused button.
        if ((e.KeyModifiers & ~(KeyModifiers.Shift | KeyModifiers.Control)) != KeyModifiers.None
            || e.Source is not Visual source || e.Source is Button
            || !source.GetSelfAndVisualAncestors().Contains(RecordsList) || page.Rows.Count == 0)
            return false;
        var current = source.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault()?.DataContext as RecordsRowViewModel;
        // With no focused row the index is -1, so Down and PageDown start from the top and Up
        // clamps to 0.
        var index = current is { } currentRow ? page.Rows.IndexOf(currentRow) : -1;
        if (e.Key == Key.Space && current is not null && page.CanSelectRows)
        {
            page.ToggleRowCommand.Execute(current);
            return true;
        }
        // Enter runs the row action only without modifiers.
        if (e.Key == Key.Enter && current is { HasAction: true } && e.KeyModifiers == KeyModifiers.None)
        {
            page.RowActionCommand.Execute(current);
            return true;
        }
        int? step = e.Key switch
        {
            Key.Up => index - 1,
            Key.Down => index + 1,
            Key.Home => 0,
            Key.End => page.Rows.Count - 1,
            Key.PageUp => index - RowsPerPage(),
            Key.PageDown => index + RowsPerPage(),
            _ => null
        };
        if (step is not { } target) return false;
        target = Math.Clamp(target, 0, page.Rows.Count - 1);
        var keyboardRow = page.Rows[target];
        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var add = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // Ctrl alone moves only the focus and leaves the selection as it is. Without row selection
        // every move only focuses.
        if (!page.CanSelectRows || (add && !extend))
            page.FocusRowCommand.Execute(keyboardRow);
        else if (extend && add) page.AddRangeCommand.Execute(keyboardRow);
        else if (extend) page.SelectRangeCommand.Execute(keyboardRow);
        else page.SelectOnlyCommand.Execute(keyboardRow);
        FocusRowAt(target);
        return true;
    }

    /// <summary>Rows per page for the paging keys: the visible height divided
    /// by a row's, minus one so the rows already in view stay in view.</summary>
    private int RowsPerPage()
    {
        var rowHeight = RecordsList.GetVisualDescendants()
            .OfType<ListBoxItem>().FirstOrDefault()?.Bounds.Height ?? 0;
        // Falls back to 10 rows when no row container is realized yet. For example, a 400 high
        // list with 32 high rows gives 12 - 1 = 11, and it is never less than 1.
        return rowHeight <= 0 ? 10 : Math.Max(1, (int)(RecordsList.Bounds.Height / rowHeight) - 1);
    }

    /// <summary>Brings a row into view and hands it the keyboard focus without
    /// disturbing the table's horizontal offset.</summary>
    private void FocusRowAt(int index)
    {
        // ScrollIntoView and focusing can shift the table sideways, so X is saved and restored
        // after both.
        var horizontal = TableScroller.Offset.X;
        RecordsList.ScrollIntoView(index);
        (RecordsList.ContainerFromIndex(index) as Control)?.Focus(NavigationMethod.Tab);
        TableScroller.Offset = TableScroller.Offset.WithX(horizontal);
    }

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not RecordsPageViewModel page) return;
        var pointerPoint = e.GetCurrentPoint(RecordsList);
        // Only the left button selects, so a right press leaves the selection for a context menu.
        if (!pointerPoint.Properties.IsLeftButtonPressed) return;
        // The source is any descendant visual of the row, so read the row from
        // the chain from the source up.
        var selfAndAncestors = e.Source is Visual source
            ? source.GetSelfAndVisualAncestors()
            : [];
        // A row's button reads its own press: the click only.
        if (selfAndAncestors.OfType<Button>().Any())
            return;
        if (selfAndAncestors
            .Select(visual => visual.DataContext)
            .OfType<RecordsRowViewModel>()
            .FirstOrDefault() is not { } row) return;
        var extend = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        var add = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        // With selections off a click focuses the row alone for its details.
        // Otherwise Ctrl+Shift extends the range and keeps the earlier
        // selection, Ctrl toggles the row in the selection, Shift replaces the
        // selection with the range, a plain click selects the row alone.
        if (!page.CanSelectRows)
            page.FocusRowCommand.Execute(row);
        else if (extend && add) page.AddRangeCommand.Execute(row);
        else if (extend) page.SelectRangeCommand.Execute(row);
        else if (add) page.ToggleRowCommand.Execute(row);
        else page.SelectOnlyCommand.Execute(row);
        // The row takes focus without moving the horizontal offset.
        var horizontal = TableScroller.Offset.X;
        (selfAndAncestors.OfType<ListBoxItem>().FirstOrDefault() as Control)?.Focus(NavigationMethod.Pointer);
        TableScroller.Offset = TableScroller.Offset.WithX(horizontal);
        // Handled so the list's own press handling does not change the selection again.
        e.Handled = true;
    }
}
