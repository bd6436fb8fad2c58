using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Valdetec.Core.Catalog;
using Valdetec.Core.Files;
using Valdetec.Core.Messaging;

namespace Valdetec.Infrastructure.Messaging;

/// <summary>
/// Messenger's fallback when no message store can be read: the notification copies the app's
/// extensions archived in its containers. Each archived UNNotificationContent becomes one
/// message, grouped into conversations by thread identifier. Only what the notification showed
/// is known, so the result is marked as notification copies.
/// </summary>
internal sealed class FacebookMessengerNotificationAdapter : MessengerSnapshotAdapter
{
    private const string BundleId = "com.facebook.Messenger";
    private const string AppName = "Messenger";
    private const int MaximumFiles = 5000;

    private FacebookMessengerNotificationAdapter(
        IReadOnlyList<MessengerContainer> containers, string appVersion, string fingerprint,
        IEnumerable<SnapshotConversation> conversations, string limitation)
        : base(MessengerAppId.FacebookMessenger, BundleId, AppName, appVersion, fingerprint, containers,
            MessengerCompleteness.NotificationCopiesOnly, limitation, conversations)
    {
    }

    /// <summary>Null when the containers hold no archived notification.</summary>
    internal static async Task<MessengerStoreDiscovery?> DiscoverAsync(
        IReadOnlyList<MessengerContainer> containers,
        string appVersion,
        IBackupCatalog catalog,
        IBackupFileSystem files,
        string storeNote,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(containers);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(files);
        var found = await MessengerReaderSupport.FindFilesAsync(catalog, containers, "/",
            static entry => entry.Size is > 8 and <= MessengerNotificationRecord.MaximumBytes,
            MaximumFiles, cancellationToken).ConfigureAwait(false);
        var records = new List<(BackupEntry Entry, MessengerNotificationRecord Record)>();
        foreach (var entry in found.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            byte[] bytes;
            try
            {
                await using var stream = await files.OpenReadAsync(entry, cancellationToken).ConfigureAwait(false);
                using var buffer = new MemoryStream();
                await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
                bytes = buffer.ToArray();
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                continue;
            }
            if (MessengerNotificationRecord.Parse(bytes) is { } record &&
                (record.Body is not null || record.Title is not null || record.Attachments.Count > 0))
            {
                records.Add((entry, record));
            }
        }
        // Reaching here with no records means the containers held nothing usable, and the caller
        // gets null.
        if (records.Count == 0) return null;

        var conversations = records
            .GroupBy(item => item.Record.ThreadIdentifier ?? item.Record.Title ?? string.Empty, StringComparer.Ordinal)
            .Select(group => ToConversation(group.Key, group.ToArray()))
            .ToArray();
        // The hash covers only this fixed label, so every discovery from this adapter gets the
        // same fingerprint whatever the backup holds.
        var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("messenger-notification-copies:UNNotificationContent")));
        var limitation =
            (string.IsNullOrWhiteSpace(storeNote) ? string.Empty : storeNote.Trim() + " ") +
            "Messenger conversations are shown from " + records.Count.ToString(CultureInfo.InvariantCulture) +
            " notification copies kept by the app; only what each notification showed is known, and messages that " +
            "raised no notification are not in this backup.";
        return MessengerStoreDiscovery.Ready(
            new FacebookMessengerNotificationAdapter(containers, appVersion, fingerprint, conversations, limitation));
    }

    private static SnapshotConversation ToConversation(string thread, IReadOnlyList<(BackupEntry Entry, MessengerNotificationRecord Record)> items)
    {
        var id = "messenger-notification:" + (thread.Length == 0 ? "unthreaded" : thread);
        // Undated notifications sort first. Ties are broken by path so the order is the same on
        // every run, and the event and attachment ids depend on this index.
        var ordered = items.OrderBy(item => item.Record.Date ?? DateTimeOffset.MinValue).ThenBy(item => item.Entry.RelativePath, StringComparer.Ordinal).ToArray();
        var events = new List<TimelineEvent>(ordered.Length);
        for (var index = 0; index < ordered.Length; index++)
        {
            var (entry, record) = ordered[index];
            var fields = new Dictionary<string, string>(StringComparer.Ordinal) { ["sourcePath"] = entry.RelativePath };
            if (record.Subtitle is { } subtitle) fields["subtitle"] = subtitle;
            if (record.CategoryIdentifier is { } category) fields["category"] = category;
            var attachments = record.Attachments.Select((attachment, position) =>
            {
                var name = MessengerReaderSupport.SafeFileName(attachment.Url, "attachment-" + position.ToString(CultureInfo.InvariantCulture));
                return new MessageAttachmentContent(
                    id + ":" + index.ToString(CultureInfo.InvariantCulture) + ":" + position.ToString(CultureInfo.InvariantCulture),
                    name, MessengerReaderSupport.MimeFromName(name), null, null, MessageAttachmentContent.RemoteOnlyFields);
            }).ToArray();
            var sender = record.Title;
            events.Add(new TimelineEvent(
                id + ":" + index.ToString(CultureInfo.InvariantCulture), id,
                record.Body is null && attachments.Length > 0 ? TimelineEventKind.Attachment : TimelineEventKind.Message,
                record.Date, sender, sender, false,
                Content(record.Body, MessengerReaderSupport.ExtractLinks(record.Body), attachments, fields),
                null, false, false, null, fields));
        }
        // Because undated events sort first, the last dated event holds the latest date.
        var latest = events.LastOrDefault(item => item.Timestamp is not null)?.Timestamp;
        var participants = events.Select(item => item.SenderDisplayName).OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        var title = ordered.Select(item => item.Record.Title).LastOrDefault(value => value is not null) ?? AppName;
        var summary = new ConversationSummary(id, "inbox", title, participants, null, latest,
            events.LastOrDefault()?.Content.Text is { } preview ? MessengerReaderSupport.Truncate(preview, 240) : null,
            0, false, false, false, null, MessengerCompleteness.NotificationCopiesOnly,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["notificationCount"] = events.Count.ToString(CultureInfo.InvariantCulture) },
            participants.Length > 1 ? MessengerConversationKind.Group : MessengerConversationKind.Direct);
        return new SnapshotConversation(summary, events);
    }
}
