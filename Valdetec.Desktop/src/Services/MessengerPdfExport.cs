using Valdetec.Core.Sessions;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Counts for one conversation PDF. The archive exporters add up EventCount and AttachmentCount and
/// list PageCount for each conversation.
/// </summary>
public sealed record MessengerPdfExportResult(string Path, long EventCount, int AttachmentCount, int PageCount);

/// <summary>
/// How a conversation PDF is laid out: the paper, the slice of the timeline kept, and
/// the clock the shown times are read against. The local zone is the default,
/// because that is what a reader of their own export expects.
/// </summary>
/// <param name="Paper">The paper size.</param>
/// <param name="Dates">The slice of the timeline kept, when one was asked for.</param>
/// <param name="TimeZone">The clock the shown times are read against.</param>
public sealed record MessengerPdfOptions(
    PdfPaperSize Paper,
    ExportDateRange? Dates = null,
    TimeZoneInfo? TimeZone = null)
{
    /// <summary>The region's default paper in the machine's own zone, every date.</summary>
    public static MessengerPdfOptions Default => new(PdfPaper.RegionDefault());

    /// <summary>
    /// An unset TimeZone resolves to the machine's local zone each time it is read, so the manifest
    /// records that zone's id and never a blank.
    /// </summary>
    public TimeZoneInfo Zone => TimeZone ?? TimeZoneInfo.Local;

    /// <summary>
    /// The backup session the source bytes are borrowed from, when the caller holds one.
    /// </summary>
    public BackupSession? Session { get; init; }

    /// <summary>What the exported files record of the options that built them.</summary>
    public object Manifest => new
    {
        paper = PdfPaper.Label(Paper),
        timeZone = Zone.Id,
        dates = Dates?.Manifest
    };
}
