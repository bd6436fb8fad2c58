namespace Valdetec.Core.Errors;

using System;
using System.IO;

/// <summary>UI-safe error summary used for log sanitization and user-facing failure display.</summary>
public sealed record BackupError(BackupErrorCode Code, string Message, string? Subject = null)
{
    /// <summary>
    /// Maps any exception into a <see cref="BackupError"/>. Typed <see cref="BackupException"/> are mapped
    /// exactly; full disk and generic I/O become <see cref="BackupErrorCode.DiskFull"/>/<see cref="BackupErrorCode.IoFailure"/>;
    /// everything else resolves to <see cref="BackupErrorCode.Internal"/>.
    /// </summary>
    public static BackupError From(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Arm order matters. Typed exceptions keep their own code, and the disk-full guard must
        // come before the plain IOException arm, or DiskFull would never be produced.
        return exception switch
        {
            BackupException typed => new BackupError(typed.Code, typed.Message, typed.Subject),
            OperationCanceledException => new BackupError(BackupErrorCode.Canceled, "The operation was canceled."),
            IOException io when IsDiskFull(io) => new BackupError(BackupErrorCode.DiskFull, io.Message),
            IOException io => new BackupError(BackupErrorCode.IoFailure, io.Message),
            UnauthorizedAccessException denied => new BackupError(BackupErrorCode.IoFailure, denied.Message),
            _ => new BackupError(BackupErrorCode.Internal, exception.Message),
        };
    }

    private static bool IsDiskFull(IOException exception)
    {
        const int ErrorDiskFullWin = unchecked((int)0x80070070); // ERROR_DISK_FULL
        const int ErrorHandleDiskFullWin = unchecked((int)0x80070027); // ERROR_HANDLE_DISK_FULL

        // Only these two HRESULT values count as a full disk; any other HResult is reported as
        // IoFailure.
        int hresult = exception.HResult;
        if (hresult == ErrorDiskFullWin || hresult == ErrorHandleDiskFullWin)
        {
            return true;
        }

        return false;
    }
}
