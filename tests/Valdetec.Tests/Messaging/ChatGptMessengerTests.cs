using System.Text;
using Valdetec.Core.Backups;
using Valdetec.Core.Messaging;
using Valdetec.Infrastructure.Messaging;

namespace Valdetec.Tests.Messaging;

/// <summary>ChatGPT's cached conversation files read through the registry as a session joins it.</summary>
public sealed class ChatGptMessengerTests
{
    // Two branches: the regenerated reply (n3b) is current, the first reply (n3a) is not.
    private const string Conversation = """
        {"id":"c1","title":"Trip planning","create_time":1700000000.0,"update_time":1700000300.0,"current_node":"n3b",
         "mapping":{
          "n0":{"id":"n0","message":null,"parent":null,"children":["n1"]},
          "n1":{"id":"n1","message":{"id":"m1","author":{"role":"system"},"create_time":1700000000.0,"content":{"content_type":"text","parts":[""]}},"parent":"n0","children":["n2"]},
          "n2":{"id":"n2","message":{"id":"m2","author":{"role":"user"},"create_time":1700000100.0,"content":{"content_type":"text","parts":["Where should I go in June?"]}},"parent":"n1","children":["n3a","n3b"]},
          "n3a":{"id":"n3a","message":{"id":"m3a","author":{"role":"assistant"},"create_time":1700000200.0,"content":{"content_type":"text","parts":["Try Lisbon."]}},"parent":"n2","children":[]},
          "n3b":{"id":"n3b","message":{"id":"m3b","author":{"role":"assistant"},"create_time":1700000300.0,"content":{"content_type":"text","parts":["Try Porto, see https://example.com/porto"]},"metadata":{"model_slug":"gpt-4o"}},"parent":"n2","children":[]}
         }}
        """;

    [Fact]
    public async Task TheCurrentBranchIsShownInOrder()
    {
        using var backup = new MessengerTestBackup();
        // The file sits in ChatGPT's app domain under the cached conversations path, where the
        // registry looks for it.
        backup.AddFile("AppDomain-com.openai.chat", "Library/Caches/conversations/c1.json", Encoding.UTF8.GetBytes(Conversation));
        // The test backup serves as catalog, file system and keychain reader all at once.
        await using var registry = (MessengerAdapterRegistry)MessengerDiscoveryRegistry.Create(
            backup, backup, InstalledAppCatalog.Empty, backup, backup.Scratch, null);
        var chatGpt = registry.Adapters.Single(adapter => adapter.App == MessengerAppId.ChatGpt);

        var chats = await chatGpt.ListConversationsAsync("inbox", null, 10, CancellationToken.None);
        var chat = Assert.Single(chats.Items);
        Assert.Equal("Trip planning", chat.Title);

        // Newest first: the Porto reply (1700000300) comes before the question (1700000100). The
        // Lisbon reply is off the current branch and left out, and the system message with an
        // empty part is not shown.
        var timeline = await chatGpt.GetTimelineAsync(chat.Id, null, 10, CancellationToken.None);
        Assert.Equal(["Try Porto, see https://example.com/porto", "Where should I go in June?"],
            timeline.Items.Select(item => item.Content.Text));
        // The user's message counts as the owner's.
        Assert.True(timeline.Items[1].IsFromOwner);
        // The link is taken out of the reply's text.
        Assert.Equal(["https://example.com/porto"], timeline.Items[0].Content.Links);
    }
}
