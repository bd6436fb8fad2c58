/*
 * Connects a CalendarPageViewModel to the view's scrolling, agenda selection, focus and keyboard
 * shortcuts. Attach subscribes to the view model's change events. Those handlers queue one-shot
 * scroll requests in _pendingTimeOffset and _pendingAgendaAnchor, which run only once the target
 * control is visible and has a usable size; property-change and layout notifications retry them
 * until then. Agenda selection is mirrored in both directions, and _syncingAgenda stops each
 * side's update from echoing back. Clicks read the modifiers recorded at pointer press or key down
 * to choose between toggle, extend and plain selection.
 */
using Avalonia.Input.Platform;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Views;

public sealed partial class CalendarView : UserControl
{
    /// <summary>
    /// SlotHeight and CellChrome size a month cell's preview rows. Each preview row is budgeted
    /// SlotHeight, after CellChrome is taken off the cell height.
    /// </summary>
    private const double SlotHeight = 18;
    private const double CellChrome = 25;
    /// <summary>
    /// Minimum day-column width at which month cells show time tags.
    /// </summary>
    private const double TimedCellWidth = 170;
    /// <summary>
    /// Pixels per hour in the time grid, used to turn a minute count into a vertical scroll offset.
    /// </summary>
    private const double HourHeight = 48;
    private CalendarPageViewModel? _page;
    /// <summary>
    /// Null means no time-grid scroll is waiting. RequestTimeOffset sets it and ApplyTimeOffset
    /// consumes it once.
    /// </summary>
    private double? _pendingTimeOffset;
    private bool _pendingAgendaAnchor;
    /// <summary>
    /// Modifiers captured at pointer press or key down. OnCalendarClick reads them because the
    /// click event carries none.
    /// </summary>
    private KeyModifiers _pressModifiers;
    /// <summary>
    /// Re-entrancy guard while selection is copied between the view model and the agenda list.
    /// </summary>
    private bool _syncingAgenda;
    /// <summary>
    /// The button that last opened the inspector from outside it, where focus returns when the
    /// inspector closes.
    /// </summary>
    private Button? _inspectorOpener;

    public CalendarView()
    {
        InitializeComponent();
        // Tunnel routing lets shortcuts be seen before focused children act on the key.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // handledEventsToo is needed because buttons handle the press themselves, and the
        // modifiers would otherwise go unrecorded.
        AddHandler(PointerPressedEvent, (_, e) => _pressModifiers = e.KeyModifiers, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(Button.ClickEvent, OnCalendarClick, RoutingStrategies.Bubble);
        // Attach removes the previous view model's subscriptions before taking the new one, so a
        // replaced DataContext leaves no handlers on the old page.
        DataContextChanged += (_, _) => Attach(DataContext as CalendarPageViewModel);
        DataContextChanged += OnDataContextChanged;
        AttachedToVisualTree += OnAttachedToVisualTree;
        TimeScroll.PropertyChanged += (_, e) =>
        {
            // A change in extent, viewport or visibility may now make a pending offset applicable.
            if (e.Property == ScrollViewer.ExtentProperty || e.Property == ScrollViewer.ViewportProperty || e.Property == IsVisibleProperty)
                ApplyTimeOffset();
        };
        AgendaList.PropertyChanged += (_, e) =>
        {
            // Re-arming on becoming visible makes a return to the agenda scroll to the anchor
            // again.
            if (e.Property == IsVisibleProperty && AgendaList.IsVisible)
            {
                _pendingAgendaAnchor = true;
                ApplyAgendaAnchor();
            }
        };
        // LayoutUpdated fires often, but ApplyAgendaAnchor returns at once unless a request is
        // pending.
        AgendaList.LayoutUpdated += (_, _) => ApplyAgendaAnchor();
    }

    private void Attach(CalendarPageViewModel? page)
    {
        if (_page is not null)
        {
            _page.PropertyChanged -= OnPageChanged;
            _page.SelectionChanged -= OnPageSelectionChanged;
        }
        _page = page;
        if (page is not null)
        {
            page.PropertyChanged += OnPageChanged;
            page.SelectionChanged += OnPageSelectionChanged;
            // A new page gets an initial time-grid scroll, an agenda anchor request and a copy of
            // its current selection.
            RequestTimeOffset(page.TimeGrid);
            _pendingAgendaAnchor = true;
            OnPageSelectionChanged(page, EventArgs.Empty);
        }
    }

    // Mirror the view-model selection into the agenda's own selection model.
    private void OnPageSelectionChanged(object? sender, EventArgs e)
    {
        // Returns during a sync so a change that started in OnAgendaSelectionChanged is not
        // written back.
        if (_page is not { } page || _syncingAgenda || AgendaList.Selection is not { } model) return;
        _syncingAgenda = true;
        try
        {
            // The batch update reports the clear and the reselection as one change instead of one
            // per row.
            model.BeginBatchUpdate();
            try
            {
                model.Clear();
                // Selection is by index, so positions match AgendaRows. Rows that are not
                // CalendarEventViewModel are skipped.
                for (var i = 0; i < page.AgendaRows.Count; i++)
                    if (page.AgendaRows[i] is CalendarEventViewModel row && page.IsSelected(row))
                        model.Select(i);
            }
            finally
            {
                model.EndBatchUpdate();
            }
        }
        finally
        {
            _syncingAgenda = false;
        }
    }

    private void RequestTimeOffset(CalendarTimeGridViewModel? grid)
    {
        if (grid is null) return;
        // Example: FirstMinutes 480 gives 8 × 48 − 10 = 374, leaving a small margin above the
        // first event. FirstMinutes 5 gives about −6, which clamps to 0.
        _pendingTimeOffset = Math.Max(0, grid.FirstMinutes / 60.0 * HourHeight - 10);
        ApplyTimeOffset();
    }

    private void ApplyTimeOffset()
    {
        // The request stays pending until the scroller is visible and longer than its viewport. It
        // is cleared only after both checks pass, so it survives until layout allows it.
        if (_pendingTimeOffset is not { } offset || !TimeScroll.IsEffectivelyVisible) return;
        if (TimeScroll.Extent.Height <= TimeScroll.Viewport.Height) return;
        _pendingTimeOffset = null;
        // Clamped to the largest valid offset. Example: extent 1152, viewport 600, offset 700
        // gives 552.
        TimeScroll.Offset = new Avalonia.Vector(0, Math.Min(offset, TimeScroll.Extent.Height - TimeScroll.Viewport.Height));
    }

    // The agenda viewport needs its real height before the anchored row is
    // guaranteed in view; the layout pass supplies that height and the still
    // pending request performs the one-shot scroll. User scroll is untouched.
    private void ApplyAgendaAnchor()
    {
        // Outside agenda mode or before the list has height, the flag stays set, so a later layout
        // or visibility change still performs the scroll.
        if (!_pendingAgendaAnchor || _page is not { IsAgenda: true } page
            || !AgendaList.IsEffectivelyVisible || AgendaList.Bounds.Height <= 0) return;
        _pendingAgendaAnchor = false;
        ScrollAgendaToAnchor(page);
    }

    private void OnPageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_page is not { } page) return;
        switch (e.PropertyName)
        {
            case nameof(CalendarPageViewModel.TimeGrid):
                RequestTimeOffset(page.TimeGrid);
                break;
            // Anchor or mode changes re-arm the scroll only in agenda mode.
            case nameof(CalendarPageViewModel.AgendaAnchorIndex) or nameof(CalendarPageViewModel.Mode):
                if (page.IsAgenda)
                {
                    _pendingAgendaAnchor = true;
                    ApplyAgendaAnchor();
                }
                break;
            case nameof(CalendarPageViewModel.SelectedEvent):
                // The row is matched by reference, not by equality.
                if (page.IsAgenda && page.SelectedEvent is { } selected
                    && page.AgendaRows.OfType<CalendarEventViewModel>().FirstOrDefault(row => ReferenceEquals(row, selected)) is { } match)
                    AgendaList.ScrollIntoView(match);
                break;
        }
    }

    private void ScrollAgendaToAnchor(CalendarPageViewModel page)
    {
        var anchor = page.AgendaAnchorIndex;
        // An index of −1 or past the end means no anchor, and nothing scrolls.
        if (anchor < 0 || anchor >= page.AgendaRows.Count) return;
        // Defer past this layout pass: the viewport bounds are not settled yet
        // and the first attempt cannot see them.
        Dispatcher.UIThread.Post(() =>
        {
            // Jumping to the last row first means the list comes back up to the anchor, so with
            // minimal scrolling the anchor lands at the top edge.
            AgendaList.ScrollIntoView(page.AgendaRows.Count - 1);
            AgendaList.ScrollIntoView(anchor);
        }, DispatcherPriority.Loaded);
    }

    private void OnCalendarClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not CalendarPageViewModel page || e.Source is not Button button) return;
        // Reset after reading, so a stale modifier from an earlier press cannot affect a later
        // keyboard-triggered click.
        var modifiers = _pressModifiers;
        _pressModifiers = KeyModifiers.None;
        if (ReferenceEquals(button.Command, page.SelectEventCommand)
            && button.CommandParameter is CalendarEventViewModel evt
            && (modifiers.HasFlag(KeyModifiers.Control) || modifiers.HasFlag(KeyModifiers.Shift)))
        {
            // When both Shift and Control are held, Shift wins and extends the selection.
            if (modifiers.HasFlag(KeyModifiers.Shift)) page.ExtendSelection(evt);
            else page.ToggleSelection(evt);
            e.Handled = true;
            return;
        }
        if (ReferenceEquals(button.Command, page.SelectDayCommand)
            || ReferenceEquals(button.Command, page.SelectEventCommand)
            || ReferenceEquals(button.Command, page.ShowDayEventsCommand))
        {
            // Buttons inside the inspector are not recorded, so closing it returns focus to the
            // calendar rather than to a button that is going away.
            if (!button.GetVisualAncestors().Contains(DayInspector))
                _inspectorOpener = button;
            // Posted so the command has already run and HasInspector reflects it before focus
            // moves.
            Dispatcher.UIThread.Post(() =>
            {
                if (page.HasInspector) CloseDetails.Focus();
            });
        }
        else if (ReferenceEquals(button.Command, page.CloseInspectorCommand))
            Dispatcher.UIThread.Post(RestoreCalendarFocus);
    }

    private void RestoreCalendarFocus()
    {
        // The opener may have been hidden by a view change, in which case the view itself takes
        // focus.
        if (_inspectorOpener is { IsEffectivelyVisible: true } opener)
        {
            opener.Focus();
            return;
        }
        Focus();
    }

    private void OnAgendaSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not CalendarPageViewModel page || sender is not ListBox list) return;
        // Ignored during a sync or an agenda refresh, so rebuilding rows does not overwrite the
        // view model's selection.
        if (_syncingAgenda || page.IsRefreshingAgenda) return;
        var selected = (list.SelectedItems?.OfType<CalendarEventViewModel>() ?? []).ToArray();
        // The primary item is the last one added by this change, if any.
        var primary = e.AddedItems.OfType<CalendarEventViewModel>().LastOrDefault();
        _syncingAgenda = true;
        try
        {
            page.SetSelection(selected);
        }
        finally
        {
            _syncingAgenda = false;
        }
        // Keep the inspected item when possible so the context pane does not
        // blink to a neighbor on every selection change.
        page.SelectedEvent = primary
            ?? (page.SelectedEvent is { } current && page.IsSelected(current) ? current : selected.LastOrDefault());
    }

    private void OnJumpDateChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not CalendarPageViewModel page || sender is not Calendar { SelectedDate: { } date }) return;
        // Acts only while the flyout is open, so date changes made outside the flyout do not move
        // the anchor.
        if (JumpToDate.Flyout?.IsOpen != true) return;
        page.AnchorDate = date.Date;
        JumpToDate.Flyout.Hide();
        JumpToDate.Focus();
    }

    /// Measures the actual grid cell from available space: only the rows that
    /// fit are budgeted.
    private void OnMonthGridSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is not CalendarPageViewModel page) return;
        if (e.NewSize.Height > 0)
        {
            // Six week rows share the height. Example: 600 gives a cell of 100, and (100 − 25) /
            // 18 = 4.16 floors to 4, clamped to 1–6.
            var cell = e.NewSize.Height / 6;
            page.MonthPreviewLimit = Math.Clamp((int)Math.Floor((cell - CellChrome) / SlotHeight), 1, 6);
            // Time tags only when a day column is wide enough.
            page.MonthShowsTimes = e.NewSize.Width / 7 >= TimedCellWidth;
        }
    }

    // Year columns 2/3/4/6, chosen from the width only.
    private void OnYearSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is not CalendarPageViewModel page) return;
        // A zero width keeps the last good column count.
        if (e.NewSize.Width > 0)
            page.YearColumns = e.NewSize.Width >= 1500 ? 6 : e.NewSize.Width >= 880 ? 4 : e.NewSize.Width >= 640 ? 3 : 2;
    }

    private void OnShowMapClick(object? sender, RoutedEventArgs e) => Launch(_page?.SelectedEvent?.MapUri);
    private void OnJoinCallClick(object? sender, RoutedEventArgs e) => Launch(_page?.SelectedEvent?.ConferenceUri);
    private void OnOpenLinkClick(object? sender, RoutedEventArgs e) => Launch(_page?.SelectedEvent?.LinkUri);
    /// <summary>
    /// The task is discarded, so the copy runs without the click waiting for it.
    /// </summary>
    private void OnCopyDetailsClick(object? sender, RoutedEventArgs e) => _ = CopyAsync(_page?.SelectedEvent?.DetailsText);

    private void Launch(Uri? uri)
    {
        // Only http and https URIs are launched. A null URI or any other scheme is ignored.
        if (uri is { Scheme: "http" or "https" })
            TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri);
    }

    private async Task CopyAsync(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            await clipboard.SetTextAsync(text);
            // The copied notice appears only after the clipboard write completes.
            _page?.ShowCopied();
        }
    }

    /// <summary>
    /// Top-row digits and numpad digits 1–5 map to the five modes. Any other key gives null.
    /// </summary>
    private static CalendarWorkspaceMode? ModeFor(Key key) => key switch
    {
        Key.D1 or Key.NumPad1 => CalendarWorkspaceMode.Day,
        Key.D2 or Key.NumPad2 => CalendarWorkspaceMode.Week,
        Key.D3 or Key.NumPad3 => CalendarWorkspaceMode.Month,
        Key.D4 or Key.NumPad4 => CalendarWorkspaceMode.Year,
        Key.D5 or Key.NumPad5 => CalendarWorkspaceMode.Agenda,
        _ => null
    };

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        _pressModifiers = e.KeyModifiers;
        // Shortcuts are skipped while typing or inside combo boxes, lists and calendars, so those
        // controls keep their own keys.
        if (DataContext is not CalendarPageViewModel page || e.Source is TextBox
            || (e.Source is Visual source && (source.FindAncestorOfType<ComboBox>(true) is not null
                || source.FindAncestorOfType<ListBox>(true) is not null
                || source.FindAncestorOfType<Calendar>(true) is not null))) return;
        var plain = e.KeyModifiers == KeyModifiers.None;
        // Requires exactly Control, so Ctrl+Shift+1 does not switch modes.
        if (e.KeyModifiers == KeyModifiers.Control && ModeFor(e.Key) is { } mode)
        {
            page.SwitchModeCommand.Execute(mode.ToString());
            e.Handled = true;
        }
        else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Timeline workspaces only: a List's own Ctrl+A would race the
            // day selection. Agenda rows select exactly like a list.
            if (page.IsAgenda) AgendaList.SelectAll();
            else page.SelectAllInPeriod();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && page.HasInspector)
        {
            page.CloseInspectorCommand.Execute(null);
            RestoreCalendarFocus();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && page.HasSelection)
        {
            page.ClearSelectionCommand.Execute(null);
            e.Handled = true;
        }
        else if (plain && e.Key == Key.T)
        {
            page.TodayCommand.Execute(null);
            e.Handled = true;
        }
        // Left/Right move a grid cell by one; Up/Down by a row (a full week).
        else if (plain && !page.IsAgenda && e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            // In day and week modes, row is 0, so Up and Down give a delta of 0, stay unhandled
            // and reach the scroller.
            var row = page.IsMonth || page.IsYear ? 7 : 0;
            var delta = e.Key switch
            {
                Key.Left => -1,
                Key.Right => 1,
                Key.Up => -row,
                _ => row
            };
            if (delta != 0)
            {
                page.MoveSelectionCommand.Execute(delta);
                e.Handled = true;
            }
        }
        else if (plain && e.Key == Key.Enter && !page.IsAgenda && !page.IsDay && page.SelectedDate is not null)
        {
            page.OpenSelectedDayCommand.Execute(null);
            e.Handled = true;
        }
    }
}
