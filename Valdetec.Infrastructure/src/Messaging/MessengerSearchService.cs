/*
 * Builds a SQLite FTS5 search database from the registered messenger adapters in the background
 * and answers filtered text searches against it. A producer runs the adapter groups of each app,
 * at most two at a time with a preferred app allowed to jump ahead, and pushes documents plus one
 * boundary marker per app into a bounded channel. A single consumer writes them in batched
 * transactions into two full-text tables. Searches open their own read-only connections and wait
 * for the first committed data, for one app's boundary, or for the whole build. Each search holds
 * a lease, and disposal cancels the build and waits for every lease to be released.
 */
using System.Data.Common;
using System.Text;
using System.Threading.Channels;
using Valdetec.Core.Messaging;
using Valdetec.Core.Search;
using Valdetec.Core.Sessions;
using Valdetec.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Owns a disposable on-disk FTS5 copy of the local messenger archives.</summary>
public sealed class MessengerSearchService : IMessengerSearchService, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on envelopes buffered between the producers and the consumer; once it is full,
    /// producers wait in WriteAsync, so adapters cannot run far ahead of the database writer.
    /// </summary>
    private const int ChannelCapacity = 512;
    /// <summary>
    /// Rows committed per transaction; each row goes into both full-text tables, so a full batch is
    /// 512 inserts in one commit.
    /// </summary>
    private const int BatchSize = 256;
    /// <summary>
    /// Shared filter tail appended to every search query. Each filter is switched off by binding
    /// its parameter to NULL (or $starred to 0), so every parameter must be bound even when unused.
    /// The sender test is a case-insensitive substring match, and with $owner_filter set it also
    /// accepts rows marked as sent by the owner. Rows with a NULL time fail any $from or $to bound,
    /// because the comparison yields NULL.
    /// </summary>
    private const string FilterSql = """
          AND ($app IS NULL OR CAST(app AS INTEGER) = $app)
          AND ($conversation IS NULL OR conversation_id = $conversation)
          AND ($from IS NULL OR CAST(unix_ms AS INTEGER) >= $from)
          AND ($to IS NULL OR CAST(unix_ms AS INTEGER) < $to)
          AND ($media IS NULL OR instr(media_types, $media) > 0)
          AND ($sender IS NULL
               OR instr(lower(COALESCE(sender, '')), lower($sender)) > 0
               OR ($owner_filter = 1 AND CAST(from_owner AS INTEGER) = 1))
          AND ($starred = 0 OR CAST(starred AS INTEGER) = 1)
        """;
    private readonly string _databasePath;
    private readonly IMessengerAdapterRegistry _adapters;
    /// <summary>
    /// One completion per distinct app, resolved when that app's boundary is consumed; searches
    /// that wait for completion on a known app wait on these instead of on the whole build.
    /// </summary>
    private readonly Dictionary<MessengerAppId, TaskCompletionSource> _appComplete;
    private readonly CancellationTokenSource _disposeCancellation = new();
    /// <summary>
    /// Guards the status collections and _complete so Status returns a consistent snapshot.
    /// </summary>
    private readonly object _statusGate = new();
    /// <summary>
    /// Guards start, priority changes, the operation count and _stopping; the producer also takes
    /// it when choosing the next app, so it reads _preferredApp and _priorityChanged together.
    /// </summary>
    private readonly object _startGate = new();
    /// <summary>
    /// Resolved after the first committed batch, the first app boundary or the end of input,
    /// whichever comes first; searches that do not wait for completion wait only for this, so they
    /// may see partial data.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly HashSet<MessengerAppId> _indexedApps = [];
    private readonly Dictionary<MessengerAppId, string> _skippedApps = [];
    private readonly Dictionary<MessengerAppId, string> _incompleteApps = [];
    private Task? _build;
    private Task? _disposeTask;
    /// <summary>
    /// Created by DisposeAsync only when operations are still running; the last ExitOperation
    /// resolves it.
    /// </summary>
    private TaskCompletionSource? _operationsDrained;
    /// <summary>
    /// Replaced each time the preferred app changes; the old one is completed to wake the
    /// producer's wait so it can start the newly preferred app.
    /// </summary>
    private TaskCompletionSource _priorityChanged =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _activeOperations;
    private bool _stopping;
    private MessengerAppId? _preferredApp;
    private long _indexedDocuments;
    private bool _complete;

    public MessengerSearchService(string databasePath, IMessengerAdapterRegistry adapters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        ArgumentNullException.ThrowIfNull(adapters);
        // The path is resolved once so the writer and every reader open the same file.
        _databasePath = Path.GetFullPath(databasePath);
        _adapters = adapters;
        // Several adapters may share an app; duplicates collapse into one completion per app,
        // matching the grouping the producer uses.
        _appComplete = adapters.Adapters.Select(static adapter => adapter.App)
            .Distinct()
            .ToDictionary(
                static app => app,
                static _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
    }

    public MessengerSearchStatus Status
    {
        // Copies the collections inside the lock, so callers get a snapshot that later indexing
        // cannot change; the document count is read atomically because WriteBatchAsync adds to it
        // outside this lock.
        get { lock (_statusGate) return new MessengerSearchStatus(_build is not null, _complete, Interlocked.Read(ref _indexedDocuments),
            new HashSet<MessengerAppId>(_indexedApps), new Dictionary<MessengerAppId, string>(_skippedApps))
        { IncompleteApps = new Dictionary<MessengerAppId, string>(_incompleteApps) }; }
    }

    public void Start(MessengerAppId? preferredApp = null)
    {
        lock (_startGate)
        {
            // Once DisposeAsync has set _stopping, starting again is rejected.
            ObjectDisposedException.ThrowIf(_stopping, this);
            StartCore(preferredApp);
        }
    }

    private void StartCore(MessengerAppId? preferredApp)
    {
        // Only an app that has adapters and differs from the current preference changes priority;
        // an unknown app or the same app leaves the producer undisturbed.
        if (preferredApp is { } app && _appComplete.ContainsKey(app) && _preferredApp != app)
        {
            _preferredApp = app;
            var previous = _priorityChanged;
            _priorityChanged = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Completing the previous source after the swap means a producer that captured it
            // before the change still wakes and re-reads the new preference.
            _ = previous.TrySetResult();
        }
        // The build starts at most once; later calls only adjust priority. It runs on the thread
        // pool and is cancelled through the dispose token.
        _build ??= Task.Run(() => BuildAsync(_disposeCancellation.Token));
    }

    public async Task<IReadOnlyList<MessengerSearchHit>> SearchAsync(
        MessengerSearchQuery query,
        bool waitForCompletion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        RequireCriteria(query);
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Limit, 1);
        // Taking the lease also starts the build if needed and makes the query's app the preferred
        // one, so the app being searched is indexed early.
        using var operation = EnterOperation(query.App, cancellationToken);
        // Forces the rest of the method to continue asynchronously without the caller's context,
        // so the SQLite work below runs off the caller's thread.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        try
        {
            return await SearchCoreAsync(query, waitForCompletion, operation.Token).ConfigureAwait(false);
        }
        catch (SqliteException exception)
        when (operation.Token.IsCancellationRequested && SqliteInterrupt.IsInterrupt(exception))
        {
            // An interrupted SQLite statement after the lease token fires is reported as
            // cancellation rather than as a database error; SqliteExceptions raised without a
            // cancellation still propagate.
            throw new OperationCanceledException(operation.Token);
        }
    }
    private async Task<IReadOnlyList<MessengerSearchHit>> SearchCoreAsync(
        MessengerSearchQuery query,
        bool waitForCompletion,
        CancellationToken cancellationToken)
    {
        // A known app waits only for its own boundary, while a null or unknown app waits for the
        // whole build, including the final optimize step; a failed build surfaces here as an
        // exception.
        if (waitForCompletion)
        {
            await CompletionForAsync(query.App, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        // The caller's limit is capped: a Limit of 2000 queries at most 500 rows, while a Limit of
        // 20 stays 20.
        var limit = Math.Min(query.Limit, 500);
        // Each search has its own unpooled read-only connection; the writer uses WAL mode, so
        // these readers can run while batches are still being committed.
        var builder = new SqliteConnectionStringBuilder { DataSource = _databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
        // Checked again once the interrupt hook is attached, so a cancellation that arrived while
        // opening is seen before any statement runs.
        cancellationToken.ThrowIfCancellationRequested();
        await ConfigureBoundedTempStorageAsync(connection, cancellationToken).ConfigureAwait(false);
        await using var command = CreateSearchCommand(connection, query, limit);
        var hits = new List<MessengerSearchHit>(limit);
        // The needle must match the command's shape: null when the body column already holds an
        // FTS snippet, otherwise the text ReadHit uses to cut a snippet itself.
        var scanNeedle = ScanNeedle(query.Text);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            hits.Add(ReadHit(reader, scanNeedle));
        return hits;
    }

    /// <summary>Streams every matching messenger document without a result limit.</summary>
    public async IAsyncEnumerable<MessengerSearchHit> EnumerateAllAsync(
        MessengerSearchQuery query,
        bool waitForCompletion,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        RequireCriteria(query);
        // The lease lives as long as the enumeration, so disposing the service waits until the
        // caller finishes or disposes the enumerator.
        using var operation = EnterOperation(query.App, cancellationToken);
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // The inner enumerator gets the lease token, so both caller cancellation and service
        // disposal stop the query.
        await using var reader = EnumerateCoreAsync(query, waitForCompletion, operation.Token)
            .GetAsyncEnumerator(operation.Token);
        while (await MoveNextAsync(reader, operation).ConfigureAwait(false))
        {
            yield return reader.Current;
        }
    }

    /// <summary>
    /// Advances the inner enumerator one row, checking cancellation before each step and turning an
    /// interrupt caused by cancellation into OperationCanceledException, as SearchAsync does.
    /// </summary>
    private static async ValueTask<bool> MoveNextAsync(
        IAsyncEnumerator<MessengerSearchHit> reader,
        OperationLease operation)
    {
        operation.ThrowIfCancellationRequested();
        try
        {
            return await reader.MoveNextAsync().ConfigureAwait(false);
        }
        catch (SqliteException exception)
        when (operation.Token.IsCancellationRequested && SqliteInterrupt.IsInterrupt(exception))
        {
            throw new OperationCanceledException(operation.Token);
        }
    }

    private async IAsyncEnumerable<MessengerSearchHit> EnumerateCoreAsync(
        MessengerSearchQuery query,
        bool waitForCompletion,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An enumeration that does not wait for completion may stream a partial index.
        if (waitForCompletion)
        {
            await CompletionForAsync(query.App, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await _ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        var builder = new SqliteConnectionStringBuilder { DataSource = _databasePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await ConfigureBoundedTempStorageAsync(connection, cancellationToken).ConfigureAwait(false);
        // A null limit omits LIMIT and, for the MATCH-based shapes, also omits ordering, so those
        // rows stream in whatever order SQLite produces them.
        await using var command = CreateSearchCommand(connection, query, null);
        var scanNeedle = ScanNeedle(query.Text);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            yield return ReadHit(reader, scanNeedle);
    }
    /// <summary>
    /// Chooses one of four query shapes from the text: no text lists rows newest first, a quoted
    /// term combines an optional trigram MATCH with substring tests for its short parts, text that
    /// needs a substring scan uses instr, and other text uses full-text MATCH. Every shape selects
    /// the same eight columns in the same order, which ReadHit depends on.
    /// </summary>
    private static SqliteCommand CreateSearchCommand(SqliteConnection connection, MessengerSearchQuery query, int? limit)
    {
        var command = connection.CreateCommand();
        // The limit value is bound as a parameter; only the fixed clause text is spliced in.
        var limitClause = limit is null ? string.Empty : "LIMIT $limit";

        // With no words, the query is a plain scan of the trigram table narrowed only by the
        // shared filters.
        if (string.IsNullOrWhiteSpace(query.Text))
        {
            command.CommandText = FormattableString.Invariant($"""
                SELECT app, event_id, conversation_id, unix_ms, sender, media_types, body, from_owner
                FROM messenger_trigram
                WHERE 1 = 1
                {FilterSql}
                ORDER BY CAST(unix_ms AS INTEGER) DESC
                {limitClause}
                """);
        }
        else if (QuotedTerm.From(query.Text) is { } quoted)
        {
            // Capacity covers one substring predicate per short part plus the optional MATCH.
            var predicates = new List<string>(quoted.ShortParts.Count + 1);
            if (quoted.TrigramMatch is not null)
            {
                predicates.Add("messenger_trigram MATCH $query");
                command.Parameters.AddWithValue("$query", quoted.TrigramMatch);
            }

            // Each short part gets its own numbered parameter ($part0, $part1, …) and must appear
            // in the body, compared in lower case.
            for (var index = 0; index < quoted.ShortParts.Count; index++)
            {
                var parameter = FormattableString.Invariant($"$part{index}");
                predicates.Add($"instr(lower(body), lower({parameter})) > 0");
                command.Parameters.AddWithValue(parameter, quoted.ShortParts[index]);
            }

            // Without a MATCH, snippet() cannot be used, so the raw body is returned and ReadHit
            // cuts the snippet around the first short part.
            var probe = quoted.TrigramMatch is null
                ? "body"
                : "snippet(messenger_trigram, 0, '[', ']', '…', 18)";
            // Ranking by bm25 needs a MATCH, so a query without one orders by time; unlimited
            // enumeration skips ordering altogether.
            var order = limit is null
                ? string.Empty
                : quoted.TrigramMatch is null
                    ? "ORDER BY CAST(unix_ms AS INTEGER) DESC"
                    : "ORDER BY bm25(messenger_trigram), CAST(unix_ms AS INTEGER) DESC";
            command.CommandText = FormattableString.Invariant($"""
                SELECT app, event_id, conversation_id, unix_ms, sender, media_types, {probe}, from_owner
                FROM messenger_trigram
                WHERE {string.Join(" AND ", predicates)}
                {FilterSql}
                {order}
                {limitClause}
                """);
        }
        else if (SearchText.NeedsSubstringScan(query.Text))
        {
            command.CommandText = FormattableString.Invariant($"""
                SELECT app, event_id, conversation_id, unix_ms, sender, media_types, body, from_owner
                FROM messenger_trigram
                WHERE instr(lower(body), lower($needle)) > 0
                {FilterSql}
                ORDER BY CAST(unix_ms AS INTEGER) DESC
                {limitClause}
                """);
            // The needle is trimmed here and in ScanNeedle, so the SQL test and the client-side
            // snippet look for the same text.
            command.Parameters.AddWithValue("$needle", query.Text.Trim());
        }
        else
        {
            // The trigram tokenizer cannot match fewer than three characters, so shorter text goes
            // to the word table as a prefix query: "hi" becomes "hi"* against messenger_terms,
            // while "hello" becomes the quoted phrase "hello" against messenger_trigram. Runes are
            // counted, so a character outside the Basic Multilingual Plane counts once.
            var indexed = query.Text.EnumerateRunes().Count() < 3 ? "messenger_terms" : "messenger_trigram";
            var match = indexed == "messenger_terms" ? FtsPrefix(query.Text) : FtsLiteral(query.Text);
            // bm25 gives lower scores to better matches, so ascending order puts the best first,
            // with newer messages breaking ties.
            var order = limit is null ? string.Empty : $"ORDER BY bm25({indexed}), CAST(unix_ms AS INTEGER) DESC";
            command.CommandText = FormattableString.Invariant($"""
                SELECT app, event_id, conversation_id, unix_ms, sender, media_types,
                       snippet({indexed}, 0, '[', ']', '…', 18), from_owner
                FROM {indexed}
                WHERE {indexed} MATCH $query
                {FilterSql}
                {order}
                {limitClause}
                """);
            command.Parameters.AddWithValue("$query", match);
        }

        // Filter parameters are bound for every shape, since the shared filter tail is always
        // present.
        AddSearchParameters(command, query);
        if (limit is not null) command.Parameters.AddWithValue("$limit", limit.Value);
        return command;
    }

    /// <summary>
    /// Runs the producer and consumer against one bounded channel and resolves once every app is
    /// consumed and the index is optimized. If either side ends first without success, the channel
    /// is completed with its error and both sides are cancelled and awaited, so neither is left
    /// running against the other.
    /// </summary>
    private async Task BuildAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_databasePath)!);
        using var buildCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var channel = Channel.CreateBounded<DocumentEnvelope>(new BoundedChannelOptions(ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait, SingleReader = true, SingleWriter = false,
            AllowSynchronousContinuations = false,
        });
        var consumer = ConsumeAsync(channel.Reader, buildCancellation.Token);
        var producer = ProduceAsync(channel.Writer, buildCancellation.Token);
        try
        {
            // A successful producer has already completed the writer, and the consumer can only
            // succeed after that, so only a failed or cancelled first task needs handling here.
            var completed = await Task.WhenAny(producer, consumer).ConfigureAwait(false);
            if (!completed.IsCompletedSuccessfully)
            {
                // Completing the writer with the base exception makes the consumer's read loop end
                // with that error instead of waiting for more envelopes.
                channel.Writer.TryComplete(completed.Exception?.GetBaseException());
                await AsyncCleanup.RunAsync(
                    () => new ValueTask(buildCancellation.CancelAsync()),
                    () => new ValueTask(Task.WhenAll(producer, consumer))).ConfigureAwait(false);
            }
            // Rethrows the first failure, if any, into the catch below.
            await Task.WhenAll(producer, consumer).ConfigureAwait(false);
            // Set only after the consumer's optimize step has finished.
            lock (_statusGate) _complete = true;
        }
        catch (Exception exception)
        {
            // Faulting the readiness and per-app sources wakes searches that would otherwise wait
            // forever; apps already completed keep their result, because TrySetException does
            // nothing on a finished source.
            _ready.TrySetException(exception);
            foreach (var completion in _appComplete.Values) completion.TrySetException(exception);
            throw;
        }
    }

    /// <summary>
    /// Schedules one task per app group, keeping at most two running. A group starts only when it
    /// is the preferred app or when nothing is running, so other apps are indexed one at a time
    /// while the second slot is held for the preferred app. Example: with groups A, B and C and no
    /// preference, A runs alone; a Start(C) call wakes the wait below and C starts beside A, and B
    /// starts only after both A and C have finished.
    /// </summary>
    private async Task ProduceAsync(
        ChannelWriter<DocumentEnvelope> writer,
        CancellationToken cancellationToken)
    {
        using var readersCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var readersToken = readersCancellation.Token;
        var pending = _adapters.Adapters.GroupBy(static adapter => adapter.App).ToList();
        var active = new List<Task>(2);
        try
        {
            while (pending.Count > 0 || active.Count > 0)
            {
                readersToken.ThrowIfCancellationRequested();
                // Finished tasks are awaited before removal, so an app task's failure is rethrown
                // here and ends the whole producer.
                for (var index = active.Count - 1; index >= 0; index--)
                {
                    if (active[index].IsCompleted)
                    {
                        await active[index].ConfigureAwait(false);
                        active.RemoveAt(index);
                    }
                }

                IGrouping<MessengerAppId, IMessengerAdapter>? next = null;
                Task priority;
                // Choosing the group and capturing the priority task under the same lock as
                // StartCore means a preference change cannot slip between the decision and the
                // wait.
                lock (_startGate)
                {
                    var preferred = pending.FindIndex(group => group.Key == _preferredApp);
                    if (preferred < 0 && active.Count == 0 && pending.Count > 0) preferred = 0;
                    if (active.Count < 2 && preferred >= 0)
                    {
                        next = pending[preferred];
                        pending.RemoveAt(preferred);
                    }
                    priority = _priorityChanged.Task;
                }
                // After starting a group the loop goes straight round, so the second slot can be
                // filled at once.
                if (next is not null)
                {
                    active.Add(Task.Run(() => ProduceAppAsync(next, writer, readersToken), CancellationToken.None));
                }
                else if (active.Count > 0)
                {
                    // Waits for any app task to finish or for the preference to change; the token
                    // lets cancellation end the wait too.
                    _ = await Task.WhenAny(active.Append(priority)).WaitAsync(readersToken).ConfigureAwait(false);
                }
            }
            // Every group has written its boundary, so completing the writer lets the consumer
            // drain and finish.
            _ = writer.TryComplete();
        }
        catch (Exception exception)
        {
            // On failure the writer is completed with the error, the running app tasks are
            // cancelled through the linked source and awaited, and the exception is rethrown to
            // BuildAsync.
            _ = writer.TryComplete(exception);
            await AsyncCleanup.RunAsync(
                () => new ValueTask(readersCancellation.CancelAsync()),
                () => new ValueTask(Task.WhenAll(active))).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Reads each adapter of one app in turn and, unless cancelled or failing, ends with that app's
    /// boundary marker even when every adapter was skipped, so the app's completion still fires. A
    /// probe that throws for a reason other than cancellation, or reports an unrecognised schema,
    /// marks the app skipped with a reason and moves on to the next adapter.
    /// </summary>
    private async Task ProduceAppAsync(
        IGrouping<MessengerAppId, IMessengerAdapter> adapters,
        ChannelWriter<DocumentEnvelope> writer,
        CancellationToken cancellationToken)
    {
        foreach (var adapter in adapters)
        {
            cancellationToken.ThrowIfCancellationRequested();
            MessengerProbeResult probe;
            try
            {
                probe = await adapter.ProbeAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                MarkSkipped(adapter.App, $"Probe failed: {exception.Message}");
                continue;
            }
            if (probe.SchemaState != MessengerSchemaState.Recognized)
            {
                // A skip reason replaces any earlier one for the app, and any skip keeps the app
                // out of the indexed set at its boundary.
                MarkSkipped(adapter.App, probe.Limitation ?? probe.SchemaState.ToString());
                continue;
            }
            await ProduceDocumentsAsync(adapter, writer, cancellationToken).ConfigureAwait(false);
        }
        await WriteAppBoundaryAsync(writer, adapters.Key, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Copies one adapter's documents into the channel. A read error not caused by cancellation
    /// marks the app incomplete and stops this adapter, but documents already written stay in the
    /// index; errors from the channel write are not caught here and fail the producer.
    /// </summary>
    private async Task ProduceDocumentsAsync(
        IMessengerAdapter adapter,
        ChannelWriter<DocumentEnvelope> writer,
        CancellationToken cancellationToken)
    {
        IAsyncEnumerator<MessengerSearchDocument>? documents = null;
        try
        {
            documents = adapter.EnumerateSearchDocumentsAsync(cancellationToken).GetAsyncEnumerator(cancellationToken);
            while (true)
            {
                MessengerSearchDocument document;
                try
                {
                    if (!await documents.MoveNextAsync().ConfigureAwait(false))
                    {
                        return;
                    }
                    document = documents.Current;
                }
                catch (Exception exception) when (exception is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
                {
                    MarkIncomplete(adapter.App, $"{exception.GetType().Name}: {exception.Message}");
                    return;
                }
                await writer.WriteAsync(new DocumentEnvelope(adapter.App, document, false), cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (documents is null
            && exception is not OperationCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            // Reached only when getting the enumerator itself failed, since the filter requires
            // documents to still be null.
            MarkIncomplete(adapter.App, $"{exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            // Disposal errors, again outside cancellation, also mark the app incomplete rather
            // than failing the build.
            if (documents is not null)
            {
                try { await documents.DisposeAsync().ConfigureAwait(false); }
                catch (Exception exception) when (exception is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
                { MarkIncomplete(adapter.App, $"{exception.GetType().Name}: {exception.Message}"); }
            }
        }
    }

    /// <summary>
    /// Creates both full-text tables, then inserts envelopes in batches until the channel
    /// completes. WAL journaling lets the read-only search connections read committed batches while
    /// writing continues. The trigram table serves substring matches of three or more characters;
    /// the word table uses unicode61 tokens with diacritics removed, plus prefix indexes for two-
    /// and three-character prefixes that short prefix queries rely on. Every other column is stored
    /// UNINDEXED, used only for filtering and display.
    /// </summary>
    private async Task ConsumeAsync(ChannelReader<DocumentEnvelope> reader, CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder { DataSource = _databasePath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        using var interrupt = SqliteInterrupt.Attach(connection, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await using (var configure = connection.CreateCommand())
        {
            // A negative cache_size is in KiB, so -4096 keeps this connection's page cache near 4
            // MiB, and temp_store = FILE sends temporary data to disk instead of memory.
            configure.CommandText = """
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                PRAGMA temp_store = FILE;
                PRAGMA cache_size = -4096;
                CREATE VIRTUAL TABLE messenger_trigram USING fts5(
                    body,
                    app UNINDEXED,
                    event_id UNINDEXED,
                    conversation_id UNINDEXED,
                    unix_ms UNINDEXED,
                    sender UNINDEXED,
                    media_types UNINDEXED,
                    from_owner UNINDEXED,
                    starred UNINDEXED,
                    tokenize = 'trigram'
                );
                CREATE VIRTUAL TABLE messenger_terms USING fts5(
                    body,
                    app UNINDEXED,
                    event_id UNINDEXED,
                    conversation_id UNINDEXED,
                    unix_ms UNINDEXED,
                    sender UNINDEXED,
                    media_types UNINDEXED,
                    from_owner UNINDEXED,
                    starred UNINDEXED,
                    tokenize = 'unicode61 remove_diacritics 2',
                    prefix = '2 3'
                );
                """;
            await configure.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        var batch = new List<DocumentEnvelope>(BatchSize);
        await foreach (var envelope in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // A boundary flushes the pending rows before completing the app, so a search waiting
            // on that app finds all of its rows committed.
            if (envelope.IsAppBoundary)
            {
                if (batch.Count > 0)
                {
                    await WriteBatchAsync(connection, batch, cancellationToken).ConfigureAwait(false);
                    batch.Clear();
                }
                CompleteAppBoundary(envelope.App);
                continue;
            }
            batch.Add(envelope);
            if (batch.Count == BatchSize)
            {
                await WriteBatchAsync(connection, batch, cancellationToken).ConfigureAwait(false);
                batch.Clear();
            }
        }
        if (batch.Count > 0)
            await WriteBatchAsync(connection, batch, cancellationToken).ConfigureAwait(false);
        // Covers input with no documents and no boundaries, so searches that do not wait for
        // completion are not left waiting on an empty build.
        _ = _ready.TrySetResult();

        await using var optimize = connection.CreateCommand();
        // The optimize command merges each table's index segments; it runs after the data is
        // already readable, and the build counts as complete only once it finishes.
        optimize.CommandText = """
            INSERT INTO messenger_trigram(messenger_trigram) VALUES('optimize');
            INSERT INTO messenger_terms(messenger_terms) VALUES('optimize');
            """;
        await optimize.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one batch into both tables in a single transaction using two reused prepared
    /// commands. The document count and readiness change only after the commit, so Status and
    /// waiting searches reflect rows that readers can actually see.
    /// </summary>
    private async Task WriteBatchAsync(
        SqliteConnection connection,
        IReadOnlyList<DocumentEnvelope> batch,
        CancellationToken cancellationToken)
    {
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await using (var trigram = CreateInsert(connection, transaction, "messenger_trigram"))
        await using (var terms = CreateInsert(connection, transaction, "messenger_terms"))
            foreach (var envelope in batch)
            {
                await InsertAsync(trigram, envelope, cancellationToken).ConfigureAwait(false);
                await InsertAsync(terms, envelope, cancellationToken).ConfigureAwait(false);
            }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        _ = Interlocked.Add(ref _indexedDocuments, batch.Count);
        _ = _ready.TrySetResult();
    }

    /// <summary>
    /// Declares typed parameters once and prepares the statement, so InsertAsync only swaps values
    /// for each row.
    /// </summary>
    private static SqliteCommand CreateInsert(SqliteConnection connection, SqliteTransaction transaction, string table)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = FormattableString.Invariant($"""
            INSERT INTO {table}(body, app, event_id, conversation_id, unix_ms, sender, media_types, from_owner, starred)
            VALUES($body, $app, $event, $conversation, $time, $sender, $media, $owner, $starred)
            """);
        command.Parameters.Add("$body", SqliteType.Text);
        command.Parameters.Add("$app", SqliteType.Integer);
        command.Parameters.Add("$event", SqliteType.Text);
        command.Parameters.Add("$conversation", SqliteType.Text);
        command.Parameters.Add("$time", SqliteType.Integer);
        command.Parameters.Add("$sender", SqliteType.Text);
        command.Parameters.Add("$media", SqliteType.Text);
        command.Parameters.Add("$owner", SqliteType.Integer);
        command.Parameters.Add("$starred", SqliteType.Integer);
        command.Prepare();
        return command;
    }

    private static Task<int> InsertAsync(
        SqliteCommand command,
        DocumentEnvelope envelope,
        CancellationToken cancellationToken)
    {
        // Boundary envelopes are handled by the consumer before any insert, so this guard only
        // turns a misuse into an explicit error.
        var document = envelope.Document
            ?? throw new InvalidOperationException("An app boundary cannot be inserted into messenger search.");
        // The sender is appended to the indexed body so text searches also match sender names, and
        // WithoutSender removes it for display. Example: text "lunch?" from sender "ops" stores
        // "lunch? ops", while empty text stores just "ops" after trimming.
        command.Parameters["$body"].Value = string.Join(' ', document.SearchText, document.Sender ?? string.Empty).Trim();
        command.Parameters["$app"].Value = (int)envelope.App;
        command.Parameters["$event"].Value = document.Id;
        command.Parameters["$conversation"].Value = document.ConversationId;
        // A missing timestamp is stored as NULL; such rows drop out of any date-bounded search,
        // and ReadHit returns a null time for them.
        command.Parameters["$time"].Value = document.Timestamp?.ToUnixTimeMilliseconds() as object ?? DBNull.Value;
        command.Parameters["$sender"].Value = document.Sender ?? DBNull.Value as object;
        // Media types are wrapped and separated by U+001F, so [image/png, audio/ogg] becomes
        // U+001F image/png U+001F audio/ogg U+001F; an empty list becomes an empty string, which
        // no media filter matches.
        command.Parameters["$media"].Value = Pack(document.MediaTypes);
        // Nullable flags store 1 only when true; null counts as false.
        command.Parameters["$owner"].Value = document.IsFromOwner == true ? 1 : 0;
        command.Parameters["$starred"].Value = document.IsStarred == true ? 1 : 0;
        return command.ExecuteNonQueryAsync(cancellationToken);
    }

    private void MarkSkipped(MessengerAppId app, string reason) { lock (_statusGate) _skippedApps[app] = reason; }
    private void MarkIncomplete(MessengerAppId app, string reason) { lock (_statusGate) _incompleteApps[app] = reason; }
    /// <summary>
    /// Runs on the consumer after the app's rows are committed. An app is listed as indexed only if
    /// none of its adapters was skipped; incomplete apps are still listed. Readiness is resolved
    /// too, so an app with no documents still unblocks searches that do not wait for completion.
    /// </summary>
    private void CompleteAppBoundary(MessengerAppId app)
    {
        lock (_statusGate)
        {
            if (!_skippedApps.ContainsKey(app)) _ = _indexedApps.Add(app);
        }
        CompleteApp(app);
        _ = _ready.TrySetResult();
    }
    private void CompleteApp(MessengerAppId app)
    {
        if (_appComplete.TryGetValue(app, out var completion)) _ = completion.TrySetResult();
    }

    /// <summary>
    /// _build is non-null here because EnterOperation has already run StartCore.
    /// </summary>
    private Task CompletionForAsync(MessengerAppId? app, CancellationToken cancellationToken) => app is { } selected &&
        _appComplete.TryGetValue(selected, out var completion)
        ? completion.Task.WaitAsync(cancellationToken)
        : _build!.WaitAsync(cancellationToken);

    private static ValueTask WriteAppBoundaryAsync(
        ChannelWriter<DocumentEnvelope> writer,
        MessengerAppId app,
        CancellationToken cancellationToken) =>
        writer.WriteAsync(new DocumentEnvelope(app, null, true), cancellationToken);

    /// <summary>
    /// One channel item: either a document for an app or, with IsAppBoundary set and no document,
    /// the marker that all of that app's documents have been written.
    /// </summary>
    private sealed record DocumentEnvelope(MessengerAppId App, MessengerSearchDocument? Document, bool IsAppBoundary);

    private static string Pack(IReadOnlyList<string> values) => values.Count == 0 ? string.Empty : $"\u001f{string.Join<string>('\u001f', values)}\u001f";
    private static string PackOne(string value) => $"\u001f{value}\u001f";
    /// <summary>
    /// A filter ending in '/' gets only a leading separator, so it matches as a prefix: "image/"
    /// finds an entry image/png, while "image/png" is wrapped on both sides and matches only that
    /// exact entry.
    /// </summary>
    private static string PackFilter(string value) => value.EndsWith('/') ? $"\u001f{value}" : PackOne(value);
    /// <summary>
    /// Empty entries are dropped, so an empty column yields an empty array.
    /// </summary>
    private static string[] Unpack(string packed) => packed.Split('\u001f', StringSplitOptions.RemoveEmptyEntries);

    private static void AddSearchParameters(SqliteCommand command, MessengerSearchQuery query)
    {
        command.Parameters.AddWithValue("$app", query.App is { } app ? (int)app : DBNull.Value);
        command.Parameters.AddWithValue("$conversation", query.ConversationId as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$from", query.From?.ToUnixTimeMilliseconds() as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$to", query.To?.ToUnixTimeMilliseconds() as object ?? DBNull.Value);
        command.Parameters.AddWithValue("$media", query.MediaType is null ? DBNull.Value : PackFilter(query.MediaType));
        command.Parameters.AddWithValue(
            "$sender",
            string.IsNullOrWhiteSpace(query.Sender) ? DBNull.Value : query.Sender.Trim());
        // Lets "me" or "you" also select owner messages, in addition to the substring match on
        // sender text.
        command.Parameters.AddWithValue("$owner_filter", IsOwnerFilter(query.Sender) ? 1 : 0);
        command.Parameters.AddWithValue("$starred", query.StarredOnly ? 1 : 0);
    }

    private static void RequireCriteria(MessengerSearchQuery query)
    {
        if (!query.HasCriteria)
            throw new ArgumentException("A messenger search needs words or the starred filter.", nameof(query));
    }

    /// <summary>
    /// Trims and compares case-insensitively, so " Me " counts while "meg" does not.
    /// </summary>
    private static bool IsOwnerFilter(string? sender) =>
        sender?.Trim() is { } value
        && (value.Equals("me", StringComparison.OrdinalIgnoreCase)
            || value.Equals("you", StringComparison.OrdinalIgnoreCase));

    /// <summary>Keeps temporary spill files and their page cache bounded on long queries.</summary>
    private static async Task ConfigureBoundedTempStorageAsync(
        SqliteConnection connection,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            PRAGMA temp_store = FILE;
            PRAGMA cache_size = -4096;
            """;
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps the eight selected columns by position, so every query shape must keep their order. The
    /// body column is shown three ways: with an empty needle, the stored body minus the appended
    /// sender goes through SearchText.Snippet with 60; with a non-empty needle, a snippet around
    /// that needle with 24; with a null needle, the FTS snippet exactly as SQLite returned it.
    /// </summary>
    private static MessengerSearchHit ReadHit(SqliteDataReader reader, string? scanNeedle) => new(
        (MessengerAppId)reader.GetInt32(0),
        reader.GetString(1),
        reader.GetString(2),
        reader.IsDBNull(3) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(3)),
        reader.IsDBNull(4) ? null : reader.GetString(4),
        scanNeedle switch
        {
            { Length: 0 } => SearchText.Snippet(
                WithoutSender(reader.GetString(6), reader.IsDBNull(4) ? null : reader.GetString(4)),
                string.Empty,
                60),
            { Length: > 0 } => SearchText.Snippet(reader.GetString(6), scanNeedle, 24),
            _ => reader.GetString(6),
        },
        Unpack(reader.GetString(5)),
        !reader.IsDBNull(7) && reader.GetInt64(7) != 0);

    /// <summary>Removes the sender that was appended to the stored FTS body.</summary>
    private static string WithoutSender(string body, string? sender)
    {
        // Example: body "lunch? ops" with sender "ops" returns "lunch?"; a body that is exactly
        // "ops" returns an empty string; a body not ending in the sender is returned unchanged.
        if (string.IsNullOrEmpty(sender)) return body;
        if (body.Equals(sender, StringComparison.Ordinal)) return string.Empty;
        return body.EndsWith(" " + sender, StringComparison.Ordinal)
            ? body[..^(sender.Length + 1)]
            : body;
    }

    /// <summary>
    /// Returns an empty string for blank text, null when the command will select an FTS snippet,
    /// and otherwise the text ReadHit must locate in the raw body; the cases mirror the branches in
    /// CreateSearchCommand and have to stay in step with them.
    /// </summary>
    private static string? ScanNeedle(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            return string.Empty;
        }

        if (QuotedTerm.From(term) is { } quoted)
        {
            return quoted.TrigramMatch is not null ? null : quoted.ShortParts[0];
        }

        if (!SearchText.NeedsSubstringScan(term))
        {
            return null;
        }

        return term.Trim();
    }

    /// <summary>
    /// Wrapping the text in double quotes and doubling inner quotes makes FTS5 read it as one
    /// string rather than query syntax: say "hi" becomes "say ""hi""".
    /// </summary>
    private static string FtsLiteral(string term) => "\"" + term.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// The trailing asterisk turns the literal into a prefix query.
    /// </summary>
    private static string FtsPrefix(string term) => FtsLiteral(term) + "*";

    /// <summary>
    /// Counting the operation under the same lock DisposeAsync uses means each caller is either
    /// counted before disposal starts or rejected with ObjectDisposedException.
    /// </summary>
    private OperationLease EnterOperation(MessengerAppId? preferredApp, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_startGate)
        {
            ObjectDisposedException.ThrowIf(_stopping, this);
            StartCore(preferredApp);
            var operation = new OperationLease(this, cancellationToken, _disposeCancellation.Token);
            _activeOperations++;
            return operation;
        }
    }

    private void ExitOperation()
    {
        TaskCompletionSource? drained = null;
        lock (_startGate)
        {
            // Only the operation that brings the count to zero after disposal began takes the
            // drain source, and clearing it means it is completed once, outside the lock.
            _activeOperations--;
            if (_stopping && _activeOperations == 0)
            {
                drained = _operationsDrained;
                _operationsDrained = null;
            }
        }
        _ = drained?.TrySetResult();
    }

    /// <summary>
    /// Repeated calls return the same task. Setting _stopping stops new operations, and a drain
    /// source is needed only while operations are still running.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_startGate)
        {
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            _stopping = true;
            Task operationsDrained = Task.CompletedTask;
            if (_activeOperations > 0)
            {
                _operationsDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                operationsDrained = _operationsDrained.Task;
            }
            _disposeTask = DisposeCoreAsync(operationsDrained);
            return new ValueTask(_disposeTask);
        }
    }

    private async Task DisposeCoreAsync(Task waitForOperations)
    {
        // The steps given to AsyncCleanup.RunAsync are, in order: cancel the dispose token that
        // every lease token and the build observe, wait for leases to drain, and wait for the
        // build. Reading the Exception properties marks faults of the build and the completion
        // sources as observed, so they are not reported as unobserved task exceptions; the token
        // source is disposed in the last step.
        await AsyncCleanup.RunAsync(
            () => new ValueTask(_disposeCancellation.CancelAsync()),
            () => new ValueTask(waitForOperations),
            () => _build is null ? ValueTask.CompletedTask : new ValueTask(_build.ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default)),
            () =>
            {
                _ = _ready.Task.Exception;
                foreach (var completion in _appComplete.Values) _ = completion.Task.Exception;
                _disposeCancellation.Dispose();
                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Ties one search or enumeration to the service: its Token fires on caller cancellation or
    /// service disposal, and disposing it releases the operation count exactly once.
    /// </summary>
    private sealed class OperationLease : IDisposable
    {
        private MessengerSearchService? _owner;
        private readonly CancellationTokenSource? _linked;
        private readonly CancellationToken _caller;
        private readonly CancellationToken _closing;

        public OperationLease(
            MessengerSearchService owner,
            CancellationToken caller,
            CancellationToken closing)
        {
            _owner = owner;
            _caller = caller;
            _closing = closing;
            // When the caller's token can never be cancelled, the dispose token is used directly
            // and no linked source is created.
            _linked = caller.CanBeCanceled
                ? CancellationTokenSource.CreateLinkedTokenSource(caller, closing)
                : null;
            Token = _linked?.Token ?? closing;
        }

        public CancellationToken Token { get; }

        public void ThrowIfCancellationRequested()
        {
            // The caller's token is checked first, so when the caller cancelled, the exception
            // carries the caller's token rather than the linked one.
            _caller.ThrowIfCancellationRequested();
            _closing.ThrowIfCancellationRequested();
            Token.ThrowIfCancellationRequested();
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, and the finally releases the count even if
            // disposing the linked source throws.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            try
            {
                _linked?.Dispose();
            }
            finally
            {
                owner.ExitOperation();
            }
        }
    }
}
