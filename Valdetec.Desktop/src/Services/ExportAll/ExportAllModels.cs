namespace Valdetec.Desktop.Services.ExportAll;

/// <summary>
/// The stable keys of the export options that are not the data kinds
/// themselves.
/// </summary>
public static class ExportOptionKeys
{
    /// <summary>
    /// Changing any value breaks settings already saved under the old key, so add new keys rather
    /// than rename.
    /// </summary>
    public const string JpgCopies = "jpg-copies";
    public const string LiveVideos = "live-videos";
    public const string Hidden = "hidden";
    public const string RecentlyDeleted = "recently-deleted";
    public const string KeptCopies = "kept-copies";
    public const string Attachments = "attachments";
    /// <summary>
    /// The key stays "text" even though the member also covers spreadsheets.
    /// </summary>
    public const string TextAndSpreadsheet = "text";
    public const string Pdf = "pdf";
    public const string ContactPhotos = "contact-photos";
    public const string Recordings = "recordings";
    public const string HealthData = "health-data";
    public const string HealthDays = "health-days";
    public const string HealthCharts = "health-charts";
    public const string HealthRecords = "health-records";
    public const string BundlePhotos = "bundle-photos";
}

/// <summary>
/// Every place in one backup that has something to save, in the order
/// it appears in the export.
/// </summary>
public enum ExportSectionId
{
    /// <summary>
    /// Export order follows declaration order, so reordering these members reorders the sections in
    /// every export.
    /// </summary>
    Photos,
    Messages,
    Messengers,
    Contacts,
    Calls,
    Voicemail,
    VoiceMemos,
    Notes,
    Calendar,
    Browsers,
    Health,
    Recovered,
    MoreData,
    Apps,
    Files,
    DataBundle,
}
