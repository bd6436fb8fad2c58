using System.Globalization;
using System.Runtime.CompilerServices;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Shared paging, search and export for readers that load a whole app store into memory at
/// discovery (ChatGPT conversation files, Messenger notification copies). Conversations are
/// listed newest first under one "inbox" node; each conversation's events are held oldest first.
/// </summary>
internal abstract class MessengerSnapshotAdapter : IMessengerAdapter
{
    /// <summary>
    /// SortKey is computed once per conversation, so the sort below and the inbox listing compare
    /// the same string.
    /// </summary>
    protected sealed record SnapshotConversation(ConversationSummary Summary, IReadOnlyList<TimelineEvent> Events)
    {
        public string SortKey { get; } = MessengerReaderSupport.TimeSortKey(Summary.LatestEventTime);
    }

    private readonly string _appName;
    private readonly string _appVersion;
    private readonly string _fingerprint;
    private readonly IReadOnlyList<MessengerContainer> _containers;
    private readonly MessengerCompleteness _completeness;
    private readonly string _limitation;
    private readonly SnapshotConversation[] _conversations;
    private readonly Dictionary<string, SnapshotConversation> _byId;

    protected MessengerSnapshotAdapter(
        MessengerAppId app, string bundleIdentifier, string appName, string appVersion, string fingerprint,
        IReadOnlyList<MessengerContainer> containers, MessengerCompleteness completeness, string limitation,
        IEnumerable<SnapshotConversation> conversations)
    {
        App = app;
        BundleIdentifier = bundleIdentifier;
        _appName = appName;
        _appVersion = appVersion;
        _fingerprint = fingerprint;
        _containers = containers;
        _completeness = completeness;
        _limitation = limitation;
        // Newest first by ordinal SortKey, with the id as a descending tiebreak, so conversations
        // sharing a latest time still list in a fixed order.
        _conversations = conversations
            .OrderByDescending(item => item.SortKey, StringComparer.Ordinal)
            .ThenByDescending(item => item.Summary.Id, StringComparer.Ordinal)
            .ToArray();
        // ToDictionary throws on a repeated id, so two conversations with the same id fail
        // construction instead of one hiding the other.
        _byId = _conversations.ToDictionary(item => item.Summary.Id, StringComparer.Ordinal);
        BundleIdentifiers = new HashSet<string>([bundleIdentifier], StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>([fingerprint], StringComparer.Ordinal);
    }

    public MessengerAppId App { get; }

    protected string BundleIdentifier { get; }

    public IReadOnlySet<string> BundleIdentifiers { get; }

    public IReadOnlySet<string> SchemaFingerprints { get; }

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Everything was loaded at construction, so the probe always reports a recognized schema
        // and no protected store requirement.
        return Task.FromResult(new MessengerProbeResult(App, BundleIdentifier, _appVersion, _fingerprint,
            MessengerSchemaState.Recognized, MessengerProtectedStoreState.NotRequired, _completeness, _containers,
            true, 0, 0, _limitation));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Enum.GetValues advertises every export format, including any member added to the enum.
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind> { MessengerNodeKind.Inbox, MessengerNodeKind.Conversation },
            new HashSet<TimelineEventKind> { TimelineEventKind.Message, TimelineEventKind.Attachment, TimelineEventKind.SystemNotice },
            new HashSet<string>(["text", "sender", "conversation"], StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>((MessengerExportFormat[])Enum.GetValues(typeof(MessengerExportFormat))),
            _completeness));
    }

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxNodes(parentNodeId, after, limit, _appName, _conversations.Length, cancellationToken);

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId, MessengerCursor? after, int limit, CancellationToken cancellationToken) =>
        MessengerReaderSupport.InboxConversations(_conversations, item => item.SortKey, item => item.Summary.Id, parentNodeId,
            after, limit, _appName, item => item.Summary, cancellationToken);

    /// <summary>
    /// Pages back from the newest event; the cursor holds the index of the oldest event already
    /// returned, padded to ten digits.
    /// </summary>
    public Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId, MessengerCursor? before, int limit, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // An unknown id returns an empty page with no cursor instead of throwing.
        if (!_byId.TryGetValue(conversationId, out var conversation))
            return Task.FromResult(new MessengerPage<TimelineEvent>([], null));
        var events = conversation.Events;
        var boundary = events.Count;
        // When before is null the condition short-circuits and boundary keeps events.Count, so the
        // first page ends at the newest event. NumberStyles.None admits digits only, so a sign or
        // spaces make the cursor invalid. Only the Sort part of the cursor is used here.
        if (before is not null && (!int.TryParse(MessengerReaderSupport.ParseCursor(before, _appName).Sort,
                NumberStyles.None, CultureInfo.InvariantCulture, out boundary) || boundary < 0 || boundary > events.Count))
        {
            throw new ArgumentException($"The {_appName} timeline cursor is invalid.", nameof(before));
        }
        // With 25 events and limit 10, the first page covers indices 15 to 24 with cursor
        // 0000000015. The second covers 5 to 14 with cursor 0000000005. The third covers 0 to 4
        // and has no cursor, which ends paging.
        var start = Math.Max(0, boundary - limit);
        MessengerCursor? next = start > 0
            ? MessengerReaderSupport.Cursor(start.ToString("D10", CultureInfo.InvariantCulture), events[start].Id)
            : null;
        // Reverse turns the oldest-first slice into a newest-first page.
        return Task.FromResult(new MessengerPage<TimelineEvent>(
            [.. events.Skip(start).Take(boundary - start).Reverse()], next));
    }

    public async IAsyncEnumerable<MessengerSearchDocument> EnumerateSearchDocumentsAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Conversations come newest first, and events oldest first within each.
        foreach (var conversation in _conversations)
        {
            foreach (var item in conversation.Events)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return MessengerReaderSupport.ToSearchDocument(item);
            }
            // Task.Yield after each conversation hands back control although every event is
            // already in memory. An empty conversation still yields, but no cancellation check
            // runs for it.
            await Task.Yield();
        }
    }

    /// <summary>These stores keep only references; the files themselves are not in the backup.</summary>
    public Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        cancellationToken.ThrowIfCancellationRequested();
        // The first attachment carrying the id wins. An id that matches nothing still returns
        // Missing, with null name, type and length.
        var attachment = _conversations.SelectMany(item => item.Events)
            .SelectMany(item => item.Content.Attachments)
            .FirstOrDefault(item => string.Equals(item.MediaId, mediaId, StringComparison.Ordinal));
        return Task.FromResult(new MessengerMedia(mediaId, MessengerMediaState.Missing, attachment?.FileName,
            attachment?.MimeType, attachment?.ByteLength, null, null,
            $"{_appName} recorded this attachment, but its file is not included in this backup. Valdetec does not download remote content."));
    }

    public async IAsyncEnumerable<MessengerExportRecord> EnumerateExportAsync(
        string conversationId, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // An unknown id ends the export with no records, in line with the empty timeline page.
        if (!_byId.TryGetValue(conversationId, out var conversation)) yield break;
        foreach (var item in conversation.Events)
        {
            var media = new List<MessengerMedia>();
            foreach (var attachment in item.Content.Attachments)
            {
                // Attachments without a MediaId get no media entry, so media can be shorter than
                // the attachment list.
                if (attachment.MediaId is { } id)
                    media.Add(await ResolveMediaAsync(id, cancellationToken).ConfigureAwait(false));
            }
            yield return new MessengerExportRecord(item, media, _fingerprint, _completeness);
        }
    }

    /// <summary>
    /// Mentions and the other string list are always empty, and only text, links, attachments and
    /// fields come from the reader.
    /// </summary>
    protected static MessageContent Content(string? text, IReadOnlyList<string> links,
        IReadOnlyList<MessageAttachmentContent> attachments, IReadOnlyDictionary<string, string> fields) =>
        new(text, Array.Empty<MessageMention>(), links, Array.Empty<string>(), attachments, null, fields);
}
