using Valdetec.Core.Backups;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Messaging;

namespace Valdetec.Tests.Messaging;

/// <summary>
/// Viber's Contacts.data read the way a session reads it: the registry built over the backup's
/// catalog, the discovery adapter that finds Viber's containers and store, and Viber's reader.
/// </summary>
public sealed class ViberMessengerTests
{
    /// <summary>
    /// The shared container domain and the store path inside it that the discovery looks for.
    /// </summary>
    internal const string ViberGroup = "AppDomainGroup-group.viber.share.container";
    internal const string StorePath = "com.viber/database/Contacts.data";

    // Core Data dates: seconds since 2001-01-01.
    internal const string Store = """
        CREATE TABLE ZCONVERSATION (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZFAVORITE INTEGER,
          ZINTERLOCUTOR INTEGER, ZDATE TIMESTAMP, ZNAME VARCHAR, ZGROUPID VARCHAR);
        CREATE TABLE ZMEMBER (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZDISPLAYFULLNAME VARCHAR,
          ZDISPLAYSHORTNAME VARCHAR, ZNAME VARCHAR, ZMEMBERID VARCHAR);
        CREATE TABLE ZPHONENUMBER (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZMEMBER INTEGER, ZPHONE VARCHAR,
          ZCANONIZEDPHONENUM VARCHAR);
        CREATE TABLE ZVIBERMESSAGE (Z_PK INTEGER PRIMARY KEY, Z_ENT INTEGER, Z_OPT INTEGER, ZBEINGDELETED INTEGER,
          ZLIKESCOUNT INTEGER, ZTIMEBOMBDURATION INTEGER, ZCONVERSATION INTEGER, ZPHONENUMINDEX INTEGER, ZDATE TIMESTAMP,
          ZSTATE VARCHAR, ZTEXT VARCHAR, ZSYSTEMTYPE VARCHAR, ZMETADATA VARCHAR);
        INSERT INTO ZMEMBER VALUES (1, 2, 1, 'Marco Rossi', 'Marco', 'Marco Rossi', 'member1');
        INSERT INTO ZMEMBER VALUES (2, 2, 1, 'Lena Vogel', 'Lena', 'Lena Vogel', 'member2');
        INSERT INTO ZPHONENUMBER VALUES (1, 3, 1, 1, '+393471234567', '393471234567');
        INSERT INTO ZPHONENUMBER VALUES (2, 3, 1, 2, '+4915112345678', '4915112345678');
        INSERT INTO ZCONVERSATION VALUES (1, 1, 1, 1, 1, 700000000, NULL, NULL);
        INSERT INTO ZCONVERSATION VALUES (2, 1, 1, 0, 2, 700000000, NULL, NULL);
        INSERT INTO ZVIBERMESSAGE VALUES (1, 4, 1, 0, 0, 0, 1, 1, 700000100, 'received', 'Ciao! Are you coming to Milan in June?', NULL, NULL);
        INSERT INTO ZVIBERMESSAGE VALUES (2, 4, 1, 0, 0, 0, 1, NULL, 700000200, 'delivered', 'Yes, first week.', NULL, NULL);
        INSERT INTO ZVIBERMESSAGE VALUES (3, 4, 1, 0, 0, 0, 1, 1, 700000300, 'received', 'I booked the restaurant for Friday', NULL, NULL);
        INSERT INTO ZVIBERMESSAGE VALUES (4, 4, 1, 0, 0, 0, 2, 2, 700000050, 'received', 'Danke für die Fotos!', NULL, NULL);
        """;

    /// <summary>
    /// The registry goes back to the caller, who disposes it.
    /// </summary>
    private static async Task<(MessengerAdapterRegistry Registry, IMessengerAdapter Viber)> OpenAsync(MessengerTestBackup backup)
    {
        var registry = (MessengerAdapterRegistry)MessengerDiscoveryRegistry.Create(
            backup, backup, InstalledAppCatalog.Empty, backup, backup.Scratch, null);
        return (registry, registry.Adapters.Single(adapter => adapter.App == MessengerAppId.Viber));
    }

    [Fact]
    public async Task ConversationsAndTimelineComeFromTheStoreNewestFirst()
    {
        using var backup = new MessengerTestBackup();
        // Member 1 is Marco and member 2 is Lena; conversations 1 and 2 point at them through
        // ZINTERLOCUTOR. Message 2, with no phone number index and state 'delivered', is the one
        // read as the owner's.
        backup.AddDatabase(ViberGroup, StorePath, Store);
        var (registry, viber) = await OpenAsync(backup);
        await using var _ = registry;

        var probe = await viber.ProbeAsync(CancellationToken.None);
        Assert.Equal(MessengerSchemaState.Recognized, probe.SchemaState);
        Assert.Contains(probe.Containers, container => container.Domain == ViberGroup);

        var chats = await viber.ListConversationsAsync("inbox", null, 10, CancellationToken.None);
        // Marco's chat comes first because its newest message (700000300) is later than Lena's
        // only one (700000050).
        Assert.Equal(["Marco Rossi", "Lena Vogel"], chats.Items.Select(chat => chat.Title));

        // A limit of 2 returns Marco's two newest messages, 700000300 then 700000200; one is left,
        // so Next is set.
        var first = await viber.GetTimelineAsync(chats.Items[0].Id, null, 2, CancellationToken.None);
        Assert.Equal(["I booked the restaurant for Friday", "Yes, first week."], first.Items.Select(item => item.Content.Text));
        Assert.True(first.Items[1].IsFromOwner);
        Assert.Equal("Marco Rossi", first.Items[0].SenderDisplayName);
        Assert.NotNull(first.Next);

        // The cursor continues strictly after the last event returned.
        var rest = await viber.GetTimelineAsync(chats.Items[0].Id, first.Next, 2, CancellationToken.None);
        Assert.Equal(["Ciao! Are you coming to Milan in June?"], rest.Items.Select(item => item.Content.Text));
        // Next is null once the last event has been returned.
        Assert.Null(rest.Next);
    }

    [Fact]
    public async Task SearchFindsAMessageWithItsAppAndConversation()
    {
        using var backup = new MessengerTestBackup();
        backup.AddDatabase(ViberGroup, StorePath, Store);
        var (registry, viber) = await OpenAsync(backup);
        await using var _ = registry;
        await using var search = new MessengerSearchService(Path.Combine(backup.Scratch, "search.db"), registry);
        search.Start();

        // waitForCompletion makes the search wait until the index is built; without it the query
        // could find nothing yet.
        var hits = await search.SearchAsync(new MessengerSearchQuery("restaurant"), waitForCompletion: true, CancellationToken.None);

        var hit = Assert.Single(hits);
        Assert.Equal(MessengerAppId.Viber, hit.App);
        var chats = await viber.ListConversationsAsync("inbox", null, 10, CancellationToken.None);
        // Only message 3 mentions the restaurant, and it belongs to Marco's conversation, the
        // first listed.
        Assert.Equal(chats.Items[0].Id, hit.ConversationId);
    }

    [Fact]
    public async Task AStoreMissingARequiredColumnIsReportedAndNotRead()
    {
        using var backup = new MessengerTestBackup();
        // The store lacks ZTEXT and most other columns the reader needs.
        backup.AddDatabase(ViberGroup, StorePath,
            "CREATE TABLE ZCONVERSATION (Z_PK INTEGER PRIMARY KEY, ZNAME VARCHAR);" +
            "CREATE TABLE ZVIBERMESSAGE (Z_PK INTEGER PRIMARY KEY, ZCONVERSATION INTEGER, ZDATE TIMESTAMP, ZSTATE VARCHAR);");
        var (registry, viber) = await OpenAsync(backup);
        await using var _ = registry;

        var probe = await viber.ProbeAsync(CancellationToken.None);

        Assert.Equal(MessengerSchemaState.NewAppSchema, probe.SchemaState);
        // The limitation names a missing column as table.column.
        Assert.Contains("ZVIBERMESSAGE.ZTEXT", probe.Limitation);
        // Listing throws rather than returning what the partial store holds.
        await Assert.ThrowsAsync<MessengerContentUnavailableException>(
            () => viber.ListConversationsAsync("inbox", null, 10, CancellationToken.None));
    }

    [Fact]
    public async Task MessagesStillInTheWriteAheadLogAreRead()
    {
        using var backup = new MessengerTestBackup();
        // Row 5 lives only in the -wal file; its date, 700000400, is later than every other
        // message.
        backup.AddDatabase(ViberGroup, StorePath, Store,
            "INSERT INTO ZVIBERMESSAGE VALUES (5, 4, 1, 0, 0, 0, 2, NULL, 700000400, 'delivered', 'Gern geschehen', NULL, NULL);");
        var (registry, viber) = await OpenAsync(backup);
        await using var _ = registry;

        var chats = await viber.ListConversationsAsync("inbox", null, 10, CancellationToken.None);
        var lena = chats.Items.Single(chat => chat.Title == "Lena Vogel");
        var timeline = await viber.GetTimelineAsync(lena.Id, null, 10, CancellationToken.None);

        Assert.Equal("Gern geschehen", timeline.Items[0].Content.Text);
        // The row found only in the WAL makes Lena's chat the newest, ahead of Marco's.
        Assert.Equal(lena.Id, chats.Items[0].Id);
    }

    [Fact]
    public async Task AnAppWithoutItsStoreInTheBackupSaysSo()
    {
        using var backup = new MessengerTestBackup();
        // The container is there but Contacts.data is not, so the containers are found while the
        // state is DatabaseAbsent.
        backup.AddDatabase(ViberGroup, "com.viber/database/Other.sqlite", "CREATE TABLE t (x);");
        var (registry, viber) = await OpenAsync(backup);
        await using var _ = registry;

        var probe = await viber.ProbeAsync(CancellationToken.None);

        Assert.Equal(MessengerSchemaState.DatabaseAbsent, probe.SchemaState);
        Assert.NotEmpty(probe.Containers);
        Assert.Contains("Contacts.data", probe.Limitation);
    }
}
