using System.Collections.Concurrent;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Microsoft.Data.Sqlite;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// The adapter's state: one store per PrivateMessage.db, the conversation index built over them,
/// and the media references the rows recorded.
/// </summary>
internal sealed partial class XiaohongshuMessengerAdapter
{
    private const string BundleIdentifier = "com.xingin.discover";
    private const string AppName = "Xiaohongshu";
    private const int MaximumStores = 8;
    private const string MessagesName = "XYPMMessageModel";
    private const string CannotShow = "Valdetec cannot show this kind of Xiaohongshu message.";
    /// <summary>
    /// 2013-01-01 in Unix seconds, before Xiaohongshu's messages existed: an earlier create_time is
    /// not a real send time, and formatCreatT is used instead.
    /// </summary>
    private const double PlausibleSince = 1_356_998_400d;

    private readonly List<ConversationEntry> _conversations;
    private readonly Dictionary<string, ConversationEntry> _byId;
    private readonly ConcurrentDictionary<string, XiaohongshuMedia> _media;
    private readonly IReadOnlyList<XiaohongshuStore> _stores;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly IBackupCatalog _catalog;
    private readonly string _appVersion;
    private long _unknownTables;
    private bool _truncated;
    private bool _disposed;

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    private sealed record ConversationEntry(
        string Id, int StoreIndex, string Key, string Title, IReadOnlyList<string> Participants, DateTimeOffset? LatestTime,
        string SortKey, string? LatestPreview, long MessageCount, bool IsGroup, ListedChat? Listed);

    /// <summary>One row of RowsSql, read by ordinal in ReadRow.</summary>
    private sealed record MessageRow(
        long RowId, double SortTime, string Chat, string? ChatId, bool IsGroup, string? MessageId, string? Sender,
        string? Receiver, string? SenderName, string? Content, object? CreateTime, object? FormatTime, string? ContentType,
        string? SubType, string? SendStatus, bool IsSpam, string? ImageName, string? VoiceName, double VoiceDuration,
        string? VideoName, double VideoDuration, string? VoiceText, string? Translation, string? QuotedContent);

    private sealed class ChatStats
    {
        public long Count { get; set; }
        public DateTimeOffset? Latest { get; set; }
        public string? Preview { get; set; }
        public HashSet<string> Senders { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>A media part as recorded: its shown name and type, its label, and the local file name.</summary>
    private sealed record XiaohongshuMedia(string FileName, string? MimeType, string Noun, string? LocalName, bool RemoteOnly);

    private sealed partial class XiaohongshuStore(MessengerSqliteDatabase database, XiaohongshuColumns columns, string relativePath)
    {
        public MessengerSqliteDatabase Database { get; } = database;
        public XiaohongshuColumns Columns { get; } = columns;
        public string RelativePath { get; } = relativePath;
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>The account's own user ids, as FindOwners settled them.</summary>
        public HashSet<string> Owners { get; } = new(StringComparer.Ordinal);
        /// <summary>Cached user names; NameOf prefers these over the names messages carried.</summary>
        public Dictionary<string, string> Names { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> MessageNames { get; } = new(StringComparer.Ordinal);
        /// <summary>The row id of the earliest row carrying each server message id.</summary>
        public Dictionary<string, long> RowByMessageId { get; } = new(StringComparer.Ordinal);
        public long MessageCount { get; set; }

        public bool IsOwner(string user) => Owners.Contains(user.Trim());

        public string NameOf(string user)
            => Names.TryGetValue(user, out var name) || MessageNames.TryGetValue(user, out name) ? name : "Xiaohongshu user";
    }

    /// <summary>
    /// An optional table found by name ignoring case, with its columns, when it has every required
    /// column; otherwise a null name and the columns found.
    /// </summary>
    private static async Task<(string? Name, IReadOnlyDictionary<string, string> Columns)> OptionalTableAsync(
        SqliteConnection connection, string name, string[] required, CancellationToken cancellationToken)
    {
        var tables = await MessengerReaderSupport.TableNamesAsync(connection, cancellationToken).ConfigureAwait(false);
        var found = tables.FirstOrDefault(table => table.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (found is null) return (null, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        var columns = await MessengerReaderSupport.TableColumnsAsync(connection, found, cancellationToken).ConfigureAwait(false);
        return required.All(columns.ContainsKey) ? (found, columns) : (null, columns);
    }

    /// <summary>A conversation's rows as search documents; the caller holds the store's gate.</summary>
    private IEnumerable<MessengerSearchDocument> SearchDocuments(
        ConversationEntry conversation, XiaohongshuStore store, CancellationToken cancellationToken)
    {
        using var command = store.Database.Connection.CreateCommand();
        command.CommandText = $"SELECT * FROM ({RowsSql(store.Columns)}) WHERE chat = $chat ORDER BY k, rid;";
        command.Parameters.AddWithValue("$chat", conversation.Key);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return MessengerReaderSupport.ToSearchDocument(ToTimeline(conversation, store, ReadRow(reader)));
        }
    }
}
