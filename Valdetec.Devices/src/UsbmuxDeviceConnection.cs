using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Netimobiledevice;
using Netimobiledevice.Backup;
using Netimobiledevice.Lockdown;
using Netimobiledevice.Plist;
using Valdetec.Core.Devices;

namespace Valdetec.Devices;

/// <summary>
/// One lockdown session with a phone on USB: who it is, whether it trusts this computer, its
/// backup settings, its backups, restores to it and its backup password.
/// </summary>
internal sealed class UsbmuxDeviceConnection : IDeviceConnection
{
    /// <summary>
    /// The lockdown domain holding the phone's backup settings, such as WillEncrypt.
    /// </summary>
    private const string BackupDomain = "com.apple.mobile.backup";

    private readonly UsbmuxLockdownClient _client;
    private readonly ILogger? _logger;

    public UsbmuxDeviceConnection(UsbmuxLockdownClient client, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
        _logger = logger;
        // The first read may run before pairing, so fields the phone withholds come back null or
        // empty.
        Device = ReadDevice();
    }

    public ConnectedDevice Device { get; private set; }

    public bool IsTrusted => _client.IsPaired;

    /// <summary>Whether the failure came from the phone or the way to it, rather than from this program.</summary>
    internal static bool IsDeviceFault(Exception exception)
        => exception is NetimobiledeviceException or SocketException or TimeoutException;

    public async Task<bool> EnsureTrustedAsync(IProgress<TrustState> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // An already paired session reports Trusted at once, without asking the phone again.
        if (!_client.IsPaired)
        {
            // The phone shows its Trust prompt while the pairing request waits.
            progress.Report(TrustState.Requested);
            if (!await _client.PairAsync(cancellationToken).ConfigureAwait(false))
            {
                // When pairing fails, Device keeps the values read before pairing.
                progress.Report(TrustState.Required);
                return false;
            }
            // A paired session is told more of the phone than an unpaired one.
            Device = ReadDevice();
        }
        progress.Report(TrustState.Trusted);
        return true;
    }

    public Task<BackupEncryptionState> ReadEncryptionStateAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A missing value or any value other than boolean true counts as not encrypted.
        // Cancellation is checked only before the read.
        return Task.FromResult(new BackupEncryptionState(_client.GetValue(BackupDomain, "WillEncrypt") is BooleanNode { Value: true }));
    }

    public async Task<DeviceBackupResult> BackupAsync(string backupRoot, bool encrypted, IProgress<DeviceBackupProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // The phone writes into <root>/<UDID>.
        var folder = DeviceBackupPath.Resolve(backupRoot, Device.Udid);
        // Only the root is created here; the UDID folder below it is not.
        Directory.CreateDirectory(backupRoot);

        var problems = new List<BackupProblem>();
        var measurement = new TransferMeasurement();
        // Transfer events may come from another thread, so counters, problems and reports share
        // this lock.
        var gate = new Lock();
        long files = 0;
        long bytes = 0;
        var percent = 0;
        void Report(string? current)
        {
            lock (gate)
                progress.Report(new DeviceBackupProgress(BackupPhase.Copying, percent, files, bytes, current, null));
        }

        var service = new Mobilebackup2Service(_client, _logger);
        service.BeforeReceivingFile += (_, file) =>
        {
            measurement.MarkFirstFile();
            Report(file.Path);
        };
        service.FileReceived += (_, file) =>
        {
            lock (gate)
            {
                files++;
                bytes += file.Length;
            }
            Report(file.Path);
        };
        service.FileTransferError += (_, file) =>
        {
            // The fallback text is used when the phone gives no error for the file.
            lock (gate)
                problems.Add(new BackupProblem(file.Path, file.Error ?? "The iPhone could not send this file."));
        };
        // The cast truncates after clamping, so 42.7 reports 42 and anything above 100 reports
        // 100.
        service.Progress += (_, share) => percent = (int)Math.Clamp(share, 0, 100);

        progress.Report(new DeviceBackupProgress(BackupPhase.Preparing, 0, 0, 0, null, null));
        BackupOutcome outcome;
        string? reason = null;
        try
        {
            await service.BackupAsync(backupRoot, cancellationToken).ConfigureAwait(false);
            outcome = BackupOutcome.Completed;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation lands here; a cancellation from any other source
            // propagates.
            outcome = BackupOutcome.Cancelled;
            reason = "The backup was cancelled. Everything already copied is kept.";
        }
        catch (NetimobiledeviceException exception) when (DeviceLinkReply.TryParse(exception.Message, out long? code, out string? description))
        {
            // Order matters: a library failure whose message is not a device link reply skips this
            // catch and is reported as a disconnection by the next one.
            outcome = BackupOutcome.Failed;
            reason = BackupRefusal.Describe(code, description);
        }
        catch (Exception exception) when (IsDeviceFault(exception))
        {
            outcome = BackupOutcome.DeviceDisconnected;
            reason = "The iPhone was disconnected during the backup. Everything already copied is kept.";
            _logger?.LogWarning(exception, "The iPhone went away during a backup.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A local write failure; other exception types are not caught and leave this method
            // without a result.
            outcome = BackupOutcome.Failed;
            reason = "The backup could not be written: " + exception.Message;
        }

        // Measured for every caught outcome, so a cancelled or broken backup still logs what it
        // moved.
        var report = measurement.Finish(files, bytes, Device.UsbBitsPerSecond);
        _logger?.LogInformation(
            "Backup {Outcome} ({Encryption}): {Files} files, {Bytes} bytes in {Seconds:F1} s, {Rate:F1} MB/s, {Problems} files not sent.",
            outcome, encrypted ? "encrypted asked" : "plain asked", report.Files, report.Bytes,
            (report.BeforeFirstFile + report.Transferring).TotalSeconds, report.MegabytesPerSecond, problems.Count);
        return new DeviceBackupResult(outcome, folder, problems, reason);
    }

    public async Task<DeviceRestoreResult> RestoreAsync(DeviceRestoreRequest request, IProgress<DeviceRestoreProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(progress);
        // Once a file has gone, the iPhone is no longer as it was, and stopping leaves it half restored.
        var sent = false;
        var service = new Mobilebackup2Service(_client, _logger);
        service.Progress += (_, share) =>
        {
            // Any progress report marks the transfer as started, even one at 0 percent.
            sent = true;
            progress.Report(new DeviceRestoreProgress((int)Math.Clamp(share, 0, 100), "Sending files", CancellationIsSafe: false));
        };

        progress.Report(new DeviceRestoreProgress(0, "Preparing"));
        try
        {
            await service.RestoreAsync(request.BackupDirectory, request.RemoveFilesAbsentFromSnapshot,
                request.BackupPassword.ToString(), cancellationToken).ConfigureAwait(false);
            return new DeviceRestoreResult(DeviceRestoreOutcome.Completed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new DeviceRestoreResult(DeviceRestoreOutcome.Cancelled, "The restore was cancelled.", TransferStarted: sent);
        }
        catch (NetimobiledeviceException exception) when (exception.Message.StartsWith(DeviceLinkReply.Prefix, StringComparison.Ordinal))
        {
            // The reply is recognised by prefix alone; RestoreRefusal decides whether Find My
            // caused it.
            var refusal = RestoreRefusal.Parse(exception.Message);
            return new DeviceRestoreResult(DeviceRestoreOutcome.Failed, refusal.Describe(),
                Failure: refusal.IsFindMy ? DeviceRestoreFailure.FindMyEnabled : DeviceRestoreFailure.DeviceRejected, TransferStarted: sent);
        }
        catch (Exception exception) when (IsDeviceFault(exception))
        {
            // IOException and other exception types are not caught here and leave the restore
            // without a result.
            _logger?.LogWarning(exception, "The iPhone went away during a restore.");
            return new DeviceRestoreResult(DeviceRestoreOutcome.Failed, "The iPhone was disconnected during the restore.",
                Failure: DeviceRestoreFailure.DeviceDisconnected, TransferStarted: sent);
        }
    }

    public Task<BackupPasswordChangeResult> SetBackupPasswordAsync(ReadOnlyMemory<char> newPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken)
        => ChangePasswordAsync(BackupPasswordChangeKind.TurnOn, null, newPassword.ToString(), cancellationToken);

    public Task<BackupPasswordChangeResult> ChangeBackupPasswordAsync(ReadOnlyMemory<char> currentPassword, ReadOnlyMemory<char> newPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken)
        => ChangePasswordAsync(BackupPasswordChangeKind.ChangePassword, currentPassword.ToString(), newPassword.ToString(), cancellationToken);

    public Task<BackupPasswordChangeResult> RemoveBackupPasswordAsync(ReadOnlyMemory<char> currentPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken)
        => ChangePasswordAsync(BackupPasswordChangeKind.Disable, currentPassword.ToString(), null, cancellationToken);

    public ValueTask DisposeAsync()
    {
        _client.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// TurnOn passes no current password and Disable no new one; the kind is used only to classify
    /// a refusal.
    /// </summary>
    private async Task<BackupPasswordChangeResult> ChangePasswordAsync(BackupPasswordChangeKind kind, string? current, string? next,
        CancellationToken cancellationToken)
    {
        try
        {
            await new Mobilebackup2Service(_client, _logger).ChangePasswordAsync(current, next, cancellationToken).ConfigureAwait(false);
            return new BackupPasswordChangeResult(BackupPasswordChangeOutcome.Changed);
        }
        catch (NetimobiledeviceException exception) when (exception.Message.StartsWith(DeviceLinkReply.Prefix, StringComparison.Ordinal))
        {
            // Only device link replies reach this parse; any other failure, including a
            // disconnection, propagates.
            var (code, description) = BackupPasswordReply.Parse(exception.Message);
            return BackupPasswordReply.Classify(kind, code, description, passcodePrompted: false);
        }
    }

    private ConnectedDevice ReadDevice()
    {
        // Empty strings and non-string values both read as null.
        string? Text(string key) => _client.GetValue(null, key) is StringNode { Value: { Length: > 0 } value } ? value : null;

        // UDID, serial and build fall back to an empty string; the other fields may stay null.
        return new ConnectedDevice(
            Text("UniqueDeviceID") ?? string.Empty,
            Text("SerialNumber") ?? string.Empty,
            Text("DeviceName"),
            Text("ProductType"),
            null,
            Text("ProductVersion"),
            Text("BuildVersion") ?? string.Empty);
    }
}
