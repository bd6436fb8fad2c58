using Valdetec.Core.Library;
using Valdetec.Desktop.ViewModels;

namespace Valdetec.Tests.Desktop;

/// <summary>The date narrowing the Files, Messages, Timeline and People pages share.</summary>
public class DateFilterTests
{
    /// <summary>
    /// A clock pinned to UTC and one fixed instant, so the day's midnights and the expected bounds
    /// don't shift with the machine's zone or the real date.
    /// </summary>
    private sealed class UtcClock : TimeProvider
    {
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
        public override DateTimeOffset GetUtcNow() => new(2024, 5, 20, 12, 0, 0, TimeSpan.Zero);
    }

    private static DateTimeOffset At(int day, int hour = 0) => new(2024, 5, day, hour, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_day_runs_from_its_midnight_up_to_the_next_one()
    {
        var changes = 0;
        var filter = new DateFilterViewModel(() => changes++, new UtcClock());
        filter.Select(DateFilterMode.Day);
        filter.SelectedDay = new DateTime(2024, 5, 12);

        Assert.Equal(At(12), filter.QueryFrom);
        Assert.Equal(At(13), filter.QueryTo);
        Assert.True(filter.Includes(At(12, 23)));
        Assert.False(filter.Includes(At(13)));
        Assert.False(filter.Includes(null));
        // The callback ran twice: once when Day mode was chosen and once when the day was set.
        Assert.Equal(2, changes);
    }

    [Fact]
    public void A_reversed_range_holds_no_date_and_an_empty_one_holds_every_date()
    {
        var filter = new DateFilterViewModel(clock: new UtcClock());
        filter.Select(DateFilterMode.Range);

        // Neither end chosen: nothing narrows.
        Assert.False(filter.IsAllDates);
        Assert.Equal(TemporalFilterMode.None, filter.Filter.Mode);
        Assert.True(filter.Includes(At(1)));

        filter.RangeStart = new DateTime(2024, 5, 10);
        filter.RangeEnd = new DateTime(2024, 5, 1);
        Assert.True(filter.HasInvalidRange);
        Assert.False(filter.Includes(At(5)));
        // A reversed range gives no query bounds, while Includes refuses every date.
        Assert.Null(filter.QueryFrom);

        // The last day is included whole.
        filter.RangeEnd = new DateTime(2024, 5, 10);
        Assert.False(filter.HasInvalidRange);
        Assert.True(filter.Includes(At(10, 23)));
        Assert.False(filter.Includes(At(11)));
    }
}
