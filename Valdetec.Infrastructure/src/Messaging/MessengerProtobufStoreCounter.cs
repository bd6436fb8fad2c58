namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Accumulates protobuf shape facts across one store scan without retaining
/// decoded content.
/// </summary>
internal sealed class MessengerProtobufStoreCounter
{
    /// <summary>
    /// Fixed at construction; the per-state tallies are not checked against it.
    /// </summary>
    private readonly long _candidateFileCount;
    private long _valid;
    private long _empty;
    private long _malformed;
    private long _limitExceeded;
    private long _tooLarge;
    private long _unreadable;
    private long _bytes;
    private long _fields;
    private long _nested;

    public MessengerProtobufStoreCounter(long candidateFileCount) =>
        _candidateFileCount = candidateFileCount;

    /// <summary>
    /// Adds one already decoded file's parser classification and protocol shape.
    /// </summary>
    public void Add(ProtobufWireFacts facts, long bytes)
    {
        // Bytes are added for every state, so the total covers failed and empty files too.
        _bytes += bytes;
        switch (facts.State)
        {
            case ProtobufWireState.Empty:
                _empty++;
                break;
            case ProtobufWireState.Valid:
                _valid++;
                // Field and nested totals come only from Valid payloads, so partial counts from a
                // failed parse never enter them.
                _fields += facts.TopLevelFieldCount;
                _nested += facts.NestedMessageCandidates;
                break;
            case ProtobufWireState.Malformed:
                _malformed++;
                break;
            case ProtobufWireState.LimitExceeded:
                _limitExceeded++;
                break;
            default:
                // A new wire state needs its own tally here, or Add throws for it.
                throw new InvalidOperationException("Unknown protobuf wire state.");
        }
    }

    /// <summary>Adds an intentional refusal without decoding the file.</summary>
    public void AddTooLarge(long bytes)
    {
        _tooLarge++;
        _bytes += bytes;
    }

    /// <summary>Adds a storage-read failure without inventing a parser state.</summary>
    public void AddUnreadable(long bytes)
    {
        _unreadable++;
        _bytes += bytes;
    }

    /// <summary>Captures only the aggregate counts.</summary>
    public MessengerProtobufStoreFacts ToFacts() => new(
        _candidateFileCount,
        _valid,
        _empty,
        _malformed,
        _limitExceeded,
        _tooLarge,
        _unreadable,
        _bytes,
        _fields,
        _nested);
}
