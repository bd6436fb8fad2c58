namespace Valdetec.Core.Messaging;

/// <summary>The messenger adapters found in one backup, and the choice of adapter for an app's store.</summary>
public interface IMessengerAdapterRegistry
{
    IReadOnlyList<IMessengerAdapter> Adapters { get; }

    MessengerAdapterResolution Resolve(string bundleIdentifier, string? schemaFingerprint);
}

/// <summary>Reads the app secrets a backup's keychain holds for the messenger adapters.</summary>
public interface IMessengerKeychainReader
{
}

/// <summary>
/// The full-text index over every messenger's history. <see cref="Start"/> begins building it;
/// a search either answers from what is indexed so far or waits for the index to be complete.
/// </summary>
public interface IMessengerSearchService
{
    MessengerSearchStatus Status { get; }

    void Start(MessengerAppId? preferredApp = null);

    Task<IReadOnlyList<MessengerSearchHit>> SearchAsync(
        MessengerSearchQuery query, bool waitForCompletion, CancellationToken cancellationToken);

    IAsyncEnumerable<MessengerSearchHit> EnumerateAllAsync(
        MessengerSearchQuery query, bool waitForCompletion, CancellationToken cancellationToken);
}

/// <summary>How far the messenger index has got, and which apps it left out and why.</summary>
public sealed record MessengerSearchStatus(
    bool IsStarted,
    bool IsComplete,
    long IndexedDocuments,
    IReadOnlySet<MessengerAppId> IndexedApps,
    IReadOnlyDictionary<MessengerAppId, string> SkippedApps)
{
    /// <summary>Apps indexed only in part, with the reason.</summary>
    public IReadOnlyDictionary<MessengerAppId, string> IncompleteApps { get; init; } = new Dictionary<MessengerAppId, string>();
}

/// <summary>
/// A messenger search: words, optionally narrowed to one app, conversation, time range, media type,
/// sender or starred messages. A search needs words or the starred filter.
/// </summary>
public sealed record MessengerSearchQuery(
    string Text,
    MessengerAppId? App = null,
    string? ConversationId = null,
    DateTimeOffset? From = null,
    DateTimeOffset? To = null,
    string? MediaType = null,
    string? Sender = null,
    int Limit = 50,
    bool StarredOnly = false)
{
    public bool HasCriteria => !string.IsNullOrWhiteSpace(Text) || StarredOnly;
}

/// <summary>One message found by a messenger search, with a snippet around the match.</summary>
public sealed record MessengerSearchHit(
    MessengerAppId App,
    string EventId,
    string ConversationId,
    DateTimeOffset? Timestamp,
    string? Sender,
    string Snippet,
    IReadOnlyList<string> MediaTypes,
    bool IsFromOwner);

/// <summary>An app's messages can't be read from this backup; the message says why.</summary>
public sealed class MessengerContentUnavailableException(MessengerSchemaState schemaState, string message)
    : Exception(message)
{
    public MessengerSchemaState SchemaState { get; } = schemaState;
}
