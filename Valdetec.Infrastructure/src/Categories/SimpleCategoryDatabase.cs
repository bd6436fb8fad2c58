using System.Globalization;
using Valdetec.Core.Errors;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// Shared backbone for readers that enumerate rows from a single platform database.
/// </summary>
internal static class SimpleCategoryDatabase
{
    internal sealed record Handle(ReadOnlyConnectionFactory Connections, string Note);

    private static readonly DateTimeOffset AppleEpoch =
        new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Instants that would land outside the representable <see cref="DateTimeOffset"/> range
    /// are filtered to <see langword="null"/> here rather than left for
    /// <see cref="AppleEpoch"/>'s <c>AddSeconds</c> to throw on: a single corrupt timestamp
    /// in one row must not abort an entire category scan. Each bound keeps a one-day margin.
    /// </summary>
    private static readonly double EarliestAppleSeconds =
        (DateTimeOffset.MinValue - AppleEpoch).TotalSeconds + 86400;

    private static readonly double LatestAppleSeconds =
        (DateTimeOffset.MaxValue - AppleEpoch).TotalSeconds - 86400;

    internal static async Task<Handle> OpenAsync(SessionDatabases databases, KnownDatabase database)
    {
        var result = await databases.GetAsync(database).ConfigureAwait(false);
        if (result is not MaterializeResult.Ready ready)
        {
            // Any non-Ready result is treated as Unavailable, and its Reason becomes the error.
            throw new BackupException(((MaterializeResult.Unavailable)result).Reason);
        }

        return new Handle(ready.Connections, ready.Note);
    }

    /// <summary>Translates a defect that surfaces while issuing <paramref name="query"/> into a backup error.</summary>
    internal static async Task<T> GuardAsync<T>(string description, Func<Task<T>> query)
    {
        try
        {
            // The await sits inside the try so faults raised after the first suspension are still
            // translated.
            return await query().ConfigureAwait(false);
        }
        catch (SqliteException exception)
        {
            throw SqliteFailure.ToBackupException(exception, description);
        }
        catch (Exception exception) when (exception is InvalidCastException or FormatException or OverflowException
                                                     or ArgumentOutOfRangeException)
        {
            // Only these conversion failures are reworded. Any other exception propagates
            // unchanged.
            throw new BackupException($"The {description} in this backup contains a value Valdetec could not read.", exception);
        }
    }

    /// <summary>
    /// Probes <c>sqlite_master</c> on this connection rather than trusting the schema to be
    /// present.
    /// </summary>
    internal static async Task<bool> TableExistsAsync(SqliteConnection connection, string table)
    {
        await using var command = connection.CreateCommand();
        // type = 'table' excludes views and indexes with the same name. The parameter avoids
        // quoting the table name.
        command.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name";
        command.Parameters.AddWithValue("$name", table);
        // count(*) without GROUP BY always returns one INTEGER row, read as long, so the cast and
        // null-forgiveness hold.
        return (long)(await command.ExecuteScalarAsync().ConfigureAwait(false))! > 0;
    }

    /// <summary>
    /// NaN fails both comparisons and yields null. The bounds are strict, so a value exactly at the
    /// margin is also rejected; 0 maps to AppleEpoch itself.
    /// </summary>
    internal static DateTimeOffset? AppleSeconds(double value) =>
        value > EarliestAppleSeconds && value < LatestAppleSeconds
            ? AppleEpoch.AddSeconds(value)
            : null;

    /// <summary>
    /// The same bounds <see cref="AppleSeconds"/> applies, mirrored for the Unix epoch:
    /// <see cref="DateTimeOffset.FromUnixTimeSeconds"/> throws outside the
    /// <c>MinValue</c>/<c>MaxValue</c> range, so it gets the same filter rather than
    /// trusting the column to hold a sane value.
    /// </summary>
    internal static DateTimeOffset? UnixSeconds(long value) =>
        value is >= -62_135_596_800L and <= 253_402_300_799L
            ? DateTimeOffset.FromUnixTimeSeconds(value)
            : null;

    internal static double? ReadNumber(object? value) => value switch
    {
        long integer => integer,
        double floating => floating,
        string text when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) => parsed,
        _ => null,
    };
}
