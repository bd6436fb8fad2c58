/*
 * Defines the contract that each messenger-app reader implements, plus the records it returns:
 * media descriptors with a state, search documents, export records and the outcome of choosing an
 * adapter. An adapter advertises its app, bundle identifiers and schema fingerprints. It serves
 * paged listings of nodes, conversations and timeline events through cursors, streams search and
 * export items asynchronously, and resolves media by id. Every asynchronous member takes a
 * cancellation token.
 */
using System.IO;

namespace Valdetec.Core.Messaging;

using System.Collections.Immutable;

public enum MessengerMediaState
{
    Resolved,
    Encrypted,
    Missing,
    Unsupported,
    InvalidReference,
    Original,
    CachedPreview,
    Evicted,
    Protected
}

public sealed record MessengerMedia(
    string MediaId,
    MessengerMediaState State,
    string? FileName,
    string? MimeType,
    long? ByteLength,
    string? Domain,
    string? RelativePath,
    string? Explanation);

public enum MessengerAdapterResolutionState
{
    Resolved,
    FallbackSelected,
    AmbiguousNeedsSelection,
    UnsupportedSelectedSchema
}

public sealed record MessengerAdapterResolution(
    MessengerAdapterResolutionState State,
    IMessengerAdapter? Adapter,
    string Explanation);

public sealed record MessengerSearchDocument(
    string Id, string ConversationId, DateTimeOffset? Timestamp,
    string Sender, string SearchText, IReadOnlyList<string> MediaTypes,
    bool IsFromOwner = false, bool IsStarred = false);

public sealed record MessengerExportRecord(TimelineEvent Event, IReadOnlyList<MessengerMedia> Media, string SchemaFingerprint, MessengerCompleteness Completeness);

public interface IMessengerAdapter
{
    MessengerAppId App { get; }
    IReadOnlySet<string> BundleIdentifiers { get; }
    IReadOnlySet<string> SchemaFingerprints { get; }
    Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken);
    Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken);
    Task<MessengerPage<MessengerNode>> ListNodesAsync(string parentNodeId, MessengerCursor after, int limit, CancellationToken cancellationToken);
    Task<MessengerPage<ConversationSummary>> ListConversationsAsync(string parentNodeId, MessengerCursor after, int limit, CancellationToken cancellationToken);
    /// <summary>
    /// Unlike the node and conversation listings, which are paged from an after cursor, the
    /// timeline is paged from a before cursor.
    /// </summary>
    Task<MessengerPage<TimelineEvent>> GetTimelineAsync(string conversationId, MessengerCursor before, int limit, CancellationToken cancellationToken);
    IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(CancellationToken cancellationToken);
    Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken);
    IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(string conversationId, CancellationToken cancellationToken);

    /// <summary>
    /// The default body returns an already completed task holding null. An adapter that does not
    /// override it therefore supplies no media stream, and callers must handle null.
    /// </summary>
    Task<Stream?> OpenMediaAsync(string mediaId, CancellationToken cancellationToken)
        => Task.FromResult<Stream?>(null);
}
