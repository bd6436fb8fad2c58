/*
 * Coordinates writers of a SQLite library through rows in a writer_leases table. A backup writer
 * holds a lease on its device, on its storage volume and on one of two slots, while a maintenance
 * holder blocks every other writer. Each acquisition runs on a thread-pool thread under a named
 * mutex derived from the database path; in one transaction it purges expired rows, checks for
 * conflicts and inserts its own rows. The returned LibraryWriteLease pushes its rows' expiry
 * forward on a periodic timer and deletes them on disposal; rows that stop being refreshed lapse
 * and are purged by the next acquisition.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Library;

public sealed class LibraryWriteCoordinator
{
    internal const string MaintenanceKind = "library";
    internal const string MaintenanceId = "maintenance";

    /// <summary>
    /// Four times the default refresh interval, so a lease survives three missed refreshes before
    /// another acquisition can purge it.
    /// </summary>
    private static readonly TimeSpan LeaseDuration = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(30);
    private readonly string databasePath;
    private readonly string mutexName;
    private readonly TimeSpan refreshInterval;
    private readonly int busyTimeoutSeconds;

    public LibraryWriteCoordinator(string databasePath)
        : this(databasePath, DefaultRefreshInterval)
    {
    }

    internal LibraryWriteCoordinator(
        string databasePath,
        TimeSpan refreshInterval,
        int busyTimeoutSeconds = 10)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        this.databasePath = Path.GetFullPath(databasePath);
        this.refreshInterval = refreshInterval;
        this.busyTimeoutSeconds = busyTimeoutSeconds;
        // The path is upper-cased before hashing, so "C:\Lib\db" and "c:\lib\DB" share one mutex;
        // the first 12 hash bytes give a 24-character hex suffix.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(this.databasePath.ToUpperInvariant()));
        mutexName = "Local\\Valdetec.Library." + Convert.ToHexString(hash.AsSpan(0, 12));
    }

    public Task<LibraryWriteLease> AcquireAsync(
        string deviceId,
        string storagePath,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentException.ThrowIfNullOrWhiteSpace(storagePath);
        // Volume leases are keyed by the id this returns, so two storage paths that yield the same
        // id conflict.
        var volume = StorageCapabilityProbe.PhysicalVolumeId(storagePath);
        // Task.Run moves the blocking mutex wait and SQLite calls off the caller; a mutex must be
        // released by the thread that took it, and keeping it in one synchronous method ensures
        // that.
        return Task.Run(() => Acquire(deviceId, volume, cancellationToken), cancellationToken);
    }

    private LibraryWriteLease Acquire(
        string deviceId,
        string volume,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Opens the mutex, or creates it unowned if it does not exist; ownership comes only from
        // Wait.
        using var mutex = new Mutex(false, mutexName);
        var locked = false;
        try
        {
            // locked becomes true only after Wait returns, so when Wait throws on cancellation,
            // the finally block does not release a mutex this thread never owned.
            locked = Wait(mutex, cancellationToken);
            var owner = Guid.NewGuid().ToString("N");
            long now;
            string slot;
            long expires;
            using var connection = Open();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            now = DateTimeOffset.UtcNow.UtcTicks;
            using (var purge = connection.CreateCommand())
            {
                purge.Transaction = transaction;
                // Removes expired rows, which are left behind by holders that stopped refreshing,
                // so they no longer block the conflict checks below.
                purge.CommandText = "DELETE FROM writer_leases WHERE expires_at <= $now;";
                purge.Parameters.AddWithValue("$now", now);
                purge.ExecuteNonQuery();
            }

            // A maintenance row blocks every backup writer, whatever its device or volume.
            if (Exists(connection, transaction, MaintenanceKind, MaintenanceId))
            {
                throw new InvalidOperationException(
                    "Valdetec is permanently deleting backups from its Trash. Try again in a few minutes.");
            }
            if (Exists(connection, transaction, "device", deviceId)
                || Exists(connection, transaction, "volume", volume))
            {
                throw new InvalidOperationException(
                    "Valdetec is already saving a backup of this iPhone or to this drive. Try again when it finishes.");
            }

            // Tries slot "0" and then "1" and takes the first that has no row. With "0" held by
            // another backup the result is "1"; with both held it throws, which caps concurrent
            // backups at two.
            slot = Enumerable.Range(0, 2)
                .Select(index => index.ToString(CultureInfo.InvariantCulture))
                .FirstOrDefault(candidate => !Exists(connection, transaction, "slot", candidate))
                ?? throw new InvalidOperationException(
                    "Valdetec is already saving two backups. Try again when one of them finishes.");
            expires = DateTimeOffset.UtcNow.Add(LeaseDuration).UtcTicks;
            Insert(connection, transaction, "device", deviceId, owner, expires);
            Insert(connection, transaction, "volume", volume, owner, expires);
            Insert(connection, transaction, "slot", slot, owner, expires);
            // Any exception before Commit leaves the transaction uncommitted, so disposing it
            // discards the purge and inserts nothing.
            transaction.Commit();
            // expectedRows is 3 to match the device, volume and slot rows inserted above; the
            // refresh loop stops when an update touches a different number.
            return new LibraryWriteLease(
                databasePath,
                owner,
                refreshInterval,
                LeaseDuration,
                expectedRows: 3,
                busyTimeoutSeconds: busyTimeoutSeconds);
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Completes with null when any unexpired lease exists, instead of throwing as Acquire does.
    /// </summary>
    public Task<LibraryWriteLease> AcquireMaintenanceAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() => AcquireMaintenance(cancellationToken), cancellationToken);
    }

    private LibraryWriteLease AcquireMaintenance(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var mutex = new Mutex(false, mutexName);
        var locked = false;
        try
        {
            locked = Wait(mutex, cancellationToken);
            var owner = Guid.NewGuid().ToString("N");
            using var connection = Open();
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using (var purge = connection.CreateCommand())
            {
                purge.Transaction = transaction;
                purge.CommandText = "DELETE FROM writer_leases WHERE expires_at <= $now;";
                purge.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
                purge.ExecuteNonQuery();
            }
            using (var count = connection.CreateCommand())
            {
                count.Transaction = transaction;
                count.CommandText = "SELECT count(*) FROM writer_leases;";
                // Any remaining row, whether a backup's or another maintenance holder's, stops
                // maintenance from starting.
                if ((long)count.ExecuteScalar()! != 0)
                {
                    transaction.Rollback();
                    return null!;
                }
            }
            // The single maintenance row is what Acquire checks with MaintenanceKind and
            // MaintenanceId.
            Insert(
                connection,
                transaction,
                MaintenanceKind,
                MaintenanceId,
                owner,
                DateTimeOffset.UtcNow.Add(LeaseDuration).UtcTicks);
            transaction.Commit();
            return new LibraryWriteLease(
                databasePath,
                owner,
                refreshInterval,
                LeaseDuration,
                expectedRows: 1,
                busyTimeoutSeconds: busyTimeoutSeconds);
        }
        finally
        {
            if (locked)
            {
                mutex.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Polls in 100 ms waits, so cancellation is noticed within about 100 ms and surfaces as
    /// OperationCanceledException.
    /// </summary>
    private static bool Wait(Mutex mutex, CancellationToken cancellationToken)
    {
        try
        {
            // A named mutex can't join WaitAny off Windows, so the wait looks at the token between
            // short waits instead.
            while (!mutex.WaitOne(100))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            return true;
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is still acquired by this wait, so it returns true and the caller
            // releases it.
            return true;
        }
    }

    /// <summary>
    /// Counts rows for one (kind, id) pair inside the caller's transaction, so the check sees that
    /// transaction's own purge.
    /// </summary>
    private static bool Exists(SqliteConnection connection, SqliteTransaction transaction,
        string kind, string id)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT count(*) FROM writer_leases WHERE resource_kind = $kind AND resource_id = $id;";
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$id", id);
        return (long)command.ExecuteScalar()! != 0;
    }

    private static void Insert(SqliteConnection connection, SqliteTransaction transaction,
        string kind, string id, string owner, long expires)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "INSERT INTO writer_leases(resource_kind, resource_id, owner_id, expires_at) VALUES($kind, $id, $owner, $expires);";
        command.Parameters.AddWithValue("$kind", kind);
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$owner", owner);
        command.Parameters.AddWithValue("$expires", expires);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Pooling is off, so each disposed connection closes its file handle; this uses a fixed
    /// 10-second timeout, not busyTimeoutSeconds.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = 10
        };
        return new SqliteConnection(builder.ToString());
    }
}

/// <summary>
/// Holds a lease's rows by owner id: it refreshes their expiry in the background until disposed,
/// then deletes them.
/// </summary>
public sealed class LibraryWriteLease : IAsyncDisposable
{
    private readonly string databasePath;
    private readonly string owner;
    private readonly TimeSpan duration;
    private readonly int expectedRows;
    private readonly int busyTimeoutSeconds;
    /// <summary>
    /// Cancelled by DisposeAsync to end any wait or database call in progress in the refresh loop.
    /// </summary>
    private readonly CancellationTokenSource cancellation = new();
    private readonly PeriodicTimer timer;
    private readonly Task refresh;
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange, so only the first DisposeAsync call does the work.
    /// </summary>
    private int disposed;
    private int refreshCount;

    internal LibraryWriteLease(
        string databasePath,
        string owner,
        TimeSpan refreshInterval,
        TimeSpan duration,
        int expectedRows,
        int busyTimeoutSeconds = 10)
    {
        this.busyTimeoutSeconds = busyTimeoutSeconds;
        this.databasePath = databasePath;
        this.owner = owner;
        this.duration = duration;
        this.expectedRows = expectedRows;
        timer = new PeriodicTimer(refreshInterval);
        // Starts the loop at once; the first refresh happens one refreshInterval after
        // construction.
        refresh = RefreshLoopAsync();
    }

    /// <summary>
    /// Counts refreshes that updated exactly expectedRows rows.
    /// </summary>
    internal int RefreshCount => Volatile.Read(ref refreshCount);

    private async Task RefreshLoopAsync()
    {
        try
        {
            // Returns false once the timer is disposed; cancelling the token makes it throw
            // instead, which the outer catch absorbs.
            while (await timer.WaitForNextTickAsync(cancellation.Token).ConfigureAwait(false))
            {
                try
                {
                    await using var connection = Open();
                    await connection.OpenAsync(cancellation.Token).ConfigureAwait(false);
                    await using var command = connection.CreateCommand();
                    command.CommandText =
                        "UPDATE writer_leases SET expires_at = $expires WHERE owner_id = $owner;";
                    command.Parameters.AddWithValue(
                        "$expires",
                        DateTimeOffset.UtcNow.Add(duration).UtcTicks);
                    command.Parameters.AddWithValue("$owner", owner);
                    var rows = await command.ExecuteNonQueryAsync(cancellation.Token)
                        .ConfigureAwait(false);
                    // A different count means the rows are gone or changed, for example purged
                    // after expiring, giving 0 instead of 3; the loop then ends for good, since
                    // extending fewer rows cannot restore the lease.
                    if (rows != expectedRows)
                    {
                        return;
                    }
                    // Interlocked keeps the count consistent with the Volatile.Read in
                    // RefreshCount.
                    Interlocked.Increment(ref refreshCount);
                }
                catch (SqliteException)
                {
                    // A transient lock is retried on the next tick; the row expires if
                    // Valdetec crashes and therefore remains recoverable.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Cancelling and awaiting the loop first means no refresh is in flight when the rows are
    /// deleted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0)
        {
            return;
        }
        cancellation.Cancel();
        timer.Dispose();
        await refresh.ConfigureAwait(false);
        try
        {
            await using var connection = Open();
            await connection.OpenAsync().ConfigureAwait(false);
            await using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM writer_leases WHERE owner_id = $owner;";
            command.Parameters.AddWithValue("$owner", owner);
            // Deletes every row with this owner id; if a SqliteException stops it, the rows lapse
            // after at most one lease duration.
            await command.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
        catch (SqliteException)
        {
        }
        finally
        {
            // Disposed only after the loop has finished, so the loop never sees a disposed token
            // source.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Unlike the coordinator's Open, this uses the configured busyTimeoutSeconds.
    /// </summary>
    private SqliteConnection Open()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false,
            DefaultTimeout = busyTimeoutSeconds
        };
        return new SqliteConnection(builder.ToString());
    }
}
