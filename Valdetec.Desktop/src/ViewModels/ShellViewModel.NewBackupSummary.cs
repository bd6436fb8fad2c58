/*
 * Checks that a connected device is trusted, verifies and summarizes a backup the device has just
 * written, and opens a backup with a remembered password. After a device backup,
 * SummarizeNewBackupAsync runs three steps in order: the arrival check, the full check and the
 * photo count. They share one cancellation token, and once any step is stopped, the later steps
 * are skipped. OpenWithStoredKeyAsync shows the unlock dialog only when the remembered password
 * neither opened the backup nor produced a failure.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdetec.Core.Backups;
using Valdetec.Core.Categories;
using Valdetec.Core.Devices;
using Valdetec.Core.Sessions;
using Valdetec.Desktop.Services;
using Valdetec.Infrastructure.Index;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Valdetec.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Returns the connection only when the device trusts this computer, and the caller then owns
    /// it and must dispose it. An untrusted device, or an IOException, InvalidOperationException or
    /// TimeoutException during connecting, yields null.
    /// </summary>
    public async Task<IDeviceConnection?> ConnectTrustedAsync(DeviceViewModel device, CancellationToken cancellationToken)
    {
        IDeviceConnection? connection = null;
        try
        {
            connection = await _connector.ConnectAsync(device.Serial, cancellationToken).ConfigureAwait(true);
            if (!connection.IsTrusted)
                return null;

            device.Device = connection.Device;
            var trusted = connection;
            // Clearing the local variable keeps the finally block from disposing the connection
            // that is handed back. Every other path disposes any connection that was opened.
            connection = null;
            return trusted;
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or TimeoutException)
        {
            return null;
        }
        finally
        {
            if (connection is not null)
                await connection.DisposeAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Skipped steps leave their report null, and BackupVerification.Combine merges whatever
    /// reports were produced with the backup's problems.
    /// </summary>
    private async Task<NewBackupCheck> SummarizeNewBackupAsync(
        DeviceBackupResult result,
        DeviceBackupRun run,
        OperationHandle handle,
        BackupDescriptor? descriptor,
        BackupSession? session,
        bool openFailed)
    {
        handle.Pump();
        // The operation can be stopped only while these checks run. It is made unstoppable again
        // just before the result is built.
        handle.IsStoppable = true;
        var stop = handle.CancellationToken;

        var interrupted = stop.IsCancellationRequested;
        BackupArrivalReport? arrival = null;
        // The arrival check runs only when the device actually sent files and nothing has been
        // stopped yet.
        if (!interrupted && run.Receipt.FilesReceived > 0)
        {
            handle.EnterPhase("Checking that every file your iPhone sent is on this drive");
            var legacy = descriptor?.Format == BackupFormat.LegacyMbdb;
            try
            {
                // The legacy flag selects the checker for the older Mbdb backup format. An
                // IOException or UnauthorizedAccessException leaves arrival null without marking
                // the run interrupted.
                arrival = await Task.Run(() => BackupArrivalChecker.For(result.BackupDirectory, legacy).Check(run.Receipt.Files), stop).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                interrupted = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Warning(e, "The files a device backup sent could not be compared with the backup folder.");
            }
        }

        BackupCheckReport? check = null;
        // The starting state covers the case where no full check runs. An encrypted backup with no
        // session whose opening did not fail gives NoPassword, even if stopped. Otherwise the
        // state is Stopped when interrupted and Unavailable when not.
        var fullCheck = descriptor is { IsEncrypted: true } && session is null && !openFailed
            ? BackupFullCheckState.NoPassword
            : interrupted ? BackupFullCheckState.Stopped : BackupFullCheckState.Unavailable;
        if (!interrupted && session?.Check is { } saved)
        {
            var manifestBytes = session.Descriptor.ManifestDbLength;
            handle.EnterPhase(FullCheckPhase(BackupCheckPhase.ManifestIntegrity, manifestBytes));
            BackupCheckPhase? phase = null;
            long? newest = null;
            var checking = true;
            var progress = new DirectProgress<BackupCheckProgress>(update =>
            {
                // The phase is entered again only when it changes, so repeated updates for the
                // same phase just report progress.
                if (phase != update.Phase)
                {
                    phase = update.Phase;
                    handle.EnterPhase(FullCheckPhase(update.Phase, manifestBytes));
                }
                newest = update.FilesChecked;
                // The fraction is clamped to 0 through 1, so 150 checked of 100 reports 1. When
                // FilesTotal is 0 the fraction is null, and the count text appears only once files
                // have been checked.
                handle.Report(new OperationProgress(
                    update.FilesTotal > 0 ? Math.Clamp((double)update.FilesChecked / update.FilesTotal, 0, 1) : null,
                    null,
                    newest > 0 ? $"{newest:N0} of {update.FilesTotal:N0}" : null,
                    update.FilesChecked,
                    update.FilesTotal));
            });
            try
            {
                // Caps how many issues the check lists at 200,000.
                var options = new BackupCheckOptions(MaxListedIssues: 200_000);
                check = await Task.Run(() => saved.RunAsync(options, progress, stop), stop).ConfigureAwait(true);
                fullCheck = BackupFullCheckState.Ran;
            }
            catch (OperationCanceledException)
            {
                fullCheck = BackupFullCheckState.Stopped;
                interrupted = true;
            }
            catch (Exception e)
            {
                // Any other failure marks the full check Unavailable but does not set interrupted,
                // so the photo count still runs.
                Log.Warning(e, "A finished device backup could not be checked file by file.");
                fullCheck = BackupFullCheckState.Unavailable;
            }
            finally { Volatile.Write(ref checking, false); }
        }

        PhotoLibraryCompleteness? completeness = null;
        // Photos are counted only when the session's categories provide a photos provider.
        if (!interrupted && session?.Categories.Find<IPhotosProvider>() is { } photos)
        {
            handle.EnterPhase("Counting how many photos and videos are saved in full", true);
            completeness = await CountPhotosAsync(photos, stop).ConfigureAwait(true);
        }
        handle.IsStoppable = false;
        // The last argument flags a photo library that was measured and found incomplete. It is
        // false when the library could not be measured.
        return new NewBackupCheck(
            BackupVerification.Combine(arrival, check, fullCheck, result.Problems),
            check,
            completeness is null ? null : PhotoCompletenessText.ForBackupSummary(completeness),
            completeness is { IsComplete: false });
    }

    /// <summary>How many of the new backup's photos and videos are saved in full; null when that can't be measured.</summary>
    private static async Task<PhotoLibraryCompleteness?> CountPhotosAsync(IPhotosProvider photos, CancellationToken stop)
    {
        try
        {
            // Only the listed exception types are logged and turned into null. Any other exception
            // propagates to the caller.
            return await Task.Run(() => photos.MeasureCompletenessAsync(stop), stop).ConfigureAwait(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
                                      or Microsoft.Data.Sqlite.SqliteException or Valdetec.Core.Errors.BackupException)
        {
            Log.Warning(e, "The photos of a finished device backup could not be counted.");
            return null;
        }
    }

    /// <summary>
    /// First tries the remembered password without showing anything. A success returns its outcome,
    /// a recorded failure sets Error and returns null, and cancellation returns null.
    /// </summary>
    private async Task<UnlockOutcome?> OpenWithStoredKeyAsync(BackupDescriptor descriptor)
    {
        var fingerprint = Fingerprint.Compute(descriptor);
        var dialog = new UnlockDialogViewModel(descriptor, _sessions, _passwords, fingerprint, DeviceBackupPasswordKey.ForBackup(descriptor));
        OperationHandle? operation = null;
        var stopWithOperation = default(CancellationTokenRegistration);
        using var stop = new CancellationTokenSource();
        try
        {
            var outcome = await dialog.TryRememberedAsync(() =>
            {
                // The callback may run more than once. Each run disposes the previous operation
                // and its registration, so only the latest operation is tracked, and stopping it
                // stops the attempt.
                operation?.Dispose();
                var opening = _operations.Start(
                    $"Opening {descriptor.Location.FolderName}{(descriptor.Device?.Name is null ? "" : $" from {descriptor.Device.Name}")}",
                    "Valdetec opens the iPhone backup in place. Nothing is unpacked to another folder.");
                opening.IsStoppable = false;
                operation = opening;
                stopWithOperation.Dispose();
                // Links the visible operation to the local token source, so stopping the latest
                // operation cancels the remembered-key attempt.
                stopWithOperation = opening.CancellationToken.Register(stop.Cancel);
                return new DirectProgress<OpenProgress>(p => opening.Report(new OperationProgress(p.Fraction, Describe(p.Phase), p.Detail)));
            }, stop.Token).ConfigureAwait(true);
            if (outcome is not null)
            {
                operation?.Complete();
                return outcome;
            }
            if (dialog.RememberedFailure is { } failure)
            {
                operation?.Fail(failure);
                Error = failure;
                return null;
            }
            // There is no outcome and no recorded failure, so the operation is closed and control
            // falls through to the interactive dialog below.
            operation?.Complete();
        }
        catch (OperationCanceledException)
        {
            operation?.ReportCancelled();
            return null;
        }
        finally { stopWithOperation.Dispose(); operation?.Dispose(); }

        // The stored key did not open it — or there was none.
        return await _dialogs.ShowAsync(dialog).ConfigureAwait(true);
    }
}
