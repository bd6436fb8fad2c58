using System.Buffers;
using System.Security.Cryptography;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>Performs bounded structural protobuf probes without item execution.</summary>
internal sealed class MessengerProtobufStoreProbe(
    MessengerProtobufInventory inventory,
    IBackupFileSystem files)
{
    /// <summary>
    /// 16 MiB is 16,777,216 bytes; files at or below it also keep the int cast of the stream length
    /// in range.
    /// </summary>
    private const int MaximumFileBytes = 16 * 1024 * 1024;

    /// <summary>Probes protobuf files selected by the supplied container identities.</summary>
    /// <param name="containers">The containers.</param>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>The asynchronous operation result.</returns>
    public async Task<MessengerProtobufStoreFacts> ProbeContainersAsync(
        IReadOnlyList<MessengerContainer> containers,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        HashSet<string> domains = new(containers.Select(static container => container.Domain), StringComparer.Ordinal);
        // The cached inventory covers every domain, so entries are narrowed here to the requested
        // containers' domains.
        var entries = (await inventory.GetAsync(domains, cancellationToken).ConfigureAwait(false))
            .Where(entry => domains.Contains(entry.Domain))
            .ToArray();
        var aggregate = new MessengerProtobufStoreCounter(entries.Length);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Files whose catalog size is already over the limit are never opened.
            if (entry.Size > MaximumFileBytes)
            {
                aggregate.AddTooLarge(entry.Size);
                continue;
            }

            byte[]? rented = null;
            try
            {
                await using var stream = await files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
                // The stream length is checked again because it can differ from the catalog size.
                if (stream.Length > MaximumFileBytes)
                {
                    aggregate.AddTooLarge(stream.Length);
                    continue;
                }

                var length = checked((int)stream.Length);
                // Rented arrays may be longer than requested, so only the first length bytes are
                // read and inspected; an empty file still rents a buffer and reaches the inspector
                // as an empty span.
                rented = ArrayPool<byte>.Shared.Rent(Math.Max(1, length));
                if (length > 0)
                    await stream.ReadExactlyAsync(rented.AsMemory(0, length), cancellationToken).ConfigureAwait(false);

                aggregate.Add(ProtobufWireInspector.Inspect(rented.AsSpan(0, length)), length);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException
                                              or Valdetec.Core.Errors.BackupException or CryptographicException)
            {
                // Unreadable files are tallied at their catalog size; other exceptions, including
                // cancellation, propagate.
                aggregate.AddUnreadable(entry.Size);
            }
            finally
            {
                if (rented is not null)
                {
                    // The whole array is cleared before it goes back, so file bytes never reach
                    // later renters of the shared pool.
                    CryptographicOperations.ZeroMemory(rented);
                    ArrayPool<byte>.Shared.Return(rented);
                }
            }
        }

        return aggregate.ToFacts();
    }
}

internal sealed record ProtobufWireFacts(
    ProtobufWireState State,
    long TopLevelFieldCount,
    long VarintFields,
    long Fixed64Fields,
    long LengthDelimitedFields,
    long GroupFields,
    long Fixed32Fields,
    long NestedMessageCandidates,
    uint MaximumFieldNumber);

/// <summary>Represents Messenger protobuf store facts.</summary>
/// <param name="CandidateFileCount">The candidate file count.</param>
/// <param name="ValidFileCount">The valid file count.</param>
/// <param name="EmptyFileCount">The empty file count.</param>
/// <param name="MalformedFileCount">The malformed file count.</param>
/// <param name="LimitExceededFileCount">The limit exceeded file count.</param>
/// <param name="TooLargeFileCount">The too large file count.</param>
/// <param name="UnreadableFileCount">The unreadable file count.</param>
/// <param name="TotalBytes">The total bytes.</param>
/// <param name="TopLevelFieldCount">The top level field count.</param>
/// <param name="NestedMessageCandidates">The nested message candidates.</param>
internal sealed record MessengerProtobufStoreFacts(
    long CandidateFileCount,
    long ValidFileCount,
    long EmptyFileCount,
    long MalformedFileCount,
    long LimitExceededFileCount,
    long TooLargeFileCount,
    long UnreadableFileCount,
    long TotalBytes,
    long TopLevelFieldCount,
    long NestedMessageCandidates);
