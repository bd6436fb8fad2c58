using System;
using Microsoft.Data.Sqlite;
using Valdetec.Core.Errors;

namespace Valdetec.Infrastructure.Sqlite;

/// <summary>
/// Chooses the correct failure CATEGORY for a <see cref="SqliteException"/> from the
/// primary result code, so callers can distinguish "this PC's drive is full" from
/// "this artefact is corrupt" without parsing English.
/// </summary>
internal static class SqliteFailure
{
    // Basic SQLite result codes, stable since 3.0: https://www.sqlite.org/rescode.html
    private const int Corrupt = 11;
    /// <summary>
    /// These compare against the primary code only; see the mask below.
    /// </summary>
    private const int Full = 13;
    private const int NotADatabase = 26;

    /// <summary>Whether the failure is a property of the database file: damaged, or not a database at all.</summary>
    internal static bool IsCorruption(Exception exception) =>
        exception is SqliteException sqlite && (sqlite.SqliteErrorCode & 0xff) is Corrupt or NotADatabase;

    internal static BackupException ToBackupException(SqliteException exception, string description)
    {
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentException.ThrowIfNullOrEmpty(description);

        // Masking with 0xff reduces an extended result code to its primary code. For example, 267
        // & 0xff = 11, which is handled as Corrupt.
        return (exception.SqliteErrorCode & 0xff) switch
        {
            // SQLITE_FULL is a transient resource condition, not a property of the
            // artefact present in the backup, so no fresh backup is recommended.
            Full => new BackupIoException(
                BackupErrorCode.DiskFull,
                "This PC's drive ran out of space while Valdetec was working with the "
                + description + ". Free up some space, then open this page again.",
                innerException: exception),

            // SQLITE_CORRUPT and SQLITE_NOTADB are properties of the artefact.
            Corrupt or NotADatabase => new BackupException(
                BackupErrorCode.DatabaseCorrupt,
                "The " + description + " in this backup is damaged or incomplete, so Valdetec can't open it. "
                + "Everything else in this backup is still available. If you still have the iPhone, a new backup "
                + "will contain a good copy.",
                innerException: exception),

            _ => new BackupException(
                BackupErrorCode.DatabaseCorrupt,
                "The " + description + " in this backup could not be read.",
                innerException: exception),
        };
    }
}
