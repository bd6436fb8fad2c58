/*
 * Presents the Slack workspace stores found in a backup through IMessengerAdapter: one account
 * node per store, conversations paged with a keyset cursor, and a reverse-paged timeline for each
 * conversation. The store list, container list and app version are set at construction, along with
 * the bundle and schema-fingerprint sets, and the other members read them. Probe, listing and
 * timeline calls also read the conversation list, the id lookup and the unknown-item counters kept
 * with them. Media lookups report only stored metadata. DisposeAsync releases each store once.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class SlackMessengerAdapter : IMessengerAdapter
{
    public MessengerAppId App => MessengerAppId.Slack;

    private SlackMessengerAdapter(
        IReadOnlyList<SlackStore> stores,
        IReadOnlyList<MessengerContainer> containers,
        string appVersion)
    {
        _stores = stores;
        _containers = containers;
        _appVersion = appVersion;
        // The fingerprint set holds each store's schema hash, and the ordinal set collapses stores
        // that share one schema into a single entry.
        BundleIdentifiers = new HashSet<string>(
            new[] { BundleIdentifier },
            StringComparer.Ordinal);
        SchemaFingerprints = new HashSet<string>(
            stores.Select(static store => store.Database.Schema.Sha256),
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Reading this needs at least one store, because indexing an empty list throws.
    /// </summary>
    private string Fingerprint => _stores[0].Database.Schema.Sha256;

    /// <summary>
    /// Matches a path ending in a TEAM_USER folder followed by ModelDatabase/db.sqlite. The team id
    /// starts with T or E and the user id with U or W, each followed by uppercase letters or
    /// digits. The alternation also allows a match at the very start of the path.
    /// </summary>
    [GeneratedRegex(@"(^|/)(?<team>[TE][A-Z0-9]+)_(?<user>[UW][A-Z0-9]+)/ModelDatabase/db\.sqlite$", RegexOptions.CultureInvariant)]
    private static partial Regex StorePath();

    /// <summary>
    /// Matches an angle-bracket token whose body contains no nested brackets and does not start
    /// with whitespace; group 1 is the body that Render splits.
    /// </summary>
    [GeneratedRegex(@"<([^<>\s][^<>]*)>", RegexOptions.CultureInvariant)]
    private static partial Regex Markup();

    /// <summary>
    /// Matches a shortcode such as ":+1:" or ":thumbs_up:" made of lowercase letters, digits,
    /// underscore, plus or hyphen; group 1 is the name Plain looks up.
    /// </summary>
    [GeneratedRegex(":([a-z0-9_+\\-]+):", RegexOptions.CultureInvariant)]
    private static partial Regex Shortcode();

    public Task<MessengerProbeResult> ProbeAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Adds up the cached message counts of every conversation across every store.
        var messages = _conversations.Sum(item => item.MessageCount);
        // Blank workspace names are skipped and repeats appear once; for example, names A, empty,
        // A and B give "A, B".
        var workspaces = string.Join(", ", _stores
            .Select(static store => store.WorkspaceName)
            .Where(static name => name.Length > 0)
            .Distinct(StringComparer.Ordinal));
        // The message is built in pieces, so the workspace list and each warning appear only when
        // there is something to report: unrecognized message kinds, uninterpreted tables, and
        // stores beyond MaximumDatabases.
        var message = $"Slack messages the app had cached on the phone are readable ({_conversations.Count.ToString(CultureInfo.InvariantCulture)} conversations, {
            messages.ToString(CultureInfo.InvariantCulture)} messages"
            + (workspaces.Length > 0 ? $" in {workspaces}" : string.Empty)
            + "). Slack keeps history on its servers, so this is what the phone had loaded, "
            + "not the whole workspace; a thread reply is on the phone only when it was also "
            + "sent to the channel. Shared files are listed with their name, type and size; "
            + "Slack keeps the files themselves on its servers, so they are not in this backup."
            + (_unknownRecords > 0
                ? $" {_unknownRecords.ToString(CultureInfo.InvariantCulture)} messages have a kind Valdetec does not recognize; they are shown with Slack's own text and counted as unknown records."
                : string.Empty)
            + (_unknownTables > 0
                ? $" {_unknownTables.ToString(CultureInfo.InvariantCulture)} other tables that hold items such as the activity feed or drafts are not interpreted; they remain available in File System."
                : string.Empty)
            + (_truncated
                ? $" More than {MaximumDatabases.ToString(CultureInfo.InvariantCulture)} Slack workspace stores exist; only the first {
                    MaximumDatabases.ToString(CultureInfo.InvariantCulture)} were read."
                : string.Empty);
        // Each probe reports a recognized schema, an available store and partial completeness,
        // because only the phone's cache is read.
        return Task.FromResult(new MessengerProbeResult(
            App,
            BundleIdentifier,
            _appVersion,
            Fingerprint,
            MessengerSchemaState.Recognized,
            MessengerProtectedStoreState.Available,
            MessengerCompleteness.PartialSynchronizedCache,
            _containers,
            true,
            _unknownTables,
            _unknownRecords,
            message));
    }

    public Task<MessengerCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The capability sets are fixed and do not depend on which stores were opened.
        return Task.FromResult(new MessengerCapabilities(
            new HashSet<MessengerNodeKind>
            {
                MessengerNodeKind.Account,
                MessengerNodeKind.Conversation,
                MessengerNodeKind.Folder,
            },
            new HashSet<TimelineEventKind>
            {
                TimelineEventKind.Message,
                TimelineEventKind.Reaction,
                TimelineEventKind.Edit,
                TimelineEventKind.Attachment,
                TimelineEventKind.Deletion,
                TimelineEventKind.Reply,
                TimelineEventKind.Unknown,
            },
            new HashSet<string>(new[] { "text", "sender", "conversation", "attachment" }, StringComparer.Ordinal),
            new HashSet<MessengerExportFormat>
            {
                MessengerExportFormat.Text,
                MessengerExportFormat.Csv,
                MessengerExportFormat.Json,
                MessengerExportFormat.RichHtmlSingleFile,
                MessengerExportFormat.Text,
                MessengerExportFormat.Pdf,
            },
            MessengerCompleteness.PartialSynchronizedCache));
    }

    public Task<MessengerPage<MessengerNode>> ListNodesAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        // Nodes form one flat level. A request for the children of any node, or for any page after
        // the first, yields an empty page.
        if (parentNodeId is not null || after is not null)
        {
            return Task.FromResult(new MessengerPage<MessengerNode>([], null));
        }
        List<MessengerNode> accounts = [];
        // Each store becomes an account whose id comes from its index, named after its workspace,
        // or "Workspace" when the name is blank. Its count is the number of conversations tagged
        // with that index.
        accounts.AddRange(_stores.Select((store, index) => new MessengerNode(
            NodeId(index),
            null,
            MessengerNodeKind.Account,
            store.WorkspaceName.Length > 0 ? store.WorkspaceName : "Workspace",
            null,
            null,
            _conversations.Count(item => item.StoreIndex == index),
            false,
            false,
            false,
            MessengerReaderSupport.EmptyFields)));
        // All accounts are returned in one page with no next cursor.
        return Task.FromResult(new MessengerPage<MessengerNode>(accounts, null));
    }

    public Task<MessengerPage<ConversationSummary>> ListConversationsAsync(
        string? parentNodeId,
        MessengerCursor? after,
        int limit,
        CancellationToken cancellationToken)
    {
        MessengerReaderSupport.ValidateLimit(limit);
        cancellationToken.ThrowIfCancellationRequested();
        (string Sort, string Item)? cursor = after is null ? null : MessengerReaderSupport.ParseCursor(after, AppName);
        var page = _conversations
            .Where(item => parentNodeId is null || string.Equals(
                NodeId(item.StoreIndex),
                parentNodeId,
                StringComparison.Ordinal))
            .Where(item => cursor is null
                || string.CompareOrdinal(item.SortKey, cursor.Value.Sort) < 0
                || string.Equals(item.SortKey, cursor.Value.Sort, StringComparison.Ordinal)
                    && string.CompareOrdinal(item.Id, cursor.Value.Item) < 0)
            .Take(limit + 1)
            .ToArray();
        // With limit 2 and three matches, the cursor is built from index 1, the last item
        // returned, and the third item waits for the next call.
        MessengerCursor? next = page.Length > limit
            ? MessengerReaderSupport.Cursor(page[limit - 1].SortKey, page[limit - 1].Id)
            : null;
        List<ConversationSummary> conversations = [];
        conversations.AddRange(page.Take(limit).Select(ToSummary));
        return Task.FromResult(new MessengerPage<ConversationSummary>(conversations, next));
    }

    public async Task<MessengerPage<TimelineEvent>> GetTimelineAsync(
        string conversationId,
        MessengerCursor? before,
        int limit,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(conversationId);
        MessengerReaderSupport.ValidateLimit(limit);
        // An unknown conversation id yields an empty page rather than an error.
        if (!_byId.TryGetValue(conversationId, out var entry))
        {
            return new([], null);
        }
        // The whole event list is loaded on every call, and the cursor is only a position within
        // it.
        var events = await EventsAsync(entry, cancellationToken).ConfigureAwait(false);
        var boundary = events.Count;
        // The cursor's sort field must be a plain decimal index from zero up to the event count.
        // Without a cursor the boundary is the end of the list.
        if (before is not null && (!int.TryParse(
                MessengerReaderSupport.ParseCursor(before, AppName).Sort,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out boundary) || boundary < 0 || boundary > events.Count))
        {
            throw new ArgumentException("The Slack timeline cursor is invalid.", nameof(before));
        }
        // Pages walk backward from the boundary. With 25 events, limit 10 and no cursor, events 15
        // to 24 come back in reverse order with cursor "0000000015". The next call returns events
        // 5 to 14, and the one after returns events 0 to 4 with no cursor.
        var start = Math.Max(0, boundary - limit);
        MessengerCursor? next = start > 0 ? MessengerReaderSupport.Cursor(
            start.ToString("D10", CultureInfo.InvariantCulture),
            events[start].Id) : null;
        return new MessengerPage<TimelineEvent>(events
            .Skip(start)
            .Take(boundary - start)
            .Reverse()
            .ToArray(), next);
    }

    public Task<MessengerMedia> ResolveMediaAsync(string mediaId, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaId);
        cancellationToken.ThrowIfCancellationRequested();
        // Media ids take the form slack:index:key. A wrong prefix, a different number of parts, a
        // signed, non-numeric or out-of-range index, or an unknown key all lead to the generic
        // missing answer.
        var parts = mediaId.Split(':');
        var file = parts.Length == 3
            && string.Equals(parts[0], "slack", StringComparison.Ordinal)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var storeIndex)
            && storeIndex < _stores.Count
            && _stores[storeIndex].Files.TryGetValue(parts[2], out var stored)
                ? stored
                : null;
        if (file is null)
        {
            return Task.FromResult(new MessengerMedia(
                mediaId,
                MessengerMediaState.Missing,
                "file",
                null,
                null,
                null,
                null,
                "This Slack file is not described in the local message store."));
        }
        // A known file is still reported as Missing, because the store holds only its name, type
        // and size; the note singles out files deleted before the backup.
        return Task.FromResult(new MessengerMedia(
            mediaId,
            MessengerMediaState.Missing,
            file.FileName,
            file.MimeType,
            file.ByteLength,
            null,
            null,
            file.IsDeleted
                ? "This file was deleted from Slack before the backup; only a placeholder for it remains."
                : "Slack keeps shared files on its servers. Its message store on the phone records the file's name, type and size, so the file itself is not part of this backup. Valdetec does not download remote content."));
    }

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return at once, so each store is disposed only once, and the stores are
        // disposed one after another.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        foreach (var store in _stores)
        {
            await store.DisposeAsync().ConfigureAwait(false);
        }
    }
}
