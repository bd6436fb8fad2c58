using Valdetec.Core.Files;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// The "Save the list" button's file: every file the extraction did not bring back, with its path
/// and why. A CSV rather than a screenshot, because it has to be copied somewhere and opened in
/// something.
/// </summary>
internal static class NotSavedList
{
    /// <summary>
    /// Column order matches each row: the path as Domain/RelativePath, then the reported message.
    /// </summary>
    public static readonly IReadOnlyList<string> Header = ["File", "Why it was not saved"];

    /// <summary>The suggested file name for the list, stamped with the time.</summary>
    public static string Name(DateTimeOffset now) => SaveNames.Stamped("Not saved", now);

    /// <summary>
    /// Writes the rows to <paramref name="path"/> through <see cref="AtomicFile"/>.
    /// </summary>
    public static async Task WriteAsync(string path, ExtractionResultViewModel result,
        CancellationToken cancellationToken)
    {
        // An empty path is rejected before anything is staged.
        ArgumentException.ThrowIfNullOrEmpty(path);
        ArgumentNullException.ThrowIfNull(result);

        // One row per file: its path and what was reported for it, the same as the Details text.
        IEnumerable<IReadOnlyList<string>> rows =
            result.NotSavedItems.Select(item => new[] { item.Domain + "/" + item.RelativePath,
                                                        item.Message });
        // The files that were not reached have no item of their own, so one row counts them.
        var reachedRows = result.Report.NotAttempted > 0
            ? rows.Append(new[]
            {
                "(" + SizeFormat.Count(result.Report.NotAttempted, "more file") + ")",
                "Not reached: the drive filled up first. Saving into the same folder again carries on from here.",
            })
            : rows;
        // The rows are lazy and are enumerated only while CsvWriter writes them into the stage
        // AtomicFile supplies. The same token reaches both.
        await AtomicFile.WriteToPathAsync(path,
            stage => CsvWriter.WriteAsync(stage, Header, reachedRows, cancellationToken),
            cancellationToken)
            .ConfigureAwait(false);
    }
}
