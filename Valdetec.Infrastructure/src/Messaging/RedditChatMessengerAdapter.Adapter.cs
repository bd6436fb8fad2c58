using System.Globalization;
using System.Text.RegularExpressions;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The adapter's state and listing surface: one or more per-account chat stores, their
/// conversations newest first under a single "inbox" node.
/// </summary>
internal sealed partial class RedditChatMessengerAdapter
{
    private const string BundleIdentifier = "com.reddit.Reddit";
    private const string AppName = "Reddit";
    /// <summary>Reddit user ids carry this prefix; account folders may name the bare id.</summary>
    private const string AccountPrefix = "t2_";
    /// <summary>
    /// Caps how many chat.sqlite files discovery collects; when more exist, _truncated is set and
    /// the limitation text repeats this number.
    /// </summary>
    private const int MaximumDatabases = 8;
    private readonly IReadOnlyList<RedditStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    /// <summary>
    /// Listing order for conversations; _byId indexes the same entries by id, case-sensitively, for
    /// timeline lookups.
    /// </summary>
    private readonly List<ConversationEntry> _conversations = [];
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    private bool _truncated;
    /// <summary>
    /// Tables that are not interpreted, summed over all discovered stores; reported by ProbeAsync
    /// and named in the limitation text when above 0.
    /// </summary>
    private long _unknownTables;
    private bool _disposed;

    private RedditChatMessengerAdapter(
        IReadOnlyList<RedditStore> stores, IReadOnlyList<MessengerContainer> containers, string appVersion)
    {
        _stores = stores;
        _containers = containers;
        _appVersion = appVersion;
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        // One hash per store; stores with an identical schema share one entry.
        SchemaFingerprints = new HashSet<string>(stores.Select(static store => store.Database.Schema.Sha256), StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.RedditChat;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>Discovery only builds the adapter with at least one store.</summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>accountData/&lt;account&gt;/chat/v&lt;n&gt;/chat.sqlite, at any depth, ignoring case.</summary>
    [GeneratedRegex(@"(^|/)accountData/(?<account>[^/]+)/chat/v(?<version>[0-9]+)/chat\.sqlite$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StorePath();

    /// <summary>
    /// Reports state fixed at discovery, so nothing is read here and the result is already
    /// complete.
    /// </summary>
    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Each optional sentence is added only when its condition holds; with no unknown tables
        // and no truncation only the first two sentences remain.
        var limitation =
            "Reddit chats are readable from the app's local chat store (" +
            _conversations.Count.ToString(CultureInfo.InvariantCulture) + " chats). Pictures and GIFs are kept on Reddit's servers " +
            "and are listed by reference only." +
            (_unknownTables > 0
                ? " " + _unknownTables.ToString(CultureInfo.InvariantCulture) + " other tables are not interpreted; they remain available in File System."
                : string.Empty) +
            (_truncated
                ? $" More than {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} Reddit chat stores exist; only the first {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} were read."
                : string.Empty);
        return Task.FromResult(new MessengerProbeResult(
            App, BundleIdentifier, _appVersion, Fingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.CompleteLocalStore, _containers, false, _unknownTables, 0, limitation));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        MessengerReaderSupport.LocalChatStoreCapabilities([MessengerNodeKind.Inbox, MessengerNodeKind.Conversation], cancellationToken);

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxNodes(parentNodeId, after, limit, "Chats", _conversations.Count, cancellationToken);

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxConversations(_conversations, item => item.SortKey, item => item.Id, parentNodeId, after, limit,
            AppName, ToSummary, cancellationToken);
}
