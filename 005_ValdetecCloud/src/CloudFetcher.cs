using Valdetec.Core;
using System.Collections.Generic;
using System.Linq;

namespace Valdetec.Cloud;

/// <summary>
/// Progress through a fetch, so the interface can say where a long save has got
/// to rather than sitting still for a library's worth of images.
/// </summary>
internal sealed record FetchProgress(int Done, int Total, long BytesSaved, string Current);

/// <summary>What came of a fetch: what was saved, and what it cost in time and space.</summary>
internal sealed class FetchResult
{
    public List<FetchedFile> Files { get; } = new();
    public int NotAttempted { get; set; }

    public long BytesSaved { get; set; }
    /// <summary>
    /// Video counts are set directly rather than worked out from Files, so they change only when
    /// set.
    /// </summary>
    public int VideosSaved { get; set; }
    public int VideosAlreadyThere { get; set; }
    public int VideosFailed { get; set; }

    public List<FetchedFile> VideoProblems { get; } = new();
    public int Resumed { get; set; }
    public int AddressesRenewed { get; set; }
    public int WaitsForCloud { get; set; }

    public int DifferFromBackupRecord { get; set; }
    public int ComparedWithBackupRecord { get; set; }

    /// <summary>
    /// What stopped the run, as the cloud said it.
    /// </summary>
    public CloudFailure? Stopped { get; set; }

    /// <summary>
    /// Why the run stopped where the cloud did not say it stopped.
    /// </summary>
    public string? StoppedBecause { get; set; }
    /// <summary>
    /// Either reason alone marks the run as cut short; with neither set, the run counts as having
    /// run its course.
    /// </summary>
    public bool EndedEarly => Stopped is not null || StoppedBecause is not null;

    public bool WentThroughAll { get; set; }
    public bool ReachedKnown { get; set; }

    /// <summary>
    /// These counts walk Files on every read, so they follow the list as it stands and give zero
    /// when it is empty.
    /// </summary>
    public int Saved => Files.Count(file => file.Outcome == FetchOutcome.Saved);
    public int AlreadyThere => Files.Count(file => file.Outcome == FetchOutcome.AlreadyThere);
    public int NotInCloud => Files.Count(file => file.Outcome == FetchOutcome.NotInCloud);
    public int TooLarge => Files.Count(file => file.Outcome == FetchOutcome.TooLarge);
    public int Failed => Files.Count(file => file.Outcome == FetchOutcome.Failed);
}
