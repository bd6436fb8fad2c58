/*
 * Supports the health export: it loads heartbeat series and their record links from the SQLite
 * store, reads hearing-test payloads, and renders both as XML fragments and CSV files, plus
 * profile, Medical ID and per-recording CSV content. LoadReferencesAsync fills _profile, _notes,
 * _beatSeries and _beatsByRecord, so it must run before AppendBeats, WriteBeatsAsync,
 * WriteHearingTest, NotesLine or RecordingFile use them. The shared builders _line and _children
 * are cleared and refilled by each writer, so two writes must not interleave. Every text value
 * passes through Csv or Xml before it reaches a file.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Valdetec.Core.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

internal sealed partial class HealthExporter
{
    private static readonly DateOnly DayIndexEpoch = new(1858, 11, 17);

    private static readonly string[] Weekdays =
    [
        "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"
    ];

    /// <summary>
    /// RecordingFile uses this encoding, so its bytes carry no byte-order mark. The exported CSV
    /// files use Utf8WithMark and start with one.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoMark = new(false);
    private static readonly UTF8Encoding Utf8WithMark = new(true);

    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static readonly string[] WorkoutKinds =
    [
        string.Empty, "AmericanFootball", "Archery", "AustralianFootball", "Badminton", "Baseball", "Basketball",
        "Bowling", "Boxing", "Climbing", "Cricket", "CrossTraining", "Curling", "Cycling", "Dance",
        "DanceInspiredTraining", "Elliptical", "EquestrianSports", "Fencing", "Fishing",
        "FunctionalStrengthTraining", "Golf", "Gymnastics", "Handball", "Hiking", "Hockey", "Hunting", "Lacrosse",
        "MartialArts", "MindAndBody", "MixedMetabolicCardioTraining", "PaddleSports", "Play",
        "PreparationAndRecovery", "Racquetball", "Rowing", "Rugby", "Running", "Sailing", "SkatingSports",
        "SnowSports", "Soccer", "Softball", "Squash", "StairClimbing", "SurfingSports", "Swimming", "TableTennis",
        "Tennis", "TrackAndField", "TraditionalStrengthTraining", "Volleyball", "Walking", "WaterFitness",
        "WaterPolo", "WaterSports", "Wrestling", "Yoga", "Barre", "CoreTraining", "CrossCountrySkiing",
        "DownhillSkiing", "Flexibility", "HighIntensityIntervalTraining", "JumpRope", "Kickboxing", "Pilates",
        "Snowboarding", "Stairs", "StepTraining", "WheelchairWalkPace", "WheelchairRunPace", "TaiChi",
        "MixedCardio", "HandCycling", "DiscSports", "FitnessGaming", "CardioDance", "SocialDance", "Pickleball",
        "Cooldown"
    ];

    private static readonly string[] WorkoutEventKinds =
    [
        string.Empty, "Pause", "Resume", "Lap", "Marker", "MotionPaused", "MotionResumed", "Segment",
        "PauseOrResumeRequest"
    ];

    /// <summary>
    /// Rounds to the nearest integer with .NET's default banker's rounding, so 2.5 gives "2" and
    /// 3.5 gives "4". Null, NaN and infinities give an empty string.
    /// </summary>
    private static string Whole(double? value) => value is { } number && double.IsFinite(number)
        ? Math.Round(number).ToString("0", CultureInfo.InvariantCulture)
        : string.Empty;

    /// <summary>
    /// A missing stored value stays null instead of being converted.
    /// </summary>
    private static double? Converted(HealthUnit unit, double? stored) => stored is { } value
        ? unit.Convert(value)
        : null;

    /// <summary>
    /// The profile and notes always load. The heartbeat tables are read only when binary_samples
    /// exists; otherwise the beat collections keep whatever they already hold.
    /// </summary>
    private async Task LoadReferencesAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        _profile = await HealthProfile.LoadAsync(connection, cancellationToken).ConfigureAwait(false);
        _notes = await HealthNotes.LoadAsync(connection, cancellationToken).ConfigureAwait(false);
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "binary_samples").ConfigureAwait(false))
            return;

        try
        {
            // Maps each series sample's data_id to its decoded series, so the association query
            // below can link records to series by id.
            var bySeries = new Dictionary<long, BeatSeries>();
            await using (var command = connection.CreateCommand())
            {
                // "IS NOT 2" also keeps rows whose object type is NULL, because SQLite's IS NOT
                // compares NULL as an ordinary value. Ordering by start_date keeps _beatSeries
                // chronological, and WriteBeatsAsync relies on that order for its CSV rows.
                command.CommandText =
                    """
                    SELECT s.data_id, s.start_date, b.payload
                    FROM binary_samples b
                    JOIN samples s ON s.data_id = b.data_id
                    JOIN objects o ON o.data_id = b.data_id
                    WHERE s.data_type = $type AND o.type IS NOT 2 AND s.start_date IS NOT NULL AND b.payload IS NOT NULL
                    ORDER BY s.start_date
                    """;
                command.Parameters.AddWithValue("$type", BeatSeriesType);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var beats = HealthPayloads.Beats(reader.GetFieldValue<byte[]>(2));
                    // Payloads that decode to no beats are dropped, so they are neither exported
                    // nor linkable.
                    if (beats.Count == 0)
                        continue;
                    var series = new BeatSeries(reader.GetDouble(1), beats);
                    _beatSeries.Add(series);
                    // Indexer assignment, so a repeated data_id keeps the series read last.
                    bySeries[reader.GetInt64(0)] = series;
                }
            }

            // Skipped when no series loaded or the associations table is absent, leaving
            // _beatsByRecord empty.
            if (bySeries.Count > 0 && await SimpleCategoryDatabase.TableExistsAsync(connection, "associations").ConfigureAwait(false))
            {
                await using var command = connection.CreateCommand();
                command.CommandText =
                    """
                    SELECT a.source_object_id, a.destination_object_id
                    FROM associations a
                    JOIN samples s ON s.data_id = a.destination_object_id
                    WHERE s.data_type = $type AND a.deleted = 0
                    """;
                command.Parameters.AddWithValue("$type", BeatSeriesType);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Null ids and links to series that were not loaded are ignored. If one source
                    // record links to several series, the last row read wins.
                    if (!reader.IsDBNull(0)
                        && !reader.IsDBNull(1)
                        && bySeries.TryGetValue(reader.GetInt64(1), out var series))
                    {
                        _beatsByRecord[reader.GetInt64(0)] = series;
                    }
                }
            }
        }
        catch (SqliteException)
        {
            // Any SQL failure discards both collections, so no series is left half-linked. The
            // profile and notes loaded above are kept.
            _beatSeries.Clear();
            _beatsByRecord.Clear();
        }
    }

    /// <summary>
    /// Writes nothing unless the record has a linked series. The loop starts at index 1 because
    /// each rate needs the previous beat's time.
    /// </summary>
    private void AppendBeats(StringBuilder text, long record)
    {
        if (!_beatsByRecord.TryGetValue(record, out var series))
            return;

        text.Append("  <HeartRateVariabilityMetadataList>\n");
        for (int index = 1; index < series.Beats.Count; index += 1)
        {
            var rate = Rate(series, index);
            if (rate is not { } bpm)
                continue;
            // Absolute beat time is the series start plus the beat's offset in seconds.
            var moment = Local(series.Start + series.Beats[index].Seconds);
            // The time is written in 12-hour form with hundredths, a narrow no-break space and AM
            // or PM. For example, 13:05:07.25 becomes "1:05:07.25 PM", because hour 13 fails the
            // "< 12" test.
            text.Append("   <InstantaneousBeatsPerMinute bpm=\"")
                .Append(bpm.ToString(CultureInfo.InvariantCulture))
                .Append("\" time=\"")
                .Append(moment.ToString("h:mm:ss.ff", CultureInfo.InvariantCulture))
                .Append('\u202F')
                .Append(moment.Hour < 12 ? "AM" : "PM")
                .Append("\"/>\n");
        }
        text.Append("  </HeartRateVariabilityMetadataList>\n");
    }

    /// <summary>
    /// Computes beats per minute from the gap to the previous beat, rounding halves away from zero.
    /// Beats at 0.80 s and 1.60 s give 60/0.8 = 75, and a 0.9 s interval gives 66.67, which rounds
    /// to 67. A beat flagged as following a gap, or an interval of zero or less, yields null, so
    /// there is no division by zero and no negative rate. Callers must pass index ≥ 1.
    /// </summary>
    private static long? Rate(BeatSeries series, int index)
    {
        var beat = series.Beats[index];
        var interval = beat.Seconds - series.Beats[index - 1].Seconds;
        return !beat.AfterGap && !(interval <= 0)
            ? (long)Math.Round(60 / interval, MidpointRounding.AwayFromZero)
            : null;
    }

    /// <summary>
    /// Writes one CSV row per beat across all series and returns the number of series. When nothing
    /// was loaded it returns 0 without creating the folder or file.
    /// </summary>
    private async Task<int> WriteBeatsAsync(string folder, CancellationToken cancellationToken)
    {
        if (_beatSeries.Count == 0)
            return 0;
        Directory.CreateDirectory(folder);
        // Overwrites any existing file, writes a byte-order mark and uses a 64 KiB buffer.
        await using var csv = new StreamWriter(Path.Combine(folder, "HeartbeatSeries.csv"), false, Utf8WithMark, 65536);
        await csv.WriteAsync("Time,Beats per minute,After a gap,Series start,Seconds from start\n").ConfigureAwait(false);
        foreach (var series in _beatSeries)
        {
            // Cancellation is checked once per series, not per beat.
            cancellationToken.ThrowIfCancellationRequested();
            var start = Date(series.Start);
            for (int index = 0; index < series.Beats.Count; index += 1)
            {
                var beat = series.Beats[index];
                var moment = Local(series.Start + beat.Seconds);
                // _line is reused for every row, so it must be cleared before building the next
                // one.
                _line.Clear();
                _line.Append(moment.ToString("yyyy-MM-dd HH:mm:ss.ff", CultureInfo.InvariantCulture))
                    .Append(' ')
                    .Append(Offset(moment))
                    .Append(',');
                // The first beat of each series, and any beat with no computable rate, gets an
                // empty bpm cell.
                _line.Append(index > 0 && Rate(series, index) is { } bpm
                        ? bpm.ToString(CultureInfo.InvariantCulture)
                        : string.Empty)
                    .Append(',')
                    .Append(beat.AfterGap ? "Yes" : string.Empty)
                    .Append(',');
                // Every row repeats its series start, which keeps rows from different series apart
                // once they sit in one file.
                Csv(_line, start)
                    .Append(',')
                    .Append(Number(beat.Seconds))
                    .Append('\n');
                csv.Write(_line);
            }
        }

        return _beatSeries.Count;
    }

    /// <summary>
    /// Returns an empty list when binary_samples is missing or any SqliteException occurs, and
    /// partial results are discarded in the latter case. Tests come back in start-date order.
    /// </summary>
    private static async Task<List<HearingTest>> ReadHearingTestsAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        var tests = new List<HearingTest>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "binary_samples").ConfigureAwait(false))
            return tests;
        await using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT s.data_id, s.start_date, s.end_date, o.provenance, o.creation_date, b.payload
            FROM binary_samples b
            JOIN samples s ON s.data_id = b.data_id
            JOIN objects o ON o.data_id = b.data_id
            WHERE s.data_type = $type AND o.type IS NOT 2 AND s.start_date IS NOT NULL AND b.payload IS NOT NULL
            ORDER BY s.start_date
            """;
        command.Parameters.AddWithValue("$type", HearingTestType);
        try
        {
            // The reader is opened inside the try, so query errors are caught as well as read
            // errors.
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var points = HealthPayloads.Hearing(reader.GetFieldValue<byte[]>(5));
                if (points.Count == 0)
                    continue;
                var start = reader.GetDouble(1);
                // A missing end date falls back to the start, so the test spans zero time. A
                // missing creation date stays null.
                tests.Add(new HearingTest(
                    reader.GetInt64(0),
                    start,
                    reader.IsDBNull(2) ? start : reader.GetDouble(2),
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetDouble(4),
                    points));
            }
        }
        catch (SqliteException)
        {
            tests.Clear();
        }

        return tests;
    }

    /// <summary>
    /// Builds the whole Audiogram element in _line and writes it with one call, so _line is
    /// overwritten.
    /// </summary>
    private void WriteHearingTest(StreamWriter export, HearingTest test)
    {
        // Adds attributes for one ear, prefixed with its name, such as leftEarValue and
        // leftEarUnit. An absent ear adds nothing. Masked and the clamping bounds appear only when
        // present.
        void Ear(string name, HearingEar? ear, string unit)
        {
            if (ear is not { } value)
                return;
            _line.Append(' ')
                .Append(name)
                .Append("Value=\"")
                .Append(HealthPayloads.General(value.Level))
                .Append("\" ")
                .Append(name)
                .Append("Unit=\"");
            Xml(_line, unit).Append('"');
            if (value.Masked is { } masked)
                _line.Append(' ').Append(name).Append("Masked=\"").Append(masked ? "YES" : "NO").Append('"');
            if (value.LowerBound is { } lower)
                _line.Append(' ').Append(name).Append("ClampingRangeLowerBound=\"").Append(HealthPayloads.General(lower)).Append('"');
            if (value.UpperBound is { } upper)
                _line.Append(' ').Append(name).Append("ClampingRangeUpperBound=\"").Append(HealthPayloads.General(upper)).Append('"');
        }

        _line.Clear();
        _line.Append(" <Audiogram type=\"HKDataTypeIdentifierAudiogram\"")
            .Append(SourceAttributes(test.Provenance));
        // creationDate is emitted only when the source row had one.
        if (test.Created is { } created)
            _line.Append(" creationDate=\"").Append(Date(created)).Append('"');
        _line.Append(" startDate=\"").Append(Date(test.Start))
            .Append("\" endDate=\"").Append(Date(test.End)).Append("\">\n");
        // Note entries come before the sensitivity points, indented two spaces.
        _notes.AppendEntries(_line, test.Id, "  ");
        foreach (var point in test.Points)
        {
            _line.Append("  <SensitivityPoint frequencyValue=\"")
                .Append(HealthPayloads.General(point.Frequency))
                .Append("\" frequencyUnit=\"");
            Xml(_line, point.FrequencyUnit).Append('"');
            Ear("leftEar", point.Left, point.LevelUnit);
            Ear("rightEar", point.Right, point.LevelUnit);
            // Each point is a self-closing element, even when both ears are absent.
            _line.Append("/>\n");
        }

        _line.Append(" </Audiogram>\n");
        export.Write(_line);
    }

    /// <summary>
    /// Builds the entire CSV in memory, with one row per sensitivity point; each row repeats its
    /// test's date, source and notes. Nothing is written when there are no tests.
    /// </summary>
    private async Task WriteHearingCsvAsync(
        string path,
        List<HearingTest> tests,
        CancellationToken cancellationToken)
    {
        if (tests.Count == 0)
            return;

        var csv = new StringBuilder();
        csv.Append("Tested,Frequency (Hz),Left ear (dBHL),Right ear (dBHL),Left ear at least,Left ear at most,Right ear at least,Right ear at most,Source,Notes\n");
        foreach (var test in tests)
        {
            foreach (var point in test.Points)
            {
                Csv(csv, Date(test.Start)).Append(',');
                csv.Append(Number(point.Frequency)).Append(',');
                // A missing ear leaves its level cell empty. The bound columns below use ?. so a
                // missing ear or bound also stays empty.
                csv.Append(point.Left is { } left ? Number(left.Level) : string.Empty).Append(',');
                csv.Append(point.Right is { } right ? Number(right.Level) : string.Empty).Append(',');
                csv.Append(point.Left?.LowerBound is { } leftLower ? Number(leftLower) : string.Empty).Append(',');
                csv.Append(point.Left?.UpperBound is { } leftUpper ? Number(leftUpper) : string.Empty).Append(',');
                csv.Append(point.Right?.LowerBound is { } rightLower ? Number(rightLower) : string.Empty).Append(',');
                csv.Append(point.Right?.UpperBound is { } rightUpper ? Number(rightUpper) : string.Empty).Append(',');
                Csv(csv, lookups.SourceName(test.Provenance)).Append(',');
                // NotesLine reuses _children, so its result is copied into a string before the
                // next call.
                Csv(csv, NotesLine(test.Id)).Append('\n');
            }
        }

        await File.WriteAllTextAsync(path, csv.ToString(), Utf8WithMark, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Produces a CSV with a header block of label/value rows, blank separator lines, the lead and
    /// unit, then one microvolt sample per line, returned as UTF-8 bytes without a byte-order mark.
    /// Initial capacity assumes about nine characters per sample.
    /// </summary>
    private byte[] RecordingFile(
        HeartRecording recording,
        double start,
        long classification,
        long symptoms,
        string version,
        string product)
    {
        var csv = new StringBuilder(recording.Microvolts.Length * 9);
        csv.Append("Name,");
        Csv(csv, _profile.Name ?? string.Empty).Append('\n')
            .Append("Date of Birth,");
        Csv(csv, _profile.BirthDateWords).Append('\n')
            .Append("Recorded Date,")
            .Append(Date(start)).Append('\n')
            .Append("Classification,");
        // Only codes 3 and 7 get names. Any other code is written as "Code n", while a symptoms
        // value of 0 leaves that cell empty.
        Csv(csv, classification switch
            {
                3 => "Sinus Rhythm",
                7 => "High Heart Rate",
                _ => string.Create(CultureInfo.InvariantCulture, $"Code {classification}")
            }).Append('\n')
            .Append("Symptoms,");
        csv.Append(symptoms != 0 ? string.Create(CultureInfo.InvariantCulture, $"Code {symptoms}") : string.Empty).Append('\n')
            .Append("Software Version,");
        Csv(csv, version).Append('\n').Append("Device,");
        Csv(csv, product).Append('\n')
            .Append("Sample Rate,")
            .Append(HealthPayloads.General(recording.SamplesPerSecond))
            .Append(" hertz\n\n\n")
            .Append("Lead,")
            .Append(recording.Lead == 1 ? "Lead I" : string.Create(CultureInfo.InvariantCulture, $"Lead {recording.Lead}"))
            .Append('\n')
            .Append("Unit,µV\n\n");
        foreach (var value in recording.Microvolts)
        {
            // Rounds to three decimals, halves to even, and "0.###" drops trailing zeros: 12.3456
            // becomes "12.346" and 5.0 becomes "5".
            csv.Append(Math.Round(value, 3, MidpointRounding.ToEven).ToString("0.###", CultureInfo.InvariantCulture))
                .Append('\n');
        }

        return Utf8NoMark.GetBytes(csv.ToString());
    }

    /// <summary>
    /// Returns which of the two files were written. Each file is written only when it has at least
    /// one row.
    /// </summary>
    private async Task<(bool Profile, bool Medical)> WriteProfileAsync(string root, CancellationToken cancellationToken)
    {
        var profile = _profile.Rows(exportOptions.Metric);
        if (profile.Count > 0)
        {
            await File.WriteAllTextAsync(
                Path.Combine(root, "Profile.csv"),
                Table(profile),
                Utf8WithMark,
                cancellationToken).ConfigureAwait(false);
        }

        // Without a fileReader, null is passed to MedicalId. Otherwise the read is capped at
        // MaximumMedicalIdBytes.
        var medicalBytes = fileReader is null
            ? null
            : await fileReader(MedicalIdPath, MaximumMedicalIdBytes, cancellationToken)
                .ConfigureAwait(false);
        var medical = HealthProfile.MedicalId(medicalBytes);
        if (medical.Count > 0)
        {
            await File.WriteAllTextAsync(
                Path.Combine(root, "Medical ID.csv"),
                Table(medical),
                Utf8WithMark,
                cancellationToken).ConfigureAwait(false);
        }

        return (profile.Count > 0, medical.Count > 0);
    }

    /// <summary>
    /// Turns field/value pairs into a two-column CSV with a header row. Both cells pass through
    /// Csv.
    /// </summary>
    private static string Table(List<(string Field, string Value)> rows)
    {
        var text = new StringBuilder("Field,Value\n");
        foreach (var (field, value) in rows)
        {
            Csv(text, field).Append(',');
            Csv(text, value).Append('\n');
        }

        return text.ToString();
    }

    /// <summary>
    /// Clears and reuses _children. The returned string is a copy, so later calls do not change it.
    /// </summary>
    private string NotesLine(long record)
    {
        _children.Clear();
        _notes.AppendLine(_children, record, Date);
        return _children.ToString();
    }

    /// <summary>
    /// Formats the UTC offset as a sign plus hhmm: -5:30 gives "-0530" and zero gives "+0000". Abs
    /// is needed because a negative TimeSpan reports negative Hours and Minutes.
    /// </summary>
    private static string Offset(DateTimeOffset moment)
    {
        var value = moment.Offset;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{(value < TimeSpan.Zero ? '-' : '+')}{Math.Abs(value.Hours):00}{Math.Abs(value.Minutes):00}");
    }

    /// <summary>
    /// Escapes a value for a double-quoted XML attribute and returns the same builder. Tab, LF and
    /// CR become spaces. Other control characters, U+FFFE, U+FFFF and every surrogate are dropped,
    /// so characters outside the Basic Multilingual Plane, such as emoji, vanish entirely.
    /// </summary>
    internal static StringBuilder Xml(StringBuilder text, string value)
    {
        foreach (var character in value)
        {
            switch (character)
            {
                case '&':
                    text.Append("&amp;");
                    break;
                case '<':
                    text.Append("&lt;");
                    break;
                case '>':
                    text.Append("&gt;");
                    break;
                case '"':
                    text.Append("&quot;");
                    break;
                case '\t' or '\n' or '\r':
                    text.Append(' ');
                    break;
                default:
                    if (character >= 0x20 && character is not '\ufffe' and not '\uffff' && !char.IsSurrogate(character))
                        text.Append(character);
                    break;
            }
        }

        return text;
    }

    /// <summary>
    /// Quotes a field that contains a comma, quote, CR or LF, doubling inner quotes. A value
    /// starting with +, -, = or @ that does not parse as a number is also quoted and prefixed with
    /// an apostrophe, so a spreadsheet shows it as text. "=SUM(A1)" becomes "'=SUM(A1)" inside
    /// quotes, while "-12.5" passes unchanged.
    /// </summary>
    private static StringBuilder Csv(StringBuilder text, string value)
    {
        bool spoofed = value.Length > 0
            && value[0] is '+' or '-' or '=' or '@'
            && !double.TryParse(
                value,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _);
        if (!spoofed && value.AsSpan().IndexOfAny(",\"\r\n") < 0)
            return text.Append(value);

        text.Append('"');
        if (spoofed)
            text.Append('\'');
        return text.Append(value.Replace("\"", "\"\"", StringComparison.Ordinal)).Append('"');
    }

    /// <summary>
    /// Keeps ASCII letters, digits, '-', '.' and '_', turns everything else into '_', and stops at
    /// 80 characters. "Café Run" becomes "Caf__Run". An empty input gives "unnamed"; otherwise
    /// leading and trailing dots are trimmed.
    /// </summary>
    private static string FileSafe(string value)
    {
        var text = new StringBuilder(Math.Min(value.Length, 80));
        foreach (var character in value)
        {
            if (text.Length == 80)
                break;
            text.Append(
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'
                    ? character
                    : '_');
        }

        return text.Length == 0 ? "unnamed" : text.ToString().Trim('.');
    }

    private static async Task AddEntryAsync(
        ZipArchive archive,
        string name,
        byte[] content,
        CancellationToken cancellationToken)
    {
        // Disposing the entry stream completes the entry; a ZipArchive being created allows only
        // one open entry at a time.
        await using var destination = archive.CreateEntry(name, CompressionLevel.Fastest).Open();
        await destination.WriteAsync(content, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries the plain name, then "name (2)", "name (3)" and so on, until no file or directory has
    /// that path. The directory itself is not created.
    /// </summary>
    private static string UniqueDirectory(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        int counter = 2;
        while (Directory.Exists(path) || File.Exists(path))
            path = Path.Combine(folder, string.Create(CultureInfo.InvariantCulture, $"{name} ({counter++})"));
        return path;
    }

    /// <summary>
    /// Best-effort recursive delete: IO and access errors are swallowed, and any other exception
    /// propagates.
    /// </summary>
    private static void TryDelete(string directory)
    {
        try
        {
            Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns null for a database NULL instead of letting GetString throw.
    /// </summary>
    private static string? ReadStringOrNull(int ordinal, ref AttachmentReaderScope scope) =>
        scope.reader.IsDBNull(ordinal) ? null : scope.reader.GetString(ordinal);
}
