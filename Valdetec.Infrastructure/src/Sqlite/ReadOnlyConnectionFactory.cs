using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Sqlite;

/// <summary>
/// Opens SQLite databases that a backup already contains. They cannot be changed,
/// and the schema is not trusted to run functions on the caller's behalf.
///
/// Every connection this factory produces opens through a file URI built by
/// <see cref="SqliteUri"/>. A database that cannot be addressed that way is read
/// from a local copy instead.
/// </summary>
public sealed class ReadOnlyConnectionFactory
{
    private readonly string _connectionString;
    /// <summary>
    /// When true, OpenAsync switches the connection to exclusive locking mode before any other
    /// statement runs.
    /// </summary>
    private readonly bool _hasOverlayWal;

    private ReadOnlyConnectionFactory(
        string databasePath, string connectionString, bool isLocalCopy, bool hasOverlayWal = false)
    {
        DatabasePath = databasePath;
        _connectionString = connectionString;
        IsLocalCopy = isLocalCopy;
        _hasOverlayWal = hasOverlayWal;
    }

    /// <summary>Where the data actually lives -- the backup, or the scratch copy.</summary>
    public string DatabasePath { get; }

    /// <summary>
    /// True when this is an uprooted copy. Recorded so that every result whose
    /// archived paths may have been rewritten says so: "might not resolve" has to
    /// be knowledge the caller had, not one it can infer.
    /// </summary>
    public bool IsLocalCopy { get; }

    /// <summary>
    /// Set only by CreateOverlay; every other factory leaves it false.
    /// </summary>
    internal bool IsOverlay { get; private init; }

    public string ConnectionString => _connectionString;

    /// <summary>
    /// Builds a pooled factory for a database that can be addressed where it is.
    /// </summary>
    public static ReadOnlyConnectionFactory Create(string databasePath)
    {
        // Unlike CreateAsync, there is no fallback to a local copy here: a path that cannot become
        // a URI is always refused.
        ArgumentException.ThrowIfNullOrEmpty(databasePath);

        if (!SqliteUri.TryCreate(databasePath, out var uri, out var rejection))
        {
            throw new Core.Errors.BackupIoException(
                Core.Errors.BackupErrorCode.DatabaseCorrupt,
                "The database cannot be opened where it is because " + SqliteUri.Describe(rejection) + ".");
        }

        // Always pooled, with the same string ClearPoolFor rebuilds, so that method can find and
        // flush this pool.
        return new ReadOnlyConnectionFactory(
            Path.GetFullPath(databasePath), BuildConnectionString(uri), isLocalCopy: false);
    }

    /// <summary>Builds a factory whose URI preserves the original absolute path for the VFS.</summary>
    internal static ReadOnlyConnectionFactory CreateOverlay(
        string databasePath, string vfsName, bool hasWal, bool pooling = false)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        ArgumentException.ThrowIfNullOrEmpty(vfsName);

        if (!SqliteUri.TryCreate(databasePath, out var uri, out var rejection))
        {
            throw new Core.Errors.BackupIoException(
                Core.Errors.BackupErrorCode.DatabaseCorrupt,
                "The database overlay cannot be opened because " + SqliteUri.Describe(rejection) + ".");
        }

        // immutable=1 makes SQLite ignore the -wal, so it is added only when there is no WAL to
        // read; with a WAL the overlay must see it.
        if (!hasWal)
        {
            uri += (uri.Contains('?', StringComparison.Ordinal) ? "&" : "?")
                + "immutable=1";
        }

        uri += (uri.Contains('?', StringComparison.Ordinal) ? "&" : "?")
            + "vfs=" + Uri.EscapeDataString(vfsName);

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = uri,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = pooling,
        };

        // An overlay always counts as a local copy, so its results carry the same "might not
        // resolve" marking.
        return new ReadOnlyConnectionFactory(
            Path.GetFullPath(databasePath), builder.ToString(), isLocalCopy: true, hasOverlayWal: hasWal)
            {
                IsOverlay = true,
            };
    }

    /// <summary>
    /// Resolves the connection string with pooling enabled, copying the database
    /// to scratch when it cannot be addressed where it is.
    /// </summary>
    public static Task<ReadOnlyConnectionFactory> CreateAsync(
        string databasePath, LocalCopyProvider? copyToLocalScratch, CancellationToken cancellationToken)
        => CreateAsync(databasePath, copyToLocalScratch, true, cancellationToken);

    /// <include file='../../Valdetec.Core/ApiDocumentation.xml' path='docs/members[@name="ReadOnlyConnectionFactory.CreateAsync"]/*'/>
    public static async Task<ReadOnlyConnectionFactory> CreateAsync(
        string databasePath,
        LocalCopyProvider? copyToLocalScratch,
        bool pooling,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);

        // Poolability is an argument, not a default. A connection can close the
        // database on DISPOSE when it is unpooled -- that is how a verifier's
        // database is made to let go of its -wal. Every connection returned to the
        // pool with a handle still open is a handle a later disposition cannot reach,
        // and on Windows that is a file that cannot be deleted afterwards.
        if (SqliteUri.TryCreate(databasePath, out var uri, out var rejection))
        {
            return new ReadOnlyConnectionFactory(
                Path.GetFullPath(databasePath), BuildConnectionString(uri, pooling),
                isLocalCopy: false);
        }

        // Some volumes cannot be addressed as a file URI -- a network share, a very
        // long path, one containing characters SQLite will not escape. The uprooted
        // copy is safe but may not resolve, and callers must say so.
        if (copyToLocalScratch is null)
        {
            throw new Core.Errors.BackupIoException(
                Core.Errors.BackupErrorCode.DatabaseCorrupt,
                "The database cannot be opened where it is because "
                + SqliteUri.Describe(rejection) + ", and no scratch location was provided.");
        }

        // The provider is told why the original was rejected. The path it returns is checked again
        // below, not assumed to be addressable.
        var copiedPath = await copyToLocalScratch(databasePath, rejection, cancellationToken)
            .ConfigureAwait(false);

        // If the copy cannot be addressed either, refusing is correct.
        if (!SqliteUri.TryCreate(copiedPath, out var copyUri, out var copiedRejection))
        {
            throw new Core.Errors.BackupIoException(
                Core.Errors.BackupErrorCode.DatabaseCorrupt,
                "Even the local copy cannot be opened because " + SqliteUri.Describe(copiedRejection) + ".");
        }

        // The copy path is fully qualified here, so the factory records where the data now lives,
        // not the backup path.
        return new ReadOnlyConnectionFactory(
            Path.GetFullPath(copiedPath), BuildConnectionString(copyUri, pooling), isLocalCopy: true);
    }

    /// <summary>
    /// Opens a configured connection. Failure to open is raised as an ordinary
    /// provider exception, which each extractor translates into a report entry --
    /// it is not something to swallow here.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        // Created outside the try so the catch can dispose it whether opening or configuring
        // fails.
        var connection = new SqliteConnection(_connectionString);

        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            // A WAL overlay is read in exclusive locking mode, set before the
            // first read touches the WAL.
            if (_hasOverlayWal)
            {
                // Must run before the query_only/trusted_schema batch, which is the first
                // statement that could touch the WAL.
                using (var pragma = connection.CreateCommand())
                {
                    pragma.CommandText = "PRAGMA locking_mode=EXCLUSIVE;";
                    await pragma.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            // Guaranteed statement invariants -- set unconditionally. Connection
            // strings cannot set query_only or trusted_schema.
            using var pragmaCommand = connection.CreateCommand();
            // Runs on every open, pooled or not, so a connection taken back from the pool gets
            // these settings again.
            pragmaCommand.CommandText = "PRAGMA query_only=ON; PRAGMA trusted_schema=OFF;";
            await pragmaCommand.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);

            return connection;
        }
        catch
        {
            // The caller never receives a connection that failed to open or configure.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Closes the ADO.NET pool for this connection string, releasing every native
    /// SQLite handle it still holds.
    ///
    /// This exists because disposing a database's Source does not release anything
    /// while its connections are pooled: a reader that is disposed returns its
    /// connection to the pool with its file handle still open, and a later
    /// extractor opening the same database takes that connection back out. On
    /// Windows an open handle means the database's -wal cannot be deleted, so a
    /// working copy the caller has disposed would still fail to remove -- the
    /// opposite of what disposal promises.
    /// </summary>
    public void ClearPool()
    {
        // The connection is never opened; it only carries the connection string that keys the
        // pool.
        using var connection = new SqliteConnection(_connectionString);
        SqliteConnection.ClearPool(connection);
    }

    /// <summary>
    /// Flushes the ADO.NET pool for a database identified by path. The URI is
    /// rebuilt exactly as <see cref="Create"/> built it, because a pool is
    /// keyed by the connection string and a differently-shaped string names a
    /// different pool.
    /// </summary>
    public static void ClearPoolFor(string databasePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);

        // A path that cannot form a URI has no pool keyed on it, so nothing is cleared and no
        // error is raised. Only the pooled string shape is matched: unpooled and overlay strings
        // name other pools.
        if (SqliteUri.TryCreate(databasePath, out var uri, out _))
        {
            using var connection = new SqliteConnection(BuildConnectionString(uri));
            SqliteConnection.ClearPool(connection);
        }
    }

    /// <summary>
    /// URIs from SqliteUri.TryCreate never contain '?', because it escapes it to %3f, so this
    /// normally appends "?immutable=1".
    /// </summary>
    private static string BuildConnectionString(string uri, bool pooling = true)
    {
        // immutable=1 tells SQLite the file cannot change, so it takes no locks
        // and does not look for -shm or -wal.
        var withImmutability = uri
            + (uri.Contains('?', StringComparison.Ordinal) ? "&" : "?")
            + "immutable=1";

        return new SqliteConnectionStringBuilder
        {
            DataSource = withImmutability,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = pooling,
        }.ToString();
    }

    /// <summary>
    /// Shows only the file name, not the directory.
    /// </summary>
    public override string ToString() => "ReadOnlyConnectionFactory(" + Path.GetFileName(DatabasePath) + ")";
}
