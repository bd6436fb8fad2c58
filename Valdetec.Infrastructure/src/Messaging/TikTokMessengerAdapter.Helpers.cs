/*
 * Static helpers for the TikTok messenger adapter: predicates that pick chat and contacts
 * databases out of a backup, ordering and cursor filters for paging conversations, and small
 * factories that turn message rows into timeline events. The comparer and the cursor filter use
 * the same ordinal descending order by SortKey then Id, so a page resumes just after its last
 * entry.
 */
using System.Globalization;
using System.Text.Json;
using Valdetec.Core.Catalog;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Sqlite;
namespace Valdetec.Infrastructure.Messaging;

internal sealed partial class TikTokMessengerAdapter : IMessengerAdapter, IAsyncDisposable
{
    private sealed record MessageRow(long RowId, double SortSeconds, string Sender, string Content, object ServerCreated, byte[]? ContentPb = null, long? Type = null, bool Deleted = false);

    private sealed record TikTokMedia(string FileName, string MimeType);

    private static string GetSchemaHash(TikTokStore store) => store.Database.Schema.Sha256;

    private static bool IsChatPathEntry(BackupEntry entry) => ChatPath().IsMatch(entry.RelativePath);

    private static bool IsMessageTable(string name) => name.Equals(MessageTable, StringComparison.OrdinalIgnoreCase);

    private static bool IsContactsPathEntry(BackupEntry entry) => ContactsPath().IsMatch(entry.RelativePath);

    /// <summary>
    /// The exact path Documents/AwemeIM.db, in any case, ranks 0 and every other path ranks 1, so
    /// an ascending sort puts it first.
    /// </summary>
    private static int GetDatabaseRank(BackupEntry entry) => entry.RelativePath.Equals("Documents/AwemeIM.db", StringComparison.OrdinalIgnoreCase) ? 0 : 1;

    private static bool IsContactsFileName(string name) => name.StartsWith("AwemeContacts", StringComparison.OrdinalIgnoreCase);

    private static int CompareConversations(ConversationEntry left, ConversationEntry right)
    {
        // The arguments are swapped, so the order is descending; equal keys fall back to Id, also
        // descending.
        var order = string.CompareOrdinal(right.SortKey, left.SortKey);
        return order == 0 ? string.CompareOrdinal(right.Id, left.Id) : order;
    }

    private static string GetPropertyName(JsonProperty property) => property.Name;

    private static bool IsNotBlank(string value) => !string.IsNullOrWhiteSpace(value);

    private static Func<ConversationEntry, bool> IsAfterCursor((string SortKey, string Id)? cursor) =>
        item => !cursor.HasValue
                || string.CompareOrdinal(item.SortKey, cursor.Value.SortKey) < 0
                || string.Equals(item.SortKey, cursor.Value.SortKey, StringComparison.Ordinal) && string.CompareOrdinal(item.Id, cursor.Value.Id) < 0;

    private Func<MessageRow, TimelineEvent> ToTimelineEvent(ConversationEntry conversation, TikTokStore store) =>
        row => ToTimeline(conversation, store, row);

    private static Func<string, bool> IsMissingColumn(IReadOnlyDictionary<string, string> columns) => name => !columns.ContainsKey(name);

    private static Func<string, bool> IsNotOwnerSender(TikTokStore store) =>
        sender => !string.Equals(sender, store.OwnerUid, StringComparison.Ordinal);
}
