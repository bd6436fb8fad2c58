namespace Valdetec.Core.Backups;

/// <summary>
/// One manifest entry of a backup session that did not arrive on the drive as sent: the file's ID, how it failed, the length the
/// session sent, and the length found on the drive, if any was found.
/// </summary>
public sealed record BackupArrivalIssue(string FileId, BackupArrivalIssueKind Kind, long SentBytes, long? BytesOnDrive);

/// <summary>
/// How many of a backup session's manifest entries arrived on the drive at the sent length, and which did not.
///
/// `Problems = Missing + WrongSize + NeverFinished`. `Unconfirmed` and `Unitemised` entries are counted on their own: they are not
/// known to have failed, so they are not problems.
/// </summary>
public sealed record BackupArrivalReport(
    long Sent,
    long Arrived,
    long Missing,
    long WrongSize,
    long NeverFinished,
    long Unconfirmed,
    long Unitemised,
    TimeSpan Duration,
    IReadOnlyList<BackupArrivalIssue> Issues)
{
    /// <summary>True when no entry was left unitemised.</summary>
    public bool IsItemised => Unitemised == 0;

    /// <summary>What did not arrive as expected.</summary>
    public long Problems => Missing + WrongSize + NeverFinished;
}
