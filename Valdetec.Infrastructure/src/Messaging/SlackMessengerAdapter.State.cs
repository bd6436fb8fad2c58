using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The adapter's state: one store per cached workspace, the conversation index built over them,
/// a small cache of recently read timelines, and the Core Data names of Slack's message store.
/// </summary>
internal sealed partial class SlackMessengerAdapter
{
    private const string BundleIdentifier = "com.tinyspeck.chatlyio";
    private const string AppName = "Slack";
    private const int MaximumDatabases = 8;
    private const string MessagesTable = "ZCOREDATAMESSAGE";
    private const string ConversationsTable = "ZCOREDATACONVERSATION";
    private const string UsersTable = "ZCOREDATAUSER";
    private const string FilesTable = "ZCOREDATAFILE";
    private const string LinksTable = "ZCOREDATAMESSAGEATTACHMENT";
    private const string WorkspacesTable = "ZCOREDATAWORKSPACE";
    /// <summary>Slack's own bot, named when no user row describes it.</summary>
    private const string SlackbotId = "USLACKBOT";
    /// <summary>The stored message subtypes this reader interprets; -1 is a plain message.</summary>
    private const long SubtypeJoin = 1;
    private const long SubtypeRename = 2;
    private const long SubtypeThreadBroadcast = 3;

    private readonly IReadOnlyList<SlackStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly string _appVersion;
    private readonly List<ConversationEntry> _conversations = [];
    private readonly Dictionary<string, ConversationEntry> _byId = new(StringComparer.Ordinal);
    private readonly LinkedList<(string Id, IReadOnlyList<TimelineEvent> Events)> _cache = new();
    private readonly Lock _cacheGate = new();
    private long _unknownTables;
    private long _unknownRecords;
    private bool _truncated;
    private bool _disposed;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    /// <summary>One row of the conversations table, with its optional columns as stored.</summary>
    internal sealed record ConversationRow(
        string Id, string? Name, long? Type, string? ImUser, bool IsArchived, bool IsStarred, long Badge,
        bool IsPrivate, string? Purpose, string? Topic, DateTimeOffset? Created, string? ContextTeam);

    /// <summary>Message count, newest time, other senders and newest preview of one conversation.</summary>
    private sealed class ConversationStats
    {
        public long Count { get; set; }
        public DateTimeOffset? Latest { get; set; }
        public HashSet<string> Senders { get; } = new(StringComparer.Ordinal);
        public string? Preview { get; set; }
    }

    internal sealed record ConversationEntry(
        string Id, int StoreIndex, string RawId, string Title, IReadOnlyList<string> Participants,
        MessengerConversationKind Kind, DateTimeOffset? LatestTime, string SortKey, string? LatestPreview,
        long MessageCount, ConversationRow? Row);

    /// <summary>One message row in the order the timeline query selects its columns.</summary>
    private sealed record MessageRow(
        long Key, string? Tsid, string? User, string? Text, DateTimeOffset? Time, string? RawTimestamp, long Subtype,
        string? ThreadTimestamp, long ReplyCount, string? EditedTimestamp, string? DeletedTimestamp, string? FileIds,
        string? Reactions);

    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var conversation in _conversations)
        {
            foreach (var item in await EventsAsync(conversation, cancellationToken).ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return MessengerReaderSupport.ToSearchDocument(item);
            }
        }
    }
}
