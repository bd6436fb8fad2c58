/*
 * Exports a health database, read through a read-only SQLite connection, into a new folder. The
 * folder holds a zip with an Apple-style export.xml plus route and clinical entries, per-type CSV
 * files, part files, several side files and a read-me of counts. ExportAsync creates a uniquely
 * named root and hands the open connection to WriteAsync, which loads references first and then
 * streams each type in the overview through WriteTypeAsync. The StringBuilders _line, _children
 * and _beats are instance fields reused for every row, so two exports on one instance must not
 * overlap. The zip is filled and closed before the remaining plain files are written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Categories;
using Valdetec.Core.Plist;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// Writes apple_health_export/export.xml with its routes and clinical records
/// into a zip, and each type as a csv beside it.
internal sealed partial class HealthExporter
{
    /// <summary>
    /// Value matched against samples.data_type when reading sleep schedules.
    /// </summary>
    private const int SleepScheduleType = 198;
    /// <summary>
    /// 268435456 bytes is 256 MiB (2^28).
    /// </summary>
    private const long MaximumAttachmentBytes = 268435456;
    private const string QuantityPrefix = "HKQuantityTypeIdentifier";
    private const string CategoryPrefix = "HKCategoryTypeIdentifier";
    private const string OtherPrefix = "HKDataType";
    /// <summary>
    /// Progress is reported only when the running row count is an exact multiple of this, e.g. at
    /// 20000 and 40000, so large types do not flood the progress handler.
    /// </summary>
    private const int ProgressEvery = 20000;
    private const int BeatSeriesType = 119;
    private const int HeartRecordingType = 144;
    private const int HearingTestType = 145;
    private const string MedicalIdPath = "MedicalID/MedicalIDData.archive";
    /// <summary>
    /// 33554432 bytes is 32 MiB (2^25).
    /// </summary>
    private const long MaximumMedicalIdBytes = 33554432;
    private readonly ReadOnlyConnectionFactory connectionFactory;
    private readonly HealthLookups lookups;
    private readonly HealthOverview overview;
    private readonly HealthExportOptions exportOptions;
    /// <summary>
    /// Optional and null unless the constructor's readFile argument is supplied.
    /// </summary>
    private readonly Func<string, long, CancellationToken, Task<byte[]>>? fileReader;
    /// <summary>
    /// Falls back to the machine's local zone when the options give none.
    /// </summary>
    private readonly TimeZoneInfo _zone;
    private readonly Dictionary<long, string> _sourceAttributes = new();
    /// <summary>
    /// Scratch buffer for one output row; WriteTypeAsync clears it before each CSV line and each
    /// XML record.
    /// </summary>
    private readonly StringBuilder _line = new(512);
    private readonly Dictionary<long, BeatSeries> _beatsByRecord = new();
    private readonly List<BeatSeries> _beatSeries = new();
    /// <summary>
    /// Holds the indented note entries for the current record, so an empty buffer means the record
    /// can self-close.
    /// </summary>
    private readonly StringBuilder _children = new(256);
    /// <summary>
    /// Holds the beat children of the current record, kept apart so they can go into export.xml but
    /// be cut from the part files.
    /// </summary>
    private readonly StringBuilder _beats = new(4096);
    /// <summary>
    /// Starts as the empty set; WriteAsync reports its Count in the result.
    /// </summary>
    private HealthNotes _notes = HealthNotes.None;
    private HealthProfile _profile = HealthProfile.Empty;

    public HealthExporter(ReadOnlyConnectionFactory records, HealthLookups lookups,
        HealthOverview overview, HealthExportOptions options,
        Func<string, long, CancellationToken, Task<byte[]>>? readFile = null)
    {
        connectionFactory = records;
        this.lookups = lookups;
        this.overview = overview;
        exportOptions = options;
        fileReader = readFile;
        _zone = options.TimeZone ?? TimeZoneInfo.Local;
    }

    internal async Task<HealthExportResult> ExportAsync(string folder,
        IProgress<HealthExportProgress>? progress, CancellationToken cancellationToken)
    {
        // The root comes from UniqueDirectory, called with the "Health export" base name under the
        // chosen folder.
        var root = UniqueDirectory(folder, "Health export");
        Directory.CreateDirectory(root);
        try
        {
            var connection = await connectionFactory.OpenAsync(cancellationToken)
                .ConfigureAwait(false);
            // The connection is disposed asynchronously when this scope ends, including when
            // WriteAsync throws.
            await using var connectionScope = connection.ConfigureAwait(false);
            return await WriteAsync(connection, root, progress, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, cancellation included, removes the partly written root before the
            // original exception is rethrown with its stack intact.
            TryDelete(root);
            throw;
        }
    }

    private async Task<HealthExportResult> WriteAsync(SqliteConnection connection, string root,
        IProgress<HealthExportProgress>? progress, CancellationToken cancellationToken)
    {
        // Both folders are created up front because WriteTypeAsync writes CSVs and parts into them
        // directly.
        var recordsFolder = Directory.CreateDirectory(Path.Combine(root, "Records by type")).FullName;
        var partsFolder = Directory.CreateDirectory(Path.Combine(root, "Apple format in parts")).FullName;
        // The progress total is the overview's sample count, but rows with neither a quantity nor
        // a category value are skipped and rows filtered by the query never arrive, so the final
        // written count can stay below it.
        var total = overview.Types.Sum(type => type.Samples);
        long written = 0;
        var typesWritten = 0;
        var parts = 0;
        var unconfirmed = new List<int>();
        progress?.Report(new HealthExportProgress("Notes kept with records", 0, total));
        // Runs before any row is written, after the first progress stage has been reported.
        await LoadReferencesAsync(connection, cancellationToken).ConfigureAwait(false);
        List<HearingTest> hearing;
        List<Workout> workouts;
        List<(string, byte[])> clinical;
        int recordings;
        // CreateNew throws if the file already exists; the root is freshly created, so it does not
        // normally exist.
        var archiveStream = new FileStream(Path.Combine(root, "Apple Health export.zip"),
            FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await using (archiveStream.ConfigureAwait(false))
        using (var archive = new ZipArchive(archiveStream, ZipArchiveMode.Create))
        {
            // ZipArchive in Create mode allows only one open entry at a time, so this stream and
            // its writer are closed before any route or clinical entry is added below.
            var exportStream = archive.CreateEntry("apple_health_export/export.xml",
                CompressionLevel.Fastest).Open();
            await using (exportStream.ConfigureAwait(false))
            {
                // No byte-order mark, with a 64 KiB buffer.
                var export = new StreamWriter(exportStream, Utf8NoMark, 65536);
                await using (export.ConfigureAwait(false))
                {
                    WriteHead(export);
                    foreach (var summary in overview.Types)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // The callback gets the count for this type only; adding it to before
                        // keeps written cumulative across types.
                        var before = written;
                        var stage = summary.Type?.Name ?? TypeLabel(summary.Code);
                        progress?.Report(new HealthExportProgress(stage, written, total));
                        parts += await WriteTypeAsync(connection, summary, export, recordsFolder, partsFolder,
                            count =>
                            {
                                written = before + count;
                                if (count % ProgressEvery == 0)
                                {
                                    progress?.Report(new HealthExportProgress(stage, written, total));
                                }
                            }, cancellationToken).ConfigureAwait(false);
                        // A type counts only if it produced a row; types with no known definition
                        // still get a CSV and are listed as unconfirmed.
                        if (written > before)
                        {
                            typesWritten++;
                            if (summary.Type is null)
                            {
                                unconfirmed.Add(summary.Code);
                            }
                        }
                    }

                    progress?.Report(new HealthExportProgress("Hearing tests", written, total));
                    hearing = await ReadHearingTestsAsync(connection, cancellationToken).ConfigureAwait(false);
                    foreach (var test in hearing)
                    {
                        WriteHearingTest(export, test);
                    }
                    progress?.Report(new HealthExportProgress("Workouts", written, total));
                    workouts = await LoadWorkoutsAsync(connection, cancellationToken).ConfigureAwait(false);
                    foreach (var workout in workouts)
                    {
                        WriteWorkout(export, workout);
                    }
                    foreach (var daily in await ReadSummariesAsync(connection, cancellationToken).ConfigureAwait(false))
                    {
                        WriteSummary(export, daily);
                    }
                    // Hearing tests, workouts and daily summaries must all be written before this
                    // closing tag ends the document.
                    await export.WriteAsync("</HealthData>\n").ConfigureAwait(false);
                }
            }

            var routesFolder = Path.Combine(root, "Workout routes");
            // The route folder is created only when at least one workout has a route file; each
            // route goes both to disk and into the zip.
            foreach (var workout in workouts.Where(workout => workout.RouteFile is not null))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var route = await ReadRouteAsync(connection, workout, cancellationToken).ConfigureAwait(false);
                Directory.CreateDirectory(routesFolder);
                await File.WriteAllBytesAsync(Path.Combine(routesFolder, workout.RouteFile!), route, cancellationToken)
                    .ConfigureAwait(false);
                await AddEntryAsync(archive, "apple_health_export/workout-routes/" +
                    workout.RouteFile, route, cancellationToken).ConfigureAwait(false);
            }

            progress?.Report(new HealthExportProgress("ECG recordings", written, total));
            // The ECG export receives the still-open archive, so it must run before the using
            // block closes it.
            recordings = await ExportElectrocardiogramsAsync(connection,
                Path.Combine(root, "Electrocardiograms"), archive, cancellationToken).ConfigureAwait(false);

            progress?.Report(new HealthExportProgress("Clinical records", written, total));
            clinical = await ReadClinicalAsync(connection, cancellationToken).ConfigureAwait(false);
            var clinicalFolder = Path.Combine(root, "Clinical records");
            // The clinical bytes are written unchanged to both the folder and the zip entry.
            foreach (var (name, cipher) in clinical)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Directory.CreateDirectory(clinicalFolder);
                await File.WriteAllBytesAsync(Path.Combine(clinicalFolder, name), cipher, cancellationToken)
                    .ConfigureAwait(false);
                await AddEntryAsync(archive, "apple_health_export/clinical-records/" + name, cipher,
                    cancellationToken).ConfigureAwait(false);
            }
        }

        // The archive is closed from here on, so everything below writes plain files only.
        progress?.Report(new HealthExportProgress("Beat-to-beat readings", written, total));
        var beatSeries = await WriteBeatsAsync(Path.Combine(root, "Readings within records"),
            cancellationToken).ConfigureAwait(false);
        await WriteHearingCsvAsync(Path.Combine(root, "Hearing tests.csv"), hearing, cancellationToken)
            .ConfigureAwait(false);
        var (profile, medical) = await WriteProfileAsync(root, cancellationToken).ConfigureAwait(false);
        progress?.Report(new HealthExportProgress("Clinical attachments", written, total));
        var (attachments, unreadAttachments) = await ExportFilesAsync(connection,
            Path.Combine(root, "Clinical attachments"), cancellationToken).ConfigureAwait(false);
        var signed = await ExportHealthCardsAsync(connection, Path.Combine(root, "Signed health records"),
            cancellationToken).ConfigureAwait(false);
        var schedules = await WriteSleepSchedulesAsync(connection,
            Path.Combine(root, "Sleep schedules.csv"), cancellationToken).ConfigureAwait(false);
        await WriteWorkoutsCsvAsync(Path.Combine(root, "Workouts.csv"), workouts, cancellationToken).ConfigureAwait(false);
        await WriteDaysCsvAsync(Path.Combine(root, "Daily totals.csv"), cancellationToken).ConfigureAwait(false);
        var routes = workouts.Count(workout => workout.RouteFile is not null);
        // Counts come from the loops above; routes counts only workouts that have a route file.
        var result = new HealthExportResult(root, written, typesWritten, unconfirmed, workouts.Count,
            routes, clinical.Count, parts, overview.Days.Count)
        {
            HeartRecordings = recordings,
            BeatSeries = beatSeries,
            HearingTests = hearing.Count,
            Notes = _notes.Count,
            HasProfile = profile,
            HasMedicalId = medical,
            ClinicalAttachments = attachments,
            UnreadAttachments = unreadAttachments,
            SignedRecords = signed,
            SleepSchedules = schedules,
        };
        // The read-me is built from the finished result and written with a byte-order mark.
        await File.WriteAllTextAsync(Path.Combine(root, "Read me.txt"), ReadMe(result), Utf8WithMark, cancellationToken)
            .ConfigureAwait(false);
        progress?.Report(new HealthExportProgress("Done", written, total));
        return result;
    }

    /// <summary>
    /// Streams one data type's samples in start then end order, writing every usable row to the
    /// type's CSV and, for known types, an XML record to export.xml and to a part writer. Returns
    /// the number of parts written, or 0 when no known-type record was produced.
    /// </summary>
    private async Task<int> WriteTypeAsync(SqliteConnection connection, HealthTypeSummary summary,
        StreamWriter export, string recordsFolder, string partsFolder, Action<long> wrote,
        CancellationToken cancellationToken)
    {
        var type = summary.Type;
        // Null for unknown types, which then keep raw quantities and an empty unit.
        var unit = type?.UnitFor(exportOptions.Metric);
        // The label names the CSV, the part files and any series file for this type.
        var label = type is null ? TypeLabel(summary.Code) : ShortName(type.Identifier);
        using var command = connection.CreateCommand();
        // The LEFT JOINs let a row carry a quantity, a category value or neither. SQLite's IS NOT
        // treats NULL as a value, so rows whose object type is NULL are kept.
        command.CommandText = """
            SELECT s.start_date, s.end_date, o.provenance, o.creation_date, q.quantity, c.value, s.data_id
            FROM samples s
            JOIN objects o ON o.data_id = s.data_id
            LEFT JOIN quantity_samples q ON q.data_id = s.data_id
            LEFT JOIN category_samples c ON c.data_id = s.data_id
            WHERE s.data_type = $type AND o.type IS NOT 2 AND s.start_date IS NOT NULL
            ORDER BY s.start_date, s.end_date
            """;
        command.Parameters.AddWithValue("$type", summary.Code);
        StreamWriter? csv = null;
        PartWriter? part = null;
        long count = 0;
        try
        {
            var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = reader.ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var isQuantity = !reader.IsDBNull(4);
                // A row with neither value is dropped and not counted, so it never reaches the
                // progress callback.
                if (!isQuantity && reader.IsDBNull(5))
                {
                    continue;
                }
                var start = reader.GetDouble(0);
                // A missing end date falls back to the start, giving a zero-length sample.
                var end = reader.IsDBNull(1) ? start : reader.GetDouble(1);
                var provenance = reader.GetInt64(2);
                // A missing creation date becomes empty, which also leaves out the creationDate
                // attribute below.
                var created = reader.IsDBNull(3) ? string.Empty : Date(reader.GetDouble(3));
                string value, unitText;
                if (isQuantity)
                {
                    var raw = reader.GetDouble(4);
                    value = Number(unit is null ? raw : unit.Convert(raw));
                    unitText = unit?.Unit ?? string.Empty;
                }
                else
                {
                    var raw = reader.GetInt64(5);
                    value = type is null ? raw.ToString(CultureInfo.InvariantCulture) : type.CategoryValue(raw);
                    unitText = string.Empty;
                }
                var startText = Date(start);
                var endText = Date(end);
                // The CSV is opened only on the first usable row, so a type with none leaves no
                // file behind.
                if (csv is null)
                {
                    csv = new StreamWriter(Path.Combine(recordsFolder, label + ".csv"), false, Utf8WithMark, 65536);
                    await csv.WriteAsync("Start,End,Value,Unit,Source,Source version,Device,Recorded,Notes\n")
                        .ConfigureAwait(false);
                }
                var dataId = reader.GetInt64(6);
                // Fields follow the header's column order; each value goes through Csv before its
                // separator is added.
                _line.Clear();
                Csv(_line, startText).Append(',');
                Csv(_line, endText).Append(',');
                Csv(_line, value).Append(',');
                Csv(_line, unitText).Append(',');
                Csv(_line, lookups.SourceName(provenance)).Append(',');
                Csv(_line, lookups.SourceVersion(provenance)).Append(',');
                Csv(_line, lookups.Device(provenance)).Append(',');
                Csv(_line, created).Append(',');
                Csv(_line, NotesLine(dataId)).Append('\n');
                csv.Write(_line);
                // Unknown types go to the CSV only, never to export.xml or the parts.
                if (type is not null)
                {
                    _line.Clear();
                    _line.Append(" <Record type=\"").Append(type.Identifier).Append('"')
                        .Append(SourceAttributes(provenance));
                    if (isQuantity)
                    {
                        _line.Append(" unit=\"");
                        Xml(_line, unitText).Append('"');
                    }
                    if (created.Length > 0)
                    {
                        _line.Append(" creationDate=\"").Append(created).Append('"');
                    }
                    _line.Append(" startDate=\"").Append(startText).Append("\" endDate=\"")
                        .Append(endText).Append("\" value=\"");
                    Xml(_line, value).Append('"');
                    _children.Clear();
                    // Note entries are added with a two-space indent beneath the record.
                    _notes.AppendEntries(_children, dataId, "  ");
                    _beats.Clear();
                    AppendBeats(_beats, dataId);
                    // The part writer is created with the first known record, so a type with no
                    // known records adds no parts.
                    part ??= new PartWriter(this, partsFolder, label, exportOptions.PartRecords);
                    if (_children.Length == 0 && _beats.Length == 0)
                    {
                        _line.Append("/>\n");
                        export.Write(_line);
                    }
                    else
                    {
                        _line.Append(">\n").Append(_children);
                        // Marks where the children end so the beats can be cut off again for the
                        // part file.
                        var close = _line.Length;
                        _line.Append(_beats).Append(" </Record>\n");
                        export.Write(_line);
                        // The part copy drops the beat children: e.g. with 120 characters up to
                        // the notes, the length is reset to 120 and only the closing tag is added
                        // back.
                        if (_beats.Length > 0)
                        {
                            _line.Length = close;
                            _line.Append(" </Record>\n");
                        }
                    }
                    // The sample's start and end are passed along with the record text.
                    part.Write(_line, start, end);
                }
                count++;
                // Called once per counted row, so the caller's total and throttled progress stay
                // current.
                wrote(count);
            }
        }
        finally
        {
            // Runs on failure or cancellation too, so the CSV and part files are flushed and
            // closed either way.
            if (csv is not null)
            {
                await csv.DisposeAsync().ConfigureAwait(false);
            }
            part?.Dispose();
        }
        // Series readings are looked up only for types that wrote rows, and go into "Readings
        // within records" beside the records folder.
        if (count > 0 && await HasSeriesAsync(connection, summary.Code, cancellationToken).ConfigureAwait(false))
        {
            await WriteSeriesAsync(connection, summary.Code, unit,
                Path.Combine(Path.GetDirectoryName(recordsFolder)!, "Readings within records"),
                label, cancellationToken).ConfigureAwait(false);
        }
        return part?.Parts ?? 0;
    }

    /// <summary>
    /// True only when both series tables exist and at least one sample of the type has a series
    /// row; LIMIT 1 stops at the first match.
    /// </summary>
    private static async Task<bool> HasSeriesAsync(SqliteConnection connection, int type,
        CancellationToken cancellationToken)
    {
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "quantity_sample_series").ConfigureAwait(false)
            || !await SimpleCategoryDatabase.TableExistsAsync(connection, "quantity_series_data").ConfigureAwait(false))
        {
            return false;
        }
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT 1 FROM samples s JOIN quantity_sample_series qs ON qs.data_id = s.data_id
            WHERE s.data_type = $type LIMIT 1
            """;
        command.Parameters.AddWithValue("$type", type);
        // ExecuteScalarAsync yields null when no row matches.
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false) is not null;
    }

    /// <summary>
    /// Reads a keyed archive and returns the bytes of the root's "sym_key" member. Returns null
    /// when parsing fails or the member is missing or empty.
    /// </summary>
    private static byte[]? SymmetricKey(byte[] wrapped)
    {
        var archive = MessagePayloads.KeyedArchive.TryParse(wrapped, null);
        if (archive is not null
            && archive.Member(archive.Root, "sym_key").AsData() is { Length: > 0 } key)
        {
            return key.ToArray();
        }
        return null;
    }

    /// <summary>
    /// Splits a compact token into exactly three dot-separated parts and decodes the first two as
    /// base64url. When the header's "zip" is "DEF", the payload is raw-deflated and gets inflated.
    /// Returns the payload bytes only if they parse as JSON; bad JSON, bad deflate data or bad
    /// base64 give null. The third segment is only counted, never read.
    /// </summary>
    internal static byte[]? SignedContents(string token)
    {
        var segments = token.Split('.');
        if (segments.Length != 3
            || Base64Url(segments[0]) is not { } header
            || Base64Url(segments[1]) is not { } payload)
        {
            return null;
        }
        try
        {
            bool deflated;
            using (var document = JsonDocument.Parse(header))
            {
                var rootElement = document.RootElement;
                deflated = rootElement.ValueKind == JsonValueKind.Object
                    && rootElement.TryGetProperty("zip", out var zip)
                    && zip.ValueKind == JsonValueKind.String
                    && zip.GetString() == "DEF";
            }
            if (deflated)
            {
                using var inflated = new MemoryStream();
                using (var inflater = new DeflateStream(new MemoryStream(payload), CompressionMode.Decompress))
                {
                    inflater.CopyTo(inflated);
                }
                payload = inflated.ToArray();
            }
            // Parsed only to confirm the payload is well-formed JSON; the parsed document itself
            // is discarded.
            using var contents = JsonDocument.Parse(payload);
            return payload;
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException)
        {
            return null;
        }
    }

    private static byte[]? Base64Url(string text)
    {
        // Maps the URL alphabet back to standard base64, then pads to a multiple of 4, e.g. length
        // 6 gets (4 − 2) % 4 = 2 '=' and length 8 gets none. A length of 1 mod 4 gets three '=',
        // which decoding rejects.
        var padded = text.Replace('-', '+').Replace('_', '/');
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        // The padded length is an upper bound on the decoded size, so the buffer always fits and
        // is trimmed to the actual length afterwards.
        var bytes = new byte[padded.Length];
        if (!Convert.TryFromBase64String(padded, bytes, out var length))
        {
            return null;
        }
        return bytes[..length];
    }

    /// <summary>
    /// Writes one CSV row per sleep schedule sample and returns the count. Returns 0 with no file
    /// when the table is missing, no rows match or SQLite raises an error partway through, in which
    /// case rows already built are discarded.
    /// </summary>
    private async Task<int> WriteSleepSchedulesAsync(SqliteConnection connection, string path,
        CancellationToken cancellationToken)
    {
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "sleep_schedule_samples").ConfigureAwait(false))
        {
            return 0;
        }
        var text = new StringBuilder("Set on,Days,Bedtime,Wake up,For one day only,Day number as stored,Source\n");
        var count = 0;
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.start_date, o.provenance, z.monday, z.tuesday, z.wednesday, z.thursday, z.friday, z.saturday, z.sunday,
                   z.bed_hour, z.bed_minute, z.wake_hour, z.wake_minute, z.override_day_index
            FROM sleep_schedule_samples z
            JOIN samples s ON s.data_id = z.data_id
            JOIN objects o ON o.data_id = z.data_id
            WHERE s.data_type = $type AND o.type IS NOT 2 AND s.start_date IS NOT NULL
            ORDER BY s.start_date
            """;
        command.Parameters.AddWithValue("$type", SleepScheduleType);
        try
        {
            // Columns 2 to 8 are the weekday flags that IsDayEnabled tests, and FormatTime joins
            // the hour and minute columns for bedtime (9, 10) and wake up (11, 12).
            var row = new ScheduleRowReader();
            row.reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            await using var readerScope = row.reader.ConfigureAwait(false);
            while (await row.reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                var days = string.Join(' ', Weekdays.Where(row.IsDayEnabled));
                long? dayIndex = row.reader.IsDBNull(13) ? null : row.reader.GetInt64(13);
                Csv(text, Date(row.reader.GetDouble(0))).Append(',');
                // The time columns are appended without CSV quoting. An override index from 1 to
                // 1999999 becomes a date counted from DayIndexEpoch; any other value leaves the
                // date blank, though the stored number is still written, and NULL leaves both
                // columns empty.
                Csv(text, days).Append(',')
                    .Append(row.FormatTime(9, 10)).Append(',')
                    .Append(row.FormatTime(11, 12)).Append(',')
                    .Append(dayIndex is > 0 and < 2000000
                        ? DayIndexEpoch.AddDays((int)dayIndex.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : string.Empty)
                    .Append(',')
                    .Append(dayIndex?.ToString(CultureInfo.InvariantCulture))
                    .Append(',');
                Csv(text, lookups.SourceName(row.reader.GetInt64(1))).Append('\n');
                count++;
            }
        }
        catch (SqliteException)
        {
            return 0;
        }
        // The file is written only when at least one schedule was read.
        if (count > 0)
        {
            await File.WriteAllTextAsync(path, text.ToString(), Utf8WithMark, cancellationToken)
                .ConfigureAwait(false);
        }
        return count;
    }
}
