/*
 * Loads a backup's calendar events and contacts birthdays once, then drives every calendar view
 * from them. LoadAsync fills _all and the source list. After that, each filter change runs through
 * QueueRefresh: CaptureFilter snapshots state on the UI thread, Compute filters and expands
 * occurrences on the thread pool, and ApplyFilter stores _visible, _matching and the agenda before
 * rebuilding the month, week, time-grid, year and day panels. AnchorDate and Mode choose the
 * period on screen, and changing either rebuilds the grids from _visible through Occurrences. One
 * selection dictionary, keyed by occurrence, is shared by all views and re-marked after every
 * rebuild. The export commands write the selection, a scope or each calendar to files.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Categories;
using Valdetec.Core.Library;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The Calendar page of an open backup: read-only browsing of the events stored in it, in
/// day, week, month, year and agenda views.
///
/// Repeating events are expanded into their occurrences across the period on screen, and
/// upcoming and past events are counted against the moment the backup was made.
/// </summary>
public sealed partial class CalendarPageViewModel : SessionPageViewModel, IDisposable
{
    /// <summary>
    /// The most occurrences the agenda expands.
    /// </summary>
    internal const int AgendaLimit = 50_000;

    /// <summary>
    /// Source key for the birthdays entry. KeyOf returns it for every birthday event, and it cannot
    /// collide with calendar keys, which always begin with "cal:" or "name:".
    /// </summary>
    const string BirthdaysKey = "birthdays";

    /// <summary>
    /// Either provider is null when the session has no such category. A missing calendar provider
    /// gives the unavailable page in LoadAsync, and a missing contacts provider makes
    /// LoadBirthdaysAsync return nothing.
    /// </summary>
    readonly ICalendarProvider? _provider;
    readonly IContactsProvider? _contacts;
    readonly SessionNavItemViewModel _navItem;
    readonly SessionServices? _services;
    /// <summary>
    /// Cancelled in Dispose. The load and every filter refresh run on this token or on tokens
    /// linked to it, so background work stops once the page goes away.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The backup's local day when that is earlier than today, otherwise today. It chooses the
    /// opening anchor, centres the agenda horizon, and sets the agenda row the view scrolls to.
    /// </summary>
    readonly DateTime _referenceDay;
    /// <summary>
    /// Null when the session descriptor records no date. Only compared for the agenda header marks
    /// and, through BackupMarker, for the grid marks.
    /// </summary>
    readonly DateTime? _backupDay;
    /// <summary>
    /// The selection, keyed by occurrence key with ordinal comparison, so one occurrence drawn in
    /// several views counts once. Values keep the view model that was added first for a key.
    /// </summary>
    readonly Dictionary<string, CalendarEventViewModel> _selected = new(StringComparer.Ordinal);
    /// <summary>
    /// Key of the row that a range extension in ExtendSelection starts from. It is set when a row
    /// is toggled on, or to the last key after SetSelection.
    /// </summary>
    string? _selectionAnchor;
    /// <summary>
    /// True only while OnSelectedEventChanged moves AnchorDate itself. This tells
    /// OnAnchorDateChanged not to close the inspector the selection just opened.
    /// </summary>
    bool _followingSelection;

    /// <summary>Cancels when a later keystroke supersedes an expansion already running.</summary>
    CancellationTokenSource? _filterCancellation;
    /// <summary>
    /// _all is stored events plus birthdays. _visible is the part that passes the source and search
    /// filters. _matching narrows _visible to events with an occurrence the date filter keeps. Each
    /// is replaced as a whole array rather than edited, which lets CaptureFilter hand _all to a
    /// worker thread.
    /// </summary>
    CalendarEvent[] _all = [];
    CalendarEvent[] _visible = [];
    CalendarEvent[] _matching = [];
    /// <summary>
    /// Holds the first calendar seen for each id. KeyOf uses it to choose between a "cal:" key and
    /// a "name:" key, so it must be filled before sources are built or filters are computed.
    /// </summary>
    Dictionary<long, CalendarInfo> _calendarsById = new();
    /// <summary>
    /// The one load task. EnsureLoadedAsync stores and reuses it, so concurrent callers await the
    /// same load.
    /// </summary>
    Task? _loading;
    /// <summary>
    /// The moment the backup was made, or null. ShowTimingAsync measures upcoming and past against
    /// it, and falls back to the current time when it is null.
    /// </summary>
    DateTimeOffset? _backupInstant;
    /// <summary>
    /// Defaults to Month, matching the Modes entry the constructor marks as selected.
    /// </summary>
    [ObservableProperty] public partial CalendarWorkspaceMode Mode { get; set; } = CalendarWorkspaceMode.Month;
    [ObservableProperty] public partial DateTime AnchorDate { get; set; }
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty] public partial CalendarEventViewModel? SelectedEvent { get; set; }
    /// <summary>
    /// Changing the selected day also refreshes HasInspector and SelectedDayTitle, and its change
    /// handler rebuilds DayEvents.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInspector), nameof(SelectedDayTitle))]
    public partial DateTime? SelectedDate { get; set; }
    /// <summary>
    /// The per-cell preview limit handed to every day builder, including the single day of the time
    /// grid. Changing it rebuilds the month grid.
    /// </summary>
    [ObservableProperty] public partial int MonthPreviewLimit { get; set; } = 2;
    [ObservableProperty] public partial int YearColumns { get; set; } = 4;
    [ObservableProperty] public partial CalendarTimeGridViewModel? TimeGrid { get; set; }
    /// <summary>
    /// The agenda row the view scrolls to, set by RebuildAgendaRows. It stays -1 until the first
    /// agenda build.
    /// </summary>
    [ObservableProperty] public partial int AgendaAnchorIndex { get; set; } = -1;
    [ObservableProperty] public partial string PeriodCountText { get; set; } = "0 events";
    [ObservableProperty] public partial bool IsEmpty { get; set; }
    [ObservableProperty] public partial bool IsAgendaEmpty { get; set; }
    [ObservableProperty] public partial string DayCountText { get; set; } = "0 events";
    /// <summary>
    /// While loading, ShowWorkspace is false, so the workspace stays hidden until the first
    /// ApplyFilter has run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowWorkspace))]
    public partial bool IsLoading { get; set; }
    /// <summary>
    /// A non-null message switches the page to its unavailable state and hides the workspace.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUnavailable), nameof(ShowWorkspace))]
    public partial string? Unavailable { get; set; }
    [ObservableProperty] public partial string CountText { get; set; } = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedCountText))]
    public partial int SelectedCount { get; set; }
    [ObservableProperty] public partial string MatchCountText { get; set; } = string.Empty;
    [ObservableProperty] public partial string SourcesText { get; set; } = "Calendars";
    [ObservableProperty] public partial bool MonthShowsTimes { get; set; } = true;
    [ObservableProperty] public partial string TimingText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string TimingTip { get; private set; } = string.Empty;

    /// <summary>
    /// Only reads the providers and the backup date from the session. Nothing is loaded here, so
    /// the views stay empty until EnsureLoadedAsync is awaited. services may be null; export then
    /// does nothing and toasts are skipped.
    /// </summary>
    public CalendarPageViewModel(BackupSession session, SessionNavItemViewModel navItem, SessionServices services)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(navItem);
        _provider = session.Categories.Find<ICalendarProvider>();
        _contacts = session.Categories.Find<IContactsProvider>();
        _navItem = navItem;
        _services = services;
        Paper = PdfPaperChoiceViewModel.For(services?.Settings);
        // One entry per view, in Ctrl+1 to Ctrl+5 order. SelectMode keeps exactly one entry's
        // IsSelected set after each choice.
        Modes =
        [
            new(CalendarWorkspaceMode.Day, "Day", "Ctrl+1"),
            new(CalendarWorkspaceMode.Week, "Week", "Ctrl+2"),
            new(CalendarWorkspaceMode.Month, "Month", "Ctrl+3") { IsSelected = true },
            new(CalendarWorkspaceMode.Year, "Year", "Ctrl+4"),
            new(CalendarWorkspaceMode.Agenda, "Agenda", "Ctrl+5"),
        ];
        // The date filter calls QueueRefresh on each change, so date filtering takes the same
        // background path as search and source toggles.
        DateFilter = new(QueueRefresh);
        _backupInstant = session.Descriptor.Date;
        _backupDay = session.Descriptor.Date?.LocalDateTime.Date;
        // A backup day earlier than today becomes the reference day. A day equal to or after
        // today, or a missing date, falls back to today, which also makes HasBackupDay false.
        _referenceDay = _backupDay is { } backupDay && backupDay < DateTime.Today ? backupDay : DateTime.Today;
        // Only a starting value: LoadAsync replaces it with the day ChooseAnchor picks once events
        // are read.
        AnchorDate = DateTime.Today;
    }

    public IReadOnlyList<CalendarModeViewModel> Modes { get; }
    public PdfPaperChoiceViewModel Paper { get; }
    public DateFilterViewModel DateFilter { get; }
    public ObservableCollection<CalendarSourceViewModel> Sources { get; } = [];
    public AvaloniaList<CalendarEventViewModel> AgendaEvents { get; } = [];
    public AvaloniaList<object> AgendaRows { get; } = [];
    public AvaloniaList<CalendarDayViewModel> MonthDays { get; } = [];
    public AvaloniaList<CalendarDayViewModel> WeekDays { get; } = [];
    public AvaloniaList<CalendarYearMonthViewModel> YearMonths { get; } = [];
    public ObservableCollection<CalendarEventViewModel> DayEvents { get; } = [];
    /// <summary>
    /// Abbreviated day names rotated so the first column is the culture's first day. With Monday
    /// first (value 1), offset 6 gives (1 + 6) % 7 = 0, so Sunday lands in the last column.
    /// </summary>
    public IReadOnlyList<string> WeekdayNames { get; } =
    [
        ..Enumerable.Range(0, 7).Select(offset =>
            CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(
                (DayOfWeek)(((int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + offset) % 7))),
    ];
    /// <summary>
    /// The shortest day names, in the same first-day order.
    /// </summary>
    public IReadOnlyList<string> WeekdayInitials { get; } =
    [
        ..Enumerable.Range(0, 7).Select(offset =>
            CultureInfo.CurrentCulture.DateTimeFormat.GetShortestDayName(
                (DayOfWeek)(((int)CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek + offset) % 7))),
    ];
    public string SelectedCountText => SizeFormat.Count(SelectedCount) + " selected";
    /// <summary>
    /// Explains the difference between the headline count, which counts stored events once, and the
    /// period count, which counts occurrences.
    /// </summary>
    public static string CountToolTip =>
        "Each event is counted once, however often it repeats. The count under the date counts every time an event happens in the day, week, month or year shown. " +
        "Birthdays come from Contacts and are not counted here.";
    public bool IsUnavailable => Unavailable is not null;
    public bool ShowWorkspace => !IsLoading && !IsUnavailable;
    public bool IsDay => Mode == CalendarWorkspaceMode.Day;
    public bool IsWeek => Mode == CalendarWorkspaceMode.Week;
    public bool IsMonth => Mode == CalendarWorkspaceMode.Month;
    public bool IsYear => Mode == CalendarWorkspaceMode.Year;
    public bool IsAgenda => Mode == CalendarWorkspaceMode.Agenda;
    /// <summary>Time grid mode: day or week, events laid out by hour.</summary>
    public bool IsTimeGrid => IsDay || IsWeek;
    public bool HasSelection => SelectedCount > 0;
    public bool HasInspector => SelectedDate is not null || SelectedEvent is not null;
    public bool HasDayEvents => DayEvents.Count > 0;
    /// <summary>
    /// A search of only spaces counts as none, matching the trimmed term CaptureFilter sends to
    /// Compute.
    /// </summary>
    public bool HasSearch => SearchText.Trim().Length > 0;
    public string SelectedDayTitle => SelectedDate is { } day
        ? day.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture)
        : "Event details";
    /// <summary>
    /// True exactly when the backup's day is earlier than today, because _referenceDay equals today
    /// in every other case.
    /// </summary>
    public bool HasBackupDay => _referenceDay != DateTime.Today;

    public static string ReadOnlyNotice =>
        "Valdetec reads a temporary copy of this data and deletes it when you close the backup. Your backup is never changed.";

    public static string EachCalendarLabel => "A file for each calendar shown (.ics)…";

    /// <summary>
    /// Agenda has no fixed period, so its title is the date filter's summary. Every other mode
    /// formats its period from AnchorDate.
    /// </summary>
    public string PeriodTitle => Mode switch
    {
        CalendarWorkspaceMode.Day => AnchorDate.ToString("dddd, MMMM d, yyyy", CultureInfo.CurrentCulture),
        CalendarWorkspaceMode.Week => WeekTitle(),
        CalendarWorkspaceMode.Month => AnchorDate.ToString("MMMM yyyy", CultureInfo.CurrentCulture),
        CalendarWorkspaceMode.Year => AnchorDate.Year.ToString(CultureInfo.CurrentCulture),
        _ => DateFilter.Summary,
    };

    /// <summary>
    /// The first call starts LoadAsync on the lifetime token. Later calls return that same task, so
    /// the store is read once per page.
    /// </summary>
    public Task EnsureLoadedAsync() => _loading ??= LoadAsync(_lifetime.Token);

    /// <summary>
    /// Opens the Calendar page on one event: brings its day into view and opens its details.
    /// </summary>
    internal async Task RevealAsync(CalendarEvent item)
    {
        ArgumentNullException.ThrowIfNull(item);
        await EnsureLoadedAsync();
        SelectEventCommand.Execute(new CalendarEventViewModel(item));
    }

    /// <summary>
    /// Raised whenever the selection changes.
    /// </summary>
    public event EventHandler? SelectionChanged;

    /// <summary>
    /// A live view over the dictionary's values, so it reflects later selection changes.
    /// </summary>
    public IReadOnlyCollection<CalendarEventViewModel> SelectedEvents => _selected.Values;

    /// <summary>
    /// Compares by key, so a different view model instance of the same occurrence also counts as
    /// selected.
    /// </summary>
    public bool IsSelected(CalendarEventViewModel? item) => item is not null && _selected.ContainsKey(item.Key);

    /// <summary>
    /// Replaces the selection wholesale.
    /// </summary>
    public void SetSelection(IEnumerable<CalendarEventViewModel> selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        _selected.Clear();
        foreach (var item in selected)
        {
            _selected.TryAdd(item.Key, item);
        }
        _selectionAnchor = _selected.Keys.LastOrDefault();
        SelectionUpdated();
    }

    /// <summary>
    /// Remove both tests for the key and drops it. If the key was absent, the item is added,
    /// becomes the range anchor and opens in the inspector. If the removed item was the open one,
    /// the inspector moves to another selected item, or closes when none is left.
    /// </summary>
    public void ToggleSelection(CalendarEventViewModel item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (!_selected.Remove(item.Key))
        {
            _selected.Add(item.Key, item);
            _selectionAnchor = item.Key;
            SelectedEvent = item;
        }
        else if (SelectedEvent?.Key == item.Key)
        {
            SelectedEvent = _selected.Values.LastOrDefault();
        }
        SelectionUpdated();
    }

    /// <summary>
    /// Extends the selection to every agenda row between here and the last row chosen.
    /// </summary>
    public void ExtendSelection(CalendarEventViewModel item)
    {
        // Positions come from AgendaEvents, so a range only forms between agenda rows. If either
        // end is missing there, the call falls back to a plain toggle. With the anchor at row 5
        // and the click at row 2, Skip(2).Take(4) adds rows 2 to 5. Earlier selections stay and
        // the anchor does not move.
        ArgumentNullException.ThrowIfNull(item);
        var index = IndexInAgenda(item);
        var anchor = _selectionAnchor is null ? -1 : IndexInAgenda(_selectionAnchor);
        if (anchor < 0 || index < 0)
        {
            ToggleSelection(item);
            return;
        }
        foreach (var row in AgendaEvents.Skip(Math.Min(anchor, index)).Take(Math.Abs(index - anchor) + 1))
        {
            _selected.TryAdd(row.Key, row);
        }
        SelectedEvent = item;
        SelectionUpdated();
    }

    /// <summary>
    /// Marks every occurrence shown for the period.
    /// </summary>
    public void SelectAllInPeriod()
    {
        // Uses the current mode's PeriodRange. In Agenda mode that is the anchor's month, since
        // PeriodRange sends Agenda to its month branch. Already-selected occurrences stay
        // selected.
        var (from, to) = PeriodRange();
        foreach (var item in Occurrences(from, to))
        {
            _selected.TryAdd(item.Key, item);
        }
        SelectionUpdated();
    }

    /// <summary>
    /// Goes through SetSelection, so the range anchor is cleared as well. The open event is left as
    /// it is.
    /// </summary>
    [RelayCommand]
    void ClearSelection() => SetSelection([]);

    int IndexInAgenda(CalendarEventViewModel item) => IndexInAgenda(item.Key);

    /// <summary>
    /// A linear scan by key over the agenda, returning -1 when the key is not among its rows.
    /// </summary>
    int IndexInAgenda(string key)
    {
        for (var index = 0; index < AgendaEvents.Count; index++)
        {
            if (AgendaEvents[index].Key == key)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// The one place every selection change ends. It updates the count, re-marks every drawn view
    /// model, re-evaluates export availability, and then raises SelectionChanged.
    /// </summary>
    void SelectionUpdated()
    {
        SelectedCount = _selected.Count;
        OnPropertyChanged(nameof(HasSelection));
        RefreshSelectionMarks();
        ExportCommand.NotifyCanExecuteChanged();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Each view holds its own view model instances, so every collection is re-marked separately.
    /// TimeGrid is null until a day or week view has been built.
    /// </summary>
    void RefreshSelectionMarks()
    {
        Mark(MonthDays.Concat(WeekDays).SelectMany(day => day.Events));
        Mark(TimeGrid?.Days.SelectMany(day => day.Events) ?? []);
        Mark(TimeGrid?.Timed.Select(item => item.Event) ?? []);
        Mark(TimeGrid?.Spans.OfType<CalendarSpanItemViewModel>().Select(item => item.Event) ?? []);
        Mark(DayEvents);
        Mark(AgendaEvents);
    }

    /// <summary>
    /// Does nothing when the page was created without services.
    /// </summary>
    internal void ShowCopied() => _services?.ShowToast("Event details copied.", true);

    /// <summary>
    /// The day layout, as a pure function a test can call.
    /// </summary>
    internal static CalendarDayViewModel[] BuildDays(
        DateTime first, int count, IReadOnlyList<CalendarEventViewModel> ordered,
        Func<DateTime, bool> inCurrentMonth, int previewLimit, DateTime? selected) =>
        CalendarLayout.BuildDays(first, count, ordered, inCurrentMonth, previewLimit, selected, null);

    /// <summary>
    /// SelectedEvent is set before the selection is replaced, so its change handler has already
    /// moved the anchor and the day panel when SelectionUpdated re-marks the views.
    /// </summary>
    [RelayCommand]
    void SelectEvent(CalendarEventViewModel? item)
    {
        if (item is null)
        {
            return;
        }
        SelectedEvent = item;
        // Opening one occurrence selects that occurrence alone.
        SetSelection([item]);
    }

    /// <summary>
    /// The event is cleared first so the inspector shows the day's list. Setting SelectedDate then
    /// rebuilds DayEvents through its change handler.
    /// </summary>
    [RelayCommand]
    void SelectDay(CalendarDayViewModel? day)
    {
        if (day is null)
        {
            return;
        }
        SelectedEvent = null;
        SelectedDate = day.Date;
    }

    /// <summary>
    /// Clearing both makes HasInspector false. Clearing SelectedDate also empties DayEvents and
    /// un-highlights every cell.
    /// </summary>
    [RelayCommand]
    void CloseInspector()
    {
        SelectedEvent = null;
        SelectedDate = null;
    }

    /// <summary>
    /// Shows the selected day's events in the inspector instead of one event's details.
    /// </summary>
    [RelayCommand]
    void ShowDayEvents() => SelectedEvent = null;

    /// <summary>
    /// Ignores a null option. The selected day is read before Mode changes, and InPeriod is
    /// evaluated afterwards, against the new mode's period. For example, going from Month to Week
    /// moves the anchor only when the selected day is outside the anchor's week.
    /// </summary>
    [RelayCommand]
    void SelectMode(CalendarModeViewModel? option)
    {
        if (option is null)
        {
            return;
        }
        foreach (var choice in Modes)
        {
            choice.IsSelected = ReferenceEquals(choice, option);
        }
        var selected = SelectedDate;
        Mode = option.Mode;
        // Keep the selected day in view: Day always opens on it, the other views move only
        // when it falls outside their period.
        if (selected is { } day && option.Mode != CalendarWorkspaceMode.Agenda
            && (option.Mode == CalendarWorkspaceMode.Day || !InPeriod(day)))
        {
            AnchorDate = day;
        }
    }

    // Every view can be asked for by name.
    [RelayCommand]
    void SwitchMode(string? name)
    {
        if (Enum.TryParse<CalendarWorkspaceMode>(name, true, out var mode))
        {
            SelectMode(Modes.First(option => option.Mode == mode));
        }
    }

    /// <summary>
    /// Previous and Next move by one period of the current mode through Step.
    /// </summary>
    [RelayCommand]
    void Previous() => AnchorDate = Step(-1);

    [RelayCommand]
    void Next() => AnchorDate = Step(1);

    [RelayCommand]
    void Today() => AnchorDate = DateTime.Today;

    /// <summary>
    /// Jumps to the reference day, which is today whenever the backup is not from an earlier day.
    /// </summary>
    [RelayCommand]
    void BackupDay() => AnchorDate = _referenceDay;

    /// <summary>
    /// Moves the inspected day by keyboard, pulling the period along only when the day
    /// would otherwise sit off-screen (never in the agenda); within the view it stays put
    /// and merely shifts which day is highlighted.
    /// </summary>
    [RelayCommand]
    void MoveDay(string? delta)
    {
        if (SelectedDate is not { } day
            || !int.TryParse(delta, NumberStyles.Integer, CultureInfo.InvariantCulture, out var days))
        {
            return;
        }
        var moved = day.AddDays(days);
        SelectedEvent = null;
        if (!IsAgenda && !InView(moved))
        {
            AnchorDate = moved;
        }
        SelectedDate = moved;
    }

    [RelayCommand]
    void MoveSelection(int days)
    {
        if (IsDay)
        {
            AnchorDate = AnchorDate.AddDays(days);
            return;
        }
        var day = SelectedDate ?? FocusDay();
        var moved = day.AddDays(days);
        if (!InPeriod(moved))
        {
            AnchorDate = moved;
        }
        SelectedEvent = null;
        SelectedDate = moved;
    }

    [RelayCommand]
    void OpenDay(DateTime? date)
    {
        if (date is not { } day)
        {
            return;
        }
        SwitchMode("Day");
        AnchorDate = day.Date;
    }

    [RelayCommand]
    void OpenMonth(DateTime? month)
    {
        if (month is not { } day)
        {
            return;
        }
        SwitchMode("Month");
        AnchorDate = day.Date;
    }

    [RelayCommand]
    void OpenSelectedDay()
    {
        if (SelectedDate is { } day)
        {
            OpenDay(day);
        }
    }

    /// <summary>
    /// Both directions go through RevealMatch, which walks AgendaEvents, so matches follow the
    /// current filters and the agenda horizon.
    /// </summary>
    [RelayCommand]
    void NextMatch() => RevealMatch(true);

    [RelayCommand]
    void PreviousMatch() => RevealMatch(false);

    /// <summary>
    /// Both buttons go through IncludeAll, which refreshes once for the whole batch.
    /// </summary>
    [RelayCommand]
    void ShowAllCalendars() => IncludeAll(true);

    [RelayCommand]
    void HideAllCalendars() => IncludeAll(false);

    /// <summary>
    /// Saves one scope of events as a single file in the chosen format: the selection, the
    /// open event, what the filters show, or every stored event.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    async Task Export(string? request)
    {
        if (_services is null || string.IsNullOrWhiteSpace(request))
        {
            return;
        }
        var parts = request.Split(':', 2);
        if (parts.Length != 2)
        {
            return;
        }
        var events = EventsFor(parts[0]);
        if (events.Count == 0)
        {
            _services.ShowToast("There are no calendar events in that scope to export.", false);
            return;
        }
        // A single dated event is named after its title, falling back to "Calendar event", and
        // after its day. Every other scope gets a stamped generic name.
        var suggested = parts[0] switch
        {
            "event" when events is [{ Start: { } start } one] =>
                SaveNames.Covering(string.IsNullOrWhiteSpace(one.Title) ? "Calendar event" : one.Title, EventDay(one, start), EventDay(one, start)),
            "event" => _services.Stamped("Calendar event"),
            "all" => _services.Stamped("Calendar"),
            "selected" => _services.Stamped("Selected calendar events"),
            _ => _services.Stamped("Filtered calendar events"),
        };
        // The format part decides the file extension and file type offered in the save dialog.
        var (extension, type) = CalendarExportService.FileType(parts[1]);
        var path = await _services.PickSaveFileAsync(new(
            events.Count == 1 ? "Save calendar event" : "Save calendar events", suggested, extension, type));
        if (path is null)
        {
            return;
        }
        // A null operation means the export could not start, and nothing is written. The operation
        // is disposed when the method returns.
        using var operation = _services.TryStartOperation("Exporting calendar", path);
        if (operation is null)
        {
            return;
        }
        try
        {
            // Writing goes through SaveAs with the operation's token. Only cancellation and IO,
            // access and invalid-operation errors are reported here; any other exception
            // propagates to the command.
            await SaveAs.WriteAsync(path, fresh => CalendarExportService.WriteAsync(
                fresh, parts[1], events, operation.CancellationToken, Paper.Size));
            operation.Complete($"Saved {SizeFormat.Count(events.Count, "event")}", null);
            _services.ShowToast($"Saved {SizeFormat.Count(events.Count, "event")} to {path}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Calendar export stopped", null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            operation.Fail(exception.Message, null);
            _services.ShowToast("The calendar could not be exported there.", false);
        }
    }

    /// <summary>
    /// The request text is not consulted. Availability is re-evaluated through SelectionUpdated,
    /// which both load paths and ApplyFilter call after _all changes.
    /// </summary>
    bool CanExport(string? request) => _services is not null && !IsUnavailable && _all.Length > 0;

    /// <summary>
    /// The events each export scope covers: the selected occurrences in order, the open
    /// event, what the filters show, or every stored event except birthdays.
    /// </summary>
    internal IReadOnlyList<CalendarEvent> EventsFor(string scope) => scope switch
    {
        "selected" => _selected.Values
            .OrderBy(item => item.LocalStart)
            .Select(item => item.ToStandaloneEvent()).ToArray(),
        "event" when SelectedEvent is { } single => [single.Item],
        "filtered" when DateFilter.Filter.Mode != TemporalFilterMode.None => AgendaEvents
            // Each occurrence the date filter kept, with the copies merged into it.
            .SelectMany(item => item.Copies.Prepend(item))
            .Select(item => item.ToStandaloneEvent()).ToArray(),
        // With no date filter, the stored events themselves rather than their occurrences.
        "filtered" => _visible.ToArray(),
        "all" => _all.Where(item => !item.IsBirthday).ToArray(),
        _ => [],
    };

    /// <summary>
    /// IsLoading covers the whole load, so the workspace appears only after the first filter result
    /// is applied. An unavailable or failed load still rebuilds the views and the selection, so
    /// they show empty rather than stale grids.
    /// </summary>
    async Task LoadAsync(CancellationToken cancellationToken)
    {
        IsLoading = true;
        try
        {
            // Anything short of stored entries gets the unavailable page rather than an
            // enumeration that may throw.
            if (_provider is null || (await _provider.ProbeAsync(cancellationToken)).Availability is not CategoryAvailability.Available)
            {
                Unavailable = "This backup has no calendar data.";
                _all = [];
                Sources.Clear();
                RebuildMonthDays();
                RebuildWeekDays();
                RebuildModeView();
                UpdatePeriodCount();
                SelectionUpdated();
                return;
            }
            // Events and calendars are read together, off the UI thread.
            var provider = _provider;
            // Both lists are read on the thread pool under the load token. The UI-bound fields are
            // assigned after the await, back on the caller's context.
            var (events, calendars) = await Task.Run(
                async () =>
                {
                    var listed = await provider.ListAsync(cancellationToken).ConfigureAwait(false);
                    var shown = await provider.ListCalendarsAsync(cancellationToken).ConfigureAwait(false);
                    return (listed, shown);
                },
                cancellationToken);
            // Grouping keeps the first calendar for a repeated id, so ToDictionary cannot throw on
            // duplicates.
            _calendarsById = calendars.GroupBy(calendar => calendar.Id).ToDictionary(group => group.Key, group => group.First());
            CalendarEvent[] stored = [.. events];
            // The calendar opens on the backup's day where it has events, otherwise on the
            // nearest dated event.
            AnchorDate = await Task.Run(() => ChooseAnchor(stored, _referenceDay), cancellationToken);
            var birthdays = await LoadBirthdaysAsync(calendars, cancellationToken);
            _all = [.. stored, .. birthdays];
            BuildSources(stored, birthdays, calendars);
            // The first Compute is awaited directly instead of going through QueueRefresh, so its
            // result is applied before IsLoading clears.
            ApplyFilter(await Task.Run(() => Compute(CaptureFilter(), cancellationToken), cancellationToken));
            // Not awaited: the timing line fills in later and cannot delay the workspace from
            // appearing.
            _ = ShowTimingAsync(stored, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates, so the load task ends cancelled and no unavailable message
            // is shown.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure empties the page and shows the exception's message, or a generic
            // line when the message is blank.
            Log.Warning(exception, "The Calendar page could not enumerate its store.");
            Unavailable = string.IsNullOrWhiteSpace(exception.Message)
                ? "Calendar data could not be read from this backup."
                : exception.Message;
            _all = [];
            Sources.Clear();
            RebuildMonthDays();
            RebuildWeekDays();
            RebuildModeView();
            UpdatePeriodCount();
            SelectionUpdated();
            // The failure path alone marks the rail row as unreadable, with the same message.
            _navItem.Apply(new CategoryPresence(CategoryAvailability.Damaged, Unavailable));
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Contacts birthdays as events for the Birthdays source, in the colour of the device's
    /// birthdays calendar where an event carries none of its own. Contacts is only read.
    /// </summary>
    async Task<IReadOnlyList<CalendarEvent>> LoadBirthdaysAsync(
        IReadOnlyList<CalendarInfo> calendars, CancellationToken cancellationToken)
    {
        if (_contacts is null)
        {
            return [];
        }
        var contactPresence = (await _contacts.ProbeAsync(cancellationToken)).Availability;
        // Only Contacts that hold entries are read.
        if (contactPresence is not CategoryAvailability.Available)
        {
            return [];
        }
        var contacts = await _contacts.ListAsync(cancellationToken);
        var color = calendars.FirstOrDefault(calendar => calendar.Kind == CalendarKind.Birthdays)?.Color;
        var presentation = BirthdayPresentation.From(contacts);
        return [.. presentation
            .Format(contact => contact.Birthday, CalendarEventFormatter.Inference.Birthday, () => color)
            .Select(birthday => birthday with { CalendarColor = birthday.CalendarColor ?? color })];
    }

    /// <summary>
    /// Counts stored events per key, then lists only calendars that have events. They are ordered
    /// by account rank, account name, display order and title. An account header is shown on the
    /// first entry and wherever the account name changes, compared without case.
    /// </summary>
    void BuildSources(IReadOnlyList<CalendarEvent> events, IReadOnlyList<CalendarEvent> birthdays, IReadOnlyList<CalendarInfo> calendars)
    {
        Sources.Clear();
        var counts = events.GroupBy(item => KeyOf(item))
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.Ordinal);
        string? previousAccount = null;
        var first = true;
        foreach (var calendar in calendars
            .Where(calendar => counts.ContainsKey(CalendarKey(calendar.Id)))
            .OrderBy(calendar => AccountOrder(calendar))
            .ThenBy(calendar => AccountName(calendar), StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(calendar => calendar.DisplayOrder)
            .ThenBy(calendar => calendar.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var account = AccountName(calendar);
            Sources.Add(new CalendarSourceViewModel(CalendarKey(calendar.Id), calendar.Title, QueueRefresh)
            {
                Account = account,
                ShowAccountHeader = first || !string.Equals(account, previousAccount, StringComparison.OrdinalIgnoreCase),
                Accent = CalendarPalette.For(calendar.Color, calendar.Title).Accent,
                Count = counts[CalendarKey(calendar.Id)],
            });
            previousAccount = account;
            first = false;
        }
        // Events whose calendar is not listed are grouped by the calendar name they carry.
        var hasCalendars = Sources.Count > 0;
        var firstOther = true;
        foreach (var group in events
            .Where(item => KeyOf(item).StartsWith("name:", StringComparison.Ordinal))
            .GroupBy(item => item.CalendarName, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            var sample = group.First();
            Sources.Add(new CalendarSourceViewModel("name:" + group.Key, group.Key, QueueRefresh)
            {
                Account = hasCalendars ? "Other" : null,
                ShowAccountHeader = hasCalendars && firstOther,
                Accent = CalendarPalette.For(sample.CalendarColor, group.Key).Accent,
                Count = group.Count(),
            });
            firstOther = false;
        }
        // The birthdays source is added last and only when birthdays were loaded. Its accent comes
        // from the first birthday's colour.
        if (birthdays.Count > 0)
        {
            Sources.Add(new CalendarSourceViewModel(BirthdaysKey, "Birthdays", QueueRefresh)
            {
                Account = "From Contacts",
                ShowAccountHeader = true,
                Accent = CalendarPalette.For(birthdays[0].CalendarColor, "Birthdays").Accent,
                Count = birthdays.Count,
            });
        }
    }

    /// <summary>
    /// Lower values sort first. A synced calendar named iCloud by account ranks 0, any other synced
    /// calendar 1, and kinds not listed come last with 7.
    /// </summary>
    static int AccountOrder(CalendarInfo calendar) => calendar.Kind switch
    {
        CalendarKind.Synced => string.Equals(calendar.Account, "iCloud", StringComparison.OrdinalIgnoreCase) ? 0 : 1,
        CalendarKind.Exchange => 2,
        CalendarKind.Local => 3,
        CalendarKind.Subscribed => 4,
        CalendarKind.Birthdays => 5,
        _ => 7,
    };

    /// <summary>
    /// Uses the account when it is non-empty, otherwise a label for the calendar's kind.
    /// </summary>
    static string AccountName(CalendarInfo calendar) => calendar.Account is { Length: > 0 } account
        ? account
        : calendar.Kind switch
        {
            CalendarKind.Local => "On My iPhone",
            CalendarKind.Subscribed => "Subscribed",
            _ => "Other",
        };

    /// <summary>
    /// For example, id 42 gives "cal:42". The invariant culture keeps the key the same under every
    /// locale.
    /// </summary>
    static string CalendarKey(long id) => "cal:" + id.ToString(CultureInfo.InvariantCulture);

    string KeyOf(CalendarEvent item) => KeyOf(item, _calendarsById);

    /// <summary>
    /// Birthdays are checked first. An id found among the listed calendars gives its "cal:" key.
    /// Anything else falls back to the carried name, and a null name gives just "name:", because
    /// string concatenation treats null as empty.
    /// </summary>
    static string KeyOf(CalendarEvent item, IReadOnlyDictionary<long, CalendarInfo> calendars)
    {
        if (item.IsBirthday)
        {
            return BirthdaysKey;
        }
        return item.CalendarId is { } id && calendars.ContainsKey(id)
            ? CalendarKey(id)
            : "name:" + item.CalendarName;
    }

    /// <summary>
    /// The day the calendar opens on: the reference day when its month has events, else the
    /// latest occurrence in the five years before, else the earliest in the five years after,
    /// else whatever the stored starts suggest.
    /// </summary>
    internal static DateTime ChooseAnchor(IReadOnlyList<CalendarEvent> events, DateTime reference)
    {
        var month = new DateTime(reference.Year, reference.Month, 1);
        var next = month.AddMonths(1);
        if (Occurrences(events, month, next).Count > 0)
        {
            return reference;
        }
        var earlier = Occurrences(events, month.AddYears(-5), month);
        if (earlier.Count > 0)
        {
            // FirstDay is taken as set for every occurrence these windows return.
            return earlier.Max(item => item.FirstDay!.Value);
        }
        var later = Occurrences(events, next, next.AddYears(5));
        if (later.Count > 0)
        {
            return later.Min(item => item.FirstDay!.Value);
        }
        return InitialAnchor([.. events.Select(item => new CalendarEventViewModel(item))], reference);
    }

    /// <summary>
    /// Today when an event starts in today's month; otherwise the day of the latest start
    /// before it, or failing that the earliest start after it.
    /// </summary>
    internal static DateTime InitialAnchor(IReadOnlyList<CalendarEventViewModel> events, DateTime today)
    {
        var month = new DateTime(today.Year, today.Month, 1);
        var next = month.AddMonths(1);
        DateTime? latestBefore = null;
        DateTime? earliestAfter = null;
        foreach (var item in events)
        {
            if (item.LocalStart is not { } start)
            {
                continue;
            }
            if (start >= month && start < next)
            {
                return today;
            }
            if (start < month)
            {
                latestBefore = latestBefore is { } before && before >= start ? before : start;
            }
            else
            {
                earliestAfter = earliestAfter is { } after && after <= start ? after : start;
            }
        }
        return (latestBefore ?? earliestAfter)?.Date ?? today;
    }

    /// <summary>
    /// Fills the counts of upcoming and past events, measured against the backup's own
    /// moment, or against now where the backup does not record one.
    /// </summary>
    async Task ShowTimingAsync(IReadOnlyList<CalendarEvent> events, CancellationToken cancellationToken)
    {
        var reference = _backupInstant ?? DateTimeOffset.Now;
        int upcoming, past;
        try
        {
            (upcoming, past) = await Task.Run(
                () => CountTiming(events, reference, cancellationToken),
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "The Calendar page could not count upcoming and past events.");
            TimingText = string.Empty;
            return;
        }
        if (upcoming + past == 0)
        {
            TimingText = string.Empty;
            return;
        }
        TimingText = $"{(_backupInstant is null ? "Now" : "When backed up")}: {upcoming:N0} upcoming, {past:N0} past";
        var basis = _backupInstant is { } instant
            ? "As of " + NoteDocuments.When(instant) + ", when the backup was made."
            : "As of now: the backup does not say when it was made.";
        TimingTip =
            $"{basis} Each event is counted once, however often it repeats. Upcoming: it happens, or happens again, at or after that moment. Past: every time it happens was before then. Birthdays are not counted.";
    }

    /// <summary>
    /// Counts each stored event once against a moment. Upcoming: a repeating event occurs
    /// again at or after it, or a single event ends (or starts) at or after it. Past: all of
    /// it was before. Birthdays and events without a start count in neither.
    /// </summary>
    internal static (int Upcoming, int Past) CountTiming(
        IReadOnlyList<CalendarEvent> events, DateTimeOffset reference, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(events);
        var upcoming = 0;
        var past = 0;
        // Far enough forward that finding the next occurrence is a real search.
        var horizon = reference.AddYears(200);
        foreach (var item in events)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item.IsBirthday || item.Start is not { } start)
            {
                continue;
            }
            var isUpcoming = item.Rule is not null
                ? CalendarOccurrences.Expand([item], reference, horizon, 1).Count > 0
                : (item.End is { } end && end > start ? end : start) >= reference;
            if (isUpcoming)
            {
                upcoming++;
            }
            else
            {
                past++;
            }
        }
        return (upcoming, past);
    }

    /// <summary>
    /// The calendars a whole-calendar export writes, each with its own events. A name that
    /// another calendar shown also has carries its account too.
    /// </summary>
    internal IReadOnlyList<(string Name, IReadOnlyList<CalendarEvent> Events)> CalendarsToSave()
    {
        var shown = Sources.Where(source => source.IsIncluded && source.Key != BirthdaysKey).ToArray();
        var grouped = _all.Where(item => !item.IsBirthday)
            .GroupBy(KeyOf, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
        var result = new List<(string, IReadOnlyList<CalendarEvent>)>(shown.Length);
        foreach (var source in shown)
        {
            if (!grouped.TryGetValue(source.Key, out var events) || events.Count == 0)
            {
                continue;
            }
            var duplicated = shown.Count(other => string.Equals(other.Name, source.Name, StringComparison.OrdinalIgnoreCase)) > 1;
            result.Add((duplicated && source.Account is { Length: > 0 } account ? source.Name + " (" + account + ")" : source.Name, events));
        }
        return result;
    }

    /// <summary>
    /// Writes the calendars shown as files of their own. One calendar saves as a single
    /// chosen file; several land in a chosen folder, one file named for each calendar.
    /// Calendars without events are skipped.
    /// </summary>
    [RelayCommand]
    async Task ExportEachCalendarAsync()
    {
        if (_services is null || IsUnavailable || _all.Length == 0)
        {
            return;
        }
        var calendars = CalendarsToSave();
        if (calendars.Count == 0)
        {
            _services.ShowToast("None of the calendars shown has events to save.", false);
            return;
        }
        var destination = calendars.Count == 1
            ? await _services.PickSaveFileAsync(new("Save calendar", _services.Stamped(calendars[0].Name), ".ics", "Calendar file"))
            : await _services.PickFolder();
        if (destination is null)
        {
            return;
        }
        using var operation = _services.TryStartOperation("Exporting calendars", destination);
        if (operation is null)
        {
            return;
        }
        var events = calendars.Sum(calendar => calendar.Events.Count);
        try
        {
            if (calendars.Count == 1)
            {
                await SaveAs.WriteAsync(destination, fresh => IcsWriter.WriteAsync(fresh, calendars[0].Events, operation.CancellationToken));
            }
            else
            {
                await Task.Run(() => WriteEachAsync(destination, calendars, operation.CancellationToken), operation.CancellationToken);
            }
            var named = calendars.Count == 1 ? SizeFormat.Count(events, "event") : SizeFormat.Count(calendars.Count, "calendar") + " (" + SizeFormat.Count(events, "event") + "), a file each,";
            // Trailing separators are trimmed so that a folder path ending in one still yields the
            // folder's name.
            operation.Complete($"Saved {named} to {Path.GetFileName(destination.TrimEnd(Path.DirectorySeparatorChar))}.", null);
            _services.ShowToast($"Saved {named} to {destination}.", true);
        }
        catch (OperationCanceledException)
        {
            operation.ReportCancelled("Calendar export stopped", null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            operation.Fail(exception.Message, null);
            _services.ShowToast("The calendars could not be exported there.", false);
        }
    }

    /// <summary>
    /// Folder mode: each calendar is written to a partial name and only then moved onto its
    /// real one, so a cancellation or a write fault between calendars leaves whole files and
    /// no scraps.
    /// </summary>
    static async Task WriteEachAsync(
        string folder, IReadOnlyList<(string Name, IReadOnlyList<CalendarEvent> Events)> calendars, CancellationToken cancellationToken)
    {
        var names = new Services.ExportAll.ExportNames();
        foreach (var (name, events) in calendars)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(folder, names.Claim(folder, name + ".ics"));
            var stage = path + ".valdetec-partial";
            try
            {
                await IcsWriter.WriteAsync(stage, events, cancellationToken);
                File.Move(stage, path, overwrite: false);
            }
            catch
            {
                Services.ExportAll.ExportFiles.TryDelete(stage);
                throw;
            }
        }
    }

    /// <summary>
    /// Notify is switched off around each source's change, and one QueueRefresh follows the loop.
    /// </summary>
    void IncludeAll(bool included)
    {
        foreach (var source in Sources)
        {
            source.Notify = false;
            source.IsIncluded = included;
            source.Notify = true;
        }
        QueueRefresh();
    }

    /// <summary>
    /// Every Is* flag and the title depend on Mode, so they are raised together. The mode-specific
    /// view and the period count are then rebuilt; the month and week grids do not depend on mode
    /// and are left alone.
    /// </summary>
    partial void OnModeChanged(CalendarWorkspaceMode value)
    {
        OnPropertyChanged(nameof(IsDay));
        OnPropertyChanged(nameof(IsWeek));
        OnPropertyChanged(nameof(IsMonth));
        OnPropertyChanged(nameof(IsYear));
        OnPropertyChanged(nameof(IsAgenda));
        OnPropertyChanged(nameof(IsTimeGrid));
        OnPropertyChanged(nameof(PeriodTitle));
        RebuildModeView();
        UpdatePeriodCount();
    }

    /// <summary>
    /// The grids are rebuilt in this order so that RebuildModeView's week layout reuses the
    /// WeekDays just built for the new anchor.
    /// </summary>
    partial void OnAnchorDateChanged(DateTime value)
    {
        // Moving to the day the inspector has open keeps it open; anywhere else is
        // somebody navigating, and a panel that survives that is a stale panel.
        if (!_followingSelection && SelectedDate is { } day && !InView(day))
        {
            CloseInspector();
        }
        RebuildMonthDays();
        RebuildWeekDays();
        RebuildModeView();
        UpdatePeriodCount();
        OnPropertyChanged(nameof(PeriodTitle));
    }

    /// <summary>
    /// Each keystroke queues a refresh, and any expansion still running for an earlier keystroke is
    /// cancelled.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        OnPropertyChanged(nameof(HasSearch));
        QueueRefresh();
    }

    /// <summary>
    /// The shown day is chosen from the occurrence's display day first, then the currently selected
    /// day if the event covers it, then its first day. The anchor moves only when that day is
    /// off-screen, and never in the agenda. Setting SelectedDate then rebuilds the day panel.
    /// </summary>
    partial void OnSelectedEventChanged(CalendarEventViewModel? value)
    {
        if (value is not null)
        {
            // The selected instant itself, not its first day: clicking February 14 on a
            // series which began in January has to keep the fourteenth selected.
            var day = value.DisplayDay
                ?? (SelectedDate is { } shown && value.Intersects(shown, shown.AddDays(1)) ? shown : value.FirstDay);
            if (day is { } resolved && !IsAgenda && !InView(resolved))
            {
                _followingSelection = true;
                try { AnchorDate = resolved; } finally { _followingSelection = false; }
            }
            // The day panel follows the event just picked.
            SelectedDate = day;
        }
        OnPropertyChanged(nameof(HasInspector));
    }

    /// <summary>
    /// Every change of day, including clearing it, rebuilds the day panel and the highlighted
    /// cells.
    /// </summary>
    partial void OnSelectedDateChanged(DateTime? value) => RebuildDayEvents();

    /// <summary>
    /// Only the month grid is rebuilt. The week and day builders pick up the new limit on their
    /// next rebuild.
    /// </summary>
    partial void OnMonthPreviewLimitChanged(int value) => RebuildMonthDays();

    /// <summary>
    /// The previous refresh is cancelled and disposed before the new one is created, so at most one
    /// is current. The continuation drops results that failed, were cancelled, or belong to a
    /// superseded refresh. It checks again on the UI thread, because a newer refresh may be queued
    /// between posting and running. Exceptions from Compute are dropped the same way.
    /// </summary>
    void QueueRefresh()
    {
        _filterCancellation?.Cancel();
        _filterCancellation?.Dispose();
        var refresh = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _filterCancellation = refresh;
        var token = refresh.Token;

        // Capture on the UI thread, expand on the thread pool, and apply on the UI thread
        // again, so nothing here ever writes a bindable from a worker thread.
        var input = CaptureFilter();
        _ = Task.Run(() => Compute(input, token), token).ContinueWith(task =>
        {
            if (task.Status != TaskStatus.RanToCompletion || token.IsCancellationRequested || !ReferenceEquals(_filterCancellation, refresh))
            {
                return;
            }
            Dispatcher.UIThread.Post(() =>
            {
                if (!token.IsCancellationRequested && ReferenceEquals(_filterCancellation, refresh))
                {
                    ApplyFilter(task.Result);
                }
            });
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Copies the included keys into a new set, so later toggles cannot change the set a worker is
    /// reading. With no sources at all, including before the first BuildSources, everything passes.
    /// </summary>
    FilterInput CaptureFilter()
    {
        var all = _all;
        var included = new HashSet<string>();
        foreach (var key in Sources.Where(source => source.IsIncluded).Select(source => source.Key))
        {
            included.Add(key);
        }
        return new(all, included, Sources.Count == 0, SearchText.Trim(), DateFilter.Filter, _referenceDay, _calendarsById);
    }

    /// <summary>Pure, so the thread pool can run it: touches no bindables, only its inputs.</summary>
    static FilterResult Compute(FilterInput input, CancellationToken token)
    {
        var visible = input.All.Where(item =>
        {
            token.ThrowIfCancellationRequested();
            return (input.IncludeEverything || input.Included.Contains(KeyOf(item, input.Calendars)))
                && (input.Term.Length == 0 || CalendarEventViewModel.SearchTextFor(item).Contains(input.Term, StringComparison.CurrentCultureIgnoreCase));
        }).ToArray();
        var (from, to) = AgendaHorizon(visible, input.Temporal, input.ReferenceDay);
        token.ThrowIfCancellationRequested();
        var agenda = CalendarLayout.MergeDuplicates(CalendarOccurrences.Expand(
                visible, Instant(from.AddDays(-2)), Instant(to.AddDays(2)), AgendaLimit)
            .Select(occurrence => new CalendarEventViewModel(occurrence))
            .Where(item => item.Intersects(from, to) && PassesDateFilter(item, input.Temporal))
            .OrderBy(item => item.LocalStart).ThenBy(item => item, CalendarLayout.DayOrder)).ToArray();
        var matching = visible;
        if (input.Temporal.Mode != TemporalFilterMode.None)
        {
            // With a date filter, an event counts as matching when it or any copy merged into an
            // agenda row survived. Without one, matching is simply everything visible.
            var dated = new HashSet<long>();
            foreach (var id in agenda.SelectMany(item => item.Copies.Prepend(item)).Select(item => item.Id))
            {
                dated.Add(id);
            }
            matching = visible.Where(item => dated.Contains(item.Id)).ToArray();
        }
        return new(visible, matching, agenda);
    }

    /// <summary>
    /// The span the agenda covers: a year on either side of the reference day, widened to
    /// every dated single event shown, and set by the date filter's bounds where it has them.
    /// </summary>
    static (DateTime From, DateTime To) AgendaHorizon(CalendarEvent[] visible, TemporalFilter temporal, DateTime reference)
    {
        var from = reference.AddYears(-1);
        var to = reference.AddYears(1);
        foreach (var item in visible)
        {
            if (item.Rule is null && !item.IsBirthday && item.Start is { } start)
            {
                var day = start.UtcDateTime.Date;
                from = day < from ? day : from;
                var end = item.End is { } e && e > start ? e : start;
                var last = end.UtcDateTime.Date;
                to = last > to ? last : to;
            }
        }
        if (temporal.Mode != TemporalFilterMode.None)
        {
            from = temporal.Range.StartInclusive is { } lowerBound ? lowerBound.LocalDateTime.Date.AddDays(-1) : from;
            to = temporal.Range.EndExclusive is { } upperBound ? upperBound.LocalDateTime.Date.AddDays(1) : to;
        }
        return (from, to.AddDays(1));
    }

    sealed record FilterInput(CalendarEvent[] All, HashSet<string> Included, bool IncludeEverything,
        string Term, TemporalFilter Temporal, DateTime ReferenceDay, IReadOnlyDictionary<long, CalendarInfo> Calendars);

    sealed record FilterResult(CalendarEvent[] Visible, CalendarEvent[] Matching, CalendarEventViewModel[] Agenda);

    /// <summary>
    /// Tests only the occurrence's start: an occurrence that begins before the range but runs into
    /// it is excluded.
    /// </summary>
    static bool PassesDateFilter(CalendarEventViewModel item, TemporalFilter temporal)
    {
        if (temporal.Mode == TemporalFilterMode.None)
        {
            return true;
        }
        return item.Start is { } start && temporal.Range.Contains(start);
    }

    /// <summary>
    /// Relabels a wall-clock time as offset zero without converting it, so 09:00 stays 09:00+00:00.
    /// That keeps the expansion window aligned with local day boundaries.
    /// </summary>
    static DateTimeOffset Instant(DateTime wallClock) =>
        new(DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified), TimeSpan.Zero);

    /// <summary>
    /// All-day and floating events take their day from the UTC date. Others take the local date of
    /// their start.
    /// </summary>
    static DateOnly EventDay(CalendarEvent item, DateTimeOffset start) =>
        DateOnly.FromDateTime(item.AllDay || item.IsFloating ? start.UtcDateTime : start.ToLocalTime().DateTime);

    /// <summary>
    /// _visible is stored before the rebuilds, because Occurrences reads it. Selected and open
    /// items are pruned before the views are redrawn, and SelectionUpdated runs last so the new
    /// view models get their marks.
    /// </summary>
    void ApplyFilter(FilterResult result)
    {
        _visible = result.Visible;
        _matching = result.Matching;
        UpdateCountText();
        var temporal = DateFilter.Filter;
        // Selected and open events the filters now hide are let go.
        var visibleIds = new HashSet<long>(_visible.Select(item => item.Id));
        // An item stays selected only when its event is still visible and its start still passes
        // the date filter.
        bool Shown(CalendarEventViewModel item) => visibleIds.Contains(item.Id) && PassesDateFilter(item, temporal);
        // ToList materialises the keys first, because removing while enumerating the dictionary
        // would throw.
        foreach (var key in _selected.Where(pair => !Shown(pair.Value)).Select(pair => pair.Key).ToList())
        {
            _selected.Remove(key);
        }
        SelectedEvent = SelectedEvent is { } open && Shown(open) ? open : null;
        AgendaEvents.Clear();
        AgendaEvents.AddRange(result.Agenda);
        RebuildAgendaRows(result.Agenda);
        MatchCountText = result.Agenda.Length == 1 ? "1 match" : SizeFormat.Count(result.Agenda.Length) + " matches";
        var included = Sources.Count(source => source.IsIncluded);
        SourcesText = included == Sources.Count ? "Calendars" : $"Calendars ({included} of {Sources.Count})";
        RebuildMonthDays();
        RebuildWeekDays();
        RebuildModeView();
        UpdatePeriodCount();
        RebuildDayEvents();
        OnPropertyChanged(nameof(PeriodTitle));
        SelectionUpdated();
    }

    /// <summary>
    /// When any search, date filter or hidden source applies, it shows matching stored events
    /// against the total. Otherwise it shows the total, with the repeating count added when there
    /// are any. Birthdays are left out on both sides.
    /// </summary>
    void UpdateCountText()
    {
        // Birthdays are listed but are not stored events, so they are not counted.
        var stored = _all.Where(item => !item.IsBirthday).ToArray();
        var matching = _matching.Count(item => !item.IsBirthday);
        var filtered = HasSearch || DateFilter.Filter.Mode != TemporalFilterMode.None || Sources.Any(source => !source.IsIncluded);
        var repeating = stored.Count(item => item.Rule is not null);
        CountText = filtered
            ? SizeFormat.Count(matching) + " of " + SizeFormat.Count(stored.Length, "event")
            : repeating > 0 ? SizeFormat.Count(stored.Length, "event") + ", " + SizeFormat.Count(repeating) + " repeating"
            : SizeFormat.Count(stored.Length, "event");
    }

    /// <summary>
    /// A header row is emitted before each day's occurrences, and occurrences without a first day
    /// are skipped. The scroll anchor is the first header on or after the reference day. When every
    /// day is earlier, it falls back to the last row, or 0 for an empty agenda.
    /// </summary>
    void RebuildAgendaRows(CalendarEventViewModel[] agenda)
    {
        var rows = new List<object>(agenda.Length + agenda.Length / 2);
        var anchor = -1;
        foreach (var group in agenda.GroupBy(item => item.FirstDay))
        {
            if (group.Key is not { } day)
            {
                continue;
            }
            if (anchor < 0 && day >= _referenceDay)
            {
                anchor = rows.Count;
            }
            // Today is marked, and so is the backup's own day when it is not today.
            rows.Add(new CalendarAgendaHeaderViewModel(
                day, day == DateTime.Today,
                day == _backupDay && HasBackupDay,
                group.Count()));
            rows.AddRange(group);
        }
        // The flag is raised only around the clear-and-refill, so the collection events it causes
        // can be told apart from user changes.
        IsRefreshingAgenda = true;
        try
        {
            AgendaRows.Clear();
            AgendaRows.AddRange(rows);
        }
        finally { IsRefreshingAgenda = false; }
        AgendaAnchorIndex = anchor < 0 ? Math.Max(0, rows.Count - 1) : anchor;
    }

    /// <summary>
    /// True while the agenda rows are being rebuilt, so the view can tell a rebuild from a
    /// change the user made.
    /// </summary>
    internal bool IsRefreshingAgenda { get; private set; }

    /// <summary>
    /// Expands _visible for the given span, applies the date filter, merges duplicates, and sorts
    /// by day order. Every grid and the period count are built from this.
    /// </summary>
    List<CalendarEventViewModel> Occurrences(DateTime from, DateTime to)
    {
        // Occurrences, not events: every repetition of a recurring event appears where it
        // falls, after the date filter and with duplicates merged.
        var temporal = DateFilter.Filter;
        return CalendarLayout.MergeDuplicates(Occurrences(_visible, from, to).Where(item => PassesDateFilter(item, temporal)))
            .OrderBy(item => item, CalendarLayout.DayOrder).ToList();
    }

    /// <summary>
    /// The window is padded by two days on each side and capped at 100,000 occurrences; Intersects
    /// then trims back to the exact span.
    /// </summary>
    static List<CalendarEventViewModel> Occurrences(IReadOnlyList<CalendarEvent> events, DateTime from, DateTime to) =>
        [.. CalendarOccurrences.Expand(events, Instant(from.AddDays(-2)), Instant(to.AddDays(2)), 100_000)
            .Select(occurrence => new CalendarEventViewModel(occurrence))
            .Where(item => item.Intersects(from, to))];

    /// <summary>
    /// In Agenda mode the count is the agenda's rows, with the first and last day added when both
    /// are known. Other modes count occurrences in PeriodRange. IsAgendaEmpty can only be true in
    /// Agenda mode.
    /// </summary>
    void UpdatePeriodCount()
    {
        int count;
        if (IsAgenda)
        {
            count = AgendaEvents.Count;
            PeriodCountText = count == 0 ? SizeFormat.Count(count, "event")
                : AgendaEvents[0].FirstDay is { } earliest && AgendaEvents[^1].FirstDay is { } latest
                    ? $"{SizeFormat.Count(count, "event")} from {earliest.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)} to {latest.ToString("MMM d, yyyy", CultureInfo.CurrentCulture)}"
                    : SizeFormat.Count(count, "event");
        }
        else
        {
            var (from, to) = PeriodRange();
            count = Occurrences(from, to).Count;
            var noun = SizeFormat.Count(count, "event");
            PeriodCountText = Mode switch
            {
                CalendarWorkspaceMode.Day => noun + " on this day",
                CalendarWorkspaceMode.Week => noun + " this week",
                CalendarWorkspaceMode.Year => noun + " in " + from.Year.ToString(CultureInfo.CurrentCulture),
                _ => noun + " this month",
            };
        }
        IsEmpty = count == 0;
        IsAgendaEmpty = IsAgenda && IsEmpty;
    }

    /// <summary>
    /// A half-open range: the first day is inside the period, the day after the period is not.
    /// </summary>
    bool InPeriod(DateTime day)
    {
        var (from, to) = PeriodRange();
        return day >= from && day < to;
    }

    /// <summary>
    /// The month grid shows six weeks starting from the week that holds the first of the month. So
    /// the leading and trailing days of neighbouring months also count as in view.
    /// </summary>
    bool InView(DateTime day)
    {
        if (!IsMonth)
        {
            return InPeriod(day);
        }
        var first = StartOfWeek(new(AnchorDate.Year, AnchorDate.Month, 1));
        return day >= first && day < first.AddDays(42);
    }

    (DateTime From, DateTime To) PeriodRange()
    {
        // The time of day is dropped first. Agenda falls to the month branch, so it reports the
        // anchor's month.
        var anchor = AnchorDate.Date;
        return Mode switch
        {
            CalendarWorkspaceMode.Day => (anchor, anchor.AddDays(1)),
            CalendarWorkspaceMode.Week => (StartOfWeek(anchor), StartOfWeek(anchor).AddDays(7)),
            CalendarWorkspaceMode.Year => (new(anchor.Year, 1, 1), new(anchor.Year + 1, 1, 1)),
            _ => (new(anchor.Year, anchor.Month, 1), new DateTime(anchor.Year, anchor.Month, 1).AddMonths(1)),
        };
    }

    /// <summary>
    /// AddMonths and AddYears clamp to the last valid day, so stepping forward from 31 January
    /// lands on the last day of February.
    /// </summary>
    DateTime Step(int direction) => Mode switch
    {
        CalendarWorkspaceMode.Day => AnchorDate.AddDays(direction),
        CalendarWorkspaceMode.Week => AnchorDate.AddDays(7 * direction),
        CalendarWorkspaceMode.Year => AnchorDate.AddYears(direction),
        _ => AnchorDate.AddMonths(direction),
    };

    /// <summary>
    /// The anchor's day when it lies inside the period, otherwise the period's first day.
    /// </summary>
    DateTime FocusDay()
    {
        var (from, to) = PeriodRange();
        return AnchorDate.Date >= from && AnchorDate.Date < to ? AnchorDate.Date : from;
    }

    /// <summary>
    /// The backup's day for the builders to mark, when it is not today.
    /// </summary>
    DateTime? BackupMarker => HasBackupDay ? _backupDay : null;

    /// <summary>
    /// Always 42 cells, so the grid keeps six rows whatever the month's length. Cells outside the
    /// anchor's month are flagged by the month test.
    /// </summary>
    void RebuildMonthDays()
    {
        var month = new DateTime(AnchorDate.Year, AnchorDate.Month, 1);
        var anchorMonth = AnchorDate.Month;
        var first = StartOfWeek(month);
        var drawn = CalendarLayout.BuildDays(first, 42, Occurrences(first, first.AddDays(42)), date => date.Month == anchorMonth, MonthPreviewLimit, SelectedDate, BackupMarker);
        Mark(drawn.SelectMany(day => day.Events));
        MonthDays.Clear();
        MonthDays.AddRange(drawn);
    }

    /// <summary>
    /// Seven days from the start of the anchor's week, every one counted as in the current period.
    /// </summary>
    void RebuildWeekDays()
    {
        var first = StartOfWeek(AnchorDate);
        var drawn = CalendarLayout.BuildDays(first, 7, Occurrences(first, first.AddDays(7)), _ => true, MonthPreviewLimit, SelectedDate, BackupMarker);
        Mark(drawn.SelectMany(day => day.Events));
        WeekDays.Clear();
        WeekDays.AddRange(drawn);
    }

    /// <summary>
    /// Week mode reuses WeekDays, so it depends on RebuildWeekDays having already run for the
    /// current anchor. The year layout is rebuilt only in Year mode. The time grid keeps its
    /// previous value when neither applies.
    /// </summary>
    void RebuildModeView()
    {
        if (IsTimeGrid)
        {
            var first = IsDay ? AnchorDate.Date : StartOfWeek(AnchorDate);
            var days = IsDay ? 1 : 7;
            var occurrences = Occurrences(first, first.AddDays(days));
            IReadOnlyList<CalendarDayViewModel> drawn = IsDay
                ? CalendarLayout.BuildDays(first, 1, occurrences, _ => true, MonthPreviewLimit, SelectedDate, BackupMarker)
                : WeekDays.ToArray();
            var grid = CalendarLayout.BuildTimeGrid(drawn, occurrences, DateTime.Now, 4);
            Mark(occurrences.Concat(drawn.SelectMany(day => day.Events)));
            TimeGrid = grid;
        }
        if (IsYear)
        {
            var first = new DateTime(AnchorDate.Year, 1, 1);
            var year = CalendarLayout.BuildYear(AnchorDate.Year, Occurrences(first, first.AddYears(1)), DateTime.Today, BackupMarker, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
            YearMonths.Clear();
            YearMonths.AddRange(year);
        }
    }

    /// <summary>
    /// Each occurrence is re-based onto the chosen day and marked from the selection. Afterwards
    /// the month, week and time-grid cells are re-highlighted, so exactly the cell matching
    /// SelectedDate is selected.
    /// </summary>
    void RebuildDayEvents()
    {
        DayEvents.Clear();
        if (SelectedDate is { } day)
        {
            foreach (var item in Occurrences(day, day.AddDays(1)))
            {
                // On the chosen day rather than the item's first day: the inspector is about
                // that day, and its header must say so.
                var view = item.On(day);
                view.IsSelected = _selected.ContainsKey(view.Key);
                DayEvents.Add(view);
            }
        }
        DayCountText = SizeFormat.Count(DayEvents.Count, "event");
        OnPropertyChanged(nameof(HasDayEvents));
        foreach (var cell in MonthDays.Concat(WeekDays).Concat(TimeGrid?.Days ?? []))
        {
            cell.IsSelected = cell.Date == SelectedDate;
        }
    }

    /// <summary>
    /// With an event open, the search steps to the next or previous agenda row and wraps: with 10
    /// rows, going back from row 0 gives ((0 - 1) % 10 + 10) % 10 = 9. Without one, it searches
    /// from the selected or focused day. The anchor follows the match outside Agenda mode, and the
    /// match becomes the whole selection.
    /// </summary>
    void RevealMatch(bool forward)
    {
        if (AgendaEvents.Count == 0)
        {
            return;
        }
        var current = SelectedEvent is { } open ? IndexInAgenda(open) : -1;
        int target;
        if (current >= 0)
        {
            target = ((current + (forward ? 1 : -1)) % AgendaEvents.Count + AgendaEvents.Count) % AgendaEvents.Count;
        }
        else
        {
            var from = SelectedDate ?? FocusDay();
            target = forward
                ? IndexWhere(item => item.LocalStart >= from, false) is >= 0 and var next ? next : 0
                : IndexWhere(item => item.LocalStart < from, true) is >= 0 and var previous ? previous : AgendaEvents.Count - 1;
        }
        var match = AgendaEvents[target];
        if (!IsAgenda && match.FirstDay is { } day && !InPeriod(day))
        {
            AnchorDate = day;
        }
        SelectedEvent = match;
        SetSelection([match]);
    }

    /// <summary>
    /// Scans forwards, or backwards when fromEnd is set, and returns the first matching index, or
    /// -1.
    /// </summary>
    int IndexWhere(Func<CalendarEventViewModel, bool> match, bool fromEnd)
    {
        for (var index = 0; index < AgendaEvents.Count; index++)
        {
            var probe = fromEnd ? AgendaEvents.Count - 1 - index : index;
            if (match(AgendaEvents[probe]))
            {
                return probe;
            }
        }
        return -1;
    }

    /// <summary>
    /// Sets each item's flag from the selection dictionary, clearing it for items no longer
    /// selected.
    /// </summary>
    void Mark(IEnumerable<CalendarEventViewModel> drawn)
    {
        foreach (var item in drawn)
        {
            item.IsSelected = _selected.ContainsKey(item.Key);
        }
    }

    /// <summary>
    /// A week within one month shows its month once, joined by an en dash. A week crossing months
    /// names both months.
    /// </summary>
    string WeekTitle()
    {
        var first = StartOfWeek(AnchorDate);
        var last = first.AddDays(6);
        return first.Month == last.Month
            ? $"{first:MMM d}–{last:d, yyyy}"
            : $"{first:MMM d} – {last:MMM d, yyyy}";
    }

    /// <summary>
    /// Steps back to the culture's first day of the week. With Monday first (1), a Sunday (0) gives
    /// (0 - 1 + 7) % 7 = 6, so it moves back six days.
    /// </summary>
    static DateTime StartOfWeek(DateTime date)
    {
        var first = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var offset = ((int)date.DayOfWeek - (int)first + 7) % 7;
        return date.Date.AddDays(-offset);
    }

    /// <summary>
    /// Cancels the pending refresh and the page lifetime, which also cancels any load still
    /// running, and then releases both sources.
    /// </summary>
    public void Dispose()
    {
        _filterCancellation?.Cancel();
        _filterCancellation?.Dispose();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
