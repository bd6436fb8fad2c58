using System.Buffers;
using System.Buffers.Binary;

namespace Valdetec.Core.Devices;

/// <summary>
/// The answer the iPhone gives to a password change.
/// </summary>
/// <param name="Outcome">What the iPhone answered.</param>
/// <param name="Reason">
/// The iPhone's own words when it refused, shown because they are more useful to a
/// person than a code, and <c>null</c> when it gave none.
/// </param>
/// <param name="DeviceErrorCode">The device's error code, where it gave one.</param>
/// <param name="PasscodePrompted">True when the device asked for its passcode to answer this.</param>
public sealed record BackupPasswordChangeResult(
    BackupPasswordChangeOutcome Outcome,
    string? Reason = null,
    long? DeviceErrorCode = null,
    bool PasscodePrompted = false);

/// <summary>
/// What one password attempt asked for, what the iPhone answered, and whether it
/// would encrypt backups before and after.
/// </summary>
public sealed record BackupPasswordChangeReport(
    BackupPasswordChangeKind Kind,
    BackupPasswordChangeResult Result,
    bool? WillEncryptBefore,
    bool? WillEncryptAfter)
{
    /// <summary>Whether backups should be encrypted once the request has succeeded.</summary>
    public bool ExpectedWillEncrypt => Kind != BackupPasswordChangeKind.TurnOff;

    /// <summary>The iPhone said it changed the password and a read taken afterwards agrees.</summary>
    public bool IsConfirmed =>
        Result.Outcome == BackupPasswordChangeOutcome.Changed && WillEncryptAfter == ExpectedWillEncrypt;

    /// <summary>The iPhone did not report a change, yet the encryption flag differs before and after.</summary>
    public bool ChangedWithoutConfirmation =>
        Result.Outcome != BackupPasswordChangeOutcome.Changed
        && WillEncryptBefore is { } before
        && WillEncryptAfter is { } after
        && before != after;

    /// <summary>The iPhone said it changed the password but a read taken afterwards says otherwise.</summary>
    public bool ContradictedByPhone =>
        Result.Outcome == BackupPasswordChangeOutcome.Changed
        && WillEncryptAfter is { } after
        && after != ExpectedWillEncrypt;
}

/// <summary>
/// Turns backup encryption on, changes its password or turns it off, then reads
/// back whether the iPhone will encrypt its backups.
/// </summary>
public static class BackupPasswordChanges
{
    /// <summary>
    /// The shortest password recommended to a person. Advisory only — the iPhone
    /// is what decides.
    /// </summary>
    public const int RecommendedMinimumLength = 8;

    /// <summary>
    /// Runs one password attempt. Passwords are taken as memory, not strings,
    /// because the owner typed them.
    /// </summary>
    public static async Task<BackupPasswordChangeReport> RunAsync(
        IDeviceConnection connection, BackupPasswordChangeKind kind,
        ReadOnlyMemory<char> currentPassword, ReadOnlyMemory<char> newPassword,
        IProgress<BackupPasswordChangeProgress> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(progress);
        // TurnOn needs only the new password, TurnOff only the current one, and ChangePassword
        // needs both.
        if (kind != BackupPasswordChangeKind.TurnOff && newPassword.IsEmpty)
            throw new ArgumentException("A new backup password is required.", nameof(newPassword));
        if (kind != BackupPasswordChangeKind.TurnOn && currentPassword.IsEmpty)
            throw new ArgumentException("The current backup password is required.", nameof(currentPassword));

        cancellationToken.ThrowIfCancellationRequested();

        // A request for the state the iPhone is already in is answered without sending anything.
        var before = await connection.ReadEncryptionStateAsync(cancellationToken).ConfigureAwait(false);
        // Both early returns send nothing and report the same flag before and after, so neither
        // can count as changed without confirmation.
        if (kind == BackupPasswordChangeKind.TurnOn && before.WillEncrypt)
            return new(kind, new(BackupPasswordChangeOutcome.AlreadyEnabled), true, true);
        // A password change while encryption is off is answered as AlreadyDisabled, because there
        // is no password to change.
        if (kind != BackupPasswordChangeKind.TurnOn && !before.WillEncrypt)
            return new(kind, new(BackupPasswordChangeOutcome.AlreadyDisabled), false, false);

        cancellationToken.ThrowIfCancellationRequested();
        // Nothing has been sent yet, so leaving is still possible; once the request
        // is sent it is not cancelled.
        progress.Report(new BackupPasswordChangeProgress(BackupPasswordChangeStage.Sending));
        BackupPasswordChangeResult result;
        try
        {
            // Once sent, the request runs with no token, because abandoning it could leave the
            // iPhone changed with no answer to report.
            result = kind switch
            {
                BackupPasswordChangeKind.TurnOn => await connection
                    .SetBackupPasswordAsync(newPassword, progress, CancellationToken.None).ConfigureAwait(false),
                BackupPasswordChangeKind.ChangePassword => await connection
                    .ChangeBackupPasswordAsync(currentPassword, newPassword, progress, CancellationToken.None).ConfigureAwait(false),
                _ => await connection
                    .RemoveBackupPasswordAsync(currentPassword, progress, CancellationToken.None).ConfigureAwait(false),
            };
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or ObjectDisposedException)
        {
            // Only connection failures become an outcome here, so the read afterwards still runs;
            // any other exception leaves without that read.
            result = new(BackupPasswordChangeOutcome.DeviceDisconnected,
                "The connection to the iPhone ended before it answered.");
        }
        // The reason reaches a person, so it passes through the scrub.
        result = result with { Reason = Scrub(result.Reason, currentPassword.Span, newPassword.Span) };

        // A failed read is reported as unknown rather than replaced by the earlier reading.
        progress.Report(new BackupPasswordChangeProgress(BackupPasswordChangeStage.Confirming));
        // This read ignores the caller's token, so a cancellation after sending still gets a
        // reading of the result.
        var after = await TryReadAsync(connection).ConfigureAwait(false);
        return new(kind, result, before.WillEncrypt, after);
    }

    /// <summary>
    /// Reads whether the iPhone will encrypt its backups, or <c>null</c> when the
    /// read fails.
    /// </summary>
    public static async Task<bool?> TryReadAsync(IDeviceConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        try
        {
            // ObjectDisposedException derives from InvalidOperationException, so a disposed
            // connection also yields null here.
            var state = await connection.ReadEncryptionStateAsync(CancellationToken.None).ConfigureAwait(false);
            return state.WillEncrypt;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Withholds a refusal's own words when they contain either password, in any
    /// case, so a reason cannot leak what the owner typed.
    /// </summary>
    public static string? Scrub(string? reason, ReadOnlySpan<char> first, ReadOnlySpan<char> second)
        => reason is not null && (
               (!first.IsEmpty && reason.AsSpan().Contains(first, StringComparison.OrdinalIgnoreCase))
            || (!second.IsEmpty && reason.AsSpan().Contains(second, StringComparison.OrdinalIgnoreCase)))
            ? "The iPhone refused the change and its explanation was withheld because it repeated a password."
            : reason;
}

/// <summary>
/// One received file: the three values its 40-character hex name is made of,
/// with its size and the attempt that fetched it.
/// </summary>
public readonly record struct ReceivedBlob(ulong High, ulong Middle, uint Low, long Size, int Attempt)
{
    /// <summary>The 40-character lower-case name of the file.</summary>
    public string ToHex()
    {
        // The three fields fill 8, 8 and 4 bytes, making 20 bytes and 40 hex characters.
        // Big-endian keeps the text in field order, so a High of 0x0123456789abcdef begins the
        // name with "0123456789abcdef".
        Span<byte> key = stackalloc byte[20];
        BinaryPrimitives.WriteUInt64BigEndian(key[0..8], High);
        BinaryPrimitives.WriteUInt64BigEndian(key[8..16], Middle);
        BinaryPrimitives.WriteUInt32BigEndian(key[16..20], Low);
        return Convert.ToHexStringLower(key);
    }
}

/// <summary>
/// What came off the device during a restore, read from its progress reports
/// while it was happening, attempt by attempt.
/// </summary>
public sealed class BackupTransferReceipt
{
    private const int IdLength = 40;

    private readonly Lock _gate = new();
    /// <summary>
    /// Names are kept as numbers, so the same blob written in upper or lower case is one entry.
    /// </summary>
    private readonly Dictionary<(ulong High, ulong Middle, uint Low), (long Size, int Attempt)> _blobs = [];
    private readonly HashSet<(ulong High, ulong Middle, uint Low)> _unfinished = [];
    private int _attempt;
    private long _attemptFiles;
    private long _attemptBytes;
    private string? _announced;
    private bool _announcedPending;

    /// <summary>Files counted as received over all attempts.</summary>
    public long FilesReceived { get; private set; }

    /// <summary>Files received without a report naming them one by one.</summary>
    public long Unitemised { get; private set; }

    /// <summary>Named files whose name is not a blob name.</summary>
    public long OtherFiles { get; private set; }

    /// <summary>The number of attempts, never less than one.</summary>
    public int Attempts => Math.Max(1, _attempt);

    /// <summary>Blob files received.</summary>
    public int BlobCount
    {
        get { lock (_gate) return _blobs.Count; }
    }

    /// <summary>Files that were announced and never finished.</summary>
    public int UnfinishedCount
    {
        get { lock (_gate) return _unfinished.Count; }
    }

    /// <summary>Whether files were received and every one of them was reported by name.</summary>
    public bool IsItemised => FilesReceived > 0 && Unitemised == 0;

    /// <summary>Starts one attempt. Everything reported from here is counted towards it.</summary>
    public void BeginAttempt()
    {
        lock (_gate)
        {
            // The device's reports restart with each attempt, so the baselines go back to zero. A
            // file still pending when this runs without EndAttempt is dropped, not recorded as
            // unfinished.
            _attempt++;
            _attemptFiles = 0;
            _attemptBytes = 0;
            _announced = null;
            _announcedPending = false;
        }
    }

    /// <summary>Ends the attempt. The file it was receiving is counted as unfinished; nothing else changes.</summary>
    public void EndAttempt()
    {
        lock (_gate) NoteUnfinished();
    }

    /// <summary>
    /// Counts what has so far been received. Reports are cumulative, so what
    /// belongs to this report is the difference from the previous one.
    /// </summary>
    public void Observe(DeviceBackupProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        lock (_gate)
        {
            // Reports that arrive before any BeginAttempt count as the first attempt.
            if (_attempt == 0) _attempt = 1;
            // Example: the last report said 10 files and this one says 3. The baselines go back to
            // zero and all 3 are counted as new.
            if (progress.FilesReceived < _attemptFiles)
            {
                // The reports started again from zero.
                _attemptFiles = 0;
                _attemptBytes = 0;
            }

            var delta = progress.FilesReceived - _attemptFiles;
            // The count did not grow, so the only information left is the name being announced.
            if (delta <= 0)
            {
                // No new file: a change of name means the previously announced one did not finish.
                if (!string.Equals(progress.CurrentFile, _announced, StringComparison.Ordinal))
                {
                    NoteUnfinished();
                    _announced = progress.CurrentFile;
                    // An empty name leaves nothing pending, so it can never be recorded as
                    // unfinished.
                    _announcedPending = !string.IsNullOrEmpty(progress.CurrentFile);
                }
                return;
            }

            // Example: 5000 bytes before and 4800 now gives 0, not a negative size.
            var bytes = Math.Max(0, progress.BytesReceived - _attemptBytes);
            _attemptFiles = progress.FilesReceived;
            _attemptBytes = progress.BytesReceived;
            FilesReceived += delta;
            // Example: going from 4 to 7 files in one report adds 3 here, because one name cannot
            // be matched to three files.
            if (delta != 1 || string.IsNullOrEmpty(progress.CurrentFile))
            {
                Unitemised += delta;
                // The announced file arrived among those counted, so it must not later be taken as
                // unfinished.
                _announcedPending = false;
                return;
            }

            var file = progress.CurrentFile;
            _announced = file;
            _announcedPending = false;
            if (TryParseBlobName(file, out var key))
            {
                // A blob fetched again in a later attempt keeps only the latest size and attempt.
                _blobs[key] = (bytes, _attempt);
                // A blob that arrives after stalling is no longer counted as unfinished.
                _unfinished.Remove(key);
            }
            else OtherFiles++;
        }
    }

    /// <summary>Whether a received file is one of this restore's own blobs. Independent of <see cref="IsItemised"/>.</summary>
    public bool Contains(string? fileId)
    {
        // A null id throws here rather than returning false.
        ArgumentNullException.ThrowIfNull(fileId);
        if (!TryParseBlobName(fileId, out var key)) return false;
        lock (_gate) return _blobs.ContainsKey(key);
    }

    /// <summary>The blob files received, with their sizes and the attempts that fetched them.</summary>
    public IReadOnlyList<ReceivedBlob> Blobs()
    {
        lock (_gate)
            return [.. _blobs.Select(found =>
                new ReceivedBlob(found.Key.High, found.Key.Middle, found.Key.Low, found.Value.Size, found.Value.Attempt))];
    }

    /// <summary>Files that were announced and never finished, with a size of -1.</summary>
    public IReadOnlyList<ReceivedBlob> Unfinished()
    {
        lock (_gate)
        {
            var found = new List<ReceivedBlob>();
            // Every unfinished entry carries the current attempt number, not the attempt in which
            // it stalled.
            found.AddRange(_unfinished.Select(key => new ReceivedBlob(key.High, key.Middle, key.Low, -1, _attempt)));
            return found;
        }
    }

    private void NoteUnfinished()
    {
        // Only names that parse as blobs are recorded, so other files never appear as unfinished.
        if (_announcedPending && _announced is { } file && TryParseBlobName(file, out var key))
            _unfinished.Add(key);
        _announcedPending = false;
    }

    private static readonly SearchValues<char> Hex = SearchValues.Create("0123456789abcdefABCDEF");

    /// <summary>
    /// Reads a file name into its three fields, or says it is not a blob name.
    /// Both cases are accepted. The folder is whatever precedes the final
    /// separator and is ignored.
    /// </summary>
    internal static bool TryParseBlobName(ReadOnlySpan<char> path, out (ulong High, ulong Middle, uint Low) key)
    {
        key = default;
        // Both separators are accepted, so paths in either style are read the same way.
        var separator = path.LastIndexOfAny('/', '\\');
        var name = separator < 0 ? path : path[(separator + 1)..];
        // The hex check runs first, so the decode below only ever sees valid digits.
        if (name.Length != IdLength || name.ContainsAnyExcept(Hex)) return false;
        Span<byte> raw = stackalloc byte[20];
        // Anything short of exactly 20 decoded bytes is refused, so all three fields are always
        // filled.
        if (Convert.FromHexString(name, raw, out _, out var bytes) != OperationStatus.Done || bytes != raw.Length) return false;
        key = (BinaryPrimitives.ReadUInt64BigEndian(raw[0..8]), BinaryPrimitives.ReadUInt64BigEndian(raw[8..16]), BinaryPrimitives.ReadUInt32BigEndian(raw[16..20]));
        return true;
    }
}
