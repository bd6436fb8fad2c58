namespace Valdetec.Core.Backups;

/// <summary>Where the check is through, reported from the work itself rather than guessed at a rate.
/// <c>FilesTotal</c> is the number of files the full check will look at, or zero while that is not yet
/// known; <c>FilesChecked</c> counts the files looked at, whether or not they came out the same.</summary>
public sealed record BackupCheckProgress(BackupCheckPhase Phase, long FilesChecked, long FilesTotal);
