using Valdetec.Core.Library;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Library;

/// <summary>Comparison summaries kept in the library catalog, so two snapshots are compared once.</summary>
public sealed class SqliteBackupComparisonSummaryCache(string catalogPath) : IBackupComparisonSummaryCache
{
    /// <summary>
    /// Resolved once, so a later change of working directory does not move the catalog.
    /// </summary>
    private readonly string _databasePath = Path.GetFullPath(catalogPath);

    public async Task<BackupComparisonSummary?> GetAsync(SnapshotId left, SnapshotId right, CancellationToken cancellationToken)
    {
        // A catalog file that does not exist has nothing cached. The check avoids opening a
        // connection, which would create the file.
        if (!File.Exists(_databasePath))
        {
            return null;
        }

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Keyed by the ordered pair, so comparing a with b and b with a are separate entries.
        command.CommandText = "SELECT added, removed, changed, unchanged, size_delta FROM comparison_summaries WHERE left_snapshot_id = $left AND right_snapshot_id = $right";
        command.Parameters.AddWithValue("$left", left.ToString());
        command.Parameters.AddWithValue("$right", right.ToString());
        try
        {
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            // Only the first matching row is read.
            return await reader.ReadAsync(cancellationToken).ConfigureAwait(false)
                ? new BackupComparisonSummary(left, right, reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3), reader.GetInt64(4))
                : null;
        }
        catch (SqliteException)
        {
            // A catalog without the table has nothing cached.
            return null;
        }
    }

    public async Task StoreAsync(BackupComparisonSummary summary, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(summary);
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // The table's creation runs first in the same batch, so a catalog set up without it can
        // still take a summary.
        command.CommandText = LibrarySchema.CreateComparisonSummariesSql + """
            INSERT OR REPLACE INTO comparison_summaries(left_snapshot_id, right_snapshot_id, added, removed, changed, unchanged, size_delta, completed_at)
            VALUES ($left, $right, $added, $removed, $changed, $unchanged, $delta, $now);
            """;
        command.Parameters.AddWithValue("$left", summary.Left.ToString());
        command.Parameters.AddWithValue("$right", summary.Right.ToString());
        command.Parameters.AddWithValue("$added", summary.Added);
        command.Parameters.AddWithValue("$removed", summary.Removed);
        command.Parameters.AddWithValue("$changed", summary.Changed);
        command.Parameters.AddWithValue("$unchanged", summary.Unchanged);
        command.Parameters.AddWithValue("$delta", summary.SizeDelta);
        // Stored as UTC ticks, like the catalog's other times.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.UtcTicks);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // Foreign keys on and a 30-second timeout, as in the library's own connections.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _databasePath, ForeignKeys = true, DefaultTimeout = 30 }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
