using System.Data.Common;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

public sealed class MessengerSqliteDatabase : IAsyncDisposable
{
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Disposed after the connection; the only value the shown code passes here is the overlay VFS,
    /// and null on the plain path.
    /// </summary>
    private readonly IAsyncDisposable? _storageOwner;

    private MessengerSqliteDatabase(
        SqliteConnection connection,
        MessengerDatabaseSchemaFingerprint schema,
        IAsyncDisposable? storageOwner = null)
    {
        _connection = connection;
        Schema = schema;
        _storageOwner = storageOwner;
    }

    public MessengerDatabaseSchemaFingerprint Schema { get; }

    internal SqliteConnection Connection => _connection;

    internal bool UsesDemandOverlay => _storageOwner is MessengerSqliteOverlayVfs;

    internal MessengerSqliteOverlayStatistics? OverlayStatistics =>
        (_storageOwner as MessengerSqliteOverlayVfs)?.Statistics;

    public static Task<MessengerSqliteDatabase> OpenAsync(
        string databasePath,
        CancellationToken cancellationToken)
    {
        return OpenCoreAsync(databasePath, overlay: null, cancellationToken);
    }

    internal static Task<MessengerSqliteDatabase> OpenOverlayAsync(
        MessengerSqliteOverlayVfs overlay,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(overlay);

        // From here the open owns the overlay: a failed open disposes it, and a successful one
        // hands it to the instance's DisposeAsync.
        return OpenCoreAsync(overlay.DatabasePath, overlay, cancellationToken);
    }

    private static async Task<MessengerSqliteDatabase> OpenCoreAsync(
        string databasePath,
        MessengerSqliteOverlayVfs? overlay,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);

        // trusted_schema is disabled before the schema can run any SQL.
        SqliteConnection connection = new(
            BuildConnectionString(
                databasePath,
                readOnly: true,
                overlay?.VfsName,
                immutable: overlay?.HasWal != true));
        // Immutable is true with no overlay or with an overlay that has no WAL (null overlay gives
        // "!= true" as true), and false when a WAL must be read.
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            // Runs before any query, so once reads begin their locks stay held for the
            // connection's lifetime.
            if (overlay?.HasWal == true)
            {
                await using SqliteCommand exclusive = connection.CreateCommand();
                exclusive.CommandText = "PRAGMA locking_mode=EXCLUSIVE;";
                await exclusive.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            await using (SqliteCommand enforceReadOnly = connection.CreateCommand())
            {
                // query_only rejects any statement that would change the database, on top of the
                // read-only open mode.
                enforceReadOnly.CommandText = "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;";
                await enforceReadOnly.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
            MessengerDatabaseSchemaFingerprint schema =
                await MessengerDatabaseSchema.FingerprintAsync(connection, cancellationToken)
                    .ConfigureAwait(false);

            return new MessengerSqliteDatabase(connection, schema, overlay);
        }
        catch
        {
            // The nested finally still disposes the overlay if connection disposal throws; the
            // bare throw then rethrows the original exception.
            try
            {
                await connection.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                if (overlay is not null)
                {
                    await overlay.DisposeAsync().ConfigureAwait(false);
                }
            }
            throw;
        }
    }

    /// <summary>
    /// For example, readOnly true, immutable true and vfsName "v" give
    /// "source?immutable=1&amp;vfs=v"; a path SqliteUri rejects throws InvalidDataException
    /// instead.
    /// </summary>
    internal static string BuildConnectionString(
        string databasePath,
        bool readOnly,
        string? vfsName = null,
        bool immutable = true)
    {
        if (!SqliteUri.TryCreate(
                databasePath,
                out string source,
                out SqliteUriRejection rejection))
        {
            throw new InvalidDataException(
                $"The session database path cannot be opened because {SqliteUri.Describe(rejection)}.");
        }

        List<string> parameters = [];
        // immutable=1 is added only for read-only opens; a writable open ignores the flag.
        if (readOnly && immutable)
        {
            parameters.Add("immutable=1");
        }
        if (!string.IsNullOrWhiteSpace(vfsName))
        {
            // The VFS name is percent-escaped because it goes into the URI query string.
            parameters.Add("vfs=" + Uri.EscapeDataString(vfsName));
        }
        string dataSource = parameters.Count == 0
            ? source
            : source + "?" + string.Join('&', parameters);

        // With pooling off, disposing the connection closes it instead of returning it to a pool.
        SqliteConnectionStringBuilder builder = new()
        {
            DataSource = dataSource,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };

        return builder.ToString();
    }

    /// <summary>
    /// The connection is closed first, and the finally disposes the storage owner even if that
    /// close throws.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            if (_storageOwner is not null)
            {
                await _storageOwner.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public override string ToString() =>
        $"Messenger database schema {Schema.Sha256}";
}

/// <summary>
/// Counters exposed through OverlayStatistics, split between the main source and the WAL.
/// </summary>
internal sealed record MessengerSqliteOverlayStatistics(
    long ReadCalls,
    long BytesRead,
    int LargestReadRequest,
    long SourceLength,
    long WalReadCalls,
    long WalBytesRead,
    long WalSourceLength);
