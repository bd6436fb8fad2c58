/*
 * Stores backup schedules in a SQLite table, one row per schedule keyed by the schedule id written
 * as 32 hex digits. Each public method opens its own pooled connection through Open, runs one
 * statement and then disposes the connection, so the only state shared between calls is the
 * database path. SaveAsync validates first and then upserts, keeping the first stored creation
 * time. ListAsync reads every row back, decoding the text and integer forms that SaveAsync writes.
 * The database file and the schedules table must already exist, because the ReadWrite mode does
 * not create the file and nothing here creates the table.
 */
using Valdetec.Core.Library;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace Valdetec.Infrastructure.Library;

public sealed class SqliteScheduleStore : IScheduleStore
{
    /// <summary>
    /// Resolved once in the constructor, so a relative path is fixed against the current directory
    /// at construction time, not at each later call.
    /// </summary>
    private readonly string databasePath;
    public SqliteScheduleStore(string databasePath) { this.databasePath = Path.GetFullPath(databasePath); }

    public async Task<IReadOnlyList<BackupSchedule>> ListAsync(CancellationToken cancellationToken)
    {
        await using var connection = Open();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
SELECT schedule_id, device_id, enabled, frequency, local_time, days, day_of_month,
       allow_wifi, last_run, pending_since, created_at, last_attempt_at,
       last_attempt_state, last_attempt_detail, keep_newest
FROM schedules ORDER BY device_id, schedule_id;
""";
        var result = new List<BackupSchedule>();
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) result.Add(new(Guid.ParseExact(reader.GetString(0), "N"), reader.GetString(1), reader.GetInt32(2) != 0, (ScheduleFrequency)reader.GetInt32(3), TimeOnly.ParseExact(reader.GetString(4), "HH:mm:ss", CultureInfo.InvariantCulture), ParseDays(reader.GetString(5)), reader.IsDBNull(6) ? null : reader.GetInt32(6), reader.GetInt32(7) != 0, reader.IsDBNull(8) ? null : new DateTimeOffset(reader.GetInt64(8), TimeSpan.Zero), reader.IsDBNull(9) ? null : new DateTimeOffset(reader.GetInt64(9), TimeSpan.Zero), reader.IsDBNull(10) ? null : new DateTimeOffset(reader.GetInt64(10), TimeSpan.Zero), reader.IsDBNull(11) ? null : new DateTimeOffset(reader.GetInt64(11), TimeSpan.Zero), reader.IsDBNull(12) ? null : (ScheduledBackupAttemptState)reader.GetInt32(12), reader.IsDBNull(13) ? null : reader.GetString(13), reader.IsDBNull(14) ? null : reader.GetInt32(14)));
        return result;
    }

    public async Task SaveAsync(BackupSchedule schedule, CancellationToken cancellationToken)
    {
        // Validation runs before any connection is opened, so an invalid schedule throws
        // ArgumentException and nothing is written.
        Validate(schedule);
        await using var connection = Open();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = """
INSERT INTO schedules(schedule_id, device_id, enabled, frequency, local_time, days,
    day_of_month, allow_wifi, last_run, pending_since, created_at, last_attempt_at,
    last_attempt_state, last_attempt_detail, keep_newest)
VALUES($id, $device, $enabled, $frequency, $time, $days, $day, $wifi, $last, $pending,
    $created, $attempt_at, $attempt_state, $attempt_detail, $keep_newest)
ON CONFLICT(schedule_id) DO UPDATE SET
    device_id = excluded.device_id, enabled = excluded.enabled, frequency = excluded.frequency,
    local_time = excluded.local_time, days = excluded.days, day_of_month = excluded.day_of_month,
    allow_wifi = excluded.allow_wifi, last_run = excluded.last_run, pending_since = excluded.pending_since,
    created_at = COALESCE(schedules.created_at, excluded.created_at),
    last_attempt_at = excluded.last_attempt_at,
    last_attempt_state = excluded.last_attempt_state,
    last_attempt_detail = excluded.last_attempt_detail,
    keep_newest = excluded.keep_newest;
""";
        command.Parameters.AddWithValue("$id", schedule.Id.ToString("N"));
        command.Parameters.AddWithValue("$device", schedule.DeviceId);
        command.Parameters.AddWithValue("$enabled", schedule.Enabled ? 1 : 0);
        command.Parameters.AddWithValue("$frequency", (int)schedule.Frequency);
        command.Parameters.AddWithValue("$time", schedule.LocalTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        // Sorting by enum value makes the same set always give the same text, for example {Friday,
        // Monday} becomes "Monday,Friday". An empty set gives an empty string, which ParseDays
        // turns back into an empty set.
        command.Parameters.AddWithValue("$days", string.Join(',', schedule.Days.Order()));
        command.Parameters.AddWithValue("$day", schedule.DayOfMonth is { } day ? day : DBNull.Value);
        command.Parameters.AddWithValue("$wifi", schedule.AllowWiFi ? 1 : 0);
        // UtcTicks normalises the offset. For example, 10:00 at +02:00 is stored as the ticks for
        // 08:00 UTC.
        command.Parameters.AddWithValue("$last", schedule.LastRun is { } last ? last.UtcTicks : DBNull.Value);
        command.Parameters.AddWithValue("$pending", schedule.PendingSince is { } pending ? pending.UtcTicks : DBNull.Value);
        command.Parameters.AddWithValue("$created", (schedule.CreatedAt ?? DateTimeOffset.UtcNow).UtcTicks);
        command.Parameters.AddWithValue("$attempt_at", schedule.LastAttemptAt is { } attempt ? attempt.UtcTicks : DBNull.Value);
        command.Parameters.AddWithValue("$attempt_state", schedule.LastAttemptState is { } state ? (int)state : DBNull.Value);
        command.Parameters.AddWithValue("$attempt_detail", (object?)schedule.LastAttemptDetail ?? DBNull.Value);
        command.Parameters.AddWithValue("$keep_newest", (object?)schedule.KeepNewest ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An id that matches no row deletes nothing and raises no error.
    /// </summary>
    public async Task DeleteAsync(Guid scheduleId, CancellationToken cancellationToken)
    {
        await using var connection = Open();
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM schedules WHERE schedule_id = $id;";
        command.Parameters.AddWithValue("$id", scheduleId.ToString("N"));
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// ForeignKeys is set on every connection because SQLite leaves that enforcement off by
    /// default. DefaultTimeout is the command timeout in seconds.
    /// </summary>
    private SqliteConnection Open() => new(new SqliteConnectionStringBuilder
    {
        DataSource = databasePath, Mode = SqliteOpenMode.ReadWrite,
        Cache = SqliteCacheMode.Shared, Pooling = true, DefaultTimeout = 30, ForeignKeys = true
    }.ConnectionString);

    /// <summary>
    /// Enum.Parse accepts both names and numeric text but throws on anything else, so one malformed
    /// days value makes the whole ListAsync call fail.
    /// </summary>
    private static HashSet<DayOfWeek> ParseDays(string value) => value.Length == 0
        ? []
        : [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(item => Enum.Parse<DayOfWeek>(item))];

    private static void Validate(BackupSchedule schedule)
    {
        if (schedule.Id == Guid.Empty || string.IsNullOrWhiteSpace(schedule.DeviceId))
            throw new ArgumentException("A schedule needs stable schedule and device identifiers.", nameof(schedule));
        if (schedule.Frequency is ScheduleFrequency.Weekdays or ScheduleFrequency.Weekly && schedule.Days.Count == 0)
            throw new ArgumentException("A weekday or weekly schedule needs at least one day.", nameof(schedule));
        // Casting an integer to DayOfWeek is unchecked, so this catches values outside Sunday
        // through Saturday, such as (DayOfWeek)7.
        if (schedule.Days.Any(day => day is < DayOfWeek.Sunday or > DayOfWeek.Saturday))
            throw new ArgumentException("A schedule contains an invalid weekday.", nameof(schedule));
        // A monthly schedule whose DayOfMonth is null, 0 or 32 throws. Other frequencies may carry
        // any DayOfMonth, and it is stored unchanged.
        if (schedule.Frequency == ScheduleFrequency.Monthly && schedule.DayOfMonth is not (>= 1 and <= 31))
            throw new ArgumentException("A monthly schedule needs a day from 1 through 31.", nameof(schedule));
        // The pattern is false for null, so a null KeepNewest passes, while 0 or any negative
        // value throws.
        if (schedule.KeepNewest is < 1)
            throw new ArgumentException("A schedule keeps at least its newest backup, or every backup.", nameof(schedule));
    }
}
