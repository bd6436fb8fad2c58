using System.Collections.Concurrent;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Categories;
using Valdetec.Core.Files;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.Sessions;
using Valdetec.Infrastructure.Storage;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// The shared opening of the backup's operational SQLite databases for one session.
///
/// Every category that reads a database would otherwise copy it from the backup to scratch on its
/// own, and two categories copying the same path concurrently can clobber each other's file. This
/// type opens each database once per session and hands every consumer the same result.
/// </summary>
public sealed partial class SessionDatabases : IAsyncDisposable
{
#region Private Fields

    private readonly IBackupCatalog _catalog;
    private readonly IBackupFileSystem _files;
    private readonly string _root;
    private readonly Func<string, long?> _freeSpace;
    private readonly KeptDatabases? _kept;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary< string, Lazy< Task< MaterializeResult >>> _materialized = new( );
    private readonly object _disposeGate = new( );
    private readonly List< Task< CategoryPresence >> _probes = [ ];
    private readonly CopyLane _copyLane = new( );
    private bool _disposed;
    private Task? _disposeTask;

    // The WAL and the WAL-index: the two files SQLite keeps beside a WAL-mode database.
    private static readonly string[] Sidecars = [ "-wal", "-shm" ];

    /// <summary>
    /// The least time a read takes to be worth reporting.
    /// </summary>
    private static readonly TimeSpan LoggedFromDuration = TimeSpan.FromMilliseconds( 500 );

    /// <summary>
    /// Size from which a backup read is always worth a line, however fast it was.
    /// </summary>
    private const long LoggedFromBytes = 16L * 1024 * 1024;

    /// <summary>
    /// Size from which a read that only became ready late, because it waited for the drive, is worth a line.
    /// </summary>
    private const long WaitLoggedFromBytes = 1024 * 1024;

#endregion

#region Constructors

    public SessionDatabases( IBackupCatalog catalog, IBackupFileSystem files, string root, Func<string, long?>? freeSpace = null, BackupReadActivity? activity = null )
        : this( catalog, files, root, null, null, freeSpace, activity )
    {
    }

    internal SessionDatabases( IBackupCatalog catalog, IBackupFileSystem files, string root, KeptDatabases? kept, ILogger? logger, Func<string, long?>? freeSpace = null, BackupReadActivity? activity = null )
    {
        ArgumentNullException.ThrowIfNull( catalog );
        ArgumentNullException.ThrowIfNull( files );
        ArgumentException.ThrowIfNullOrEmpty( root );

        _catalog = catalog;
        _files = files;
        _root = root;

        // A test supplies the answer; the default asks the drive the copies land on.
        _freeSpace = freeSpace ?? ScratchSpace.FreeBytes;
        _kept = kept;
        _logger = logger ?? NullLogger.Instance;
        Activity = activity ?? new BackupReadActivity( );
    }

    /// <summary>
    /// This session's description of a backup read in progress, shared by everything the session reads.
    /// </summary>
    public BackupReadActivity Activity { get; }

    /// <summary>
    /// The assembled backup this session reads, for a category that looks its databases up itself.
    /// </summary>
    internal IBackupCatalog Catalog => _catalog;

    /// <summary>
    /// The backup's files, for a category that reads a blob as a stream rather than opening it as a
    /// SQLite database.
    /// </summary>
    internal IBackupFileSystem Files => _files;

#endregion

#region Public Methods

    /// <summary>
    /// Whether the database the backup lists is there to open at all, without opening it.
    ///
    /// Copying the database is by far the costliest step a part takes, so the question is answered
    /// from the catalog and the blob's status alone.
    /// </summary>
    public Task< CategoryPresence > ProbeAsync( KnownDatabase database, CancellationToken cancellationToken )
    {
        ArgumentNullException.ThrowIfNull( database );
        // Checked before registering, so an already cancelled call starts nothing.
        cancellationToken.ThrowIfCancellationRequested( );

        lock ( _disposeGate )
        {
            ObjectDisposedException.ThrowIf( _disposed, this );

            // Started with CancellationToken.None so every registered probe is a task that dispose
            // can observe. The caller's token still reaches the catalog and blob reads.
            var probe = Task.Run( ( ) => ProbeCoreAsync( database, cancellationToken ), CancellationToken.None );
            _probes.Add( probe );
            return probe;
        }
    }

    private async Task< CategoryPresence > ProbeCoreAsync( KnownDatabase database, CancellationToken cancellationToken )
    {
        var entry = await _catalog.FindAsync( database.Domain, database.RelativePath, cancellationToken ).ConfigureAwait( false );
        // No catalog entry, or one without a file, means absent.
        if ( entry?.FileId is not { } fileId )
        {
            return new CategoryPresence(
                CategoryAvailability.Absent,
                "This backup does not include the " + database.Description + "." );
        }

        var status = await _files.GetBlobStatusAsync( fileId, cancellationToken ).ConfigureAwait( false );

        switch ( status.Health )
        {
            case BlobHealth.Intact:
            // A blob whose health cannot be proven is still offered as present.
            case BlobHealth.Unproven:
                return new CategoryPresence( CategoryAvailability.Present );
            case BlobHealth.Empty:
                return new CategoryPresence( CategoryAvailability.Empty, "The " + database.Description + " in this backup is an empty file." );
            case BlobHealth.LockedToOriginalDevice:
                return new CategoryPresence( CategoryAvailability.LockedToOriginalDevice, "The " + database.Description + " is locked to the original device." );
            case BlobHealth.Damaged:
                return new CategoryPresence( CategoryAvailability.Damaged, string.Create( CultureInfo.CurrentCulture, $"The {database.Description} is damaged: {status.BlobLength:N0} bytes on disk where {status.ExpectedSize:N0} were expected." ) );
            // Missing and any other health fall here.
            default:
                return new CategoryPresence( CategoryAvailability.Damaged, "The backup lists the " + database.Description + " but its file is missing." );
        }
    }

    /// <summary>
    /// Returns the database, copying it to local scratch exactly once per session.
    ///
    /// The first caller does the work; every later caller awaits the same task. The failure is
    /// part of the answer, not a thrown exception, so a consumer reports it in its own voice.
    /// </summary>
    public Task< MaterializeResult > GetAsync( KnownDatabase database, CancellationToken cancellationToken = default )
    {
        ArgumentNullException.ThrowIfNull( database );
        cancellationToken.ThrowIfCancellationRequested( );

        // The check and the registration happen under one lock so a racing dispose cannot sneak
        // between them.
        lock ( _disposeGate )
        {
            ObjectDisposedException.ThrowIf( _disposed, this );

            var key = GetManifestIdentity( database );

            // GetOrAdd keeps only the first Lazy stored for a key. A losing Lazy is never asked
            // for its value, so its Task.Run never starts.
            Lazy< Task< MaterializeResult >>? created = null;
            created = new Lazy< Task< MaterializeResult >>( ( ) => Task.Run( async ( ) =>
            {
                var materialized = await MaterializeAsync( database ).ConfigureAwait( false );

                //! A failure that can be retried must not be the remembered answer for the session.
                if ( materialized is MaterializeResult.Unavailable { Retryable: true } )
                {
                    // Removes the entry only if the key still maps to this very Lazy, so an entry
                    // a later caller has already put in its place is left alone. The next GetAsync
                    // for the database then starts a fresh copy.
                    _materialized.TryRemove( KeyValuePair.Create( key, created ) );
                }

                return materialized;
            }, CancellationToken.None ) );

            // Cancellation ends only this caller's wait. The shared copy runs on under
            // CancellationToken.None, so one caller giving up never fails the answer for the
            // others.
            return _materialized.GetOrAdd( key, created ).Value.WaitAsync( cancellationToken );
        }
    }

    public ValueTask DisposeAsync( )
    {
        lock ( _disposeGate )
        {
            _disposed = true;
            // _disposed is set under the same lock that GetAsync and ProbeAsync register under, so
            // nothing is added after DisposeCoreAsync has collected its work. Repeated calls
            // return the same cleanup task.
            return new ValueTask( _disposeTask ??= DisposeCoreAsync( ) );
        }
    }

#endregion

#region Private Methods

    private MaterializeResult.Unavailable NoRoom( KnownDatabase database, long needed, long? free )
    {
        var drive = ScratchSpace.DriveName( _root );
        // When free space is unknown, the clause is left out.
        var available = free is { } freeBytes ? $", and {drive} has {ScratchSpace.Bytes( freeBytes )} free" : string.Empty;

        // Present, because the database itself is in the backup; only the room to copy it is
        // lacking.
        return new MaterializeResult.Unavailable(
            CategoryAvailability.Present,
            $"Opening the {database.Description} needs about {ScratchSpace.Bytes( needed + FreeSpaceMargin )} of free space on {drive}{available}. "
            + "Free up some space, then open this page again.",

            //! The user's free space — not the backup — so it is not cached for the rest of the session.
            Retryable: true );
    }

    /// <summary>The database file and its SQLite sidecars, summed — which is what lands on disk.</summary>
    private async Task< (long Bytes, string Sidecars) > SourceShapeAsync( KnownDatabase database )
    {
        var blobs = 0L;
        var sidecars = new StringBuilder( );

        foreach ( var suffix in (string[]) [ "", .. Sidecars ] )
        {
            var blobLength = -1L;
            var entry = await _catalog.FindAsync( database.Domain, database.RelativePath + suffix, CancellationToken.None ).ConfigureAwait( false );
            if ( entry?.FileId is { } fileId )
            {
                var status = await _files.GetBlobStatusAsync( fileId, CancellationToken.None ).ConfigureAwait( false );
                // A negative length is counted, and recorded, as zero.
                blobLength = Math.Max( 0L, status.BlobLength );
                blobs += blobLength;
            }

            // Sidecars[1] is "-shm", so the shape string records only the database and its "-wal",
            // with -1 for a file the catalog does not list. Example: a 4096-byte database with no
            // listed WAL gives "4096;-1;". The byte total still counts all three files.
            if ( suffix != Sidecars[ 1 ] )
            {
                sidecars.Append( System.FormattableString.Invariant( $"{blobLength};" ) );
            }
        }

        return ( blobs, sidecars.ToString( ) );
    }

    private void ReportRead( KnownDatabase database, long bytes, TimeSpan reading, TimeSpan ready, bool kept )
    {
        // Example: a 2 MB read done in 100 ms but ready after 700 ms is logged by the last clause.
        // The same read ready after 100 ms is not. Any read of 16 MiB or more always is.
        if ( bytes >= LoggedFromBytes || reading >= LoggedFromDuration || ( bytes >= WaitLoggedFromBytes && ready >= LoggedFromDuration ) )
        {
            // Megabytes are decimal and truncated: 16 MiB reports as 16, and anything under
            // 1,000,000 bytes as 0.
            LogReadFromBackup( database.Category, bytes / 1_000_000L, (long) reading.TotalMilliseconds, (long) ready.TotalMilliseconds, kept );
        }
    }

    private void ReportLoaded( KnownDatabase database, string copyPath, TimeSpan elapsed )
    {
        var bytes = new FileInfo( copyPath ).Length;
        if ( bytes >= LoggedFromBytes || elapsed >= LoggedFromDuration )
        {
            LogLoadedFromKeptCopy( database.Category, bytes / 1_000_000L, (long) elapsed.TotalMilliseconds );
        }
    }

    [LoggerMessage( EventId = 1211, Level = LogLevel.Information, Message = "Read a {Category} database from the backup: {Megabytes} MB in {ReadMilliseconds} ms, ready after {ReadyMilliseconds} ms with its wait for the drive (kept for later opens: {Kept})." )]
    private partial void LogReadFromBackup( CategoryId category, long megabytes, long readMilliseconds, long readyMilliseconds, bool kept );

    [LoggerMessage( EventId = 1212, Level = LogLevel.Information, Message = "Loaded a {Category} database from its kept copy on this PC: {Megabytes} MB in {Milliseconds} ms." )]
    private partial void LogLoadedFromKeptCopy( CategoryId category, long megabytes, long milliseconds );

    /// <summary>
    /// One copy of a blob from the backup to scratch, and how long it took. The copy waits its turn
    /// on the backup's drive, and a copy with a description reports its wait and its progress.
    /// </summary>
    private async Task< (long Bytes, TimeSpan ProductionTime) > CopyBlobAsync( CategoryId category, string domain, string relativePath, string destination, string? description )
    {
        var entry = await _catalog.FindAsync( domain, relativePath, CancellationToken.None ).ConfigureAwait( false );
        // The catalog lookup is done before queuing, so it never holds the drive. EnterAsync fixes
        // this read's place in its category's line at once.
        var queue = _copyLane.EnterAsync( category );

        // The waiting step is shown only when the read really has to wait and is one that reports.
        if ( !queue.IsCompleted && description is not null )
        {
            using ( Activity.Begin( "Waiting to read the " + description + ": the backup's drive is busy with another section", 0L, isBytes: false, category ) )
            {
                await queue.ConfigureAwait( false );
            }
        }
        else
        {
            await queue.ConfigureAwait( false );
        }

        // The try begins after the lane is entered, so Leave runs once for each entry even when
        // opening or copying throws.
        try
        {
            await using var source = await _files.OpenReadAsync( entry!, CancellationToken.None ).ConfigureAwait( false );
            // FileMode.Create truncates a file already at the destination. A buffer size of 0
            // leaves the FileStream unbuffered.
            await using var target = new FileStream( destination, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.SequentialScan | FileOptions.Asynchronous );

            // Timing starts after both streams are open, so the wait for the drive is not part of
            // the production time.
            var started = Stopwatch.GetTimestamp( );

            if ( description is null )
            {
                // A copy without a description, such as a sidecar, reports no progress.
                var bulk = await BulkCopy.CopyAsync( source, target, ct: CancellationToken.None ).ConfigureAwait( false );
                return ( bulk, Stopwatch.GetElapsedTime( started ) );
            }

            // A source that cannot seek gives the step a total of 0.
            using var step = Activity.Begin( "Reading the " + description + " from the backup", source.CanSeek ? source.Length : 0L, isBytes: true, category );
            var copied = await BulkCopy.CopyAsync( source, target, new StepProgress( step ), ct: CancellationToken.None )
                .ConfigureAwait( false );

            return ( copied, Stopwatch.GetElapsedTime( started ) );
        }
        finally
        {
            _copyLane.Leave( category );
        }
    }

    private static string GetManifestIdentity( KnownDatabase database )
    {
        //! Domain and path are NUL-separated so neither can bleed into the other.
        return database.Domain + "\0" + database.RelativePath;
    }

    /// <summary>
    /// A fixed-length directory name for one manifest file. Hashed rather than the path spelled out,
    /// so the name stays well inside a path-segment limit however long the domain and path are.
    /// </summary>
    private static string GetScratchDirectoryName( KnownDatabase database )
    {
        var hash = Convert.ToHexStringLower( SHA256.HashData( Encoding.UTF8.GetBytes( GetManifestIdentity( database ) ) ) );
        // Keeps the first 32 hex characters, that is the first 128 bits of the hash. The same
        // domain and path always give the same name.
        return hash[ ..32 ];
    }

    /// <summary>Copies one sidecar and says what keying has to know about it.</summary>
    private async Task< SidecarOutcome > CopySidecarAsync( KnownDatabase database, string suffix, string destination )
    {
        var entry = await _catalog.FindAsync( database.Domain, database.RelativePath + suffix, CancellationToken.None ).ConfigureAwait( false );
        if ( entry?.FileId is not { } fileId )
        {
            return SidecarOutcome.Absent;
        }

        var status = await _files.GetBlobStatusAsync( fileId, CancellationToken.None ).ConfigureAwait( false );
        switch ( status.Health )
        {
            case BlobHealth.Intact:
            case BlobHealth.Unproven:
                await CopyBlobAsync( database.Category, database.Domain, database.RelativePath + suffix, destination, null ).ConfigureAwait( false );
                return SidecarOutcome.Copied;
            case BlobHealth.Empty:
            // An empty or missing sidecar is treated as if the catalog did not list it.
            case BlobHealth.Missing:
                return SidecarOutcome.Absent;
            // Any other health, such as damaged or locked, is unusable.
            default:
                return SidecarOutcome.Unusable;
        }
    }

    private const int SQLITE_CODE_MASK = 0xff;
    private const int SQLITE_BUSY = 5;
    private const int SQLITE_FULL = 13;

    /// <summary>
    /// Folds the copy's write-ahead log into the database and drops the sidecars. A disk that is full
    /// is left to the caller; any other SQLite failure is reported as an incomplete recovery.
    /// </summary>
    private static (bool Complete, string? Reason) Checkpoint( KnownDatabase database, string copyPath )
    {
        try
        {
            var connectionParameters = new SqliteConnectionStringBuilder
            {
                DataSource = copyPath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            };

            using ( var rebuild = new SqliteConnection( connectionParameters.ToString( ) ) )
            {
                rebuild.Open( );

                using var command = rebuild.CreateCommand( );
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                using var report = command.ExecuteReader( );

                //! A checkpoint that reports busy did not run to completion, so it is reported as
                //! incomplete rather than as a whole copy.
                if ( report.Read( ) && report.GetInt32( 0 ) != 0 )
                {
                    // Thrown inside the try so the filter below turns it into an incomplete
                    // recovery.
                    throw new SqliteException( "The write-ahead log checkpoint reported busy.", SQLITE_BUSY );
                }
            }

            DeleteSidecars( copyPath );
            return (true, null);
        }
        catch ( SqliteException failure ) when ( ( failure.SqliteErrorCode & SQLITE_CODE_MASK ) != SQLITE_FULL )
        {
            // The sidecars are deleted even on failure, so the copy is left as the database file
            // alone.
            DeleteSidecars( copyPath );

            return (false, "The newest changes to the " + database.Description + " could not be recovered from its write-ahead log; recent items may be missing.");
        }
    }

    private static void DeleteSidecars( string copyPath )
    {
        foreach ( var suffix in Sidecars )
        {
            try
            {
                // File.Delete does nothing for a file that does not exist. An IOException on one
                // sidecar does not stop the other from being deleted.
                File.Delete( copyPath + suffix );
            }
            catch ( IOException )
            {
            }
        }
    }

    private async Task DisposeCoreAsync( )
    {
        var cleanup = new List< Func< ValueTask >>( );

        async ValueTask ObserveProbeAsync( Task probe )
        {
            // Reading Exception in the continuation marks a faulted probe as observed. Awaiting
            // the continuation waits for the probe without rethrowing its failure.
            await probe.ContinueWith(
                static task => task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default ).ConfigureAwait( false );
        }

        // Collected before the first await, while DisposeAsync still holds the lock, so the list
        // is not added to during the walk.
        foreach ( var probe in _probes )
        {
            cleanup.Add( ( ) => ObserveProbeAsync( probe ) );
        }

        foreach ( var materialized in _materialized.Values )
        {
            // An entry whose work never started has nothing to observe or release.
            if ( !materialized.IsValueCreated )
            {
                continue;
            }

            async ValueTask FinishAsync( ) => await ReleaseMaterializationAsync( materialized.Value ).ConfigureAwait( false );

            cleanup.Add( FinishAsync );
        }

        try
        {
            await AsyncCleanup.RunAsync( cleanup.ToArray( ) ).ConfigureAwait( false );
        }
        finally
        {
            //! Only after the observations above: they still read this session's copies until then.
            _kept?.Dispose( );
        }
    }

    //! Observes a failed or cancelled materialization, then releases a ready one's pool and storage.
    private static async ValueTask ReleaseMaterializationAsync( Task< MaterializeResult > materialization )
    {
        var result = await materialization.ContinueWith(
            static task =>
            {
                _ = task.Exception;
                // A failed or cancelled materialization yields null, so only a finished Ready
                // result is released.
                return task.Status == TaskStatus.RanToCompletion ? task.Result : null;
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default ).ConfigureAwait( false );

        if ( result is MaterializeResult.Ready ready )
        {
            await AsyncCleanup.RunAsync(
                ( ) =>
                {
                    ready.Connections.ClearPool( );
                    return ValueTask.CompletedTask;
                },
                ( ) => ready.StorageOwner?.DisposeAsync( ) ?? ValueTask.CompletedTask ).ConfigureAwait( false );
        }
    }

#endregion

#region Private Fields

    /// <summary>
    /// 512 MiB, added on top of the bytes the copy itself needs.
    /// </summary>
    private const long FreeSpaceMargin = 512L * 1024 * 1024;

#endregion

#region Private Types

    private sealed class CopyLane
    {
        private readonly Lock _gate = new( );
        private readonly List<(CategoryId Category, Queue<TaskCompletionSource> Waiting)> _lines = [ ];
        private bool _busy;

        /// <summary>
        /// Queued per category: when a read finishes, a waiting read of another category goes next,
        /// and a category's own reads are served in the order they were asked.
        /// </summary>
        public Task EnterAsync( CategoryId category )
        {
            lock ( _gate )
            {
                // An idle drive is taken at once, without queuing.
                if ( !_busy )
                {
                    _busy = true;
                    return Task.CompletedTask;
                }

                var request = new TaskCompletionSource( TaskCreationOptions.RunContinuationsAsynchronously );
                // One line per category, kept in the order each category first had to wait.
                var at = _lines.FindIndex( waiting => waiting.Category == category );

                if ( at < 0 )
                {
                    _lines.Add( (category, new Queue<TaskCompletionSource>( [ request ] )) );
                }
                else
                {
                    _lines[ at ].Waiting.Enqueue( request );
                }
                return request.Task;
            }
        }

        public void Leave( CategoryId category )
        {
            TaskCompletionSource next;
            lock ( _gate )
            {
                if ( _lines.Count == 0 )
                {
                    // The drive is freed only when nobody waits. Otherwise it passes straight to
                    // the next read and _busy stays true.
                    _busy = false;
                    return;
                }

                //! Another category waiting goes first; only when none does is the departing
                //! category's own next read served.
                var at = Math.Max( 0, _lines.FindIndex( waiting => waiting.Category != category ) );
                var (departing, queue) = _lines[ at ];
                next = queue.Dequeue( );
                // A served line moves to the end while it still has reads waiting, so categories
                // take turns: after B, A is served before B again.
                _lines.RemoveAt( at );
                if ( queue.Count > 0 )
                {
                    _lines.Add( (departing, queue) );
                }
            }
            // Completed outside the lock. With RunContinuationsAsynchronously, the next copy never
            // runs inline on the thread that is leaving.
            next.SetResult( );
        }
    }

    private sealed class StepProgress( IBackupReadStep step ) : IProgress< long >
    {
        public void Report( long value )
        {
            step.Report( value );
        }
    }

    private enum SidecarOutcome
    {
        Absent,
        Copied,
        Unusable,
    }

#endregion
}
