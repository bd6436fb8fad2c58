using Valdetec.Core.Catalog;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Desktop.Demo;

/// <summary>The no-payment edition, decided once at start-up.</summary>
/// <remarks>
/// A demo is the same application with a smaller set of permissions: it reads and it exports
/// up to ten items per save, and that is all. Every other check seam is fixed off here,
/// rather than in each command or dialog, so a new caller cannot miss it.
/// </remarks>
internal static class DemoEdition
{
    public const string ProductName = "ValdeTec Demo";

    /// <summary>
    /// Lets a test or support run the demo somewhere that is not the per-user application
    /// data, so it finds a known library instead of the real backups folder.
    /// </summary>
    public const string DataRootVariable = "VALDETEC_DEMO_DATA_ROOT";

    /// <summary>Where this edition keeps its library, its settings and its cache.</summary>
    private const string AppDataRootVariable = "VALDETEC_DATA_ROOT";

    /// <summary>
    /// The argument a scheduled backup run starts the process with; the demo does not run it.
    /// </summary>
    private const string ScheduledWorkerArgument = "--scheduled-worker";

    public static bool ChecksForUpdates => false;

    public static bool FetchesFromICloud => false;

    /// <summary>The only place a phone may write, so this is the gate on it.</summary>
    public static bool RestoresToPhone => false;

    /// <summary>True if a device may have state removed from it; drives the confirmation.</summary>
    public static bool AllowsDeviceChanges => false;

    /// <summary>Automatic backups are off in the demo.</summary>
    public static bool AllowsAutomaticBackups => false;

    public static IScheduledWorkerRegistration ScheduledWorker =>
        NoScheduledWorkerRegistration.Instance;

    /// <summary>The sentence for why the Scheduled Backups page will not do its job.</summary>
    public static string SchedulesUnavailable => DemoRules.NotInDemo(Name(DemoFeature.ScheduledBackups));

    /// <summary>
    /// Gives the process its edition before anything above it reads the process.
    /// </summary>
    /// <remarks>
    /// Points the data root at the folder this run pinned, if any, and clears any
    /// device-change allowance inherited from the environment.
    /// </remarks>
    /// <returns>
    /// True if this process should start the application; false if it was a scheduled
    /// run and has finished.
    /// </returns>
    public static bool PrepareProcess(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // A scheduled-worker launch returns before the environment is touched, so that process
        // ends without the application starting and without changing any variable.
        if (args.Contains(ScheduledWorkerArgument, StringComparer.Ordinal))
        {
            return false;
        }

        // When no folder is pinned, DataRoot() returns null, and setting a variable to null
        // removes it, so an inherited data root does not carry into the demo.
        Environment.SetEnvironmentVariable(AppDataRootVariable, DataRoot());
        // Null deletes the variable, so a device-change allowance set outside the process never
        // reaches the application.
        Environment.SetEnvironmentVariable("VALDETEC_DEVICE_CHANGES", null);

        return true;
    }

    /// <summary>The folder the demo keeps, if this run pinned one.</summary>
    public static string? DataRoot()
    {
        var pinned = Environment.GetEnvironmentVariable(DataRootVariable);
        // An empty value counts as unset. A relative path is resolved against the current
        // directory now, so a later directory change does not move the library.
        return string.IsNullOrEmpty(pinned) ? null : Path.GetFullPath(pinned);
    }

    /// <summary>
    /// Wraps a session factory so every session it makes is a demo session.
    /// </summary>
    public static IBackupSessionFactory Restrict(IBackupSessionFactory sessions) =>
        new DemoSessionFactory(sessions, TimeProvider.System);

    /// <summary>
    /// Wraps the pickers and the toast a session's commands use, so a save goes ahead only
    /// where the demo allows it.
    /// </summary>
    public static SessionServices Restrict(SessionServices services) =>
        DemoExport.Gate(services);

    /// <summary>
    /// Tells the caller that this save is not allowed and lets it stop.
    /// </summary>
    public static bool Refuse(DemoFeature feature, Action<string, bool>? notify)
    {
        if (notify is not null)
        {
            // False marks this as not a success, so a toast wrapped by DemoExport.Gate shows this
            // sentence rather than a pending export note.
            notify(DemoRules.NotInDemo(Name(feature)), false);
        }

        // This always returns true, even with no notify, so a caller that stops on the result
        // always stops.
        return true;
    }
    /// <summary>
    /// The sentence that turning an automatic backup on has to show before it is believed.
    /// </summary>
    public static string? AutoBackupNote(bool enabled) =>
        enabled ? DemoRules.NotInDemo(Name(DemoFeature.AutomaticBackups)) : null;

    /// <summary>
    /// Cuts a whole-folder Save to the first ten files, and says how many there were.
    /// </summary>
    /// <remarks>
    /// Folders are dropped, with a note, and the files that are left are cut to the first ten.
    /// </remarks>
    /// <param name="entries">The Files selection.</param>
    /// <param name="notify">Where the sentence is shown, or null.</param>
    public static IReadOnlyList<BackupEntry> LimitSave(
        IReadOnlyList<BackupEntry> entries,
        Action<string, bool>? notify)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var files = entries.Where(entry => entry.Kind == NodeKind.File).ToArray();
        // The folder note appears only when something was actually dropped. It comes before the
        // cap note, so one save can show both.
        if (files.Length < entries.Count && notify is not null)
        {
            notify(DemoRules.NotInDemo(Name(DemoFeature.SaveFolders)) +
                " Choose up to 10 files instead.", false);
        }

        // Ten or fewer files come back without a second note.
        if (files.Length <= DemoRules.ItemsPerExport)
        {
            return files;
        }

        if (notify is not null)
        {
            notify(
                $"{ProductName} saves up to {DemoRules.ItemsPerExport} files at a time: these are " +
                $"the first {DemoRules.ItemsPerExport} of {DemoRules.Number(files.Length)}. Get ValdeTec " +
                $"at {DemoRules.WebAddressLabel} to save them all.",
                true);
        }

        // This is a new array with the first ten in selection order. For example, 25 files keep
        // files 1 to 10, and the note reads "the first 10 of 25".
        return files[..DemoRules.ItemsPerExport];
    }

    /// <summary>
    /// ThisSave, and any value not listed here, falls back to the generic wording.
    /// </summary>
    internal static string Name(DemoFeature feature) => feature switch
    {
        DemoFeature.ExportEverything => "Export everything",
        DemoFeature.ScheduledBackups => "Scheduled backups",
        DemoFeature.AutomaticBackups => "Automatic backup when your iPhone connects",
        DemoFeature.SaveToFolder => "Saving to a folder",
        DemoFeature.SaveFolders => "Saving whole folders",
        _ => "This save",
    };
}

/// <summary>
/// A feature the demo refuses by name.
/// </summary>
internal enum DemoFeature
{
    /// <summary>Exporting everything at once.</summary>
    ExportEverything,

    /// <summary>The scheduled-backup machinery, rather than one save.</summary>
    ScheduledBackups,

    /// <summary>Enabling a recurring backup for the selected phone.</summary>
    AutomaticBackups,

    /// <summary>Saving to a chosen folder.</summary>
    SaveToFolder,

    /// <summary>Saving whole folders.</summary>
    SaveFolders,

    /// <summary>No feature was known for this caller.</summary>
    ThisSave,
}
