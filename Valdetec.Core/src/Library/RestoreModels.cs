/*
 * Immutable records that describe a restore. A plan preview bundles checks, space needs per
 * volume, sizes per category and a duration estimate, while a progress record reports the current
 * stage, counts and whether cancelling is allowed.
 */
using Valdetec.Core.Categories;

namespace Valdetec.Core.Library;

public sealed record RestoreSpaceNeed(string Volume, long RequiredBytes, long? FreeBytes, string Purpose)
{
    /// <summary>
    /// Unknown free space (null) never counts as short; 500 free bytes against 800 required does.
    /// </summary>
    public bool IsShort => FreeBytes is { } free && free < RequiredBytes;
}

public sealed record RestoreDurationEstimate(TimeSpan SafetyBackup, TimeSpan Preparing, TimeSpan Sending, TimeSpan Restarting, TimeSpan Verifying)
{
    /// <summary>
    /// The sum of the five stage estimates.
    /// </summary>
    public TimeSpan Total => SafetyBackup + Preparing + Sending + Restarting + Verifying;
}

public sealed record RestoreCategorySize(CategoryId Category, long Files, long Bytes);

public sealed record RestorePlanPreview(
    RestoreSourceSummary Source,
    RestoreTargetSummary Target,
    IReadOnlyList<RestoreCheck> Checks,
    IReadOnlyList<RestoreSpaceNeed> Space,
    RestoreDurationEstimate Duration,
    long BytesToSend,
    IReadOnlyList<RestoreCategorySize> CategorySizes,
    string SafetyBackupFolder)
{
    /// <summary>
    /// True when no check is a blocker, including when Checks is empty.
    /// </summary>
    public bool CanStart => Checks.All(check => !check.IsBlocker);
}

public sealed record RestoreProgress(
    RestoreStage Stage,
    string Phase,
    double? Fraction,
    long Files,
    long Bytes,
    bool Waiting,
    bool CanCancel)
    ;
