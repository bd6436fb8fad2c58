/*
 * Keeps an append-only, hash-chained journal of restore steps in a file with one JSON entry per
 * line. InitializeAsync must run first: it loads and checks any existing file. AppendAsync and
 * ReadAllAsync throw until it has run. Each entry stores the hash of the entry before it and a
 * SHA-256 of its own fields, so a later read rebuilds the chain and rejects any line that was
 * edited, reordered or dropped. One semaphore serializes initialization, appends and reads over
 * the shared in-memory list, which mirrors the file's validated contents.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Library;

namespace Valdetec.Infrastructure.Library;

internal sealed class RestoreOperationJournal : IRestoreOperationJournal, IAsyncDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.General);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<RestoreJournalEntry> _entries = [];
    /// <summary>
    /// Supplies the timestamp written into each entry and covered by its hash.
    /// </summary>
    private TimeProvider _timeProvider;
    private bool _initialized;
    private bool _disposed;
    public RestoreOperationJournal(Guid operationId, string path, TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        OperationId = operationId;
        // Resolved once here, so a relative path is fixed against the current directory at
        // construction time.
        Path = System.IO.Path.GetFullPath(path);
    }
    public Guid OperationId { get; }
    public string Path { get; }
    internal async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed();
            // A second call is a no-op, so the file is read and validated at most once per
            // instance.
            if (_initialized) return;
            if (File.Exists(Path)) _entries.AddRange(await ReadAndValidateAsync(Path, cancellationToken).ConfigureAwait(false));
            _initialized = true;
        }
        finally { _gate.Release(); }
    }
    public async Task<RestoreJournalEntry> AppendAsync(RestoreOperationState state, string code, string detail, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfDisposed(); EnsureInitialized();
            // The sequence is 1-based and equals the entry's line number; checked makes an
            // overflowing count throw instead of wrapping.
            var sequence = checked(_entries.Count + 1L);
            var recordedAt = _timeProvider.GetUtcNow();
            // The first entry links to the same 64-character constant that ReadAndValidateAsync
            // starts from, so the genesis link validates on reload.
            var previous = _entries.Count == 0 ? new string('0', 64) : _entries[^1].Hash;
            var hash = ComputeHash(sequence, recordedAt, state, code, detail, previous);
            var entry = new RestoreJournalEntry(sequence, recordedAt, state, code, detail, previous, hash);
            var parent = System.IO.Path.GetDirectoryName(Path);
            if (parent is not null) Directory.CreateDirectory(parent);
            // Newline-terminated so each entry is one line for File.ReadAllLinesAsync.
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(entry, JsonOptions) + "\n");
            await using (var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.Read, 16_384, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // WriteThrough plus a flush to disk pushes the entry to storage before the call
                // returns.
                stream.Flush(flushToDisk: true);
            }
            // The entry joins the in-memory chain only after the write succeeded, so an exception
            // leaves the list and the next sequence number unchanged.
            _entries.Add(entry); return entry;
        }
        finally { _gate.Release(); }
    }
    public async Task<IReadOnlyList<RestoreJournalEntry>> ReadAllAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A copy is returned so callers cannot change the list that the chain is built from.
        try { ThrowIfDisposed(); EnsureInitialized(); return _entries.ToArray(); }
        finally { _gate.Release(); }
    }
    private static async Task<IReadOnlyList<RestoreJournalEntry>> ReadAndValidateAsync(string journalPath, CancellationToken cancellationToken)
    {
        var lines = await File.ReadAllLinesAsync(journalPath, cancellationToken).ConfigureAwait(false);
        var entries = new List<RestoreJournalEntry>(lines.Length); var previousHash = new string('0', 64);
        for (var index = 0; index < lines.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A blank line anywhere, including the middle, stops the whole load rather than being
            // skipped.
            if (string.IsNullOrWhiteSpace(lines[index])) throw new InvalidDataException($"Restore journal line {index + 1} is empty or truncated.");
            RestoreJournalEntry entry; try { entry = JsonSerializer.Deserialize<RestoreJournalEntry>(lines[index], JsonOptions) ?? throw new InvalidDataException($"Restore journal line {index + 1} is empty."); }
            catch (JsonException exception) { throw new InvalidDataException($"Restore journal line {index + 1} is invalid.", exception); }
            var expectedSequence = index + 1L; var expectedHash = ComputeHash(expectedSequence, entry.RecordedAt, entry.State, entry.Code, entry.Detail, previousHash);
            // The two hex strings are compared as ASCII bytes in fixed time; strings of different
            // lengths simply compare unequal.
            if (entry.Sequence != expectedSequence || !string.Equals(entry.PreviousHash, previousHash, StringComparison.Ordinal) || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(entry.Hash), Encoding.ASCII.GetBytes(expectedHash))) throw new InvalidDataException($"Restore journal integrity failed at line {index + 1}.");
            entries.Add(entry); previousHash = entry.Hash;
        }
        return entries;
    }
    private static string ComputeHash(long sequence, DateTimeOffset recordedAt, RestoreOperationState state, string code, string detail, string previousHash)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new HashPayload(sequence, recordedAt, state, code, detail, previousHash), JsonOptions)));
    private void EnsureInitialized() { if (!_initialized) throw new InvalidOperationException("The restore journal has not been initialized."); }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    public ValueTask DisposeAsync() { _disposed = true; _gate.Dispose(); return ValueTask.CompletedTask; }
    private sealed record HashPayload(long Sequence, DateTimeOffset RecordedAt, RestoreOperationState State, string Code, string Detail, string PreviousHash);
}
