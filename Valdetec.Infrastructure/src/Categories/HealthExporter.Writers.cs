using System.Globalization;
using System.Text;
using Valdetec.Core.Categories;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The parts of export.xml Apple's own export writes beside the records (the head, workouts,
/// activity summaries and routes) and the files kept next to it.
/// </summary>
internal sealed partial class HealthExporter
{
    /// <summary>
    /// Matched against the DataType of a workout's statistics when Workouts.csv picks its energy
    /// column.
    /// </summary>
    private const int ActiveEnergyType = 10;
    /// <summary>
    /// Its statistic is in metres; Workouts.csv divides it by 1000 when the workout has no total
    /// distance.
    /// </summary>
    private const int DistanceWalkingRunningType = 8;

    /// <summary>The moment Apple seconds stand for, in UTC.</summary>
    internal static DateTimeOffset Moment(double appleSeconds) =>
        double.IsFinite(appleSeconds) && Math.Abs(appleSeconds) < 1e11 ? AppleEpoch.AddSeconds(appleSeconds) : AppleEpoch;

    /// <summary>The moment in the export's time zone.</summary>
    private DateTimeOffset Local(double appleSeconds) => TimeZoneInfo.ConvertTime(Moment(appleSeconds), _zone);

    /// <summary>"2024-03-05 07:15:00 +0100", the form of every date in Apple's export.</summary>
    private string Date(double appleSeconds)
    {
        var moment = Local(appleSeconds);
        // The literal space in the format separates the time from the offset, as in "07:15:00
        // +0100".
        return moment.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + Offset(moment);
    }

    /// <summary>A number as the export writes it: up to six significant digits, no exponent for ordinary values.</summary>
    private static string Number(double value) => HealthPayloads.General(value);

    /// <summary>The source attributes of a record, the same for every record of one provenance.</summary>
    private string SourceAttributes(long provenance)
    {
        // Cached per provenance for the exporter's lifetime, so lookups must not change during one
        // export.
        if (_sourceAttributes.TryGetValue(provenance, out var cached))
        {
            return cached;
        }

        // The leading space lets the result follow another attribute directly.
        var text = new StringBuilder(" sourceName=\"");
        Xml(text, lookups.SourceName(provenance)).Append('"');
        // A null or empty version leaves the attribute out, because the property pattern fails on
        // both.
        if (lookups.SourceVersion(provenance) is { Length: > 0 } version)
        {
            text.Append(" sourceVersion=\"");
            Xml(text, version).Append('"');
        }

        if (lookups.Device(provenance) is { Length: > 0 } device)
        {
            text.Append(" device=\"");
            Xml(text, device).Append('"');
        }

        // The assignment stores the text and returns it in one step.
        return _sourceAttributes[provenance] = text.ToString();
    }

    /// <summary>
    /// Unknown type codes are written as "Type 17" rather than dropped.
    /// </summary>
    private static string TypeLabel(int code) => "Type " + code.ToString(CultureInfo.InvariantCulture);

    /// <summary>"StepCount" for HKQuantityTypeIdentifierStepCount.</summary>
    private static string ShortName(string identifier)
    {
        // The first matching prefix wins. An identifier equal to a bare prefix keeps its full
        // text, so the name is never empty.
        foreach (var prefix in new[] { QuantityPrefix, CategoryPrefix, OtherPrefix })
        {
            if (identifier.StartsWith(prefix, StringComparison.Ordinal) && identifier.Length > prefix.Length)
            {
                return FileSafe(identifier[prefix.Length..]);
            }
        }

        return FileSafe(identifier);
    }

    /// <summary>The XML declaration, the root element, the export date and the owner's profile.</summary>
    private void WriteHead(StreamWriter writer)
    {
        // Newlines are "\n" on every platform, and the locale is fixed whatever the machine's
        // culture.
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<HealthData locale=\"en_US\">\n");
        // This is the time the file is written, not the time of the backup.
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _zone);
        writer.Write(" <ExportDate value=\"" + now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + Offset(now) + "\"/>\n");
        writer.Write(" <Me " + _profile.MeAttributes() + "/>\n");
    }

    private void WriteWorkout(StreamWriter export, Workout workout)
    {
        // _line is one shared buffer, so writes that use it must not interleave.
        _line.Clear();
        // Code 0 and codes past the table both give "Other", so entry 0 of WorkoutKinds is never
        // used.
        var kind = workout.Kind > 0 && workout.Kind < WorkoutKinds.Length ? WorkoutKinds[workout.Kind] : "Other";
        _line.Append(" <Workout workoutActivityType=\"HKWorkoutActivityType").Append(kind)
            .Append("\" duration=\"").Append(Number(workout.DurationSeconds / 60)).Append("\" durationUnit=\"min\"");
        if (workout.DistanceKilometers is { } distance)
        {
            _line.Append(" totalDistance=\"").Append(Number(distance)).Append("\" totalDistanceUnit=\"km\"");
        }

        _line.Append(SourceAttributes(workout.Provenance));
        if (workout.Created is { } created)
        {
            _line.Append(" creationDate=\"").Append(Date(created)).Append('"');
        }

        _line.Append(" startDate=\"").Append(Date(workout.Start)).Append("\" endDate=\"").Append(Date(workout.End)).Append("\">\n");
        _notes.AppendEntries(_line, workout.Id, "  ");
        foreach (var (offset, type, duration) in workout.Events)
        {
            var name = type > 0 && type < WorkoutEventKinds.Length ? WorkoutEventKinds[type] : "Marker";
            _line.Append("  <WorkoutEvent type=\"HKWorkoutEventType").Append(name).Append("\" date=\"").Append(Date(workout.Start + offset)).Append('"');
            // A zero duration, which is also what a NULL duration became on load, omits the
            // attribute.
            if (duration > 0)
            {
                _line.Append(" duration=\"").Append(Number(duration / 60)).Append("\" durationUnit=\"min\"");
            }

            _line.Append("/>\n");
        }

        foreach (var (type, sum, minimum, maximum) in workout.Statistics)
        {
            var dataType = HealthDataTypes.Find(type);
            // Statistics carry no times of their own, so each one spans the whole workout.
            _line.Append("  <WorkoutStatistics type=\"").Append(dataType?.Identifier ?? TypeLabel(type))
                .Append("\" startDate=\"").Append(Date(workout.Start)).Append("\" endDate=\"").Append(Date(workout.End))
                .Append("\" sum=\"").Append(Number(sum)).Append('"');
            if (minimum is { } low)
            {
                _line.Append(" minimum=\"").Append(Number(low)).Append('"');
            }

            if (maximum is { } high)
            {
                _line.Append(" maximum=\"").Append(Number(high)).Append('"');
            }

            _line.Append("/>\n");
        }

        if (workout.RouteFile is { } file)
        {
            // A route without its own provenance takes the workout's source attributes.
            _line.Append("  <WorkoutRoute").Append(SourceAttributes(workout.RouteProvenance ?? workout.Provenance));
            if (workout.RouteCreated is { } routeCreated)
            {
                _line.Append(" creationDate=\"").Append(Date(routeCreated)).Append('"');
            }

            _line.Append(" startDate=\"").Append(Date(workout.Start)).Append("\" endDate=\"").Append(Date(workout.End)).Append("\">\n")
                .Append("   <FileReference path=\"/workout-routes/");
            // The file name is escaped here; the folder prefix above is a fixed literal.
            Xml(_line, file).Append("\"/>\n  </WorkoutRoute>\n");
        }

        _line.Append(" </Workout>\n");
        // The whole element reaches the stream in one write.
        export.Write(_line);
    }

    /// <summary>The daily Move, Exercise and Stand rings, from activity_caches where the backup keeps them.</summary>
    private static async Task<List<Summary>> ReadSummariesAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var summaries = new List<Summary>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "activity_caches").ConfigureAwait(false))
        {
            return summaries;
        }

        // Case-insensitive to match SQLite, which compares column names without regard to case.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var probe = connection.CreateCommand())
        {
            probe.CommandText = "SELECT name FROM pragma_table_info('activity_caches')";
            await using var names = await probe.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await names.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                columns.Add(names.GetString(0));
            }
        }

        // Only the fixed literals below reach this helper, and an absent column selects NULL in
        // its place.
        string Column(string name) => columns.Contains(name) ? "ac." + name : "NULL";
        await using var command = connection.CreateCommand();
        command.CommandText = string.Create(CultureInfo.InvariantCulture, $"""
            SELECT s.start_date, {Column("energy_burned")}, {Column("energy_burned_goal")}, {Column("move_minutes")}, {Column("move_minutes_goal")},
                   {Column("brisk_minutes")}, {Column("brisk_minutes_goal")}, {Column("active_hours")}, {Column("active_hours_goal")}
            FROM activity_caches ac JOIN samples s ON s.data_id = ac.data_id
            WHERE s.start_date IS NOT NULL
            ORDER BY s.start_date
            """);
        // Any SQLite failure, even after some rows, empties the list, so summaries are all or
        // none.
        try
        {
            var row = new RecordReaderCapture { reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false) };
            await using var scope = row.reader.ConfigureAwait(false);
            while (await row.reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Column 0 is never NULL because of the WHERE clause.
                summaries.Add(new Summary(row.reader.GetDouble(0),
                    ReadDoubleOrZero(1, ref row), ReadDoubleOrZero(2, ref row), ReadDoubleOrZero(3, ref row), ReadDoubleOrZero(4, ref row),
                    ReadDoubleOrZero(5, ref row), ReadDoubleOrZero(6, ref row), ReadDoubleOrZero(7, ref row), ReadDoubleOrZero(8, ref row)));
            }
        }
        catch (SqliteException)
        {
            // Summaries in a layout this reader does not know are left out of the export.
            summaries.Clear();
        }

        return summaries;
    }

    private void WriteSummary(StreamWriter export, Summary summary)
    {
        _line.Clear();
        // The day is taken in the export's zone, so a start just after midnight UTC can fall on
        // the previous local date.
        _line.Append(" <ActivitySummary dateComponents=\"").Append(Local(summary.Day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Append("\" activeEnergyBurned=\"").Append(Number(summary.Energy))
            .Append("\" activeEnergyBurnedGoal=\"").Append(Number(summary.EnergyGoal))
            .Append("\" activeEnergyBurnedUnit=\"kcal\" appleMoveTime=\"").Append(Number(summary.MoveMinutes))
            .Append("\" appleMoveTimeGoal=\"").Append(Number(summary.MoveGoal))
            .Append("\" appleExerciseTime=\"").Append(Number(summary.Exercise))
            .Append("\" appleExerciseTimeGoal=\"").Append(Number(summary.ExerciseGoal))
            .Append("\" appleStandHours=\"").Append(Number(summary.Stand))
            .Append("\" appleStandHoursGoal=\"").Append(Number(summary.StandGoal)).Append("\"/>\n");
        export.Write(_line);
    }

    /// <summary>A workout's route as a GPX file, one track point per stored location.</summary>
    private async Task<byte[]> ReadRouteAsync(SqliteConnection connection, Workout workout, CancellationToken cancellationToken)
    {
        var gpx = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<gpx version=\"1.1\" creator=\"Apple Health Export\" xmlns=\"http://www.topografix.com/GPX/1/1\">\n <trk>\n  <name>");
        Xml(gpx, "Route " + Local(workout.Start).ToString("yyyy-MM-dd h:mm tt", CultureInfo.InvariantCulture)).Append("</name>\n  <trkseg>\n");
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT timestamp, latitude, longitude, altitude, speed, course, horizontal_accuracy, vertical_accuracy
                FROM location_series_data WHERE series_identifier = $series ORDER BY timestamp
                """;
            command.Parameters.AddWithValue("$series", workout.RouteSeries ?? -1);
            try
            {
                var row = new CsvRowCapture { Output = gpx, reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false) };
                await using var scope = row.reader.ConfigureAwait(false);
                while (await row.reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // GPX needs both coordinates on a track point, so a row missing either is
                    // dropped.
                    if (row.reader.IsDBNull(1) || row.reader.IsDBNull(2))
                    {
                        continue;
                    }

                    gpx.Append("   <trkpt lon=\"").Append(Number(row.reader.GetDouble(2))).Append("\" lat=\"").Append(Number(row.reader.GetDouble(1))).Append("\">");
                    AppendNumericElement("ele", 3, ref row);
                    if (!row.reader.IsDBNull(0))
                    {
                        // Point times are written in UTC with a "Z", unlike the offset dates of
                        // export.xml.
                        gpx.Append("<time>").Append(Moment(row.reader.GetDouble(0)).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append("</time>");
                    }

                    gpx.Append("<extensions>");
                    AppendNumericElement("speed", 4, ref row);
                    AppendNumericElement("course", 5, ref row);
                    AppendNumericElement("hAcc", 6, ref row);
                    AppendNumericElement("vAcc", 7, ref row);
                    gpx.Append("</extensions></trkpt>\n");
                }
            }
            catch (SqliteException)
            {
                // A route the reader can't read is kept as an empty track rather than dropped.
            }
        }

        gpx.Append("  </trkseg>\n </trk>\n</gpx>\n");
        return Utf8NoMark.GetBytes(gpx.ToString());
    }

    /// <summary>Each clinical record's original FHIR resource, as the JSON file Apple's export names by type and id.</summary>
    private static async Task<List<(string Name, byte[] Contents)>> ReadClinicalAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var files = new List<(string, byte[])>();
        if (!await SimpleCategoryDatabase.TableExistsAsync(connection, "original_fhir_resources").ConfigureAwait(false))
        {
            return files;
        }

        // Case-insensitive, so two names differing only in case get distinct suffixes instead of
        // clashing once unzipped.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT type, id, raw_content FROM original_fhir_resources WHERE raw_content IS NOT NULL ORDER BY ROWID";
        try
        {
            var row = new AttachmentReaderScope { reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false) };
            await using var scope = row.reader.ConfigureAwait(false);
            while (await row.reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // The resource may be stored as a blob or as text. Text is encoded as UTF-8, and
                // any other storage type is skipped.
                var contents = row.reader.GetValue(2) switch
                {
                    byte[] bytes => bytes,
                    string text => Encoding.UTF8.GetBytes(text),
                    _ => null,
                };
                if (contents is null)
                {
                    continue;
                }

                // A missing type becomes "Resource", and a missing id becomes the count of files
                // so far, so the third such file gets "-2".
                var stem = FileSafe((ReadStringOrNull(0, ref row) ?? "Resource") + "-" + (ReadStringOrNull(1, ref row) ?? files.Count.ToString(CultureInfo.InvariantCulture)));
                var name = stem + ".json";
                for (var n = 2; !names.Add(name); n++)
                {
                    name = string.Create(CultureInfo.InvariantCulture, $"{stem}_{n}.json");
                }

                files.Add((name, contents));
            }
        }
        catch (SqliteException)
        {
            // One failing row discards files already read, keeping the clinical folder all or
            // none.
            files.Clear();
        }

        return files;
    }

    private async Task WriteWorkoutsCsvAsync(string path, List<Workout> workouts, CancellationToken cancellationToken)
    {
        // With no workouts, no Workouts.csv is written.
        if (workouts.Count == 0)
        {
            return;
        }

        var text = new StringBuilder("Type,Start,End,Duration (min),Distance (km),Active energy (kcal),Source,Route\n");
        foreach (var workout in workouts)
        {
            var capture = new WorkoutCapture { workout = workout };
            var kind = workout.Kind > 0 && workout.Kind < WorkoutKinds.Length ? WorkoutKinds[workout.Kind] : "Other";
            // A recorded total distance wins. Otherwise the walking and running statistic in
            // metres is used, 5200 giving 5.2.
            var distance = workout.DistanceKilometers ?? FindStatisticValue(DistanceWalkingRunningType, ref capture) / 1000;
            Csv(text, kind).Append(',');
            Csv(text, Date(workout.Start)).Append(',');
            Csv(text, Date(workout.End)).Append(',');
            text.Append(Number(workout.DurationSeconds / 60)).Append(',');
            text.Append(distance is { } km ? Number(km) : string.Empty).Append(',');
            text.Append(FindStatisticValue(ActiveEnergyType, ref capture) is { } energy ? Number(energy) : string.Empty).Append(',');
            Csv(text, lookups.SourceName(workout.Provenance)).Append(',');
            Csv(text, workout.RouteFile ?? string.Empty).Append('\n');
        }

        await File.WriteAllTextAsync(path, text.ToString(), Utf8WithMark, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The daily totals the overview shows, one row a day.</summary>
    private async Task WriteDaysCsvAsync(string path, CancellationToken cancellationToken)
    {
        // With no days, no file is written.
        if (overview.Days.Count == 0)
        {
            return;
        }

        string Cell(double? value) => value is { } number ? Number(number) : string.Empty;
        var text = new StringBuilder("Date,Steps,Distance (km),Flights climbed,Active energy (kcal),Resting energy (kcal),Exercise (min),Stand hours,Sleep (h),Resting heart rate (bpm)\n");
        foreach (var day in overview.Days)
        {
            text.Append(day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
                .Append(Cell(day.Steps)).Append(',')
                .Append(Cell(day.DistanceMeters / 1000)).Append(',')
                .Append(Cell(day.FlightsClimbed)).Append(',')
                .Append(Cell(day.ActiveEnergyKilocalories)).Append(',')
                .Append(Cell(day.RestingEnergyKilocalories)).Append(',')
                .Append(Cell(day.ExerciseMinutes)).Append(',')
                .Append(Cell(day.StandHours)).Append(',')
                .Append(Cell(day.SleepHours)).Append(',')
                .Append(Cell(day.RestingHeartRate)).Append('\n');
        }

        await File.WriteAllTextAsync(path, text.ToString(), Utf8WithMark, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The readings a record holds within it, such as each heart rate of a workout, one file per type.</summary>
    private async Task WriteSeriesAsync(SqliteConnection connection, int type, HealthUnit? unit, string folder, string label,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.start_date, d.timestamp, d.value
            FROM samples s
            JOIN quantity_sample_series qs ON qs.data_id = s.data_id
            JOIN quantity_series_data d ON d.series_identifier = qs.hfd_key
            WHERE s.data_type = $type
            ORDER BY s.start_date, d.timestamp
            """;
        command.Parameters.AddWithValue("$type", type);
        var text = new StringBuilder("Record start,Reading time,Value,Unit\n");
        var count = 0;
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // A reading needs a value, but a missing record start or reading time only leaves
                // that cell empty.
                if (reader.IsDBNull(2))
                {
                    continue;
                }

                var raw = reader.GetDouble(2);
                Csv(text, reader.IsDBNull(0) ? string.Empty : Date(reader.GetDouble(0))).Append(',');
                Csv(text, reader.IsDBNull(1) ? string.Empty : Date(reader.GetDouble(1))).Append(',');
                // Without a unit the raw value is written and the Unit column stays empty.
                text.Append(Number(unit is null ? raw : unit.Convert(raw))).Append(',');
                Csv(text, unit?.Unit ?? string.Empty).Append('\n');
                count++;
            }
        }
        catch (SqliteException)
        {
            // A series table in another layout is left out; the records themselves are exported.
            return;
        }

        // The folder and file appear only when at least one reading was written.
        if (count > 0)
        {
            Directory.CreateDirectory(folder);
            await File.WriteAllTextAsync(Path.Combine(folder, label + ".csv"), text.ToString(), Utf8WithMark, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>What the export folder holds, in words, with the counts of this export.</summary>
    private static string ReadMe(HealthExportResult result)
    {
        var text = new StringBuilder();
        // "N0" under the invariant culture groups thousands with commas: 12345 gives "12,345".
        text.Append("Health data exported by Valdetec from an iPhone backup.\n\n")
            .Append(CultureInfo.InvariantCulture, $"Apple Health export.zip: {result.Samples:N0} records of {result.Types:N0} kinds, {result.Workouts:N0} workouts ({result.Routes:N0} with a route), {result.ClinicalRecords:N0} clinical records, in the layout of the Health app's own export.\n")
            .Append("Records by type: one spreadsheet (CSV) for each kind of record.\n");
        if (result.ImportParts > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Apple format in parts: the same records split into {result.ImportParts:N0} smaller files, for apps that can't read one large file.\n");
        }

        if (result.Days > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Daily totals.csv: {result.Days:N0} days of steps, distance, energy, exercise, sleep and heart rate.\n");
        }

        if (result.Workouts > 0)
        {
            text.Append("Workouts.csv: every workout with its duration, distance and energy.\n");
        }

        if (result.HeartRecordings > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Electrocardiograms: {result.HeartRecordings:N0} ECG recordings.\n");
        }

        if (result.HearingTests > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Hearing tests.csv: {result.HearingTests:N0} hearing tests.\n");
        }

        if (result.HasProfile)
        {
            text.Append("Profile.csv: the details the owner entered in Health.\n");
        }

        if (result.HasMedicalId)
        {
            text.Append("Medical ID.csv: the owner's Medical ID.\n");
        }

        // The line appears when either count is non-zero, so an export of only unreadable
        // documents still reports them.
        if (result.ClinicalAttachments > 0 || result.UnreadAttachments > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Clinical attachments: {result.ClinicalAttachments:N0} documents ({result.UnreadAttachments:N0} could not be read).\n");
        }

        if (result.SignedRecords > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Signed health records: {result.SignedRecords:N0} verifiable records.\n");
        }

        if (result.SleepSchedules > 0)
        {
            text.Append(CultureInfo.InvariantCulture, $"Sleep schedules.csv: {result.SleepSchedules:N0} schedules.\n");
        }

        if (result.UnconfirmedTypeCodes.Count > 0)
        {
            text.Append("\nSome kinds of record are not known to Valdetec and are saved only in Records by type, under their number: ")
                .Append(string.Join(", ", result.UnconfirmedTypeCodes.Select(code => code.ToString(CultureInfo.InvariantCulture)))).Append(".\n");
        }

        return text.ToString();
    }
}
