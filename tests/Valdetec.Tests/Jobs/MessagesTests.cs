using Microsoft.Data.Sqlite;
using Valdetec.Core.Categories;
using Valdetec.Desktop.Demo;
using Valdetec.Desktop.Services;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Jobs;

/// <summary>Messages read, search, recently deleted and exports, in the demo's 30-day window.</summary>
[Collection("DemoExport")]
public sealed class MessagesTests
{
    /// <summary>
    /// Message dates count from 1 January 2001 UTC.
    /// </summary>
    private static readonly DateTimeOffset AppleEpoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Nanoseconds since that epoch, as whole milliseconds × 1,000,000. One second after the epoch
    /// gives 1,000,000,000.
    /// </summary>
    private static long Apple(TimeSpan ago) => (long)(DateTimeOffset.UtcNow - ago - AppleEpoch).TotalMilliseconds * 1_000_000;

    /// <summary>
    /// Chat 1 (Anna): two messages 31 and 40 days old, twelve recent ones from 29 days ago on, and a
    /// recently deleted one. Chat 2 (Ben): one message 60 days old.
    /// </summary>
    internal static byte[] SmsDatabase()
    {
        // Built in a unique temp file, read back as bytes and deleted, so any test backup can
        // carry it.
        var path = Path.Combine(Path.GetTempPath(), "sms-" + Guid.NewGuid().ToString("N") + ".db");
        // Pooling is off so the file is closed before it is read and deleted.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString()))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = """
                CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT NOT NULL, service TEXT NOT NULL);
                CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, guid TEXT, style INTEGER, chat_identifier TEXT, service_name TEXT, display_name TEXT);
                CREATE TABLE message (ROWID INTEGER PRIMARY KEY, guid TEXT, text TEXT, handle_id INTEGER, service TEXT, date INTEGER,
                    is_from_me INTEGER DEFAULT 0, item_type INTEGER DEFAULT 0, associated_message_type INTEGER DEFAULT 0);
                CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER);
                CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER, message_date INTEGER);
                CREATE TABLE chat_recoverable_message_join (chat_id INTEGER, message_id INTEGER, delete_date INTEGER);
                INSERT INTO handle VALUES (1, '+14155550101', 'iMessage'), (2, '+14155550102', 'SMS');
                INSERT INTO chat VALUES (1, 'iMessage;-;+14155550101', 45, '+14155550101', 'iMessage', ''),
                    (2, 'SMS;-;+14155550102', 45, '+14155550102', 'SMS', '');
                INSERT INTO chat_handle_join VALUES (1, 1), (2, 2);
                """;
            command.ExecuteNonQuery();
            // With joined false the message goes only to chat_recoverable_message_join, with its
            // date stored as delete_date.
            void Message(long id, long chat, long handle, string text, TimeSpan ago, bool joined = true)
            {
                using var insert = connection.CreateCommand();
                insert.CommandText = "INSERT INTO message (ROWID, guid, text, handle_id, service, date) VALUES ($id, $guid, $text, $handle, 'iMessage', $date);" +
                    (joined ? "INSERT INTO chat_message_join VALUES ($chat, $id, $date);" : "INSERT INTO chat_recoverable_message_join VALUES ($chat, $id, $date);");
                insert.Parameters.AddWithValue("$id", id);
                insert.Parameters.AddWithValue("$guid", "G" + id);
                insert.Parameters.AddWithValue("$text", text);
                insert.Parameters.AddWithValue("$handle", handle);
                insert.Parameters.AddWithValue("$chat", chat);
                insert.Parameters.AddWithValue("$date", Apple(ago));
                insert.ExecuteNonQuery();
            }
            Message(1, 1, 1, "old hike plans", TimeSpan.FromDays(40));
            // 31 days old, one day beyond the 30-day window.
            Message(2, 1, 1, "just outside the window", TimeSpan.FromDays(31));
            for (var i = 0; i < 12; i++)
            {
                // Ages run 29, 27, … 7 days. "recent 0" is the oldest and "recent 11" the newest.
                Message(3 + i, 1, 1, $"recent {i} trailhead", TimeSpan.FromDays(29) - TimeSpan.FromDays(2 * i));
            }
            Message(20, 2, 2, "long ago", TimeSpan.FromDays(60));
            // Only in the recoverable join, so it appears nowhere but recently deleted.
            Message(21, 1, 1, "deleted secret", TimeSpan.FromDays(3), joined: false);
        }

        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    private static async Task<(OpenedJobBackup Backup, MessagesPageViewModel Page)> OpenAsync()
    {
        var backup = await new OpenedJobBackup(("HomeDomain", "Library/SMS/sms.db", SmsDatabase())).OpenAsync();
        backup.Session.SelectedNav = backup.Session.Nav.Single(item => item.Title == "Messages");
        await backup.Session.Activation;
        return (backup, backup.Session.RealizedPages.OfType<MessagesPageViewModel>().Single());
    }

    private static IMessagesProvider Provider(OpenedJobBackup backup) =>
        backup.Session.Session.Categories.Find<IMessagesProvider>()!;

    [Fact]
    public Task Reading_shows_the_last_30_days_and_stops_at_the_demo_notice() => UiThread.Run(async () =>
    {
        var (backup, page) = await OpenAsync();
        await using var _ = backup;

        // Ben's only message is 60 days old, so the preview shows the note instead of its text.
        Assert.Equal("Older than 30 days", page.Conversations.Single(row => row.ChatRowId == 2).Preview);
        var messages = await Provider(backup).GetMessagesAsync(1, null, 100, CancellationToken.None);

        var texts = messages.Messages.Select(message => message.Text).ToList();
        Assert.Contains("recent 0 trailhead", texts);
        Assert.DoesNotContain("just outside the window", texts);
        // No older page is offered: reading stops at the window's edge.
        Assert.Null(messages.OlderMessages);
    });

    [Fact]
    public Task Search_finds_recent_matches_only_and_a_term_that_matches_nothing_finds_none() => UiThread.Run(async () =>
    {
        var (backup, _) = await OpenAsync();
        await using var __ = backup;
        var provider = Provider(backup);

        Assert.Empty(await provider.SearchAsync("zebra crossing", 50, CancellationToken.None));
        var hits = await provider.SearchAsync("hike", 50, CancellationToken.None);
        // "hike" occurs only in the 40-day-old message, outside the window.
        Assert.Empty(hits);
        // All twelve recent messages contain "trailhead", and the limit of 50 is above that.
        Assert.Equal(12, (await provider.SearchAsync("trailhead", 50, CancellationToken.None)).Count);
    });

    [Fact]
    public Task Searching_the_whole_backup_for_a_word_only_in_older_messages_notes_them() => UiThread.Run(async () =>
    {
        var (backup, _) = await OpenAsync();
        await using var __ = backup;

        await backup.Session.ShowSearchAsync("hike");
        var search = Assert.IsType<BackupSearchPageViewModel>(backup.Session.SearchPage);
        await search.SearchCommand.ExecuteAsync(null);

        // The older match is counted in the status, not listed.
        Assert.Equal("0 matches found · +1 older search result.", search.StatusText);
    });

    [Fact]
    public Task Recently_deleted_is_listed_with_its_details_limited() => UiThread.Run(async () =>
    {
        var (backup, _) = await OpenAsync();
        await using var __ = backup;

        var deleted = Assert.Single(await Provider(backup).ListRecentlyDeletedAsync(50, CancellationToken.None));
        // The deleted message is listed, but its text is not shown as written.
        Assert.NotEqual("deleted secret", deleted.Message.Text);
    });

    [Fact]
    public Task A_conversation_export_is_cut_to_the_last_ten_recent_messages_and_marked() => UiThread.Run(async () =>
    {
        var (backup, page) = await OpenAsync();
        await using var __ = backup;
        var conversation = page.Conversations.Single(row => row.ChatRowId == 1).Conversation;
        var path = Path.Combine(backup.Root, "anna.txt");

        long written;
        // Allow is scoped to this write. Tests in the "DemoExport" collection do not run in
        // parallel, so no other test sees it.
        using (DemoExport.Allow())
        {
            written = await SaveAs.WriteAsync(path, fresh => TranscriptExporter.WriteAsync(Provider(backup), conversation, fresh, CancellationToken.None));
        }

        var text = File.ReadAllText(path);
        // Ten of the twelve recent messages are written, "recent 2" to "recent 11". "recent 0" and
        // "recent 1" are cut.
        Assert.Equal(10, written);
        Assert.DoesNotContain("recent 1 trailhead", text);
        Assert.Contains("recent 11 trailhead", text);
        Assert.Contains("saves up to 10 items", text);
    });
}
