/*
 * Turns library records into display text and flags for the desktop views: one row per backup
 * snapshot, one per difference between two backups and one per backup schedule, plus two
 * value-and-label records for frequency and keep choices. Each row wraps the record passed to its
 * constructor and recomputes every label from it on each read, so the labels follow that record
 * alone. StorageText and Tint are the only parts set from outside after construction. AssignTints
 * works across a whole list of snapshot rows at once, so it must be given every row that will be
 * shown together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdetec.Core.Library;
using Valdetec.Infrastructure.Library;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class ManagedSnapshotRowViewModel(SnapshotDescriptor descriptor) : ViewModelBase
{
    public SnapshotDescriptor Descriptor { get; } = descriptor;

    /// <summary>
    /// Observable, so the view refreshes when it is assigned; it stays null until then, and
    /// DescribeStorage builds one suitable value for it.
    /// </summary>
    [ObservableProperty]
    public partial string? StorageText { get; set; }

    /// <summary>
    /// Picks its sentence from the pair of own and shared bytes: both zero, only shared, or only
    /// own. The discard arm takes every other pair, so both nonzero lands there, and so would any
    /// negative value. For example, own 0 and shared above zero gives the "everything in it is
    /// shared" sentence with the shared size.
    /// </summary>
    public static string DescribeStorage(SnapshotStorageUse use)
    {
        ArgumentNullException.ThrowIfNull(use);

        return (use.OwnBytes, use.SharedBytes) switch
        {
            (0, 0) => "Takes no space in the library.",
            (0, > 0) =>
                "Takes no space by itself; everything in it (" +
                SizeFormat.Bytes(use.SharedBytes) + ") is shared with other backups.",
            (> 0, 0) =>
                "Takes " + SizeFormat.Bytes(use.OwnBytes) + " by itself; nothing is shared with other backups.",
            _ =>
                $"Takes {SizeFormat.Bytes(use.OwnBytes)} by itself; another " +
                $"{SizeFormat.Bytes(use.SharedBytes)} is shared with other backups.",
        };
    }

    public SnapshotId Id => Descriptor.Id;

    public string DeviceName => Descriptor.DeviceName;

    public string DateText => SizeFormat.DateTime(Descriptor.CreatedAt);

    /// <summary>
    /// A Discovered backup with zero files shows an invitation instead of its file count and size;
    /// every other row shows the count and total bytes.
    /// </summary>
    public string SizeText =>
        Descriptor.FileCount == 0 && IsExternal
            ? "Open it any time · adding it is optional"
            : SizeFormat.Count(Descriptor.FileCount, "file") + " · " + SizeFormat.Bytes(Descriptor.TotalBytes);

    /// <summary>
    /// A trashed backup with PurgeAfter set shows that moment as a short local date in the current
    /// culture; without it, only "In Trash".
    /// </summary>
    public string StateText => Descriptor.State switch
    {
        SnapshotState.Discovered => "Not in the library yet",
        SnapshotState.Copying => "Backing up",
        SnapshotState.Organizing => "Being added to the library",
        SnapshotState.Managed => "Saved in the library",
        SnapshotState.EncryptionPending => "Saved in the library · encrypted",
        SnapshotState.Interrupted => "Didn't finish backing up",
        SnapshotState.Trashed => Descriptor.PurgeAfter is { } purge
            ? "In Trash · deleted for good on " + purge.ToLocalTime().ToString("d", CultureInfo.CurrentCulture)
            : "In Trash",
        SnapshotState.Damaged => "Damaged",
        _ => "Unknown",
    };

    /// <summary>
    /// Missing shares the failure text here, while CheckFailed below tests only ChecksumsChanged,
    /// so a Missing row gets this text but no check badge.
    /// </summary>
    public string IntegrityText => Descriptor.Integrity switch
    {
        SnapshotIntegrity.NotVerified => "Not checked yet",
        SnapshotIntegrity.FilesArePresent => "Quick check passed",
        SnapshotIntegrity.EveryFileMatchesItsCheck or SnapshotIntegrity.BackupFileIsEncrypted => "Full check passed",
        SnapshotIntegrity.ChecksumsChanged or SnapshotIntegrity.Missing => "Check failed · make a repaired copy",
        _ => "Not checked yet",
    };

    public string SourceText => Descriptor.SourceLocation;

    /// <summary>
    /// The guarded arms come first, so a scheduled backup matches them before the plain USB or
    /// Wi-Fi arms; any other transport reads as Imported.
    /// </summary>
    public string TransportText => Descriptor.Transport switch
    {
        DeviceTransport.Usb when ManagedBackupLibraryService.IsScheduledBackup(Descriptor) => "Scheduled backup over USB",
        DeviceTransport.Wifi when ManagedBackupLibraryService.IsScheduledBackup(Descriptor) => "Scheduled backup over Wi-Fi",
        DeviceTransport.Usb => "Backed up over USB",
        DeviceTransport.Wifi => "Backed up over Wi-Fi",
        _ => "Imported",
    };

    public bool IsExternal => Descriptor.State == SnapshotState.Discovered;

    public bool IsIncomplete => Descriptor.State == SnapshotState.Interrupted;

    public bool IsTrashed => Descriptor.State == SnapshotState.Trashed;

    public bool IsManaged =>
        Descriptor.State is SnapshotState.Managed or SnapshotState.EncryptionPending;

    /// <summary>
    /// Starts from the color of the device ID alone; AssignTints may replace it so that different
    /// devices in one list do not share a color.
    /// </summary>
    public CategoryTint Tint { get; internal set; } = CategoryPalette.ForName(descriptor.DeviceId);

    /// <summary>
    /// Gives each device a different color within one list. Devices are visited in ordinal
    /// order, each starting from its own name's color; a device whose color is already taken
    /// is pushed onward to a free one.
    /// </summary>
    internal static void AssignTints(IReadOnlyList<ManagedSnapshotRowViewModel> rows)
    {
        // taken maps each device ID to its chosen palette index; inUse holds the indexes already
        // claimed.
        var taken = new Dictionary<string, int>(StringComparer.Ordinal);
        var inUse = new HashSet<int>();

        // Sorting the distinct IDs ordinally makes the result independent of row order, so the
        // same set of devices always gets the same colors.
        foreach (var deviceId in rows.Select(row => row.Descriptor.DeviceId).Distinct(StringComparer.Ordinal)
                     .Order(StringComparer.Ordinal))
        {
            var index = CategoryPalette.NameIndex(deviceId);
            // Probes forward and wraps around the palette; for example, with an index of the last
            // slot already in use, the next try is slot 0. The try limit ends the loop once every
            // slot is in use, and the device then keeps an index that is already taken.
            for (var tries = 0; tries < CategoryPalette.NameTintCount && inUse.Contains(index); tries++)
            {
                index = (index + 1) % CategoryPalette.NameTintCount;
            }

            inUse.Add(index);
            taken[deviceId] = index;
        }

        // Every row of one device gets the same tint, since each ID appears once in taken.
        foreach (var row in rows)
        {
            row.Tint = CategoryPalette.NameTint(taken[row.Descriptor.DeviceId]);
        }
    }

    // A short label for the library's own state, for places like a badge.
    public string StateBadge => Descriptor.State switch
    {
        SnapshotState.Discovered => "Not in the library",
        SnapshotState.Copying => "Backing up",
        SnapshotState.Organizing => "Being added",
        SnapshotState.Managed => "In the library",
        SnapshotState.EncryptionPending => "In the library",
        SnapshotState.Interrupted => "Didn't finish",
        SnapshotState.Trashed => "In Trash",
        SnapshotState.Damaged => "Damaged",
        _ => "Unknown",
    };

    // One symbol per state, shared by every list that shows a state.
    public Symbol StateSymbol => Descriptor.State switch
    {
        SnapshotState.Managed or SnapshotState.EncryptionPending => Symbol.CheckmarkCircle,
        SnapshotState.Interrupted or SnapshotState.Trashed => Symbol.Warning,
        SnapshotState.Damaged => Symbol.ErrorCircle,
        _ => Symbol.Circle,
    };

    // Reads backups in three groups: safe in the library, needs some care, or damaged.
    public bool IsSafe => IsManaged;

    /// <summary>
    /// Interrupted and Trashed are the two states that count as needing care; Damaged has its own
    /// flag.
    /// </summary>
    public bool NeedsCare =>
        Descriptor.State is SnapshotState.Interrupted or SnapshotState.Trashed;

    public bool IsDamaged => Descriptor.State == SnapshotState.Damaged;

    /// <summary>
    /// A quick check and both full-check results count as passed; NotVerified, Missing and any
    /// other value do not.
    /// </summary>
    public bool CheckPassed =>
        Descriptor.Integrity is SnapshotIntegrity.FilesArePresent
            or SnapshotIntegrity.EveryFileMatchesItsCheck
            or SnapshotIntegrity.BackupFileIsEncrypted;

    public bool CheckFailed =>
        Descriptor.Integrity == SnapshotIntegrity.ChecksumsChanged;

    /// <summary>
    /// False for NotVerified and Missing, so views can hide CheckBadge in those cases.
    /// </summary>
    public bool HasCheckResult => CheckPassed || CheckFailed;

    /// <summary>
    /// Read this only together with HasCheckResult: any integrity that is neither failed nor
    /// FilesArePresent, NotVerified included, yields the full-check text.
    /// </summary>
    public string CheckBadge => CheckFailed
        ? "Check failed"
        : Descriptor.Integrity == SnapshotIntegrity.FilesArePresent
            ? "Quick check passed"
            : "Full check passed";
}

public sealed partial class SnapshotDifferenceRowViewModel(BackupDifference difference) : ViewModelBase
{
    /// <summary>
    /// Any kind other than the three named ones reads as Unchanged.
    /// </summary>
    public string Kind => difference.Kind switch
    {
        BackupDifferenceKind.AddedInRight => "Added",
        BackupDifferenceKind.RemovedFromLeft => "Removed",
        BackupDifferenceKind.Changed => "Changed",
        _ => "Unchanged",
    };

    public bool IsAdded => difference.Kind == BackupDifferenceKind.AddedInRight;
    public bool IsRemoved => difference.Kind == BackupDifferenceKind.RemovedFromLeft;
    public bool IsChanged => difference.Kind == BackupDifferenceKind.Changed;
    public string Domain => difference.Domain;
    public string Path => difference.RelativePath;
    /// <summary>
    /// With both lengths, shows the old size then the new one; with only the right length, a plus
    /// and that size; with only the left, a minus and that size; with neither, a dash.
    /// </summary>
    public string SizeText => difference.LeftLength is { } left && difference.RightLength is { } right
        ? SizeFormat.Bytes(left) + " → " + SizeFormat.Bytes(right)
        : difference.RightLength is { } right2 ? "+" + SizeFormat.Bytes(right2)
        : difference.LeftLength is { } left2 ? "−" + SizeFormat.Bytes(left2)
        : "—";
}

public sealed record FrequencyOption(ScheduleFrequency Value, string Label);

public sealed record KeepOption(int? Value, string Label);

public sealed class BackupScheduleRowViewModel(
    BackupSchedule schedule,
    string deviceName) : ViewModelBase
{
    public BackupSchedule Schedule { get; } = schedule;

    public string DeviceName { get; } = deviceName;

    /// <summary>
    /// For Weekdays and SelectedDays, the days are sorted by DayOfWeek value, so Sunday comes
    /// first, then shown as abbreviated names in the current culture, followed by the short time.
    /// </summary>
    public string FrequencyText => Schedule.Frequency switch
    {
        ScheduleFrequency.EveryHour => "Every hour",
        ScheduleFrequency.EveryDay => $"Every day at {Schedule.LocalTime:t}",
        ScheduleFrequency.Weekdays or ScheduleFrequency.SelectedDays =>
            $"{string.Join(", ", Schedule.Days.Order().Select(DayName))} at {Schedule.LocalTime:t}",
        ScheduleFrequency.DayOfEachMonth => $"On day {Schedule.DayOfMonth} of each month at {Schedule.LocalTime:t}",
        _ => $"At {Schedule.LocalTime:t}",
    };

    public string RouteText => Schedule.AllowWiFi
        ? "USB preferred · Wi-Fi allowed"
        : "USB only";

    /// <summary>
    /// A null KeepNewest means no limit; 1 gets the singular sentence, and any other value is shown
    /// through SizeFormat.Count.
    /// </summary>
    public string KeepText => Schedule.KeepNewest is null
        ? "Keeps every backup"
        : Schedule.KeepNewest == 1
            ? "Keeps the newest scheduled backup"
            : "Keeps the newest " + SizeFormat.Count(Schedule.KeepNewest.Value) + " scheduled backups";

    /// <summary>
    /// The note left by the last attempt when it completed. Other outcomes get their own line instead.
    /// </summary>
    public string? CompletedNoteText =>
        Schedule.LastAttemptState is ScheduledBackupAttemptState.Completed ? Schedule.LastAttemptDetail : null;

    public bool HasCompletedNote => CompletedNoteText is not null;

    /// <summary>
    /// A pending run takes priority over the last completed run, and a schedule with neither reads
    /// as not run yet.
    /// </summary>
    public string StateText =>
        Schedule.PendingSince is { } pending
            ? "Waiting since " + SizeFormat.DateTime(pending)
            : Schedule.LastRun is { } last
                ? "Last ran " + SizeFormat.DateTime(last)
                : "Not run yet";

    /// <summary>
    /// True when the last attempt was deferred, needs attention or failed.
    /// </summary>
    public bool HasAttemptProblem =>
        Schedule.LastAttemptState is
            ScheduledBackupAttemptState.Deferred or
            ScheduledBackupAttemptState.NeedsAttention or
            ScheduledBackupAttemptState.Failed;

    /// <summary>
    /// The stored detail, when present, replaces the default sentence; states outside the three
    /// that HasAttemptProblem tests give null.
    /// </summary>
    public string? AttemptProblemText => Schedule.LastAttemptState switch
    {
        ScheduledBackupAttemptState.Deferred => Schedule.LastAttemptDetail ??
            "The iPhone was unavailable. Valdetec will try again.",
        ScheduledBackupAttemptState.NeedsAttention => Schedule.LastAttemptDetail ??
            "Open Valdetec and finish what the iPhone is asking for.",
        ScheduledBackupAttemptState.Failed => Schedule.LastAttemptDetail ??
            "The last backup didn't finish. Valdetec will try again.",
        _ => null,
    };

    public string? LastAttemptText => Schedule.LastAttemptAt is { } attempt
        ? "Last attempt " + SizeFormat.DateTime(attempt)
        : null;

    /// <summary>
    /// DayOfWeek values run from Sunday as 0, which matches the order of AbbreviatedDayNames, so
    /// the cast works as an index.
    /// </summary>
    private static string DayName(DayOfWeek day) =>
        CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[(int)day];
}
