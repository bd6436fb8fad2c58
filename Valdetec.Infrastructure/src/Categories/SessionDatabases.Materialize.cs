using System.Diagnostics;
using Valdetec.Core.Categories;
using Valdetec.Core.Errors;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Valdetec.Infrastructure.Categories;

public sealed partial class SessionDatabases
{
    /// <summary>
    /// Copies one database and the sidecars the backup lists beside it into this session's scratch
    /// folder, folds a write-ahead log into the copy, and opens the copy read-only.
    /// </summary>
    private async Task< MaterializeResult > MaterializeAsync( KnownDatabase database )
    {
        var entry = await _catalog.FindAsync( database.Domain, database.RelativePath, CancellationToken.None ).ConfigureAwait( false );
        // Checked before the space check and before any folder is made, so an absent database
        // leaves nothing on disk.
        if ( entry?.FileId is null )
        {
            return new MaterializeResult.Unavailable( CategoryAvailability.Absent, "This backup does not include the " + database.Description + "." );
        }

        // The space needed covers the database and both sidecars, plus the margin; an unknown free
        // space skips the check. Example: 100,000,000 listed bytes need 100,000,000 + 536,870,912
        // free.
        var ( bytes, shape ) = await SourceShapeAsync( database ).ConfigureAwait( false );
        var free = _freeSpace( _root );
        if ( free is { } available && available < bytes + FreeSpaceMargin )
        {
            return NoRoom( database, bytes, free );
        }

        // A fresh folder each time, so a retry after a retryable failure never meets an earlier
        // attempt's files.
        var folder = Path.Combine( _root, Guid.NewGuid( ).ToString( "N" ) );
        Directory.CreateDirectory( folder );
        // Made at once so every catch below can delete the folder.
        var owner = new ScratchFolder( folder );
        var destination = Path.Combine( folder, Path.GetFileName( database.RelativePath ) );
        var started = Stopwatch.GetTimestamp( );
        try
        {
            // The shape makes a kept copy reusable only while the listed database and WAL sizes
            // are unchanged.
            var identity = GetManifestIdentity( database ) + "\0" + shape;
            var kept = _kept is not null && await _kept.TryRestoreAsync( identity, destination, CancellationToken.None ).ConfigureAwait( false );
            // A restored kept copy leaves this false, so no log is folded into it.
            var walRecovered = false;
            if ( kept )
            {
                ReportLoaded( database, destination, Stopwatch.GetElapsedTime( started ) );
            }
            else
            {
                var ( copied, reading ) = await CopyBlobAsync( database.Category, database.Domain, database.RelativePath, destination, database.Description ).ConfigureAwait( false );
                foreach ( var suffix in Sidecars )
                {
                    if ( await _catalog.FindAsync( database.Domain, database.RelativePath + suffix, CancellationToken.None ).ConfigureAwait( false ) is { FileId: not null } )
                    {
                        await CopyBlobAsync( database.Category, database.Domain, database.RelativePath + suffix, destination + suffix, null ).ConfigureAwait( false );
                        // Only the "-wal" copy sets this; a listed "-shm" alone folds nothing.
                        walRecovered |= suffix == Sidecars[ 0 ];
                    }
                }

                // The ready time also counts the sidecar copies and their waits; the read time is
                // the database copy alone.
                ReportRead( database, copied, reading, Stopwatch.GetElapsedTime( started ), kept: false );
            }

            if ( walRecovered )
            {
                await FoldWalAsync( destination ).ConfigureAwait( false );
            }

            var connections = ReadOnlyConnectionFactory.Create( destination );
            await using ( var connection = await connections.OpenAsync( CancellationToken.None ).ConfigureAwait( false ) )
            await using ( var command = connection.CreateCommand( ) )
            {
                // Reading the schema proves the copy is a database before any page relies on it.
                command.CommandText = "SELECT count(*) FROM sqlite_master";
                await command.ExecuteScalarAsync( CancellationToken.None ).ConfigureAwait( false );
            }

            return new MaterializeResult.Ready( connections, walRecovered, null, owner );
        }
        catch ( Exception exception ) when ( exception is SqliteException && SqliteFailure.IsCorruption( exception ) )
        {
            await owner.DisposeAsync( ).ConfigureAwait( false );
            return new MaterializeResult.Unavailable( CategoryAvailability.Damaged, "The " + database.Description + " in this backup is damaged and can't be opened." );
        }
        catch ( BackupCryptoException )
        {
            await owner.DisposeAsync( ).ConfigureAwait( false );
            return new MaterializeResult.Unavailable( CategoryAvailability.LockedToOriginalDevice, "The " + database.Description + " is locked to the original device." );
        }
        catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException or BackupException or SqliteException )
        {
            await owner.DisposeAsync( ).ConfigureAwait( false );
            _logger.LogWarning( exception, "A database could not be copied from the backup." );
            // A full disk is Present and retryable, so GetAsync drops the entry and the next open
            // copies again.
            var full = ScratchSpace.IsDiskFull( exception );
            return new MaterializeResult.Unavailable(
                full ? CategoryAvailability.Present : CategoryAvailability.Damaged,
                full ? "There is not enough free space to open the " + database.Description + "." : "The " + database.Description + " could not be read from the backup.",
                Retryable: full || ScratchSpace.IsLocalStorageFailure( exception ) );
        }
    }

    /// <summary>Writes the copied log's pages into the copied database, which is this session's own file.</summary>
    private static async Task FoldWalAsync( string path )
    {
        // ReadWrite without Create, so a missing copy fails rather than becoming an empty
        // database. Pooling off lets the handle close on dispose.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
        await using var connection = new SqliteConnection( builder.ToString( ) );
        await connection.OpenAsync( ).ConfigureAwait( false );
        await using var command = connection.CreateCommand( );
        // TRUNCATE empties the log into the database, and DELETE takes the file out of WAL mode so
        // the copy stands alone.
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
        await command.ExecuteNonQueryAsync( ).ConfigureAwait( false );
    }

    /// <summary>One database's scratch folder, deleted with the session.</summary>
    private sealed class ScratchFolder( string path ) : IAsyncDisposable
    {
        public ValueTask DisposeAsync( )
        {
            try
            {
                // The existence check makes a second dispose do nothing.
                if ( Directory.Exists( path ) )
                {
                    Directory.Delete( path, recursive: true );
                }
            }
            catch ( Exception exception ) when ( exception is IOException or UnauthorizedAccessException )
            {
                // A file still open is left to the sweep at the next start.
            }

            return ValueTask.CompletedTask;
        }
    }
}
