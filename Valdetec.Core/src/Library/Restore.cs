using Valdetec.Core.Backups;
using Valdetec.Core.Categories;

namespace Valdetec.Core.Library;


/// <summary>Where a restore reads its backup from.</summary>
public sealed record RestoreSourceRef
{
    /// <summary>
    /// Private so only Folder and Library can build one, which leaves exactly one of BackupFolder
    /// and Snapshot non-null.
    /// </summary>
    private RestoreSourceRef(string? backupFolder, SnapshotId? snapshot)
    {
        BackupFolder = backupFolder;
        Snapshot = snapshot;
    }

    /// <summary>A backup folder on disk (iBackup or Valdetec v3). Always a distinct path - restoring
    /// never overwrites the source, so there's nothing to snapshot afterwards. (v2 artifacts never
    /// reach the restore flow: the Export gate converts them first.)</summary>
    public static RestoreSourceRef Folder(string path)
    {
        // Rejects null, empty and whitespace-only paths before GetFullPath sees them.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Resolves relative paths against the current directory now, so later directory changes
        // don't move the source. Record equality then treats "a/../b" and "b" as the same folder.
        return new RestoreSourceRef(System.IO.Path.GetFullPath(path), snapshot: null);
    }

    /// <summary>A snapshot the Library already holds.</summary>
    public static RestoreSourceRef Library(SnapshotId snapshot) => new(backupFolder: null, snapshot: snapshot);

    /// <summary>
    /// Null exactly when Snapshot is set.
    /// </summary>
    public string? BackupFolder { get; }
    public SnapshotId? Snapshot { get; }
}

/// <summary>What the Restore page shows the user to confirm which backup they're restoring.
/// The same shape for a Library snapshot and a loose backup folder - both arrive as a <see cref="SourceBackup"/>.</summary>
public sealed record RestoreSourceSummary(
    RestoreSourceRef Ref,
    string DeviceName,
    string? DeviceUdid,
    string? ProductType,
    string? ProductVersion,
    DateTimeOffset? Date,
    long Bytes,
    long FileCount,
    bool IsEncrypted,
    bool IsComplete,
    BackupFormat Format,
    string LocationText);

/// <summary>The device you want to restore the source back onto.</summary>
public sealed record RestoreTargetSummary(
    string? Udid,
    string Serial,
    string Name,
    string ProductType,
    string OsVersion,
    long? FreeBytes,
    long? CapacityBytes,
    bool IsTrusted,
    bool WillEncrypt,
    FindMyState FindMy);

/// <summary>The full set of choices the Restore page hands to the preflight and pipeline.
/// Type-safe end to end: a target user can't pick content categories instead
/// of restorable / sensitive / all.
///
/// <para>Secrets are <b>passed</b>, never stored - <see cref="SourcePassword"/> for an encrypted
/// v2 source backup, <see cref="TargetBackupPassword"/> if you want backups of the target made
/// encrypted inside this same run. Both are left out of <see cref="ToString"/>;
/// log redaction still strips them.</para></summary>
public sealed record RestoreRequest(
    RestoreSourceRef Source,
    /// <summary>Concrete device serial - this is what the pipeline targets via idevicebackup2
    /// -u <c>UDID</c>. Resolved from the user's picked <see cref="RestoreTargetSummary.Udid"/>
    /// at the UI page level.</summary>
    string TargetSerial,
    RestoreMode Mode,
    IReadOnlySet<CategoryId> Categories,
    ReadOnlyMemory<char> SourcePassword = default,
    ReadOnlyMemory<char> TargetBackupPassword = default,
    /// <summary>The typed device name, if the user was asked to confirm. Empty when
    /// the preflight didn't require it; otherwise must equal the target device's actual name.</summary>
    string ConfirmationDeviceName = "")
{
    /// <summary>
    /// Overrides the record's generated ToString, which would print every property, so both
    /// passwords never reach this text. An empty Categories set prints as "Categories = ,".
    /// </summary>
    public override string ToString() =>
        $"RestoreRequest {{ Mode = {Mode}, Categories = {string.Join(",", Categories)}, Target = {TargetSerial} }}";
}
