namespace Valdetec.Cloud;

/// <summary>What the user asked for in one <c>cloud-all</c> run.</summary>
/// <remarks>
/// Everything that has one sensible value today lives here as a default rather than as a constructor
/// argument, so adding a knob later is a property rather than a signature change.
/// </remarks>
internal sealed record FetchOptions(string Folder)
{

    /// <summary>How many names one lookup may ask for.</summary>
    public int BatchSize { get; init; } = 50;

    /// <summary>How many records one page of a query asks for.</summary>
    public int PageSize { get; init; } = 100;

    /// <summary>How many files download at once.</summary>
    public int Downloads { get; init; } = 4;

    /// <summary>Whether a Live Photo's moving half downloads too.</summary>
    public bool IncludeLivePhotoVideos { get; init; } = true;

    /// <summary>The largest single file this will download.</summary>
    public long MaximumFileBytes { get; init; } = long.MaxValue;

    /// <summary>How many times one file is tried before it counts as failed.</summary>
    public int TriesPerFile { get; init; } = 3;

    /// <summary>How many times a request is asked again when the service reports itself busy.</summary>
    public int BusyWaits { get; init; } = 3;

    /// <summary>The pause before a request is asked again after the service reported itself busy.</summary>
    public TimeSpan BusyWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How many failures in a row stop the run rather than go on.</summary>
    public int FailuresInARowToStop { get; init; } = 5;

    /// <summary>The disk space that must be left free after a file is taken.</summary>
    public long FreeSpaceToKeep { get; init; } = 512L << 20;

    /// <summary>How much space the disk holding a path has free; null when there is nothing to ask.</summary>
    public Func<string, long>? FreeSpace { get; init; }

    /// <summary>How many pages a query may stop after, when an earlier run has recorded one.</summary>
    public int? StopAfterKnownPages { get; init; }

}
