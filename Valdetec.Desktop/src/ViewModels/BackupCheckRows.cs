/*
 * Turns a finished check stage or a group of flagged items into a row for the check sheet. Step
 * rows keep the step and derive their outcome flags and icon from it. Group rows build their count
 * sentence, area text and problem flag once, in the constructor.
 */
using Valdetec.Core.Backups;
using Valdetec.Desktop.Services;
using FluentIcons.Common;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// One stage of the check, as it sits in the sheet.
/// </summary>
public sealed class BackupCheckStepRow
{
    private readonly BackupCheckStep _step;

    public BackupCheckStepRow(BackupCheckStep step)
    {
        _step = step;
        Title = step.Title;
        Detail = step.Detail;
    }

    public string Title { get; }

    public string Detail { get; }

    public bool IsPassed => _step.Outcome is BackupCheckOutcome.Passed;

    public bool IsWarning => _step.Outcome is BackupCheckOutcome.Warning;

    public bool IsFailed => _step.Outcome is BackupCheckOutcome.Failed;

    /// <summary>
    /// Any outcome other than the three named ones gets the Info icon.
    /// </summary>
    public Symbol Symbol => _step.Outcome switch
    {
        BackupCheckOutcome.Passed => Symbol.CheckmarkCircle,
        BackupCheckOutcome.Warning => Symbol.Warning,
        BackupCheckOutcome.Failed => Symbol.DismissCircle,
        _ => Symbol.Info
    };
}

/// <summary>
/// A kind of item the check found wanting, and the sentence it is shown with.
/// </summary>
public sealed class BackupCheckGroupRow
{
    private readonly BackupCheckGroup _group;

    public BackupCheckGroupRow(BackupCheckGroup group)
    {
        _group = group;

        // Any kind other than the four named ones is worded as having changed size. For example, a
        // Corrupt group reads as the formatted count followed by " damaged".
        CountText = group.Kind switch
        {
            BackupCheckIssueKind.Missing => SizeFormat.Count(group.Count) + " missing",
            BackupCheckIssueKind.Corrupt => SizeFormat.Count(group.Count) + " damaged",
            BackupCheckIssueKind.Unreadable => SizeFormat.Count(group.Count) + " could not be read",
            BackupCheckIssueKind.Protected => SizeFormat.Count(group.Count) + " locked to the original iPhone",
            _ => SizeFormat.Count(group.Count) + " changed size during the backup"
        };

        // Cache-like groups carry a suffix, so the reader can tell their flagged items are
        // disposable files.
        AreaText = group.IsCacheLike ? group.Area + " · caches and temporary files" : group.Area;
        Meaning = group.Meaning;

        // The pattern is tested before the &&, so this means Missing, Corrupt or Unreadable, and
        // not cache-like. A missing cache group therefore counts as expected, not as a problem.
        IsProblem = group.Kind is BackupCheckIssueKind.Missing
            or BackupCheckIssueKind.Corrupt
            or BackupCheckIssueKind.Unreadable
            && !group.IsCacheLike;
    }

    public string CountText { get; }

    public string AreaText { get; }

    public string Meaning { get; }

    /// <summary>True when this is something the backup should have held but did not.</summary>
    public bool IsProblem { get; }

    public bool IsExpected => !IsProblem;

    /// <summary>
    /// Problems show a warning. Of the rest, Protected groups show a lock, and the others,
    /// including cache-like missing items, show Info.
    /// </summary>
    public Symbol Symbol => IsProblem
        ? Symbol.Warning
        : _group.Kind is BackupCheckIssueKind.Protected
            ? Symbol.LockClosed
            : Symbol.Info;
}
