using Valdetec.Core.Activity;
using Valdetec.Core.Categories;
using Valdetec.Core.Backups;
using Valdetec.Core.Messaging;
using Valdetec.Desktop.ViewModels;
using Valdetec.Infrastructure.Messaging;
using Valdetec.Tests.Messaging;

namespace Valdetec.Tests.Desktop;

/// <summary>
/// The activity engine behind Timeline, Year, Statistics and People, reading a day with messages
/// and calls from the backup's providers.
/// </summary>
public sealed class ActivityEngineTests
{
    private static readonly DateTimeOffset Day = new(2024, 5, 6, 9, 0, 0, TimeSpan.Zero);
    private const string Anna = "+15550100";

    [Fact]
    public async Task ADayWithMessagesAndCallsIsCountedPerKindAndPerPerson()
    {
        await using var engine = new ActivityEngine(new Registry(new Messages(), new Calls()), new Messengers(),
            AddressBookNames.None, app => app.ToString(), TimeZoneInfo.Utc);

        engine.Start();
        await engine.Completion;
        var log = engine.Current;

        Assert.True(log.IsComplete);
        Assert.Equal(2, log.CountOf(ActivityKind.Message));
        Assert.Equal(2, log.CountOf(ActivityKind.Call));
        Assert.Equal([Day.AddHours(3), Day.AddHours(2), Day.AddHours(1), Day], log.Events.Select(item => log.When(item)));
        var anna = Assert.Single(log.PeopleSummaries, summary => log.People[summary.Person].Handles.Contains(Anna));
        Assert.Equal(3, anna.Total);
        Assert.Equal(ActivitySourceState.Read, log.StatusOf(ActivityKind.Call)?.State);
        Assert.Equal(ActivitySourceState.Unavailable, log.StatusOf(ActivityKind.Voicemail)?.State);
    }

    [Fact]
    public async Task WhatIsSentInAnotherAppsOneToOneChatCountsForThePartner()
    {
        using var backup = new MessengerTestBackup();
        backup.AddDatabase(ViberMessengerTests.ViberGroup, ViberMessengerTests.StorePath, ViberMessengerTests.Store);
        await using var messengers = (MessengerAdapterRegistry)MessengerDiscoveryRegistry.Create(
            backup, backup, InstalledAppCatalog.Empty, backup, backup.Scratch, null);
        await using var engine = new ActivityEngine(new Registry(), messengers, AddressBookNames.None, app => app.ToString(), TimeZoneInfo.Utc);

        engine.Start();
        await engine.Completion;
        var log = engine.Current;

        var marco = Assert.Single(log.PeopleSummaries, summary => log.People[summary.Person].Name == "Marco Rossi");
        Assert.Equal(3, marco.Total);
    }

    private sealed class Registry(params ICategoryProvider[] providers) : ICategoryRegistry
    {
        public IReadOnlyList<ICategoryProvider> Providers => providers;

        public T? Find<T>() where T : class, ICategoryProvider => providers.OfType<T>().FirstOrDefault();
    }

    private sealed class Messengers : IMessengerAdapterRegistry
    {
        public IReadOnlyList<IMessengerAdapter> Adapters => [];

        public MessengerAdapterResolution Resolve(string bundleIdentifier, string? schemaFingerprint) => throw new NotSupportedException();
    }

    private abstract class Provider(CategoryId id) : ICategoryProvider
    {
        public CategoryId Id => id;

        public Task<CategoryPresence> ProbeAsync(CancellationToken cancellationToken) => Task.FromResult(new CategoryPresence(CategoryAvailability.Available));

        public Task<CategorySummary> SummarizeAsync(CancellationToken cancellationToken) => Task.FromResult(new CategorySummary(2, "items"));
    }

    private sealed class Calls() : Provider(CategoryId.CallHistory), ICallHistoryProvider
    {
        public Task<IReadOnlyList<CallRecord>> ListAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<CallRecord>>(
        [
            new(Day.AddHours(3), Anna, CallDirection.Incoming, "Phone", 65),
            new(Day.AddHours(1), "+15550199", CallDirection.Missed, "Phone", 0),
        ]);
    }

    private sealed class Messages() : Provider(CategoryId.Messages), IMessagesProvider
    {
        public Task<IReadOnlyList<Conversation>> ListConversationsAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<Conversation>>([new(1, "Anna", "iMessage", [Anna], false, 2, Day.AddHours(2), "See you", false)]);

        public Task<MessagePage> GetMessagesAsync(long chatRowId, MessageCursor? before, int limit, CancellationToken cancellationToken) =>
            Task.FromResult(before is null
                ? new MessagePage([Message(2, Day.AddHours(2), fromMe: true, "See you"), Message(1, Day, fromMe: false, "Lunch?")], null)
                : new MessagePage([], null));

        public Task<IReadOnlyList<MessageHit>> SearchAsync(string term, int limit, CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<MessageHit>>([]);

        private static Message Message(long id, DateTimeOffset when, bool fromMe, string text) =>
            new(id, null, when.ToUnixTimeSeconds(), when, null, null, fromMe, fromMe ? null : Anna, text, TextOrigin.TextColumn,
                "iMessage", false, false, false, [], []);
    }
}
