// Stand-in for the Netimobiledevice library (see README.md): the phone's backup service. A backup
// of the stand-in phone delivers the files of its backup folder into <directory>/<UDID>,
// announcing each file and the share done; Status.plist comes last, as it closes a backup. A
// restore makes the files of the backup sent the phone's own.
using Claunia.PropertyList;
using Microsoft.Extensions.Logging;
using Netimobiledevice.Lockdown;

namespace Netimobiledevice.Backup;

public sealed class BackupFileEventArgs(string path, long length, string? error = null) : EventArgs
{
    /// <summary>The file's path inside the backup.</summary>
    public string Path { get; } = path;

    public long Length { get; } = length;

    public string? Error { get; } = error;
}

public sealed class Mobilebackup2Service(UsbmuxLockdownClient lockdown, ILogger? logger = null)
{
    public event EventHandler<BackupFileEventArgs>? BeforeReceivingFile;

    public event EventHandler<BackupFileEventArgs>? FileReceived;

    /// <summary>A file the phone could not send; the backup goes on without it.</summary>
    public event EventHandler<BackupFileEventArgs>? FileTransferError;

    /// <summary>The share of the backup done, in percent.</summary>
    public event EventHandler<double>? Progress;

    public async Task BackupAsync(string backupDirectory, CancellationToken cancellationToken)
    {
        var phone = lockdown.Phone;
        if (!lockdown.IsPaired)
            throw new NetimobiledeviceException("The device has not paired with this computer.");
        var target = Path.Combine(backupDirectory, phone.Udid);
        var files = Directory.GetFiles(phone.Folder, "*", SearchOption.AllDirectories)
            .OrderBy(file => Path.GetFileName(file) == "Status.plist")
            .ToArray();
        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relative = Path.GetRelativePath(phone.Folder, files[index]).Replace('\\', '/');
            BeforeReceivingFile?.Invoke(this, new BackupFileEventArgs(relative, 0));
            FileStream source;
            try
            {
                source = new FileStream(files[index], FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                logger?.LogDebug("Could not send {File}: {Reason}", relative, exception.Message);
                FileTransferError?.Invoke(this, new BackupFileEventArgs(relative, 0, exception.Message));
                continue;
            }
            await using (source)
            {
                var destination = Path.Combine(target, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var written = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                await source.CopyToAsync(written, cancellationToken).ConfigureAwait(false);
                Progress?.Invoke(this, 100.0 * (index + 1) / files.Length);
                FileReceived?.Invoke(this, new BackupFileEventArgs(relative, written.Length));
            }
        }
    }

    /// <summary>
    /// The phone takes the backup in <paramref name="backupDirectory"/>: its files become the phone's, which keeps
    /// its own identity (the <c>Lockdown</c> values), and with <paramref name="removeItemsNotRestored"/> the
    /// phone's other files go. An encrypted backup sent without its password is refused before any file is sent.
    /// </summary>
    public async Task RestoreAsync(string backupDirectory, bool removeItemsNotRestored, string? password, CancellationToken cancellationToken)
    {
        var phone = lockdown.Phone;
        if (!lockdown.IsPaired)
            throw new NetimobiledeviceException("The device has not paired with this computer.");
        var manifestPath = Path.Combine(backupDirectory, "Manifest.plist");
        var manifest = (NSDictionary)PropertyListParser.Parse(manifestPath);
        if (manifest.TryGetValue("IsEncrypted", out var encrypted) && encrypted is NSNumber flag && flag.ToBool() && string.IsNullOrEmpty(password))
        {
            var reply = new NSDictionary { { "ErrorDescription", "The backup is encrypted and no password was given." } };
            throw new NetimobiledeviceException("Device link error: " + reply.ToXmlPropertyList());
        }
        var identity = ((NSDictionary)PropertyListParser.Parse(Path.Combine(phone.Folder, "Manifest.plist")))["Lockdown"];
        var files = Directory.GetFiles(backupDirectory, "*", SearchOption.AllDirectories)
            .Select(file => Path.GetRelativePath(backupDirectory, file))
            .ToArray();
        for (var index = 0; index < files.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Path.Combine(phone.Folder, files[index]);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var source = new FileStream(Path.Combine(backupDirectory, files[index]), FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true))
            await using (var written = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
                await source.CopyToAsync(written, cancellationToken).ConfigureAwait(false);
            Progress?.Invoke(this, 100.0 * (index + 1) / files.Length);
        }
        if (!manifest.TryGetValue("Lockdown", out var sent) || sent.ToXmlPropertyList() != identity.ToXmlPropertyList())
        {
            manifest["Lockdown"] = identity;
            await File.WriteAllBytesAsync(Path.Combine(phone.Folder, "Manifest.plist"), BinaryPropertyListWriter.WriteToArray(manifest), CancellationToken.None).ConfigureAwait(false);
        }
        if (removeItemsNotRestored)
        {
            foreach (var file in Directory.GetFiles(phone.Folder, "*", SearchOption.AllDirectories)
                         .Where(file => !files.Contains(Path.GetRelativePath(phone.Folder, file))))
                File.Delete(file);
        }
    }

    /// <summary>
    /// The stand-in phone keeps its backup encryption as it is: it refuses every change the way a
    /// phone refuses a request, with a device-link error.
    /// </summary>
    public Task ChangePasswordAsync(string? oldPassword, string? newPassword, CancellationToken cancellationToken)
    {
        _ = lockdown.Phone;
        var reply = new NSDictionary { { "ErrorDescription", "This iPhone does not change its backup password here." } };
        throw new NetimobiledeviceException("Device link error: " + reply.ToXmlPropertyList());
    }
}
