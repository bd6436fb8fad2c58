using Valdetec.Core.Activity;
using Valdetec.Core.Search;

namespace Valdetec.Tests.Core;

/// <summary>The activity timeline as the timeline and statistics pages read it: newest first, filtered and counted.</summary>
public sealed class ActivityLogTests
{
    private static readonly DateTimeOffset Day = new(2024, 5, 6, 0, 0, 0, TimeSpan.Zero);

    private static ActivityEvent Event(int hour, ActivityKind kind, int person, int conversation, int text,
        ActivityDirection direction, ActivityTraits traits = ActivityTraits.None) =>
        new(Day.AddHours(hour).UtcTicks, hour, 0, person, conversation, text, kind, direction, traits, 0);

    private static ActivityLog Log()
    {
        var texts = new ActivityTexts();
        var lunch = texts.Add("Lunch at noon?");
        var photos = texts.Add("Photos from the trip");
        ActivityEvent[] events =
        [
            Event(30, ActivityKind.Message, 0, 0, lunch, ActivityDirection.Outgoing, ActivityTraits.IMessage),
            Event(25, ActivityKind.Call, 0, -1, -1, ActivityDirection.Incoming, ActivityTraits.Answered),
            Event(20, ActivityKind.Message, 1, 1, photos, ActivityDirection.Incoming, ActivityTraits.IMessage | ActivityTraits.Group),
            Event(15, ActivityKind.Photo, -1, -1, -1, ActivityDirection.None, ActivityTraits.Video | ActivityTraits.Favorite),
            Event(10, ActivityKind.Message, 0, 0, -1, ActivityDirection.Incoming, ActivityTraits.Sms),
        ];
        return new ActivityLog(events,
            [new ActivityPerson("anna", "Anna", ["+15550100"], 1), new ActivityPerson("ben", "Ben", ["ben@example.com"], 2)],
            [new ActivityConversation(null, "1", null, false, 0), new ActivityConversation(null, "2", "Trip", true, -1)],
            [new ActivitySourceBlock { Source = new ActivitySource(ActivityKind.Message), Texts = texts }],
            [], TimeZoneInfo.Utc, app => app.ToString(), isComplete: true);
    }

    [Fact]
    public void AQueryKeepsTheEventsInItsRangeKindsPersonAndWordsInLogOrder()
    {
        var log = Log();

        var messages = log.Query(new ActivityFilter { Kinds = ActivityKindSet.Message, From = Day.AddHours(10), To = Day.AddHours(30) }, CancellationToken.None);
        var withAnna = log.Query(new ActivityFilter { Person = 0 }, CancellationToken.None);
        var trip = log.Query(new ActivityFilter { Words = new SearchWords("trip") }, CancellationToken.None);

        Assert.Equal([2, 4], messages.Indices);
        Assert.Equal(2, messages.CountOf(ActivityKind.Message));
        Assert.Equal([0, 1, 4], withAnna.Indices);
        Assert.Equal(1, withAnna.CountOf(ActivityKind.Call));
        Assert.Equal([2], trip.Indices);
    }

    [Fact]
    public void StatisticsCountMessagesCallsAndPhotosAndDaysCountEachKind()
    {
        var log = Log();

        var statistics = ActivityStatistics.From(log);
        var days = log.CountDays(ActivityFilter.Everything, CancellationToken.None);

        Assert.Equal((1L, 2L, 2L, 1L), (statistics.Messages.Sent, statistics.Messages.Received, statistics.Messages.IMessage, statistics.Messages.Sms));
        Assert.Equal((1, 1), (statistics.Messages.OneToOneConversations, statistics.Messages.GroupConversations));
        Assert.Equal(new ActivityRanked("Anna", 2), statistics.Messages.TopConversations[0]);
        Assert.Equal((1L, 1L, 1L), (statistics.Calls.Total, statistics.Calls.Incoming, statistics.Calls.Answered));
        Assert.Equal((0L, 1L, 1L), (statistics.Photos.Photos, statistics.Photos.Videos, statistics.Photos.Favorites));
        Assert.Equal([2, 0, 0, 0, 1, 0, 0], days[DateOnly.FromDateTime(Day.DateTime)]);
        Assert.Equal([1, 0, 1, 0, 0, 0, 0], days[DateOnly.FromDateTime(Day.AddDays(1).DateTime)]);
    }
}
