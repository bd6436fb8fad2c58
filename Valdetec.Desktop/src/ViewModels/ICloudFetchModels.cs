using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;

namespace Valdetec.Desktop.ViewModels;

/// <summary>
/// Saved is summed over all runs, and a non-null Problem is listed under its backup's name. Text is
/// what ResultFor shows.
/// </summary>
public sealed record ICloudFillRun(int Saved, string? Problem, bool NeedsSignIn, string Text);

internal sealed record ICloudFetchChoice(string Folder, bool IncludeLivePhotoVideos, bool OpenWhenDone = false);

// Access to a backup for an iCloud run: its session, the work scope held, and
// what kept it from being opened, if anything.
internal sealed record ICloudBackupAccess(
    BackupSession? Session,
    SessionWorkScope Work,
    string? Problem,
    Func<ValueTask>? Release = null);
