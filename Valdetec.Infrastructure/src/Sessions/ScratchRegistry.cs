namespace Valdetec.Infrastructure.Sessions;

/// <summary>
/// The scratch folder's leftovers from earlier runs. Only one copy of the program runs at a time,
/// so at start everything already in the scratch folder belongs to a run that has ended.
/// </summary>
public static class ScratchRegistry
{
    /// <summary>The folders and files earlier runs left in <paramref name="scratchRoot"/>; null when the folder could not be read.</summary>
    public static ScratchOrphans? AdoptOrphans(string scratchRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(scratchRoot);
        try
        {
            Directory.CreateDirectory(scratchRoot);
            var entries = Directory.EnumerateFileSystemEntries(scratchRoot).ToArray();
            return new ScratchOrphans(scratchRoot, entries);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>What earlier runs left in the scratch folder.</summary>
public sealed record ScratchOrphans(string Root, IReadOnlyList<string> Entries);

/// <summary>How a sweep went: what it removed and what is still held open.</summary>
public sealed record ScratchSweepResult(int Reclaimed, int StillLive);

/// <summary>Removes what earlier runs left in the scratch folder.</summary>
public static class ScratchSweeper
{
    /// <summary>The entries a sweep would remove, those still present of <paramref name="orphans"/>.</summary>
    public static IReadOnlyList<string> Peek(ScratchOrphans? orphans) =>
        orphans is null ? [] : orphans.Entries.Where(entry => Directory.Exists(entry) || File.Exists(entry)).ToArray();

    /// <summary>Deletes each entry; one another program still holds open is left for the next start.</summary>
    public static ScratchSweepResult Sweep(IReadOnlyList<string> leftovers)
    {
        ArgumentNullException.ThrowIfNull(leftovers);
        int reclaimed = 0, live = 0;
        foreach (var entry in leftovers)
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }

                reclaimed++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                live++;
            }
        }

        return new ScratchSweepResult(reclaimed, live);
    }
}
