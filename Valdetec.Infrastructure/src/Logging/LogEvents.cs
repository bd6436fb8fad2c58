namespace Valdetec.Infrastructure.Logging;

/// <summary>
/// Event IDs for the logs a user attaches to a support request, in bands per area
/// (discovery 1000-, backup reading 1100-, sessions 1200-). The numbers are the contract: a
/// triaged support log is read as a timeline of them, so a new branch takes a new number rather
/// than reusing one.
/// </summary>
internal static class LogEvents
{
    public const int SearchRootProbeFailed = 1001;
    public const int ContainerProbed = 1002;
    public const int ChosenFolderSearched = 1003;

    public const int InstalledAppsRead = 1101;
    public const int PlistUnreadable = 1102;
    public const int InfoPlistSalvaged = 1103;
    public const int ManifestDbUnreadable = 1104;
    public const int SnapshotNotFinished = 1105;

    public const int SessionOpened = 1201;
    public const int SessionWrongPassword = 1202;

    public const int IndexCacheRejected = 1203;

    public const int IndexCacheUnusable = 1204;

    public const int ProtectedIndexCacheUnusable = 1205;

    /// <summary>
    /// This sits in the sessions band although InstalledAppsRead is 1101, so filtering by band
    /// alone separates the two.
    /// </summary>
    public const int InstalledAppsUnreadable = 1206;

    public const int KeybagMalformed = 1207;

    public const int OpenStorageFailed = 1208;

    public const int ManifestHeaderUnreadable = 1209;

    public const int SessionOpenTimings = 1210;

    public const int DatabaseReadFromBackup = 1211;
    public const int DatabaseLoadedFromKeptCopy = 1212;

    /// <summary>
    /// These open bands 1300 and 1400, which the summary does not list. New events for these areas
    /// continue from 1302 and 1402.
    /// </summary>
    public const int CalendarRuleUnreadable = 1301;
    public const int DataSetUnreadable = 1401;
}
