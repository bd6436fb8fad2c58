namespace Valdetec.Cloud;

/// <summary>
/// One file's outcome. <c>Bytes</c> is how much was taken this time for this file, 0 for anything that
/// was not a download. <c>FileName</c> and <c>Taken</c> echo the request's own values back.
/// </summary>
internal sealed record FetchedFile(
    string ItemName,
    FetchOutcome Outcome,
    string RelativePath,
    long Bytes,
    string Reason,
    string? FileName = null,
    DateTimeOffset? Taken = null);
