/*
 * Lays out calendar events for four views: day cells for month and week grids, a time grid with an
 * all-day band, and a twelve-month year overview. MergeDuplicates folds entries sharing a
 * normalized title and the same span into one entry. BuildDays first assigns every entry in range
 * a lane within each 7-day block, so a bar keeps one row across the days it crosses, and then
 * fills each day's event list and slot list. BuildTimeGrid puts all-day and day-long entries into
 * lanes, capped by LimitLanes, and splits shorter entries into per-day minute ranges that
 * PlaceOverlaps packs side by side. BuildYear counts entries per day and per month.
 */
namespace Valdetec.Desktop.ViewModels;

using System.Linq;
using System.Runtime.CompilerServices;
using Valdetec.Desktop.Controls;

internal static class CalendarLayout
{

  /// <summary>
  /// Default cap on all-day lanes in the time grid. Past this cap, LimitLanes turns the last lane
  /// into per-day overflow counts.
  /// </summary>
  internal const int AllDayLanes = 4;
  /// <summary>
  /// Matches the event by reference identity, never by any value equality it may define, so two
  /// distinct entries with equal data still get separate lane records.
  /// </summary>
  private sealed class ReferenceEqualityTupleComparer :
    IEqualityComparer<(CalendarEventViewModel Item, int Row)>
  {
    public static ReferenceEqualityTupleComparer Instance { get; } = new();

    public bool Equals((CalendarEventViewModel Item, int Row) x, (CalendarEventViewModel Item, int Row) y) =>
      ReferenceEquals(x.Item, y.Item) && x.Row == y.Row;

    public int GetHashCode((CalendarEventViewModel Item, int Row) obj) =>
      HashCode.Combine(RuntimeHelpers.GetHashCode(obj.Item), obj.Row);
  }

  /// <summary>
  /// All-day entries are keyed by first and last day, and timed ones by local start and end. A
  /// later match is handed to the first one's AddCopy and left out of the result, which keeps
  /// first-seen order. For example, "Team Sync!" and "team sync" at the same start both key as
  /// TEAMSYNC, so only the first is returned.
  /// </summary>
  internal static List<CalendarEventViewModel> MergeDuplicates(IEnumerable<CalendarEventViewModel> items)
  {
    var merged = new List<CalendarEventViewModel>();
    var seen = new Dictionary<(string Title, DateTime? Start, DateTime? End, bool AllDay), int>();

    foreach (var item in items)
    {
      var key = item.Item.AllDay
        ? (TitleKey(item.Title), item.FirstDay, item.LastDay, AllDay: true)
        : (TitleKey(item.Title), item.LocalStart, item.LocalEnd, AllDay: false);

      if (seen.TryGetValue(key, out var existing))
        merged[existing].AddCopy(item);
      else
      {
        seen[key] = merged.Count;
        merged.Add(item);
      }
    }

    return merged;
  }

  /// <summary>
  /// Keeps only letters and digits, upper-cased, so "a-b" becomes "AB". A title with none, such as
  /// "--", is returned unchanged and only merges on exact text.
  /// </summary>
  private static string TitleKey(string title)
  {
    var key = new System.Text.StringBuilder(title.Length);
    foreach (var c in title)
    {
      if (char.IsLetterOrDigit(c)) key.Append(char.ToUpperInvariant(c));
    }

    return key.Length > 0 ? key.ToString() : title;
  }

  /// <summary>
  /// Returns count consecutive day cells starting at first. Lanes are computed in a separate sort
  /// order, but each day's event list follows the order of ordered.
  /// </summary>
  internal static CalendarDayViewModel[] BuildDays(
    DateTime first,
    int count,
    IReadOnlyList<CalendarEventViewModel> ordered,
    Func<DateTime, bool> inCurrentMonth,
    int previewLimit,
    DateTime? selected,
    DateTime? backupDay = null)
  {
    ArgumentNullException.ThrowIfNull(ordered);
    ArgumentNullException.ThrowIfNull(inCurrentMonth);
    first = first.Date;
    previewLimit = Math.Max(1, previewLimit);
    var last = first.AddDays(count - 1);
    var byDay = new List<CalendarEventViewModel>[count];
    var rows = new Dictionary<int, CalendarEventViewModel>[count];

    // Bars get placed first, earliest start first and longer ones first on ties,
    // so shared weeks rarely meet. Timed entries take whatever lanes remain below.
    var hit = ordered
      .Where(item => item.FirstDay is { } day && item.LastDay is { } end && end >= first && day <= last)
      .OrderByDescending(item => item.ShowsAsBar)
      .ThenBy(item => item.ShowsAsBar ? item.FirstDay : null)
      .ThenByDescending(item => item.ShowsAsBar ? item.LastDay!.Value - item.FirstDay!.Value : TimeSpan.Zero);
    // Holds one lane list per 7-day block counted from first, with the count rounded up. For
    // example, count 10 gives 2 blocks, the second one partial.
    var weekRows = new List<bool[]>?[(count + 6) / 7];
    // Bars are keyed by week index. Other entries are keyed by count plus day index, which is
    // always at least count and so never collides with a week index.
    var rowOf = new Dictionary<(CalendarEventViewModel Item, int Row), int>(
      ReferenceEqualityTupleComparer.Instance);

    foreach (var item in hit)
    {
      var from = item.FirstDay!.Value < first ? first : item.FirstDay.Value;
      var to = item.LastDay!.Value > last ? last : item.LastDay.Value;

      var day = from;
      while (day <= to)
      {
        var start = (day - first).Days;
        var week = start / 7;
        // A bar segment runs to the end of its block or the last cell. Any other entry covers one
        // cell per pass, so a multi-day timed entry may land on a different lane each day.
        var weekLast = item.ShowsAsBar ? Math.Min(week * 7 + 6, count - 1) : start;
        var weekEnd = Math.Min((to - first).Days, weekLast);
        var track = weekRows[week] ??= [];
        var lane = 0;

        // Picks the lowest lane whose cells in this segment are all free, or appends a new lane.
        while (lane < track.Count && IsTaken(track[lane], start % 7, weekEnd % 7))
          lane++;

        if (lane == track.Count)
          track.Add(new bool[7]);

        for (var cell = start; cell <= weekEnd; cell++)
          track[lane][cell % 7] = true;

        rowOf[(item, item.ShowsAsBar ? week : count + start)] = lane;
        // Resumes the day after the segment, which is the next block for bars and the next day
        // otherwise.
        day = first.AddDays(weekEnd + 1);
      }
    }

    foreach (var item in ordered)
    {
      if (item.FirstDay is not { } rawFrom || item.LastDay is not { } rawTo || rawTo < first || rawFrom > last)
        continue;
      var stop = rawFrom < first ? first : rawFrom;
      var endAt = rawTo > last ? last : rawTo;

      for (var day = stop; day <= endAt && day <= last; day = day.AddDays(1))
      {
        var index = (day - first).Days;
        // The lane lookup below rebuilds the same key as the first pass, so an entry missing from
        // that pass simply gets no row.
        var entry = item.On(day);
        (byDay[index] ??= []).Add(entry);
        if (rowOf.TryGetValue((item, item.ShowsAsBar ? index / 7 : count + index), out var row))
          (rows[index] ??= [])[row] = entry;
      }
    }

    var days = new CalendarDayViewModel[count];
    for (var index = 0; index < count; index++)
    {
      var day = first.AddDays(index);
      var events = byDay[index] ?? [];
      var visible = new List<CalendarSlotViewModel>(Math.Min(previewLimit, events.Count));

      // Rows 0..last occupied are fixed positions — an empty one inside the
      // range is a spacer, and trailing spacers never render. This keeps an
      // entry on the same row on every day of a week it crosses.
      if (rows[index] is { } present)
      {
        // Rows run from 0 to the highest occupied row, and empty rows or rows at or past
        // previewLimit become spacers, after which trailing spacers are trimmed. For rows {0,2}, a
        // limit of 3 gives item, spacer, item, while a limit of 2 leaves just the item. The flag
        // passed to For is set on the first cell of each 7-day block.
        for (var row = 0; row <= present.Keys.Max(); row++)
        {
          visible.Add(row < previewLimit && present.TryGetValue(row, out var item)
            ? CalendarSlotViewModel.For(item, day, index % 7 == 0)
            : CalendarSlotViewModel.Spacer);
        }

        while (visible.Count > 0 && visible[^1].IsSpacer)
          visible.RemoveAt(visible.Count - 1);
      }

      // events keeps every entry for the day, even those beyond the visible slots.
      days[index] = new CalendarDayViewModel(day, events, inCurrentMonth(day), visible)
      {
        IsSelected = selected is { } picked && day == picked,
        IsBackupDay = backupDay is { } backup && day == backup
      };
    }

    return days;
  }

  /// <summary>
  /// Both bounds are inclusive.
  /// </summary>
  private static bool IsTaken(bool[] lane, int from, int to)
  {
    for (var cell = from; cell <= to; cell++)
    {
      if (lane[cell]) return true;
    }

    return false;
  }

  /// <summary>
  /// Requires at least one day, because days[0] sets the first column. The range ends at the
  /// exclusive bound first plus count.
  /// </summary>
  internal static CalendarTimeGridViewModel BuildTimeGrid(
    IReadOnlyList<CalendarDayViewModel> days,
    IReadOnlyList<CalendarEventViewModel> ordered,
    DateTime now,
    int maxLanes = AllDayLanes)
  {
    ArgumentNullException.ThrowIfNull(days);
    ArgumentNullException.ThrowIfNull(ordered);
    var count = days.Count;
    var first = days[0].Date;
    var end = first.AddDays(count);
    maxLanes = Math.Max(1, maxLanes);

    var spans = new List<CalendarSpanItemViewModel>();
    var lanes = new List<bool[]>();
    var byDay = new List<(CalendarEventViewModel Item, double Start, double End)>[count];

    // All-day entries and entries lasting a day or more take the first free lane
    // in the given order; shorter entries are split into per-day time ranges.
    foreach (var item in ordered)
    {
      if (item.LocalStart is not { } start || !item.Intersects(first, end))
        continue;

      // A missing end, or one not after the start, becomes a 30-minute duration.
      var timeEnd = item.LocalEnd is { } explicitEnd && explicitEnd > start
        ? explicitEnd
        : start.AddMinutes(30);

      if (item.Item.AllDay || timeEnd - start >= TimeSpan.FromDays(1))
      {
        // Clips the span to the visible columns. The last two constructor arguments tell whether
        // the entry starts and ends inside the range.
        var span = Math.Max(0, (item.FirstDay!.Value - first).Days);
        var stop = Math.Min(count - 1, (item.LastDay!.Value - first).Days);
        var lane = 0;

        while (lane < lanes.Count && IsTaken(lanes[lane], span, stop))
          lane++;

        if (lane == lanes.Count)
          lanes.Add(new bool[count]);

        for (var used = span; used <= stop; used++)
          lanes[lane][used] = true;

        spans.Add(new CalendarSpanItemViewModel(
          item, span, stop - span + 1, lane, count,
          item.FirstDay!.Value >= first,
          item.LastDay!.Value < end));
      }
      else
      {
        var to = timeEnd;

        // Cuts the range into per-day minute intervals clamped to 0..1440. For example, 23:00 to
        // 01:00 gives 1380..1440 on the first day and 0..60 on the next. Days before first are
        // skipped, and empty pieces are dropped.
        for (var day = start.Date; day < to && day < end; day = day.AddDays(1))
        {
          if (day < first) continue;
          var column = (day - first).Days;
          var rowStart = Math.Max(0.0, (start - day).TotalMinutes);
          var rowEnd = Math.Min(24 * 60.0, (to - day).TotalMinutes);
          if (rowEnd > rowStart)
            (byDay[column] ??= []).Add((item, rowStart, rowEnd));
        }
      }
    }

    var timed = new List<CalendarTimedItemViewModel>();
    for (var column = 0; column < count; column++)
    {
      if (byDay[column] is { } entries)
        timed.AddRange(PlaceOverlaps(entries, column, count));
    }

    // Column index of today, or -1 when it falls outside the range.
    var today = now.Date >= first && now.Date < end ? (now.Date - first).Days : -1;
    // Counts only pieces on the day the entry starts, so a piece that continues past midnight does
    // not pull the scroll up to 00:00.
    var firstStart = timed
      .Where(item => item.Event.LocalStart is { } start && start.Date == first.AddDays(item.Column))
      .Select(item => item.StartMinutes)
      .ToArray();
    // Scrolls to the hour at or before one hour ahead of the earliest start, never below 0, and
    // defaults to 7:00 (420). For example, 9:30 (570) gives floor(510/60)*60 = 480, and 0:30 gives
    // 0.
    var scroll = firstStart.Length == 0 ? 7 * 60.0 : Math.Max(0, Math.Floor((firstStart.Min() - 60) / 60) * 60);
    return new CalendarTimeGridViewModel(
      days,
      LimitLanes(spans, days, maxLanes),
      Math.Min(lanes.Count, maxLanes),
      timed,
      today,
      now.TimeOfDay.TotalMinutes,
      scroll);
  }

  /// <summary>
  /// If no lane reaches maxLanes, spans are returned as they are. Otherwise lanes up to maxLanes-2
  /// are kept, and the last visible lane instead holds a per-column count of hidden spans. With
  /// maxLanes 4, a day covered by spans in lanes 3 and 4 shows a count of 2 in lane 3.
  /// </summary>
  private static IReadOnlyList<ICalendarLanePlacement> LimitLanes(
    List<CalendarSpanItemViewModel> spans,
    IReadOnlyList<CalendarDayViewModel> days,
    int maxLanes)
  {
    if (spans.Count == 0 || spans.Max(span => span.Lane) < maxLanes)
      return spans;

    var count = days.Count;
    var visibleLanes = maxLanes - 1;
    var hidden = new int[count];
    var placements = new List<ICalendarLanePlacement>(spans.Count);
    foreach (var span in spans)
    {
      if (span.Lane < visibleLanes)
      {
        placements.Add(span);
        continue;
      }

      for (var cell = span.Column; cell < span.Column + span.Span; cell++)
        hidden[cell]++;
    }

    for (var column = 0; column < count; column++)
    {
      if (hidden[column] > 0)
        placements.Add(new CalendarSpanMoreViewModel(days[column], column, visibleLanes, count, hidden[column]));
    }

    return placements;
  }

  private static IEnumerable<CalendarTimedItemViewModel> PlaceOverlaps(
    List<(CalendarEventViewModel Item, double Start, double End)> entries,
    int column,
    int columns)
  {
    // Column packing starts from the overlaps themselves, then closes the gaps
    // among them. Isolated events keep one full-width lane in every day. Very
    // brief events still reserve at least twenty minutes horizontally, so a
    // nearby event cannot reuse their column when their drawn boxes would meet.
    entries.Sort((left, right) => left.Start != right.Start
      ? left.Start.CompareTo(right.Start)
      : right.End.CompareTo(left.End));
    // Sorting puts earlier starts first and longer entries first on ties. Each entry takes the
    // first sub-column whose last drawn end is at or before its start. For example, 60–120, 90–150
    // and 130–180 land in columns 0, 1 and 0, in one cluster of 2 columns.
    var cluster = new List<(CalendarEventViewModel Item, double Start, double End, int SubColumn)>();
    var columnEnds = new List<double>();
    var clusterEnd = double.MinValue;

    foreach (var (item, start, end) in entries)
    {
      var drawnEnd = Math.Max(end, start + 20);
      // A start at or after the cluster's latest drawn end closes the cluster, so the sub-column
      // widths of unrelated groups stay independent.
      if (cluster.Count > 0 && start >= clusterEnd)
      {
        foreach (var placed in Flush(cluster, columnEnds.Count, column, columns))
          yield return placed;

        cluster.Clear();
        columnEnds.Clear();
      }

      var subColumn = columnEnds.FindIndex(lastEnd => lastEnd <= start);
      if (subColumn < 0)
      {
        subColumn = columnEnds.Count;
        columnEnds.Add(drawnEnd);
      }
      else
      {
        columnEnds[subColumn] = drawnEnd;
      }

      cluster.Add((item, start, end, subColumn));
      clusterEnd = cluster.Count == 1 ? drawnEnd : Math.Max(clusterEnd, drawnEnd);
    }

    foreach (var placed in Flush(cluster, columnEnds.Count, column, columns))
      yield return placed;
  }

  /// <summary>
  /// Every entry in a cluster gets the same sub-column total, which is at least 1.
  /// </summary>
  private static IEnumerable<CalendarTimedItemViewModel> Flush(
    List<(CalendarEventViewModel Item, double Start, double End, int SubColumn)> cluster,
    int subColumns,
    int column,
    int columns) =>
    cluster.Select(entry => new CalendarTimedItemViewModel(
      entry.Item, column, columns, entry.Start, entry.End, entry.SubColumn, Math.Max(1, subColumns)));

  /// <summary>
  /// counts holds entries per day of the year. active holds how many entries touch each month.
  /// </summary>
  internal static CalendarYearMonthViewModel[] BuildYear(
    int year,
    IReadOnlyList<CalendarEventViewModel> events,
    DateTime today,
    DateTime? backupDay,
    DayOfWeek firstDayOfWeek)
  {
    var first = new DateTime(year, 1, 1);
    var counts = new int[DateTime.IsLeapYear(year) ? 366 : 365];
    var active = new int[12];

    foreach (var item in events)
    {
      if (item.FirstDay is not { } rawFirst || item.LastDay is not { } rawLast) continue;
      var day = rawFirst < first ? first : rawFirst;
      var last = rawLast;
      // Reset for each entry, so a long entry counts once per month it touches rather than once
      // per day. Days are clipped to January 1, and the loop stops when the year ends.
      var month = -1;
      for (; day <= last && day.Year == year; day = day.AddDays(1))
      {
        counts[day.DayOfYear - 1]++;
        if (day.Month == month) continue;
        month = day.Month;
        active[month - 1]++;
      }
    }

    var months = new CalendarYearMonthViewModel[12];
    for (var index = 0; index < 12; index++)
    {
      var month = new DateTime(year, index + 1, 1);
      // Number of leading cells taken from the previous month. For example, a month starting on
      // Wednesday with weeks starting Monday gives (7+3-1)%7 = 2. The 42 cells form six full
      // weeks.
      var lead = (7 + (int)month.DayOfWeek - (int)firstDayOfWeek) % 7;
      var cells = new CalendarYearDayViewModel[42];
      for (var cell = 0; cell < 42; cell++)
      {
        var day = month.AddDays(cell - lead);
        var inside = day.Month == month.Month && day.Year == year;
        // Cells outside the month always show a count of 0.
        cells[cell] = new CalendarYearDayViewModel(day, inside, inside ? counts[day.DayOfYear - 1] : 0, day == today,
          backupDay is { } backup && day == backup);
      }

      months[index] = new CalendarYearMonthViewModel(month, cells, active[index]);
    }

    return months;
  }

  /// <summary>
  /// Puts bars first, then sorts by local start, where a missing start sorts before any value, and
  /// then by title compared case-insensitively in the current culture.
  /// </summary>
  internal static IComparer<CalendarEventViewModel> DayOrder { get; } = Comparer<CalendarEventViewModel>.Create((left, right) =>
  {
    var kind = right.ShowsAsBar.CompareTo(left.ShowsAsBar);
    if (kind != 0) return kind;
    var time = Nullable.Compare(left.LocalStart, right.LocalStart);
    return time == 0
      ? StringComparer.CurrentCultureIgnoreCase.Compare(left.Title, right.Title)
      : time;
  });
}
