using System;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Sqlite;

/// <summary>
/// Cancels a running read by interrupting the SQLite connection itself.
///
/// A cancellation token checked only between statements cannot help when one
/// statement is the whole problem: a single slow query can run for a long time
/// without ever returning to the caller.
///
/// <c>sqlite3_interrupt</c> makes every running statement on the connection
/// abort with <c>SQLITE_INTERRUPT</c> (result code 9). Its documented caveat
/// about half-finished writes does not apply here: connections are opened
/// read-only, so no statement can write at all.
/// </summary>
public static class SqliteInterrupt
{
    /// <summary>The result code SQLite returns for SQLITE_INTERRUPT.</summary>
    public const int InterruptErrorCode = 9;

    /// <summary>
    /// Ties cancellation of <paramref name="cancellationToken"/> to an interrupt of
    /// <paramref name="connection"/>. Dispose the returned registration as soon
    /// as the guarded work completes, or the connection stays interruptible.
    ///
    /// A token that cannot be cancelled yields an inert registration, so callers
    /// can attach unconditionally.
    /// </summary>
    public static IDisposable Attach(SqliteConnection connection, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Nothing can ever fire for such a token, so no registration is made.
        if (!cancellationToken.CanBeCanceled)
        {
            // A shared instance whose Dispose does nothing, so disposing it any number of times is
            // harmless.
            return NullScope.Instance;
        }

        // The connection is passed as state to a static lambda, so no closure is allocated. If the
        // token is already cancelled, the callback runs at once, inside this call.
        return cancellationToken.Register(static state =>
        {
            var conn = (SqliteConnection)state!;
            try
            {
                // State is re-checked here rather than trusted from the caller:
                // a connection that is still being opened has no handle yet, and
                // one already disposed must not be touched.
                if (conn.State == System.Data.ConnectionState.Open && conn.Handle is { } handle)
                {
                    // This only aborts statements running on the connection at that moment. It
                    // does not close or dispose the connection.
                    SQLitePCL.raw.sqlite3_interrupt(handle);
                }
            }
            catch (ObjectDisposedException)
            {
                // The connection finished its work and was disposed between the
                // caller's scope exit and this callback -- not an error.
            }
            catch (InvalidOperationException)
            {
                // State changed between the check and the call; the statement this
                // was aimed at is already gone, so there is nothing left to do.
            }
        }, connection);
    }

    /// <summary>
    /// Whether <paramref name="exception"/> is SQLite reporting that work was
    /// interrupted rather than failing, so callers can rethrow it as
    /// <see cref="OperationCanceledException"/> instead of a database error.
    /// </summary>
    public static bool IsInterrupt(SqliteException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // An exact comparison with the full code, not the primary code masked as SqliteFailure
        // does it.
        return exception.SqliteErrorCode == InterruptErrorCode;
    }

    /// <summary>
    /// The exception a guarded read should surface for
    /// <paramref name="exception"/>.
    ///
    /// An interrupt is SQLite reporting that the work was called off, so it
    /// becomes an <see cref="OperationCanceledException"/>, carrying
    /// <paramref name="cancellationToken"/> when that token asked for it.
    /// Any other failure is raised with <paramref name="message"/> (a literal
    /// string this project wrote, never iPhone data).
    /// </summary>
    public static Exception Translate(
        SqliteException exception, string message, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // The token is attached only when it actually requested cancellation. An interrupt raised
        // for some other reason produces an exception carrying CancellationToken.None.
        return IsInterrupt(exception)
            ? new OperationCanceledException(cancellationToken.IsCancellationRequested ? cancellationToken : CancellationToken.None)
            : new Core.Errors.BackupFormatException(
                Core.Errors.BackupErrorCode.DatabaseQueryFailed, message, innerException: exception);
    }

    private sealed class NullScope : IDisposable
    {
        public static NullScope Instance { get; } = new();

        public void Dispose()
        {
        }
    }
}
