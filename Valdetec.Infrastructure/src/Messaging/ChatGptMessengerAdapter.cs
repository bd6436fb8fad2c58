using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// ChatGPT conversations the app keeps as JSON files in its containers. A file is a conversation
/// when it holds a "mapping" of message nodes; the branch shown is the one that ends at
/// "current_node" (or, without it, the last node), walked back through each node's "parent".
/// Citations inside assistant replies are rendered by ChatGptReferences.
/// </summary>
internal sealed class ChatGptMessengerAdapter : MessengerSnapshotAdapter
{
    private const string BundleId = "com.openai.chat";
    private const string AppName = "ChatGPT";
    private const int MaximumFiles = 2000;
    /// <summary>
    /// 64 MiB is 67,108,864 bytes. Empty files and files above this size are filtered out before
    /// opening, and they are not counted as unreadable.
    /// </summary>
    private const long MaximumFileBytes = 64L * 1024 * 1024;

    private ChatGptMessengerAdapter(
        IReadOnlyList<MessengerContainer> containers, string appVersion, string fingerprint,
        IEnumerable<SnapshotConversation> conversations, string limitation)
        : base(MessengerAppId.ChatGpt, BundleId, AppName, appVersion, fingerprint, containers,
            MessengerCompleteness.PartialSynchronizedCache, limitation, conversations)
    {
    }

    internal static async Task<MessengerStoreDiscovery> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        var found = await MessengerReaderSupport.FindFilesAsync(catalog, containers, ".json",
            static entry => entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && entry.Size is > 0 and <= MaximumFileBytes,
            MaximumFiles, cancellationToken).ConfigureAwait(false);
        var conversations = new List<SnapshotConversation>();
        var unreadable = 0;
        foreach (var entry in found.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await using var stream = await files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
                using var document = await JsonDocument.ParseAsync(stream, new JsonDocumentOptions { MaxDepth = 256 }, cancellationToken)
                    .ConfigureAwait(false);
                // Valid JSON without a mapping object returns null and is counted neither as a
                // conversation nor as unreadable.
                if (Read(document.RootElement, entry) is { } conversation) conversations.Add(conversation);
            }
            catch (Exception exception) when (exception is JsonException or IOException or InvalidDataException)
            {
                // Only parse and read failures are counted. Cancellation and any other exception
                // end discovery.
                unreadable++;
            }
        }
        // Unreadable files do not change this outcome, and with no conversation their count is not
        // reported.
        if (conversations.Count == 0)
        {
            return MessengerStoreDiscovery.StoreNotBackedUp(
                "ChatGPT's app container is present, but no conversation file is included in this backup. " +
                "ChatGPT keeps chat history on its servers, so this does not mean the account has no chats. " +
                "All included files remain available in File System.");
        }
        // This hashes a fixed string, so every backup gets the same fingerprint. It identifies the
        // file format, not the file content.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("chatgpt-conversation-json:mapping")));
        var limitation =
            "ChatGPT conversations are read from the app's cached conversation files (" +
            conversations.Count.ToString(CultureInfo.InvariantCulture) + " conversations). ChatGPT keeps history on its servers; " +
            "only conversations cached on the phone are in this backup." +
            (unreadable > 0 ? " " + unreadable.ToString(CultureInfo.InvariantCulture) + " JSON files could not be read." : string.Empty) +
            (found.Truncated ? $" Only the first {MaximumFiles.ToString(CultureInfo.InvariantCulture)} JSON files were read." : string.Empty);
        return MessengerStoreDiscovery.Ready(new ChatGptMessengerAdapter(containers, appVersion, fingerprint, conversations, limitation));
    }

    private static SnapshotConversation? Read(JsonElement root, BackupEntry entry)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("mapping", out var mapping) || mapping.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        var id = "chatgpt:" + (MessengerReaderSupport.JsonString(root, "conversation_id") ??
            MessengerReaderSupport.JsonString(root, "id") ?? entry.RelativePath);
        var nodes = mapping.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
        var current = MessengerReaderSupport.JsonString(root, "current_node");
        // A missing or unknown current_node falls back to the last dictionary key. An empty
        // mapping leaves current null, so the conversation is returned with no events.
        if (current is null || !nodes.ContainsKey(current)) current = nodes.Keys.LastOrDefault();
        var path = new List<JsonElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The walk stops at a node with no parent, at a parent id that is not in mapping, or at an
        // id already visited. A cycle or broken chain therefore yields only the part reached.
        // Example: current c with c→b→a gives c, b, a, which the reverse below turns into a, b, c.
        while (current is not null && seen.Add(current) && nodes.TryGetValue(current, out var node))
        {
            path.Add(node);
            current = MessengerReaderSupport.JsonString(node, "parent");
        }
        path.Reverse();

        var events = new List<TimelineEvent>();
        foreach (var node in path)
        {
            if (ToEvent(id, node) is { } item) events.Add(item);
        }
        var title = MessengerReaderSupport.JsonString(root, "title")?.Trim();
        if (string.IsNullOrEmpty(title)) title = MessengerReaderSupport.GenericConversationTitle;
        var created = Time(root, "create_time");
        // The last timestamped event in branch order wins, then update_time, then create_time.
        var latest = events.LastOrDefault(item => item.Timestamp is not null)?.Timestamp ?? Time(root, "update_time") ?? created;
        var preview = events.LastOrDefault(item => !string.IsNullOrWhiteSpace(item.Content.Text))?.Content.Text;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["sourcePath"] = entry.RelativePath,
            ["messageCount"] = events.Count.ToString(CultureInfo.InvariantCulture)
        };
        if (created is { } start) fields["createdAt"] = start.ToString("O", CultureInfo.InvariantCulture);
        var summary = new ConversationSummary(id, "inbox", title, [AppName], null, latest,
            preview is null ? null : MessengerReaderSupport.Truncate(preview.Trim(), 240), 0, false, false, false, null,
            MessengerCompleteness.PartialSynchronizedCache, fields, MessengerConversationKind.Direct);
        return new SnapshotConversation(summary, events);
    }

    private static TimelineEvent? ToEvent(string conversationId, JsonElement node)
    {
        if (!node.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) return null;
        var role = message.TryGetProperty("author", out var author) ? MessengerReaderSupport.JsonString(author, "role") : null;
        // Nodes without a role, and system or tool messages, produce no event.
        if (role is null or "system" or "tool") return null;
        var text = Text(message);
        var metadata = message.TryGetProperty("metadata", out var found) ? found : default;
        var links = new List<string>();
        if (role == "assistant" && text.Length > 0) text = ChatGptReferences.Render(text, metadata, links);
        if (text.Length == 0) return null;
        links.AddRange(MessengerReaderSupport.ExtractLinks(text));
        // The random fallback gives a different event id on every read, so such ids are not stable
        // between runs.
        var id = MessengerReaderSupport.JsonString(message, "id") ?? MessengerReaderSupport.JsonString(node, "id") ?? Guid.NewGuid().ToString("N");
        // Only the user role counts as the owner and shows as "You". Every other kept role shows
        // as ChatGPT.
        var owner = role == "user";
        var fields = new Dictionary<string, string>(StringComparer.Ordinal) { ["role"] = role };
        if (metadata.ValueKind == JsonValueKind.Object && MessengerReaderSupport.JsonString(metadata, "model_slug") is { } model)
            fields["model"] = model;
        return new TimelineEvent("chatgpt:" + id, conversationId, TimelineEventKind.Message, Time(message, "create_time"),
            role, owner ? "You" : AppName, owner,
            Content(text, [.. links.Distinct(StringComparer.Ordinal)], Array.Empty<MessageAttachmentContent>(), fields),
            null, false, false, null, fields);
    }

    /// <summary>The message's text parts joined by blank lines; other parts are left out.</summary>
    private static string Text(JsonElement message)
    {
        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Object) return string.Empty;
        // When parts is an array it is used even if it holds no strings, which gives "" without
        // looking at "text". Non-string parts such as objects are skipped.
        if (content.TryGetProperty("parts", out var parts) && parts.ValueKind == JsonValueKind.Array)
        {
            return string.Join("\n\n", parts.EnumerateArray()
                .Where(part => part.ValueKind == JsonValueKind.String)
                .Select(part => part.GetString()!)
                .Where(part => part.Length > 0)).Trim();
        }
        return MessengerReaderSupport.JsonString(content, "text")?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Only JSON numbers are read; a timestamp stored as a string gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var seconds)
            ? MessengerReaderSupport.FromFlexibleEpoch(seconds)
            : null;
}
