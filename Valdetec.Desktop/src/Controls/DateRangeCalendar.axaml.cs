/*
 * Renders a one-month day grid or a twelve-cell month/year grid and turns clicks, drags and keys
 * into picked date ranges or whole-period picks. The cells live in fixed pools that are built
 * once; Refresh rewrites each cell's dates, text, state flags and accessible name from
 * DisplayDate, the current view, the in-progress anchor/preview pair and the bound selection.
 * Pointer handlers on the grids and the keyboard handler both go through Activate or Complete,
 * which raise RangePicked or PeriodPicked. A half-picked range lives only in anchor and preview
 * until the second endpoint arrives. SelectionStart and SelectionEnd are only read here, to draw
 * the committed band.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Valdetec.Desktop.Controls;

public sealed partial class DateRangeCalendar : UserControl
{
    /// <summary>
    /// Six rows of seven columns, matching the 7×6 layout CellAt assumes for the day grid.
    /// </summary>
    private const int DayCellCount = 42;
    /// <summary>
    /// Three columns by four rows in the period grid; SafeAddMonths also uses this value as the
    /// number of months in a year.
    /// </summary>
    private const int PeriodCellCount = 12;

    /// <summary>
    /// Inclusive bounds: Clamp and SafeAddMonths keep dates inside them, cells beyond them are
    /// disabled, and the page arrows switch off at them.
    /// </summary>
    public static readonly DateTime MinimumDate = new(1900, 1, 1);
    public static readonly DateTime MaximumDate = new(2200, 12, 31);

    /// <summary>
    /// Coercion clamps any assigned value and truncates it to the first of its month, so 2024-03-17
    /// is stored as 2024-03-01 and 1850-06-10 as 1900-01-01.
    /// </summary>
    public static readonly StyledProperty<DateTime> DisplayDateProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime>(
            nameof(DisplayDate),
            default,
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay,
            coerce: static (_, value) => FirstOfMonth(Clamp(value)));

    /// <summary>
    /// No code here writes the selection; completed picks leave through the events, and the host
    /// feeds the selection back to draw the band.
    /// </summary>
    public static readonly StyledProperty<DateTime?> SelectionStartProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime?>(
            nameof(SelectionStart),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    public static readonly StyledProperty<DateTime?> SelectionEndProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime?>(
            nameof(SelectionEnd),
            defaultBindingMode: Avalonia.Data.BindingMode.OneWay);

    /// <summary>
    /// The default is evaluated once, when the type is initialized.
    /// </summary>
    public static readonly StyledProperty<DateTime> TodayProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime>(
            nameof(Today),
            DateTime.Today);

    /// <summary>
    /// When a bound is null, the lifted comparisons in StatesFor are false, so that side marks no
    /// cell as OutsideData.
    /// </summary>
    public static readonly StyledProperty<DateTime?> DataStartProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime?>(nameof(DataStart));

    public static readonly StyledProperty<DateTime?> DataEndProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateTime?>(nameof(DataEnd));

    /// <summary>
    /// What a click completes, and which view the calendar resets to.
    /// </summary>
    public static readonly StyledProperty<DateRangeCalendarPick> PickProperty =
        AvaloniaProperty.Register<DateRangeCalendar, DateRangeCalendarPick>(nameof(Pick));

    /// <summary>
    /// Reports a completed range: two successive day clicks, a click-drag, or a <see cref="DateRangeCalendarPick.Day"/> pick.
    /// </summary>
    public event EventHandler<DateRangePickedEventArgs>? RangePicked;

    /// <summary>Reports a <see cref="DateRangeCalendarPick.Month"/> or <see cref="DateRangeCalendarPick.Year"/> pick.</summary>
    public event EventHandler<DateRangePickedEventArgs>? PeriodPicked;

    /// <summary>
    /// Raised by SetAnchor only when the anchor switches between null and a value.
    /// </summary>
    public event EventHandler? IsChoosingEndChanged;

    /// <summary>
    /// Allocated once and reused; Refresh rewrites their contents on each page change.
    /// </summary>
    private readonly DateRangeCalendarCell[] dayCells = new DateRangeCalendarCell[DayCellCount];
    private readonly DateRangeCalendarCell[] periodCells = new DateRangeCalendarCell[PeriodCellCount];
    private readonly TextBlock[] weekdayLabels = new TextBlock[7];

    /// <summary>
    /// The grid currently shown, which can differ from BaseView after zooming out or drilling down.
    /// </summary>
    private DateRangeCalendarView view;

    /// <summary>
    /// The first endpoint of the range being picked.
    /// </summary>
    private DateTime? anchor;

    /// <summary>
    /// Where the range would end, were the cell under the pointer chosen.
    /// </summary>
    private DateTime? preview;

    /// <summary>
    /// Where the current press began.
    /// </summary>
    private DateTime? pressDate;

    /// <summary>
    /// Set once a press moves onto a different day cell; on release it decides between completing a
    /// drag and treating the press as a click.
    /// </summary>
    private bool dragging;

    /// <summary>
    /// The date the keyboard acts on, marked by the grid's single tab stop.
    /// </summary>
    private DateTime focusDate;

    public DateRangeCalendar()
    {
        // The grids and buttons referenced below come from the XAML, so this call has to run
        // first.
        InitializeComponent();

        for (var i = 0; i < weekdayLabels.Length; i++)
        {
            weekdayLabels[i] = new TextBlock
            {
                Classes = { "caption" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            WeekdayRow.Children.Add(weekdayLabels[i]);
        }

        for (var i = 0; i < dayCells.Length; i++)
        {
            dayCells[i] = CreateCell(false);
            DayGrid.Children.Add(dayCells[i]);
        }

        for (var i = 0; i < periodCells.Length; i++)
        {
            periodCells[i] = CreateCell(true);
            PeriodGrid.Children.Add(periodCells[i]);
        }

        // Each grid is a single tab stop; Refresh picks the cell that stop lands on. Handlers sit
        // on the grids, so pointer events from any cell are mapped back to a cell by position.
        foreach (var grid in new Panel[] { DayGrid, PeriodGrid })
        {
            KeyboardNavigation.SetTabNavigation(grid, KeyboardNavigationMode.Once);
            grid.AddHandler(PointerPressedEvent, OnGridPointerPressed);
            grid.AddHandler(PointerMovedEvent, OnGridPointerMoved);
            grid.AddHandler(PointerReleasedEvent, OnGridPointerReleased);
            // Losing capture clears the press, so no later move or release runs against a stale
            // press.
            grid.AddHandler(PointerCaptureLostEvent, (_, _) => EndPress());
            grid.PointerExited += (_, _) => OnGridPointerExited();
        }

        PreviousButton.Click += (_, _) => Page(-1);
        NextButton.Click += (_, _) => Page(1);
        TitleButton.Click += (_, _) => ZoomOut();

        AddHandler(KeyDownEvent, OnCalendarKeyDown);

        var today = DateTime.Today;
        // This first assignment already passes the guard in OnPropertyChanged because the pools
        // are filled by now.
        DisplayDate = new DateTime(today.Year, today.Month, 1);
        focusDate = DisplayDate;

        Refresh();
    }

    public DateTime DisplayDate
    {
        get => GetValue(DisplayDateProperty);
        set => SetValue(DisplayDateProperty, value);
    }

    public DateTime? SelectionStart
    {
        get => GetValue(SelectionStartProperty);
        set => SetValue(SelectionStartProperty, value);
    }

    public DateTime? SelectionEnd
    {
        get => GetValue(SelectionEndProperty);
        set => SetValue(SelectionEndProperty, value);
    }

    public DateTime Today
    {
        get => GetValue(TodayProperty);
        set => SetValue(TodayProperty, value);
    }

    public DateTime? DataStart
    {
        get => GetValue(DataStartProperty);
        set => SetValue(DataStartProperty, value);
    }

    public DateTime? DataEnd
    {
        get => GetValue(DataEndProperty);
        set => SetValue(DataEndProperty, value);
    }

    public DateRangeCalendarPick Pick
    {
        get => GetValue(PickProperty);
        set => SetValue(PickProperty, value);
    }

    public DateRangeCalendarView View => view;

    /// <summary>
    /// The date the keyboard cursor is on.
    /// </summary>
    public DateTime FocusDate => focusDate;

    /// <summary>
    /// The view a pick of each kind starts in and returns to: Range and Day use days, Month uses
    /// months, Year uses years.
    /// </summary>
    private DateRangeCalendarView BaseView => Pick switch
    {
        DateRangeCalendarPick.Month => DateRangeCalendarView.Months,
        DateRangeCalendarPick.Year => DateRangeCalendarView.Years,
        _ => DateRangeCalendarView.Days
    };

    private DateRangeCalendarCell[] ActiveCells => view == DateRangeCalendarView.Days ? dayCells : periodCells;
    private Panel ActiveGrid => view == DateRangeCalendarView.Days ? DayGrid : PeriodGrid;

    /// <summary>
    /// Returns false when no enabled cell on the current page holds focusDate, for example while
    /// the page shows a different month.
    /// </summary>
    public bool FocusCurrentCell()
    {
        var cell = CellHolding(focusDate);

        return cell is not null && cell.Focus(NavigationMethod.Directional);
    }

    /// <summary>
    /// Discards an in-progress range, returns to the base view and realigns on the displayed month.
    /// </summary>
    public void Reset()
    {
        // The view is set before PageAnchor because PageAnchor tests the page of the current view.
        view = BaseView;
        SetAnchor(null);
        focusDate = PageAnchor(DisplayDate);
        Refresh();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Property changes raised before the constructor has filled the cell pools are ignored,
        // since Refresh reads every cell.
        if (dayCells[^1] is null)
        {
            return;
        }

        if (change.Property == PickProperty)
        {
            Reset();
        }
        else if (change.Property == DisplayDateProperty)
        {
            if (!IsOnPage(focusDate))
            {
                focusDate = PageAnchor(DisplayDate);
            }

            Refresh();
        }
        else if (change.Property == SelectionStartProperty || change.Property == SelectionEndProperty)
        {
            // An outside selection change moves the keyboard cursor only while the keyboard is
            // elsewhere, the day grid is up, and the selection's start (or its end, when the start
            // is null) is on the shown month.
            if (!IsKeyboardFocusWithin && view == DateRangeCalendarView.Days
                && (SelectionStart ?? SelectionEnd) is { } edge
                && IsOnPage(edge))
            {
                focusDate = edge.Date;
            }

            Refresh();
        }
        else if (change.Property == TodayProperty || change.Property == DataStartProperty || change.Property == DataEndProperty)
        {
            Refresh();
        }
    }

    private DateRangeCalendarCell CreateCell(bool isPeriod)
    {
        var cell = new DateRangeCalendarCell();

        if (isPeriod)
        {
            cell.Classes.Add("period");
        }

        // Cells route their invocation to Activate, with the date the cell holds at that moment.
        cell.Invoked += (_, _) => Activate(cell.Date);

        // Keeps the keyboard cursor on whatever cell gets focus, whether focus came from a pointer
        // press or from tabbing.
        cell.GotFocus += (_, _) => focusDate = cell.Date;

        return cell;
    }

    private void Page(int direction)
    {
        // One page is a month in days, a year (12 months) in months, and a decade (120 months) in
        // years; SafeAddMonths stops at the bounds, so paging past 2200-12 leaves the date
        // unchanged.
        var displayDate = view switch
        {
            DateRangeCalendarView.Days => SafeAddMonths(DisplayDate, direction),
            DateRangeCalendarView.Months => SafeAddMonths(DisplayDate, PeriodCellCount * direction),
            _ => SafeAddMonths(DisplayDate, 120 * direction)
        };

        DisplayDate = displayDate;

        // After paging, focusDate is usually off the new page, so it moves to the page's first
        // period.
        focusDate = PageAnchor(DisplayDate);

        Refresh();
    }

    private void ZoomOut()
    {
        // Days zooms out to months; months and years both go to years, though the title button is
        // disabled in years.
        view = view == DateRangeCalendarView.Days
            ? DateRangeCalendarView.Months
            : DateRangeCalendarView.Years;
        focusDate = PageAnchor(DisplayDate);

        Refresh();
    }

    private void Activate(DateTime date)
    {
        // Read before Refresh, because Refresh can change which cell holds focusDate, and focus
        // has to be restored afterwards.
        var focusWithin = IsKeyboardFocusWithin;

        switch (view)
        {
            case DateRangeCalendarView.Months:
                if (Pick == DateRangeCalendarPick.Month)
                {
                    // Reports the whole month, for example 2024-02 as 2024-02-01 to 2024-02-29.
                    PeriodPicked?.Invoke(this, new DateRangePickedEventArgs(FirstOfMonth(date), FirstOfMonth(date).AddMonths(1).AddDays(-1)));
                }
                else
                {
                    // When Month is not the pick, choosing a month drills down into its day grid
                    // instead of reporting it.
                    DisplayDate = FirstOfMonth(date);
                    view = DateRangeCalendarView.Days;
                    focusDate = DisplayDate;
                }

                break;

            case DateRangeCalendarView.Years:
                if (Pick == DateRangeCalendarPick.Year)
                {
                    PeriodPicked?.Invoke(this, new DateRangePickedEventArgs(new DateTime(date.Year, 1, 1), new DateTime(date.Year, 12, 31)));
                }
                else
                {
                    // Keeps the current month when drilling into a year: with 2024-05 shown,
                    // choosing 2031 shows the months of 2031 with May as the display month.
                    DisplayDate = new DateTime(date.Year, DisplayDate.Month, 1);
                    view = DateRangeCalendarView.Months;
                    focusDate = DisplayDate;
                }

                break;

            default:
                // A second day in Range mode finishes the range; Complete refreshes by itself, so
                // the rest of the method is skipped.
                if (Pick == DateRangeCalendarPick.Range && anchor is { } first)
                {
                    Complete(first, date);

                    return;
                }
                else if (Pick == DateRangeCalendarPick.Range)
                {
                    // The first day becomes the anchor, with the preview collapsed onto it until
                    // the pointer or keyboard moves.
                    SetAnchor(date);
                    preview = date;
                }
                else
                {
                    // In Day mode a single click is a one-day range.
                    RangePicked?.Invoke(this, new DateRangePickedEventArgs(date, date));
                }

                break;
        }

        Refresh();

        if (focusWithin)
        {
            FocusCurrentCell();
        }
    }

    private void Complete(DateTime first, DateTime last)
    {
        // The anchor is cleared and the grid redrawn before the event is raised. Min and Max order
        // the endpoints, so a backward pick from 2024-03-20 to 2024-03-05 is reported as 03-05 to
        // 03-20.
        SetAnchor(null);
        Refresh();

        RangePicked?.Invoke(this, new DateRangePickedEventArgs(Min(first, last), Max(first, last)));
    }

    private void OnGridPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on an enabled cell starts a press, because CellAt returns null for
        // disabled cells.
        if (sender is not Panel grid
            || !e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed
            || CellAt(grid, e.GetPosition(grid)) is not { } cell)
        {
            return;
        }

        // Capture keeps move and release events coming to this grid even after the pointer leaves
        // it.
        e.Pointer.Capture(grid);
        pressDate = cell.Date;
        dragging = false;
        cell.Focus(NavigationMethod.Pointer);
        e.Handled = true;
    }

    private void OnGridPointerMoved(object? sender, PointerEventArgs e)
    {
        // Drag previews exist only in the day grid; in the period grids a press released on a
        // different cell does nothing.
        if (sender is not Panel grid || view != DateRangeCalendarView.Days)
        {
            return;
        }

        var cell = CellAt(grid, e.GetPosition(grid));

        if (pressDate is { } pressed)
        {
            // A press that has not yet left its first cell is not a drag; once dragging, moving
            // back over the pressed cell keeps the drag going.
            if (cell is null || !dragging && cell.Date == pressed)
            {
                return;
            }

            dragging = true;
            // Starting a drag makes the pressed day the anchor, replacing an anchor left by an
            // earlier click.
            if (anchor != pressed)
            {
                SetAnchor(pressed);
            }

            SetPreview(cell.Date);
        }
        else if (anchor is not null && cell is not null)
        {
            SetPreview(cell.Date);
        }
    }

    private void OnGridPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is not Panel grid || pressDate is not { } pressed)
        {
            return;
        }

        // Saved first because EndPress clears the dragging flag.
        var wasDragging = dragging;
        var cell = CellAt(grid, e.GetPosition(grid));

        EndPress();
        e.Pointer.Capture(null);
        e.Handled = true;

        // A release off the cells leaves any drag anchor in place, so the range can still be
        // finished with a click.
        if (cell is null)
        {
            return;
        }

        if (wasDragging)
        {
            // A drag that ends back on its first day leaves that day as the anchor, waiting for
            // the second endpoint.
            if (cell.Date != pressed)
            {
                Complete(pressed, cell.Date);
            }
            else
            {
                SetPreview(pressed);
            }
        }
        else if (cell.Date == pressed)
        {
            // A press released on the cell where it began counts as a click.
            Activate(pressed);
        }
    }

    private void OnGridPointerExited()
    {
        // Leaving the grid collapses a hover preview back onto the anchor; a captured drag keeps
        // its preview.
        if (pressDate is null && anchor is { } first)
        {
            SetPreview(first);
        }
    }

    private void EndPress()
    {
        pressDate = null;
        dragging = false;
    }

    /// <summary>Whether the first end of a range is picked and the second is awaited.</summary>
    public bool IsChoosingEnd => anchor is not null;

    /// <summary>
    /// Starts a range at a day, or with null drops the half-picked one; the preview goes with it.
    /// </summary>
    private void SetAnchor(DateTime? day)
    {
        // The preview always resets together with the anchor. No redraw happens here, so callers
        // call Refresh themselves.
        var wasChoosing = IsChoosingEnd;
        anchor = day;
        preview = day;
        if (wasChoosing != IsChoosingEnd)
        {
            IsChoosingEndChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void SetPreview(DateTime day)
    {
        // Pointer moves fire many times within one cell, so an unchanged preview skips the redraw.
        if (preview == day)
        {
            return;
        }

        preview = day;
        Refresh();
    }

    private void OnCalendarKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.Escape)
        {
            // Escape first drops a half-picked range. Otherwise it steps one view back toward
            // BaseView: with a Day pick, years go to months and then to days. When there is
            // nothing to undo, the key stays unhandled.
            if (anchor is not null)
            {
                SetAnchor(null);
                Refresh();
                e.Handled = true;
            }
            else if (view != BaseView)
            {
                view = view == DateRangeCalendarView.Years && BaseView == DateRangeCalendarView.Days
                    ? DateRangeCalendarView.Months
                    : BaseView;
                focusDate = PageAnchor(DisplayDate);

                Refresh();
                FocusCurrentCell();

                e.Handled = true;
            }

            return;
        }

        // Other keys act only when a cell is the source and no modifier is held.
        if (e.Source is not DateRangeCalendarCell || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        if (e.Key is Key.Enter or Key.Space)
        {
            Activate(focusDate);
            e.Handled = true;

            return;
        }

        // Keys that Move does not map return null and are left to bubble.
        if (Move(focusDate, e.Key) is not { } next)
        {
            return;
        }

        // Clamp keeps the cursor inside the bounds and drops the time of day.
        focusDate = Clamp(next);

        if (!IsOnPage(focusDate))
        {
            // Scrolls the page to the cursor: in days to the cursor's month, in the period views
            // to the cursor's year while keeping the displayed month. The DisplayDate change
            // refreshes through OnPropertyChanged.
            DisplayDate = view == DateRangeCalendarView.Days
                ? FirstOfMonth(focusDate)
                : new DateTime(focusDate.Year, DisplayDate.Month, 1);
        }

        // Arrow moves extend a half-picked range the same way hovering does.
        if (anchor is not null && view == DateRangeCalendarView.Days)
        {
            preview = focusDate;
        }

        Refresh();
        FocusCurrentCell();

        e.Handled = true;
    }

    /// <summary>
    /// The date the arrow, page or home/end keys move the cursor to, dependent on the current view.
    /// </summary>
    private DateTime? Move(DateTime from, Key key) => view switch
    {
        DateRangeCalendarView.Days => key switch
        {
            Key.Left => from.AddDays(-1),
            Key.Right => from.AddDays(1),
            Key.Up => from.AddDays(-7),
            Key.Down => from.AddDays(7),
            Key.PageUp => SafeAddMonths(from, -1),
            Key.PageDown => SafeAddMonths(from, 1),
            Key.Home => FirstOfMonth(from),
            Key.End => FirstOfMonth(from).AddMonths(1).AddDays(-1),
            _ => null
        },

        DateRangeCalendarView.Months => key switch
        {
            Key.Left => SafeAddMonths(from, -1),
            Key.Right => SafeAddMonths(from, 1),
            Key.Up => SafeAddMonths(from, -3),
            Key.Down => SafeAddMonths(from, 3),
            Key.PageUp => SafeAddMonths(from, -12),
            Key.PageDown => SafeAddMonths(from, 12),
            Key.Home => new DateTime(from.Year, 1, 1),
            Key.End => new DateTime(from.Year, 12, 1),
            _ => null
        },

        _ => key switch
        {
            Key.Left => SafeAddMonths(from, -12),
            Key.Right => SafeAddMonths(from, 12),
            Key.Up => SafeAddMonths(from, -36),
            Key.Down => SafeAddMonths(from, 36),
            Key.PageUp => SafeAddMonths(from, -120),
            Key.PageDown => SafeAddMonths(from, 120),
            Key.Home => new DateTime(DecadeStart(from.Year), 1, 1),
            Key.End => new DateTime(DecadeStart(from.Year) + 9, 1, 1),
            _ => null
        }
    };

    /// <summary>
    /// The enabled cell of <paramref name="grid"/> under <paramref name="point"/>.
    /// </summary>
    private DateRangeCalendarCell? CellAt(Panel grid, Avalonia.Point point)
    {
        // Splits the grid into equal cells; at 280 wide, each of 7 columns is 40 wide, so X = 95
        // falls in column 2. Math.Min keeps a point on the far edge from rounding into a column or
        // row that does not exist.
        var cells = grid == DayGrid ? dayCells : periodCells;
        var columns = grid == DayGrid ? 7 : 3;
        var rows = grid == DayGrid ? 6 : 4;
        var size = grid.Bounds.Size;

        if (point.X < 0 || point.Y < 0 || point.X >= size.Width || point.Y >= size.Height)
        {
            return null;
        }

        var column = Math.Min(columns - 1, (int)(point.X / (size.Width / columns)));
        var row = Math.Min(rows - 1, (int)(point.Y / (size.Height / rows)));
        var cell = cells[row * columns + column];

        return cell.IsEnabled ? cell : null;
    }

    /// <summary>
    /// The enabled cell naming <paramref name="date"/>, preferring one inside the displayed month.
    /// </summary>
    private DateRangeCalendarCell? CellHolding(DateTime date) =>
        ActiveCells.FirstOrDefault(cell => cell.IsEnabled && cell.Holds(date) && !cell.States.HasFlag(DateRangeCellStates.OutsideMonth))
        ?? ActiveCells.FirstOrDefault(cell => cell.IsEnabled && cell.Holds(date));

    /// <summary>
    /// In years the page is the decade, so the lead-in and trailing years shown in the grid count
    /// as off the page: with 2024 shown, 2019 is off the page.
    /// </summary>
    private bool IsOnPage(DateTime date) => view switch
    {
        DateRangeCalendarView.Days => date.Year == DisplayDate.Year && date.Month == DisplayDate.Month,
        DateRangeCalendarView.Months => date.Year == DisplayDate.Year,
        _ => DecadeStart(date.Year) == DecadeStart(DisplayDate.Year)
    };

    /// <summary>
    /// Where the keyboard cursor resumes on entering the current view.
    /// </summary>
    private DateTime PageAnchor(DateTime display) => IsOnPage(focusDate)
        ? view switch
        {
            DateRangeCalendarView.Days => focusDate,
            DateRangeCalendarView.Months => FirstOfMonth(focusDate),
            _ => new DateTime(focusDate.Year, 1, 1)
        }
        : view switch
        {
            DateRangeCalendarView.Days => FirstOfMonth(display),
            DateRangeCalendarView.Months => FirstOfMonth(display),
            _ => new DateTime(display.Year, 1, 1)
        };

    private void Refresh()
    {
        var culture = CultureInfo.CurrentCulture;
        // The local copy shadows the field for the rest of the method.
        var view = this.view;
        var display = DisplayDate;
        var days = view == DateRangeCalendarView.Days;

        DaysView.IsVisible = days;
        PeriodGrid.IsVisible = !days;

        // The years title is a range such as 2020 – 2029 with no tip, because the title button is
        // disabled in that view.
        var (title, noun, navigateTip) = view switch
        {
            DateRangeCalendarView.Days => (display.ToString("Y", culture), "month", "Choose a month"),
            DateRangeCalendarView.Months => (display.Year.ToString(culture), "year", "Choose a year"),
            _ => (string.Create(culture, $"{DecadeStart(display.Year)} – {DecadeStart(display.Year) + 9}"), "decade", string.Empty)
        };

        TitleText.Text = title;
        TitleButton.IsEnabled = view != DateRangeCalendarView.Years;
        TitleChevron.IsVisible = TitleButton.IsEnabled;
        AutomationProperties.SetName(TitleButton, view == DateRangeCalendarView.Years ? title : $"{navigateTip}, {title}");
        ToolTip.SetTip(TitleButton, view == DateRangeCalendarView.Years ? null : navigateTip);
        AutomationProperties.SetName(PreviousButton, $"Previous {noun}");
        ToolTip.SetTip(PreviousButton, $"Previous {noun}");
        AutomationProperties.SetName(NextButton, $"Next {noun}");
        ToolTip.SetTip(NextButton, $"Next {noun}");

        var (first, last) = PageBounds(display);
        // The arrows switch off when the page touches a bound, for example Previous on 1900-01.
        PreviousButton.IsEnabled = first > MinimumDate;
        NextButton.IsEnabled = last < MaximumDate;

        // An arrow is marked when the range being picked (anchor to preview) or, with no anchor,
        // the committed selection reaches past the page on that side. An anchor on 2024-02-28 with
        // the 2024-03 page shown marks Previous.
        PreviousButton.Classes.Set("marked", (anchor is { } a && Min(a, preview ?? a) < first) || ((anchor is not null ? null : SelectionStart ?? SelectionEnd) is { } b && b < first));
        NextButton.Classes.Set("marked", (anchor is { } c && Max(c, preview ?? c) > last) || ((anchor is not null ? null : SelectionEnd ?? SelectionStart) is { } d && d > last));

        if (days)
        {
            RefreshDays(display, culture);
        }
        else
        {
            RefreshPeriods(display, culture);
        }

        if (CellHolding(focusDate) is { } active)
        {
            // Makes the cell holding the cursor the grid's single tab stop.
            KeyboardNavigation.SetTabOnceActiveElement(ActiveGrid, active);
        }
    }

    private void RefreshDays(DateTime display, CultureInfo culture)
    {
        var format = culture.DateTimeFormat;
        var firstDay = (int)format.FirstDayOfWeek;

        for (var i = 0; i < weekdayLabels.Length; i++)
        {
            // Rotates the weekday labels so they start on the culture's first day of the week.
            var day = (firstDay + i) % 7;

            weekdayLabels[i].Text = format.ShortestDayNames[day];
            AutomationProperties.SetName(weekdayLabels[i], format.DayNames[day]);
        }

        // Counts the days shown before the first of the month: 2024-09-01 is a Sunday (0), and
        // with Monday (1) first, (0 − 1 + 7) % 7 = 6, so the grid starts on 2024-08-26.
        var leadIn = ((int)display.DayOfWeek - firstDay + 7) % 7;
        var start = display.AddDays(-leadIn);

        for (var i = 0; i < dayCells.Length; i++)
        {
            var cell = dayCells[i];
            var date = start.AddDays(i);
            // Days outside the supported span are drawn blank and disabled.
            var minimum = date >= MinimumDate && date <= MaximumDate;

            cell.Date = date;
            cell.LastDate = date;
            cell.IsEnabled = minimum;
            cell.Text = minimum ? date.Day.ToString(culture) : string.Empty;

            var outside = date.Month != display.Month;

            // States are set before Describe, which reads them to build the accessible name.
            cell.States = StatesFor(cell, i % 7, 7, outside);
            AutomationProperties.SetName(cell, Describe(cell, date.ToString("D", culture)));
        }
    }

    private void RefreshPeriods(DateTime display, CultureInfo culture)
    {
        var months = view == DateRangeCalendarView.Months;
        var decade = DecadeStart(display.Year);

        for (var i = 0; i < periodCells.Length; i++)
        {
            var cell = periodCells[i];
            // The year view shows decade − 1 through decade + 10; for 2020 that is 2019 to 2030,
            // and the two edge years are flagged as outside.
            var year = months ? display.Year : decade - 1 + i;
            var exists = year >= MinimumDate.Year && year <= MaximumDate.Year;

            if (months)
            {
                cell.Date = new DateTime(display.Year, i + 1, 1);
                cell.LastDate = cell.Date.AddMonths(1).AddDays(-1);
                cell.Text = culture.DateTimeFormat.AbbreviatedMonthNames[i];
            }
            else if (exists)
            {
                cell.Date = new DateTime(year, 1, 1);
                cell.LastDate = new DateTime(year, 12, 31);
                cell.Text = year.ToString(culture);
            }
            else
            {
                // Years outside the bounds become blank, disabled cells with no states.
                cell.Date = DateTime.MinValue;
                cell.LastDate = DateTime.MinValue;
                cell.Text = string.Empty;
            }

            cell.IsEnabled = exists;

            var outside = !months && (year < decade || year > decade + 9);

            cell.States = exists ? StatesFor(cell, i % 3, 3, outside) : DateRangeCellStates.None;
            AutomationProperties.SetName(cell, exists ? Describe(cell, months ? cell.Date.ToString("Y", culture) : year.ToString(culture)) : string.Empty);
        }
    }

    private DateRangeCellStates StatesFor(DateRangeCalendarCell cell, int column, int columns, bool outside)
    {
        var cellStart = cell.Date;
        var cellEnd = cell.LastDate;
        var states = DateRangeCellStates.None;

        if (cell.Holds(Today))
        {
            states |= DateRangeCellStates.Today;
        }

        if (outside)
        {
            states |= DateRangeCellStates.OutsideMonth;
        }

        // A cell that ends before DataStart or starts after DataEnd has no data.
        if (cellEnd < DataStart || cellStart > DataEnd)
        {
            states |= DateRangeCellStates.OutsideData;
        }

        if (column == 0)
        {
            states |= DateRangeCellStates.RowStart;
        }

        if (column == columns - 1)
        {
            states |= DateRangeCellStates.RowEnd;
        }

        // While a range is being picked, the anchor and preview draw the band; otherwise the
        // committed selection does. With an anchor on 03-05 and the preview on 03-08, 03-05 gets
        // Cap and PreviewRight, 03-06 gets both sides, and 03-08 gets PreviewCap and PreviewLeft.
        if (anchor is { } start)
        {
            var end = preview ?? start;
            var rangeStart = Min(start, end);
            var rangeEnd = Max(start, end);

            if (cell.Holds(start))
            {
                states |= DateRangeCellStates.Cap;
            }
            else if (cell.Holds(end))
            {
                states |= DateRangeCellStates.PreviewCap;
            }

            // The Left and Right flags mark a band that continues into the neighbouring cell;
            // period cells compare against their full Date to LastDate span.
            if (rangeStart < cellStart && rangeEnd >= cellStart)
            {
                states |= DateRangeCellStates.PreviewLeft;
            }

            if (rangeEnd > cellEnd && rangeStart <= cellEnd)
            {
                states |= DateRangeCellStates.PreviewRight;
            }
        }
        else if (SelectionStart is not null || SelectionEnd is not null)
        {
            // A missing endpoint makes the band open on that side, so a selection with only a
            // start bands every later cell.
            var s = SelectionStart ?? DateTime.MinValue;
            var e = SelectionEnd ?? DateTime.MaxValue;

            if (SelectionStart is { } startCap && cell.Holds(startCap) || SelectionEnd is { } endCap && cell.Holds(endCap))
            {
                states |= DateRangeCellStates.Cap;
            }

            if (s < cellStart && e >= cellStart)
            {
                states |= DateRangeCellStates.BandLeft;
            }

            if (e > cellEnd && s <= cellEnd)
            {
                states |= DateRangeCellStates.BandRight;
            }
        }

        return states;
    }

    private static string Describe(DateRangeCalendarCell cell, string name)
    {
        // Builds a name such as "<date>, today, in range, no data"; an endpoint is reported as
        // selected rather than in range.
        var states = cell.States;
        var words = new List<string> { name };

        if (states.HasFlag(DateRangeCellStates.Today))
        {
            words.Add("today");
        }

        if (states.HasFlag(DateRangeCellStates.Cap) || states.HasFlag(DateRangeCellStates.PreviewCap))
        {
            words.Add("selected");
        }
        else if (states.HasFlag(DateRangeCellStates.BandLeft) || states.HasFlag(DateRangeCellStates.BandRight) || states.HasFlag(DateRangeCellStates.PreviewLeft) || states.HasFlag(DateRangeCellStates.PreviewRight))
        {
            words.Add("in range");
        }

        if (states.HasFlag(DateRangeCellStates.OutsideData))
        {
            words.Add("no data");
        }

        return string.Join(", ", words);
    }

    /// <summary>
    /// The years page is clipped to the bounds: the 2200 decade runs only from 2200-01-01 to
    /// 2200-12-31.
    /// </summary>
    private (DateTime First, DateTime Last) PageBounds(DateTime display) => view switch
    {
        DateRangeCalendarView.Days => (display, display.AddMonths(1).AddDays(-1)),
        DateRangeCalendarView.Months => (new DateTime(display.Year, 1, 1), new DateTime(display.Year, 12, 31)),
        _ => (new DateTime(Math.Max(MinimumDate.Year, DecadeStart(display.Year)), 1, 1),
              new DateTime(Math.Min(MaximumDate.Year, DecadeStart(display.Year) + 9), 12, 31))
    };

    /// <summary>
    /// 2024 gives 2020.
    /// </summary>
    private static int DecadeStart(int year) => year - year % 10;

    private static DateTime FirstOfMonth(DateTime date) => new(date.Year, date.Month, 1);

    /// <summary>
    /// Also drops the time of day from in-range values.
    /// </summary>
    private static DateTime Clamp(DateTime date) => date < MinimumDate ? MinimumDate : date > MaximumDate ? MaximumDate : date.Date;

    private static DateTime SafeAddMonths(DateTime date, int months)
    {
        // Works on a month count so that year carries need no special case. For 2024-01-31 plus 1:
        // 24288 + 0 + 1 = 24289, which gives year 2024, month 2. The day is then capped at 29,
        // giving 2024-02-29. The count is clamped to the 1900-01 to 2200-12 span, and the result
        // has no time of day.
        var ordinal = date.Year * PeriodCellCount + date.Month - 1 + months;
        var minimum = MinimumDate.Year * PeriodCellCount + MinimumDate.Month - 1;
        var maximum = MaximumDate.Year * PeriodCellCount + MaximumDate.Month - 1;
        ordinal = Math.Clamp(ordinal, minimum, maximum);

        var year = ordinal / PeriodCellCount;
        var month = ordinal % PeriodCellCount + 1;

        return new DateTime(year, month, Math.Min(date.Day, DateTime.DaysInMonth(year, month)));
    }

    private static DateTime Min(DateTime a, DateTime b) => a <= b ? a : b;

    private static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;
}
