/*
 * Data records for archive results, per-device backup schedules, scheduled-attempt outcomes and
 * time filtering; only TemporalRange holds logic, a half-open interval whose missing bounds mean
 * unbounded, which TemporalFilter pairs with a mode and a zone setting.
 */
namespace Valdetec.Core.Library;

public sealed record ArchiveResult(string Path, SnapshotId SnapshotId, long FileCount, long TotalBytes, string ManifestSha256);

public sealed record BackupSchedule(
    Guid Id,
    string DeviceId,
    bool Enabled,
    ScheduleFrequency Frequency,
    TimeOnly LocalTime,
    IReadOnlySet<DayOfWeek> Days,
    int? DayOfMonth,
    bool AllowWiFi,
    DateTimeOffset? LastRun,
    DateTimeOffset? PendingSince,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? LastAttemptAt = null,
    ScheduledBackupAttemptState? LastAttemptState = null,
    string? LastAttemptDetail = null,
    int? KeepNewest = null);

public sealed record ScheduledBackupAttemptResult(ScheduledBackupAttemptState State, string? Detail = null);

public readonly record struct TemporalRange
{
    public TemporalRange(DateTimeOffset? startInclusive, DateTimeOffset? endExclusive)
    {
        // Equal bounds are rejected too, since a half-open range [t, t) would be empty; if either
        // bound is null the check is skipped.
        if (startInclusive is not null && endExclusive is not null && endExclusive <= startInclusive)
            throw new ArgumentOutOfRangeException(nameof(endExclusive), "The end must be after the start.");
        StartInclusive = startInclusive;
        EndExclusive = endExclusive;
    }

    public DateTimeOffset? StartInclusive { get; }
    public DateTimeOffset? EndExclusive { get; }
    /// <summary>
    /// A null start admits any earlier value and a null end admits any later one; with a range of
    /// 10:00 to 11:00, 11:00 itself falls outside.
    /// </summary>
    public bool Contains(DateTimeOffset value) => StartInclusive is not null && value < StartInclusive
        ? false
        : EndExclusive is null || value < EndExclusive;
}

public sealed record TemporalFilter(
    TemporalFilterMode Mode,
    TemporalRange Range,
    TemporalZoneMode ZoneMode,
    string? DeviceTimeZoneId = null);
