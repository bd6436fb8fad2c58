/*
 * Writes a list of calendar events to a new file as iCalendar, CSV, JSON or PDF. WriteAsync checks
 * the format through FileType, then dispatches: ics goes to IcsWriter, csv writes a header and one
 * encoded row per event, json serializes the whole list, and pdf is drawn with SkiaSharp on a
 * worker thread. The CSV, JSON and PDF paths open their file with FileMode.CreateNew, so an
 * existing file at the path makes them throw. The PDF is laid out twice. A drawing-free pass
 * counts the pages, and the real pass then uses that count in each "Page n of m" footer.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Valdetec.Core.Categories;
using Valdetec.Core.Text;
using SkiaSharp;

namespace Valdetec.Desktop.Services;

public static class CalendarExportService
{
    /// <summary>
    /// Indented output, with enum values written as their names instead of numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions
        = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// Matches the format case-insensitively and throws ArgumentOutOfRangeException for anything
    /// else. A null format fails in ToLowerInvariant before the switch is reached.
    /// </summary>
    public static (string Extension, string TypeLabel) FileType(string format) => format.ToLowerInvariant() switch
    {
        "ics" => (".ics", "Calendar file"),
        "csv" => (".csv", "CSV spreadsheet"),
        "json" => (".json", "JSON file"),
        "pdf" => (".pdf", "PDF document"),
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    public static async Task WriteAsync(
        string path,
        string format,
        IReadOnlyList<CalendarEvent> events,
        CancellationToken cancellationToken,
        PdfPaperSize? paper = null,
        TimeZoneInfo? timeZone = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(events);
        // The result is discarded; the call only rejects an unknown format before any file is
        // opened. The switch below has no default branch, so this call is what stops an
        // unsupported format.
        FileType(format);

        switch (format.ToLowerInvariant())
        {
            case "ics":
                await IcsWriter.WriteAsync(path, events, cancellationToken).ConfigureAwait(false);
                break;
            case "csv":
                await WriteCsvAsync(path, events, cancellationToken).ConfigureAwait(false);
                break;
            case "json":
                // The stream uses a 128 KiB buffer and asynchronous I/O.
                await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true))
                    await JsonSerializer.SerializeAsync(stream, events, JsonOptions, cancellationToken).ConfigureAwait(false);
                break;
            case "pdf":
                // PDF drawing is synchronous, so it runs on the thread pool. If no paper size is
                // given, the region default is used; if no time zone is given, the local zone is
                // used.
                await Task.Run(() => WritePdf(path, events, paper ?? PdfPaper.RegionDefault(), timeZone ?? TimeZoneInfo.Local, cancellationToken), cancellationToken)
                    .ConfigureAwait(false);
                break;
        }
    }

    private static async Task WriteCsvAsync(
        string path,
        IReadOnlyList<CalendarEvent> events,
        CancellationToken cancellationToken)
    {
        // The writer is declared after the stream, so it is disposed first and flushes its buffer
        // into the still-open stream.
        await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true);
        // Passing true makes the encoding emit a UTF-8 byte order mark at the start of the file.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        // This header names 19 columns, in the same order as the fields array below; reordering
        // one without the other misaligns every row.
        await writer.WriteLineAsync("Id,Title,Calendar,Account,Start,End,AllDay,TimeZone,Location,Notes,URL,Organizer,Attendees,Repeats,Alerts,Status,Availability,Created,Modified").ConfigureAwait(false);

        foreach (var item in events)
        {
            // Cancellation is checked once per row, and any rows already written stay in the file.
            cancellationToken.ThrowIfCancellationRequested();
            string[] fields =
            [
                item.Id.ToString(CultureInfo.InvariantCulture),
                item.Title,
                item.CalendarName,
                item.Account ?? string.Empty,
                EventTime(item, item.Start),
                EventTime(item, item.End),
                item.AllDay ? "true" : "false",
                item.TimeZoneId ?? string.Empty,
                item.Location ?? string.Empty,
                item.Notes ?? string.Empty,
                item.Url ?? string.Empty,
                item.Organizer ?? string.Empty,
                string.Join("; ", item.Participants ?? Array.Empty<string>()),
                Repeats(item),
                string.Join("; ", item.Alarms ?? Array.Empty<string>()),
                item.Status ?? string.Empty,
                item.Availability ?? string.Empty,
                item.CreatedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
                item.ModifiedAt?.ToString("O", CultureInfo.InvariantCulture) ?? string.Empty,
            ];
            // Each field is encoded by Csv before the fields are joined, so commas inside a value
            // do not split it into extra columns.
            await writer.WriteLineAsync(string.Join(',', fields.Select(Csv))).ConfigureAwait(false);
        }
    }

    private static string Csv(string value) => CsvCell.Encode(value, true);

    /// <summary>
    /// A missing value gives an empty cell. All-day events give only the UTC date, and floating
    /// events give the UTC clock time with no offset, so a stored 09:00Z prints as "…T09:00:00".
    /// Other events are converted into their own zone when CalendarTimeZones finds it; otherwise
    /// they keep the stored offset. Both cases print in round-trip "O" form with the offset.
    /// </summary>
    private static string EventTime(CalendarEvent item, DateTimeOffset? value)
    {
        if (value is not { } date) return string.Empty;
        if (item.AllDay) return date.UtcDateTime.ToString("yyyy'-'MM'-'dd", CultureInfo.InvariantCulture);
        if (item.IsFloating) return date.UtcDateTime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss", CultureInfo.InvariantCulture);
        var zoned = CalendarTimeZones.TryFind(item.TimeZoneId, out var parsed) ? TimeZoneInfo.ConvertTime(date, parsed) : date;
        return zoned.ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Joins up to three parts with "; ": the recurrence text, an "except" list of exception dates
    /// formatted like the event's times, and a note naming the parent event of a detached
    /// occurrence. For example, a rule plus two exceptions gives "RULE; except A, B".
    /// </summary>
    private static string Repeats(CalendarEvent item)
    {
        var parts = new List<string>(3);
        if (!string.IsNullOrWhiteSpace(item.Recurrence)) parts.Add(item.Recurrence!);
        if (item.ExceptionDates is { Count: > 0 } dates)
            parts.Add("except " + string.Join(", ", dates.Select(date => EventTime(item, date))));
        if (item.DetachedFromId is { } parent)
            parts.Add(string.Create(CultureInfo.InvariantCulture, $"changed repeat of event {parent}") + (item.DetachedFromStart is { } original ? " on " + EventTime(item, original) : string.Empty));
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Gives the calendar day used for grouping events in the PDF. All-day and floating starts keep
    /// their UTC components unchanged; other starts are converted into the export zone first. A
    /// missing start returns null, which is shown under "No date".
    /// </summary>
    private static DateTime? PdfDay(CalendarEvent item, TimeZoneInfo zone)
    {
        if (item.Start is not { } start) return null;
        var value = item.AllDay || item.IsFloating ? start.UtcDateTime : TimeZoneInfo.ConvertTime(start, zone).DateTime;
        return value.Date;
    }

    /// <summary>
    /// Clock converts only non-floating times into the zone. If the end is missing or not after the
    /// start, only the start is shown. An end on the same day uses the short time pattern "t"; an
    /// end on a later day uses "g", which adds the date. In an en-US culture, 9:00 to 17:00 on one
    /// day reads "9:00 AM – 5:00 PM".
    /// </summary>
    private static string PdfHours(CalendarEvent item, TimeZoneInfo zone)
    {
        DateTime? Clock(DateTimeOffset? value) => value is { } date
            ? item.IsFloating ? date.UtcDateTime : TimeZoneInfo.ConvertTime(date, zone).DateTime
            : null;
        if (item.AllDay) return "All day";
        if (Clock(item.Start) is not { } start) return string.Empty;
        var begins = start.ToString("t", CultureInfo.CurrentCulture);
        if (Clock(item.End) is not { } close || close <= start) return begins;
        return begins + " – " + close.ToString(close.Date == start.Date ? "t" : "g", CultureInfo.CurrentCulture);
    }

    private static void WritePdf(
        string path,
        IReadOnlyList<CalendarEvent> events,
        PdfPaperSize paper,
        TimeZoneInfo zone,
        CancellationToken cancellationToken)
    {
        // Puts the latest day first and events with no date last, since those sort as MinValue.
        // Within a day, all-day events come first because true sorts above false in descending
        // order. The remaining events are ordered by start time in the export zone. Reassigning
        // events makes the count, date span and layout all use this order.
        var ordered = new List<CalendarEvent>();
        ordered.AddRange(events
            .OrderByDescending(item => PdfDay(item, zone) ?? DateTime.MinValue)
            .ThenByDescending(item => item.AllDay)
            .ThenBy(item => item.Start is { } start && !item.AllDay && !item.IsFloating
                ? TimeZoneInfo.ConvertTime(start, zone).DateTime
                : item.Start?.UtcDateTime ?? DateTime.MinValue));
        events = ordered.AsReadOnly();

        // Sizes are in PDF points. Lowest is the deepest y a row may reach, which keeps it above
        // the footer.
        var (pageWidth, pageHeight) = PdfPaper.Points(paper);
        var width = pageWidth;
        var height = pageHeight;
        const float margin = 44;
        const float top = 52;
        const float bottom = 46;
        const float row = 36;
        var lowest = height - bottom;

        using var typeface = SKTypeface.FromFamilyName("Segoe UI");
        // The script set is gathered from all the titles, calendar names and locations that will
        // be drawn, and it is shared by every font.
        var languages = PdfPages.LanguagesFor(events.SelectMany(item => new[] { item.Title, item.CalendarName, item.Location ?? string.Empty }));
        using var titleFont = new PdfTextRuns(typeface, 22, languages) { Primary = { Embolden = true } };
        using var dayFont = new PdfTextRuns(typeface, 10.5f, languages) { Primary = { Embolden = true } };
        using var bodyFont = new PdfTextRuns(typeface, 11, languages);
        using var hoursFont = new PdfTextRuns(typeface, 9.5f, languages);
        using var mutedFont = new PdfTextRuns(typeface, 8.5f, languages);
        using var titlePaint = new SKPaint { Color = new SKColor(27, 28, 26), IsAntialias = true };
        using var bodyPaint = new SKPaint { Color = new SKColor(27, 28, 26), IsAntialias = true };
        using var mutedPaint = new SKPaint { Color = new SKColor(90, 96, 104), IsAntialias = true };
        using var accentPaint = new SKPaint { Color = new SKColor(8, 127, 122), IsAntialias = true };
        using var rulePaint = new SKPaint { Color = new SKColor(222, 224, 220), IsAntialias = true, StrokeWidth = 0.75f };
        using var dayBand = new SKPaint { Color = new SKColor(243, 244, 241), IsAntialias = true };
        // With these three header lines, firstTop is 52 + 12 + 3 × 13 + 18 = 121, the y where the
        // first page's list begins.
        var lines = new List<string> { SizeFormat.Count(events.Count, "event") + DateSpan(events, zone), ExportTimeZone.Sentence(zone), RecordsTableWriter.SavedLine() };
        var firstTop = top + 12 + lines.Count * 13 + 18;

        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var document = SKDocument.CreatePdf(stream);
        Render(document);
        document.Close();

        // When document is null, canvas never gets set, so nothing is drawn. y and pageNumber
        // still advance exactly as in the real pass, and the page count is returned. The real pass
        // first calls itself with null to obtain totalPages, so any layout change has to apply to
        // both passes alike.
        int Render(SKDocument? document)
        {
            var pageNumber = 0;
            SKCanvas? canvas = null;
            var y = 0f;
            var totalPages = 0;
            if (document is not null) totalPages = Render(null);

            // Closes the current page. It does nothing before the first page exists and nothing in
            // the counting pass. It draws a rule, the right-aligned page label and the time-zone
            // text, then ends the page.
            void Footer()
            {
                if (canvas is null || document is null) return;
                canvas.DrawLine(margin, height - 32, width - margin, height - 32, rulePaint);
                var page = $"Page {pageNumber.ToString("N0", CultureInfo.CurrentCulture)} of {totalPages.ToString("N0", CultureInfo.CurrentCulture)}";
                var measured = mutedFont.Measure(page);
                mutedFont.Draw(canvas, page, width - margin - measured, height - 20, mutedPaint);
                mutedFont.Draw(canvas, "Calendar · ", margin, height - 20, mutedPaint);
                mutedFont.Draw(canvas, Trim(ExportTimeZone.Footer(zone), 70), margin + mutedFont.Measure("Calendar · "), height - 20, mutedPaint);
                document.EndPage();
            }

            // Closes any previous page and starts a new one with a thin accent bar, placing y at
            // top. Only the first page gets the title and header lines, and there y moves down to
            // firstTop.
            void NewPage()
            {
                Footer();
                pageNumber++;
                canvas = document?.BeginPage(width, height);
                canvas?.Clear(SKColors.White);
                canvas?.DrawRect(0, 0, width, 3, accentPaint);
                y = top;
                if (pageNumber != 1) return;
                if (canvas is not null)
                {
                    titleFont.Draw(canvas, "Calendar", margin, top - 2, titlePaint);
                    for (var index = 0; index < lines.Count; index++)
                        mutedFont.Draw(canvas, Trim(lines[index], 120), margin, 70 + index * 13, mutedPaint);
                    canvas.DrawRect(margin, firstTop - 12, 56, 2.5f, accentPaint);
                    canvas.DrawLine(104, firstTop - 10.75f, width - margin, firstTop - 10.75f, rulePaint);
                }
                y = firstTop;
            }

            DateTime? day = null;
            var first = true;
            // Each heading advances y by 30, which matches the 30 points reserved for a day change
            // in the space check below.
            void Heading(DateTime? value, bool continued)
            {
                if (canvas is not null)
                {
                    canvas.DrawRect(margin, y, width - margin * 2, 22, dayBand);
                    var label = (value?.ToString("D", CultureInfo.CurrentCulture) ?? "No date") + (continued ? " (continued)" : string.Empty);
                    dayFont.Draw(canvas, label, margin + 8, y + 15, bodyPaint);
                }
                y += 30;
            }

            NewPage();
            // An empty list still produces one page, carrying this message.
            if (events.Count == 0 && canvas is not null)
                bodyFont.Draw(canvas, "No events to show.", margin, y + 14, mutedPaint);
            foreach (var item in events)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var next = PdfDay(item, zone);
                // Example: a new day needs 30 + 36 = 66 points, while another event on the same
                // day needs 36. The y > top + 1 test stops a page that has just started from
                // breaking again. On page 1, a break happens only once something sits below the
                // header, so that page is never left empty.
                var changes = first || next != day;
                var required = (changes ? 30 : 0) + row;
                if (y + required > lowest && y > top + 1)
                {
                    if (pageNumber != 1 || y > firstTop)
                    {
                        NewPage();
                        // When a day carries over onto a new page, its heading is repeated with
                        // "(continued)". When the day changes instead, the normal heading below is
                        // drawn.
                        if (!changes) Heading(next, true);
                    }
                }
                if (changes)
                {
                    Heading(next, false);
                    day = next;
                    first = false;
                }
                if (canvas is not null)
                {
                    // The row has three parts: the hours column at the left, a calendar-colored
                    // dot at x 166, and the title and secondary line starting at x 178.
                    hoursFont.Draw(canvas, Trim(PdfHours(item, zone), 28), margin + 8, y + 12, mutedPaint);
                    using var dot = new SKPaint { Color = CalendarDot(item), IsAntialias = true };
                    canvas.DrawCircle(166, y + 8.5f, 4, dot);
                    const float titleX = 178;
                    bodyFont.Draw(canvas, Trim(item.Title, 80), titleX, y + 12, bodyPaint);
                    // The secondary line joins the calendar name, location and recurrence with " ·
                    // ", skipping any that are blank.
                    var secondary = string.Join(" · ", new[] { item.CalendarName, item.Location, item.Recurrence }
                        .Where(part => !string.IsNullOrWhiteSpace(part)));
                    mutedFont.Draw(canvas, Trim(secondary, 100), titleX, y + 25, mutedPaint);
                    canvas.DrawLine(titleX, y + row - 4, width - margin, y + row - 4, rulePaint);
                }
                y += row;
            }
            // This closes the last page, and the returned count is what the counting pass supplies
            // as totalPages.
            Footer();
            return pageNumber;
        }
    }

    /// <summary>
    /// Returns an empty string when no event has a date. When the earliest and latest days format
    /// the same, only one date is shown.
    /// </summary>
    private static string DateSpan(IReadOnlyList<CalendarEvent> events, TimeZoneInfo zone)
    {
        var dates = events.Select(item => PdfDay(item, zone)).OfType<DateTime>().ToArray();
        if (dates.Length == 0) return string.Empty;
        var first = dates.Min().ToString("d", CultureInfo.CurrentCulture);
        var last = dates.Max().ToString("d", CultureInfo.CurrentCulture);
        return " · " + (first == last ? first : first + " – " + last);
    }

    /// <summary>
    /// A parsable calendar color is used and forced fully opaque. Otherwise the calendar name is
    /// hashed with 32-bit FNV-1a over its UTF-16 chars, and the hash picks one of seven fallback
    /// colors. The same name therefore always gets the same color. Unchecked arithmetic lets the
    /// multiplication wrap.
    /// </summary>
    private static SKColor CalendarDot(CalendarEvent item)
    {
        if (!string.IsNullOrEmpty(item.CalendarColor) && SKColor.TryParse(item.CalendarColor, out var parsed))
            return parsed.WithAlpha(255);
        SKColor[] fallback =
        [
            new SKColor(31, 111, 178), new SKColor(217, 72, 59), new SKColor(46, 125, 50),
            new SKColor(142, 68, 173), new SKColor(224, 138, 0), new SKColor(0, 124, 137),
            new SKColor(173, 20, 87),
        ];
        unchecked { var hash = 2166136261u; foreach (var ch in item.CalendarName) hash = (hash ^ ch) * 16777619u; return fallback[hash % (uint)fallback.Length]; }
    }

    /// <summary>
    /// Text within the limit is returned unchanged. Longer text keeps only whole text elements that
    /// end within limit − 1 chars, then gets an ellipsis, so the result is at most limit chars and
    /// never splits a combined character. For example, "abcdefg" with a limit of 5 becomes "abcd…".
    /// </summary>
    private static string Trim(string value, int limit)
    {
        if (value.Length <= limit) return value;
        var end = 0;
        var elements = StringInfo.GetTextElementEnumerator(value);
        while (elements.MoveNext() && elements.ElementIndex + elements.GetTextElement().Length <= limit - 1)
            end = elements.ElementIndex + elements.GetTextElement().Length;
        return value[..end] + "…";
    }
}
