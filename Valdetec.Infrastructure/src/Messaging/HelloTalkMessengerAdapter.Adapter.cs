using System.Globalization;
using System.Text.RegularExpressions;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The adapter's state and listing surface: one store per HelloTalk account, its chats newest
/// first under a single "inbox" node, and media resolved by the file names the rows recorded.
/// </summary>
internal sealed partial class HelloTalkMessengerAdapter
{
    private const string BundleIdentifier = "com.helloTalk.helloTalk";
    private const string AppName = "HelloTalk";
    private const int MaximumDatabases = 8;
    private const string NoText = "This HelloTalk message has no text.";
    private const string CannotShow = "Valdetec cannot show this kind of HelloTalk message.";
    /// <summary>
    /// 2012-01-01 in Unix seconds, before HelloTalk existed: a "ts" value earlier than this is not
    /// a real send time, and the "time" column is used instead.
    /// </summary>
    private const double PlausibleSince = 1_325_376_000d;

    /// Tables that cannot be a conversation.
    private static readonly string[] NotChatTables =
    [
        "CHAT_HELP_CACHE",
        "CHAT_WELCOME",
        "CONFIG",
        "FIXED_PHRASES",
        "outbox_message",
        "recentEmojiTable",
        "user_data_version"
    ];

    private sealed record HelloTalkMedia(string FileName, string? MimeType, long? ByteLength, IReadOnlyList<string> Tokens);

    private sealed class ChatStats
    {
        /// <summary>
        /// Ordinal comparison keeps sender IDs that differ only in case or culture as separate
        /// senders.
        /// </summary>
        public HashSet<string> Senders { get; } = new(StringComparer.Ordinal);
        public long Count { get; set; }
        public DateTimeOffset? Latest { get; set; }
        public string? Preview { get; set; }
    }

    /// <summary>Who wrote a row, as far as the row itself can tell.</summary>
    private enum Clue
    {
        None,
        FromOwner,
        FromOther,
        NicknameOwner,
        NicknameOther,
    }

    private sealed partial class HelloTalkStore
    {
        public bool FromOwnerSeen { get; set; }
        public bool NicknameOwnerSeen { get; set; }
        public bool NicknameOtherSeen { get; set; }
        /// <summary>Rows whose author the store's clues could not settle.</summary>
        public long UndecidedCount { get; set; }
    }

    private readonly IReadOnlyList<HelloTalkStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly IBackupCatalog _catalog;
    private readonly string _appVersion;
    private readonly List<ConversationEntry> _conversations = [];
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, HelloTalkMedia> _media = new(StringComparer.Ordinal);
    private bool _truncated;
    private long _unknownTables;
    private bool _disposed;

    private HelloTalkMessengerAdapter(
        IReadOnlyList<HelloTalkStore> stores, IReadOnlyList<MessengerContainer> containers, IBackupCatalog catalog, string appVersion)
    {
        _stores = stores;
        _containers = containers;
        _catalog = catalog;
        _appVersion = appVersion;
        BundleIdentifiers = new HashSet<string>([BundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>(stores.Select(static store => store.Database.Schema.Sha256), StringComparer.Ordinal);
    }

    public MessengerAppId App => MessengerAppId.HelloTalk;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>Discovery only builds the adapter with at least one store.</summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>Documents/&lt;account&gt;/HelloTalk.sqlite at any depth, ignoring case.</summary>
    [GeneratedRegex(@"(^|/)Documents/(?<account>[^/]+)/HelloTalk\.sqlite$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StorePath();

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var undecided = _stores.Sum(static store => store.UndecidedCount);
        var limitation =
            "HelloTalk chats are readable from the app's local chat store (" +
            _conversations.Count.ToString(CultureInfo.InvariantCulture) + " chats). Files are shown when they are in the backup." +
            (undecided > 0
                ? " For " + undecided.ToString(CultureInfo.InvariantCulture) + " messages the sender could not be told from the stored fields."
                : string.Empty) +
            (_unknownTables > 0
                ? " " + _unknownTables.ToString(CultureInfo.InvariantCulture) + " other tables are not interpreted; they remain available in File System."
                : string.Empty) +
            (_truncated
                ? $" More than {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} HelloTalk stores exist; only the first {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} were read."
                : string.Empty);
        return Task.FromResult(new MessengerProbeResult(
            App, BundleIdentifier, _appVersion, Fingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.NotRequired,
            MessengerCompleteness.CompleteLocalStore, _containers, false, _unknownTables, undecided, limitation));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken) =>
        MessengerReaderSupport.LocalChatStoreCapabilities([MessengerNodeKind.Inbox, MessengerNodeKind.Conversation, MessengerNodeKind.Group], cancellationToken);

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxNodes(parentNodeId, after, limit, "Chats", _conversations.Count, cancellationToken);

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxConversations(_conversations, item => item.SortKey, item => item.Id, parentNodeId, after, limit,
            AppName, ToSummary, cancellationToken);

    /// <summary>
    /// A file counts as present only when exactly one file inside HelloTalk's containers ends with
    /// one of the paths or names the row recorded; the local path is tried first.
    /// </summary>
    public async Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        if (!_media.TryGetValue(mediaId, out var media))
        {
            return new MessengerMedia(mediaId, MessengerMediaState.Missing, "attachment", null, null, null, null,
                "This HelloTalk attachment is not part of a conversation read so far.");
        }
        var domains = _containers.Select(static container => container.Domain).ToHashSet(StringComparer.Ordinal);
        foreach (var token in media.Tokens)
        {
            if (MessengerReaderSupport.FileNameFromCandidate(token) is not { } fileName) continue;
            var found = await _catalog.SearchAsync(fileName, new SearchOptions(Kind: NodeKind.File, Limit: 200), cancellationToken)
                .ConfigureAwait(false);
            if (MessengerReaderSupport.FindUnambiguousMediaMatch(found, domains, token.Contains('/') ? token : fileName) is { } match)
            {
                return new MessengerMedia(mediaId, MessengerMediaState.Resolved, media.FileName, media.MimeType,
                    match.Size, match.Domain, match.RelativePath, null);
            }
        }
        return new MessengerMedia(mediaId, MessengerMediaState.Missing, media.FileName, media.MimeType, media.ByteLength, null, null,
            "HelloTalk recorded this file, but it is not included in this backup. Valdetec does not download remote content.");
    }
}
