using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Gives the messenger readers a private, read-only SQLite copy of a database held in the backup.
/// The file (decrypted by the backup file system when the backup is encrypted) is copied into the
/// scratch directory, with its -wal companion folded in when the backup holds one; the copy belongs
/// to the opened database and is deleted when that database is disposed.
/// </summary>
public sealed class MessengerProtectedDatabaseMaterializer
{
    private readonly IBackupCatalog _catalog;
    private readonly string _scratchDirectory;

    public MessengerProtectedDatabaseMaterializer(IBackupCatalog catalog, IBackupFileSystem files, string scratchDirectory)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentException.ThrowIfNullOrEmpty(scratchDirectory);
        _catalog = catalog;
        FileSystem = files;
        _scratchDirectory = scratchDirectory;
    }

    public IBackupFileSystem FileSystem { get; }

    /// <summary>Opens the entry's database read-only through its private copy.</summary>
    internal async Task<MessengerSqliteDatabase> OpenPlainAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entry);
        MessengerSqliteOverlayVfs overlay = await CopyAsync(entry, cancellationToken).ConfigureAwait(false);
        // OpenOverlayAsync takes the copy over and disposes it itself when opening fails.
        return await MessengerSqliteDatabase.OpenOverlayAsync(overlay, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The private copy of one catalog file, or null when the id names no regular file. The caller
    /// disposes the copy.
    /// </summary>
    internal async Task<MessengerSqliteOverlayVfs?> MaterializeAsync(long entryId, CancellationToken cancellationToken)
    {
        BackupEntry? entry = await _catalog.GetAsync(entryId, cancellationToken).ConfigureAwait(false);
        return entry is { Kind: NodeKind.File } ? await CopyAsync(entry, cancellationToken).ConfigureAwait(false) : null;
    }

    private async Task<MessengerSqliteOverlayVfs> CopyAsync(BackupEntry entry, CancellationToken cancellationToken)
    {
        string directory = Path.Combine(_scratchDirectory, "messenger-db-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string databasePath = Path.Combine(directory, "store.sqlite");
        try
        {
            long bytes = await CopyFileAsync(entry, databasePath, cancellationToken).ConfigureAwait(false);
            long walBytes = 0;
            BackupEntry? wal = await _catalog.FindAsync(entry.Domain, entry.RelativePath + "-wal", cancellationToken)
                .ConfigureAwait(false);
            if (wal is { Kind: NodeKind.File, Size: > 0 })
            {
                walBytes = await CopyFileAsync(wal, databasePath + "-wal", cancellationToken).ConfigureAwait(false);
                await MergeWriteAheadLogAsync(databasePath, cancellationToken).ConfigureAwait(false);
            }
            return new MessengerSqliteOverlayVfs(directory, databasePath, false,
                new MessengerSqliteOverlayStatistics(1, bytes, 0, bytes, walBytes > 0 ? 1 : 0, walBytes, walBytes));
        }
        catch
        {
            MessengerSqliteOverlayVfs.DeleteDirectory(directory);
            throw;
        }
    }

    /// <summary>
    /// Folds the copied -wal into the private copy, so rows the app had not yet checkpointed are
    /// read too; a read-only connection cannot replay a write-ahead log without its shared-memory
    /// index. Only the scratch copy is written, never the backup.
    /// </summary>
    private static async Task MergeWriteAheadLogAsync(string databasePath, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA trusted_schema=OFF; PRAGMA journal_mode=DELETE;";
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<long> CopyFileAsync(BackupEntry entry, string destination, CancellationToken cancellationToken)
    {
        await using Stream source = await FileSystem.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
        await using FileStream target = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
        return target.Length;
    }
}

/// <summary>
/// The private copy a messenger database is read from, in its own scratch folder that is removed
/// on dispose. A -wal from the backup is already folded in, so HasWal is false; the default SQLite
/// file system reads it, so no VFS name is set.
/// </summary>
internal sealed class MessengerSqliteOverlayVfs : IAsyncDisposable
{
    private readonly string _directory;

    internal MessengerSqliteOverlayVfs(string directory, string databasePath, bool hasWal, MessengerSqliteOverlayStatistics statistics)
    {
        _directory = directory;
        DatabasePath = databasePath;
        HasWal = hasWal;
        Statistics = statistics;
    }

    public string DatabasePath { get; }

    public string? VfsName => null;

    public bool HasWal { get; }

    public MessengerSqliteOverlayStatistics Statistics { get; }

    public ValueTask DisposeAsync()
    {
        DeleteDirectory(_directory);
        return ValueTask.CompletedTask;
    }

    internal static void DeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
