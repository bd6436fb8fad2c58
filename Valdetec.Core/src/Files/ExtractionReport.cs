namespace Valdetec.Core.Files;

using System.Collections.Generic;

/// <summary>
/// Outcome summary of a file-extraction run. Per-file failures allow the run to continue. Under
/// skip/rename, a file already present at the destination may instead be deduplicated separately (digest-matched → not attempted/copied).
/// </summary>
public sealed record ExtractionReport(
    long Written,
    long Skipped,
    long Renamed,
    long Overwritten,
    long Failed,
    long BytesWritten,
    IReadOnlyList<ExtractionProblem> Problems,
    long Disambiguated = 0,
    bool DestinationFull = false,
    long NotAttempted = 0,
    long AlreadyThere = 0,
    long SkippedDifferent = 0,
    long Verified = 0,
    long VerifiedFromCache = 0);
